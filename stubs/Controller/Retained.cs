// Stand-in for the robot controller's retained (cached) model (RobotStudio.Services.RobApi.Retained):
// views on the virtual controller's configuration, I/O configuration, state and event log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.Services.RobApi.Retained
{
    /// <summary>
    /// The retained model of one connection's controller.
    /// </summary>
    public class RobRetainedController
    {
        private VirtualController _vc;

        internal RobRetainedController(VirtualController vc)
        {
            _vc = vc;
            State = new RobRetainedState(vc);
            LocalizedTexts = new RobRetainedLocalizedTexts();
        }

        public RobRetainedState State { get; private set; }

        public Task<RobRetainedCfgDomain> GetCfgDomain(string domain)
        {
            return Task.FromResult(new RobRetainedCfgDomain(_vc.Config, domain));
        }

        /// <summary>
        /// The I/O configuration, from EIO_SIGNAL.
        /// </summary>
        public Task<RobRetainedIOConfiguration> IOConfiguration
        {
            get { return Task.FromResult(new RobRetainedIOConfiguration(_vc.Config)); }
        }

        public Task<RobRetainedEventLog> EventLog
        {
            get { return Task.FromResult(_vc.EventLog); }
        }

        public RobRetainedLocalizedTexts LocalizedTexts { get; private set; }
    }

    public class RobRetainedState
    {
        private VirtualController _vc;

        internal RobRetainedState(VirtualController vc)
        {
            _vc = vc;
        }

        public RobControllerState ControllerState
        {
            get { return _vc.State; }
        }

        /// <summary>
        /// The cached virtual time mode.
        /// </summary>
        public RobVirtualTimeMode VirtualTimeMode { get; set; }
    }

    public class RobRetainedCfgDomain
    {
        internal RobRetainedCfgDomain(CfgStore config, string domain)
        {
            Types = new RobRetainedCfgTypeCollection(config, domain);
        }

        public RobRetainedCfgTypeCollection Types { get; private set; }
    }

    public class RobRetainedCfgTypeCollection
    {
        private CfgStore _config;
        private string _domain;

        internal RobRetainedCfgTypeCollection(CfgStore config, string domain)
        {
            _config = config;
            _domain = domain;
        }

        /// <summary>
        /// A type, or null when the domain has no such type.
        /// </summary>
        public RobRetainedCfgType this[string typeName]
        {
            get { return _config.GetInstances(_domain, typeName) == null ? null : new RobRetainedCfgType(_config, _domain, typeName); }
        }
    }

    public class RobRetainedCfgType
    {
        internal RobRetainedCfgType(CfgStore config, string domain, string type)
        {
            Instances = new RobRetainedCfgInstanceCollection(config, domain, type);
        }

        public RobRetainedCfgInstanceCollection Instances { get; private set; }
    }

    public class RobRetainedCfgInstanceCollection : IEnumerable<RobRetainedCfgInstance>
    {
        private CfgStore _config;
        private string _domain;
        private string _type;

        internal RobRetainedCfgInstanceCollection(CfgStore config, string domain, string type)
        {
            _config = config;
            _domain = domain;
            _type = type;
        }

        /// <summary>
        /// An instance by name, or null.
        /// </summary>
        public RobRetainedCfgInstance this[string instanceName]
        {
            get
            {
                CfgInstance inst = _config.Find(_domain, _type, instanceName);
                return inst == null ? null : new RobRetainedCfgInstance(_config, inst);
            }
        }

        public IEnumerator<RobRetainedCfgInstance> GetEnumerator()
        {
            return (_config.GetInstances(_domain, _type) ?? new CfgInstance[0]).Select(i => new RobRetainedCfgInstance(_config, i)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class RobRetainedCfgInstance
    {
        private CfgStore _config;
        private CfgInstance _inst;

        internal RobRetainedCfgInstance(CfgStore config, CfgInstance inst)
        {
            _config = config;
            _inst = inst;
        }

        /// <summary>
        /// An attribute value, or null when missing.
        /// </summary>
        public string this[string attribute]
        {
            get { lock (_config) { return _inst.Get(attribute); } }
        }

        public string InstanceId
        {
            get { return _inst.Id; }
        }

        public string GetValue(string attribute)
        {
            return this[attribute];
        }

        public T GetValue<T>(string attribute, T defaultValue)
        {
            return RobConfiguration.Convert(this[attribute], defaultValue);
        }
    }

    /// <summary>
    /// The I/O signals of EIO_SIGNAL: name, type (DI/DO digital, AI/AO analog, GI/GO group),
    /// device, device map and limits.
    /// </summary>
    public class RobRetainedIOConfiguration
    {
        private readonly List<RobRetainedIOSignal> _signals = new List<RobRetainedIOSignal>();

        internal RobRetainedIOConfiguration(CfgStore config)
        {
            foreach (string name in config.GetInstanceNames("EIO", "EIO_SIGNAL"))
            {
                _signals.Add(new RobRetainedIOSignal(config, name));
            }
        }

        public RobRetainedIOSignal GetSignal(string name)
        {
            return _signals.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<RobRetainedIOSignal> GetAnalogDigitalSignals()
        {
            return _signals.Where(s => s.Type != RobIOSignalType.Group).ToArray();
        }

        public IEnumerable<RobRetainedIOSignal> GetGroupSignals()
        {
            return _signals.Where(s => s.Type == RobIOSignalType.Group).ToArray();
        }
    }

    public class RobRetainedIOSignal
    {
        internal RobRetainedIOSignal(CfgStore config, string name)
        {
            Name = name;
            string type = (config.Get("EIO", "EIO_SIGNAL", name, "SignalType") ?? "DI").ToUpperInvariant();
            Type = type.StartsWith("A") ? RobIOSignalType.Analog : type.StartsWith("G") ? RobIOSignalType.Group : RobIOSignalType.Digital;
            Unit = config.Get("EIO", "EIO_SIGNAL", name, "Device") ?? "";
            UnitMap = ParseMap(config.Get("EIO", "EIO_SIGNAL", name, "DeviceMap"));
            Min = Type == RobIOSignalType.Analog ? ReadNumber(config, name, "MinLog", 0) : 0;
            Max = Type == RobIOSignalType.Analog ? ReadNumber(config, name, "MaxLog", 0) : Type == RobIOSignalType.Group ? Math.Pow(2, UnitMap.Count) - 1 : 1;
        }

        private static double ReadNumber(CfgStore config, string name, string attribute, double defaultValue)
        {
            return RobConfiguration.Convert(config.Get("EIO", "EIO_SIGNAL", name, attribute), defaultValue);
        }

        /// <summary>
        /// Bits of a device map such as "0", "0-3" or "0-3,8".
        /// </summary>
        private static List<int> ParseMap(string map)
        {
            List<int> bits = new List<int>();
            foreach (string part in (map ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] range = part.Split('-');
                int from = int.Parse(range[0].Trim(), CultureInfo.InvariantCulture);
                int to = range.Length > 1 ? int.Parse(range[1].Trim(), CultureInfo.InvariantCulture) : from;
                for (int bit = from; bit <= to; bit++)
                {
                    bits.Add(bit);
                }
            }
            return bits;
        }

        public string Name { get; private set; }
        public RobIOSignalType Type { get; private set; }
        public string Unit { get; private set; }
        public List<int> UnitMap { get; private set; }
        public double Min { get; private set; }
        public double Max { get; private set; }
    }

    /// <summary>
    /// A controller's event log.
    /// </summary>
    public class RobRetainedEventLog
    {
        private readonly List<RobRetainedEventLogMessage> _messages = new List<RobRetainedEventLogMessage>();

        public event Action<RobRetainedEventLogMessage> MessageAdded;

        /// <summary>
        /// The messages so far, oldest first.
        /// </summary>
        internal RobRetainedEventLogMessage[] Messages
        {
            get { lock (_messages) { return _messages.ToArray(); } }
        }

        internal void Add(RobRetainedEventLogMessage message)
        {
            lock (_messages)
            {
                _messages.Add(message);
            }
            MessageAdded?.Invoke(message);
        }
    }

    public class RobRetainedEventLogMessage
    {
        internal RobRetainedEventLogMessage(int id, RobElogMessage message)
        {
            Id = id;
            Message = message;
        }

        /// <summary>
        /// The message number; its category is Id / 10000.
        /// </summary>
        public int Id { get; private set; }

        public RobElogMessage Message { get; private set; }
    }

    /// <summary>
    /// The texts of one event-log message.
    /// </summary>
    public class RobElogMessage
    {
        internal RobElogMessageText Text { get; set; }
    }

    public class RobElogMessageText
    {
        public string Title { get; internal set; }
        public string Description { get; internal set; }
        public string Consequences { get; internal set; }
        public string Causes { get; internal set; }
        public string Actions { get; internal set; }
    }

    public class RobRetainedLocalizedTexts
    {
        public Task<RobElogTexts> ElogTexts
        {
            get { return Task.FromResult(new RobElogTexts()); }
        }
    }

    public class RobElogTexts
    {
        public Task<RobElogMessageText> GetMessageBody(RobElogMessage message)
        {
            return Task.FromResult(message.Text);
        }

        /// <summary>
        /// The name of an event-log category, or its number when unknown.
        /// </summary>
        public string GetDomainName(int domain)
        {
            string name;
            return VirtualController.EventLogCategories.TryGetValue(domain, out name) ? name : domain.ToString(CultureInfo.InvariantCulture);
        }
    }
}

namespace RobotStudio.Services.RobApi
{
    using RobotStudio.Services.RobApi.Retained;

    internal partial class VirtualController
    {
        /// <summary>
        /// The event-log categories by number (a message's category is its id / 10000).
        /// </summary>
        internal static readonly Dictionary<int, string> EventLogCategories = new Dictionary<int, string>
        {
            { 0, "Common" }, { 1, "Operational" }, { 2, "System" }, { 3, "Hardware" }, { 4, "Program" }, { 5, "Motion" }, { 7, "I/O" }
        };

        private readonly RobRetainedEventLog _eventLog = new RobRetainedEventLog();

        internal RobRetainedEventLog EventLog
        {
            get { return _eventLog; }
        }

        /// <summary>
        /// Adds a message to the event log and raises MessageAdded.
        /// </summary>
        internal void AddEventLogMessage(int id, string title, string description, string consequences = "", string causes = "", string actions = "")
        {
            RobElogMessageText text = new RobElogMessageText { Title = title, Description = description, Consequences = consequences, Causes = causes, Actions = actions };
            _eventLog.Add(new RobRetainedEventLogMessage(id, new RobElogMessage { Text = text }));
        }
    }
}
