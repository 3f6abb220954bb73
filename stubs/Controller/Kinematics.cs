// Stand-in for the robot controller's kinematics (RobotStudio.Services.RobApi): RAPID joint and robot targets and a kinematic chain built from the configuration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.Services.Rapid;

namespace RobotStudio.Services.RobApi
{
    public partial class RobVcKinematics
    {
        public Task<RobJointTarget?> GetCalculatedJointsFromCartesian(string mechUnitName, RobTarget target, RobJointTarget reference, RobTypePose tool, bool fixedObject, bool log) { throw new NotImplementedException(); }
        public Task<RobJointTarget?> GetCalculatedJointsFromPose(string mechUnitName, RobTarget target, RobJointTarget reference, RobTypePose tool, bool fixedObject, bool log) { throw new NotImplementedException(); }
        public Task<RobTarget?> GetCalculatedPositionFromJoints(string mechUnitName, RobJointTarget joints, RobTypePose tool, bool fixedObject, bool silentLog) { throw new NotImplementedException(); }
        public Task<RobJointTarget[]> GetAllJointSolutions(string mechUnitName, RobTarget target, RobTypePose tool, bool flag) { throw new NotImplementedException(); }
        public Task SetMechUnitPosition(string mechUnitName, RobJointTarget joints) { throw new NotImplementedException(); }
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
