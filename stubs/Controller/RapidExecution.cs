// Stand-in for the robot controller's RAPID execution (RobotStudio.Services.RobApi): task panel, program pointer, start and stop, execution state.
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
    public partial class RobRapid
    {
        public Task<uint> SubscribeOnControllerExecutionState(Action<RobControllerConnection, RobControllerExecutionState> handler) { throw new NotImplementedException(); }
        public Task<RobControllerExecutionState> GetControllerExecutionState() { throw new NotImplementedException(); }
        public Task<RobTaskPanelItem[]> GetTaskPanel() { throw new NotImplementedException(); }
        public Task SetTaskSelectionState(string taskName, RobTaskSelectionState state) { throw new NotImplementedException(); }
        public Task AbortExecutionLevel(string taskName) { throw new NotImplementedException(); }
        public Task SetProgramPointerToRoutine(string taskName, string routine) { throw new NotImplementedException(); }
        public Task StartExecution(RobRegainMode regainMode, RobExecutionMode executionMode, int cycle, bool stepIn, bool stopAtBreakpoint, bool enableStartupTraps) { throw new NotImplementedException(); }
        public Task StopExecution(RobStopMode stopMode, bool flag) { throw new NotImplementedException(); }
    }

    public class RobTaskPanelItem
    {
        public string Name { get; set; }
        public RobTaskSelectionState State { get; set; }
    }

    public enum RobTaskSelectionState
    {
        Deselected,
        Selected
    }

    public enum RobRegainMode
    {
        Continue
    }

    public enum RobExecutionMode
    {
        Continue
    }

    public enum RobStopMode
    {
        Cycle
    }

    public enum RobControllerExecutionState
    {
        Running,
        Stopped
    }
}
