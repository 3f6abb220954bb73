// Stand-in for the robot controller's connection API (RobotStudio.Services.RobApi): a plain in-process virtual controller.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
    public class InfoStreamHelper
    {
        public uint ProcessTime { get; set; }
        public event Action EndOfSlice;
        public Task Initialize() { throw new NotImplementedException(); }
        public void StartProcessTimer() { throw new NotImplementedException(); }
        public void StopProcessTimer() { throw new NotImplementedException(); }
        public IEnumerable<InfoStreamMocEvent> GetMocEvents() { throw new NotImplementedException(); }
        public IEnumerable<InfoStreamIOEvent> GetIOEvents() { throw new NotImplementedException(); }
        public Task<Tuple<string, int>[]> SubscribeIOSignals(string subscriberId, IEnumerable<string> signalNames) { throw new NotImplementedException(); }
        public Task<Tuple<RobInfoStreamMocSignal, int>[]> SubscribeMocSignals(string subscriberId, IEnumerable<RobInfoStreamMocSignal> signals) { throw new NotImplementedException(); }
    }

    public class InfoStreamIOEvent
    {
        public string Signal { get; set; }
        public object Value { get; set; }
        public uint? ProcessTime { get; set; }
    }

    public class InfoStreamMocEvent
    {
        public RobInfoStreamMocSignal Signal { get; set; }
        public uint? ProcessTime { get; set; }
        public string Data { get; set; }
    }

    public enum RobAcknowledgeType
    {
        ErrorsAndTaskStates,
        ActionDlg
    }

    public class RobApiException : Exception
    {
        public RobApiException(RobApiResult result, string context) { }
        public RobApiHResult RobHResult { get; set; }
    }

    public enum RobApiHResult
    {
        CommunicationError,
        DATA_RAPID_SYM_NOT_FOUND,
        DATA_RAPID_NOT_ERROR_FREE,
        DATA_CTRLSTATE,
        DATA_INVALIDRAPIDCODEONRUN,
        NETW_IDENTIFIER_RESOURCE_NOT_RESERVED
    }

    public class RobApiResult
    {
        public int Status { get; set; }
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

    public class RobConfiguration
    {
        public Task<string> GetAttributeValue(string domain, string type, string instance, string attribute) { throw new NotImplementedException(); }
        public Task<T> GetAttributeValue<T>(string domain, string type, string instance, string attribute) { throw new NotImplementedException(); }
        public Task<string> TryGetAttributeValue(string domain, string type, string instance, string attribute) { throw new NotImplementedException(); }
        public Task<T> TryGetAttributeValue<T>(string domain, string type, string instance, string attribute, T defaultValue) { throw new NotImplementedException(); }
        public Task SetAttributeValue(string domain, string type, string instance, string attribute, string value) { throw new NotImplementedException(); }
        public Task<RobApiResult> TrySetAttributeValue(string domain, string type, string instance, string attribute, string value) { throw new NotImplementedException(); }
        public Task<RobApiResult> TrySetAttributeValue(string domain, string type, string instanceId, string attribute, int index, string value) { throw new NotImplementedException(); }
    }

    public class RobControllerConnection
    {
        /// <summary>
        /// The controller this connection talks to.
        /// </summary>
        internal VirtualController Controller { get; private set; }

        public static Task<RobControllerConnection> Connect(string systemId) { throw new NotImplementedException(); }
        public bool IsConnected { get; set; }
        public bool DisableUas { get; set; }
        public RobMastership Mastership { get; set; }
        public RobControllerInfo ControllerInfo { get; set; }
        public RobMotion Motion { get; set; }
        public RobConfiguration Configuration { get; set; }
        public RobIO IO { get; set; }
        public RobRapid Rapid { get; set; }
        public RobDataService RobData { get; set; }
        public RobVcKinematics VcKinematics { get; set; }
        public RobVcPanel VcPanel { get; set; }
        public RobVirtualTime VirtualTime { get; set; }
        public RobInfoStream InfoStream { get; set; }
        public event EventHandler ConnectionStateChanged;
        public RobRetainedController GetRetained() { throw new NotImplementedException(); }
        public RobServices GetRobServices() { throw new NotImplementedException(); }
        public bool CheckVersion(int major, int minor, int build = 0) { throw new NotImplementedException(); }
        public Task<RobObjectInfo[]> TryGetChildren(string url) { throw new NotImplementedException(); }
        public Task<RobObjectInfo[]> GetChildren(string url) { throw new NotImplementedException(); }
        public Task<RobControllerOperatingMode> GetOperatingMode() { throw new NotImplementedException(); }
        public Task<RobControllerState> GetControllerState() { throw new NotImplementedException(); }
        public Task Acknowledge(RobAcknowledgeType type) { throw new NotImplementedException(); }
        public Task Login(RobCredentials credentials) { throw new NotImplementedException(); }
        public IDisposable BlockRestart() { throw new NotImplementedException(); }
        public Task<string> GetControllerInfoXml(RobControllerInfoType type) { throw new NotImplementedException(); }
        public Task TryUnsubscribe(uint[] subscriptionIds) { throw new NotImplementedException(); }
    }

    public class RobControllerInfo
    {
        public string SystemId { get; set; }
        public Version RobotWareVersion { get; set; }
        public string VCSystemPath { get; set; }
    }

    public enum RobControllerInfoType
    {
        ControllerOptions
    }

    public enum RobControllerOperatingMode
    {
        Auto,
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

    public class RobCredentials
    {
        public static RobCredentials DefaultLocal { get; set; }
    }

    public enum RobCtrlType
    {
        RC,
        Virtual
    }

    public enum RobEnablingDeviceState
    {
        On
    }

    public class RobIO
    {
        public Task<RobApiResult> TryWriteIOSignal(string signal, RobIOSignalWriteMode mode, RobIOSignalValue value, RobIOSignalWriteArguments args, bool physical) { throw new NotImplementedException(); }
        public Task<RobIOSignalProperties> GetIOSignalProperties(string signal) { throw new NotImplementedException(); }
    }

    public class RobIOLogicalValue
    {
        public bool IsDigital { get; set; }
        public uint DigitalValue { get; set; }
        public float AnalogValue { get; set; }
    }

    public class RobIOSignalProperties
    {
        public RobIOLogicalValue LogicalValue { get; set; }
    }

    public enum RobIOSignalType
    {
        Digital,
        Group
    }

    public class RobIOSignalValue
    {
        public ulong Time { get; set; }
        public RobIOSignalValueQuality Quality { get; set; }
        public bool IsDigital { get; set; }
        public uint DigitalValue { get; set; }
        public float AnalogValue { get; set; }
    }

    public enum RobIOSignalValueQuality
    {
        OK
    }

    public class RobIOSignalWriteArguments
    {

    }

    public enum RobIOSignalWriteMode
    {
        SetNow
    }

    public class RobInfoStream
    {

    }

    public static class RobInfoStreamExtensions
    {
        public static InfoStreamHelper GetInfoStreamHelper(this RobInfoStream infoStream) { throw new NotImplementedException(); }
    }

    public class RobInfoStreamMocSignal
    {
        public RobInfoStreamMocSignal(string mechUnit, BuiltInDataRecorderMotionSignal type, int axis, int interval = 1) { }
        public string MechUnit { get; set; }
        public BuiltInDataRecorderMotionSignal Type { get; set; }
        public int Axis { get; set; }
        public override bool Equals(object obj) { throw new NotImplementedException(); }
        public override int GetHashCode() { throw new NotImplementedException(); }
    }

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

    public class RobMastership
    {
        public RobMastershipPolicy Policy { get; set; }
        public Task Request(ApiMastershipResource resource) { throw new NotImplementedException(); }
        public Task TryRelease(ApiMastershipResource resource) { throw new NotImplementedException(); }
        public Task ExecuteWithResourceAsync(ApiMastershipResource resource, Func<Task> action) { throw new NotImplementedException(); }
        public Task ExecuteWithResourceAsync(RobMastershipResource resource, Func<Task> action) { throw new NotImplementedException(); }
        public Task<T> ExecuteWithResourceAsync<T>(RobMastershipResource resource, Func<Task<T>> action) { throw new NotImplementedException(); }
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

    public enum RobMechUnitMode
    {
        Active,
        Deactivated,
        Activate,
        Deactivate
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

    public class RobMediaVersion
    {
        public RobMediaVersion(uint major, uint minor) { }
        public static bool operator >=(RobMediaVersion a, RobMediaVersion b) { throw new NotImplementedException(); }
        public static bool operator <=(RobMediaVersion a, RobMediaVersion b) { throw new NotImplementedException(); }
    }

    public class RobMotion
    {
        public Task SetBaseFrame(string mechUnitName, RobTypePose baseFrame) { throw new NotImplementedException(); }
        public Task<RobMechUnitMode> GetMechUnitMode(string mechUnitName) { throw new NotImplementedException(); }
        public Task SetMechUnitMode(string mechUnitName, RobMechUnitMode mode) { throw new NotImplementedException(); }
        public Task<RobMechUnitType> GetMechUnitType(string mechUnitName) { throw new NotImplementedException(); }
        public Task<RobBaseFrameType> GetBaseFrameType(string mechUnitName) { throw new NotImplementedException(); }
    }

    public class RobObjectInfo
    {
        public string Name { get; set; }
    }

    public enum RobRestartMode
    {
        Restart,
        ColdStart
    }

    public class RobServices
    {
        public Task Restart(RobRestartMode mode) { throw new NotImplementedException(); }
    }

    public static class RobVcFactory
    {
        public static void InitializeLogging(string systemPath, VcLogOptions logOptions) { throw new NotImplementedException(); }
        public static Task<RobVcStartInfo> StartVC(string systemPath, VCStartType startType, VcLogOptions logOptions = default) { throw new NotImplementedException(); }
        public static Task StopVC(string systemId, bool flag) { throw new NotImplementedException(); }
    }

    public class RobVcPanel
    {
        public Task SetOperatingMode(RobControllerOperatingMode mode) { throw new NotImplementedException(); }
        public Task SetMotorState(bool on) { throw new NotImplementedException(); }
        public Task SetEnablingDeviceState(RobEnablingDeviceState state) { throw new NotImplementedException(); }
        public Task PressMotorsOn() { throw new NotImplementedException(); }
    }

    public class RobVcStartInfo
    {
        public string SystemId { get; set; }
    }

    public class RobVirtualTime
    {
        public Task<uint> GetTime() { throw new NotImplementedException(); }
        public Task SetTimeSlice(uint slice) { throw new NotImplementedException(); }
        public Task Run() { throw new NotImplementedException(); }
        public Task SetVirtualTimeSpeed(uint speed) { throw new NotImplementedException(); }
        public Task SetVirtualTimeMode(RobVirtualTimeMode mode) { throw new NotImplementedException(); }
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

    public enum VcLogOptions
    {
        File,
        Console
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
