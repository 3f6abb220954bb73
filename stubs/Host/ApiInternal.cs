// Stand-in for the host program's internal API (RobotStudio.API.Internal): service registry, controller helpers, options, locks.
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

    }

    public static class ApiServices
    {
        public static IApiSimulatorService Simulator { get; set; }
        public static IApiControllerService Controller { get; set; }
    }

    public static class ControllerHelper
    {
        public static void SetMappingState(RsIrc5Controller ctrl, ControllerMappingState state) { throw new NotImplementedException(); }
        public static void SetSystemState(this RsIrc5Controller ctrl, SystemState state) { throw new NotImplementedException(); }
        public static void SetSystemId(RsIrc5Controller ctrl, string systemId) { throw new NotImplementedException(); }
        public static void RemoveIrc5ControllerFromStation(RsIrc5Controller ctrl) { throw new NotImplementedException(); }
        public static void RemoveTaskFromController(RsTask task) { throw new NotImplementedException(); }
        public static string[] GetBuiltInDataNamesByDataType(string dataType) { throw new NotImplementedException(); }
        public static int GetNumMechUnitJoints(RsMechanicalUnit mechUnit) { throw new NotImplementedException(); }
        public static void RaiseMotionEvent(RsIrc5Controller ctrl, string mechUnitName, int signalType, string value, double time) { throw new NotImplementedException(); }
        public static void RaiseIOSignalEvent(RsIrc5Controller ctrl, string signalName, object value, double time) { throw new NotImplementedException(); }
    }

    public static class ControllerManagerInternal
    {
        public static void AddVirtualController(RobControllerConnection connection, bool flag, bool remoteController) { throw new NotImplementedException(); }
        public static Task RemoveStationController(ControllerObjectReference controllerReference) { throw new NotImplementedException(); }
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

    public class MapControllerArgs
    {
        public RsIrc5Controller Ctrl { get; set; }
        public IEnumerable<Mechanism> Mechs { get; set; }
        public bool CheckBaseFrame { get; set; }
        public bool RestartNeeded { get; set; }
        public bool IgnoreLibraryCheck { get; set; }
    }

    public enum MappingFailureReason
    {
        MechanicalUnitNotFound
    }

    public class MappingResult
    {
        public MappingFailureReason Reason { get; set; }
    }

    public static class MechanismHelper
    {
        public static RsMechanicalUnit GetMechanicalUnitForRobot(Mechanism mechanism) { throw new NotImplementedException(); }
    }

    public static class Options
    {
        public static object GetValue(string category, string name) { throw new NotImplementedException(); }
    }

    public static class RobotStudioAPI
    {
        public static ISynchronizeInvoke SynchronizeInvoke { get; set; }
    }

    public static class StationOperation
    {
        public static IDisposable Lock(bool block) { throw new NotImplementedException(); }
    }

    public static class TaskAndExceptionExtensions
    {
        public static void PumpingWait(this Task task) { throw new NotImplementedException(); }
        public static T PumpingResult<T>(this Task<T> task) { throw new NotImplementedException(); }
        public static Task<bool> WaitAsync(this Task task, int millisecondsTimeout) { throw new NotImplementedException(); }
        public static Exception Unwrap(this Exception ex) { throw new NotImplementedException(); }
    }

    public static class UsageLogger
    {
        public static void Log(string eventName, string data) { throw new NotImplementedException(); }
    }

    public enum VirtualControllerRestartMode
    {

    }
}
