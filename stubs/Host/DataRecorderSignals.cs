// Stand-in for the host program's built-in data recorder signals and the simulator's data recorder (DRAVEVIO.Robotics.RobotStudio.Stations).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace DRAVEVIO.Robotics.RobotStudio.Stations
{
    /// <summary>
    /// Ids of the controller source's signals, paths of parts: motion
    /// <c>[source, systemId, unit, Motion, (int)signal]</c> (per joint
    /// <c>[source, systemId, unit, Motion, joint, (int)signal]</c>), I/O
    /// <c>[source, systemId, IO, name]</c>, joints <c>[source, systemId, unit, Joint, jointNo]</c>,
    /// event log <c>[source, systemId, EventLog, category]</c>.
    /// </summary>
    public class BuiltInControllerSourceSignals
    {
        private const string SourceId = "RobotStudio.ControllerSource";

        public static string MotionSignalTag => "Motion";
        public static string IOSignalTag => "IO";
        public static string JointSignalTag => "Joint";
        public static string EventLogSignalTag => "EventLog";
        public static string DerivedSignalTag => "Derived";

        private static string Path(params string[] parts)
        {
            return DataRecorderSignal.GetPathFromParameters(parts);
        }

        public string GetJointIdByMechanicalUnit(string systemId, string mechUnitName, int jointNumber)
        {
            return Path(SourceId, systemId, mechUnitName, JointSignalTag, jointNumber.ToString());
        }

        public string GetMotionId(string systemId, string mechUnitName, BuiltInDataRecorderMotionSignal signal)
        {
            return Path(SourceId, systemId, mechUnitName, MotionSignalTag, ((int)signal).ToString());
        }

        public string GetIOSignalId(string systemId, string signalName)
        {
            return Path(SourceId, systemId, IOSignalTag, signalName);
        }

        public string GetEventLogId(string systemId, int categoryId)
        {
            return Path(SourceId, systemId, EventLogSignalTag, categoryId.ToString());
        }

        /// <summary>The id's parts if it is a controller source id of the given length range and tag at <paramref name="tagIndex"/>, else null.</summary>
        private static string[] Parts(DataRecorderSignal signal, int tagIndex, string tag, int minLength, int maxLength)
        {
            string[] parts = signal == null || signal.Id == null ? null : DataRecorderSignal.GetParametersFromPath(signal.Id);
            return parts != null && parts.Length >= minLength && parts.Length <= maxLength && parts[0] == SourceId && parts[tagIndex] == tag
                ? parts
                : null;
        }

        public bool IsIOSignal(DataRecorderSignal signal)
        {
            return Parts(signal, 2, IOSignalTag, 4, 4) != null;
        }

        /// <summary>The I/O signal name, or null for other signals.</summary>
        public string GetIOSignalName(DataRecorderSignal signal)
        {
            string[] parts = Parts(signal, 2, IOSignalTag, 4, 4);
            return parts == null ? null : parts[3];
        }

        public bool IsMotionSignal(DataRecorderSignal signal)
        {
            return Parts(signal, 3, MotionSignalTag, 5, 6) != null;
        }

        /// <summary>The motion signal (the id's last part), or 0 (no signal) for other signals.</summary>
        public BuiltInDataRecorderMotionSignal GetMotionSignalType(DataRecorderSignal signal)
        {
            string[] parts = Parts(signal, 3, MotionSignalTag, 5, 6);
            int code;
            return parts != null && Int32.TryParse(parts[parts.Length - 1], out code) ? (BuiltInDataRecorderMotionSignal)code : 0;
        }
    }

    /// <summary>Motion signals; the values are the controller's stream codes, 0 is no signal.</summary>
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

    /// <summary>A station's built-in signal ids.</summary>
    public class BuiltInDataRecorderSignals
    {
        public BuiltInControllerSourceSignals ControllerSignals { get; } = new BuiltInControllerSourceSignals();
    }

    /// <summary>The data recorder's sources by id.</summary>
    public class DataRecorderSourceCollection : IEnumerable<DataRecorderSourceBase>
    {
        private readonly Dictionary<string, DataRecorderSourceBase> _sources = new Dictionary<string, DataRecorderSourceBase>();

        /// <summary>Adds the source; a source with the same id is replaced.</summary>
        public void Add(DataRecorderSourceBase source)
        {
            _sources[source.Id] = source;
        }

        /// <summary>The source with the id, or null.</summary>
        public DataRecorderSourceBase this[string sourceId]
        {
            get
            {
                DataRecorderSourceBase source;
                return sourceId != null && _sources.TryGetValue(sourceId, out source) ? source : null;
            }
        }

        public IEnumerator<DataRecorderSourceBase> GetEnumerator()
        {
            return _sources.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The simulator's data recorder. The host subscribes and unsubscribes signals here and reads
    /// what the sources recorded.
    /// </summary>
    public class SimulationDataRecorder
    {
        public DataRecorderSourceCollection Sources { get; } = new DataRecorderSourceCollection();

        /// <summary>The signals all sources offer now.</summary>
        public ReadOnlyCollection<DataRecorderSignal> GetSignals()
        {
            return Sources.SelectMany(s => s.GetSignals()).ToList().AsReadOnly();
        }

        /// <summary>Every source's record, ordered by time (equal times keep their order).</summary>
        public IReadOnlyList<DataRecorderEntry> Records
        {
            get { return Sources.SelectMany(s => s.Records).OrderBy(e => e.Time).ToList().AsReadOnly(); }
        }

        /// <summary>
        /// Subscribes the signals at their sources (by <see cref="DataRecorderSignal.SourceId"/>) and
        /// returns those that failed, including signals of unknown sources.
        /// </summary>
        public async Task<IEnumerable<DataRecorderSignal>> Subscribe(IEnumerable<DataRecorderSignal> signals)
        {
            List<DataRecorderSignal> failed = new List<DataRecorderSignal>();
            foreach (IGrouping<string, DataRecorderSignal> group in signals.GroupBy(s => s.SourceId))
            {
                DataRecorderSourceBaseAsync source = Sources[group.Key] as DataRecorderSourceBaseAsync;
                failed.AddRange(source == null ? group : await source.SubscribeAsync(group.ToList()));
            }
            return failed;
        }

        /// <summary>Unsubscribes the signals at their sources; signals of unknown sources are ignored.</summary>
        public async Task Unsubscribe(IEnumerable<DataRecorderSignal> signals)
        {
            foreach (IGrouping<string, DataRecorderSignal> group in signals.GroupBy(s => s.SourceId))
            {
                DataRecorderSourceBaseAsync source = Sources[group.Key] as DataRecorderSourceBaseAsync;
                if (source != null)
                {
                    await source.UnsubscribeAsync(group.ToList());
                }
            }
        }
    }
}
