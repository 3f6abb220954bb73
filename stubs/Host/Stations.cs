// Stand-in for the host program's station model (DRAVEVIO.Robotics.RobotStudio.Stations): station, controllers, mechanical units, mechanisms, simulation and conveyors.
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

namespace DRAVEVIO.Robotics.RobotStudio.Stations
{
    public class BuiltInControllerSourceSignals
    {
        public static string MotionSignalTag { get; set; }
        public static string IOSignalTag { get; set; }
        public static string JointSignalTag { get; set; }
        public static string EventLogSignalTag { get; set; }
        public static string DerivedSignalTag { get; set; }
        public string GetJointIdByMechanicalUnit(string systemId, string mechUnitName, int jointNumber) { throw new NotImplementedException(); }
        public string GetMotionId(string systemId, string mechUnitName, BuiltInDataRecorderMotionSignal signal) { throw new NotImplementedException(); }
        public string GetIOSignalId(string systemId, string signalName) { throw new NotImplementedException(); }
        public string GetEventLogId(string systemId, int categoryId) { throw new NotImplementedException(); }
        public bool IsIOSignal(DataRecorderSignal signal) { throw new NotImplementedException(); }
        public string GetIOSignalName(DataRecorderSignal signal) { throw new NotImplementedException(); }
        public bool IsMotionSignal(DataRecorderSignal signal) { throw new NotImplementedException(); }
        public BuiltInDataRecorderMotionSignal GetMotionSignalType(DataRecorderSignal signal) { throw new NotImplementedException(); }
    }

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

    public class BuiltInDataRecorderSignals
    {
        public BuiltInControllerSourceSignals ControllerSignals { get; set; }
    }

    public enum ControllerMappingState
    {
        NotMapped,
        Mapped
    }

    public class ControllerSimulationConfiguration
    {
        public bool AutoStartProgram { get; set; }
        public bool AutoStopSimulation { get; set; }
        public int RunMode { get; set; }
        public TaskSimulationConfigurationCollection TaskConfigurations { get; set; }
    }

    public class ControllerSimulationConfigurationCollection
    {
        public ControllerSimulationConfiguration this[RsIrc5Controller controller] { get { throw new NotImplementedException(); } }
    }

    public class Conveyor : ProjectObject
    {
        public ConveyorLayout Layout { get; set; }
        public double TargetVelocity { get; set; }
        public double Acceleration { get; set; }
        public double GetTravelDistance(Vector3 position) { throw new NotImplementedException(); }
    }

    public class ConveyorConnection : ProjectObject
    {
        public string Name { get; set; }
        public string MechanicalUnitName { get; set; }
        public RsIrc5Controller Irc5Controller { get; set; }
        public Transform Transform { get; set; }
        public uint CountsPerMeter { get; set; }
        public double QueueTrackingDistance { get; set; }
        public double StartWindowWidth { get; set; }
        public double SyncSeparation { get; set; }
        public string SensorName { get; set; }
        public string DeviceName { get; set; }
        public double MaximumDistance { get; set; }
        public double MinimumDistance { get; set; }
        public double TravelOffset { get; set; }
        public Dictionary<ConveyorSignal, string> SignalNames { get; set; }
    }

    public class ConveyorLayout
    {
        public IEnumerable<ConveyorConnection> ConveyorConnections { get; set; }
        public double Velocity { get; set; }
    }

    public enum ConveyorSignal
    {
        FromEncoder16Bits1,
        FromEncoder16Bits2,
        ToEncoder16Bits1,
        ToEncoder16Bits2,
        ToEncoderStrobe,
        IsConnected,
        DropWorkObjSignal,
        NewObjStrobe,
        NullSpeed,
        ObjectLost,
        Position,
        RemoveOnePObj,
        RemoveAllPObj,
        WorkObjSignal,
        Velocity,
        ObjectsInQueue,
        DirectionOfTravel,
        PosInJobQueue,
        DataReady,
        ForceJob,
        ExtFromEncoder,
        ExtToEncoder
    }

    public class DataRecorderSourceCollection
    {
        public void Add(DataRecorderSourceBase source) { throw new NotImplementedException(); }
        public DataRecorderSourceBase this[string sourceId] { get { throw new NotImplementedException(); } }
    }

    public struct Flange
    {
        public Link Link { get; set; }
        public Matrix4 Offset { get; set; }
    }

    public class Frame
    {
        public Matrix4 Matrix { get; set; }
    }

    public class FwdSolution
    {
        public bool Valid { get; set; }
        public Matrix4 Pose { get; set; }
        public int[] Configuration { get; set; }
    }

    public enum GfxChange
    {
        ChangeParameter
    }

    public static class GfxEvents
    {
        public static void InvalidateAttachment(IGfxObject obj) { throw new NotImplementedException(); }
        public static void NotifyChange(object obj, GfxChange change, object args) { throw new NotImplementedException(); }
    }

    public interface IGfxObject
    {

    }

    public class IRC5ControllerRoot
    {
        public RsTask ActiveTask { get; set; }
        public RsTask DefaultTask { get; set; }
        public Dictionary<RsMechanicalUnit, RsTask> MechUnitToTask { get; set; }
        public RsTask GetDummyTaskFromMechanism(Mechanism mechanism) { throw new NotImplementedException(); }
        public void RemoveMechanismFromDummyTaskMap(Mechanism mechanism) { throw new NotImplementedException(); }
        public void RemoveMechUnitTaskMapping(RsMechanicalUnit mechUnit) { throw new NotImplementedException(); }
    }

    public interface ISimulationActor
    {
        int Priority { get; }
        void QuerySimStep(double prevSimTime, ref double suggestedStep, ref double minStep);
        Task BeginSetSimTime(double simTime, double prevSimTime);
        Task EndSetSimTime(double simTime);
        void Initialize(ProjectObject simulatedObject);
        Task<bool> BeforeStart();
        Task Start();
        Task Stop();
        SimulationActorState GetSimulationActorState();
    }

    public class JointSolution
    {
        public double[] JointValues { get; set; }
    }

    public enum JointType
    {
        Revolute,
        Rotational,
        Linear
    }

    public class Link : ProjectObject
    {
        public Transform Transform { get; set; }
    }

    public enum MechanicalUnitActivationMode
    {
        On,
        Active,
        StandBy,
        Simulated
    }

    public enum MechanicalUnitType
    {
        Robot,
        Positioner,
        StandardManipulator,
        MultiMove
    }

    public class Mechanism : ProjectObject
    {
        public string Name { get; set; }
        public bool MultiAxisRobot { get; set; }
        public RsTask Task { get; set; }
        public Transform Transform { get; set; }
        public Matrix4 ModelBaseFrame { get; set; }
        public IEnumerable<Link> ChildInstances { get; set; }
        public double[] GetJointValues() { throw new NotImplementedException(); }
        public JointType[] GetJointTypes() { throw new NotImplementedException(); }
        public double[] GetHomePosition() { throw new NotImplementedException(); }
        public void SetJointValues(double[] values, bool notify) { throw new NotImplementedException(); }
        public void SetJointValuesInternal(double[] values, double time, bool notify) { throw new NotImplementedException(); }
        public Matrix4 GetCorrectedCalibrationPosition(int jointIndex) { throw new NotImplementedException(); }
        public Matrix4 GetCalibrationPosition(int jointIndex) { throw new NotImplementedException(); }
        public int[] GetActiveJoints() { throw new NotImplementedException(); }
        public bool GetParentJoint(Link link, out int jointIndex) { throw new NotImplementedException(); }
        public MechanismDef GetDefinition() { throw new NotImplementedException(); }
        public void GetJointLimits(out double[] minLimits, out double[] maxLimits) { throw new NotImplementedException(); }
    }

    public class MechanismDef
    {
        public object[] Flanges { get; set; }
    }

    public class Project : ProjectObject
    {
        public static Project ActiveProject { get; set; }
        public bool IsDirty { get; set; }
    }

    public class RsDataDeclaration : ProjectObject
    {

    }

    public class RsIrc5Controller : ProjectObject
    {
        public IApiControllerConnection ControllerConnection { get; set; }
        public string SystemId { get; set; }
        public string SystemPath { get; set; }
        public string UniqueId { get; set; }
        public string DisplayName { get; set; }
        public Project ContainingProject { get; set; }
        public RsMechanicalUnitCollection MechanicalUnits { get; set; }
        public IEnumerable<RsTask> Tasks { get; set; }
        public IEnumerable<RsTask> NonMotionTasks { get; set; }
        public ControllerMappingState MappingState { get; set; }
        public SystemState SystemState { get; set; }
        public bool StopAtBreakpoints { get; set; }
        public event EventHandler SystemStateChanged;
        public Matrix4 GetControllerWorld() { throw new NotImplementedException(); }
        public Mechanism GetMechMovingControllerWorld() { throw new NotImplementedException(); }
        public T GetInternalParentOfType<T>() where T : class { throw new NotImplementedException(); }
        public RsMechanicalUnit CreateMechUnit(string name) { throw new NotImplementedException(); }
        public void RemoveMechanicalUnit(RsMechanicalUnit mechUnit) { throw new NotImplementedException(); }
    }

    public class RsMechanicalUnit : ProjectObject
    {
        public string Name { get; set; }
        public Mechanism Mechanism { get; set; }
        public MechanicalUnitType MechanicalUnitType { get; set; }
        public MechanicalUnitActivationMode ActivationMode { get; set; }
        public bool ActivationAllowed { get; set; }
        public Frame BaseFrame { get; set; }
        public Flange? GetDefaultFlange() { throw new NotImplementedException(); }
        public string GetRobotSingleName() { throw new NotImplementedException(); }
        public int[] GetLogicalAxis() { throw new NotImplementedException(); }
        public int[] GetMechanismJointIndex() { throw new NotImplementedException(); }
        public void SetMechanismJointIndex(int[] jointIndex) { throw new NotImplementedException(); }
        public RsMechanicalUnit GetBaseFrameMovedBy() { throw new NotImplementedException(); }
        public void SetMechUnitProperties(Mechanism mechanism, Matrix4 baseFrame, RobMechUnitType type, int numJoints, int[] logicalAxes, bool deactivationAllowed, MechanicalUnitActivationMode activationMode, int[] lockedAxes, int[] jointIndexes, int? safetyModel, string baseFrameMovedBy) { throw new NotImplementedException(); }
        public void SetMechUnitMechanism(Mechanism mechanism) { throw new NotImplementedException(); }
        public ConveyorConnection GetConveyorConnection() { throw new NotImplementedException(); }
        public Task SetBaseFrameAsync(Matrix4 baseFrame, bool restart) { throw new NotImplementedException(); }
    }

    public class RsMechanicalUnitCollection : IEnumerable<RsMechanicalUnit>
    {
        public RsMechanicalUnit this[string name] { get { throw new NotImplementedException(); } }
        public IEnumerator<RsMechanicalUnit> GetEnumerator() { throw new NotImplementedException(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class RsTask : ProjectObject
    {
        public string Name { get; set; }
        public Matrix4 Frame { get; set; }
        public void SetTaskFrame(Matrix4 frame) { throw new NotImplementedException(); }
        public Mechanism GetMechanismMovingTaskFrame() { throw new NotImplementedException(); }
        public void SetMechanismMovingTaskFrame(Mechanism mechanism) { throw new NotImplementedException(); }
        public IEnumerable<RsDataDeclaration> FindDataDeclarationsByType(Type type) { throw new NotImplementedException(); }
        public IEnumerable<RsDataDeclaration> DataDeclarations { get; set; }
    }

    public class RsToolData : RsDataDeclaration
    {

    }

    public class RsWorkObject : RsDataDeclaration
    {

    }

    public enum SimulationActorState
    {
        Stopped,
        Running
    }

    public class SimulationConfiguration : ProjectObject
    {
        public ControllerSimulationConfigurationCollection ControllerConfigurations { get; set; }
        public VirtualTimeMode VirtualTimeMode { get; set; }
        public ICollection<ProjectObject> SimulatedObjects { get; set; }
    }

    public class SimulationDataRecorder
    {
        public DataRecorderSourceCollection Sources { get; set; }
    }

    public static class Simulator
    {
        public static SimulationDataRecorder DataRecorder { get; set; }
        public static SimulationConfiguration ActiveConfiguration { get; set; }
        public static double Resolution { get; set; }
        public static bool FullSpeed { get; set; }
        public static double SimulationSpeed { get; set; }
    }

    public class Station : Project
    {
        public static Station ActiveStation { get; set; }
        public IEnumerable<RsIrc5Controller> Irc5Controllers { get; set; }
        public IEnumerable<SimulationConfiguration> SimulationConfigurations { get; set; }
        public IEnumerable GraphicComponents { get; set; }
        public BuiltInDataRecorderSignals BuiltInDataRecorderSignals { get; set; }
        public void ResetDirtyFlag() { throw new NotImplementedException(); }
    }

    public enum SystemState
    {
        Starting,
        AfterStarting,
        Up,
        Activated,
        Online,
        Restarting,
        ShuttingDown,
        UnexpectedShutdown,
        Error
    }

    public class TaskSimulationConfiguration
    {
        public bool Active { get; set; }
        public string EntryPoint { get; set; }
    }

    public class TaskSimulationConfigurationCollection
    {
        public TaskSimulationConfiguration this[RsTask task] { get { throw new NotImplementedException(); } }
    }

    public class Transform
    {
        public Matrix4 Matrix { get; set; }
        public Matrix4 GlobalMatrix { get; set; }
    }

    public enum VirtualTimeMode
    {
        FreeRun
    }
}
