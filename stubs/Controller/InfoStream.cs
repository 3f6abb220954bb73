// Stand-in for the robot controller's virtual clock and info stream (RobotStudio.Services.RobApi):
// a clock in milliseconds, per-connection subscriptions to motion and I/O signals, and the events
// they produce, stamped with the program time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.RobApi
{
    internal partial class VirtualController
    {
        private uint _clockMs;
        private uint _timeSlice = 24;
        private uint _speed = 100;
        private RobVirtualTimeMode _timeMode = RobVirtualTimeMode.TimeScale;
        private readonly Stopwatch _wall = Stopwatch.StartNew();
        private long _wallMarkMs;

        /// <summary>
        /// The virtual clock in milliseconds. Outside time-slice mode it follows wall time times
        /// the speed (100 = normal, uint.MaxValue = as fast as possible, taken as 100 times).
        /// </summary>
        internal uint Clock
        {
            get
            {
                UpdateClock();
                lock (SyncRoot)
                {
                    return _clockMs;
                }
            }
        }

        private void UpdateClock()
        {
            uint advance = 0;
            lock (SyncRoot)
            {
                long now = _wall.ElapsedMilliseconds;
                if (_timeMode != RobVirtualTimeMode.WholeSync)
                {
                    double factor = _speed == uint.MaxValue ? 100.0 : _speed / 100.0;
                    advance = (uint)((now - _wallMarkMs) * factor);
                    if (advance == 0)
                        return;
                }
                _wallMarkMs = now;
            }
            if (advance > 0)
                AdvanceClock(advance);
        }

        /// <summary>
        /// Moves the clock on and lets the running program follow.
        /// </summary>
        internal void AdvanceClock(uint ms)
        {
            uint from;
            lock (SyncRoot)
            {
                from = _clockMs;
                _clockMs += ms;
            }
            OnClockAdvanced(from, from + ms);
        }

        /// <summary>
        /// Called after the clock moved from one time to another (RAPID execution follows it).
        /// </summary>
        partial void OnClockAdvanced(uint fromMs, uint toMs);

        internal void SetTimeMode(RobVirtualTimeMode mode)
        {
            // Entering time-slice mode holds the clock at its last reading: the host's set-up
            // time just before (at full speed counted up to 100 times) would run the program.
            if (mode != RobVirtualTimeMode.WholeSync)
                UpdateClock();
            lock (SyncRoot)
            {
                _timeMode = mode;
                _wallMarkMs = _wall.ElapsedMilliseconds;
            }
        }

        internal void SetSpeed(uint speed)
        {
            UpdateClock();
            lock (SyncRoot)
            {
                _speed = speed;
            }
        }

        internal void SetTimeSlice(uint slice)
        {
            lock (SyncRoot)
            {
                _timeSlice = slice;
            }
        }

        /// <summary>
        /// In time-slice mode one slice passes and EndOfSlice is raised; otherwise the clock runs
        /// on with wall time.
        /// </summary>
        internal void RunClock()
        {
            if (_timeMode != RobVirtualTimeMode.WholeSync)
            {
                UpdateClock();
                return;
            }
            AdvanceClock(_timeSlice);
            foreach (RobControllerConnection conn in Connections)
            {
                conn.InfoStream.GetInfoStreamHelper().RaiseEndOfSlice();
            }
        }
    }

    /// <summary>
    /// The virtual time of a controller.
    /// </summary>
    public class RobVirtualTime
    {
        private VirtualController _vc;

        internal RobVirtualTime(VirtualController vc)
        {
            _vc = vc;
        }

        public Task<uint> GetTime()
        {
            return Task.FromResult(_vc.Clock);
        }

        public Task SetTimeSlice(uint slice)
        {
            _vc.SetTimeSlice(slice);
            return Task.CompletedTask;
        }

        public Task Run()
        {
            return Task.Run(() => _vc.RunClock());
        }

        public Task SetVirtualTimeSpeed(uint speed)
        {
            _vc.SetSpeed(speed);
            return Task.CompletedTask;
        }

        public Task SetVirtualTimeMode(RobVirtualTimeMode mode)
        {
            _vc.SetTimeMode(mode);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The info stream of a connection; its helper does the work.
    /// </summary>
    public class RobInfoStream
    {
        internal RobInfoStream(VirtualController vc)
        {
            Helper = new InfoStreamHelper(vc);
        }

        internal InfoStreamHelper Helper { get; private set; }
    }

    public static class RobInfoStreamExtensions
    {
        /// <summary>
        /// The connection's info-stream helper (one per connection).
        /// </summary>
        public static InfoStreamHelper GetInfoStreamHelper(this RobInfoStream infoStream)
        {
            return infoStream.Helper;
        }
    }

    /// <summary>
    /// The stream codes of the motion signals that are not data recorder signals.
    /// </summary>
    public static class RobInfoStreamMocSignalType
    {
        public const BuiltInDataRecorderMotionSignal GroupPos = (BuiltInDataRecorderMotionSignal)1001;
        public const BuiltInDataRecorderMotionSignal GroupPosDefined = (BuiltInDataRecorderMotionSignal)1002;
        public const BuiltInDataRecorderMotionSignal RunInstructionHold = (BuiltInDataRecorderMotionSignal)1003;
        public const BuiltInDataRecorderMotionSignal RunInstructionStep = (BuiltInDataRecorderMotionSignal)1004;
        public const BuiltInDataRecorderMotionSignal RunInstructionCycle = (BuiltInDataRecorderMotionSignal)1005;
        public const BuiltInDataRecorderMotionSignal TCPPos = (BuiltInDataRecorderMotionSignal)1006;
        public const BuiltInDataRecorderMotionSignal TCPOrient = (BuiltInDataRecorderMotionSignal)1007;
    }

    /// <summary>
    /// A motion signal of a mechanical unit; axis -1 is the whole unit. Equal by unit, type and
    /// axis.
    /// </summary>
    public class RobInfoStreamMocSignal
    {
        public RobInfoStreamMocSignal(string mechUnit, BuiltInDataRecorderMotionSignal type, int axis, int interval = 1)
        {
            MechUnit = mechUnit;
            Type = type;
            Axis = axis;
            Interval = interval;
        }

        public string MechUnit { get; private set; }
        public BuiltInDataRecorderMotionSignal Type { get; private set; }
        public int Axis { get; private set; }

        /// <summary>
        /// Samples between two events (the stand-in sends every change).
        /// </summary>
        public int Interval { get; private set; }

        public override bool Equals(object obj)
        {
            RobInfoStreamMocSignal other = obj as RobInfoStreamMocSignal;
            return other != null && string.Equals(MechUnit, other.MechUnit, StringComparison.OrdinalIgnoreCase) && Type == other.Type && Axis == other.Axis;
        }

        public override int GetHashCode()
        {
            return (MechUnit ?? "").ToUpperInvariant().GetHashCode() ^ ((int)Type * 397) ^ Axis;
        }
    }

    public class InfoStreamMocEvent
    {
        public RobInfoStreamMocSignal Signal { get; internal set; }
        public uint? ProcessTime { get; internal set; }
        public string Data { get; internal set; }
    }

    public class InfoStreamIOEvent
    {
        public string Signal { get; internal set; }
        public object Value { get; internal set; }
        public uint? ProcessTime { get; internal set; }
    }

    /// <summary>
    /// Subscriptions per subscriber (each call replaces the subscriber's set), event queues that
    /// the reader empties, and the program-time timer.
    /// </summary>
    public class InfoStreamHelper
    {
        private VirtualController _vc;
        private readonly object _lock = new object();
        private readonly Dictionary<string, HashSet<RobInfoStreamMocSignal>> _mocSubscriptions = new Dictionary<string, HashSet<RobInfoStreamMocSignal>>();
        private readonly Dictionary<string, HashSet<string>> _ioSubscriptions = new Dictionary<string, HashSet<string>>();
        private List<InfoStreamMocEvent> _mocEvents = new List<InfoStreamMocEvent>();
        private List<InfoStreamIOEvent> _ioEvents = new List<InfoStreamIOEvent>();
        private uint _processTime;
        private uint? _processStart;

        internal InfoStreamHelper(VirtualController vc)
        {
            _vc = vc;
        }

        /// <summary>
        /// Program time in milliseconds of virtual time while the process timer runs.
        /// </summary>
        public uint ProcessTime
        {
            get
            {
                uint now = _vc.Clock;
                lock (_lock)
                {
                    return _processStart.HasValue ? _processTime + (now - _processStart.Value) : _processTime;
                }
            }
        }

        public event Action EndOfSlice;

        internal void RaiseEndOfSlice()
        {
            EndOfSlice?.Invoke();
        }

        public Task Initialize()
        {
            return Task.CompletedTask;
        }

        public void StartProcessTimer()
        {
            uint now = _vc.Clock;
            lock (_lock)
            {
                if (!_processStart.HasValue)
                    _processStart = now;
            }
        }

        public void StopProcessTimer()
        {
            uint now = _vc.Clock;
            lock (_lock)
            {
                if (_processStart.HasValue)
                    _processTime += now - _processStart.Value;
                _processStart = null;
            }
        }

        public IEnumerable<InfoStreamMocEvent> GetMocEvents()
        {
            lock (_lock)
            {
                List<InfoStreamMocEvent> events = _mocEvents;
                _mocEvents = new List<InfoStreamMocEvent>();
                return events;
            }
        }

        public IEnumerable<InfoStreamIOEvent> GetIOEvents()
        {
            lock (_lock)
            {
                List<InfoStreamIOEvent> events = _ioEvents;
                _ioEvents = new List<InfoStreamIOEvent>();
                return events;
            }
        }

        /// <summary>
        /// Replaces the subscriber's I/O signals; status 1 for a known signal, -1 otherwise.
        /// </summary>
        public Task<Tuple<string, int>[]> SubscribeIOSignals(string subscriberId, IEnumerable<string> signalNames)
        {
            Tuple<string, int>[] results = signalNames.Select(n => Tuple.Create(n, _vc.GetSignal(n) != null ? 1 : -1)).ToArray();
            lock (_lock)
            {
                _ioSubscriptions[subscriberId] = new HashSet<string>(results.Where(r => r.Item2 == 1).Select(r => r.Item1), StringComparer.OrdinalIgnoreCase);
            }
            return Task.FromResult(results);
        }

        /// <summary>
        /// Replaces the subscriber's motion signals; status 1 for a signal of a configured unit
        /// (and, for an axis signal, one of its axes), -1 otherwise.
        /// </summary>
        public Task<Tuple<RobInfoStreamMocSignal, int>[]> SubscribeMocSignals(string subscriberId, IEnumerable<RobInfoStreamMocSignal> signals)
        {
            Tuple<RobInfoStreamMocSignal, int>[] results = signals.Select(s => Tuple.Create(s, IsKnown(s) ? 1 : -1)).ToArray();
            lock (_lock)
            {
                _mocSubscriptions[subscriberId] = new HashSet<RobInfoStreamMocSignal>(results.Where(r => r.Item2 == 1).Select(r => r.Item1));
            }
            return Task.FromResult(results);
        }

        private bool IsKnown(RobInfoStreamMocSignal signal)
        {
            if (_vc.Config.Find("MOC", "MECHANICAL_UNIT", signal.MechUnit) == null)
                return false;
            return signal.Axis < 0 || signal.Axis < _vc.GetUnitJoints(signal.MechUnit).Length;
        }

        private uint? StampNow()
        {
            return ProcessTime;
        }

        internal void OnJointChanged(string mechUnit, int axis, double value)
        {
            RobInfoStreamMocSignal signal = new RobInfoStreamMocSignal(mechUnit, RobInfoStreamMocSignalType.GroupPos, axis);
            uint? time = StampNow();
            lock (_lock)
            {
                if (_mocSubscriptions.Values.Any(s => s.Contains(signal)))
                    _mocEvents.Add(new InfoStreamMocEvent { Signal = signal, ProcessTime = time, Data = value.ToString("R", CultureInfo.InvariantCulture) });
            }
        }

        /// <summary>
        /// Queues a motion event for a subscribed signal (run instructions and the like).
        /// </summary>
        internal void OnMotionEvent(RobInfoStreamMocSignal signal, string data)
        {
            uint? time = StampNow();
            lock (_lock)
            {
                if (_mocSubscriptions.Values.Any(s => s.Contains(signal)))
                    _mocEvents.Add(new InfoStreamMocEvent { Signal = signal, ProcessTime = time, Data = data });
            }
        }

        internal void OnSignalChanged(string name, object value)
        {
            uint? time = StampNow();
            lock (_lock)
            {
                if (_ioSubscriptions.Values.Any(s => s.Contains(name)))
                    _ioEvents.Add(new InfoStreamIOEvent { Signal = name, Value = value, ProcessTime = time });
            }
        }
    }
}
