// Stand-in for the robot controller's RAPID execution (RobotStudio.Services.RobApi): task panel, program pointer, start and stop, execution state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Globalization;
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

        /// <summary>
        /// The tasks of the controller (CAB_TASKS) with their selection state.
        /// </summary>
        public Task<RobTaskPanelItem[]> GetTaskPanel()
        {
            return Do(vc => vc.TaskNames.Select(t => new RobTaskPanelItem { Name = t, State = vc.IsTaskSelected(t) ? RobTaskSelectionState.Selected : RobTaskSelectionState.Deselected }).ToArray());
        }

        /// <summary>
        /// Selects a task for the next start or leaves it out.
        /// </summary>
        public Task SetTaskSelectionState(string taskName, RobTaskSelectionState state)
        {
            return Do(vc => vc.SelectTask(taskName, state == RobTaskSelectionState.Selected));
        }

        /// <summary>
        /// Drops the task's execution level: its program pointer is lost until set again.
        /// </summary>
        public Task AbortExecutionLevel(string taskName)
        {
            return Do(vc => vc.SetProgramPointer(taskName, null));
        }

        /// <summary>
        /// Sets the task's program pointer to the start of a routine; DATA_RAPID_SYM_NOT_FOUND
        /// when the task has no such routine, DATA_RAPID_NOT_ERROR_FREE when a MoveAbsJ target
        /// cannot be read.
        /// </summary>
        public Task SetProgramPointerToRoutine(string taskName, string routine)
        {
            return Do(vc => vc.SetProgramPointer(taskName, routine));
        }

        /// <summary>
        /// Starts the selected tasks at their program pointers (a single cycle); DATA_CTRLSTATE
        /// with motors off or a selected task without program pointer.
        /// </summary>
        public Task StartExecution(RobRegainMode regainMode, RobExecutionMode executionMode, int cycle, bool stepIn, bool stopAtBreakpoint, bool enableStartupTraps)
        {
            return Do(vc => vc.StartExecution());
        }

        /// <summary>
        /// Stops the program at once (the stand-in runs single cycles, so a cycle stop is one).
        /// </summary>
        public Task StopExecution(RobStopMode stopMode, bool flag)
        {
            return Do(vc => vc.StopExecution("Execution was stopped."));
        }

        Task Do(Action<VirtualController> action)
        {
            return Do<object>(vc =>
            {
                action(vc);
                return null;
            });
        }

        /// <summary>
        /// Runs an action on the connected controller; its exceptions fault the task.
        /// </summary>
        Task<T> Do<T>(Func<VirtualController, T> action)
        {
            try
            {
                return Task.FromResult(action(Connection.Controller));
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }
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

        /// <summary>
        /// A task's program pointer: the MoveAbsJ moves of its routine, the next one to run, and
        /// the units they move (for a motion task the robot of its unit group, or every robot
        /// unit when it has no group; none otherwise).
        /// </summary>
        private sealed class TaskRun
        {
            internal string[] Units;
            internal readonly List<RapidMove> Moves = new List<RapidMove>();
            internal int Next;
        }

        /// <summary>
        /// One MoveAbsJ: its target and its location "/task/module/sl,sc:el,ec".
        /// </summary>
        private sealed class RapidMove
        {
            internal RobJointTarget Target;
            internal string Location;
        }

        /// <summary>
        /// A MoveAbsJ statement on one line; group 2 is the statement, group 3 its target (a
        /// jointtarget literal or a name).
        /// </summary>
        private static readonly Regex MoveAbsJ = new Regex(@"^(\s*)(MoveAbsJ\s+(\[\[[^\]]*\]\s*,\s*\[[^\]]*\]\]|\w+)[^;]*;)", RegexOptions.IgnoreCase);
        private static readonly Regex Number = new Regex(@"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");

        private readonly HashSet<string> _deselectedTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaskRun> _programPointers = new Dictionary<string, TaskRun>(StringComparer.OrdinalIgnoreCase);
        private TaskRun[] _runningTasks = new TaskRun[0];
        private uint _dueMs;
        private bool _stepping;

        private string CheckTask(string taskName)
        {
            if (taskName == null || !TaskNames.Contains(taskName, StringComparer.OrdinalIgnoreCase))
                throw RobRapid.NotFound("task " + taskName);
            return taskName;
        }

        internal bool IsTaskSelected(string taskName)
        {
            lock (SyncRoot)
            {
                return !_deselectedTasks.Contains(CheckTask(taskName));
            }
        }

        internal void SelectTask(string taskName, bool selected)
        {
            lock (SyncRoot)
            {
                if (selected)
                    _deselectedTasks.Remove(CheckTask(taskName));
                else
                    _deselectedTasks.Add(CheckTask(taskName));
            }
        }

        /// <summary>
        /// Sets a task's program pointer to the start of a routine, reading its MoveAbsJ moves;
        /// a null routine removes the pointer.
        /// </summary>
        internal void SetProgramPointer(string taskName, string routineName)
        {
            CheckTask(taskName);
            TaskRun run = routineName == null ? null : RapidProgram.Use(this, p => ReadRoutine(p, taskName, routineName));
            lock (SyncRoot)
            {
                _programPointers.Remove(taskName);
                if (run != null)
                    _programPointers.Add(taskName, run);
            }
        }

        private TaskRun ReadRoutine(RapidProgram program, string taskName, string routineName)
        {
            RapidDecl routine = program.FindRoutine(taskName, routineName);
            if (routine == null)
                throw RobRapid.NotFound("routine " + routineName + " in " + taskName);
            bool motionTask = Config.Get("SYS", "CAB_TASKS", taskName, "MotionTask") == "TRUE";
            string group = Config.Get("SYS", "CAB_TASKS", taskName, "UseMechanicalUnitGroup");
            TaskRun run = new TaskRun
            {
                Units = Config.GetInstanceNames("MOC", "MECHANICAL_UNIT").Where(u => motionTask && !string.IsNullOrEmpty(Config.Get("MOC", "MECHANICAL_UNIT", u, "use_robot"))
                    && (string.IsNullOrEmpty(group) || RapidProgram.Same(Config.Get("SYS", "MECHANICAL_UNIT_GROUP", group, "Robot"), u))).ToArray()
            };
            for (int line = routine.StartLine + 1; line < routine.EndLine; line++)
            {
                Match m = MoveAbsJ.Match(routine.Module.Lines[line - 1]);
                if (!m.Success)
                    continue;
                string target = m.Groups[3].Value;
                if (!target.StartsWith("["))
                {
                    RapidDecl data = program.Resolve(routine.Task, routine.Module.Name, routine.Name, target);
                    target = data != null && data.IsData && RapidProgram.Same(data.DataType, "jointtarget") ? data.Value : "";
                }
                float[] v = Number.Matches(target).Select(n => float.Parse(n.Value, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length != 12)
                    throw new RobApiException(new RobApiResult(-1, RobApiHResult.DATA_RAPID_NOT_ERROR_FREE), "MoveAbsJ " + m.Groups[3].Value + " in " + routine.Url);
                int column = m.Groups[1].Length + 1;
                run.Moves.Add(new RapidMove
                {
                    Target = new RobJointTarget
                    {
                        robax = new RobRobJoint { rax_1 = v[0], rax_2 = v[1], rax_3 = v[2], rax_4 = v[3], rax_5 = v[4], rax_6 = v[5] },
                        extax = new RobExtJoint { eax_a = v[6], eax_b = v[7], eax_c = v[8], eax_d = v[9], eax_e = v[10], eax_f = v[11] }
                    },
                    Location = string.Format(CultureInfo.InvariantCulture, "/{0}/{1}/{2},{3}:{2},{4}", routine.Task, routine.Module.Name, line, column, column + m.Groups[2].Length - 1)
                });
            }
            return run;
        }

        /// <summary>
        /// Starts the selected tasks at their program pointers: from now on every time slice of
        /// the clock runs each task's next MoveAbsJ.
        /// </summary>
        internal void StartExecution()
        {
            // The clock catches up first, so time that passed before the start runs nothing.
            UpdateClock();
            lock (SyncRoot)
            {
                if (_executionState == RobControllerExecutionState.Running)
                    return;
                string[] tasks = TaskNames.Where(t => !_deselectedTasks.Contains(t)).ToArray();
                string lost = tasks.FirstOrDefault(t => !_programPointers.ContainsKey(t));
                if (!MotorsOn || lost != null)
                    throw new RobApiException(new RobApiResult(-1, RobApiHResult.DATA_CTRLSTATE), MotorsOn ? "Start: no program pointer in " + lost : "Start: motors off");
                _runningTasks = tasks.Select(t => _programPointers[t]).ToArray();
                _dueMs = 0;
            }
            ChangeExecution(RobControllerExecutionState.Running, 10100, "Program started", "Execution of the selected tasks was started.");
        }

        /// <summary>
        /// Stops the program, with an event-log message saying why.
        /// </summary>
        internal void StopExecution(string reason)
        {
            ChangeExecution(RobControllerExecutionState.Stopped, 10101, "Program stopped", reason);
        }

        private void ChangeExecution(RobControllerExecutionState state, int messageId, string title, string description)
        {
            lock (SyncRoot)
            {
                if (_executionState == state)
                    return;
            }
            AddEventLogMessage(messageId, title, description);
            SetExecutionState(state);
        }

        /// <summary>
        /// Lets a running program follow the clock: the time is added up and each full time slice
        /// runs one step. A call made while a step runs (the step reads the clock) only adds its
        /// time; the running loop takes it.
        /// </summary>
        partial void OnClockAdvanced(uint fromMs, uint toMs)
        {
            lock (SyncRoot)
            {
                if (_executionState != RobControllerExecutionState.Running)
                    return;
                _dueMs += toMs - fromMs;
                if (_stepping)
                    return;
                _stepping = true;
            }
            try
            {
                while (Step())
                {
                }
            }
            finally
            {
                lock (SyncRoot)
                {
                    _stepping = false;
                }
            }
        }

        /// <summary>
        /// One time slice of the program, when one is due: each running task's next MoveAbsJ
        /// (a run-instruction event, then its units move); once no task has a move left the
        /// program stops. False when nothing more is due.
        /// </summary>
        private bool Step()
        {
            List<Tuple<TaskRun, RapidMove>> moves;
            bool done;
            lock (SyncRoot)
            {
                uint slice = Math.Max(_timeSlice, 1);
                if (_executionState != RobControllerExecutionState.Running || _dueMs < slice)
                    return false;
                _dueMs -= slice;
                moves = _runningTasks.Where(r => r.Next < r.Moves.Count).Select(r => Tuple.Create(r, r.Moves[r.Next++])).ToList();
                done = _runningTasks.All(r => r.Next >= r.Moves.Count);
            }
            foreach (Tuple<TaskRun, RapidMove> move in moves)
            {
                foreach (string unit in move.Item1.Units)
                {
                    foreach (RobControllerConnection conn in Connections)
                    {
                        conn.InfoStream.GetInfoStreamHelper().OnMotionEvent(new RobInfoStreamMocSignal(unit, RobInfoStreamMocSignalType.RunInstructionCycle, -1), move.Item2.Location);
                    }
                    SetJointPositions(unit, move.Item2.Target);
                }
            }
            if (done)
                StopExecution("The program reached the end of its entry routine.");
            return !done;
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
