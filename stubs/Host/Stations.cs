// Stand-in for the host program's station model (DRAVEVIO.Robotics.RobotStudio.Stations): station,
// controllers, tasks, mechanical units and mechanisms, kept in plain fields and collections. No
// renderer and no kinematic solver: a mechanism's global matrix is a stored matrix.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;

namespace DRAVEVIO.Robotics.RobotStudio.Stations
{
    public enum ControllerMappingState
    {
        NotMapped,
        Mapped
    }

    /// <summary>
    /// Controller states; Up, Activated and Online are one value: a started controller.
    /// </summary>
    public enum SystemState
    {
        Stopped,
        Starting,
        AfterStarting,
        Up,
        Activated = Up,
        Online = Up,
        Restarting,
        ShuttingDown,
        UnexpectedShutdown,
        Error
    }

    /// <summary>
    /// Joint types; Revolute and Rotational are the same value.
    /// </summary>
    public enum JointType
    {
        Revolute,
        Rotational = Revolute,
        Linear
    }

    /// <summary>
    /// Activation modes; On and Active are the same value.
    /// </summary>
    public enum MechanicalUnitActivationMode
    {
        Active,
        On = Active,
        StandBy,
        Simulated,
        Deactivated
    }

    /// <summary>
    /// Kinds of mechanical units: a TCP robot, a positioner (units of singles), a standard
    /// manipulator (a robot without a TCP), a MultiMove unit.
    /// </summary>
    public enum MechanicalUnitType
    {
        Robot,
        Positioner,
        StandardManipulator,
        MultiMove
    }

    public enum GfxChange
    {
        ChangeParameter
    }

    public interface IGfxObject
    {
    }

    /// <summary>
    /// Graphics notifications: no renderer here, so they only count.
    /// </summary>
    public static class GfxEvents
    {
        internal static int Notifications;

        public static void InvalidateAttachment(IGfxObject obj)
        {
            Notifications++;
        }

        public static void NotifyChange(object obj, GfxChange change, object args)
        {
            Notifications++;
        }
    }

    /// <summary>
    /// A local matrix and the global matrix of a graphic object.
    /// </summary>
    public class Transform
    {
        public Matrix4 Matrix { get; set; } = Matrix4.Identity;
        public Matrix4 GlobalMatrix { get; set; } = Matrix4.Identity;
    }

    public class Frame
    {
        public Matrix4 Matrix { get; set; } = Matrix4.Identity;
    }

    public struct Flange
    {
        public Flange(Link link, Matrix4 offset)
        {
            Link = link;
            Offset = offset;
        }

        public Link Link { get; private set; }
        public Matrix4 Offset { get; private set; }
    }

    /// <summary>
    /// A link of a mechanism, moved by its parent joint.
    /// </summary>
    public class Link : ProjectObject
    {
        public Link(string name, int parentJoint)
        {
            Name = name;
            ParentJoint = parentJoint;
        }

        public int ParentJoint { get; private set; }
        public Transform Transform { get; } = new Transform();
    }

    public class MechanismDef
    {
        public Flange[] Flanges { get; internal set; }
    }

    public class FwdSolution
    {
        public bool Valid { get; set; }
        public Matrix4 Pose { get; set; }
        public int[] Configuration { get; set; }
    }

    public class JointSolution
    {
        public double[] JointValues { get; set; }
    }

    /// <summary>
    /// A station's mechanism (robot, positioner, track): joints with types, limits, values and
    /// calibration positions, links, flanges and a stored global matrix.
    /// </summary>
    public class Mechanism : ProjectObject
    {
        private readonly JointType[] _types;
        private readonly double[] _min, _max;
        private double[] _values;
        private readonly Matrix4[] _calibration, _correctedCalibration;

        public Mechanism(string name, JointType[] jointTypes, double[] minLimits, double[] maxLimits)
        {
            Name = name;
            _types = jointTypes;
            _min = minLimits;
            _max = maxLimits;
            _values = new double[jointTypes.Length];
            HomePosition = new double[jointTypes.Length];
            _calibration = Enumerable.Repeat(Matrix4.Identity, jointTypes.Length).ToArray();
            _correctedCalibration = Enumerable.Repeat(Matrix4.Identity, jointTypes.Length).ToArray();
        }

        public bool MultiAxisRobot { get; set; }
        public Transform Transform { get; } = new Transform();
        public Matrix4 ModelBaseFrame { get; set; } = Matrix4.Identity;
        public double[] HomePosition { get; set; }
        public List<Link> ChildInstances { get; } = new List<Link>();
        public List<Flange> Flanges { get; } = new List<Flange>();

        /// <summary>
        /// The time of the last joint update from a simulation.
        /// </summary>
        public double LastUpdateTime { get; private set; }

        /// <summary>
        /// The task of a mechanical unit mapped to this mechanism, else its dummy task.
        /// </summary>
        public RsTask Task
        {
            get
            {
                foreach (RsIrc5Controller ctrl in Station.ActiveStation?.Irc5Controllers ?? Enumerable.Empty<RsIrc5Controller>())
                {
                    IRC5ControllerRoot root = ctrl.Root;
                    RsTask task = root.MechUnitToTask.Where(kv => kv.Key.Mechanism == this).Select(kv => kv.Value).FirstOrDefault() ?? root.GetDummyTaskFromMechanism(this);
                    if (task != null)
                        return task;
                }
                return null;
            }
        }

        public double[] GetJointValues()
        {
            return (double[])_values.Clone();
        }

        public JointType[] GetJointTypes()
        {
            return (JointType[])_types.Clone();
        }

        public double[] GetHomePosition()
        {
            return (double[])HomePosition.Clone();
        }

        /// <summary>
        /// Sets the joint values; the station then has unsaved changes.
        /// </summary>
        public void SetJointValues(double[] values, bool notify)
        {
            _values = (double[])values.Clone();
            if (Project.ActiveProject != null)
                Project.ActiveProject.IsDirty = true;
        }

        public void SetJointValuesInternal(double[] values, double time, bool notify)
        {
            SetJointValues(values, notify);
            LastUpdateTime = time;
        }

        public void SetCalibrationPosition(int jointIndex, Matrix4 calibration, Matrix4 corrected)
        {
            _calibration[jointIndex] = calibration;
            _correctedCalibration[jointIndex] = corrected;
        }

        public Matrix4 GetCorrectedCalibrationPosition(int jointIndex)
        {
            return _correctedCalibration[jointIndex];
        }

        public Matrix4 GetCalibrationPosition(int jointIndex)
        {
            return _calibration[jointIndex];
        }

        public int[] GetActiveJoints()
        {
            return Enumerable.Range(0, _types.Length).ToArray();
        }

        public bool GetParentJoint(Link link, out int jointIndex)
        {
            jointIndex = link != null && ChildInstances.Contains(link) ? link.ParentJoint : -1;
            return jointIndex >= 0;
        }

        public MechanismDef GetDefinition()
        {
            return new MechanismDef { Flanges = Flanges.ToArray() };
        }

        public void GetJointLimits(out double[] minLimits, out double[] maxLimits)
        {
            minLimits = (double[])_min.Clone();
            maxLimits = (double[])_max.Clone();
        }
    }

    public class Project : ProjectObject
    {
        public static Project ActiveProject { get; set; }
        public bool IsDirty { get; set; }
    }

    /// <summary>
    /// A station: controllers, graphic components, simulation configurations.
    /// </summary>
    public class Station : Project
    {
        private readonly List<RsIrc5Controller> _controllers = new List<RsIrc5Controller>();

        public Station()
        {
            SimulationConfigurations.Add(new SimulationConfiguration { Parent = this });
        }

        public static Station ActiveStation
        {
            get { return ActiveProject as Station; }
        }

        public IEnumerable<RsIrc5Controller> Irc5Controllers
        {
            get { lock (_controllers) { return _controllers.ToArray(); } }
        }

        public List<SimulationConfiguration> SimulationConfigurations { get; } = new List<SimulationConfiguration>();

        /// <summary>
        /// Graphic components, among them conveyors.
        /// </summary>
        public List<ProjectObject> GraphicComponents { get; } = new List<ProjectObject>();

        public BuiltInDataRecorderSignals BuiltInDataRecorderSignals { get; } = new BuiltInDataRecorderSignals();

        public void AddController(RsIrc5Controller ctrl)
        {
            ctrl.Parent = this;
            lock (_controllers) { _controllers.Add(ctrl); }
        }

        internal void RemoveController(RsIrc5Controller ctrl)
        {
            lock (_controllers) { _controllers.Remove(ctrl); }
            SimulationConfigurations.ForEach(c => c.SimulatedObjects.Remove(ctrl));
        }

        public void ResetDirtyFlag()
        {
            IsDirty = false;
        }
    }

    public class RsDataDeclaration : ProjectObject, IGfxObject
    {
    }

    public class RsToolData : RsDataDeclaration
    {
    }

    public class RsWorkObject : RsDataDeclaration
    {
    }

    /// <summary>
    /// A RAPID task of a station controller, with its task frame.
    /// </summary>
    public class RsTask : ProjectObject
    {
        private Mechanism _movingTaskFrame;

        public RsTask(string name, bool motionTask)
        {
            Name = name;
            IsMotionTask = motionTask;
        }

        public bool IsMotionTask { get; private set; }
        public Matrix4 Frame { get; private set; } = Matrix4.Identity;
        public List<RsDataDeclaration> DataDeclarations { get; } = new List<RsDataDeclaration>();

        public void SetTaskFrame(Matrix4 frame)
        {
            Frame = frame;
        }

        public Mechanism GetMechanismMovingTaskFrame()
        {
            return _movingTaskFrame;
        }

        public void SetMechanismMovingTaskFrame(Mechanism mechanism)
        {
            _movingTaskFrame = mechanism;
        }

        public IEnumerable<RsDataDeclaration> FindDataDeclarationsByType(Type type)
        {
            return DataDeclarations.Where(d => type.IsInstanceOfType(d)).ToArray();
        }
    }

    /// <summary>
    /// The controller's internal root: unit-to-task map, dummy tasks of unmapped mechanisms,
    /// active and default task.
    /// </summary>
    public class IRC5ControllerRoot
    {
        private readonly RsIrc5Controller _ctrl;
        private readonly Dictionary<Mechanism, RsTask> _dummyTasks = new Dictionary<Mechanism, RsTask>();
        private RsTask _activeTask;

        internal IRC5ControllerRoot(RsIrc5Controller ctrl)
        {
            _ctrl = ctrl;
        }

        public RsTask ActiveTask
        {
            get { return _activeTask ?? DefaultTask; }
            set { _activeTask = value; }
        }

        /// <summary>
        /// The first motion task.
        /// </summary>
        public RsTask DefaultTask
        {
            get { return _ctrl.Tasks.FirstOrDefault(t => !_dummyTasks.ContainsValue(t)); }
        }

        public Dictionary<RsMechanicalUnit, RsTask> MechUnitToTask { get; } = new Dictionary<RsMechanicalUnit, RsTask>();

        /// <summary>
        /// Puts a mechanism that is not mapped yet in a dummy task of the controller.
        /// </summary>
        public RsTask AddDummyTask(Mechanism mechanism)
        {
            RsTask task = _ctrl.AddTask("Dummy_" + mechanism.Name, true);
            _dummyTasks[mechanism] = task;
            return task;
        }

        public RsTask GetDummyTaskFromMechanism(Mechanism mechanism)
        {
            RsTask task;
            return _dummyTasks.TryGetValue(mechanism, out task) ? task : null;
        }

        public void RemoveMechanismFromDummyTaskMap(Mechanism mechanism)
        {
            _dummyTasks.Remove(mechanism);
        }

        public void RemoveMechUnitTaskMapping(RsMechanicalUnit mechUnit)
        {
            MechUnitToTask.Remove(mechUnit);
        }
    }

    /// <summary>
    /// A station's controller: its tasks, mechanical units, mapping and system state.
    /// </summary>
    public class RsIrc5Controller : ProjectObject
    {
        private readonly List<RsTask> _tasks = new List<RsTask>();
        private SystemState _systemState = SystemState.Stopped;

        public RsIrc5Controller(string name, string systemPath)
        {
            Name = name;
            SystemPath = systemPath;
            UniqueId = Guid.NewGuid().ToString("N");
            Root = new IRC5ControllerRoot(this);
        }

        internal IRC5ControllerRoot Root { get; private set; }

        public IApiControllerConnection ControllerConnection { get; set; }
        public string SystemId { get; internal set; }
        public string SystemPath { get; private set; }
        public string UniqueId { get; private set; }

        public string DisplayName
        {
            get { return Name; }
        }

        public Project ContainingProject
        {
            get { return Parent as Project; }
        }

        public RsMechanicalUnitCollection MechanicalUnits { get; } = new RsMechanicalUnitCollection();

        /// <summary>
        /// The motion tasks.
        /// </summary>
        public IEnumerable<RsTask> Tasks
        {
            get { lock (_tasks) { return _tasks.Where(t => t.IsMotionTask).ToArray(); } }
        }

        public IEnumerable<RsTask> NonMotionTasks
        {
            get { lock (_tasks) { return _tasks.Where(t => !t.IsMotionTask).ToArray(); } }
        }

        public ControllerMappingState MappingState { get; internal set; }

        public SystemState SystemState
        {
            get { return _systemState; }
        }

        public bool StopAtBreakpoints { get; set; }

        /// <summary>
        /// The controller's world frame in the station.
        /// </summary>
        public Matrix4 ControllerWorld { get; set; } = Matrix4.Identity;

        /// <summary>
        /// A mechanism that moves the controller's world, or null.
        /// </summary>
        public Mechanism MechanismMovingControllerWorld { get; set; }

        public event EventHandler SystemStateChanged;

        /// <summary>
        /// Raised by the controller services for a motion event: unit, signal type, value, time.
        /// </summary>
        public event Action<string, int, string, double> MotionEvent;

        /// <summary>
        /// Raised by the controller services for an I/O event: signal, value, time.
        /// </summary>
        public event Action<string, object, double> IOSignalEvent;

        internal void SetSystemState(SystemState state)
        {
            _systemState = state;
            SystemStateChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseMotionEvent(string mechUnitName, int signalType, string value, double time)
        {
            MotionEvent?.Invoke(mechUnitName, signalType, value, time);
        }

        internal void RaiseIOSignalEvent(string signalName, object value, double time)
        {
            IOSignalEvent?.Invoke(signalName, value, time);
        }

        public RsTask AddTask(string name, bool motionTask)
        {
            RsTask task = new RsTask(name, motionTask) { Parent = this };
            lock (_tasks) { _tasks.Add(task); }
            return task;
        }

        internal void RemoveTask(RsTask task)
        {
            lock (_tasks) { _tasks.Remove(task); }
        }

        public Matrix4 GetControllerWorld()
        {
            return ControllerWorld;
        }

        public Mechanism GetMechMovingControllerWorld()
        {
            return MechanismMovingControllerWorld;
        }

        /// <summary>
        /// The controller root, or the nearest parent of the type.
        /// </summary>
        public T GetInternalParentOfType<T>() where T : class
        {
            if (Root is T)
                return Root as T;
            for (ProjectObject p = Parent; p != null; p = p.Parent)
            {
                if (p is T)
                    return p as T;
            }
            return null;
        }

        public RsMechanicalUnit CreateMechUnit(string name)
        {
            RsMechanicalUnit unit = new RsMechanicalUnit(name) { Parent = this };
            MechanicalUnits.Add(unit);
            return unit;
        }

        public void RemoveMechanicalUnit(RsMechanicalUnit mechUnit)
        {
            MechanicalUnits.Remove(mechUnit);
        }
    }

    public class RsMechanicalUnitCollection : IEnumerable<RsMechanicalUnit>
    {
        private readonly List<RsMechanicalUnit> _units = new List<RsMechanicalUnit>();

        /// <summary>
        /// A unit by name (case-insensitive), or null.
        /// </summary>
        public RsMechanicalUnit this[string name]
        {
            get { lock (_units) { return _units.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        }

        internal void Add(RsMechanicalUnit unit)
        {
            lock (_units) { _units.Add(unit); }
        }

        internal void Remove(RsMechanicalUnit unit)
        {
            lock (_units) { _units.Remove(unit); }
        }

        public IEnumerator<RsMechanicalUnit> GetEnumerator()
        {
            lock (_units) { return _units.ToList().GetEnumerator(); }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A station controller's mechanical unit, with the properties the controller services set.
    /// </summary>
    public class RsMechanicalUnit : ProjectObject
    {
        private int[] _logicalAxes = new int[0];
        private int[] _jointIndexes = new int[0];
        private string _baseFrameMovedBy;

        internal RsMechanicalUnit(string name)
        {
            Name = name;
        }

        public Mechanism Mechanism { get; private set; }
        public MechanicalUnitType MechanicalUnitType { get; private set; }
        public MechanicalUnitActivationMode ActivationMode { get; set; }
        public Frame BaseFrame { get; } = new Frame();
        public int NumberOfJoints { get; private set; }
        public bool DeactivationAllowed { get; private set; }
        public int[] LockedAxes { get; private set; }
        public int? SafetyModel { get; private set; }

        /// <summary>
        /// Whether the controller services allow activating the unit.
        /// </summary>
        public bool ActivationAllowed
        {
            get { return ApiServices.Controller.IsActivationAllowed(this); }
        }

        /// <summary>
        /// The mechanism's first flange, or null.
        /// </summary>
        public Flange? GetDefaultFlange()
        {
            if (Mechanism == null || Mechanism.Flanges.Count == 0)
                return null;
            return Mechanism.Flanges[0];
        }

        public string GetRobotSingleName()
        {
            return ApiServices.Controller.GetRobotSingleName(this);
        }

        public int[] GetLogicalAxis()
        {
            return (int[])_logicalAxes.Clone();
        }

        public int[] GetMechanismJointIndex()
        {
            return (int[])_jointIndexes.Clone();
        }

        public void SetMechanismJointIndex(int[] jointIndex)
        {
            _jointIndexes = (int[])jointIndex.Clone();
        }

        /// <summary>
        /// The controller's unit that moves this unit's base frame, or null.
        /// </summary>
        public RsMechanicalUnit GetBaseFrameMovedBy()
        {
            return string.IsNullOrEmpty(_baseFrameMovedBy) ? null : (Parent as RsIrc5Controller)?.MechanicalUnits[_baseFrameMovedBy];
        }

        /// <summary>
        /// Sets what the controller configuration says of the unit. The unit type follows the
        /// controller's: a TCP robot is a robot, a robot without a TCP a standard manipulator, a
        /// unit of singles a positioner. Null joint indexes keep the current ones.
        /// </summary>
        public void SetMechUnitProperties(Mechanism mechanism, Matrix4 baseFrame, RobMechUnitType type, int numJoints, int[] logicalAxes, bool deactivationAllowed, MechanicalUnitActivationMode activationMode, int[] lockedAxes, int[] jointIndexes, int? safetyModel, string baseFrameMovedBy)
        {
            Mechanism = mechanism;
            BaseFrame.Matrix = baseFrame;
            MechanicalUnitType = type == RobMechUnitType.Tcp ? MechanicalUnitType.Robot
                : type == RobMechUnitType.Robot || type == RobMechUnitType.StandardManipulator ? MechanicalUnitType.StandardManipulator
                : MechanicalUnitType.Positioner;
            NumberOfJoints = numJoints;
            _logicalAxes = (int[])logicalAxes.Clone();
            DeactivationAllowed = deactivationAllowed;
            ActivationMode = activationMode;
            LockedAxes = lockedAxes;
            if (jointIndexes != null)
                _jointIndexes = (int[])jointIndexes.Clone();
            SafetyModel = safetyModel;
            _baseFrameMovedBy = baseFrameMovedBy;
        }

        public void SetMechUnitMechanism(Mechanism mechanism)
        {
            Mechanism = mechanism;
        }

        /// <summary>
        /// The station conveyor connection to this unit, or null.
        /// </summary>
        public ConveyorConnection GetConveyorConnection()
        {
            RsIrc5Controller ctrl = Parent as RsIrc5Controller;
            Station station = ctrl?.ContainingProject as Station;
            return station?.GraphicComponents.OfType<Conveyor>().SelectMany(c => c.Layout.ConveyorConnections)
                .FirstOrDefault(c => c.Irc5Controller == ctrl && string.Equals(c.MechanicalUnitName, Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sets the base frame in the station and on the controller.
        /// </summary>
        public Task SetBaseFrameAsync(Matrix4 baseFrame, bool restart)
        {
            BaseFrame.Matrix = baseFrame;
            return ApiServices.Controller.SetBaseFrame(this, baseFrame, restart);
        }
    }
}
