// Stand-in for the robot controller's connection API (RobotStudio.Services.RobApi): a plain
// in-process virtual controller (VirtualController.cs) behind connections and their services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.RobApi
{
    public enum RobAcknowledgeType
    {
        ErrorsAndTaskStates,
        ActionDlg
    }

    public enum RobApiHResult
    {
        OK,
        Failed,
        CommunicationError,
        DATA_RAPID_SYM_NOT_FOUND,
        DATA_RAPID_NOT_ERROR_FREE,
        DATA_CTRLSTATE,
        DATA_INVALIDRAPIDCODEONRUN,
        NETW_IDENTIFIER_RESOURCE_NOT_RESERVED
    }

    /// <summary>
    /// The result of a controller call: a negative status is a failure.
    /// </summary>
    public class RobApiResult
    {
        public RobApiResult(int status, RobApiHResult hresult = RobApiHResult.OK)
        {
            Status = status;
            HResult = status < 0 && hresult == RobApiHResult.OK ? RobApiHResult.Failed : hresult;
        }

        public int Status { get; private set; }

        public RobApiHResult HResult { get; private set; }
    }

    public class RobApiException : Exception
    {
        public RobApiException(RobApiResult result, string context)
            : base(context + " failed (" + result.HResult + ")")
        {
            RobHResult = result.HResult;
        }

        public RobApiHResult RobHResult { get; private set; }
    }

    public enum RobBaseFrameType
    {
        Default,
        Base,
        Track,
        UserDefined,
        Conveyor,
        ConveyorWithPos,
        AttachedWithCalib
    }

    public enum RobControllerInfoType
    {
        ControllerOptions
    }

    public enum RobControllerOperatingMode
    {
        Auto,
        ManualReducedSpeed,
        ManualFullSpeed
    }

    public enum RobControllerState
    {
        Running,
        MotorsOn,
        Busy,
        NoRws,
        SystemFailure
    }

    public enum RobCtrlType
    {
        RC,
        Virtual
    }

    public enum RobEnablingDeviceState
    {
        Off,
        On
    }

    public enum RobIOSignalType
    {
        Digital,
        Analog,
        Group
    }

    public enum RobIOSignalValueQuality
    {
        OK
    }

    public enum RobIOSignalWriteMode
    {
        SetNow
    }

    public enum RobMastershipPolicy
    {
        Managed
    }

    public enum RobMastershipResource
    {
        Configuration,
        Motion,
        Rapid,
        Restart,
        All
    }

    /// <summary>
    /// A unit's activation; Activate and Deactivate are the same values as Active and Deactivated.
    /// </summary>
    public enum RobMechUnitMode
    {
        Active,
        Deactivated,
        Activate = Active,
        Deactivate = Deactivated
    }

    public enum RobMechUnitType
    {
        None,
        Robot,
        Tcp,
        DeviceUnit,
        IntegratedUnit,
        Positioner,
        StandardManipulator,
        StdIndClient
    }

    /// <summary>
    /// Restart modes; the host's VirtualControllerRestartMode has the same numbers.
    /// </summary>
    public enum RobRestartMode
    {
        Restart,
        ColdStart
    }

    public enum RobVirtualTimeMode
    {
        Whole,
        WholeSync,
        TimeScale
    }

    public enum VCStartType
    {
        NormalStart,
        ResetToBase
    }

    [Flags]
    public enum VcLogOptions
    {
        None = 0,
        File = 1,
        Console = 2
    }

    public class RobCredentials
    {
        public static RobCredentials DefaultLocal { get; } = new RobCredentials();
    }

    public class RobObjectInfo
    {
        public RobObjectInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class RobVcStartInfo
    {
        public string SystemId { get; internal set; }
    }

    /// <summary>
    /// Starts and stops virtual controllers from their system folders.
    /// </summary>
    public static class RobVcFactory
    {
        public static void InitializeLogging(string systemPath, VcLogOptions logOptions)
        {
        }

        public static Task<RobVcStartInfo> StartVC(string systemPath, VCStartType startType, VcLogOptions logOptions = default(VcLogOptions))
        {
            return Task.Run(() => new RobVcStartInfo { SystemId = VirtualController.Start(systemPath, startType == VCStartType.ResetToBase).SystemId });
        }

        public static Task StopVC(string systemId, bool flag)
        {
            VirtualController vc = VirtualController.Find(systemId);
            if (vc == null)
                return Task.FromException(new RobApiException(new RobApiResult(-1), "StopVC " + systemId));
            vc.Stop();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A connection to a started virtual controller.
    /// </summary>
    public class RobControllerConnection
    {
        private bool _connected;
        private RobRetainedController _retained;

        private RobControllerConnection(VirtualController vc)
        {
            _connected = true;
            Mastership = new RobMastership();
            Rapid = new RobRapid { Connection = this };
            RobData = new RobDataService { Connection = this };
            VcKinematics = new RobVcKinematics { Connection = this };
            Attach(vc);
        }

        /// <summary>
        /// Binds the connection's services to a controller: the one it connects to, or the one
        /// started again after its system was stopped.
        /// </summary>
        internal void Attach(VirtualController vc)
        {
            Controller = vc;
            ControllerInfo = new RobControllerInfo(vc);
            Motion = new RobMotion(vc);
            Configuration = new RobConfiguration(vc);
            IO = new RobIO(vc);
            VcPanel = new RobVcPanel(vc);
            VirtualTime = new RobVirtualTime(vc);
            InfoStream = new RobInfoStream(vc);
            _retained = new RobRetainedController(vc);
        }

        /// <summary>
        /// The controller this connection talks to.
        /// </summary>
        internal VirtualController Controller { get; private set; }

        public static Task<RobControllerConnection> Connect(string systemId)
        {
            VirtualController vc = VirtualController.Find(systemId);
            if (vc == null)
                return Task.FromException<RobControllerConnection>(new RobApiException(new RobApiResult(-1, RobApiHResult.CommunicationError), "Connect " + systemId));
            RobControllerConnection conn = new RobControllerConnection(vc);
            vc.AddConnection(conn);
            return Task.FromResult(conn);
        }

        public bool IsConnected
        {
            get { return _connected; }
        }

        /// <summary>
        /// Drops or restores the connection and raises ConnectionStateChanged.
        /// </summary>
        internal void SetConnected(bool connected)
        {
            _connected = connected;
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool DisableUas { get; set; }
        public RobMastership Mastership { get; private set; }
        public RobControllerInfo ControllerInfo { get; private set; }
        public RobMotion Motion { get; private set; }
        public RobConfiguration Configuration { get; private set; }
        public RobIO IO { get; private set; }
        public RobRapid Rapid { get; private set; }
        public RobDataService RobData { get; private set; }
        public RobVcKinematics VcKinematics { get; private set; }
        public RobVcPanel VcPanel { get; private set; }
        public RobVirtualTime VirtualTime { get; private set; }
        public RobInfoStream InfoStream { get; private set; }
        public event EventHandler ConnectionStateChanged;

        public RobRetainedController GetRetained()
        {
            return _retained;
        }

        public RobServices GetRobServices()
        {
            return new RobServices(Controller);
        }

        /// <summary>
        /// True when the controller's software version is at least the one given.
        /// </summary>
        public bool CheckVersion(int major, int minor, int build = 0)
        {
            Version v = Controller.Version;
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build)) >= new Version(major, minor, build);
        }

        /// <summary>
        /// Children of a URL: CONFIG (domains), CONFIG/domain (types), CONFIG/domain/type
        /// (instances), RAPID/task (modules), EVENTLOGS (categories); empty when missing.
        /// </summary>
        public Task<RobObjectInfo[]> TryGetChildren(string url)
        {
            string[] parts = (url ?? "").Trim('/').Split('/');
            IEnumerable<string> names = new string[0];
            if (parts[0].Equals("CONFIG", StringComparison.OrdinalIgnoreCase))
            {
                if (parts.Length == 1)
                    names = Controller.Config.GetTypeNames(null);
                else if (parts.Length == 2)
                    names = Controller.Config.GetTypeNames(parts[1]);
                else
                    names = Controller.Config.GetInstanceNames(parts[1], parts[2]);
            }
            else if (parts[0].Equals("RAPID", StringComparison.OrdinalIgnoreCase) && parts.Length == 2)
            {
                return Task.FromResult(RapidProgram.GetModuleInfos(Controller, parts[1]) ?? new RobObjectInfo[0]);
            }
            else if (parts[0].Equals("EVENTLOGS", StringComparison.OrdinalIgnoreCase))
            {
                names = VirtualController.EventLogCategories.Keys.Select(k => k.ToString(CultureInfo.InvariantCulture));
            }
            return Task.FromResult(names.Select(n => new RobObjectInfo(n)).ToArray());
        }

        public Task<RobObjectInfo[]> GetChildren(string url)
        {
            return TryGetChildren(url);
        }

        public Task<RobControllerOperatingMode> GetOperatingMode()
        {
            return Task.FromResult(Controller.OperatingMode);
        }

        public Task<RobControllerState> GetControllerState()
        {
            return Task.FromResult(Controller.State);
        }

        public Task Acknowledge(RobAcknowledgeType type)
        {
            lock (Controller.SyncRoot)
            {
                Controller.Acknowledgements.Add(type);
            }
            return Task.CompletedTask;
        }

        public Task Login(RobCredentials credentials)
        {
            return Task.CompletedTask;
        }

        public IDisposable BlockRestart()
        {
            return Controller.BlockRestart();
        }

        public Task<string> GetControllerInfoXml(RobControllerInfoType type)
        {
            return Task.FromResult(Controller.OptionsXml);
        }

        public Task TryUnsubscribe(uint[] subscriptionIds)
        {
            Controller.Unsubscribe(subscriptionIds);
            return Task.CompletedTask;
        }
    }

    public class RobControllerInfo
    {
        private VirtualController _vc;

        internal RobControllerInfo(VirtualController vc)
        {
            _vc = vc;
        }

        public string SystemId
        {
            get { return _vc.SystemId; }
        }

        public Version RobotWareVersion
        {
            get { return _vc.Version; }
        }

        public string VCSystemPath
        {
            get { return _vc.SystemPath; }
        }
    }

    public class RobServices
    {
        private VirtualController _vc;

        internal RobServices(VirtualController vc)
        {
            _vc = vc;
        }

        public Task Restart(RobRestartMode mode)
        {
            return _vc.Restart(mode);
        }
    }

    /// <summary>
    /// Mastership: the virtual controller has one client at a time, so resources are always
    /// granted and an action just runs.
    /// </summary>
    public class RobMastership
    {
        public RobMastershipPolicy Policy { get; set; }

        public Task Request(ApiMastershipResource resource)
        {
            return Task.CompletedTask;
        }

        public Task TryRelease(ApiMastershipResource resource)
        {
            return Task.CompletedTask;
        }

        public Task ExecuteWithResourceAsync(ApiMastershipResource resource, Func<Task> action)
        {
            return action();
        }

        public Task ExecuteWithResourceAsync(RobMastershipResource resource, Func<Task> action)
        {
            return action();
        }

        public Task<T> ExecuteWithResourceAsync<T>(RobMastershipResource resource, Func<Task<T>> action)
        {
            return action();
        }
    }

    /// <summary>
    /// Configuration reads and writes on the controller's cfg domains.
    /// </summary>
    public class RobConfiguration
    {
        private VirtualController _vc;

        internal RobConfiguration(VirtualController vc)
        {
            _vc = vc;
        }

        private CfgInstance Instance(string domain, string type, string instance)
        {
            CfgInstance inst = _vc.Config.Find(domain, type, instance);
            if (inst == null)
                throw new RobApiException(new RobApiResult(-1), string.Format("CONFIG/{0}/{1}/{2}", domain, type, instance));
            return inst;
        }

        /// <summary>
        /// Converts a configuration value; TRUE/FALSE for bool, invariant culture for numbers, a
        /// number with a fraction rounded for a whole-number type.
        /// </summary>
        internal static T Convert<T>(string value, T defaultValue)
        {
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            try
            {
                if (typeof(T) == typeof(bool))
                    return (T)(object)value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                if (typeof(T) != typeof(string) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    return (T)System.Convert.ChangeType(number, typeof(T), CultureInfo.InvariantCulture);
                return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// An attribute value; "" when the instance has no such attribute; throws for a missing
        /// instance.
        /// </summary>
        public Task<string> GetAttributeValue(string domain, string type, string instance, string attribute)
        {
            return Task.Run(() => Instance(domain, type, instance).Get(attribute) ?? "");
        }

        public Task<T> GetAttributeValue<T>(string domain, string type, string instance, string attribute)
        {
            return Task.Run(() => Convert(Instance(domain, type, instance).Get(attribute), default(T)));
        }

        /// <summary>
        /// An attribute value, or null when the instance or attribute is missing.
        /// </summary>
        public Task<string> TryGetAttributeValue(string domain, string type, string instance, string attribute)
        {
            return Task.FromResult(_vc.Config.Get(domain, type, instance, attribute));
        }

        public Task<T> TryGetAttributeValue<T>(string domain, string type, string instance, string attribute, T defaultValue)
        {
            return Task.FromResult(Convert(_vc.Config.Get(domain, type, instance, attribute), defaultValue));
        }

        public Task SetAttributeValue(string domain, string type, string instance, string attribute, string value)
        {
            return Task.Run(() => { _vc.Config.Set(Instance(domain, type, instance), attribute, value); });
        }

        public Task<RobApiResult> TrySetAttributeValue(string domain, string type, string instance, string attribute, string value)
        {
            return Task.FromResult(new RobApiResult(_vc.Config.Set(domain, type, instance, attribute, value) ? 0 : -1));
        }

        /// <summary>
        /// Sets an attribute of the instance with the given id (RobRetainedCfgInstance.InstanceId).
        /// </summary>
        public Task<RobApiResult> TrySetAttributeValue(string domain, string type, string instanceId, string attribute, int index, string value)
        {
            return Task.FromResult(new RobApiResult(_vc.Config.Set(_vc.Config.FindById(domain, type, instanceId), attribute, value) ? 0 : -1));
        }
    }

    /// <summary>
    /// Mechanical units: modes, types and base frames from the configuration.
    /// </summary>
    public class RobMotion
    {
        private VirtualController _vc;

        internal RobMotion(VirtualController vc)
        {
            _vc = vc;
        }

        /// <summary>
        /// Writes a unit's base frame (millimetres and a quaternion) to its robot's or single's
        /// base_frame_pos (metres) and base_frame_orient attributes.
        /// </summary>
        public Task SetBaseFrame(string mechUnitName, RobTypePose baseFrame)
        {
            return Task.Run(() =>
            {
                string type = _vc.UnitRobotOrSingle(mechUnitName, out string name);
                CfgStore cfg = _vc.Config;
                string[] values =
                {
                    Format(baseFrame.x / 1000.0), Format(baseFrame.y / 1000.0), Format(baseFrame.z / 1000.0),
                    Format(baseFrame.q1), Format(baseFrame.q2), Format(baseFrame.q3), Format(baseFrame.q4)
                };
                string[] attributes = { "base_frame_pos_x", "base_frame_pos_y", "base_frame_pos_z", "base_frame_orient_u0", "base_frame_orient_u1", "base_frame_orient_u2", "base_frame_orient_u3" };
                for (int i = 0; i < attributes.Length; i++)
                {
                    cfg.Set("MOC", type, name, attributes[i], values[i]);
                }
            });
        }

        private static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public Task<RobMechUnitMode> GetMechUnitMode(string mechUnitName)
        {
            return Task.Run(() => _vc.GetUnitMode(mechUnitName));
        }

        public Task SetMechUnitMode(string mechUnitName, RobMechUnitMode mode)
        {
            return Task.Run(() => _vc.SetUnitMode(mechUnitName, mode));
        }

        /// <summary>
        /// Tcp for a unit whose robot has at least four joints, Robot for a smaller robot,
        /// DeviceUnit for a unit of singles.
        /// </summary>
        public Task<RobMechUnitType> GetMechUnitType(string mechUnitName)
        {
            return Task.Run(() =>
            {
                _vc.CheckUnit(mechUnitName);
                if (_vc.UnitRobotOrSingle(mechUnitName, out string name) == "SINGLE")
                    return RobMechUnitType.DeviceUnit;
                return _vc.GetUnitJoints(mechUnitName).Length >= 4 ? RobMechUnitType.Tcp : RobMechUnitType.Robot;
            });
        }

        /// <summary>
        /// Conveyor for a unit that a PROC CONVEYOR instance names, Track for a single of a TRACK
        /// single type, UserDefined for a coordinated base frame, Base otherwise.
        /// </summary>
        public Task<RobBaseFrameType> GetBaseFrameType(string mechUnitName)
        {
            return Task.Run(() =>
            {
                _vc.CheckUnit(mechUnitName);
                CfgStore cfg = _vc.Config;
                string type = _vc.UnitRobotOrSingle(mechUnitName, out string name);
                if (cfg.Find("PROC", "CONVEYOR", mechUnitName) != null)
                    return RobBaseFrameType.Conveyor;
                if (type == "SINGLE" && cfg.Get("MOC", "SINGLE_TYPE", cfg.Get("MOC", "SINGLE", name, "use_single_type"), "mechanics") == "TRACK")
                    return RobBaseFrameType.Track;
                if (!string.IsNullOrEmpty(cfg.Get("MOC", type, name, "base_frame_coordinated")))
                    return RobBaseFrameType.UserDefined;
                return RobBaseFrameType.Base;
            });
        }
    }

    /// <summary>
    /// I/O signal writes and reads.
    /// </summary>
    public class RobIO
    {
        private VirtualController _vc;

        internal RobIO(VirtualController vc)
        {
            _vc = vc;
        }

        /// <summary>
        /// Writes a signal; the status is negative for an unknown signal.
        /// </summary>
        public Task<RobApiResult> TryWriteIOSignal(string signal, RobIOSignalWriteMode mode, RobIOSignalValue value, RobIOSignalWriteArguments args, bool physical)
        {
            return Task.Run(() =>
            {
                bool written = _vc.WriteSignal(signal, new RobIOLogicalValue(value.IsDigital, value.DigitalValue, value.AnalogValue));
                return new RobApiResult(written ? 0 : -1);
            });
        }

        public Task<RobIOSignalProperties> GetIOSignalProperties(string signal)
        {
            return Task.Run(() =>
            {
                RobIOLogicalValue value = _vc.GetSignal(signal);
                if (value == null)
                    throw new RobApiException(new RobApiResult(-1), "Signal " + signal);
                return new RobIOSignalProperties { LogicalValue = value };
            });
        }
    }

    public class RobIOLogicalValue
    {
        internal RobIOLogicalValue(bool isDigital, uint digitalValue, float analogValue)
        {
            IsDigital = isDigital;
            DigitalValue = digitalValue;
            AnalogValue = analogValue;
        }

        public bool IsDigital { get; private set; }
        public uint DigitalValue { get; private set; }
        public float AnalogValue { get; private set; }
    }

    public class RobIOSignalProperties
    {
        public RobIOLogicalValue LogicalValue { get; internal set; }
    }

    public class RobIOSignalValue
    {
        public ulong Time { get; set; }
        public RobIOSignalValueQuality Quality { get; set; }
        public bool IsDigital { get; set; }
        public uint DigitalValue { get; set; }
        public float AnalogValue { get; set; }
    }

    public class RobIOSignalWriteArguments
    {
    }

    /// <summary>
    /// The version of controller software, compared by major then minor.
    /// </summary>
    public class RobMediaVersion
    {
        private readonly Version _version;

        public RobMediaVersion(uint major, uint minor)
        {
            _version = new Version((int)major, (int)minor);
        }

        public static bool operator >=(RobMediaVersion a, RobMediaVersion b)
        {
            return a._version >= b._version;
        }

        public static bool operator <=(RobMediaVersion a, RobMediaVersion b)
        {
            return a._version <= b._version;
        }
    }

    /// <summary>
    /// The virtual panel: operating mode, motors and enabling device.
    /// </summary>
    public class RobVcPanel
    {
        private VirtualController _vc;

        internal RobVcPanel(VirtualController vc)
        {
            _vc = vc;
        }

        public Task SetOperatingMode(RobControllerOperatingMode mode)
        {
            _vc.OperatingMode = mode;
            return Task.CompletedTask;
        }

        public Task SetMotorState(bool on)
        {
            return Task.Run(() => _vc.SetMotors(on));
        }

        public Task SetEnablingDeviceState(RobEnablingDeviceState state)
        {
            _vc.EnablingDevice = state;
            return Task.CompletedTask;
        }

        public Task PressMotorsOn()
        {
            return SetMotorState(true);
        }
    }

    internal partial class VirtualController
    {
        /// <summary>
        /// The configuration type (ROBOT or SINGLE) and name of the robot, else the first single,
        /// of a unit; throws for an unknown unit.
        /// </summary>
        internal string UnitRobotOrSingle(string mechUnitName, out string name)
        {
            CheckUnit(mechUnitName);
            name = Config.Get("MOC", "MECHANICAL_UNIT", mechUnitName, "use_robot");
            if (!string.IsNullOrEmpty(name))
                return "ROBOT";
            name = Enumerable.Range(0, 6).Select(i => Config.Get("MOC", "MECHANICAL_UNIT", mechUnitName, "use_single_" + i)).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            return "SINGLE";
        }
    }

    public partial class RobRapid
    {
        /// <summary>
        /// The connection this service belongs to.
        /// </summary>
        internal RobControllerConnection Connection { get; set; }
    }

    public partial class RobVcKinematics
    {
        /// <summary>
        /// The connection this service belongs to.
        /// </summary>
        internal RobControllerConnection Connection { get; set; }
    }
}
