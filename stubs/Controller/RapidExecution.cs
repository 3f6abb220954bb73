// Stand-in for the robot controller's RAPID execution (RobotStudio.Services.RobApi): task panel, program pointer, start and stop, execution state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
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
        /// <summary>
        /// Calls the handler at every change of the execution state; the id unsubscribes.
        /// </summary>
        public Task<uint> SubscribeOnControllerExecutionState(Action<RobControllerConnection, RobControllerExecutionState> handler)
        {
            return Task.FromResult(Connection.Controller.Subscribe(state => handler(Connection, state)));
        }

        public Task<RobControllerExecutionState> GetControllerExecutionState()
        {
            return Task.FromResult(Connection.Controller.ExecutionState);
        }
        public Task<RobTaskPanelItem[]> GetTaskPanel() { throw new NotImplementedException(); }
        public Task SetTaskSelectionState(string taskName, RobTaskSelectionState state) { throw new NotImplementedException(); }
        public Task AbortExecutionLevel(string taskName) { throw new NotImplementedException(); }
        public Task SetProgramPointerToRoutine(string taskName, string routine) { throw new NotImplementedException(); }
        public Task StartExecution(RobRegainMode regainMode, RobExecutionMode executionMode, int cycle, bool stepIn, bool stopAtBreakpoint, bool enableStartupTraps) { throw new NotImplementedException(); }
        public Task StopExecution(RobStopMode stopMode, bool flag) { throw new NotImplementedException(); }
    }

    internal partial class VirtualController
    {
        private readonly Dictionary<uint, Action<RobControllerExecutionState>> _executionSubscribers = new Dictionary<uint, Action<RobControllerExecutionState>>();
        private uint _nextSubscription = 1;
        private RobControllerExecutionState _executionState = RobControllerExecutionState.Stopped;

        /// <summary>
        /// The RAPID execution state of the controller.
        /// </summary>
        internal RobControllerExecutionState ExecutionState
        {
            get { return _executionState; }
        }

        internal uint Subscribe(Action<RobControllerExecutionState> handler)
        {
            lock (SyncRoot)
            {
                _executionSubscribers.Add(_nextSubscription, handler);
                return _nextSubscription++;
            }
        }

        internal void Unsubscribe(uint[] subscriptionIds)
        {
            lock (SyncRoot)
            {
                foreach (uint id in subscriptionIds)
                {
                    _executionSubscribers.Remove(id);
                }
            }
        }

        /// <summary>
        /// Changes the execution state and tells the subscribers.
        /// </summary>
        internal void SetExecutionState(RobControllerExecutionState state)
        {
            Action<RobControllerExecutionState>[] handlers;
            lock (SyncRoot)
            {
                if (_executionState == state)
                    return;
                _executionState = state;
                handlers = _executionSubscribers.Values.ToArray();
            }
            foreach (Action<RobControllerExecutionState> handler in handlers)
            {
                handler(state);
            }
        }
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
