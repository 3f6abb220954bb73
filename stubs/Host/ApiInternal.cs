// Stand-in for the host program's internal API (RobotStudio.API.Internal): the service registry,
// controller helpers that change station objects and raise their events, options, locks, usage
// log and task helpers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RobApi;

namespace RobotStudio.API.Internal
{
    public enum ApiControllerConnectionState
    {
        Disconnected,
        Connected,
        Supervised
    }

    public enum ApiMastershipResource
    {
        Configuration,
        Motion,
        Rapid
    }

    /// <summary>
    /// Restart modes; the numbers are those of the controller's RobRestartMode.
    /// </summary>
    public enum VirtualControllerRestartMode
    {
        Restart,
        ColdStart
    }

    public enum MappingFailureReason
    {
        None,
        MechanicalUnitNotFound
    }

    /// <summary>
    /// The services the host program offers; the host part registers the controller service.
    /// </summary>
    public static class ApiServices
    {
        public static IApiSimulatorService Simulator { get; } = new SimulatorService();
        public static IApiControllerService Controller { get; set; }

        private class SimulatorService : IApiSimulatorService
        {
            public void RegisterSimActorType(Type simulatedObjectType, Type simActorType)
            {
                DRAVEVIO.Robotics.RobotStudio.Stations.Simulator.RegisterActorType(simulatedObjectType, simActorType);
            }
        }
    }

    /// <summary>
    /// Changes station controllers' state and raises their events.
    /// </summary>
    public static class ControllerHelper
    {
        private static readonly Dictionary<string, string[]> _builtInData = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "num", new[] { "reg1", "reg2", "reg3", "reg4", "reg5" } },
            { "tooldata", new[] { "tool0" } },
            { "wobjdata", new[] { "wobj0" } },
            { "loaddata", new[] { "load0" } }
        };

        public static void SetMappingState(RsIrc5Controller ctrl, ControllerMappingState state)
        {
            ctrl.MappingState = state;
        }

        public static void SetSystemState(this RsIrc5Controller ctrl, SystemState state)
        {
            ctrl.SetSystemState(state);
        }

        public static void SetSystemId(RsIrc5Controller ctrl, string systemId)
        {
            ctrl.SystemId = systemId;
        }

        /// <summary>
        /// Removes the controller and its objects from the station.
        /// </summary>
        public static void RemoveIrc5ControllerFromStation(RsIrc5Controller ctrl)
        {
            (ctrl.Parent as Station)?.RemoveController(ctrl);
            foreach (RsMechanicalUnit unit in ctrl.MechanicalUnits.ToArray())
            {
                ctrl.RemoveMechanicalUnit(unit);
            }
        }

        public static void RemoveTaskFromController(RsTask task)
        {
            (task.Parent as RsIrc5Controller)?.RemoveTask(task);
        }

        /// <summary>
        /// The names of the built-in data of a type, for when no controller can answer.
        /// </summary>
        public static string[] GetBuiltInDataNamesByDataType(string dataType)
        {
            string[] names;
            return _builtInData.TryGetValue(dataType ?? "", out names) ? (string[])names.Clone() : new string[0];
        }

        public static int GetNumMechUnitJoints(RsMechanicalUnit mechUnit)
        {
            return mechUnit.NumberOfJoints;
        }

        public static void RaiseMotionEvent(RsIrc5Controller ctrl, string mechUnitName, int signalType, string value, double time)
        {
            ctrl.RaiseMotionEvent(mechUnitName, signalType, value, time);
        }

        public static void RaiseIOSignalEvent(RsIrc5Controller ctrl, string signalName, object value, double time)
        {
            ctrl.RaiseIOSignalEvent(signalName, value, time);
        }
    }

    /// <summary>
    /// Keeps the controller references of the controller manager.
    /// </summary>
    public static class ControllerManagerInternal
    {
        public static void AddVirtualController(RobControllerConnection connection, bool flag, bool remoteController)
        {
            ControllerManager.ControllerReferences.Add(new ControllerObjectReference(connection.ControllerInfo.SystemId));
        }

        public static Task RemoveStationController(ControllerObjectReference controllerReference)
        {
            ControllerManager.ControllerReferences.Remove(controllerReference);
            return Task.CompletedTask;
        }
    }

    public interface IApiControllerConnection
    {
        Task RequestMastership(ApiMastershipResource resource);
        Task TryReleaseMastership(ApiMastershipResource resource);
        Task ExecuteWithMastershipResource(ApiMastershipResource resource, Func<Task> action);
        string SystemId { get; }
        object RobConnection { get; }
        ApiControllerConnectionState State { get; }
        Version RobotWareVersion { get; }
    }

    public interface IApiControllerService
    {
        void AfterLoad(Station stn);
        void BeforeClose(Station stn);
        Task SetBaseFrame(RsMechanicalUnit mechUnit, Matrix4 baseFrame, bool restart);
        string GetRobotSingleName(RsMechanicalUnit mechUnit);
        Task SetBaseFrameMovedByAsync(RsMechanicalUnit mechUnit, string robotSingleName);
        double GetProcessTime(RsIrc5Controller ctrl);
        Task<bool> SetIOValue(RsIrc5Controller ctrl, string signal, object varValue, bool inputAsPhysical = true, bool throwOnFail = false);
        void GetIOGroup(RsIrc5Controller ctrl, string name, out string type, out string unit, out int[] group);
        Task<Tuple<string, int>[]> SubscribeIOSignals(RsIrc5Controller ctrl, string subscriptionId, string[] signalNames);
        bool GetCurrentMechUnitCalibPosition(RsMechanicalUnit mechUnit, out Matrix4 calibPos);
        string[] GetDataNamesByDataType(RsIrc5Controller ctrl, RsTask task, string moduleName, string procedureName, string dataType, bool bUseBuiltInDataTypes);
        Task<string> GetDataDeclarationByScope(RsIrc5Controller ctrl, string scope, string name);
        Task<double[]> GetInverseKinematics(RsMechanicalUnit mechUnit, Matrix4 pose, int nJoints, double[] refValues, Matrix4 toolMat, bool bFixedObject, int[] pCfg, bool bSilentLog, int nNoOfIntegratedUnits, double[] integratedJointValues);
        Flange? GetFirstFlangeForMechUnit(RsMechanicalUnit mechUnit);
        void GetRobotWareVersion(RsIrc5Controller ctrl, out uint major, out uint minor);
        bool IsValidRobotWareVersion(RsIrc5Controller ctrl, uint major, uint minor);
        double[] GetMultiAxisRobotJointValues(Mechanism mechanism, bool convertFromSIToRapidData);
        bool IsMultiAxisRobot(RsMechanicalUnit mechUnit);
        bool IsMultiAxisRobot(RobControllerConnection conn);
        Task SetJointValues(RsMechanicalUnit mechUnit, double[] jointValues);
        Task SetMultiAxisRobotJointValues(RsMechanicalUnit mechUnit1, double[] jointValues1, RsMechanicalUnit mechUnit2, double[] jointValues2);
        Task AcknowledgeErrors(RsIrc5Controller ctrl);
        void GetRobotGravity(RsMechanicalUnit mechUnit, out double gravityAlpha, out double gravityBeta, out double gammaRotation);
        double[] GetRobotKinVecs(RsMechanicalUnit mechUnit);
        string GetKinematicsType(RsMechanicalUnit mechUnit);
        Task<JointSolution[]> GetAllJointSolutions(RsMechanicalUnit mechUnit, Matrix4 pose, Matrix4 toolMat, int noOfIntegratedUnits, double[] integratedJointValues);
        Task Start(RsIrc5Controller ctrl, VirtualControllerRestartMode restartMode, IEnumerable<Mechanism> mechanisms, bool checkBaseFrame);
        void OnAddController(RsIrc5Controller ctrl);
        Task OnRemoveController(RsIrc5Controller ctrl);
        bool IsValidRapidName(string name);
        bool IsValidRapidCharacter(char character);
        void DeleteModule(RsIrc5Controller ctrl, string taskName, string moduleName);
        bool EnsureTemporaryProcedure(RsTask task, ref string moduleBaseName, ref string procedureBaseName);
        string CreateUniqueNameInTask(RsTask task, string declarationBaseName);
        bool IsActivationAllowed(RsMechanicalUnit mechUnit);
        Task SetMechUnitActivationModeAsync(RsMechanicalUnit mechUnit, MechanicalUnitActivationMode mode);
        MappingResult AssociateMechanismWithMechanicalUnits(RsIrc5Controller ctrl, Mechanism mechanism, string[] mechUnitNames, bool updateTransform);
        MappingResult ChangeMechanismInMechanicalUnits(RsIrc5Controller ctrl, Mechanism mechanism, string[] mechUnitNames);
        Task<FwdSolution> GetCalculatedPositionFromJoints(RsMechanicalUnit mechUnit, double[] jointValues, Matrix4 toolMat, bool bFixedObject, bool bSilentLog);
        string GetRobotType(RsMechanicalUnit mechUnit);
        Task<double[]> GetInverseKinematics(RsMechanicalUnit mechUnit, Matrix4 pose, int nJoints, double[] refValues, Matrix4 toolMat, bool bFixedObject, bool bSilentLog);
        int GetArmAngleReferenceDirection(RsMechanicalUnit mechUnit);
        bool GetUseOldArmAngleDefinition(RsMechanicalUnit mechUnit);
        bool IsConveyorMechUnit(RsMechanicalUnit mechUnit);
    }

    public interface IApiConveyorService
    {
        ConveyorConnection GetConnection(RsIrc5Controller ctrl, string mechanicalUnitName);
        IEnumerable<ConveyorConnection> GetConnections(RsIrc5Controller ctrl);
        bool IsBaseFrameUpdated(ConveyorConnection cnvConnection);
        bool IsSetupUpdated(ConveyorConnection cnvConnection);
        bool IsTaskFrameAlignedConnection(ConveyorConnection cnvConnection);
        void SetVelocity(Conveyor conveyor, double velocity, double changeTime);
        bool TryUpdateBaseFrameFromController(ConveyorConnection cnvConnection);
        Task UpdateBaseFrameFromConnection(ConveyorConnection cnvConnection);
        Task<bool> UpdateControllerFromConnection(ConveyorConnection cnvConnection);
        void UpdateConnectionSignals(ConveyorConnection cnvConnection);
        void UpdateConnectionFromController(ConveyorConnection cnvConnection);
    }

    public interface IApiSimulatorService
    {
        void RegisterSimActorType(Type simulatedObjectType, Type simActorType);
    }

    /// <summary>
    /// The arguments of the MapController event; the handler may ask for a restart.
    /// </summary>
    public class MapControllerArgs
    {
        public RsIrc5Controller Ctrl { get; set; }
        public IEnumerable<Mechanism> Mechs { get; set; }
        public bool CheckBaseFrame { get; set; }
        public bool RestartNeeded { get; set; }
        public bool IgnoreLibraryCheck { get; set; }
    }

    public class MappingResult
    {
        public MappingFailureReason Reason { get; set; }
    }

    public static class MechanismHelper
    {
        /// <summary>
        /// The robot unit mapped to a mechanism in the active station, else any unit mapped to it.
        /// </summary>
        public static RsMechanicalUnit GetMechanicalUnitForRobot(Mechanism mechanism)
        {
            RsMechanicalUnit[] units = (Station.ActiveStation?.Irc5Controllers ?? Enumerable.Empty<RsIrc5Controller>())
                .SelectMany(c => c.MechanicalUnits).Where(u => u.Mechanism == mechanism).ToArray();
            return units.FirstOrDefault(u => u.MechanicalUnitType == MechanicalUnitType.Robot) ?? units.FirstOrDefault();
        }
    }

    /// <summary>
    /// Application options; every option is false unless the host part sets it.
    /// </summary>
    public static class Options
    {
        private static readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static object GetValue(string category, string name)
        {
            lock (_values)
            {
                object value;
                return _values.TryGetValue(category + "." + name, out value) ? value : false;
            }
        }

        public static void SetValue(string category, string name, object value)
        {
            lock (_values) { _values[category + "." + name] = value; }
        }
    }

    public static class RobotStudioAPI
    {
        /// <summary>
        /// No user interface thread here: timers run on the thread pool.
        /// </summary>
        public static ISynchronizeInvoke SynchronizeInvoke
        {
            get { return null; }
        }
    }

    /// <summary>
    /// The station operation lock; one client at a time here, so it only counts holders.
    /// </summary>
    public static class StationOperation
    {
        internal static int Holders;

        public static IDisposable Lock(bool block)
        {
            System.Threading.Interlocked.Increment(ref Holders);
            return new Releaser();
        }

        private sealed class Releaser : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                if (System.Threading.Interlocked.Exchange(ref _disposed, 1) == 0)
                    System.Threading.Interlocked.Decrement(ref Holders);
            }
        }
    }

    public static class TaskAndExceptionExtensions
    {
        /// <summary>
        /// Waits for the task; no message pump here.
        /// </summary>
        public static void PumpingWait(this Task task)
        {
            task.GetAwaiter().GetResult();
        }

        public static T PumpingResult<T>(this Task<T> task)
        {
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// True when the task completes within the timeout.
        /// </summary>
        public static async Task<bool> WaitAsync(this Task task, int millisecondsTimeout)
        {
            return await Task.WhenAny(task, Task.Delay(millisecondsTimeout)) == task;
        }

        /// <summary>
        /// The innermost exception of aggregate exceptions.
        /// </summary>
        public static Exception Unwrap(this Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }
    }

    /// <summary>
    /// The usage log, kept as a list of (event, data).
    /// </summary>
    public static class UsageLogger
    {
        internal static readonly List<Tuple<string, string>> Entries = new List<Tuple<string, string>>();

        public static void Log(string eventName, string data)
        {
            lock (Entries) { Entries.Add(Tuple.Create(eventName, data)); }
        }
    }
}
