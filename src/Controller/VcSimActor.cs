/*
 * Connects a virtual robot controller to the simulator as a simulation actor and keeps the
 * controller's virtual clock in step with simulation time. In free-run mode the controller runs on
 * its own clock, and QuerySimStep reports how far that clock moved. In synchronized mode
 * BeginSetSimTime gives the controller whole-unit time slices, and EndSetSimTime waits for the
 * info stream's end-of-slice event before ticking the helper. The expected call order is
 * Initialize, BeforeStart, Start, then the per-step calls, then Stop and Dispose. A
 * stopped-execution event or an empty task set sets _stopPending, which EndSetSimTime counts down
 * to a final stop.
 */
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.Controller
{
    public class VcSimActor : ISimulationActor, IDisposable
    {
        private RsIrc5Controller _controller;
        private VcSimHelper _simHelper;
        private uint _timeSlice;
        /// <summary>
        /// Fraction of simulation time not yet handed to the controller, carried into the next
        /// BeginSetSimTime.
        /// </summary>
        private double _remainingSlice;
        /// <summary>
        /// When nonzero, a stop is requested. EndSetSimTime holds it at 1 while the helper still
        /// has pending work and stops the actor once it reaches zero.
        /// </summary>
        int _stopPending;
        uint _lastTimeStamp;

        TaskCompletionSource<object> _endOfSliceTask;
        bool _slicePending;

        RobControllerConnection Connection
        {
            get { return _controller.GetControllerConnection(); }
        }

        ControllerSimulationConfiguration SimConfig
        {
            get { return Simulator.ActiveConfiguration.ControllerConfigurations[_controller]; }
        }

        public int Priority
        {
            get { return 0; }
        }

        public void QuerySimStep(double prevSimTime, ref double suggestedStep, ref double minStep)
        {
            if (_freeRun)
            {
                uint abspos = Connection.VirtualTime.GetTime().Result;

                // BeforeStart resets this to 0, so the first reading after a start gives a zero
                // step.
                if (_lastTimeStamp == 0)
                    _lastTimeStamp = abspos;

                suggestedStep = (double)(abspos - _lastTimeStamp);
                _lastTimeStamp = abspos;

                // A zero step becomes 1E-10 so that the reported step is never zero.
                if (suggestedStep == 0.0)
                    suggestedStep = 1E-10;

                if (minStep < suggestedStep)
                    minStep = suggestedStep;
            }
        }


        public async Task BeginSetSimTime(double simTime, double prevSimTime)
        {
            if (_state != SimulationActorState.Running)
                return;

            if (!_freeRun)
            {
                // For example, with prevSimTime 0, simTime 24.5 and no remainder, the slice is
                // 24.5. That runs 24 units and carries 0.5 forward. A total below 10 only
                // accumulates, and the controller is not run.
                double timeSlice = simTime - prevSimTime + _remainingSlice;

                if (timeSlice >= 10)
                {
                    uint actualSlice = (uint)Math.Floor(timeSlice);
                    // The slice size is sent to the controller only when it changes.
                    if (actualSlice != _timeSlice)
                    {
                        _timeSlice = actualSlice;
                        await Connection.VirtualTime.SetTimeSlice(_timeSlice);
                    }

                    _slicePending = true;
                    _remainingSlice = timeSlice - actualSlice;
                    // A fresh completion source is created before Run, so an end-of-slice event
                    // raised by this run completes this step's task.
                    _endOfSliceTask = new TaskCompletionSource<object>();
                    await Connection.VirtualTime.Run();
                }
                else
                {
                    _slicePending = false;
                    _remainingSlice = timeSlice;
                }
            }
        }

        public async Task EndSetSimTime(double simTime)
        {
            if (_state != SimulationActorState.Running)
                return;

            if (!_freeRun && _slicePending)
            {
                // Helper_EndOfSlice completes the task. A false result means the slice did not end
                // within the wait.
                if (!await _endOfSliceTask.Task.WaitAsync(10000))
                    throw new TimeoutException("Timeout in VcSimActor.EndSetSimTime()");
            }

            bool morepending;
            morepending = await _simHelper.Tick();

            // With work still pending the countdown holds at 1. Otherwise the first idle tick
            // brings it to zero, restores speed 100 and Whole mode, resumes the clock and marks
            // the actor stopped.
            if (_stopPending > 0)
            {
                if (morepending)
                    _stopPending = 1;
                else
                {
                    if (--_stopPending == 0)
                    {
                        await Connection.VirtualTime.SetVirtualTimeSpeed(100);
                        await _simHelper.SetVirtualTimeMode(RobVirtualTimeMode.Whole);
                        await Connection.VirtualTime.Run();
                        _state = SimulationActorState.Stopped;
                    }
                }
            }
        }


        SimulationActorState _state = SimulationActorState.Stopped;
        bool _freeRun = true;

        public void Initialize(ProjectObject simulatedObject)
        {
            _controller = (RsIrc5Controller)simulatedObject;
            _state = SimulationActorState.Stopped;
            _simHelper = VcManager.GetSimHelper(_controller);

            VcManager.ExecutionStateChanged += VcManager_ExecutionStateChanged;
        }

        public void Dispose()
        {
            VcManager.ExecutionStateChanged -= VcManager_ExecutionStateChanged;
        }

        private void VcManager_ExecutionStateChanged(RsIrc5Controller ctrl, RobControllerExecutionState State)
        {
            if (ctrl == _controller && _state == SimulationActorState.Running)
            {
                // A stopped controller ends the simulation only when AutoStopSimulation is set for
                // it.
                if ((State == RobControllerExecutionState.Stopped) && SimConfig.AutoStopSimulation)
                    _stopPending = 1;
            }
        }

        public async Task<bool> BeforeStart()
        {
            _lastTimeStamp = 0;
            _remainingSlice = 0;

            SimulationConfiguration simConfig = Simulator.ActiveConfiguration;
            var ctrlConf = simConfig.ControllerConfigurations[_controller];
            _freeRun = simConfig.VirtualTimeMode == VirtualTimeMode.FreeRun;

            // Stop removes this subscription again.
            _controller.GetControllerConnection().InfoStream.GetInfoStreamHelper().EndOfSlice += Helper_EndOfSlice;

            bool stop = true;

            List<RsTask> allTasks = new List<RsTask>(_controller.Tasks);
            allTasks.AddRange(_controller.NonMotionTasks);

            // Maps each active task's name to its configured entry point. Motion and non-motion
            // tasks are both included.
            Dictionary<string, string> data = new Dictionary<string, string>(allTasks
                .Where((t) => ctrlConf.TaskConfigurations[t].Active)
                .ToDictionary<RsTask, string, string>((t) => t.Name, (t) => ctrlConf.TaskConfigurations[t].EntryPoint));

            // An exception from ActivateTasks is swallowed and leaves stop true, so the actor is
            // scheduled to stop.
            try
            {
                await _simHelper.ActivateTasks(data);

                stop = data.Count() == 0;
            }
            catch
            {
            }

            // The method returns true even when no tasks run; the pending stop is handled in
            // EndSetSimTime.
            if (stop)
            {
                _stopPending = 1;
                return true;
            }

            await _simHelper.InitStart();

            return true;
        }

        private void Helper_EndOfSlice()
        {
            if (_endOfSliceTask != null)
                _endOfSliceTask.TrySetResult(null);
        }

        public async Task Start()
        {
            // Simulator.Resolution is truncated to a uint and also sets the joint stream interval.
            _timeSlice = (uint)Simulator.Resolution;

            bool stopAtBreakpoint = _controller.StopAtBreakpoints;
            _simHelper.StopTimer();

            try
            {
                await _simHelper.ActivateMechunits();

                _simHelper.SetJointStreamInterval(_timeSlice);

                // Stopping at breakpoints is requested only in free-run mode.
                await _simHelper.StartProgram(_freeRun && stopAtBreakpoint, SimConfig.RunMode);
            }
            catch (RobApiException e)
            {
                RobApiLogger.LogRobApiException(null, RobCtrlType.Virtual, e);
                return;
            }
            catch (Exception e)
            {
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(e);
                return;
            }

            _state = SimulationActorState.Running;

            // Free run sets the speed as a percentage (or the maximum for full speed) and starts
            // the clock at once. Synchronized mode uses maximum speed and WholeSync, and it only
            // sets the slice, leaving BeginSetSimTime to run each slice.
            if (_freeRun)
            {
                await Connection.VirtualTime.SetVirtualTimeSpeed(Simulator.FullSpeed ? UInt32.MaxValue : (uint)(Simulator.SimulationSpeed * 100));
                await _simHelper.SetVirtualTimeMode(RobVirtualTimeMode.Whole);
                await Connection.VirtualTime.Run();
            }
            else
            {
                await Connection.VirtualTime.SetVirtualTimeSpeed(UInt32.MaxValue);
                await _simHelper.SetVirtualTimeMode(RobVirtualTimeMode.WholeSync);
                await Connection.VirtualTime.SetTimeSlice(_timeSlice);
            }
        }


        public async Task Stop()
        {
            // Unsubscribes and resets the mode and stop flags, so a later BeforeStart begins from
            // defaults.
            _controller.GetControllerConnection().InfoStream.GetInfoStreamHelper().EndOfSlice -= Helper_EndOfSlice;

            await _simHelper.StopProgram();
            _state = SimulationActorState.Stopped;
            _freeRun = true;
            _stopPending = 0;
            _simHelper.StartTimer();
        }

        public SimulationActorState GetSimulationActorState()
        {
            return _state;
        }
    }
}
