/*
 * Feeds a virtual controller's runtime data into the station simulation and drives the
 * controller's program and motion setup. When the controller first reaches the Activated state, it
 * subscribes to execution-state changes and event log messages, sets up the info stream and starts
 * a timer at the simulator resolution. Each timer tick rebuilds the motion subscription if the
 * unit mapping changed, then calls Tick. Tick drains queued motion, IO and event log data, writes
 * joint samples into mapped mechanisms and sends everything to the data recorder. State is shared
 * through _mapMechUnits, filled by AddMechUnitMapping, and through _pendingEvents, filled by the
 * event log handler and swapped out by Tick. The _needUpdateInfoStreamSubscriptions flag is set by
 * mapping changes and cleared when the subscription is rebuilt.
 */
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Timers;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RobApi;
using DRAVEVIO.Robotics.RobotStudio.EnvironmentSetup;
using RobotStudio.API.Internal;
using System.Globalization;
using System.Linq;
using RobotStudio.Services.RobApi.Retained;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Systems;
using RobotStudio.Resources;
using RobotStudio.Services.RobApi.Desktop;

namespace RobotStudio.Services.Controller
{
    public class VcSimHelper : IDisposable
    {
        /// <summary>
        /// Per-unit mapping state that connects streamed controller axes to a station mechanism.
        /// The stream handling in Tick writes JointValues, and the apply step in Tick reads them
        /// back and clears JointValuesChanged.
        /// </summary>
        class MechUnitInfo
        {
            public Mechanism Mechanism;
            /// <summary>
            /// Gives, per controller axis, the slot in the mechanism's joint array. In the sparse
            /// branch of Tick, the index j only advances on axes whose factor is positive.
            /// </summary>
            public int[] JointIndex;
            /// <summary>
            /// Holds 1 for axes with a logical axis of 0 or more and 0 for axes marked -1, as built
            /// in AddMechUnitMapping.
            /// </summary>
            public int[] Factors;
            public MechanicalUnitType mechUnitType;
            /// <summary>
            /// Sized to the joint index length and zero at first. Each GroupPos sample overwrites
            /// one entry, chosen by its axis number.
            /// </summary>
            internal float[] JointValues;
            internal bool JointValuesChanged;
            /// <summary>
            /// Seconds of process time of the last sample that actually changed a value, passed to
            /// the mechanism and the recorder.
            /// </summary>
            internal double TimeStamp;
        }

        /// <summary>
        /// An event log message held until the next Tick. It keeps the localized body and the
        /// process time in milliseconds taken when the message arrived.
        /// </summary>
        class EventInfo
        {
            public RobRetainedEventLogMessage Msg;
            public RobElogMessageText Body;
            public uint ProcessTime;
        }

        private RsIrc5Controller _controller;
        /// <summary>
        /// Unit names from the controller config data. The set is loaded lazily in Tick and cleared
        /// whenever the controller is not activated and mapped. Only units in both this set and
        /// _mapMechUnits get joint values applied.
        /// </summary>
        private HashSet<string> _vcHelperMechUnits = new HashSet<string>();
        private Dictionary<string, MechUnitInfo> _mapMechUnits = new Dictionary<string, MechUnitInfo>();
        /// <summary>
        /// Guards Tick against re-entry, since Tick is internal and can be called outside the timer
        /// handler.
        /// </summary>
        private bool _executingTick;
        /// <summary>
        /// The GroupPos sampling interval in multiples of the controller's joint stream sample
        /// rate; it never goes below 1.
        /// </summary>
        private int _jointStreamInterval = 1;
        private System.Timers.Timer _timer;
        private DataRecorderControllerSource _dataRecorderSource;
        private List<EventInfo> _pendingEvents = new List<EventInfo>();
        /// <summary>
        /// Subscription ids for execution-state changes, released in Dispose.
        /// </summary>
        private uint[] _subscriptions;
        private bool _needUpdateInfoStreamSubscriptions;
        /// <summary>
        /// Has a single slot. The timer handler takes it with a zero wait, so an Elapsed event that
        /// overlaps a running tick is dropped rather than queued.
        /// </summary>
        private SemaphoreSlim _timerLock = new SemaphoreSlim(1);
        public static int[] MocStopErrors { get { return _mocStopErrors; } }
        /// <summary>
        /// Event log ids that make Tick return false for the tick in which any of them is drained.
        /// </summary>
        private static int[] _mocStopErrors = new int[] { 50026, 50027, 50029, 50050, 50065, 50080, 50140, 50143, 50145, 50161, 50201, };

        /// <summary>
        /// Setup here is passive. Elapsed is marshalled through RobotStudio's synchronizing object,
        /// the interval is only set in StartTimer, and the real work waits for the state-change
        /// handler.
        /// </summary>
        public VcSimHelper(RsIrc5Controller ctrl)
        {
            _controller = ctrl;
            _timer = new System.Timers.Timer();
            _timer.SynchronizingObject = RobotStudioAPI.SynchronizeInvoke;
            _timer.Elapsed += _timer_Elapsed;
            // The cast yields null if the named recorder source is not a
            // DataRecorderControllerSource.
            _dataRecorderSource = Simulator.DataRecorder.Sources["RobotStudio.ControllerSource"] as DataRecorderControllerSource;
            ctrl.SystemStateChanged += ctrl_SystemStateChanged;

        }

        /// <summary>
        /// Resolved from the controller on every access rather than cached, so it follows whatever
        /// connection the controller currently has.
        /// </summary>
        private RobControllerConnection Connection
        {
            get { return _controller.GetControllerConnection(); }
        }

        /// <summary>
        /// Looks up the active simulation configuration on each access.
        /// </summary>
        private ControllerSimulationConfiguration SimConfig
        {
            get { return Simulator.ActiveConfiguration.ControllerConfigurations[_controller]; }
        }


        /// <summary>
        /// Runs its setup once: on the first Activated state it unsubscribes itself. Because the
        /// handler is async void, the catch logs failures instead of letting them escape the event.
        /// </summary>
        private async void ctrl_SystemStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (_controller.SystemState == SystemState.Activated)
                {
                    _controller.SystemStateChanged -= ctrl_SystemStateChanged;
                    using (Connection.BlockRestart()) // Prevent reset when we activate a program
                    {
                        // The event log handler is attached before the subscriptions, so messages
                        // logged from here on are queued for Tick.
                        RobRetainedEventLog elog = await Connection.GetRetained().EventLog;
                        elog.MessageAdded += elog_MessageAdded;
                        _subscriptions = await Task.WhenAll(
                            Connection.Rapid.SubscribeOnControllerExecutionState(OnExecutionStateChange)
                            );

                        // In SystemFailure the info stream is neither initialized nor subscribed.
                        // The timer is still started below.
                        if (Connection.GetRetained().State.ControllerState != RobControllerState.SystemFailure)
                        {
                            await Connection.InfoStream.GetInfoStreamHelper().Initialize();
                            await UpdateMechUnitInfoStreamSubscription();
                        }

                    }
                    // Starts after the using block, so the restart block has already been released
                    // when ticking begins.
                    StartTimer();
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Forwards every state to VcManager. It also starts the helper's process timer on Running
        /// and stops it on Stopped; other states leave the timer as it is.
        /// </summary>
        private void OnExecutionStateChange(RobControllerConnection conn, RobControllerExecutionState state)
        {
            VcManager.OnExecutionStateChange(_controller, state);
            if (state == RobControllerExecutionState.Running)
            {
                Connection.InfoStream.GetInfoStreamHelper().StartProcessTimer();
            }
            if (state == RobControllerExecutionState.Stopped)
            {
                Connection.InfoStream.GetInfoStreamHelper().StopProcessTimer();
            }
        }

        /// <summary>
        /// The process time is read before the awaits on localized texts, so the stamp reflects
        /// when the message arrived, not when its body finished loading.
        /// </summary>
        private async void elog_MessageAdded(RobRetainedEventLogMessage obj)
        {
            try
            {
                uint procTime = Connection.InfoStream.GetInfoStreamHelper().ProcessTime;
                RobElogTexts texts = await Connection.GetRetained().LocalizedTexts.ElogTexts;
                RobElogMessageText body = await texts.GetMessageBody(obj.Message);
                _pendingEvents.Add(new EventInfo() { Msg = obj, ProcessTime = procTime, Body = body });
            }
            catch (Exception e)
            {
                ApplicationLogger.LogException(e);
            }
        }

        /// <summary>
        /// Reverses the setup. The event log handler is detached only if the retained EventLog task
        /// has already completed, so .Result does not block. The timer and lock are nulled so a
        /// late timer callback sees them gone.
        /// </summary>
        public void Dispose()
        {
            _controller.SystemStateChanged -= ctrl_SystemStateChanged;
            if (Connection != null && _subscriptions != null)
            {
                Connection.TryUnsubscribe(_subscriptions);
            }
            if (Connection != null && Connection.GetRetained().EventLog.IsCompleted)
            {
                Connection.GetRetained().EventLog.Result.MessageAdded -= elog_MessageAdded;
            }
            _timer.Elapsed -= _timer_Elapsed;
            StopTimer();
            _timer.Dispose();
            _timer = null;

            _timerLock.Dispose();
            _timerLock = null;
        }

        /// <summary>
        /// Timer entry point. It refreshes the motion subscription when flagged and then runs one
        /// Tick, with at most one such body running at a time.
        /// </summary>
        private async void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_timerLock == null) return;
            if (!_timerLock.Wait(0)) { return; } // Previous tick has not completed
            try
            {
                // When flagged but not connected, the flag stays set and the refresh is retried on
                // a later tick.
                if (_needUpdateInfoStreamSubscriptions && _controller.GetControllerConnection().IsConnected)
                {
                    await UpdateMechUnitInfoStreamSubscription();
                }
                await Tick();
            }
            catch (Exception ex)
            {
                // Communication errors are dropped silently. Other RobApi errors go to the RobApi
                // logger, and anything else goes to the application log.
                ex = ex.Unwrap();
                var robEx = ex as RobApiException;
                if (robEx == null)
                    ApplicationLogger.LogException(ex);
                else if (robEx.RobHResult != RobApiHResult.CommunicationError)
                    RobotStudio.Services.Systems.RobApiLogger.LogRobApiException(null, RobCtrlType.Virtual, robEx);
            }
            finally
            {
                // Dispose may have run while this tick awaited; the lock is gone then.
                _timerLock?.Release();
            }
        }

        /// <summary>
        /// The interval is read from Simulator.Resolution on each start, so a changed resolution
        /// takes effect on restart.
        /// </summary>
        internal void StartTimer()
        {
            _timer.Interval = Simulator.Resolution;
            _timer.Start();
        }

        internal void StopTimer()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Returns true only when at least one configured, mapped unit got new joint values and no
        /// stop-listed event log id was drained. It returns false when disposed, re-entered, or
        /// when the controller is not activated and mapped.
        /// </summary>
        internal async Task<bool> Tick()
        {
            if (_timer == null || _executingTick)
                return false;
            _executingTick = true;
            try
            {
                bool result = false;
                // Clearing the set forces the config data to be read again once the controller is
                // mapped again.
                if (_controller.SystemState != SystemState.Activated || _controller.MappingState != ControllerMappingState.Mapped)
                {
                    _vcHelperMechUnits.Clear();
                    return false;
                }
                // Read mechunits
                if (_vcHelperMechUnits.Count == 0)
                {
                    // Config data may be null, in which case the set stays empty and no joints are
                    // applied this tick.
                    var configData = VcManager.GetConfigData(_controller);
                    if (configData != null)
                    {
                        _vcHelperMechUnits = new HashSet<string>(configData.MechUnits.Keys);
                    }
                }

                // Sort out static moc events from InfoStreamHelper
                foreach (var mocEvent in Connection.InfoStream.GetInfoStreamHelper().GetMocEvents())
                {
                    var mechUnit = mocEvent.Signal.MechUnit;
                    var type = mocEvent.Signal.Type;
                    var axis = mocEvent.Signal.Axis;
                    // Process time is in milliseconds and null counts as 0. For example, 1500
                    // becomes 1.5 s.
                    double timeStampSec = 0.001 * (mocEvent.ProcessTime ?? 0);

                    // Joint samples are parsed with the invariant culture and stored only for
                    // mapped units. They skip the motion event below, and a sample that fails to
                    // parse is logged once and skipped.
                    if (type == RobInfoStreamMocSignalType.GroupPos || type == RobInfoStreamMocSignalType.GroupPosDefined)
                    {
                        try
                        {
                            var joint = float.Parse(mocEvent.Data, System.Globalization.CultureInfo.InvariantCulture);
                            MechUnitInfo info;
                            if (_mapMechUnits.TryGetValue(mechUnit, out info))
                            {
                                // Repeated identical samples do not mark the unit changed or move
                                // its time stamp.
                                if (joint != info.JointValues[axis])
                                {
                                    info.JointValues[axis] = joint;
                                    info.JointValuesChanged = true;
                                    info.TimeStamp = timeStampSec;
                                }
                            }
                            continue;
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogExceptionOnce(ex, true);
                            continue;
                        }
                    }

                    string val = mocEvent.Data;
                    // For instruction signals, the raw data is replaced by the resolved routine
                    // text from GetTarget, which is empty when the data does not match.
                    if (type == RobInfoStreamMocSignalType.RunInstructionHold ||
                        type == RobInfoStreamMocSignalType.RunInstructionStep ||
                        type == RobInfoStreamMocSignalType.RunInstructionCycle)
                    {
                        val = await GetTarget(mocEvent.Data);
                    }

                    ControllerHelper.RaiseMotionEvent(_controller, mechUnit, (int)type, val, timeStampSec);
                    // Listeners always get the event, but the recorder only gets samples with a
                    // real process time. Axis -1 marks unit-level signals such as the TCP ones,
                    // which are written without an axis.
                    if (mocEvent.ProcessTime != null)
                    {
                        if (axis == -1)
                        {
                            _dataRecorderSource.WriteMotionSignal(timeStampSec, _controller, mechUnit, (int)type, val);
                        }
                        else
                        {
                            _dataRecorderSource.WriteMotionSignal(timeStampSec, _controller, mechUnit, (int)type, val, axis);
                        }
                    }
                }

                // Apply new joint values
                foreach (var kvp in _mapMechUnits)
                {
                    if (_vcHelperMechUnits.Contains(kvp.Key))
                    {
                        var info = kvp.Value;
                        var mech = info.Mechanism;
                        if (info.JointValuesChanged)
                        {
                            result = true;
                            info.JointValuesChanged = false;
                            // Build jointArray
                            int jointCount = mech.GetJointTypes().Length;
                            double[] jointArray = null;
                            // A length mismatch starts from the mechanism's current values, so
                            // joints the stream does not drive keep them. Axes with factor 0
                            // consume no JointIndex slot. For example, with 7 axes, factors
                            // {1,1,1,1,1,1,0} and 6 joints, axes 0–5 fill JointIndex[0..5] and
                            // axis 6 is skipped.
                            if (info.JointValues.Length != jointCount)
                            {
                                jointArray = mech.GetJointValues();
                                // Update only new jointvalues
                                for (int i = 0, j = 0; i < info.JointValues.Length && j < jointCount; i++)
                                {
                                    if (info.Factors[i] > 0)
                                    {
                                        jointArray[info.JointIndex[j++]] = info.JointValues[i] * info.Factors[i];
                                    }
                                }
                            }
                            else
                            {
                                // With equal lengths a fresh array is filled. Each axis is
                                // multiplied by its factor, so a factor-0 axis writes 0 at its
                                // slot.
                                jointArray = new double[jointCount];
                                for (int i = 0; i < jointCount; i++)
                                {
                                    jointArray[info.JointIndex[i]] = info.JointValues[i] * info.Factors[i];
                                }
                            }

                            // The same time stamp and array go to the mechanism and the recorder,
                            // keeping playback aligned with the simulation.
                            mech.SetJointValuesInternal(jointArray, info.TimeStamp, true);
                            _dataRecorderSource.WriteJoints(info.TimeStamp, _controller, mech, kvp.Key, jointArray);
                        }


                    }
                }

                // Handle IO events
                foreach (var ioData in Connection.InfoStream.GetInfoStreamHelper().GetIOEvents())
                {
                    // IO events follow the motion pattern: they are always raised, but recorded
                    // only with a real process time.
                    double timeStampSec = 0.001 * (ioData.ProcessTime ?? 0);
                    ControllerHelper.RaiseIOSignalEvent(_controller, ioData.Signal, ioData.Value, timeStampSec);
                    if (ioData.ProcessTime != null)
                    {
                        _dataRecorderSource.WriteIOSignal(timeStampSec, _controller, ioData.Signal, ioData.Value);
                    }
                }

                // Event log
                var events = _pendingEvents;
                // Swapping the list rather than clearing it lets the loop work on a snapshot,
                // while messages arriving later land in the fresh list for the next tick.
                _pendingEvents = new List<EventInfo>();
                foreach (var eventData in events)
                {
                    // The recorded text is the id followed by title, description, consequences,
                    // causes and actions, joined by '|'. The time is converted from milliseconds
                    // to seconds.
                    _dataRecorderSource.WriteEventLog(0.001 * eventData.ProcessTime, _controller, eventData.Msg.Id, eventData.Msg.Id + "|"
                    + eventData.Body.Title + "|"
                    + eventData.Body.Description + "|"
                    + eventData.Body.Consequences + "|"
                    + eventData.Body.Causes + "|"
                    + eventData.Body.Actions);

                    // A stop-listed id forces false even if joints moved earlier in this tick.
                    if (MocStopErrors.Contains(eventData.Msg.Id))
                    {
                        result = false;
                    }
                }

                return result;
            }
            finally
            {
                _executingTick = false;
            }
        }

        /// <summary>
        /// Parses "/task/module/line,col:line,col", optionally followed by a second
        /// "/module/line,col:line,col" range, trying the two-range form first. The result is
        /// "routine path/line|caller path/line|body|data". Each path is the symbol URL minus its
        /// first segment, so "/A/B/C" becomes "B/C".
        /// </summary>
        internal async Task<string> GetTarget(string data)
        {
            Match match = Regex.Match(data, @"/(?<task>\w+)/(?<mod1>\w+)/(?<sl1>\d+),(?<sc1>\d+):(?<el1>\d+),(?<ec1>\d+)/(?<mod2>\w+)/(?<sl2>\d+),(?<sc2>\d+):(?<el2>\d+),(?<ec2>\d+)");
            if (!match.Success)
            {
                match = Regex.Match(data, @"/(?<task>\w+)/(?<mod1>\w+)/(?<sl1>\d+),(?<sc1>\d+):(?<el1>\d+),(?<ec1>\d+)");
            }

            if (match.Success)
            {
                try
                {
                    string task = match.Groups["task"].Value;
                    string module1 = match.Groups["mod1"].Value;
                    string module2Name = "";
                    if (match.Groups["mod2"].Success)
                    {
                        module2Name = match.Groups["mod2"].Value;
                    }

                    RobPos pos1 = new RobPos(int.Parse(match.Groups["sl1"].Value), int.Parse(match.Groups["sc1"].Value));
                    RobSymbol caller = await Connection.Rapid.GetRoutine(task, module1, pos1);

                    if (match.Groups["sl2"].Success && match.Groups["sc2"].Success)
                    {
                        RobPos pos2 = new RobPos(int.Parse(match.Groups["sl2"].Value), int.Parse(match.Groups["sc2"].Value));
                        RobSymbol callee = await Connection.Rapid.GetRoutine(task, module2Name, pos2);

                        // Reads the callee text from the second range's start to its end line,
                        // with -1 as the end column rather than the parsed one.
                        RobPosExt posext = new RobPosExt(pos2, new RobPos(int.Parse(match.Groups["el2"].Value), -1));

                        string calleeBody = await Connection.Rapid.GetTextRange(task, module2Name, posext);
                        return string.Format("{0}/{1}|{2}/{3}|{4}|{5}", callee.Url.Substring(callee.Url.IndexOf('/', 1) + 1), pos2.Line, caller.Url.Substring(caller.Url.IndexOf('/', 1) + 1), pos1.Line, calleeBody, data);
                    }
                    else
                    {
                        RobPosExt posext = new RobPosExt(pos1, new RobPos(int.Parse(match.Groups["el1"].Value), -1));
                        string callerBody = await Connection.Rapid.GetTextRange(task, module1, posext);

                        // With only one range, the caller fields are left empty. For
                        // "/T/M/10,5:12,3" the result has the form
                        // "routine/10|/||body|/T/M/10,5:12,3".
                        return string.Format("{0}/{1}|{2}/{3}|{4}|{5}", caller.Url.Substring(caller.Url.IndexOf('/', 1) + 1), pos1.Line, "", "", (string)callerBody, data);
                    }

                }
                catch { }
            }
            // Returned both when neither pattern matches and when any lookup or parse inside the
            // try fails.
            return string.Empty;
        }

        /// <summary>
        /// A unit that is already mapped keeps its first mapping; use ChangeMechUnitData to alter
        /// it. Logical axes map to factors so that {1,2,-1} becomes {1,1,0}. Setting the flag makes
        /// the next tick or program start resubscribe.
        /// </summary>
        internal void AddMechUnitMapping(string mechUnitName, Mechanism mech)
        {
            if (_mapMechUnits.ContainsKey(mechUnitName))
                return;
            // Construct array
            var unit = _controller.MechanicalUnits[mechUnitName];
            var jointIndex = unit.GetMechanismJointIndex();
            var factors = unit.GetLogicalAxis();
            var jointCount = jointIndex.Length;
            var mechUnitType = unit.MechanicalUnitType;

            var types = mech.GetJointTypes();
            MechUnitInfo info = new MechUnitInfo()
            {
                Mechanism = mech,
                JointIndex = jointIndex,
                Factors = factors.Select(p => (p > -1 ? 1 : 0)).ToArray(),
                JointValues = new float[jointCount],
                JointValuesChanged = false,
                mechUnitType = mechUnitType
            };
            _mapMechUnits.Add(mechUnitName, info);
            _needUpdateInfoStreamSubscriptions = true;
        }

        /// <summary>
        /// Returns false for unknown units. A null argument leaves that field unchanged. The joint
        /// index is copied, so later edits to the caller's array have no effect. The subscription
        /// flag is not touched because the axis count does not change.
        /// </summary>
        internal bool ChangeMechUnitData(string mechUnitName, Mechanism mechanism, int[] jointIndex)
        {
            if (!_mapMechUnits.ContainsKey(mechUnitName))
                return false;
            if (mechanism != null)
            {
                _mapMechUnits[mechUnitName].Mechanism = mechanism;
            }
            if (jointIndex != null)
            {
                _mapMechUnits[mechUnitName].JointIndex = new int[jointIndex.Length];
                jointIndex.CopyTo(_mapMechUnits[mechUnitName].JointIndex, 0);
            }
            return true;
        }

        /// <summary>
        /// Requests a resubscription only when a mapping was actually removed.
        /// </summary>
        internal void RemoveMechUnit(RsMechanicalUnit mechUnit)
        {
            if (mechUnit == null)
                throw new ArgumentNullException("mechUnit");
            if (_mapMechUnits.Remove(mechUnit.Name))
            {
                _needUpdateInfoStreamSubscriptions = true;
            }
        }

        /// <summary>
        /// Divides milliseconds by the configured sample rate, truncates, and clamps to at least 1.
        /// For example, 24 ms at rate 12 gives 2, and 5 ms gives 0, which becomes 1. A
        /// resubscription is flagged only when the result changes.
        /// </summary>
        internal void SetJointStreamInterval(uint ms)
        {
            var cfg = VcManager.GetConfigData(_controller);
            double sampleRate = cfg.JointStreamSampleRate;
            int interval = (int)(ms / sampleRate);
            if (interval < 1)
                interval = 1;
            if (interval != _jointStreamInterval)
            {
                _jointStreamInterval = interval;
                _needUpdateInfoStreamSubscriptions = true;
            }
        }

        /// <summary>
        /// Does nothing unless auto start is on. Under the RAPID mastership, each panel task named
        /// in the dictionary is selected and its program pointer set to the mapped routine; all
        /// other tasks are deselected.
        /// </summary>
        internal async Task ActivateTasks(Dictionary<string, string> tasksToActivate)
        {
            if (!SimConfig.AutoStartProgram)
                return;

            var taskPanel = await Connection.Rapid.GetTaskPanel();

            await Connection.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
            {
                foreach (var task in taskPanel)
                {
                    RobTaskSelectionState state = RobTaskSelectionState.Deselected;

                    string tpName;
                    if (tasksToActivate.TryGetValue(task.Name, out tpName))
                    {
                        state = RobTaskSelectionState.Selected;
                    }
                    if (state == RobTaskSelectionState.Selected)
                    {
                        await SetProgramPointer(task.Name, tpName);
                    }
                    // The pointer is set before the selection state is written, and the state is
                    // only written when it differs from the current one.
                    if (task.State != state) // Only change state if change is needed
                    {
                        await Connection.Rapid.SetTaskSelectionState(task.Name, state);
                    }
                }
            });

        }

        /// <summary>
        /// Counts only the children of the task node that RobRapid identifies as program modules.
        /// </summary>
        internal async Task<int> GetNumberOfProgramModules(string taskName)
        {
            var modules = await Connection.GetChildren("/RAPID/" + taskName);
            return modules.Where(m => RobRapid.IsObjectProgramModule(m)).Count();
        }

        /// <summary>
        /// Aborts the task's execution level before moving the pointer; a failure in that abort is
        /// not caught here. Four known RobApi codes add a user-facing reason to the station log,
        /// while any other failure goes only to the application log. Every failure returns false.
        /// </summary>
        internal async Task<bool> SetProgramPointer(string taskName, string routine)
        {
            await Connection.Rapid.AbortExecutionLevel(taskName);

            try
            {
                await Connection.Rapid.SetProgramPointerToRoutine(taskName, routine);
            }
            catch (Exception e)
            {
                bool logToLogger = false;
                string VCErrorMessageToLogger = string.Format(Strings.FailedSetPP, _controller, taskName);

                var robEx = e as RobApiException;
                if (robEx != null)
                {
                    if (robEx.RobHResult == RobApiHResult.DATA_RAPID_SYM_NOT_FOUND) //Routine: %arg1% found missing
                    {
                        VCErrorMessageToLogger += " " + string.Format(Strings.RAPIDSymbolNotFound2, routine);
                        logToLogger = true;
                    }
                    else if (robEx.RobHResult == RobApiHResult.DATA_RAPID_NOT_ERROR_FREE) //The selected program task contains RAPID syntax errors
                    {
                        VCErrorMessageToLogger += " " + Strings.TASK_RAPID_SYNTAX_ERRORS;
                        logToLogger = true;
                    }
                    else if (robEx.RobHResult == RobApiHResult.DATA_CTRLSTATE) //The current controller state does not allow to do the requested operation 
                    {
                        VCErrorMessageToLogger += " " + Strings.SYS_CTRL_E_TASK_STATE;
                        logToLogger = true;
                    }
                    else if (robEx.RobHResult == RobApiHResult.DATA_INVALIDRAPIDCODEONRUN) //The requested routine is not available in this RAPID task and can therefore not be selected as entry point
                    {
                        VCErrorMessageToLogger += " " + Strings.SYS_CTRL_E_RAPID_SEMANTIC_ERROR;
                        logToLogger = true;
                    }
                }

                if (logToLogger)
                {
                    Logger.AddMessage(new LogMessage(VCErrorMessageToLogger, LogMessageSeverity.Error));
                }
                else
                {
                    //Add the exception but no need to propagate it.
                    ApplicationLogger.LogException(VCErrorMessageToLogger, e, true);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Skipped when auto start is off. Otherwise it switches to auto mode, turns motors on and
        /// acknowledges the action dialog, in that order.
        /// </summary>
        internal async Task InitStart()
        {
            if (!SimConfig.AutoStartProgram)
                return;


            await Connection.VcPanel.SetOperatingMode(RobControllerOperatingMode.Auto);
            await Connection.VcPanel.SetMotorState(true);
            await Connection.Acknowledge(RobAcknowledgeType.ActionDlg);
        }

        /// <summary>
        /// The subscription refresh and the process timer start run before the auto start check.
        /// Streaming therefore works even when the program is not started from here.
        /// </summary>
        internal async Task StartProgram(bool stopAtBreakPoint, int cycle)
        {
            if (_needUpdateInfoStreamSubscriptions)
            {
                await UpdateMechUnitInfoStreamSubscription();
            }
            Connection.InfoStream.GetInfoStreamHelper().StartProcessTimer();
            if (!SimConfig.AutoStartProgram)
                return;

            await Connection.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, async () =>
            {
                await Connection.Rapid.StartExecution(RobRegainMode.Continue, RobExecutionMode.Continue, cycle, false /*No StepIn*/, stopAtBreakPoint, false /* Disable StartupTraps */);
            });
        }

        /// <summary>
        /// Passed as the delegate for the RAPID mastership in StopProgram, so the stop runs while
        /// mastership is held.
        /// </summary>
        private async Task StopExecutionAtCycleEnd()
        {
            await Connection.Rapid.StopExecution(RobStopMode.Cycle, false);
        }

        /// <summary>
        /// Virtual time is reset to time-scale mode at speed 100 and set running whenever the
        /// controller is connected, even with auto start off. RAPID is stopped at cycle end only if
        /// it is currently running.
        /// </summary>
        internal async Task StopProgram()
        {
            try
            {
                // Make sure virtual time is cleared (Might happen that IO moves virtual time and then StopProgram fails
                if (Connection.IsConnected)
                {
                    await SetVirtualTimeMode(RobVirtualTimeMode.TimeScale);
                    await Connection.VirtualTime.SetVirtualTimeSpeed(100U);
                    await Connection.VirtualTime.Run();
                }
                if (!SimConfig.AutoStartProgram) // If not AutoStart then don't deactivate programs (Done in ControllerOffline currently) 
                    return;
                // Stop any programs
                if (Connection.IsConnected && await Connection.Rapid.GetControllerExecutionState() == RobControllerExecutionState.Running)
                {
                    await Connection.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Rapid, StopExecutionAtCycleEnd);
                }
            }
            catch (Exception ex)
            {
                // A failure to reserve mastership is expected and is not logged; every other
                // exception is logged.
                if (!((ex.InnerException as RobApiException)?.RobHResult == RobApiHResult.NETW_IDENTIFIER_RESOURCE_NOT_RESERVED)) // Normal exception when failing to reserve
                    ApplicationLogger.LogException(ex, true);
            }
        }

        /// <summary>
        /// Under the Motion mastership, activates every configured unit that is not a StdIndClient.
        /// StdIndClient units are deactivated when deactivation is allowed and otherwise left as
        /// they are.
        /// </summary>
        internal async Task ActivateMechunits()
        {
            var configData = VcManager.GetConfigData(_controller);

            await Connection.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Motion, async () =>
            {
                foreach (var item in configData.MechUnits)
                {
                    if (item.Value.Type != RobMechUnitType.StdIndClient)
                    {
                        await Connection.Motion.SetMechUnitMode(item.Key, RobMechUnitMode.Activate);
                    }
                    else if (item.Value.DeactAllowed) // Make sure that the added gripper is deactivated
                    {
                        await Connection.Motion.SetMechUnitMode(item.Key, RobMechUnitMode.Deactivate);
                    }
                }
            });
        }

        /// <summary>
        /// Clears the flag before sending the request, so mapping changes made while it is pending
        /// set the flag again for a later tick. Each axis gets a GroupPos signal at the current
        /// interval, and robots also get TCP position and orientation at axis -1. For example, a
        /// 6-axis robot yields 8 signals.
        /// </summary>
        private Task UpdateMechUnitInfoStreamSubscription()
        {
            _needUpdateInfoStreamSubscriptions = false;

            List<RobInfoStreamMocSignal> signals = new List<RobInfoStreamMocSignal>();
            foreach (var kvp in _mapMechUnits)
            {
                signals.AddRange(Enumerable.Range(0, kvp.Value.JointValues.Length).Select(j => new RobInfoStreamMocSignal(kvp.Key, RobInfoStreamMocSignalType.GroupPos, j, _jointStreamInterval)));
                if (kvp.Value.mechUnitType == MechanicalUnitType.Robot)
                {
                    signals.Add(new RobInfoStreamMocSignal(kvp.Key, RobInfoStreamMocSignalType.TCPPos, -1, 1));
                    signals.Add(new RobInfoStreamMocSignal(kvp.Key, RobInfoStreamMocSignalType.TCPOrient, -1, 1));
                }
            }
            var subscriptionTask = Connection.InfoStream.GetInfoStreamHelper().SubscribeMocSignals("VcSimHelper", signals);
            return subscriptionTask;
        }

        /// <summary>
        /// Updates the retained state's mode locally before sending the request, and returns the
        /// controller call so the caller can await it.
        /// </summary>
        internal Task SetVirtualTimeMode(RobVirtualTimeMode mode)
        {
            Connection.GetRetained().State.VirtualTimeMode = mode;
            return Connection.VirtualTime.SetVirtualTimeMode(mode);
        }
    }
}
