// Stand-in for the host program's station model (DRAVEVIO.Robotics.RobotStudio.Stations): station, controllers, tasks, mechanical units and mechanisms.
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
    public enum ControllerMappingState
    {
        NotMapped,
        Mapped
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

    public class Transform
    {
        public Matrix4 Matrix { get; set; }
        public Matrix4 GlobalMatrix { get; set; }
    }
}
