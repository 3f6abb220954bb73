// Stand-in for the host program's display texts (RobotStudio.Resources): plain texts of the stand-in's own.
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

namespace RobotStudio.Resources
{
    public static class Strings
    {
        public static string FailedSetPP { get; set; }
        public static string RAPIDSymbolNotFound2 { get; set; }
        public static string TASK_RAPID_SYNTAX_ERRORS { get; set; }
        public static string SYS_CTRL_E_TASK_STATE { get; set; }
        public static string SYS_CTRL_E_RAPID_SEMANTIC_ERROR { get; set; }
        public static string DataRecorderControllerSourceDisplayName { get; set; }
        public static string DataRecorderEventLogMessageDisplayName { get; set; }
        public static string DataRecorderFinePointDisplayName { get; set; }
        public static string DataRecorderIOSignalDisplayName { get; set; }
        public static string DataRecorderJointDisplayName { get; set; }
        public static string DataRecorderMaxAccDisplayName { get; set; }
        public static string DataRecorderMechanicalUnitDisplayName { get; set; }
        public static string DataRecorderNearLimitDisplayName { get; set; }
        public static string DataRecorderNearSingularityDisplayName { get; set; }
        public static string DataRecorderPowerTotalDisplayName { get; set; }
        public static string DataRecorderRobotConfigCf1DisplayName { get; set; }
        public static string DataRecorderRobotConfigCf4DisplayName { get; set; }
        public static string DataRecorderRobotConfigCf6DisplayName { get; set; }
        public static string DataRecorderRobotConfigCfxDisplayName { get; set; }
        public static string DataRecorderSubscriptionFailed { get; set; }
        public static string DataRecorderTCPDisplayName { get; set; }
        public static string DataRecorderTCPOrientationSpeedInCurrentWobjDisplayName { get; set; }
        public static string DataRecorderTCPQ1InCurrentWobjPosDisplayName { get; set; }
        public static string DataRecorderTCPQ2InCurrentWobjPosDisplayName { get; set; }
        public static string DataRecorderTCPQ3InCurrentWobjPosDisplayName { get; set; }
        public static string DataRecorderTCPQ4InCurrentWobjPosDisplayName { get; set; }
        public static string DataRecorderTCPSpeedInCurrentWobjDisplayName { get; set; }
        public static string DataRecorderTCPXInCurrentWobjPosDisplayName { get; set; }
        public static string DataRecorderTCPYInCurrentWobjPosDisplayName { get; set; }
        public static string DataRecorderTCPZInCurrentWobjPosDisplayName { get; set; }
        public static string DataRecorderTargetChangedDisplayName { get; set; }
        public static string DataRecorderTargetDisplayName { get; set; }
        public static string DataRecorderToolChangedDisplayName { get; set; }
        public static string DataRecorderTotalMotorEnergyName { get; set; }
        public static string DataRecorderWobjChangedDisplayName { get; set; }
    }
}
