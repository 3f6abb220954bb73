// Stand-in for the host program's display texts (RobotStudio.Resources): plain texts of the stand-in's own.
namespace RobotStudio.Resources
{
    /// <summary>
    /// Display texts. Formats: FailedSetPP ({0} controller, {1} task), RAPIDSymbolNotFound2 and
    /// DataRecorderSubscriptionFailed ({0}). A <c>\</c> in a data recorder name puts the name
    /// under a group (group\name).
    /// </summary>
    public static class Strings
    {
        public static string FailedSetPP => "Could not set the program pointer of {0} in task {1}.";
        public static string RAPIDSymbolNotFound2 => "The routine {0} was not found.";
        public static string TASK_RAPID_SYNTAX_ERRORS => "The task's program has syntax errors.";
        public static string SYS_CTRL_E_TASK_STATE => "The controller's state does not allow this operation.";
        public static string SYS_CTRL_E_RAPID_SEMANTIC_ERROR => "The routine is not available in this task and cannot be the entry point.";
        public static string DataRecorderControllerSourceDisplayName => "Controllers";
        public static string DataRecorderEventLogMessageDisplayName => "Event Log";
        public static string DataRecorderFinePointDisplayName => "Fine Point";
        public static string DataRecorderIOSignalDisplayName => "I/O Signals";
        public static string DataRecorderJointDisplayName => "Joints";
        public static string DataRecorderMaxAccDisplayName => "Maximum Acceleration";
        public static string DataRecorderMechanicalUnitDisplayName => "Mechanical Units";
        public static string DataRecorderNearLimitDisplayName => "Near Joint Limit";
        public static string DataRecorderNearSingularityDisplayName => "Near Wrist Singularity";
        public static string DataRecorderPowerTotalDisplayName => "Total Motor Power";
        public static string DataRecorderRobotConfigCf1DisplayName => "Configuration\\Cf1";
        public static string DataRecorderRobotConfigCf4DisplayName => "Configuration\\Cf4";
        public static string DataRecorderRobotConfigCf6DisplayName => "Configuration\\Cf6";
        public static string DataRecorderRobotConfigCfxDisplayName => "Configuration\\Cfx";
        public static string DataRecorderSubscriptionFailed => "Could not subscribe to the signal {0}.";
        public static string DataRecorderTCPDisplayName => "TCP";
        public static string DataRecorderTCPOrientationSpeedInCurrentWobjDisplayName => "TCP Orientation Speed";
        public static string DataRecorderTCPQ1InCurrentWobjPosDisplayName => "TCP Orientation\\Q1";
        public static string DataRecorderTCPQ2InCurrentWobjPosDisplayName => "TCP Orientation\\Q2";
        public static string DataRecorderTCPQ3InCurrentWobjPosDisplayName => "TCP Orientation\\Q3";
        public static string DataRecorderTCPQ4InCurrentWobjPosDisplayName => "TCP Orientation\\Q4";
        public static string DataRecorderTCPSpeedInCurrentWobjDisplayName => "TCP Speed";
        public static string DataRecorderTCPXInCurrentWobjPosDisplayName => "TCP Position\\X";
        public static string DataRecorderTCPYInCurrentWobjPosDisplayName => "TCP Position\\Y";
        public static string DataRecorderTCPZInCurrentWobjPosDisplayName => "TCP Position\\Z";
        public static string DataRecorderTargetChangedDisplayName => "Target Changed";
        public static string DataRecorderTargetDisplayName => "Target";
        public static string DataRecorderToolChangedDisplayName => "Tool Changed";
        public static string DataRecorderTotalMotorEnergyName => "Total Motor Energy";
        public static string DataRecorderWobjChangedDisplayName => "Work Object Changed";
    }
}
