// Stand-in for the host program's math library (DRAVEVIO.Robotics.Math): rigid transforms with
// real math (products, rigid inverse, quaternions, degrees and radians), nothing more.
using System;

namespace DRAVEVIO.Robotics.Math
{
    /// <summary>
    /// Angle conversions and tolerant comparison.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The tolerance of AlmostEquals.
        /// </summary>
        public const double Epsilon = 1E-6;

        public static double DegToRad(double degrees)
        {
            return degrees * System.Math.PI / 180.0;
        }

        public static double RadToDeg(double radians)
        {
            return radians * 180.0 / System.Math.PI;
        }

        /// <summary>
        /// True when the two values differ by at most Epsilon, relative to their size when above 1.
        /// </summary>
        public static bool AlmostEquals(this double a, double b)
        {
            double scale = System.Math.Max(1.0, System.Math.Max(System.Math.Abs(a), System.Math.Abs(b)));
            return System.Math.Abs(a - b) <= Epsilon * scale;
        }
    }

    /// <summary>
    /// A 3D vector.
    /// </summary>
    public struct Vector3
    {
        public double x, y, z;

        public Vector3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3(double[] xyz)
            : this(xyz[0], xyz[1], xyz[2])
        {
        }

        public double Length
        {
            get { return System.Math.Sqrt(x * x + y * y + z * z); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, double s) { return new Vector3(a.x * s, a.y * s, a.z * s); }

        public double Dot(Vector3 b)
        {
            return x * b.x + y * b.y + z * b.z;
        }
    }

    /// <summary>
    /// A row of a matrix, or its translation column.
    /// </summary>
    public struct Vector4
    {
        private double _a, _b, _c, _d;

        public Vector4(double a, double b, double c, double d)
        {
            _a = a; _b = b; _c = c; _d = d;
        }

        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return _a;
                    case 1: return _b;
                    case 2: return _c;
                    case 3: return _d;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }
    }

    /// <summary>
    /// A unit quaternion, scalar part first (q1 = w).
    /// </summary>
    public struct Quaternion
    {
        public double q1, q2, q3, q4;

        public Quaternion(double q1, double q2, double q3, double q4)
        {
            this.q1 = q1;
            this.q2 = q2;
            this.q3 = q3;
            this.q4 = q4;
        }
    }

    /// <summary>
    /// A homogeneous transform: a 3x3 rotation and a translation.
    /// </summary>
    public struct Matrix4
    {
        // Row-major rotation r[row, col] and translation.
        private double r00, r01, r02, r10, r11, r12, r20, r21, r22;
        private double tx, ty, tz;
        private bool _set;

        public Matrix4(Vector3 translation, Quaternion rotation)
        {
            double w = rotation.q1, x = rotation.q2, y = rotation.q3, z = rotation.q4;
            double n = System.Math.Sqrt(w * w + x * x + y * y + z * z);
            if (n == 0) { w = 1; n = 1; }
            w /= n; x /= n; y /= n; z /= n;
            r00 = 1 - 2 * (y * y + z * z); r01 = 2 * (x * y - w * z); r02 = 2 * (x * z + w * y);
            r10 = 2 * (x * y + w * z); r11 = 1 - 2 * (x * x + z * z); r12 = 2 * (y * z - w * x);
            r20 = 2 * (x * z - w * y); r21 = 2 * (y * z + w * x); r22 = 1 - 2 * (x * x + y * y);
            tx = translation.x; ty = translation.y; tz = translation.z;
            _set = true;
        }

        /// <summary>
        /// A rotation of angle radians about a unit axis through the origin.
        /// </summary>
        public static Matrix4 FromAxisAngle(Vector3 axis, double angle)
        {
            double s = System.Math.Sin(angle / 2);
            return new Matrix4(new Vector3(0, 0, 0), new Quaternion(System.Math.Cos(angle / 2), axis.x * s, axis.y * s, axis.z * s));
        }

        public static Matrix4 Identity
        {
            get { return new Matrix4(new Vector3(0, 0, 0), new Quaternion(1, 0, 0, 0)); }
        }

        // A default(Matrix4) counts as identity.
        private Matrix4 Norm
        {
            get { return _set ? this : Identity; }
        }

        public Vector3 Translation
        {
            get { return new Vector3(tx, ty, tz); }
            set
            {
                if (!_set) this = Identity;
                tx = value.x; ty = value.y; tz = value.z;
            }
        }

        /// <summary>
        /// The translation column.
        /// </summary>
        public Vector4 t
        {
            get { return new Vector4(tx, ty, tz, 1); }
        }

        /// <summary>
        /// Row index of the rotation and translation: (r[i,0], r[i,1], r[i,2], t[i]).
        /// </summary>
        public Vector4 this[int index]
        {
            get
            {
                Matrix4 m = Norm;
                switch (index)
                {
                    case 0: return new Vector4(m.r00, m.r01, m.r02, m.tx);
                    case 1: return new Vector4(m.r10, m.r11, m.r12, m.ty);
                    case 2: return new Vector4(m.r20, m.r21, m.r22, m.tz);
                    case 3: return new Vector4(0, 0, 0, 1);
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public Quaternion Quaternion
        {
            get
            {
                Matrix4 m = Norm;
                double trace = m.r00 + m.r11 + m.r22;
                double w, x, y, z;
                if (trace > 0)
                {
                    double s = System.Math.Sqrt(trace + 1.0) * 2;
                    w = 0.25 * s; x = (m.r21 - m.r12) / s; y = (m.r02 - m.r20) / s; z = (m.r10 - m.r01) / s;
                }
                else if (m.r00 > m.r11 && m.r00 > m.r22)
                {
                    double s = System.Math.Sqrt(1.0 + m.r00 - m.r11 - m.r22) * 2;
                    w = (m.r21 - m.r12) / s; x = 0.25 * s; y = (m.r01 + m.r10) / s; z = (m.r02 + m.r20) / s;
                }
                else if (m.r11 > m.r22)
                {
                    double s = System.Math.Sqrt(1.0 + m.r11 - m.r00 - m.r22) * 2;
                    w = (m.r02 - m.r20) / s; x = (m.r01 + m.r10) / s; y = 0.25 * s; z = (m.r12 + m.r21) / s;
                }
                else
                {
                    double s = System.Math.Sqrt(1.0 + m.r22 - m.r00 - m.r11) * 2;
                    w = (m.r10 - m.r01) / s; x = (m.r02 + m.r20) / s; y = (m.r12 + m.r21) / s; z = 0.25 * s;
                }
                if (w < 0) { w = -w; x = -x; y = -y; z = -z; }
                return new Quaternion(w, x, y, z);
            }
        }

        public bool IsIdentity()
        {
            Matrix4 m = Norm;
            const double tol = 1E-9;
            return System.Math.Abs(m.r00 - 1) < tol && System.Math.Abs(m.r11 - 1) < tol && System.Math.Abs(m.r22 - 1) < tol
                && System.Math.Abs(m.r01) < tol && System.Math.Abs(m.r02) < tol && System.Math.Abs(m.r10) < tol
                && System.Math.Abs(m.r12) < tol && System.Math.Abs(m.r20) < tol && System.Math.Abs(m.r21) < tol
                && System.Math.Abs(m.tx) < tol && System.Math.Abs(m.ty) < tol && System.Math.Abs(m.tz) < tol;
        }

        /// <summary>
        /// Inverts this rigid transform in place.
        /// </summary>
        public void InvertRigid()
        {
            this = Inverse();
        }

        /// <summary>
        /// The inverse of this rigid transform.
        /// </summary>
        public Matrix4 Inverse()
        {
            Matrix4 m = Norm;
            Matrix4 i = m;
            i.r01 = m.r10; i.r02 = m.r20; i.r10 = m.r01; i.r12 = m.r21; i.r20 = m.r02; i.r21 = m.r12;
            i.tx = -(i.r00 * m.tx + i.r01 * m.ty + i.r02 * m.tz);
            i.ty = -(i.r10 * m.tx + i.r11 * m.ty + i.r12 * m.tz);
            i.tz = -(i.r20 * m.tx + i.r21 * m.ty + i.r22 * m.tz);
            return i;
        }

        public Vector3 MultiplyPoint(Vector3 p)
        {
            Matrix4 m = Norm;
            return new Vector3(m.r00 * p.x + m.r01 * p.y + m.r02 * p.z + m.tx,
                               m.r10 * p.x + m.r11 * p.y + m.r12 * p.z + m.ty,
                               m.r20 * p.x + m.r21 * p.y + m.r22 * p.z + m.tz);
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            a = a.Norm;
            b = b.Norm;
            Matrix4 c = Identity;
            c.r00 = a.r00 * b.r00 + a.r01 * b.r10 + a.r02 * b.r20;
            c.r01 = a.r00 * b.r01 + a.r01 * b.r11 + a.r02 * b.r21;
            c.r02 = a.r00 * b.r02 + a.r01 * b.r12 + a.r02 * b.r22;
            c.r10 = a.r10 * b.r00 + a.r11 * b.r10 + a.r12 * b.r20;
            c.r11 = a.r10 * b.r01 + a.r11 * b.r11 + a.r12 * b.r21;
            c.r12 = a.r10 * b.r02 + a.r11 * b.r12 + a.r12 * b.r22;
            c.r20 = a.r20 * b.r00 + a.r21 * b.r10 + a.r22 * b.r20;
            c.r21 = a.r20 * b.r01 + a.r21 * b.r11 + a.r22 * b.r21;
            c.r22 = a.r20 * b.r02 + a.r21 * b.r12 + a.r22 * b.r22;
            c.tx = a.r00 * b.tx + a.r01 * b.ty + a.r02 * b.tz + a.tx;
            c.ty = a.r10 * b.tx + a.r11 * b.ty + a.r12 * b.tz + a.ty;
            c.tz = a.r20 * b.tx + a.r21 * b.ty + a.r22 * b.tz + a.tz;
            return c;
        }
    }
}
