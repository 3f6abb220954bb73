// Stand-in for the robot controller (RobotStudio.Services.RobApi): the in-process virtual
// controller behind the connection API. It loads a controller system folder: system.xml,
// SYSPAR/*.cfg and RAPID/<task>/*.mod.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.RobApi
{
    /// <summary>
    /// One started controller system. Shared by every connection to it.
    /// </summary>
    internal partial class VirtualController
    {
        private static readonly Dictionary<string, VirtualController> _running = new Dictionary<string, VirtualController>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, RobControllerConnection[]> _lost = new Dictionary<string, RobControllerConnection[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards the controller's state; connections may call from any thread.
        /// </summary>
        internal readonly object SyncRoot = new object();

        private readonly List<RobControllerConnection> _connections = new List<RobControllerConnection>();
        private readonly Dictionary<string, RobMechUnitMode> _unitModes = new Dictionary<string, RobMechUnitMode>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RobJointTarget> _joints = new Dictionary<string, RobJointTarget>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RobIOLogicalValue> _signals = new Dictionary<string, RobIOLogicalValue>(StringComparer.OrdinalIgnoreCase);
        private int _restartBlocks;
        private TaskCompletionSource<object> _unblocked;
        private string _systemXml;

        /// <summary>
        /// The started controller with the given system id, or null.
        /// </summary>
        internal static VirtualController Find(string systemId)
        {
            lock (_running)
            {
                VirtualController vc;
                return systemId != null && _running.TryGetValue(systemId, out vc) ? vc : null;
            }
        }

        /// <summary>
        /// Starts the system in a folder, or returns it when it already runs; a reset to base
        /// reloads the files of a running system. The connections lost when the system was
        /// stopped come back connected to the started one.
        /// </summary>
        internal static VirtualController Start(string systemPath, bool resetToBase)
        {
            string systemXml = File.ReadAllText(Path.Combine(systemPath, "system.xml"));
            string systemId = (string)XDocument.Parse(systemXml).Root.Attribute("id") ?? Path.GetFileName(systemPath.TrimEnd('/', '\\'));
            VirtualController vc;
            RobControllerConnection[] lost = null;
            lock (_running)
            {
                if (!_running.TryGetValue(systemId, out vc))
                {
                    vc = new VirtualController { SystemId = systemId, SystemPath = systemPath };
                    _running.Add(systemId, vc);
                    vc.Load();
                    if (_lost.TryGetValue(systemId, out lost))
                        _lost.Remove(systemId);
                }
                else if (resetToBase)
                {
                    vc.Load();
                }
            }
            foreach (RobControllerConnection conn in lost ?? new RobControllerConnection[0])
            {
                conn.Attach(vc);
                vc.AddConnection(conn);
                conn.SetConnected(true);
            }
            return vc;
        }

        /// <summary>
        /// Stops the system: every connection is lost until the system is started again.
        /// </summary>
        internal void Stop()
        {
            lock (_running)
            {
                _running.Remove(SystemId);
                _lost[SystemId] = Connections;
            }
            foreach (RobControllerConnection conn in Connections)
            {
                conn.SetConnected(false);
            }
            lock (SyncRoot)
            {
                _connections.Clear();
            }
        }

        /// <summary>
        /// The system id (system.xml), also the key of RobVcFactory and Connect.
        /// </summary>
        internal string SystemId { get; private set; }

        /// <summary>
        /// The controller system folder.
        /// </summary>
        internal string SystemPath { get; private set; }

        /// <summary>
        /// The controller software version (system.xml).
        /// </summary>
        internal Version Version { get; private set; }

        /// <summary>
        /// The system.xml text; its ControlModule and DriveModule elements list the options.
        /// </summary>
        internal string OptionsXml
        {
            get { return _systemXml; }
        }

        /// <summary>
        /// The configuration domains (MOC, SYS, EIO, PROC) read from SYSPAR/*.cfg.
        /// </summary>
        internal CfgStore Config { get; private set; }

        /// <summary>
        /// Counts the loads of the system's files: it changes at every start and cold start, so
        /// state built from the files can be rebuilt when it changes.
        /// </summary>
        internal int LoadCount { get; private set; }

        /// <summary>
        /// The task names of CAB_TASKS (SYS), in file order.
        /// </summary>
        internal IEnumerable<string> TaskNames
        {
            get { return Config.GetInstanceNames("SYS", "CAB_TASKS"); }
        }

        /// <summary>
        /// The operating mode of the virtual panel.
        /// </summary>
        internal RobControllerOperatingMode OperatingMode { get; set; }

        /// <summary>
        /// The enabling device of the virtual panel.
        /// </summary>
        internal RobEnablingDeviceState EnablingDevice { get; set; }

        /// <summary>
        /// True when the motors are on.
        /// </summary>
        internal bool MotorsOn { get; private set; }

        /// <summary>
        /// The acknowledgements received, oldest first.
        /// </summary>
        internal List<RobAcknowledgeType> Acknowledgements { get; } = new List<RobAcknowledgeType>();

        /// <summary>
        /// The controller state: Running with motors off, MotorsOn with motors on.
        /// </summary>
        internal RobControllerState State
        {
            get { return MotorsOn ? RobControllerState.MotorsOn : RobControllerState.Running; }
        }

        /// <summary>
        /// The connections to this controller.
        /// </summary>
        internal RobControllerConnection[] Connections
        {
            get { lock (SyncRoot) { return _connections.ToArray(); } }
        }

        internal void AddConnection(RobControllerConnection conn)
        {
            lock (SyncRoot)
            {
                _connections.Add(conn);
            }
        }

        /// <summary>
        /// Reads the system's files and sets the volatile state to its start values.
        /// </summary>
        private void Load()
        {
            _systemXml = File.ReadAllText(Path.Combine(SystemPath, "system.xml"));
            Version = Version.Parse((string)XDocument.Parse(_systemXml).Root.Attribute("version") ?? "6.0.0");
            CfgStore config = new CfgStore();
            string sysPar = Path.Combine(SystemPath, "SYSPAR");
            if (Directory.Exists(sysPar))
            {
                foreach (string file in Directory.GetFiles(sysPar, "*.cfg").OrderBy(f => f, StringComparer.Ordinal))
                {
                    config.Load(File.ReadAllText(file));
                }
            }
            lock (SyncRoot)
            {
                Config = config;
                LoadCount++;
                ResetState();
            }
        }

        /// <summary>
        /// Motors off, units in their start modes at their start positions, signals at their
        /// default values.
        /// </summary>
        private void ResetState()
        {
            MotorsOn = false;
            OperatingMode = RobControllerOperatingMode.Auto;
            _unitModes.Clear();
            _joints.Clear();
            foreach (string unit in Config.GetInstanceNames("MOC", "MECHANICAL_UNIT"))
            {
                bool active = !string.IsNullOrEmpty(Config.Get("MOC", "MECHANICAL_UNIT", unit, "use_robot"))
                    || Config.Get("MOC", "MECHANICAL_UNIT", unit, "activate_at_start_up") == "TRUE";
                _unitModes[unit] = active ? RobMechUnitMode.Active : RobMechUnitMode.Deactivated;
            }
            _signals.Clear();
            foreach (string name in Config.GetInstanceNames("EIO", "EIO_SIGNAL"))
            {
                string type = Config.Get("EIO", "EIO_SIGNAL", name, "SignalType") ?? "";
                double value;
                double.TryParse(Config.Get("EIO", "EIO_SIGNAL", name, "Default"), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                bool digital = !type.StartsWith("A", StringComparison.OrdinalIgnoreCase);
                _signals[name] = new RobIOLogicalValue(digital, digital ? (uint)value : 0, digital ? 0 : (float)value);
            }
        }

        /// <summary>
        /// A restart: connections drop, the configuration is kept (reloaded from the files on a
        /// cold start), the volatile state starts over and the connections come back.
        /// </summary>
        internal async Task Restart(RobRestartMode mode)
        {
            await WaitUntilUnblocked();
            RobControllerConnection[] connections = Connections;
            foreach (RobControllerConnection conn in connections)
            {
                conn.SetConnected(false);
            }
            await Task.Yield();
            if (mode == RobRestartMode.ColdStart)
            {
                Load();
            }
            else
            {
                lock (SyncRoot)
                {
                    ResetState();
                }
            }
            AddEventLogMessage(10001, "Restart", "The controller was restarted (" + mode + ").");
            foreach (RobControllerConnection conn in connections)
            {
                conn.SetConnected(true);
            }
        }

        /// <summary>
        /// Holds restarts until the returned token is disposed.
        /// </summary>
        internal IDisposable BlockRestart()
        {
            lock (SyncRoot)
            {
                if (_restartBlocks++ == 0)
                    _unblocked = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            return new Releaser(this);
        }

        private Task WaitUntilUnblocked()
        {
            lock (SyncRoot)
            {
                return _restartBlocks == 0 ? Task.CompletedTask : _unblocked.Task;
            }
        }

        private sealed class Releaser : IDisposable
        {
            private VirtualController _vc;

            internal Releaser(VirtualController vc)
            {
                _vc = vc;
            }

            public void Dispose()
            {
                VirtualController vc = _vc;
                _vc = null;
                if (vc == null)
                    return;
                TaskCompletionSource<object> done = null;
                lock (vc.SyncRoot)
                {
                    if (--vc._restartBlocks == 0)
                        done = vc._unblocked;
                }
                done?.TrySetResult(null);
            }
        }

        /// <summary>
        /// Switches the motors, with an event-log message.
        /// </summary>
        internal void SetMotors(bool on)
        {
            bool changed;
            lock (SyncRoot)
            {
                changed = MotorsOn != on;
                MotorsOn = on;
            }
            if (changed)
                AddEventLogMessage(on ? 10011 : 10012, on ? "Motors ON" : "Motors OFF", on ? "The motors were switched on." : "The motors were switched off.");
        }

        internal RobMechUnitMode GetUnitMode(string mechUnitName)
        {
            lock (SyncRoot)
            {
                return _unitModes[CheckUnit(mechUnitName)];
            }
        }

        internal void SetUnitMode(string mechUnitName, RobMechUnitMode mode)
        {
            lock (SyncRoot)
            {
                _unitModes[CheckUnit(mechUnitName)] = mode;
            }
        }

        /// <summary>
        /// The unit name, or a RobApiException when the configuration has no such unit.
        /// </summary>
        internal string CheckUnit(string mechUnitName)
        {
            if (mechUnitName == null || !_unitModes.ContainsKey(mechUnitName))
                throw new RobApiException(new RobApiResult(-1), "Unknown mechanical unit " + mechUnitName);
            return mechUnitName;
        }

        /// <summary>
        /// The joint position of a mechanical unit, in degrees and millimetres.
        /// </summary>
        internal RobJointTarget GetJointPositions(string mechUnitName)
        {
            lock (SyncRoot)
            {
                RobJointTarget jt;
                return _joints.TryGetValue(CheckUnit(mechUnitName), out jt) ? jt : new RobJointTarget();
            }
        }

        /// <summary>
        /// Moves a mechanical unit to a joint position (degrees and millimetres); subscribed info
        /// streams get GroupPos events for the axes that changed.
        /// </summary>
        internal void SetJointPositions(string mechUnitName, RobJointTarget joints)
        {
            float[] before, after;
            lock (SyncRoot)
            {
                before = ToArray(GetJointPositions(mechUnitName));
                _joints[mechUnitName] = joints;
                after = ToArray(joints);
            }
            bool[] rotating = GetRotatingAxes(mechUnitName);
            for (int axis = 0; axis < rotating.Length; axis++)
            {
                if (before[axis] != after[axis])
                {
                    double si = rotating[axis] ? after[axis] * Math.PI / 180.0 : after[axis] / 1000.0;
                    foreach (RobControllerConnection conn in Connections)
                    {
                        conn.InfoStream.GetInfoStreamHelper().OnJointChanged(mechUnitName, axis, si);
                    }
                }
            }
        }

        private static float[] ToArray(RobJointTarget jt)
        {
            return new[] { jt.robax.rax_1, jt.robax.rax_2, jt.robax.rax_3, jt.robax.rax_4, jt.robax.rax_5, jt.robax.rax_6,
                jt.extax.eax_a, jt.extax.eax_b, jt.extax.eax_c, jt.extax.eax_d, jt.extax.eax_e, jt.extax.eax_f };
        }

        /// <summary>
        /// The joints of a unit, in axis order: its robot's joints, else its singles' joints.
        /// </summary>
        internal string[] GetUnitJoints(string mechUnitName)
        {
            string robot = Config.Get("MOC", "MECHANICAL_UNIT", mechUnitName, "use_robot");
            if (!string.IsNullOrEmpty(robot))
            {
                return Enumerable.Range(0, 6).Select(i => Config.Get("MOC", "ROBOT", robot, "use_joint_" + i)).Where(j => !string.IsNullOrEmpty(j)).ToArray();
            }
            return Enumerable.Range(0, 6).Select(i => Config.Get("MOC", "MECHANICAL_UNIT", mechUnitName, "use_single_" + i))
                .Where(s => !string.IsNullOrEmpty(s)).Select(s => Config.Get("MOC", "SINGLE", s, "use_joint")).ToArray();
        }

        /// <summary>
        /// Per axis of a unit, true when its joint rotates (no transmission, or one with
        /// rotating_move).
        /// </summary>
        internal bool[] GetRotatingAxes(string mechUnitName)
        {
            return GetUnitJoints(mechUnitName).Select(j =>
            {
                string transmission = Config.Get("MOC", "JOINT", j, "use_transmission");
                return string.IsNullOrEmpty(transmission) || Config.Get("MOC", "TRANSMISSION", transmission, "rotating_move") == "TRUE";
            }).ToArray();
        }

        /// <summary>
        /// The value of an I/O signal, or null for an unknown one. The virtual panel signal
        /// VP_MODEKEY follows the operating mode (1 in auto).
        /// </summary>
        internal RobIOLogicalValue GetSignal(string name)
        {
            if (string.Equals(name, "VP_MODEKEY", StringComparison.OrdinalIgnoreCase))
                return new RobIOLogicalValue(true, OperatingMode == RobControllerOperatingMode.Auto ? 1U : 0U, 0);
            lock (SyncRoot)
            {
                RobIOLogicalValue value;
                return _signals.TryGetValue(name ?? "", out value) ? value : null;
            }
        }

        /// <summary>
        /// Writes an I/O signal; false for an unknown one. Subscribed info streams get an I/O
        /// event.
        /// </summary>
        internal bool WriteSignal(string name, RobIOLogicalValue value)
        {
            lock (SyncRoot)
            {
                if (name == null || !_signals.ContainsKey(name))
                    return false;
                _signals[name] = value;
            }
            object eventValue = value.IsDigital ? (object)value.DigitalValue : value.AnalogValue;
            foreach (RobControllerConnection conn in Connections)
            {
                conn.InfoStream.GetInfoStreamHelper().OnSignalChanged(name, eventValue);
            }
            return true;
        }
    }

    /// <summary>
    /// One configuration instance: its name (the first attribute), an id unique in its type, and
    /// its attributes in file order.
    /// </summary>
    internal class CfgInstance
    {
        internal string Name;
        internal string Id;
        internal readonly List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();

        internal string Get(string attribute)
        {
            foreach (KeyValuePair<string, string> kv in Attributes)
            {
                if (string.Equals(kv.Key, attribute, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            }
            return null;
        }

        internal void Set(string attribute, string value)
        {
            int i = Attributes.FindIndex(kv => string.Equals(kv.Key, attribute, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                Attributes.Add(new KeyValuePair<string, string>(attribute, value));
            else
                Attributes[i] = new KeyValuePair<string, string>(attribute, value);
        }
    }

    /// <summary>
    /// The configuration domains of a controller: domain, type, instance, attribute.
    /// </summary>
    internal class CfgStore
    {
        private readonly Dictionary<string, Dictionary<string, List<CfgInstance>>> _domains = new Dictionary<string, Dictionary<string, List<CfgInstance>>>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        /// <summary>
        /// Reads one file in the controller's cfg text form: a "DOMAIN:CFG_..." header, "TYPE:"
        /// lines, and instances of -attribute "value" pairs; a trailing \ continues a line, # starts
        /// a comment line, and an attribute without value is a flag that reads "TRUE".
        /// </summary>
        internal void Load(string text)
        {
            string[] lines = text.Replace("\r", "").Replace("\\\n", " ").Split('\n');
            if (lines.Length == 0 || !lines[0].Contains(":"))
                return;
            string domain = lines[0].Substring(0, lines[0].IndexOf(':')).Trim();
            List<CfgInstance> type = null;
            string typeName = null;
            foreach (string raw in lines.Skip(1))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (!line.StartsWith("-") && line.EndsWith(":"))
                {
                    typeName = line.TrimEnd(':').Trim();
                    type = GetType(domain, typeName, true);
                    continue;
                }
                if (type == null || !line.StartsWith("-"))
                    continue;
                CfgInstance inst = new CfgInstance();
                foreach (KeyValuePair<string, string> kv in ParseAttributes(line))
                {
                    inst.Attributes.Add(kv);
                }
                inst.Name = inst.Attributes.Count > 0 ? inst.Attributes[0].Value : "";
                inst.Id = typeName + "#" + type.Count;
                type.Add(inst);
            }
        }

        private static IEnumerable<KeyValuePair<string, string>> ParseAttributes(string line)
        {
            int i = 0;
            while (i < line.Length)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                if (i >= line.Length || line[i] != '-')
                    yield break;
                int start = ++i;
                while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                string name = line.Substring(start, i - start);
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                string value = "TRUE";
                if (i < line.Length && line[i] == '"')
                {
                    int end = line.IndexOf('"', i + 1);
                    if (end < 0) end = line.Length;
                    value = line.Substring(i + 1, end - i - 1);
                    i = end + 1;
                }
                else if (i < line.Length && !(line[i] == '-' && i + 1 < line.Length && char.IsLetter(line[i + 1])))
                {
                    start = i;
                    while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                    value = line.Substring(start, i - start);
                }
                yield return new KeyValuePair<string, string>(name, value);
            }
        }

        private List<CfgInstance> GetType(string domain, string type, bool create)
        {
            Dictionary<string, List<CfgInstance>> types;
            if (!_domains.TryGetValue(domain ?? "", out types))
            {
                if (!create) return null;
                _domains[domain] = types = new Dictionary<string, List<CfgInstance>>(StringComparer.OrdinalIgnoreCase);
            }
            List<CfgInstance> instances;
            if (!types.TryGetValue(type ?? "", out instances) && create)
            {
                types[type] = instances = new List<CfgInstance>();
            }
            return instances;
        }

        /// <summary>
        /// An instance by name (the first of that name) or by id, or null.
        /// </summary>
        internal CfgInstance Find(string domain, string type, string instance)
        {
            lock (_lock)
            {
                return GetType(domain, type, false)?.FirstOrDefault(i => string.Equals(i.Name, instance, StringComparison.OrdinalIgnoreCase) || i.Id == instance);
            }
        }

        /// <summary>
        /// An instance by id, or null.
        /// </summary>
        internal CfgInstance FindById(string domain, string type, string id)
        {
            lock (_lock)
            {
                return GetType(domain, type, false)?.FirstOrDefault(i => i.Id == id);
            }
        }

        /// <summary>
        /// The instances of a type, in file order; null when the type is missing.
        /// </summary>
        internal CfgInstance[] GetInstances(string domain, string type)
        {
            lock (_lock)
            {
                return GetType(domain, type, false)?.ToArray();
            }
        }

        /// <summary>
        /// An attribute value, or null when the instance or the attribute is missing.
        /// </summary>
        internal string Get(string domain, string type, string instance, string attribute)
        {
            CfgInstance inst = Find(domain, type, instance);
            lock (_lock)
            {
                return inst?.Get(attribute);
            }
        }

        /// <summary>
        /// The instance names of a type, in file order; an instance whose name an earlier one
        /// already has is listed by its id, so each listed name reads its own instance. Empty when
        /// the type is missing.
        /// </summary>
        internal IEnumerable<string> GetInstanceNames(string domain, string type)
        {
            return (GetInstances(domain, type) ?? new CfgInstance[0]).Select(i => Find(domain, type, i.Name) == i ? i.Name : i.Id).ToArray();
        }

        /// <summary>
        /// The type names of a domain; the domain names for a null domain.
        /// </summary>
        internal string[] GetTypeNames(string domain)
        {
            lock (_lock)
            {
                if (domain == null)
                    return _domains.Keys.ToArray();
                Dictionary<string, List<CfgInstance>> types;
                return _domains.TryGetValue(domain, out types) ? types.Keys.ToArray() : new string[0];
            }
        }

        /// <summary>
        /// Sets an attribute of an existing instance; false when the instance is missing.
        /// </summary>
        internal bool Set(string domain, string type, string instance, string attribute, string value)
        {
            return Set(Find(domain, type, instance), attribute, value);
        }

        internal bool Set(CfgInstance inst, string attribute, string value)
        {
            if (inst == null)
                return false;
            lock (_lock)
            {
                inst.Set(attribute, value);
            }
            return true;
        }
    }
}
