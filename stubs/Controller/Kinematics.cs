// Stand-in for the robot controller's kinematics (RobotStudio.Services.RobApi): RAPID joint and robot targets and a kinematic chain built from the configuration.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;

namespace RobotStudio.Services.RobApi
{
    /// <summary>
    /// The controller's kinematics service: forward and inverse kinematics of a mechanical unit
    /// from the chain in its MOC configuration, and jogging a unit to a joint position.
    /// Poses are in millimetres with quaternions (q1 = w) in the unit's world (task) coordinates,
    /// that is base frame * chain * tool; joints are in degrees (rotating) and millimetres (linear).
    /// The log flags are ignored (nothing is logged) and so is fixedObject: the tool is always
    /// taken as held by the robot.
    /// </summary>
    public partial class RobVcKinematics
    {
        /// <summary>
        /// Inverse kinematics from the reference joints; null when the pose is not reached. The
        /// target's configuration (cf1, cf4, cf6, cfx) is not enforced: the solution is the one
        /// the solver reaches from the reference.
        /// </summary>
        public Task<RobJointTarget?> GetCalculatedJointsFromCartesian(string mechUnitName, RobTarget target, RobJointTarget reference, RobTypePose tool, bool fixedObject, bool log)
        {
            KinChain chain = GetChain(mechUnitName);
            return Task.FromResult(chain == null ? null : chain.Inverse(target, reference, tool));
        }

        /// <summary>
        /// Inverse kinematics from the reference joints; null when the pose is not reached.
        /// </summary>
        public Task<RobJointTarget?> GetCalculatedJointsFromPose(string mechUnitName, RobTarget target, RobJointTarget reference, RobTypePose tool, bool fixedObject, bool log)
        {
            return GetCalculatedJointsFromCartesian(mechUnitName, target, reference, tool, fixedObject, log);
        }

        /// <summary>
        /// Forward kinematics; null for an unknown unit or an absent (9E9) joint of the chain.
        /// </summary>
        public Task<RobTarget?> GetCalculatedPositionFromJoints(string mechUnitName, RobJointTarget joints, RobTypePose tool, bool fixedObject, bool silentLog)
        {
            KinChain chain = GetChain(mechUnitName);
            return Task.FromResult(chain == null ? null : chain.Forward(joints, tool));
        }

        /// <summary>
        /// The distinct joint solutions of a pose found from a few starting points; empty when none.
        /// </summary>
        public Task<RobJointTarget[]> GetAllJointSolutions(string mechUnitName, RobTarget target, RobTypePose tool, bool flag)
        {
            KinChain chain = GetChain(mechUnitName);
            return Task.FromResult(chain == null ? new RobJointTarget[0] : chain.AllSolutions(target, tool));
        }

        /// <summary>
        /// Moves the unit to the joint position (degrees and millimetres); refused in auto mode
        /// with the motors on (the panel must be in manual, or the motors off).
        /// </summary>
        public Task SetMechUnitPosition(string mechUnitName, RobJointTarget joints)
        {
            try
            {
                VirtualController vc = Connection.Controller;
                if (vc.OperatingMode == RobControllerOperatingMode.Auto && vc.MotorsOn)
                    throw new RobApiException(new RobApiResult(-1, RobApiHResult.DATA_CTRLSTATE), "SetMechUnitPosition in auto mode with motors on");
                vc.SetJointPositions(mechUnitName, joints);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// The unit's chain from the current configuration (rebuilt per call: base frames may be
        /// rewritten), or null.
        /// </summary>
        private KinChain GetChain(string mechUnitName)
        {
            VirtualController vc = Connection.Controller;
            lock (vc.SyncRoot)
            {
                return KinChain.Build(mechUnitName, (type, instance, attribute) => vc.Config.Get("MOC", type, instance, attribute));
            }
        }
    }

    /// <summary>
    /// A mechanical unit's kinematic chain: base frame, then per joint the ARM_TYPE rot_axis_pose
    /// followed by a rotation about z (rotating joint, radians) or a translation along z (linear
    /// joint, metres), the tool last. Internally metres and radians; RAPID data at the edges.
    /// </summary>
    internal sealed class KinChain
    {
        /// <summary>
        /// The RAPID value of an absent axis.
        /// </summary>
        private const float NoAxis = 9E9f;
        private const double PosTolerance = 1E-5;  // metres (0.01 mm)
        private const double RotTolerance = 1E-5;  // radians

        private sealed class Joint
        {
            internal Matrix4 AxisPose = Matrix4.Identity;
            internal bool Linear, Locked;
            internal double Lower = double.NegativeInfinity, Upper = double.PositiveInfinity;
            internal int Slot;  // 0..5 rax_1..rax_6, 6..11 eax_a..eax_f
        }

        private Matrix4 _base;
        private readonly List<Joint> _joints = new List<Joint>();

        /// <summary>
        /// Builds the chain of a mechanical unit from the MOC domain, read through
        /// moc(type, instance, attribute) (null when missing). Null when the unit has neither a
        /// robot (use_robot) nor a single (use_single_0). A robot whose ROBOT_TYPE names an
        /// integrated unit (integrated_unit_0) has that unit's joint in its arm; the joints are
        /// ordered by their kinematic_axis_number (else kept in configuration order).
        /// </summary>
        internal static KinChain Build(string mechUnitName, Func<string, string, string, string> moc)
        {
            string robot = moc("MECHANICAL_UNIT", mechUnitName, "use_robot");
            string single = moc("MECHANICAL_UNIT", mechUnitName, "use_single_0");
            string type = !string.IsNullOrEmpty(robot) ? "ROBOT" : "SINGLE";
            string name = type == "ROBOT" ? robot : single;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            KinChain chain = new KinChain { _base = ReadPose(moc, type, name, "base_frame") };
            List<string> jointNames = new List<string>();
            for (int index = 0; index < (type == "ROBOT" ? 6 : 1); index++)
            {
                jointNames.Add(moc(type, name, type == "ROBOT" ? "use_joint_" + index : "use_joint"));
            }
            string integrated = type == "ROBOT" ? moc("ROBOT_TYPE", moc("ROBOT", name, "use_robot_type"), "integrated_unit_0") : null;
            if (!string.IsNullOrEmpty(integrated))
            {
                jointNames.Add(moc("SINGLE", moc("MECHANICAL_UNIT", integrated, "use_single_0"), "use_joint"));
            }
            foreach (string jointName in jointNames.Where(j => !string.IsNullOrEmpty(j)).OrderBy(j => Number(moc("JOINT", j, "kinematic_axis_number"), 0)))
            {
                Joint j = new Joint();
                int axis = (int)Number(moc("JOINT", jointName, "logical_axis"), 0);
                j.Slot = axis >= 1 && axis <= 12 ? axis - 1 : chain._joints.Count;
                string transmission = moc("JOINT", jointName, "use_transmission");
                j.Linear = !string.IsNullOrEmpty(transmission) && moc("TRANSMISSION", transmission, "rotating_move") != "TRUE";
                j.Locked = moc("JOINT", jointName, "lock_joint_in_ipol") == "TRUE";
                string arm = moc("JOINT", jointName, "use_arm");
                if (!string.IsNullOrEmpty(arm))
                {
                    j.Upper = Number(moc("ARM", arm, "upper_joint_bound"), double.PositiveInfinity);
                    j.Lower = Number(moc("ARM", arm, "lower_joint_bound"), double.NegativeInfinity);
                    j.Locked |= j.Upper <= j.Lower;
                    string armType = moc("ARM", arm, "use_arm_type");
                    if (!string.IsNullOrEmpty(armType))
                    {
                        j.AxisPose = ReadPose(moc, "ARM_TYPE", armType, "rot_axis_pose");
                    }
                }
                chain._joints.Add(j);
            }
            return chain;
        }

        /// <summary>
        /// Forward kinematics: the tool pose in world coordinates with the quadrants of axes 1, 4
        /// and 6 as configuration; the external axes are copied. Null when a joint is absent.
        /// </summary>
        internal RobTarget? Forward(RobJointTarget joints, RobTypePose tool)
        {
            float[] v = Unpack(joints);
            double[] q = new double[_joints.Count];
            for (int i = 0; i < q.Length; i++)
            {
                if (Math.Abs(v[_joints[i].Slot]) >= NoAxis)
                {
                    return null;
                }
                q[i] = ToInternal(_joints[i], v[_joints[i].Slot]);
            }
            Matrix4 pose = Fk(q, ToMatrix(tool), null, null);
            RobTarget target = new RobTarget { pose = ToPose(pose), extax = joints.extax };
            target.cf1 = Quadrant(v[0]);
            target.cf4 = Quadrant(v[3]);
            target.cf6 = Quadrant(v[5]);
            return target;
        }

        /// <summary>
        /// Inverse kinematics from the reference joints (absent ones count as 0). A chain joint on
        /// an external axis that the target gives (eax_a..f below 9E9, e.g. an integrated unit's
        /// joint) keeps the target's value. The result has the chain's joints in their slots, the
        /// target's external axes elsewhere and 9E9 in robot axes the chain does not have; null
        /// when the pose is not reached.
        /// </summary>
        internal RobJointTarget? Inverse(RobTarget target, RobJointTarget reference, RobTypePose tool)
        {
            float[] v = Unpack(reference);
            double[] given = TargetAxes(target), start = new double[_joints.Count];
            for (int i = 0; i < start.Length; i++)
            {
                float r = v[_joints[i].Slot];
                start[i] = !double.IsNaN(given[i]) ? given[i] : Math.Abs(r) >= NoAxis ? 0 : ToInternal(_joints[i], r);
            }
            double[] q = Solve(ToMatrix(target.pose), ToMatrix(tool), start, given);
            return q == null ? null : Pack(q, target.extax);
        }

        /// <summary>
        /// Per chain joint, the value (metres or radians) the target gives on its external axis,
        /// else NaN.
        /// </summary>
        private double[] TargetAxes(RobTarget target)
        {
            float[] v = Unpack(new RobJointTarget { extax = target.extax });
            return _joints.Select(j => j.Slot >= 6 && Math.Abs(v[j.Slot]) < NoAxis ? ToInternal(j, v[j.Slot]) : double.NaN).ToArray();
        }

        /// <summary>
        /// The distinct solutions reached from all-zero joints and a fixed set of spread seeds
        /// within the joint bounds.
        /// </summary>
        internal RobJointTarget[] AllSolutions(RobTarget target, RobTypePose tool)
        {
            Matrix4 goal = ToMatrix(target.pose), toolMatrix = ToMatrix(tool);
            List<RobJointTarget> found = new List<RobJointTarget>();
            List<float[]> keys = new List<float[]>();
            double[] given = TargetAxes(target);
            int[] primes = { 2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37 };
            for (int seed = 0; seed < 40; seed++)
            {
                double[] start = new double[_joints.Count];
                for (int i = 0; seed > 0 && i < start.Length; i++)
                {
                    Joint j = _joints[i];
                    double span = j.Linear ? 1.0 : Math.PI;
                    double lo = Math.Max(j.Lower, -span), hi = Math.Min(j.Upper, span);
                    // Additive recurrence per joint (steps sqrt(prime) mod 1): spread, deterministic.
                    double step = Math.Sqrt(primes[i % primes.Length]) % 1.0;
                    start[i] = !double.IsNaN(given[i]) ? given[i] : j.Locked ? 0 : lo + (hi - lo) * ((seed * step) % 1.0);
                }
                double[] q = Solve(goal, toolMatrix, start, given);
                if (q == null)
                {
                    continue;
                }
                RobJointTarget jt = Pack(q, target.extax);
                float[] key = Unpack(jt);
                if (!keys.Exists(k => MaxDifference(k, key) < 0.01))
                {
                    keys.Add(key);
                    found.Add(jt);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Damped least squares (Levenberg-Marquardt) on the position and orientation error;
        /// steps are clamped to the joint bounds; locked joints and those the target gives (not
        /// NaN in given) stay at their start value. Iterates while the error still shrinks; null
        /// when it ends above the tolerances.
        /// </summary>
        private double[] Solve(Matrix4 goal, Matrix4 tool, double[] start, double[] given)
        {
            int n = _joints.Count;
            double[] q = new double[n];
            bool[] held = new bool[n];
            for (int i = 0; i < n; i++)
            {
                held[i] = _joints[i].Locked || !double.IsNaN(given[i]);
                q[i] = held[i] ? start[i] : Clamp(_joints[i], start[i]);
            }
            Vector3[] origins = new Vector3[n], axes = new Vector3[n];
            double[] e = Error(goal, Fk(q, tool, origins, axes));
            double cost = Dot(e, e), lambda = 1E-3;
            for (int iteration = 0; iteration < 200 && cost > 1E-24; iteration++)
            {
                // Jacobian columns: linear and angular velocity of the tool per joint.
                Vector3 tcp = Fk(q, tool, origins, axes).Translation;
                double[][] jac = new double[n][];
                for (int i = 0; i < n; i++)
                {
                    Vector3 z = axes[i];
                    Vector3 lin = _joints[i].Linear ? z : Cross(z, tcp - origins[i]);
                    Vector3 ang = _joints[i].Linear ? new Vector3(0, 0, 0) : z;
                    jac[i] = held[i] ? new double[6] : new[] { lin.x, lin.y, lin.z, ang.x, ang.y, ang.z };
                }
                // (J^T J + lambda I) dq = J^T e
                double[,] a = new double[n, n + 1];
                for (int r = 0; r < n; r++)
                {
                    for (int c = 0; c < n; c++)
                    {
                        a[r, c] = Dot(jac[r], jac[c]) + (r == c ? lambda : 0);
                    }
                    a[r, n] = Dot(jac[r], e);
                }
                double[] dq = GaussSolve(a, n);
                double[] next = new double[n];
                for (int i = 0; i < n; i++)
                {
                    next[i] = held[i] ? q[i] : Clamp(_joints[i], q[i] + dq[i]);
                }
                double[] nextError = Error(goal, Fk(next, tool, null, null));
                double nextCost = Dot(nextError, nextError);
                if (nextCost < cost)
                {
                    q = next;
                    e = nextError;
                    cost = nextCost;
                    lambda = Math.Max(lambda / 3, 1E-12);
                }
                else if (Reached(e) || (lambda *= 4) > 1E6)
                {
                    break;  // no more progress: polished within the tolerances, or stuck
                }
            }
            return Reached(e) ? q : null;
        }

        private static bool Reached(double[] e)
        {
            return new Vector3(e[0], e[1], e[2]).Length < PosTolerance && new Vector3(e[3], e[4], e[5]).Length < RotTolerance;
        }

        /// <summary>
        /// base * (axis pose * joint motion)... * tool; when given, fills each joint's axis origin
        /// and direction (z) in world coordinates.
        /// </summary>
        private Matrix4 Fk(double[] q, Matrix4 tool, Vector3[] origins, Vector3[] axes)
        {
            Matrix4 m = _base;
            for (int i = 0; i < _joints.Count; i++)
            {
                m = m * _joints[i].AxisPose;
                if (origins != null)
                {
                    origins[i] = m.Translation;
                    axes[i] = new Vector3(m[0][2], m[1][2], m[2][2]);
                }
                m = m * (_joints[i].Linear
                    ? new Matrix4(new Vector3(0, 0, q[i]), new Quaternion(1, 0, 0, 0))
                    : Matrix4.FromAxisAngle(new Vector3(0, 0, 1), q[i]));
            }
            return m * tool;
        }

        /// <summary>
        /// The error from current to goal: position difference and rotation vector (world).
        /// </summary>
        private static double[] Error(Matrix4 goal, Matrix4 current)
        {
            Vector3 d = goal.Translation - current.Translation;
            Quaternion r = (goal * current.Inverse()).Quaternion;  // w >= 0
            double s = Math.Sqrt(r.q2 * r.q2 + r.q3 * r.q3 + r.q4 * r.q4);
            double f = s < 1E-12 ? 2 : 2 * Math.Atan2(s, r.q1) / s;
            return new[] { d.x, d.y, d.z, r.q2 * f, r.q3 * f, r.q4 * f };
        }

        /// <summary>
        /// Solves the n x n system in a (augmented with the right-hand side in column n).
        /// </summary>
        private static double[] GaussSolve(double[,] a, int n)
        {
            for (int c = 0; c < n; c++)
            {
                int p = c;
                for (int r = c + 1; r < n; r++)
                {
                    if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                }
                for (int k = 0; k <= n; k++)
                {
                    double t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t;
                }
                for (int r = 0; r < n; r++)
                {
                    double f = r == c || a[c, c] == 0 ? 0 : a[r, c] / a[c, c];
                    for (int k = c; k <= n; k++) a[r, k] -= f * a[c, k];
                }
            }
            double[] x = new double[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = a[i, i] == 0 ? 0 : a[i, n] / a[i, i];
            }
            return x;
        }

        private RobJointTarget Pack(double[] q, RobExtJoint extax)
        {
            float[] v = { NoAxis, NoAxis, NoAxis, NoAxis, NoAxis, NoAxis, extax.eax_a, extax.eax_b, extax.eax_c, extax.eax_d, extax.eax_e, extax.eax_f };
            for (int i = 0; i < q.Length; i++)
            {
                v[_joints[i].Slot] = (float)(_joints[i].Linear ? q[i] * 1000 : q[i] * 180 / Math.PI);
            }
            return new RobJointTarget
            {
                robax = new RobRobJoint { rax_1 = v[0], rax_2 = v[1], rax_3 = v[2], rax_4 = v[3], rax_5 = v[4], rax_6 = v[5] },
                extax = new RobExtJoint { eax_a = v[6], eax_b = v[7], eax_c = v[8], eax_d = v[9], eax_e = v[10], eax_f = v[11] }
            };
        }

        private static float[] Unpack(RobJointTarget jt)
        {
            return new[]
            {
                jt.robax.rax_1, jt.robax.rax_2, jt.robax.rax_3, jt.robax.rax_4, jt.robax.rax_5, jt.robax.rax_6,
                jt.extax.eax_a, jt.extax.eax_b, jt.extax.eax_c, jt.extax.eax_d, jt.extax.eax_e, jt.extax.eax_f
            };
        }

        private static double ToInternal(Joint j, float value)
        {
            return j.Linear ? value / 1000.0 : value * Math.PI / 180;
        }

        private static double Clamp(Joint j, double value)
        {
            return Math.Min(Math.Max(value, j.Lower), j.Upper);
        }

        private static int Quadrant(float degrees)
        {
            return Math.Abs(degrees) >= NoAxis ? 0 : (int)Math.Floor(degrees / 90.0);
        }

        private static double MaxDifference(float[] a, float[] b)
        {
            double max = 0;
            for (int i = 0; i < a.Length; i++)
            {
                max = Math.Max(max, Math.Abs(a[i] - b[i]));
            }
            return max;
        }

        /// <summary>
        /// A pose from prefix_pos_x/_y/_z (metres, default 0) and prefix_orient_u0..u3 (u0 scalar,
        /// default identity).
        /// </summary>
        private static Matrix4 ReadPose(Func<string, string, string, string> moc, string type, string instance, string prefix)
        {
            Func<string, double, double> get = (suffix, fallback) => Number(moc(type, instance, prefix + suffix), fallback);
            return new Matrix4(new Vector3(get("_pos_x", 0), get("_pos_y", 0), get("_pos_z", 0)),
                new Quaternion(get("_orient_u0", 1), get("_orient_u1", 0), get("_orient_u2", 0), get("_orient_u3", 0)));
        }

        private static double Number(string text, double fallback)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static Matrix4 ToMatrix(RobTypePose p)
        {
            return new Matrix4(new Vector3(p.x / 1000.0, p.y / 1000.0, p.z / 1000.0), new Quaternion(p.q1, p.q2, p.q3, p.q4));
        }

        private static RobTypePose ToPose(Matrix4 m)
        {
            Vector3 t = m.Translation;
            Quaternion q = m.Quaternion;
            return new RobTypePose
            {
                x = (float)(t.x * 1000), y = (float)(t.y * 1000), z = (float)(t.z * 1000),
                q1 = (float)q.q1, q2 = (float)q.q2, q3 = (float)q.q3, q4 = (float)q.q4
            };
        }

        private static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        private static double Dot(double[] a, double[] b)
        {
            double sum = 0;
            for (int i = 0; i < a.Length; i++)
            {
                sum += a[i] * b[i];
            }
            return sum;
        }
    }

    public struct RobJointTarget
    {
        public RobRobJoint robax;
        public RobExtJoint extax;
    }

    public struct RobRobJoint
    {
        public float rax_1;
        public float rax_2;
        public float rax_3;
        public float rax_4;
        public float rax_5;
        public float rax_6;
    }

    public struct RobExtJoint
    {
        public float eax_a;
        public float eax_b;
        public float eax_c;
        public float eax_d;
        public float eax_e;
        public float eax_f;
    }

    public struct RobTarget
    {
        public RobTypePose pose;
        public int cf1, cf4, cf6, cfx;
        public RobExtJoint extax;
    }

    public struct RobTypePose
    {
        public float x, y, z;
        public float q1, q2, q3, q4;
    }
}
