// Stand-in for the host program's data recorder (DRAVEVIO.Robotics.RobotStudio): signals, sources and a record of written values.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>Physical quantity of a number signal.</summary>
    public enum BuiltinQuantity
    {
        Undefined,
        Length,
        Angular,
        Power,
        Energy,
        Acceleration,
        Velocity,
        RotationalVelocity
    }

    /// <summary>Data type of the values a signal records.</summary>
    public enum SignalDataType
    {
        Number,
        LogicalBool,
        Text
    }

    /// <summary>How a plot draws between two recorded values.</summary>
    public enum SignalInterpolationType
    {
        Linear,
        Latest,
        LinearInteger
    }

    /// <summary>A recordable signal of a source, identified by a path id.</summary>
    public class DataRecorderSignal
    {
        /// <summary>Separator of the parts of ids and display paths.</summary>
        private const char Separator = '\\';

        public DataRecorderSignal(string sourceId, string id, DataRecorderSignalInfo info, string displayPath)
        {
            SourceId = sourceId;
            Id = id;
            Info = info;
            DisplayPath = displayPath;
        }

        /// <summary>
        /// Joins the parts with <c>\</c>. Parts are not escaped: a part that holds a <c>\</c> adds
        /// levels, which display names such as "group\name" use on purpose.
        /// </summary>
        public static string GetPathFromParameters(string[] parameters)
        {
            return String.Join(Separator.ToString(), parameters);
        }

        /// <summary>Splits a path made by <see cref="GetPathFromParameters"/> back into its parts.</summary>
        public static string[] GetParametersFromPath(string path)
        {
            return path.Split(Separator);
        }

        /// <summary>Id of the source that offers the signal.</summary>
        public string SourceId { get; }
        public string Id { get; }
        public DataRecorderSignalInfo Info { get; }
        public string DisplayPath { get; }
        /// <summary>Value the signal holds before its first recorded value.</summary>
        public object InitialValue { get; set; }

        public override string ToString()
        {
            return Id;
        }
    }

    /// <summary>Data type, interpolation, tag, quantity and range of a signal.</summary>
    public class DataRecorderSignalInfo
    {
        public DataRecorderSignalInfo(SignalDataType dataType, SignalInterpolationType interpolationType, string tag)
            : this(dataType, interpolationType, tag, BuiltinQuantity.Undefined, 0.0, 0.0)
        {
        }

        public DataRecorderSignalInfo(SignalDataType dataType, SignalInterpolationType interpolationType, string tag, double minValue, double maxValue)
            : this(dataType, interpolationType, tag, BuiltinQuantity.Undefined, minValue, maxValue)
        {
        }

        public DataRecorderSignalInfo(SignalDataType dataType, SignalInterpolationType interpolationType, string tag, BuiltinQuantity quantity, double minValue, double maxValue)
        {
            DataType = dataType;
            InterpolationType = interpolationType;
            Tag = tag;
            Quantity = quantity;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public SignalDataType DataType { get; }
        public SignalInterpolationType InterpolationType { get; }
        public string Tag { get; }
        public BuiltinQuantity Quantity { get; }
        public double MinValue { get; }
        public double MaxValue { get; }
    }

    /// <summary>One recorded value.</summary>
    public sealed record DataRecorderEntry(double Time, string SignalId, object Value);

    /// <summary>
    /// A source of signals. It keeps the ids subscribed through the data recorder and records the
    /// values written for them.
    /// </summary>
    public abstract class DataRecorderSourceBase
    {
        private readonly object _lock = new object();
        private readonly HashSet<string> _subscribed = new HashSet<string>();
        private readonly List<DataRecorderEntry> _records = new List<DataRecorderEntry>();

        protected DataRecorderSourceBase(string sourceId)
        {
            Id = sourceId;
            DisplayName = sourceId;
        }

        public string Id { get; }
        public string DisplayName { get; set; }

        /// <summary>The signals the source offers now.</summary>
        public abstract ReadOnlyCollection<DataRecorderSignal> GetSignals();

        /// <summary>Image key for a display path; the base has none.</summary>
        public virtual string GetImageKey(string displayPath)
        {
            return null;
        }

        /// <summary>Ids subscribed now (a snapshot).</summary>
        public IReadOnlyCollection<string> SubscribedSignalIds
        {
            get { lock (_lock) { return _subscribed.ToArray(); } }
        }

        /// <summary>Values recorded so far, in the order written (a snapshot).</summary>
        public IReadOnlyList<DataRecorderEntry> Records
        {
            get { lock (_lock) { return _records.ToArray(); } }
        }

        /// <summary>Records the value if the id is subscribed; other ids are ignored.</summary>
        protected void WriteData(double time, string signalId, object value)
        {
            lock (_lock)
            {
                if (signalId != null && _subscribed.Contains(signalId))
                {
                    _records.Add(new DataRecorderEntry(time, signalId, value));
                }
            }
        }

        /// <summary>Builds a signal of the given source.</summary>
        public static DataRecorderSignal CreateSignal(string sourceId, string signalId, DataRecorderSignalInfo info, string displayPath)
        {
            return new DataRecorderSignal(sourceId, signalId, info, displayPath);
        }

        /// <summary>Adds the ids to, or removes them from, the subscribed set.</summary>
        internal void SetSubscribed(IEnumerable<DataRecorderSignal> signals, bool subscribed)
        {
            lock (_lock)
            {
                foreach (DataRecorderSignal signal in signals)
                {
                    if (subscribed)
                    {
                        _subscribed.Add(signal.Id);
                    }
                    else
                    {
                        _subscribed.Remove(signal.Id);
                    }
                }
            }
        }
    }

    /// <summary>A source that subscribes its signals asynchronously.</summary>
    public abstract class DataRecorderSourceBaseAsync : DataRecorderSourceBase
    {
        protected DataRecorderSourceBaseAsync(string sourceId) : base(sourceId)
        {
        }

        protected abstract Task<DataRecorderSubscribeSignalResult> SubscribeSignalsAsync(IEnumerable<DataRecorderSignal> signals);
        protected abstract Task UnsubscribeSignalsAsync(IEnumerable<DataRecorderSignal> signals);

        /// <summary>
        /// Marks the ids subscribed (so values written while the source subscribes are kept), lets
        /// the source subscribe, unmarks the failed ones and returns them.
        /// </summary>
        internal async Task<IReadOnlyList<DataRecorderSignal>> SubscribeAsync(IReadOnlyList<DataRecorderSignal> signals)
        {
            SetSubscribed(signals, true);
            DataRecorderSubscribeSignalResult result = await SubscribeSignalsAsync(signals);
            SetSubscribed(result.FailedSignals, false);
            return result.FailedSignals;
        }

        /// <summary>Unmarks the ids and lets the source unsubscribe them.</summary>
        internal async Task UnsubscribeAsync(IReadOnlyList<DataRecorderSignal> signals)
        {
            SetSubscribed(signals, false);
            await UnsubscribeSignalsAsync(signals);
        }
    }

    /// <summary>Outcome of a subscription: the signals that failed.</summary>
    public class DataRecorderSubscribeSignalResult
    {
        public DataRecorderSubscribeSignalResult(IEnumerable<DataRecorderSignal> failedSignals)
        {
            FailedSignals = (failedSignals ?? Enumerable.Empty<DataRecorderSignal>()).ToList().AsReadOnly();
        }

        public IReadOnlyList<DataRecorderSignal> FailedSignals { get; }
    }
}
