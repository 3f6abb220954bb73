using System;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Controller
{
    /// <summary>
    /// Converts between station math (matrices in metres) and the controller's RAPID data (poses in
    /// millimetres and quaternions, joint targets in degrees and millimetres, 9E9 for absent axes).
    /// </summary>
    public static class RobApiHelper
    {
        /// <summary>
        /// The RAPID value of an axis that is not there.
        /// </summary>
        private const float NoAxis = 9E9f;

        /// <summary>
        /// Converts a matrix to a RAPID pose.
        /// </summary>
        public static RobTypePose ConvertPose(Matrix4 pose)
        {
            Quaternion q = pose.Quaternion;
            Vector3 t = pose.Translation;
            return new RobTypePose
            {
                x = (float)(t.x * 1000), y = (float)(t.y * 1000), z = (float)(t.z * 1000),
                q1 = (float)q.q1, q2 = (float)q.q2, q3 = (float)q.q3, q4 = (float)q.q4
            };
        }

        /// <summary>
        /// Converts a matrix to a RAPID robot target with configuration 0 and no external axes.
        /// </summary>
        public static RobTarget ConvertTarget(Matrix4 pose)
        {
            return ConvertTarget(pose, null);
        }

        /// <summary>
        /// Converts a matrix to a RAPID robot target with the given configuration (cf1, cf4, cf6, cfx).
        /// </summary>
        public static RobTarget ConvertTarget(Matrix4 pose, int[] cfg)
        {
            RobTarget target = new RobTarget();
            target.pose = ConvertPose(pose);
            if (cfg != null)
            {
                target.cf1 = cfg.Length > 0 ? cfg[0] : 0;
                target.cf4 = cfg.Length > 1 ? cfg[1] : 0;
                target.cf6 = cfg.Length > 2 ? cfg[2] : 0;
                target.cfx = cfg.Length > 3 ? cfg[3] : 0;
            }
            target.extax = new RobExtJoint { eax_a = NoAxis, eax_b = NoAxis, eax_c = NoAxis, eax_d = NoAxis, eax_e = NoAxis, eax_f = NoAxis };
            return target;
        }

        /// <summary>
        /// Packs joint values, already in degrees and millimetres, into a RAPID joint target: the
        /// first six are the robot axes, the next six the external axes; missing axes are 9E9.
        /// </summary>
        public static RobJointTarget ConvertToJointTarget(double[] jointValues)
        {
            float[] v = new float[12];
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = jointValues != null && i < jointValues.Length ? (float)jointValues[i] : NoAxis;
            }
            RobJointTarget jt = new RobJointTarget();
            jt.robax = new RobRobJoint { rax_1 = v[0], rax_2 = v[1], rax_3 = v[2], rax_4 = v[3], rax_5 = v[4], rax_6 = v[5] };
            jt.extax = new RobExtJoint { eax_a = v[6], eax_b = v[7], eax_c = v[8], eax_d = v[9], eax_e = v[10], eax_f = v[11] };
            return jt;
        }

        /// <summary>
        /// True when the target's position is a real value and its orientation a unit quaternion.
        /// </summary>
        public static bool IsValidRobTarget(RobTarget target)
        {
            RobTypePose p = target.pose;
            double[] trans = { p.x, p.y, p.z };
            foreach (double d in trans)
            {
                if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) >= NoAxis)
                    return false;
            }
            double norm = Math.Sqrt(p.q1 * p.q1 + p.q2 * p.q2 + p.q3 * p.q3 + p.q4 * p.q4);
            return Math.Abs(norm - 1.0) < 1E-3;
        }

        /// <summary>
        /// Converts a RAPID robot target to a forward solution: the pose in metres and the
        /// configuration.
        /// </summary>
        public static FwdSolution ConvertSolution(RobTarget target)
        {
            RobTypePose p = target.pose;
            Matrix4 pose = new Matrix4(new Vector3(new double[] { p.x / 1000.0, p.y / 1000.0, p.z / 1000.0 }), new Quaternion(p.q1, p.q2, p.q3, p.q4));
            return new FwdSolution { Pose = pose, Configuration = new int[] { target.cf1, target.cf4, target.cf6, target.cfx } };
        }

        /// <summary>
        /// Converts a RAPID joint target to a joint solution of its present axes, in degrees and
        /// millimetres.
        /// </summary>
        public static JointSolution ConvertSolution(RobJointTarget joints)
        {
            float[] v =
            {
                joints.robax.rax_1, joints.robax.rax_2, joints.robax.rax_3, joints.robax.rax_4, joints.robax.rax_5, joints.robax.rax_6,
                joints.extax.eax_a, joints.extax.eax_b, joints.extax.eax_c, joints.extax.eax_d, joints.extax.eax_e, joints.extax.eax_f
            };
            return new JointSolution { JointValues = Array.ConvertAll(Array.FindAll(v, f => f < NoAxis), f => (double)f) };
        }
    }
}
