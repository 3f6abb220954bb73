// Stand-in for the host program's built-in data recorder signals and the simulator's data recorder (DRAVEVIO.Robotics.RobotStudio.Stations).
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

namespace DRAVEVIO.Robotics.RobotStudio.Stations
{
    public class BuiltInControllerSourceSignals
    {
        public static string MotionSignalTag { get; set; }
        public static string IOSignalTag { get; set; }
        public static string JointSignalTag { get; set; }
        public static string EventLogSignalTag { get; set; }
        public static string DerivedSignalTag { get; set; }
        public string GetJointIdByMechanicalUnit(string systemId, string mechUnitName, int jointNumber) { throw new NotImplementedException(); }
        public string GetMotionId(string systemId, string mechUnitName, BuiltInDataRecorderMotionSignal signal) { throw new NotImplementedException(); }
        public string GetIOSignalId(string systemId, string signalName) { throw new NotImplementedException(); }
        public string GetEventLogId(string systemId, int categoryId) { throw new NotImplementedException(); }
        public bool IsIOSignal(DataRecorderSignal signal) { throw new NotImplementedException(); }
        public string GetIOSignalName(DataRecorderSignal signal) { throw new NotImplementedException(); }
        public bool IsMotionSignal(DataRecorderSignal signal) { throw new NotImplementedException(); }
        public BuiltInDataRecorderMotionSignal GetMotionSignalType(DataRecorderSignal signal) { throw new NotImplementedException(); }
    }

    public enum BuiltInDataRecorderMotionSignal
    {
        model_inverse_near_axis_limit = 1,
        model_inverse_near_singularity = 2,
        segment_acc_max = 3,
        segment_acc = 4,
        target_counter = 5,
        joint_total_motor_power = 6,
        joint_moc_power = 7,
        target_tool_name_changed = 8,
        target_wobj_name_changed = 9,
        finepoint_changed = 10,
        tcp_speed = 11,
        tcp_rotation_speed = 12,
        tcp_wobj_coor_x = 13,
        tcp_wobj_coor_y = 14,
        tcp_wobj_coor_z = 15,
        tcp_wobj_coor_q1 = 16,
        tcp_wobj_coor_q2 = 17,
        tcp_wobj_coor_q3 = 18,
        tcp_wobj_coor_q4 = 19,
        tcp_wobj_coor_cf1 = 20,
        tcp_wobj_coor_cf4 = 21,
        tcp_wobj_coor_cf6 = 22,
        tcp_wobj_coor_cfx = 23
    }

    public class BuiltInDataRecorderSignals
    {
        public BuiltInControllerSourceSignals ControllerSignals { get; set; }
    }

    public class DataRecorderSourceCollection
    {
        public void Add(DataRecorderSourceBase source) { throw new NotImplementedException(); }
        public DataRecorderSourceBase this[string sourceId] { get { throw new NotImplementedException(); } }
    }

    public class SimulationDataRecorder
    {
        public DataRecorderSourceCollection Sources { get; set; }
    }
}
