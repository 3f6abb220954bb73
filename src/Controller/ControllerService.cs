using DRAVEVIO.Robotics;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using DRAVEVIO.Robotics.Math;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RobApi = RobotStudio.Services.RobApi;
using RobotStudio.API;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.Systems;
using RobApiV0 = RobotStudio.Services.RobApi;
using VcV0 = RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Controller
{
    /// <summary>
    /// One instance owns one semaphore, while the counter and the Irc5ControllerAdded,
    /// Irc5ControllerRemoved and MapController events are static, so handlers attached through any
    /// instance see every controller.
    /// </summary>
    public class ControllerService : IApiControllerService, IDisposable
    {
        /// <summary>
        /// Incremented on each Start call and written to the usage log both before and after the
        /// start; since the second log reads the field again after awaits, another Start in between
        /// would make the two entries show different numbers.
        /// </summary>
        public static int _startCounter = 0;
        /// <summary>
        /// Initial count of one, so only one SetJointValuesInternal or
        /// SetMultiAxisRobotJointValuesInternal body runs at a time and later callers wait
        /// asynchronously in turn; once Dispose has run, further waits on it throw
        /// ObjectDisposedException.
        /// </summary>
        readonly SemaphoreSlim _reEntrancyLock = new SemaphoreSlim(1);

        /// <summary>
        /// Constructor
        /// </summary>
        public ControllerService()
        {
            // Register Sim Actor
            ApiServices.Simulator.RegisterSimActorType(typeof(RsIrc5Controller), typeof(VcSimActor));
        }

        /// <summary>
        /// Dispose operation
        /// </summary>
        public void Dispose()
        {
            // Only the semaphore is released here; handlers attached to connection
            // ConnectionStateChanged events stay attached until StartAsync or OnRemoveController
            // detaches them.
            _reEntrancyLock.Dispose();
        }

        /// <summary>
        /// Called after the Station is loaded
        /// </summary>
        public void AfterLoad(Station stn)
        {
            // Forwards the loaded station to VcManager, which keeps the per-controller state this
            // class reads later.
            VcManager.AfterLoad(stn);
        }

        /// <summary>
        /// Called before the Station is closed
        /// </summary>
        /// <param name="stn">The active station</param>
        public void BeforeClose(Station stn)
        {
            // Forwards the station to VcManager before it closes; nothing in this class is reset.
            VcManager.BeforeClose(stn);
        }

        /// <summary>
        /// Sets the base frame of a Mechanical Unit
        /// </summary>
        public Task SetBaseFrame(RsMechanicalUnit mechUnit, Matrix4 baseFrame, bool restart)
        {
            // The unit's parent must be an RsIrc5Controller with a connection; otherwise c or conn
            // is null and the following calls throw.
            var c = mechUnit.Parent as RsIrc5Controller;
            var conn = c.GetControllerConnection();

            // Converts the station matrix into the pose type the motion service takes.
            RobApi.RobTypePose rahBaseFrame = RobApiHelper.ConvertPose(baseFrame);

            // This task covers only the base frame write and is what the caller receives.
            Task retTask = conn.Motion.SetBaseFrame(mechUnit.Name, rahBaseFrame);
            if (restart)
            {
                // The restart continuation runs when the write completes or is cancelled, not when
                // it faults, and its task is not returned, so awaiting SetBaseFrame does not wait
                // for the restart; restart errors are logged and never reach the caller.
                retTask.ContinueWith(t =>
                {
                    // restart (we don't care about exceptions here)
                    try
                    {
                        // Wait blocks the continuation's thread until the controller restart call
                        // completes.
                        conn.GetRobServices().Restart(RobApi.RobRestartMode.Restart).Wait();
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogException(ex);
                    }
                }, TaskContinuationOptions.NotOnFaulted);
            }
            // Returned before any restart has happened when restart is true.
            return retTask;
        }

        /// <inheritdoc />
        public string GetRobotSingleName(RsMechanicalUnit mechUnit)
        {
            // Needs configuration data already registered in VcManager for this unit; the
            // mechanical unit name is translated into the robot name used as the configuration
            // instance key.
            return VcManager.GetConfigData(mechUnit).GetRobotSingleName(mechUnit.Name);
        }

        /// <inheritdoc />
        public async Task SetBaseFrameMovedByAsync(RsMechanicalUnit mechUnit, string robotSingleName)
        {
            // Same precondition as SetBaseFrame: the parent must be a connected RsIrc5Controller.
            var c = mechUnit.Parent as RsIrc5Controller;
            var conn = c.GetControllerConnection();

            // The configuration write runs while the Configuration mastership resource is held,
            // and the awaited task completes when that write completes.
            await conn.Mastership.ExecuteWithResourceAsync(RobApi.RobMastershipResource.Configuration, () =>
            {
                // In the MOC domain, sets base_frame_coordinated on the ROBOT instance of this
                // unit's robot to robotSingleName, naming which robot moves this unit's base
                // frame.
                return conn.Configuration.SetAttributeValue("MOC", "ROBOT", GetRobotSingleName(mechUnit), "base_frame_coordinated", robotSingleName);
            });
        }

        /// <summary>
        /// Reads the process time from the connection's info stream helper rather than from
        /// configuration data.
        /// </summary>
        public double GetProcessTime(RsIrc5Controller ctrl)
        {
            var conn = ctrl.GetControllerConnection();
            var infoStream = conn.InfoStream;
            var ifsHelper = infoStream.GetInfoStreamHelper();
            // Scaled by 0.001 into seconds, so a reported 2500 becomes 2.5.
            return ifsHelper.ProcessTime * 0.001; // we use sec
        }

        /// <summary>
        /// Picks digital or analog from the runtime type of varValue, then writes it; the returned
        /// task yields true on success and false or an exception on failure depending on
        /// throwOnFail.
        /// </summary>
        public Task<bool> SetIOValue(RsIrc5Controller ctrl, string signal, object varValue, bool inputAsPhysical = true, bool throwOnFail = false)
        {
            var conn = ctrl.GetControllerConnection();
            RobApi.RobIOSignalValue value = new RobApi.RobIOSignalValue();
            // Time 0 and quality OK are set explicitly for every write.
            value.Time = 0UL;
            value.Quality = RobApi.RobIOSignalValueQuality.OK;
            // bool, short, int and uint become a digital value through Convert.ToUInt32, so true
            // gives 1 and false gives 0, while a negative short or int throws OverflowException
            // there.
            if (varValue is bool || varValue is short || varValue is int || varValue is uint)
            {
                value.IsDigital = true;
                value.DigitalValue = Convert.ToUInt32(varValue);
            }
            else if (varValue is float || varValue is double)
            {
                // float and double become an analog value narrowed to single precision.
                value.IsDigital = false;
                value.AnalogValue = Convert.ToSingle(varValue);
            }
            else
            {
                // Any other type, null included, throws here synchronously, before a task exists.
                throw new ArgumentException("varValue");
            }

            // Write arguments are left at their defaults.
            RobApi.RobIOSignalWriteArguments args = new RobApi.RobIOSignalWriteArguments();
            // The physical flag is sent only when the caller asked for it and CheckVersion(5, 13,
            // 0) is true; otherwise false is sent.
            bool physical = inputAsPhysical && conn.CheckVersion(5, 13, 0);
            // Write mode is always SetNow, as the inline note says.
            return conn.IO.TryWriteIOSignal(signal,
                RobApi.RobIOSignalWriteMode.SetNow, // virtual controller do not support write by controller clock using RWS
                value,
                args,
                physical).ContinueWith(t =>
                {
                    // A result with non-negative Status means success; reading Result on a faulted
                    // write rethrows its exception, so a faulted write makes the returned task
                    // fault.
                    if (t.Result != null && t.Result.Status >= 0)
                        return true;

                    // With throwOnFail, a negative status becomes a RobApiException carrying the
                    // result; without it the caller only sees false.
                    if (throwOnFail)
                    {
                        if (t.Result != null)
                            throw new RobApi.RobApiException(t.Result, "ControllerService.SetIOValue");
                        else if (t.Exception != null)
                            throw t.Exception;
                    }

                    return false;
                });
        }

        /// <summary>
        /// All three outputs are first set to empty values, so callers never receive null even when
        /// configuration data or the signal is missing.
        /// </summary>
        public void GetIOGroup(RsIrc5Controller ctrl, string name, out string type, out string unit, out int[] group)
        {
            type = "";
            unit = "";
            group = new int[] { };

            // Reads the IO configuration cached in VcManager; no connection is needed.
            VcConfigurationData configurationData = VcManager.GetConfigData(ctrl);
            if (configurationData != null)
            {
                var sig = configurationData.IOConfiguration.GetSignal(name);
                if (sig != null)
                {
                    // type is the enum name of the signal's type, unit is copied as is, and group
                    // is a new array copied from the unit map.
                    type = sig.Type.ToString();
                    unit = sig.Unit;
                    group = sig.UnitMap.ToArray();
                }
            }
        }

        /// <summary>
        /// Forwards to the info stream helper, which owns the subscription identified by
        /// subscriptionId; the returned pairs come from that helper.
        /// </summary>
        public Task<Tuple<string, int>[]> SubscribeIOSignals(RsIrc5Controller ctrl, string subscriptionId, string[] signalNames)
        {
            var conn = ctrl.GetControllerConnection();
            var infoStream = conn.InfoStream;
            var ifsHelper = infoStream.GetInfoStreamHelper();
            return ifsHelper.SubscribeIOSignals(subscriptionId, signalNames);
        }

        /// <inheritdoc />
        public bool GetCurrentMechUnitCalibPosition(RsMechanicalUnit mechUnit, out Matrix4 calibPos)
        {
            // Delegates to VcManager; the return value tells whether calibPos was filled.
            return VcManager.GetCurrentMechUnitCalibPosition(mechUnit, out calibPos);
        }

        /// <inheritdoc />
        public string[] GetDataNamesByDataType(RsIrc5Controller ctrl, RsTask task, string moduleName, string procedureName, string dataType, bool bUseBuiltInDataTypes)
        {
            // A missing or disconnected connection yields an empty array instead of the built-in
            // fallback used by the catch below.
            var conn = ctrl.GetControllerConnection();
            if (conn == null || !conn.IsConnected)
                return new string[] { };

            string taskName = task.Name;
            string currTaskUrl = string.Format("/{0}/RAPID/{1}", ctrl.SystemId, taskName);
            // Symbol URLs are built from task, module and procedure; for task T1, module M and
            // procedure P this gives RAPID/T1, RAPID/T1/M and RAPID/T1/M/P.
            string taskBlockUrl = string.Format("RAPID/{0}", taskName);
            string fullModuleUrl = string.IsNullOrEmpty(moduleName) ? string.Empty : string.Format("{0}/{1}", taskBlockUrl, moduleName);
            // The procedure URL stays empty unless both module and procedure are given.
            string fullProcedureUrl = string.IsNullOrEmpty(fullModuleUrl) || string.IsNullOrEmpty(procedureName) ? string.Empty : string.Format("{0}/{1}", fullModuleUrl, procedureName);
            // True only for a procedure name with no module name; this switches on the stricter
            // filtering of local variables below.
            bool bProcedureOutsideModule = string.IsNullOrEmpty(fullModuleUrl) && !string.IsNullOrEmpty(procedureName);

            try
            {
                // First search resolves the type name given in dataType, used as a regular
                // expression, to a data type symbol anywhere under the task, with built-in types
                // only when requested and installed ones excluded.
                var properties = new RobApi.RobSymbolSearchProperties
                {
                    Recursive = true,
                    BlockUrl = taskBlockUrl,
                    SymbolTypes = RobApi.RobSymbolType.DataType,
                    Builtin = bUseBuiltInDataTypes,
                    Installed = false,
                    RegEx = dataType
                };
                // Result blocks until the search finishes; any failure jumps to the catch
                // fallback.
                var dataTypes = conn.Rapid.SearchSymbols(properties).Result;

                bool foundDataType = false;
                if (dataTypes.Length != 0)
                {
                    // Only the first match is used, and from here on dataType holds its full URL
                    // instead of the plain name.
                    dataType = dataTypes[0].Url;
                    foundDataType = true;
                }

                // Second search collects persistent and variable declarations of that type
                // anywhere under the task.
                properties = new RobApi.RobSymbolSearchProperties
                {
                    Recursive = true,
                    BlockUrl = taskBlockUrl,
                    DataType = dataType,
                    SymbolTypes = RobApi.RobSymbolType.PersistantVariable | RobApi.RobSymbolType.VariableDeclaration
                };
                var variables = conn.Rapid.SearchSymbols(properties).Result;
                var systemVariables = new RobApi.RobSymbol[] { };

                // When the type was not found in the task, a third search runs over the whole
                // RAPID block with the unchanged type name, so variables of system types are
                // included.
                if (foundDataType == false)
                {
                    properties = new RobApi.RobSymbolSearchProperties
                    {
                        BlockUrl = "RAPID",
                        Recursive = true,
                        SymbolTypes = RobApi.RobSymbolType.PersistantVariable | RobApi.RobSymbolType.VariableDeclaration,
                        DataType = dataType,
                    };
                    systemVariables = conn.Rapid.SearchSymbols(properties).Result;
                }

                // Task variables come first and system variables after them, so that order carries
                // into the result.
                RobApi.RobSymbol[] allVariables = new RobApi.RobSymbol[variables.Length + systemVariables.Length];

                List<string> fulltypes = new List<string>();
                variables.CopyTo(allVariables, 0);
                systemVariables.CopyTo(allVariables, variables.Length);
                for (int varFIdx = 0; varFIdx < allVariables.Length; ++varFIdx)
                {
                    // Every found symbol is cast to a data declaration; a symbol of any other kind
                    // throws, which lands in the built-in fallback.
                    var vr = (RobApiV0.RobSymbolDataDeclaration)(allVariables[varFIdx]);
                    // Only scalar declarations are offered; anything with dimensions is left out.
                    if (vr.Dimensions == null || vr.Dimensions.Length == 0)
                    {
                        // Starts as kept; the block below marks system-block variables that do not
                        // belong to this task.
                        bool bShouldSkip = false;
                        {
                            // Skip variables in system blocks
                            if (vr.Url.IndexOf("#SYS") != -1 && vr.Url.IndexOf(taskName) == -1) // is a system variable if the name contains #SYS and doesn't contain the task name
                                bShouldSkip = true;
                        }

                        // Local declarations are filtered only when a procedure was given without
                        // a module; in every other call they pass through.
                        if (bProcedureOutsideModule && bShouldSkip == false && vr.Local == true)
                        {
                            // Such a local variable is dropped unless its URL is exactly
                            // RAPID/name or lies under the current module or procedure URL.
                            bShouldSkip = true;
                            // variable is local to module and module is empty, allow it if it's in the world/globals or in procedure

                            // if (variable is declared in the global data...) we want to show it
                            if (string.Equals(vr.Url, string.Format("RAPID/{0}", vr.Name)) == true) // is a global name
                                bShouldSkip = false;
                            else if (!string.IsNullOrEmpty(fullModuleUrl) &&
                                vr.Url.IndexOf(string.Format("{0}/{1}", fullModuleUrl, vr.Name)) != -1) // is in current module
                                bShouldSkip = false;
                            else if (!string.IsNullOrEmpty(fullProcedureUrl) &&
                                vr.Url.IndexOf(string.Format("{0}/{1}", fullProcedureUrl, vr.Name)) != -1) // is in the current procedure
                                bShouldSkip = false;
                        }

                        // Names are deduplicated with a linear Contains, keeping the first
                        // occurrence, so a task variable wins over a system variable of the same
                        // name.
                        if (bShouldSkip == false && fulltypes.Contains(vr.Name) == false)
                        {
                            fulltypes.Add(vr.Name);
                        }
                    }
                }
                // The array keeps discovery order, not alphabetical order.
                return fulltypes.ToArray();
            }
            catch
            {
                // Fallback in offline or unsupported scenario.
                return ControllerHelper.GetBuiltInDataNamesByDataType(dataType);
            }
        }

        /// <inheritdoc />
        public Task<string> GetDataDeclarationByScope(RsIrc5Controller ctrl, string scope, string name)
        {
            // Get connection
            RobApi.RobControllerConnection conn = ctrl.GetControllerConnection();

            // Only a connected controller is queried; any other case falls through to a null
            // result.
            if (conn?.IsConnected == true)
            {
                // Convert from RobStudio style URL to Client API ULR
                RapidUrl url = new RapidUrl(scope);

                // Search for variable
                RapidSymbol symbol = ControllerSymbolManager.GetTaskContext(conn, url.TaskName)?.SymbolTable.FindSymbolFromLocation(name, url, null);

                // Get declaration
                if (symbol != null)
                {
                    // The symbol is looked up from the location described by scope, so a local
                    // declaration in that scope wins over others found by the symbol table; the
                    // declaration text comes from the controller by the symbol URL.
                    return conn.RobData.TryGetValue(symbol.Url);
                }
            }

            // Null means no connection, no task context or no symbol found; these cases are not
            // told apart.
            return Task.FromResult<string>(null);
        }

        /// <inheritdoc />
        public Task<double[]> GetInverseKinematics(RsMechanicalUnit mechUnit, Matrix4 pose, int nJoints, double[] refValues, Matrix4 toolMat, bool bFixedObject, int[] pCfg, bool bSilentLog, int nNoOfIntegratedUnits, double[] integratedJointValues)
        {
#pragma warning disable 162
            // Each missing prerequisite, whether controller, connection or configuration data,
            // returns a completed task with null rather than throwing.
            var ctrl = mechUnit.Parent as RsIrc5Controller;
            if (ctrl == null)
                return Task.FromResult<double[]>(null);
            var conn = ctrl.GetControllerConnection();
            if (conn == null || !conn.IsConnected)
                return Task.FromResult<double[]>(null);
            VcConfigurationData cfgData = VcManager.GetConfigData(ctrl);
            if (cfgData == null)
                return Task.FromResult<double[]>(null);
            // Logical axis numbers per joint of this unit; -1 marks a joint with no robot axis,
            // and the arrays below skip it.
            int[] logAxisMapping = cfgData.GetLogicalAxis(mechUnit.Name);

            // Unlike the other GetInverseKinematics overload, the target carries the configuration
            // given in pCfg.
            RobApi.RobTarget pos = RobApiHelper.ConvertTarget(pose, pCfg);
            RobApi.RobJointTarget refTarget = new RobApi.RobJointTarget();
            // refValues are consumed in order into the robot axes whose mapping is not -1; with
            // mapping [1,2,-1,4,5,6] and values [10,20,30,40,50], rax_1=10, rax_2=20, rax_3 is
            // left as constructed, rax_4=30, rax_5=40, rax_6=50.
            if (refValues != null)
            {
                int refIdx = 0;
                if (refIdx < refValues.Length && logAxisMapping.Length > 0 && logAxisMapping[0] != -1) refTarget.robax.rax_1 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 1 && logAxisMapping[1] != -1) refTarget.robax.rax_2 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 2 && logAxisMapping[2] != -1) refTarget.robax.rax_3 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 3 && logAxisMapping[3] != -1) refTarget.robax.rax_4 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 4 && logAxisMapping[4] != -1) refTarget.robax.rax_5 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 5 && logAxisMapping[5] != -1) refTarget.robax.rax_6 = (float)refValues[refIdx++];
            }

            // The tool frame is converted the same way as base frames.
            RobApi.RobTypePose tooldata = RobApiHelper.ConvertPose(toolMat);

            // With integrated units, the first integrated joint value is wrapped into eax_a of the
            // target, and the reference target built above is replaced by one derived from
            // refValues through the unit mapping.
            if (nNoOfIntegratedUnits > 0)
            {
                AssignIntegratedUnitsValues(ref pos, integratedJointValues);
                refTarget = GetMechUnitsJointValuesForMultiAxisRobot(mechUnit, refValues);
            }

            // The kinematics log is enabled unless the caller asked for silence.
            return conn.VcKinematics.GetCalculatedJointsFromCartesian(mechUnit.Name, pos, refTarget, tooldata, bFixedObject, !bSilentLog).ContinueWith(t =>
            {
                if (!t.Result.HasValue || !t.Result.HasValue)
                    return null;

                // The continuation reads the solved joint target; no value yields a null array.
                RobApi.RobJointTarget jt = t.Result.Value;
                // Slots not filled below stay 0, so nJoints larger than the mapped axis count
                // gives trailing zeros.
                double[] jvalues = new double[nJoints];

                // With integrated units the result is reordered into seven values; for any nJoints
                // other than 7 that helper returns null.
                if (nNoOfIntegratedUnits > 0)
                {
                    jvalues = SetMechUnitsJointValuesForMultiAxisRobot(jt, nJoints);
                }
                else
                {
                    // Fills outputs in mapping order, the reverse of the reference packing above:
                    // a -1 axis is skipped without using an output slot.
                    int jointIdx = 0;
                    if (jointIdx < nJoints && logAxisMapping.Length > 0 && logAxisMapping[0] != -1) jvalues[jointIdx++] = jt.robax.rax_1;
                    if (jointIdx < nJoints && logAxisMapping.Length > 1 && logAxisMapping[1] != -1) jvalues[jointIdx++] = jt.robax.rax_2;
                    if (jointIdx < nJoints && logAxisMapping.Length > 2 && logAxisMapping[2] != -1) jvalues[jointIdx++] = jt.robax.rax_3;
                    if (jointIdx < nJoints && logAxisMapping.Length > 3 && logAxisMapping[3] != -1) jvalues[jointIdx++] = jt.robax.rax_4;
                    if (jointIdx < nJoints && logAxisMapping.Length > 4 && logAxisMapping[4] != -1) jvalues[jointIdx++] = jt.robax.rax_5;
                    if (jointIdx < nJoints && logAxisMapping.Length > 5 && logAxisMapping[5] != -1) jvalues[jointIdx++] = jt.robax.rax_6;
                }

                return jvalues;
            });
#pragma warning restore 162
        }

        public Flange? GetFirstFlangeForMechUnit(RsMechanicalUnit mechUnit)
        {
            // Returns the unit's default flange, which may be null.
            return mechUnit.GetDefaultFlange();
        }

        /// <inheritdoc />
        public void GetRobotWareVersion(RsIrc5Controller ctrl, out uint major, out uint minor)
        {
            // Both outputs are 0 when the controller has no connection.
            major = 0;
            minor = 0;
            var conn = ctrl.GetControllerConnection();
            if (conn == null)
            {
                return;
            }
            // Major and minor are read from the connected controller's info and cast to uint.
            var robWareVer = conn.ControllerInfo.RobotWareVersion;
            major = (uint)robWareVer.Major;
            minor = (uint)robWareVer.Minor;
        }

        /// <inheritdoc />
        public bool IsValidRobotWareVersion(RsIrc5Controller ctrl, uint major, uint minor)
        {
            // False when there is no connection, so callers cannot tell that case from a version
            // that is too old.
            var conn = ctrl.GetControllerConnection();
            if (conn == null)
            {
                return false;
            }

            var vcVer = conn.ControllerInfo.RobotWareVersion;
            VcV0.RobMediaVersion vcIrc5VersionX = new VcV0.RobMediaVersion((uint)vcVer.Major, (uint)vcVer.Minor);
            VcV0.RobMediaVersion vcIrc5VersionY = new VcV0.RobMediaVersion(major, minor);
            // True when the controller's version is at or above the requested one, as ordered by
            // RobMediaVersion's comparison operator.
            return vcIrc5VersionX >= vcIrc5VersionY;
        }

        /// <inheritdoc />
        public double[] GetMultiAxisRobotJointValues(Mechanism mechanism, bool convertFromSIToRapidData)
        {
            // Only mechanisms flagged as multiaxis robots are accepted; any other throws
            // ArgumentException.
            if (!mechanism.MultiAxisRobot)
            {
                throw new ArgumentException("mechanism: Not a multiaxis robot");
            }
            double[] actualJointValues = mechanism.GetJointValues();
            JointType[] types = mechanism.GetJointTypes();

            var mechUnit = MechanismHelper.GetMechanicalUnitForRobot(mechanism);
            var configData = VcManager.GetConfigData(mechUnit);
            int robotNumJoints = configData.GetMechUnitNumJoints(mechUnit.Name);
            // robotJointIndex[i] is where robot joint i sits in the mechanism's joint array; only
            // the first robotNumJoints entries are kept.
            int[] robotJointIndex = ((int[])configData.GetMechUnitJointIndex(mechUnit.Name, true)).Take(robotNumJoints).ToArray();
            int[] logAxisMapping = configData.GetLogicalAxis(mechUnit.Name);

            double[] jvalues = new double[robotNumJoints];
            for (int i = 0; i < robotNumJoints; ++i)
            {
                double di = 1.0;
                if (convertFromSIToRapidData)
                {
                    // With conversion on, revolute joints go from radians to degrees and others
                    // are multiplied by 1000; the joint type is looked up by logical axis minus
                    // one.
                    di = (types[logAxisMapping[i] - 1] == JointType.Revolute ? 180.0 / Math.PI : 1000.0);
                }
                // Output is ordered by logical axis: joint i lands at logAxisMapping[i] - 1, so a
                // joint at mechanism index 3 with logical axis 2 and value π/2 (revolute,
                // conversion on) becomes jvalues[1] = 90.
                jvalues[logAxisMapping[i] - 1] = di * actualJointValues[robotJointIndex[i]];
            }

            return jvalues;
        }

        /// <inheritdoc />
        public bool IsMultiAxisRobot(RsMechanicalUnit mechUnit)
        {
            // Any exception is logged without rethrowing and reported as false, the same as
            // missing configuration data.
            bool isMultiAxisRobot = false;
            try
            {
                var configData = VcManager.GetConfigData(mechUnit);
                if (configData == null)
                {
                    return false;
                }
                // True when the configuration lists integrated units for this unit's robot.
                isMultiAxisRobot = configData.HasIntegratedUnits(configData.GetRobotSingleName(mechUnit.Name));
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex, false);
            }
            return isMultiAxisRobot;
        }

        /// <inheritdoc />
        public bool IsMultiAxisRobot(RobApi.RobControllerConnection conn)
        {
            try
            {
                // Blocks on the child list of the MOC ROBOT_TYPE configuration; each child is a
                // robot type instance.
                foreach (RobApiV0.RobObjectInfo robot in (conn.TryGetChildren("CONFIG/MOC/ROBOT_TYPE").Result))
                {
                    string robName = robot.Name;
                    // Blocks on reading integrated_unit_0 of that robot type; an empty or null
                    // value means none.
                    string robName_moc = conn.Configuration.TryGetAttributeValue("MOC", "ROBOT_TYPE", robName, "integrated_unit_0").Result;
                    if (!string.IsNullOrEmpty(robName_moc))
                        return true;
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex, false);
            }
            // False covers no robot types, none with integrated units, and any failure, which is
            // logged.
            return false;
        }

        /// <inheritdoc />
        public async Task SetJointValues(RsMechanicalUnit mechUnit, double[] jointValues)
        {
            // Waits for the shared lock so concurrent joint updates run one after another.
            await _reEntrancyLock.WaitAsync();

            try
            {
                await SetJointValuesInternal(mechUnit, jointValues);
            }
            finally
            {
                // Released in finally so a failing update does not leave later callers waiting
                // forever.
                _reEntrancyLock.Release();
            }
        }

        /// <inheritdoc />
        public async Task SetMultiAxisRobotJointValues(
            RsMechanicalUnit mechUnit1, double[] jointValues1,
            RsMechanicalUnit mechUnit2, double[] jointValues2)
        {
            // Shares the lock with SetJointValues, so single-unit and multiaxis updates never
            // overlap.
            await _reEntrancyLock.WaitAsync();

            try
            {
                await SetMultiAxisRobotJointValuesInternal(mechUnit1, jointValues1, mechUnit2, jointValues2);
            }
            finally
            {
                // Released in finally for the same reason as in SetJointValues.
                _reEntrancyLock.Release();
            }
        }

        /// <summary>
        /// Moves one unit to a joint position while temporarily changing operating mode and
        /// activation as needed, then restores what it changed.
        /// </summary>
        private async Task SetJointValuesInternal(RsMechanicalUnit mechUnit, double[] jointValues)
        {
#pragma warning disable 162
            // Because the method is async, these argument exceptions fault the returned task
            // rather than throwing at the call.
            if (mechUnit == null) throw new ArgumentNullException("mechUnit");
            if (jointValues == null) throw new ArgumentNullException("jointValues");
            // Exactly 12 values are required: six robot axes followed by six external axes a to f.
            if (jointValues.Length != 12) throw new ArgumentException("jointValues");

            var ctrl = mechUnit.Parent as RsIrc5Controller;
            // A unit without a controller parent or a controller without a connection is left
            // untouched and the task completes normally.
            if (ctrl == null)
                return;
            var conn = ctrl.GetControllerConnection();
            if (conn == null)
                return;

            RobApi.RobJointTarget jt = new RobApi.RobJointTarget();
            // Each value is narrowed to float before being sent.
            jt.robax.rax_1 = (float)jointValues[0];
            jt.robax.rax_2 = (float)jointValues[1];
            jt.robax.rax_3 = (float)jointValues[2];
            jt.robax.rax_4 = (float)jointValues[3];
            jt.robax.rax_5 = (float)jointValues[4];
            jt.robax.rax_6 = (float)jointValues[5];
            jt.extax.eax_a = (float)jointValues[6];
            jt.extax.eax_b = (float)jointValues[7];
            jt.extax.eax_c = (float)jointValues[8];
            jt.extax.eax_d = (float)jointValues[9];
            jt.extax.eax_e = (float)jointValues[10];
            jt.extax.eax_f = (float)jointValues[11];

            try
            {
                var mode = await conn.GetOperatingMode();
                bool resetToAuto = false;
                // In Auto with motors on, the mode is switched to manual full speed and restored
                // afterwards; Auto with motors off changes nothing here.
                if (mode == RobApiV0.RobControllerOperatingMode.Auto)
                {
                    if (await conn.GetControllerState() == RobApiV0.RobControllerState.MotorsOn)
                    {
                        // Switch to manual full speed (the virtual controller disables all digital input devices in automatic mode, and we need at least the emergency stop)
                        await conn.VcPanel.SetOperatingMode(RobApiV0.RobControllerOperatingMode.ManualFullSpeed);
                        resetToAuto = true;
                    }
                }
                else
                {
                    // In any non-Auto mode the motors are switched off before positioning, and
                    // nothing below switches them back on.
                    await conn.VcPanel.SetMotorState(false);
                }

                bool resetToDeactivated = false;
                // The activation handling runs only when CheckVersion(6, 2, 0) is false and the
                // unit is not of MultiMove type.
                if (!conn.CheckVersion(6, 2, 0) && mechUnit.MechanicalUnitType != MechanicalUnitType.MultiMove)
                {
                    // Check if its allowed to activate the mech unit
                    if (await conn.Motion.GetMechUnitMode(mechUnit.Name) == RobApiV0.RobMechUnitMode.Deactivated)
                    {
                        // The order matters: shared-drive companions are switched off first, then
                        // after a short delay this unit is activated, so two units on shared
                        // drives are never active together.
                        if (!mechUnit.ActivationAllowed)
                        {
                            // If the activation is not allowed, this mech unit has shared drives.
                            // Such mech units should be activated, set position, and deactivated, so that no conflicts with possible shared, but already activated, mechUnits can occur
                            // When the mech unit is just simulated, there is no need to set it back to is original position
                            await ChangeActivationOfMechanicaUnitsWithSharedDriveUnit(mechUnit, MechanicalUnitActivationMode.Simulated);
                            // Marks that the companions must be switched back on after
                            // positioning; this unit itself stays active afterwards.
                            resetToDeactivated = true;
                        }
                        // The 100 ms pause sits between deactivating the companions and activating
                        // this unit, as the inline note explains.
                        await Task.Delay(100); // it some times goes too fast which causes it to not go back to the original position
                        await SetMechUnitActivationModeAsync(mechUnit, MechanicalUnitActivationMode.Active);
                    }
                }

                // The position write happens only after mode and activation changes are done.
                await conn.VcKinematics.SetMechUnitPosition(mechUnit.Name, jt);

                // Companions are reactivated before the mode goes back to Auto.
                if (resetToDeactivated)
                {
                    await ChangeActivationOfMechanicaUnitsWithSharedDriveUnit(mechUnit, MechanicalUnitActivationMode.Active);
                }
                if (resetToAuto)
                {
                    // Go back to auto if we switched before (because we must at the moment be in manual to set the mech unit position)
                    await conn.VcPanel.SetOperatingMode(RobApiV0.RobControllerOperatingMode.Auto);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged once per message and swallowed; a failure part way through
                // skips the restore steps above, so mode or activation may stay changed.
                ApplicationLogger.LogExceptionOnce(ex.Message, ex, false);
            }
#pragma warning restore 162
        }

        /// <summary>
        /// Positions a multiaxis robot made of two units on one controller by writing a single
        /// combined joint target for the first unit.
        /// </summary>
        private async Task SetMultiAxisRobotJointValuesInternal(RsMechanicalUnit mechUnit1, double[] jointValues1,
            RsMechanicalUnit mechUnit2, double[] jointValues2)
        {
            // Both arrays must hold 12 values even though only a few are used; these exceptions
            // fault the returned task.
            if (jointValues1.Length != 12)
            {
                throw new ArgumentException();
            }
            if (jointValues2.Length != 12)
            {
                throw new ArgumentException();
            }

            var ctrl = mechUnit1.Parent as RsIrc5Controller;
            // A first unit without a controller parent returns without doing anything.
            if (ctrl == null)
                return;
            var ctrl2 = mechUnit2.Parent as RsIrc5Controller;
            // Both units must belong to the same controller, otherwise ArgumentException.
            if (ctrl != ctrl2)
            {
                throw new ArgumentException();
            }

            var conn = ctrl.GetControllerConnection();

            RobApi.RobJointTarget jt1 = new RobApi.RobJointTarget();
            // The six robot axes come from the first array.
            jt1.robax.rax_1 = (float)jointValues1[0];
            jt1.robax.rax_2 = (float)jointValues1[1];
            jt1.robax.rax_3 = (float)jointValues1[2];
            jt1.robax.rax_4 = (float)jointValues1[3];
            jt1.robax.rax_5 = (float)jointValues1[4];
            jt1.robax.rax_6 = (float)jointValues1[5];

            // Only the first value of the second array is used, as external axis a; the rest of
            // both arrays is ignored.
            jt1.extax.eax_a = (float)jointValues2[0];

            try
            {
                // The operating mode is read from the VP_MODEKEY IO signal rather than through
                // GetOperatingMode.
                var opMode = await conn.IO.GetIOSignalProperties("VP_MODEKEY");
                uint val = opMode.LogicalValue.DigitalValue;

                bool resetToAuto = false;
                // Only this digital value leads to the switch to manual full speed and the later
                // return to Auto.
                if (val == 1U) //VP_MANUALMOTORSON from IRC5-enums
                {
                    await conn.VcPanel.SetOperatingMode(RobApiV0.RobControllerOperatingMode.ManualFullSpeed);
                    resetToAuto = true;
                }
                // Give enablingdevice
                await conn.VcPanel.SetEnablingDeviceState(RobApiV0.RobEnablingDeviceState.On);

                // The combined target is written under the first unit's name only.
                await conn.VcKinematics.SetMechUnitPosition(mechUnit1.Name, jt1);

                if (resetToAuto)
                {
                    // After the position write the mode goes back to Auto, and after a 100 ms wait
                    // the motors-on button is pressed.
                    await conn.VcPanel.SetOperatingMode(RobApiV0.RobControllerOperatingMode.Auto);

                    // Wait for controller
                    await Task.Delay(100);

                    await conn.VcPanel.PressMotorsOn();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged once per message and swallowed, so a failure can leave the
                // mode switched.
                ApplicationLogger.LogExceptionOnce(ex.Message, ex, false);
            }
        }

        /// <summary>
        /// Builds a controller joint target from a flat array of mechanism joint values, placing
        /// robot joints and integrated unit joints by their logical axis numbers.
        /// </summary>
        private RobApi.RobJointTarget GetMechUnitsJointValuesForMultiAxisRobot(RsMechanicalUnit mechUnit, double[] jointValues)
        {
            RobApi.RobJointTarget jt = new RobApi.RobJointTarget();

            // If the whole Mechanism consists of robot- and eaxes
            string mechUnitName = mechUnit.Name;
            // Needs configuration data for the unit and a non-null jointValues array.
            var configData = VcManager.GetConfigData(mechUnit);
            int numFFDJoints = configData.GetMechUnitNumJoints(mechUnitName);

            var type = configData.GetMechUnitType(mechUnitName);
            // Units not of IntegratedUnit type copy values straight into the robot axes: with four
            // joints, rax_1..rax_4 take values 0..3 and rax_5, rax_6 get 9e9f; external axes are
            // left as constructed.
            if (type != RobApiV0.RobMechUnitType.IntegratedUnit)
            {
                jt.robax.rax_1 = numFFDJoints > 0 ? (float)jointValues[0] : 9e9f;
                jt.robax.rax_2 = numFFDJoints > 1 ? (float)jointValues[1] : 9e9f;
                jt.robax.rax_3 = numFFDJoints > 2 ? (float)jointValues[2] : 9e9f;
                jt.robax.rax_4 = numFFDJoints > 3 ? (float)jointValues[3] : 9e9f;
                jt.robax.rax_5 = numFFDJoints > 4 ? (float)jointValues[4] : 9e9f;
                jt.robax.rax_6 = numFFDJoints > 5 ? (float)jointValues[5] : 9e9f;

                return jt;
            }

            // Joint index i maps unit joint i to its position in jointValues; the logical axis
            // gives the robot axis slot.
            int[] ffdJointIndex = (int[])configData.GetMechUnitJointIndex(mechUnitName, true);
            int[] logAxisMapping = configData.GetLogicalAxis(mechUnitName);

            JointType[] jt_rapidData = mechUnit.Mechanism.GetJointTypes();
            double[] actualRobotJointValues = { 9e9, 9e9, 9e9, 9e9, 9e9, 9e9 };

            // At most six joints are placed and any with a logical axis of 0 or less is skipped;
            // non-revolute joints are divided by 1000, so value 500 at logical axis 3 becomes
            // rax_3 = 0.5.
            for (int i = 0; i < numFFDJoints && i < 6; ++i)
            {
                if (logAxisMapping[i] > 0)
                {
                    actualRobotJointValues[logAxisMapping[i] - 1]
                        = jointValues[ffdJointIndex[i]] / (jt_rapidData[i] == JointType.Revolute ? 1 : 1000);
                }
            }

            jt.robax.rax_1 = (float)actualRobotJointValues[0];
            jt.robax.rax_2 = (float)actualRobotJointValues[1];
            jt.robax.rax_3 = (float)actualRobotJointValues[2];
            jt.robax.rax_4 = (float)actualRobotJointValues[3];
            jt.robax.rax_5 = (float)actualRobotJointValues[4];
            jt.robax.rax_6 = (float)actualRobotJointValues[5];

            // Without integrated units, every external axis is set to 9e9f.
            if (!configData.HasIntegratedUnits(mechUnitName))
            {
                jt.extax.eax_a = jt.extax.eax_b = jt.extax.eax_c = 9e9f;
                jt.extax.eax_d = jt.extax.eax_e = jt.extax.eax_f = 9e9f;

                return jt;
            }

            // Each integrated unit's joints go to external axis slots by logical axis minus 7, so
            // logical axis 7 fills eax_a and 8 fills eax_b.
            var integratedUnits = configData.GetIntegratedUnits(mechUnitName);

            double[] actualIntegratedUnitJointValues = { 9e9, 9e9, 9e9, 9e9, 9e9, 9e9 };
            for (int i = 0; i < integratedUnits.Count; ++i)
            {
                var integratedUnitName = integratedUnits[i];
                int numFlexdropJoints = configData.GetMechUnitNumJoints(integratedUnitName);
                int[] flexdropJointIndex = (int[])configData.GetMechUnitJointIndex(integratedUnitName, true);
                int[] logAxis = configData.GetLogicalAxis(integratedUnitName);

                for (int j = 0; j < numFlexdropJoints; ++j)
                {
                    // Joint type here is looked up by the index into jointValues, unlike the robot
                    // loop above, which uses the unit joint number.
                    actualIntegratedUnitJointValues[logAxis[j] - 7]
                        = jointValues[flexdropJointIndex[j]] / (jt_rapidData[flexdropJointIndex[j]] == JointType.Revolute ? 1 : 1000);
                }
            }

            jt.extax.eax_a = (float)actualIntegratedUnitJointValues[0];
            jt.extax.eax_b = (float)actualIntegratedUnitJointValues[1];
            jt.extax.eax_c = (float)actualIntegratedUnitJointValues[2];
            jt.extax.eax_d = (float)actualIntegratedUnitJointValues[3];
            jt.extax.eax_e = (float)actualIntegratedUnitJointValues[4];
            jt.extax.eax_f = (float)actualIntegratedUnitJointValues[5];

            return jt;
        }

        /// <summary>
        /// Converts a joint target back into the seven-value mechanism order; any length other than
        /// 7 gives null.
        /// </summary>
        private double[] SetMechUnitsJointValuesForMultiAxisRobot(RobApi.RobJointTarget jointTarget, int length)
        {
            if (length != 7)
            {
                return null;
            }

            double[] jointValues = new double[length];

            // Order is rax_1, rax_2, eax_a, rax_3, rax_4, rax_5, rax_6: the integrated joint sits
            // third, between robot axes two and three.
            jointValues[0] = jointTarget.robax.rax_1;
            jointValues[1] = jointTarget.robax.rax_2;
            jointValues[2] = jointTarget.extax.eax_a;
            jointValues[3] = jointTarget.robax.rax_3;
            jointValues[4] = jointTarget.robax.rax_4;
            jointValues[5] = jointTarget.robax.rax_5;
            jointValues[6] = jointTarget.robax.rax_6;

            return jointValues;
        }


        /// <inheritdoc />
        public Task AcknowledgeErrors(RsIrc5Controller ctrl)
        {
            var conn = ctrl.GetControllerConnection();
            // Acknowledges both errors and task states; the connection must exist.
            return conn.Acknowledge(RobApiV0.RobAcknowledgeType.ErrorsAndTaskStates);
        }

        /// <inheritdoc />
        public void GetRobotGravity(RsMechanicalUnit mechUnit, out double gravityAlpha, out double gravityBeta, out double gammaRotation)
        {
            // Reads the gravity values from configuration data for the robot behind this unit; the
            // lookup assumes that robot is present in Robots.
            var configData = VcManager.GetConfigData(mechUnit);
            string robotName = configData.GetRobotSingleName(mechUnit.Name);
            VcConfigurationData.CfgRobot robotData = configData.Robots[robotName];
            gravityAlpha = robotData.GravityAlpha;
            gravityBeta = robotData.GravityBeta;
            gammaRotation = robotData.GammaRotation;
        }

        /// <summary>
        /// Flattens the robot's kinematic vectors three components per entry, so two entries give
        /// six values in entry order.
        /// </summary>
        public double[] GetRobotKinVecs(RsMechanicalUnit mechUnit)
        {
            var configData = VcManager.GetConfigData(mechUnit);
            string robotName = configData.GetRobotSingleName(mechUnit.Name);
            List<VcConfigurationData.CfgKinVecData> robotKinVecData = configData.KinVecDatas[robotName];
            List<double> outList = new List<double>();
            foreach (var ROBOT_KinVec in robotKinVecData)
            {
                outList.Add(ROBOT_KinVec.KinVec1_1);
                outList.Add(ROBOT_KinVec.KinVec1_2);
                outList.Add(ROBOT_KinVec.KinVec1_3);
            }
            return outList.ToArray();
        }

        /// <inheritdoc />
        public string GetKinematicsType(RsMechanicalUnit mechUnit)
        {
            var configData = VcManager.GetConfigData(mechUnit);

            VcConfigurationData.CfgRobot robCfg;
            // Missing robot configuration yields an empty string; the key comes from the unit's
            // own GetRobotSingleName, not from the configuration lookup.
            if (!configData.Robots.TryGetValue(mechUnit.GetRobotSingleName(), out robCfg))
                return string.Empty;
            return robCfg.RobotTypeKinematicsType;
        }

        /// <inheritdoc />
        public Task<JointSolution[]> GetAllJointSolutions(RsMechanicalUnit mechUnit, Matrix4 pose, Matrix4 toolMat,
            int noOfIntegratedUnits, double[] integratedJointValues)
        {
            // Requires a connected RsIrc5Controller parent; there are no null checks here.
            var ctrl = mechUnit.Parent as RsIrc5Controller;
            var conn = ctrl.GetControllerConnection();

            // The target has no configuration argument, so all solutions for the pose are
            // requested.
            var rapidPos = RobApiHelper.ConvertTarget(pose);
            RobApi.RobTypePose tooldata = RobApiHelper.ConvertPose(toolMat);

            if (noOfIntegratedUnits > 0)
            {
                // With integrated units only the first integrated joint is sent, wrapped into
                // eax_a.
                AssignIntegratedUnitsValues(ref rapidPos, integratedJointValues);
            }

            return conn.VcKinematics.GetAllJointSolutions(mechUnit.Name, rapidPos, tooldata, false).ContinueWith(t =>
            {
                // A faulted call or a null result yields an empty array; only a fault is logged,
                // once per message.
                if (t.IsFaulted || t.Result == null)
                {
                    if (t.IsFaulted && t.Exception != null)
                    {
                        ApplicationLogger.LogExceptionOnce(t.Exception.Message, t.Exception, false);
                    }
                    return new JointSolution[] { };
                }
                else
                {
                    // Each controller solution is converted in the order the controller returned
                    // them.
                    return t.Result.Select(s => RobApiHelper.ConvertSolution(s)).ToArray();
                }
            });
        }

        /// <summary>
        /// Wraps the first integrated joint value into the range (-π, π] and stores it in eax_a of
        /// the target; only element 0 of the array is read.
        /// </summary>
        private void AssignIntegratedUnitsValues(ref RobApi.RobTarget targetPosition, double[] integratedJointValues)
        {
            const double twoPI = Math.PI * 2;

            double value = integratedJointValues[0];

            // Values already inside the range pass through unchanged.
            if (value > Math.PI || value <= -Math.PI)
            {
                // Truncation removes whole turns: 7.0 has one turn, giving about 0.717; 4.0 has
                // none and is then reduced by 2π to about -2.283.
                int numrot = (int)(value / twoPI);
                value = value - numrot * twoPI;

                if (value > Math.PI)
                {
                    value -= twoPI;
                }
                else if (value <= -Math.PI)
                {
                    // Exactly -π becomes π here, keeping the lower bound open.
                    value += twoPI;
                }
            }

            targetPosition.extax.eax_a = (float)value;
        }

        /// <summary>
        /// Starts the controller
        /// </summary>
        /// <param name="ctrl">Controller to start</param>
        /// <param name="restartMode">Restart mode</param>
        /// <param name="mechanisms">Mechanisms to re-create aftwerwards</param>
        /// <param name="checkBaseFrame">Whether or not to check the base frame when redefining the mechanisms (only relevant if mechanisms is not null)</param>
        public async Task Start(RsIrc5Controller ctrl, VirtualControllerRestartMode restartMode, IEnumerable<Mechanism> mechanisms, bool checkBaseFrame)
        {
            // The counter and the first log entry happen before any waiting or validation.
            _startCounter++;
            UsageLogger.Log("StartingVC", _startCounter.ToString());

            // A start waits for any pending shutdown in VcManager to finish first.
            await VcManager.WaitForPendingShutdowns();

            // The controller must belong to the active project; the check happens after the wait.
            if (ctrl.Parent != Project.ActiveProject)
                throw new InvalidOperationException("Controller must be part of station");

            // Log options are read once per start.
            RobApi.VcLogOptions logOptions = GetLogOptions();

            // The station operation lock is held for the whole start, including mapping in
            // AfterStart.
            using (StationOperation.Lock(block: false))
            {
                // restartMode is cast numerically to the connection's restart mode, so the two
                // enums must keep matching values.
                await StartAsync(ctrl, mechanisms, checkBaseFrame, logOptions, (RobApi.RobRestartMode)restartMode);
            }

            // Logged only when the start completes without throwing.
            UsageLogger.Log("StartedVC", _startCounter.ToString());
        }

        /// <summary>
        /// The virtual controller log options, as set in the application options.
        /// </summary>
        private static RobApi.VcLogOptions GetLogOptions()
        {
            // Starts with no flags; each option set to true adds its flag, so both false means no
            // logging.
            RobApi.VcLogOptions logOptions = default(RobApi.VcLogOptions);
            if ((bool)Options.GetValue("RobotStudio", "Controller.LogToFile"))
                logOptions |= RobApi.VcLogOptions.File;
            if ((bool)Options.GetValue("RobotStudio", "Controller.LogToConsole"))
                logOptions |= RobApi.VcLogOptions.Console;
            return logOptions;
        }

        /// <summary>
        /// Starts the virtual controller
        /// </summary>
        /// <param name="ctrl">Controller</param>
        /// <param name="mechanisms">Mechanisms, sent when mapping the controller</param>
        /// <param name="checkBaseFrame">Controller base frames are calculated if true</param>
        /// <param name="logOptions"></param>
        private async Task StartAsync(RsIrc5Controller ctrl, IEnumerable<Mechanism> mechanisms, bool checkBaseFrame,
            RobApi.VcLogOptions logOptions, RobApi.RobRestartMode robRestartMode)
        {
            // May be null when the controller has never been connected in this session.
            RobApi.RobControllerConnection connection = ctrl.GetControllerConnection();

            if (connection != null)
            {
                // The handler is detached first so connection changes during the restart or start
                // below do not run AfterStart through the event.
                connection.ConnectionStateChanged -= connection_ConnectionStateChanged;
            }

            if (connection != null && connection.IsConnected)
            {
                // A connected controller is restarted in place on its existing connection.
                await RestartAsync(ctrl, logOptions, robRestartMode, connection);
            }
            else
            {
                // Otherwise the controller is started and the connection is either created or
                // waited for.
                connection = await StartAsync(ctrl, logOptions, robRestartMode, connection);
            }

            // The controller is added to the controller manager only when no reference exists for
            // its system id.
            if (ControllerManager.ControllerReferences[connection.ControllerInfo.SystemId] == null)
            {
                ControllerManagerInternal.AddVirtualController(connection, true, remoteController: false);
            }

            // Reattached after the start so later disconnects and reconnects are tracked;
            // detaching first keeps at most one subscription from this path.
            connection.ConnectionStateChanged += connection_ConnectionStateChanged;

            // Configuration loading and mapping happen only after the handler is attached.
            await AfterStart(ctrl, connection, mechanisms, checkBaseFrame);
        }

        private static async Task RestartAsync(RsIrc5Controller ctrl, RobApi.VcLogOptions logOptions, RobApi.RobRestartMode robRestartMode,
            RobApi.RobControllerConnection connection)
        {
            // A restart unmaps the controller and marks it Restarting, so the disconnect handler
            // does not report an unexpected shutdown.
            if (ctrl.MappingState == ControllerMappingState.Mapped)
                ControllerHelper.SetMappingState(ctrl, ControllerMappingState.NotMapped);
            ControllerHelper.SetSystemState(ctrl, SystemState.Restarting);

            // Logging is set up for the controller's system path before the restart.
            RobApi.RobVcFactory.InitializeLogging(connection.ControllerInfo.VCSystemPath, logOptions);
            // The restart runs while the Restart mastership resource is held.
            await connection.Mastership.ExecuteWithResourceAsync(RobApi.RobMastershipResource.Restart,
                async () => { await connection.GetRobServices().Restart(robRestartMode); }
            );
        }

        private async Task<RobApi.RobControllerConnection> StartAsync(RsIrc5Controller ctrl, RobApi.VcLogOptions logOptions,
            RobApi.RobRestartMode robRestartMode, RobApi.RobControllerConnection connection)
        {
            // The Starting state is set before media checks and process start.
            ControllerHelper.SetSystemState(ctrl, SystemState.Starting);

            // Media used by the system must be present before the start.
            await SystemHelper.EnsureUsedMedia(ctrl.SystemPath);

            // A cold start starts from the base state; every other restart mode starts normally.
            RobApi.VCStartType vcStartType = robRestartMode == RobApi.RobRestartMode.ColdStart ? RobApi.VCStartType.ResetToBase : RobApi.VCStartType.NormalStart;

            RobApi.RobVcStartInfo info = await RobApi.RobVcFactory.StartVC(ctrl.SystemPath, vcStartType, logOptions: logOptions);

            // The start info supplies the system id used to connect.
            return await WaitForConnectionAsync(ctrl, connection, info.SystemId);
        }

        private async Task<RobApi.RobControllerConnection> WaitForConnectionAsync(RsIrc5Controller ctrl, RobApi.RobControllerConnection connection, string systemId)
        {
            // Without an existing connection, a new one is created, set up and stored on the
            // controller.
            if (connection == null)
            {
                connection = await RobApi.RobControllerConnection.Connect(systemId);

                // The connection is set up before login: DisableUas and managed mastership.
                connection.DisableUas = true;
                connection.Mastership.Policy = RobApi.RobMastershipPolicy.Managed;
                // local login (only for usage in the controller tasks), use default credentials
                await connection.Login(RobApi.RobCredentials.DefaultLocal);

                // Runs once per new connection, before it is stored on the controller.
                await EnsureNoAutoConditionReset(connection);

                // Wrapped and stored so later GetControllerConnection calls on this controller
                // return it.
                ctrl.ControllerConnection = new ApiControllerConnection(connection);
                return connection;
            }

            // An existing connection is polled every 500 ms until it reports connected; there is
            // no time limit.
            while (!connection.IsConnected)
            {
                await Task.Delay(500);
            }
            return connection;
        }

        private async Task AfterStart(RsIrc5Controller ctrl, RobApi.RobControllerConnection connection,
            IEnumerable<Mechanism> mechanisms, bool checkBaseFrame)
        {
            // Restarts are blocked while the controller is configured; the token is released in
            // finally or earlier when a restart is needed.
            IDisposable blockRestartToken = connection.BlockRestart();
            try
            {
                // AfterStarting is set before state queries, and Up only after configuration is
                // registered.
                ControllerHelper.SetSystemState(ctrl, SystemState.AfterStarting);
                RobApi.RobControllerState state = await connection.GetControllerState();

                // The system id is stored before any mapping, since handlers may look it up.
                ControllerHelper.SetSystemId(ctrl, connection.ControllerInfo.SystemId);

                // In NoRws state neither the switch to Auto nor mapping is attempted.
                if (state != RobApi.RobControllerState.NoRws)
                {
                    try
                    {
                        // A failure to switch to Auto is logged and the start continues.
                        await connection.VcPanel.SetOperatingMode(RobApi.RobControllerOperatingMode.Auto);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogException(ex);
                    }
                }

                // Motors-on is started without awaiting so it runs while configuration loads.
                var motorStateTask = connection.VcPanel.SetMotorState(true);

                // Configuration is loaded from the connection and registered before mapping, since
                // the mapping handlers and later queries read it through VcManager.
                VcConfigurationData cfgData = await VcConfigurationData.Load(connection);

                // when the config is loaded, we can register the ctrl in the VC manager
                VcManager.RegisterConfigData(ctrl, cfgData);

                // and then wait on the motorstate task
                if (motorStateTask != null)
                {
                    try
                    {
                        // Motors-on failures are logged only; the start still reaches Up.
                        await motorStateTask;
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogException(ex);
                    }
                }

                // Up is set even when the Auto switch or motors-on failed.
                ControllerHelper.SetSystemState(ctrl, SystemState.Up);

                // Mapping runs only for an unmapped controller, with at least one MapController
                // handler, and not in NoRws state.
                if (ctrl.MappingState != ControllerMappingState.Mapped
                    && MapController != null
                    && state != RobApi.RobControllerState.NoRws)
                {
                    MapControllerArgs args = new MapControllerArgs()
                    {
                        Ctrl = ctrl,
                        Mechs = mechanisms,
                        CheckBaseFrame = checkBaseFrame,
                        RestartNeeded = false,
                        IgnoreLibraryCheck = false
                    };

                    // Handlers run synchronously and may set RestartNeeded on the shared args.
                    MapController(args);

                    if (args.RestartNeeded)
                    {
                        // Restarting is set so the disconnect caused by the restart below is not
                        // reported as unexpected.
                        ControllerHelper.SetSystemState(ctrl, SystemState.Restarting);

                        await ctrl.GetControllerConnection().Mastership.ExecuteWithResourceAsync(RobApi.RobMastershipResource.Restart, async () =>
                        {
                            // The handler is detached so the reconnect does not start a second
                            // AfterStart alongside the explicit one below.
                            connection.ConnectionStateChanged -= connection_ConnectionStateChanged;
                            // The restart block is released before restarting, and the field is
                            // cleared so finally does not dispose it twice.
                            blockRestartToken.Dispose();
                            blockRestartToken = null;
                            try
                            {
                                // reset-only without electrical push
                                ControllerHelper.SetSystemState(ctrl, SystemState.Restarting);
                                // A plain restart, which the inline note calls reset-only.
                                await connection.GetRobServices().Restart(RobApi.RobRestartMode.Restart);
                            }
                            finally
                            {
                                // Reattached in finally so tracking resumes even if the restart
                                // fails.
                                connection.ConnectionStateChanged += connection_ConnectionStateChanged;
                            }
                            // Runs the whole after-start sequence again inside the mastership
                            // callback, which blocks restarts again and can map, and restart,
                            // again.
                            await AfterStart(ctrl, connection, mechanisms, checkBaseFrame);
                        });
                    }
                }
            }
            finally
            {
                // Null when the restart path already released it.
                if (blockRestartToken != null)
                    blockRestartToken.Dispose();
            }
        }

        /// <summary>
        /// An async void handler, so all work sits in a try block: an escaping exception would
        /// otherwise be raised on the synchronization context.
        /// </summary>
        async void connection_ConnectionStateChanged(object sender, EventArgs e)
        {
            try
            {
                var conn = sender as RobApi.RobControllerConnection;
                var activeStation = Station.ActiveStation;

                if (activeStation == null)
                    return;

                // The controller is found by reference equality of its connection with the sender,
                // in the active station only.
                var ctrl = activeStation.Irc5Controllers.FirstOrDefault(c => c.GetControllerConnection() == conn);
                if (ctrl == null)
                    return;

                // A reconnect runs AfterStart with no mechanisms and base frame checking on, under
                // the station operation lock.
                if (conn.IsConnected)
                {
                    using (StationOperation.Lock(block: false))
                    {
                        await AfterStart(ctrl, conn, null, true);
                    }
                }
                else
                {
                    // A disconnect always unmaps a mapped controller.
                    if (ctrl.MappingState == ControllerMappingState.Mapped)
                        ControllerHelper.SetMappingState(ctrl, ControllerMappingState.NotMapped);
                    // Only a disconnect outside a restart is reported as UnexpectedShutdown.
                    if (ctrl.SystemState != SystemState.Restarting)
                        ControllerHelper.SetSystemState(ctrl, SystemState.UnexpectedShutdown);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <inheritdoc />
        public static event Action<RsIrc5Controller> Irc5ControllerAdded;

        /// <inheritdoc />
        public static event Action<RsIrc5Controller> Irc5ControllerRemoved;

        /// <inheritdoc />
        public static event Action<MapControllerArgs> MapController;

        /// <inheritdoc />
        public void OnAddController(DRAVEVIO.Robotics.RobotStudio.Stations.RsIrc5Controller ctrl)
        {
            // add ctrl to SimulatorConfiguration
            foreach (SimulationConfiguration simCfg in (ctrl.Parent as Station).SimulationConfigurations)
            {
                // The controller is added to every simulation configuration of its parent, which
                // must be a Station.
                simCfg.SimulatedObjects.Add(ctrl);
            }

            // Registration with VcManager happens before Irc5ControllerAdded handlers run.
            VcManager.RegisterController(ctrl);

            // Handlers run synchronously on the calling thread.
            if (Irc5ControllerAdded != null)
                Irc5ControllerAdded(ctrl);
        }

        /// <inheritdoc />
        public async Task OnRemoveController(DRAVEVIO.Robotics.RobotStudio.Stations.RsIrc5Controller ctrl)
        {
            // Both are read before anything is removed, since later steps remove the controller.
            RobApi.RobControllerConnection conn = ctrl.GetControllerConnection();
            // The reference is looked up by the controller's system id and may be null.
            ControllerObjectReference ctrlRef = ControllerManager.ControllerReferences[ctrl.SystemId];

            // shutdown controller
            if (conn != null && ctrlRef != null)
            {
                // The station controller is shut down only when both connection and reference
                // exist.
                await ControllerManagerInternal.RemoveStationController(ctrlRef);
            }

            // remove substructure objects
            ControllerHelper.RemoveIrc5ControllerFromStation(ctrl);

            // remove from manager
            if (conn != null && ctrlRef != null)
            {
                // VcManager shutdown and unregistration happen after the substructure is removed,
                // and only when both connection and reference exist.
                await VcManager.ShutdownController(ctrl);
                VcManager.UnregisterController(ctrl);
            }

            if (conn != null)
            {
                // Detached last, so the handler stays attached during the shutdown steps above.
                conn.ConnectionStateChanged -= connection_ConnectionStateChanged;
            }

            // Handlers see a controller that is already removed and unregistered.
            if (Irc5ControllerRemoved != null)
                Irc5ControllerRemoved(ctrl);
        }

        /// <summary>
        /// Returns true if specified name is a valid Rapid identifier.
        /// </summary>
        /// <param name="name">The Rapid identifier.</param>
        public bool IsValidRapidName(string name)
        {
            // Delegates to the shared Rapid language rules.
            return RapidLanguageUtils.IsValidRapidName(name);
        }

        /// <summary>
        /// Returns true if specified character is a valid character in Rapid language.
        /// </summary>
        /// <param name="character">The character.</param>
        public bool IsValidRapidCharacter(char character)
        {
            // Delegates to the shared Rapid language rules.
            return RapidLanguageUtils.IsValidRapidCharacter(character);
        }

        /// <inheritdoc />
        public void DeleteModule(RsIrc5Controller ctrl, string taskName, String moduleName)
        {
            var client = ctrl.GetControllerConnection();
            // Waits synchronously through PumpingWait until the module is deleted; the controller
            // must have a connection.
            client.Rapid.DeleteModule(taskName, moduleName).PumpingWait();
        }

        /// <inheritdoc />
        public bool EnsureTemporaryProcedure(RsTask task, ref string moduleBaseName, ref string procedureBaseName)
        {
            // Any missing task name or empty base name gives false, leaving both ref values
            // unchanged.
            if (task == null ||
                string.IsNullOrEmpty(task.Name) ||
                string.IsNullOrEmpty(moduleBaseName) ||
                string.IsNullOrEmpty(procedureBaseName))
            {
                return false;
            }
            if (!IsValidRapidName(moduleBaseName))
            {
                return false;
            }
            if (!IsValidRapidName(procedureBaseName))
            {
                return false;
            }
            // The task must belong to a controller with a connection.
            var ctrl = task.Parent as RsIrc5Controller;
            if (ctrl == null) return false;

            var client = ctrl.GetControllerConnection();
            if (client == null) return false;

            // atm. first we create the module, trying to ensure its unique in the task
            var modName = CreateUniqueNameInTask(task, moduleBaseName);
            // The module name is made unique across the whole task before the module is ensured;
            // the call waits synchronously.
            var createModuleResult = RobotStudio.Services.Rapid.RapidModuleTools.EnsureModuleExists(client, task.Name, modName).PumpingResult();
            if (!createModuleResult.Success)
            {   // failed creating module, bad
                return false;
            }

            // phase 2; create procedure in the module
            var procName = CreateUniqueNameInTask(task, procedureBaseName);
            string taskBlockUrl = string.Format("RAPID/{0}", task.Name);
            string fullModuleUrl = string.Format("{0}/{1}", taskBlockUrl, modName);
            var createProcResult = RobotStudio.Services.Rapid.RapidModuleTools.EnsureProcedureExists(client, task.Name, modName, procName).PumpingResult();
            // On success both ref parameters receive the names actually used.
            if (createProcResult.Success)
            {   // ok!
                moduleBaseName = modName;
                procedureBaseName = procName;
            }
            else
            {   // failed creating procedure; delete module and exit!
                // On failure the just-ensured module is deleted and the ref parameters keep their
                // input values.
                client.Rapid.DeleteModule(task.Name, modName).PumpingWait();
            }
            return createProcResult.Success;
        }


        /// <inheritdoc />
        public string CreateUniqueNameInTask(RsTask task, string declarationBaseName)
        {
            // Invalid input yields an empty string rather than an exception.
            if (task == null || task.Name == null ||
                string.IsNullOrEmpty(declarationBaseName))
            {
                return "";
            }

            if (!IsValidRapidName(declarationBaseName))
            {
                return "";
            }

            var ctrl = task.Parent as RsIrc5Controller;
            if (ctrl == null) return "";

            var client = ctrl.GetControllerConnection();
            if (client == null) return "";

            // Searches are rooted at this task block and are recursive, so names in every module
            // of the task count.
            var taskBlockUrl = string.Format("RAPID/{0}", task.Name);

            //List all symbols that have the same name in this task (including modules in task)
            var symbolsExacts = new RobApi.RobSymbolSearchProperties
            {
                SymbolTypes = RobApi.RobSymbolType.Any,
                SearchMethod = RobApi.RobSymbolSearchMethod.ExactMatch,
                Recursive = true,
                BlockUrl = taskBlockUrl,
                RegEx = declarationBaseName,
            };
            // Exact-match search over every symbol type; the call waits synchronously.
            var exactSymbols = client.Rapid.SearchSymbols(symbolsExacts).PumpingResult();

            string procedureName = declarationBaseName;

            // An unused base name is returned unchanged.
            if (exactSymbols.Length == 0)
            {
                //no symbol with the given name exists!
                return procedureName;
            }

            // Up to 999 numbered candidates are tried, one synchronous search each.
            const int maxAttempts = 1000;

            var baseLen = declarationBaseName.Length;
            var sansNumLen = procedureName.Length;
            for (int i = 1; i < maxAttempts; ++i)
            {
                // Length is checked only at the first attempt and every tenth, the points where
                // the suffix gains a digit.
                if (i % 10 == 0 || i == 1)
                {
                    //optimization going from e.g. A2 to A12 to 123 4 or 1234 to 12345 (to long) or 32 to 321 (to long) is trashing, so this tries to stop it if possible!
                    if (procedureName.Length == 32)
                    {
                        // A 32-character name loses its first character so the name stays at 32
                        // once the longer suffix is added.
                        procedureName = procedureName.Substring(1);
                        sansNumLen--;
                        baseLen--;
                    }
                }


                // The number is inserted after the base and the old number is cut off: with base
                // proc, attempt 2 turns proc1 into proc21 then proc2, and attempt 10 turns proc9
                // into proc10.
                var testString = procedureName.Insert(sansNumLen, i.ToString());
                var cnLen = baseLen + i.ToString().Length;
                var remLen = testString.Length - cnLen;
                procedureName = testString.Remove(cnLen, remLen);
                symbolsExacts.RegEx = procedureName;
                exactSymbols = client.Rapid.SearchSymbols(symbolsExacts).PumpingResult();
                // The first candidate with no exact match is returned.
                if (exactSymbols.Length == 0)
                {
                    //no symbol with the given name exists!
                    return procedureName;
                }
            }

            //out of options, bad!
            return string.Empty;
        }

        /// <inheritdoc />
        public bool IsActivationAllowed(RsMechanicalUnit mechUnit)
        {
            // An already active unit is reported as not allowed.
            if (mechUnit.ActivationMode == MechanicalUnitActivationMode.Active)
            {
                return false;
            }

            var ctrl = mechUnit.Parent as RsIrc5Controller;
            if (ctrl == null)
            {
                return false;
            }

            // Only currently active units can conflict.
            var mechUnits = ctrl.MechanicalUnits
                .Where(mu => mu.ActivationMode == MechanicalUnitActivationMode.Active)
                .ToArray();

            // Without configuration data nothing can be checked and false is returned.
            var configData = VcManager.GetConfigData(ctrl);
            if (configData == null)
            {
                return false;
            }
            var configMechUnitsData = configData.ExternalAxisData.MechUnitDatas;
            // This unit's drive systems come from its entry in the external axis configuration.
            var driveSystems = configMechUnitsData.FirstOrDefault(mud => mud.MechUnitName == mechUnit.Name).DriveSystems;

            if (driveSystems == null)
            {
                return false;
            }

            // Any active unit that shares a drive system with this one makes activation not
            // allowed.
            for (int i = 0; i < mechUnits.Count(); ++i)
            {
                for (int j = 0; j < configMechUnitsData.Count; ++j)
                {
                    if (mechUnits[i].Name == configMechUnitsData[j].MechUnitName)
                    {
                        for (int k = 0; k < driveSystems.Count(); ++k)
                        {
                            for (int l = 0; l < configMechUnitsData[j].DriveSystems.Count(); ++l)
                            {
                                if (driveSystems[k] == configMechUnitsData[j].DriveSystems[l])
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            // Any active unit that shares a logical axis with this one also blocks activation.
            if (mechUnits.SelectMany(am => am.GetLogicalAxis()).Any(logicalAxis => mechUnit.GetLogicalAxis().Contains(logicalAxis)))
            {
                return false;
            }

            // True only when no conflict was found.
            return true;
        }

        /// <inheritdoc />
        public async Task SetMechUnitActivationModeAsync(RsMechanicalUnit mechUnit, MechanicalUnitActivationMode mode)
        {
            var ctrl = mechUnit.Parent as RsIrc5Controller;
            var conn = ctrl.GetControllerConnection();

            // Held under the Motion mastership resource; errors while acquiring it are not caught
            // here.
            await conn.Mastership.ExecuteWithResourceAsync(RobApi.RobMastershipResource.Motion, async () =>
            {
                try
                {
                    // Active maps to Active and any other mode to Deactivated; errors from the
                    // mode change are swallowed.
                    await conn.Motion.SetMechUnitMode(mechUnit.Name, mode == MechanicalUnitActivationMode.Active ? RobApi.RobMechUnitMode.Active : RobApi.RobMechUnitMode.Deactivated);
                }
                catch (Exception)
                {
                    // ignore it since there might not be a connection
                }
            });
        }

        private async Task ChangeActivationOfMechanicaUnitsWithSharedDriveUnit(RsMechanicalUnit mechUnit, MechanicalUnitActivationMode mode)
        {
            var ctrl = mechUnit.Parent as RsIrc5Controller;
            var conn = ctrl.GetControllerConnection();

            var configData = VcManager.GetConfigData(ctrl);
            // Names come from the configuration's shared drive list for this unit.
            string[] sharedDrives = configData.GetSharedDriveModuleRobotNames(mechUnit.Name);

            // All units change mode under one Motion mastership; unlike
            // SetMechUnitActivationModeAsync, errors propagate to the caller.
            await conn.Mastership.ExecuteWithResourceAsync(RobApi.RobMastershipResource.Motion, async () =>
            {
                foreach (string i in sharedDrives)
                {
                    // Active maps to Active and every other mode, Simulated included, to
                    // Deactivated.
                    await conn.Motion.SetMechUnitMode(i, mode == MechanicalUnitActivationMode.Active ? RobApi.RobMechUnitMode.Active : RobApi.RobMechUnitMode.Deactivated);
                }
            });
        }

        /// <summary>
        /// Associates a Mechanism to one or more Mechanical Units in the controller data structures
        /// </summary>
        /// <param name="ctrl">The controller</param>
        /// <param name="mechanism">The mechansim instance to associate</param>
        /// <param name="mechUnitNames">The mechanical unit names to associate the mechanism with</param>
        public MappingResult AssociateMechanismWithMechanicalUnits(RsIrc5Controller ctrl, Mechanism mechanism, string[] mechUnitNames, bool updateTransform)
        {
            MappingResult result = new MappingResult();

            // Null ctrl or mechanism throws; mechUnitNames must not be null either.
            if (ctrl == null || mechanism == null)
            {
                throw new ArgumentNullException();
            }
            
            // A name not found only sets the failure reason; the mapping below still runs with
            // every name.
            if (!mechUnitNames.All(muname => ctrl.MechanicalUnits.FirstOrDefault(mu => mu.Name == muname) != null))
            {
                result.Reason = MappingFailureReason.MechanicalUnitNotFound;
            }
            
            // The mapping is recorded in VcManager; updateTransform is passed through unchanged.
            VcManager.AddMechInstance_MechUnitMapping(ctrl, mechanism, mechUnitNames, updateTransform);

            // A result with the reason unset means every name was found.
            return result;
        }

        /// <summary>
        /// Changes a Mechanism in the already mapped Mechanical Units in the controller data structures
        /// </summary>
        /// <param name="ctrl">The controller</param>
        /// <param name="mechanism">The mechansim instance to change to</param>
        /// <param name="mechUnitNames">The mechanical unit names to associate the mechanism with</param>
        public MappingResult ChangeMechanismInMechanicalUnits(RsIrc5Controller ctrl, Mechanism mechanism, string[] mechUnitNames)
        {
            MappingResult result = new MappingResult();

            // Same argument rules as AssociateMechanismWithMechanicalUnits.
            if (ctrl == null || mechanism == null)
            {
                ArgumentNullException ax = new ArgumentNullException();
                throw ax;
            }
            if (!mechUnitNames.All(muname => ctrl.MechanicalUnits.FirstOrDefault(mu => mu.Name == muname) != null))
            {
                result.Reason = MappingFailureReason.MechanicalUnitNotFound;
            }
            // The change is made in VcManager even when a name was not found.
            VcManager.ChangeMechanismInMechUnits(ctrl, mechanism, mechUnitNames);

            // Update the controller state
            List<Mechanism> mechanismList = new List<Mechanism>();
            // Collects each distinct mechanism of the controller's units in the order first seen.
            foreach (RsMechanicalUnit mechUnit in ctrl.MechanicalUnits)
            {
                if (!mechanismList.Contains(mechUnit.Mechanism))
                {
                    mechanismList.Add(mechUnit.Mechanism);
                }
            }

            // Remapping skips base frame checking and the library check.
            var mapArgs = new MapControllerArgs()
            {
                Ctrl = ctrl,
                Mechs = mechanismList,
                CheckBaseFrame = false,
                RestartNeeded = false,
                IgnoreLibraryCheck = true
            };
            // Raised only when there are handlers.
            MapController?.Invoke(mapArgs);

            return result;
        }

        /// <inheritdoc />
        public Task<FwdSolution> GetCalculatedPositionFromJoints(RsMechanicalUnit mechUnit, double[] jointValues, Matrix4 toolMat, bool bFixedObject, bool bSilentLog)
        {
            // The parent must be an RsIrc5Controller with a connection; there is no null check.
            var conn = (mechUnit.Parent as DRAVEVIO.Robotics.RobotStudio.Stations.RsIrc5Controller).GetControllerConnection();

            RobApi.RobJointTarget jt = RobApiHelper.ConvertToJointTarget(jointValues);
            RobApi.RobTypePose tooldata = RobApiHelper.ConvertPose(toolMat);

            // For multiaxis robots the direct conversion is replaced by the mapping through
            // logical axes.
            if (mechUnit.Mechanism.MultiAxisRobot)
            {
                jt = GetMechUnitsJointValuesForMultiAxisRobot(mechUnit, jointValues);
            }

            return conn.VcKinematics.GetCalculatedPositionFromJoints(mechUnit.Name, jt, tooldata, bFixedObject, bSilentLog).ContinueWith(t =>
            {
                // Without a value, or with a target RobApiHelper rejects, the result is a new
                // FwdSolution whose Valid is not set here.
                if (!t.Result.HasValue || !t.Result.HasValue)
                    return new FwdSolution();
                RobApi.RobTarget outTarget = t.Result.Value;
                if (!RobApiHelper.IsValidRobTarget(outTarget))
                    return new FwdSolution();

                FwdSolution ret = RobApiHelper.ConvertSolution(outTarget);
                // Valid is set only after a successful conversion.
                ret.Valid = true;
                return ret;
            });
        }

        /// <summary>
        /// Forces the auto condition reset setting to NO, logging any failure without stopping the
        /// connection setup.
        /// </summary>
        private async Task EnsureNoAutoConditionReset(RobApi.RobControllerConnection conn)
        {
            // Ignore errors. It was not possible to set the "auto_cond_reset" attribute to "NO" in the SYS system instance.
            // To make show_cond and Info Stream work again, add a parameter "auto_coll_reset" with value "NO" to the controller properties in CUSTOM.EIO.
            // A reboot of the virtual controller is needed after such a change.
            try
            {
                // If "auto_cond_reset" has been set in CUSTOM.EIO,
                // then it is not possible to set value manually in SYS!
                string autoCondResetValue = await conn.Configuration.TryGetAttributeValue("SYS", "AUTO_COND_RESET", "AllDebugSettings", "reset");
                // A null or different value, compared case-insensitively, leads to the write.
                if (string.Compare(autoCondResetValue, "NO", StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    // The write runs under the Configuration mastership resource.
                    await conn.Mastership.ExecuteWithResourceAsync(RobApi.RobMastershipResource.Configuration, async () =>
                    {
                        await conn.Configuration.SetAttributeValue("SYS", "AUTO_COND_RESET", "AllDebugSettings", "reset", "NO");
                    });
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex, false);
            }
        }

        public string GetRobotType(RsMechanicalUnit mechUnit)
        {
            // Returns an empty string when the parent is not an RsIrc5Controller.
            var ctrl = mechUnit.Parent as DRAVEVIO.Robotics.RobotStudio.Stations.RsIrc5Controller;
            if (ctrl == null)
                return "";
            var conn = ctrl.GetControllerConnection();
            var configData = VcManager.GetConfigData(ctrl);
            // Needs configuration data registered for the controller.
            return configData.GetRobotType(configData.GetRobotSingleName(mechUnit.Name));
        }

        /// <summary>
        /// Unlike the overload with pCfg, this one has no connection or configuration checks and no
        /// integrated unit handling, so both must exist.
        /// </summary>
        public Task<double[]> GetInverseKinematics(RsMechanicalUnit mechUnit, Matrix4 pose, int nJoints, double[] refValues, Matrix4 toolMat, bool bFixedObject, bool bSilentLog)
        {
#pragma warning disable 162

            var ctrl = mechUnit.Parent as RsIrc5Controller;
            if (ctrl == null)
                return Task.FromResult<double[]>(null);
            var conn = ctrl.GetControllerConnection();
            var configData = VcManager.GetConfigData(ctrl);
            int[] logAxisMapping = configData.GetLogicalAxis(mechUnit.Name);

            // The target is built without configuration values.
            RobApi.RobTarget pos = RobApiHelper.ConvertTarget(pose);
            RobApi.RobJointTarget refTarget = new RobApi.RobJointTarget();
            if (refValues != null)
            {
                int refIdx = 0;
                // refValues are packed into mapped robot axes exactly as in the other overload.
                if (refIdx < refValues.Length && logAxisMapping.Length > 0 && logAxisMapping[0] != -1) refTarget.robax.rax_1 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 1 && logAxisMapping[1] != -1) refTarget.robax.rax_2 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 2 && logAxisMapping[2] != -1) refTarget.robax.rax_3 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 3 && logAxisMapping[3] != -1) refTarget.robax.rax_4 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 4 && logAxisMapping[4] != -1) refTarget.robax.rax_5 = (float)refValues[refIdx++];
                if (refIdx < refValues.Length && logAxisMapping.Length > 5 && logAxisMapping[5] != -1) refTarget.robax.rax_6 = (float)refValues[refIdx++];
            }

            RobApi.RobTypePose tooldata = RobApiHelper.ConvertPose(toolMat);
            // Uses the pose-based solver, with logging enabled unless silent.
            return conn.VcKinematics.GetCalculatedJointsFromPose(mechUnit.Name, pos, refTarget, tooldata, bFixedObject, !bSilentLog).ContinueWith(t =>
            {
                // No value gives a null array.
                if (!t.Result.HasValue)
                    return null;

                RobApi.RobJointTarget jt = t.Result.Value;
                double[] jvalues = new double[nJoints];
                int jointIdx = 0;
                // Outputs are filled in mapping order, skipping -1 axes; unfilled slots stay 0.
                if (jointIdx < nJoints && logAxisMapping.Length > 0 && logAxisMapping[0] != -1) jvalues[jointIdx++] = jt.robax.rax_1;
                if (jointIdx < nJoints && logAxisMapping.Length > 1 && logAxisMapping[1] != -1) jvalues[jointIdx++] = jt.robax.rax_2;
                if (jointIdx < nJoints && logAxisMapping.Length > 2 && logAxisMapping[2] != -1) jvalues[jointIdx++] = jt.robax.rax_3;
                if (jointIdx < nJoints && logAxisMapping.Length > 3 && logAxisMapping[3] != -1) jvalues[jointIdx++] = jt.robax.rax_4;
                if (jointIdx < nJoints && logAxisMapping.Length > 4 && logAxisMapping[4] != -1) jvalues[jointIdx++] = jt.robax.rax_5;
                if (jointIdx < nJoints && logAxisMapping.Length > 5 && logAxisMapping[5] != -1) jvalues[jointIdx++] = jt.robax.rax_6;
                return jvalues;
            });
#pragma warning restore 162
        }

        public int GetArmAngleReferenceDirection(RsMechanicalUnit mechUnit)
        {
            var configData = VcManager.GetConfigData(mechUnit);
            VcConfigurationData.CfgRobot robotData;
            // -1 when the robot is not found in configuration data.
            if (!configData.Robots.TryGetValue(mechUnit.GetRobotSingleName(), out robotData))
                return -1;
            return robotData.ArmAngleRefDirection;
        }

        public bool GetUseOldArmAngleDefinition(RsMechanicalUnit mechUnit)
        {
            var configData = VcManager.GetConfigData(mechUnit);
            VcConfigurationData.CfgRobot robotData;
            // False when the robot is not found in configuration data.
            if (!configData.Robots.TryGetValue(mechUnit.GetRobotSingleName(), out robotData))
                return false;
            return robotData.UseOldArmAngleDefinition;
        }

        public bool IsConveyorMechUnit(RsMechanicalUnit mechUnit)
        {
            var configData = VcManager.GetConfigData(mechUnit);

            // Missing configuration data gives a null type, which matches neither conveyor value.
            var type = configData?.GetMechUnitBaseFrameType(mechUnit.Name);
            // Both conveyor base frame types count as conveyors.
            if (type == RobApi.RobBaseFrameType.Conveyor || type == RobApi.RobBaseFrameType.ConveyorWithPos)
            {
                return true;
            }
            return false;
        }
    }
}
