using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Project;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.API;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Data.ProgramModel.ProgramData;
using RobotStudio.Services.RobApi.Data.ProgramModel.Tasks;
using RobotStudio.Services.RobApi.Desktop;
using RobotStudio.Services.RobApi.Exceptions;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Systems;
using RobotStudio.Services.Systems.Data.Controls.SystemOverview.BackupController;
using SystemState = DRAVEVIO.Robotics.RobotStudio.Stations.SystemState;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RobotStudio.Services.Controller
{
    /// <summary>
    /// A Virtual Controller.
    /// </summary>
    public static class VcManager
    {
        #region PublicMembers

        private static DataRecorderControllerSource _dataRecorderSource;

        static VcManager()
        {
            _dataRecorderSource = new DataRecorderControllerSource("RobotStudio.ControllerSource");
            Simulator.DataRecorder.Sources.Add(_dataRecorderSource);
        }

        /// <summary>
        /// A one time initialization method of VcManager.
        /// </summary>
        public static void Init()
        {
            //this called just so that VcManager is initialized.
            //this is to ensure that AfterLoad is called in Simulator.
            //-otherwise we are at the mercy of the RRC loading first,
            //and if there is no RRC, then VC is pretty much useless...
        }

        //only to be called by Station.AfterLoad
        internal static void AfterLoad(Station stn)
        {
            foreach (var c in stn.Irc5Controllers)
            {
                //register this guy
                RegisterController(c);

                var helper = GetSimHelper(c);

                // Go through all mechunits and add them to the helper
                foreach (var mechUnit in c.MechanicalUnits)
                {
                    var mech = mechUnit.Mechanism;
                    if (!String.IsNullOrEmpty(mechUnit.Name) && mech != null)
                    {
                        helper.AddMechUnitMapping(mechUnit.Name, mech);
                    }
                }
                
                // set Task frames
                // do only for non-identity transforms
                Matrix4 ctrlWorld = c.GetControllerWorld(); //by convention controller world is good enough.
                Mechanism mechMoving = c.GetMechMovingControllerWorld();

                if (!ctrlWorld.IsIdentity() || mechMoving != null)
                {               
                    foreach (var t in c.Tasks)
                    {
                        if (!ctrlWorld.IsIdentity())
                        {
                            //OPTIMIZED - set only for tasks that are not yet anchored.
                            if (t.Frame.IsIdentity())
                            {
                                t.SetTaskFrame(ctrlWorld);
                            }
                        }

                        //anchor the mech in the task.
                        if (mechMoving != null && t.GetMechanismMovingTaskFrame() == null)
                        {
                            t.SetMechanismMovingTaskFrame(mechMoving);
                        }
                    }
                }
            }
        }

        //only to be called by Station.BeforeClose
        internal static void BeforeClose(Station stn)
        {
            //do it in a task so that we don't block the UI during close.

            //close controller connection
            Task.WhenAll(stn.Irc5Controllers.Select(c => BeforeClose(c))).PumpingWait();

            //start the shutdown and return
            _pendingShutdowns = stn.Irc5Controllers.Select(c => ShutdownController(c)).ToList();
        }

        /// <summary>
        /// Wait for all controllers to shutdown.
        /// </summary>
        /// <returns></returns>
        public static async Task WaitForPendingShutdowns()
        {
            if (_pendingShutdowns != null && _pendingShutdowns.Count > 0)
            {
                await Task.WhenAll(_pendingShutdowns);
                _pendingShutdowns = null;
            }
        }

        private static async Task BeforeClose(RsIrc5Controller ctrl)
        {
            //remove from the controller manager
            var cref = ControllerManager.ControllerReferences[ctrl.SystemId];
            if (cref != null)
            {
                await ControllerManagerInternal.RemoveStationController(cref);
            }

            //Lastly unregister this guy from own reg when everything else is done. Unregister will dispose helper.
            UnregisterController(ctrl);
        }

        #endregion PublicMembers


        #region ControllerRegistration

        /// <summary>
        /// Holds the registration data for a controller
        /// </summary>
        private class VcRegistrationData
        {
            public VcSimHelper SimHelper;
            public VcConfigurationData ConfigData;
        }

        //reg map
        static Dictionary<RsIrc5Controller, VcRegistrationData> _vcRegMap = new Dictionary<RsIrc5Controller, VcRegistrationData>();

        internal static void RegisterController(RsIrc5Controller ctrl)
        {
            _vcRegMap.Add(ctrl, new VcRegistrationData { SimHelper = new VcSimHelper(ctrl) });
        }

        /// <summary>
        /// Registers a config data which will be used for a controller. This method can be called multiple times with different
        /// configdatas to set the controller to a valid state where the simulator can read arguments from the controller.
        /// </summary>
        /// <param name="ctrl">The controller.</param>
        /// <param name="configData">The new configdata.</param>
        public static void RegisterConfigData(RsIrc5Controller ctrl, VcConfigurationData configData)
        {
            if (!_vcRegMap.ContainsKey(ctrl))
            {
                //very unlikely situation :)
                RegisterController(ctrl);
            }

            {
                _vcRegMap[ctrl].ConfigData = configData;
                //invalidate wobjs so that they become orange.

                foreach (RsDataDeclaration wobj in ctrl.Tasks.SelectMany(t => t.FindDataDeclarationsByType(typeof(RsWorkObject))))
                {
                    GfxEvents.InvalidateAttachment(wobj as IGfxObject);
                }
            }
        }

        /// <summary>
        /// Gets the configuration data for virtual controller
        /// </summary>
        /// <param name="ctrl"></param>
        /// <returns></returns>
        public static VcConfigurationData GetConfigData(RsIrc5Controller ctrl)
        {
            if (ctrl == null)
                return null;

            return _vcRegMap.ContainsKey(ctrl) ? _vcRegMap[ctrl].ConfigData : null;
        }

        /// <summary>
        /// Gets the controller configuration data, if not exist return null.
        /// </summary>
        /// <param name="mechUnit">RsMechanicalUnit object.</param>
        /// <returns>Returns controller configuration data. </returns>
        public static VcConfigurationData GetConfigData(RsMechanicalUnit mechUnit)
        {
            var ctrl = (RsIrc5Controller)mechUnit.Parent;
            return GetConfigData(ctrl);
        }

        /// <summary>
        /// RAPID Shutdown will be execute when the controller status is running, otherwise return.
        /// </summary>
        /// <param name="irc5Controller">IRC5 Controller</param>
        /// <returns>((Task)</returns>
        public static async Task ShutdownController(RsIrc5Controller irc5Controller)
        {
            if (irc5Controller.SystemState == SystemState.Error)
                return;

            try
            {
                // Set state to emulating shutdown
                irc5Controller.SetSystemState(SystemState.ShuttingDown);

                //shut down
                await RobVcFactory.StopVC(irc5Controller.SystemId, true);

                // Set final state
                irc5Controller.SetSystemState(SystemState.Error);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Unregister a controller
        /// </summary>
        /// <param name="ctrl">The controller</param>
        public static void UnregisterController(RsIrc5Controller ctrl)
        {
            VcRegistrationData data;
            if (_vcRegMap.TryGetValue(ctrl, out data))
            {
                data.SimHelper.Dispose();
                _vcRegMap.Remove(ctrl);   
            }
        }

        #endregion ControllerRegistration

        /// <summary>
        /// Get the simhelper for a controller
        /// </summary>
        /// <param name="irc5ctrl">Controller, or Null if no such controller exist.</param>
        /// <returns></returns>
        internal static VcSimHelper GetSimHelper(RsIrc5Controller irc5ctrl)
        {
            VcRegistrationData data = null;
            if (_vcRegMap.TryGetValue(irc5ctrl, out data))
                return data.SimHelper;
            else
                return null;
        }

        #region ControllerMisc

        /// <summary>
        /// Called whenever the RAPID state of the controller changes.
        /// </summary>
        public static event Action<RsIrc5Controller, RobControllerExecutionState> ExecutionStateChanged;

        /// <summary>
        /// Fire event on a state change
        /// </summary>
        /// <param name="ctrl">Controller</param>
        /// <param name="state">State</param>
        internal static void OnExecutionStateChange(RsIrc5Controller ctrl, RobControllerExecutionState state)
        {
            ExecutionStateChanged?.Invoke(ctrl, state);
        }

        /// <summary>
        /// Check if the base frame setting is up to date.
        /// The basic assumption is that the base frame setting is calibrated based on the position of the corresponding joint matching with logical axes.
        /// </summary>
        /// <param name="irc5ctrl">IRC5 Controller</param>
        /// <param name="mechanism">Mechanisim object</param>
        /// <returns>(bool)</returns>
        public static bool IsBaseFrameUpdated(RsIrc5Controller irc5ctrl, Mechanism mechanism)
        {
            // The project dirty flag is sampled before the check because the check moves joints to
            // the home position and back, which would otherwise leave a clean station marked as
            // having unsaved changes.
            bool wasDirty = irc5ctrl.ContainingProject.IsDirty;
            bool res = IsBaseFrameUpdatedInternal(irc5ctrl, mechanism);

            // We might have changed the mechanisms joint values to find the current position: 
            // if the document is was dirty before, we will mark it as dirty again
            // Otherwise we want to reset the dirty flag to false, to avoid unsaved changes message box when closing station
            if (!wasDirty)
            {
                (irc5ctrl.ContainingProject as Station).ResetDirtyFlag();
            }

            return res;
        }

        static bool IsBaseFrameUpdatedInternal(RsIrc5Controller irc5ctrl, Mechanism mechanism)
        {
            if (irc5ctrl == null || mechanism == null)
                return false;
            RsTask task = mechanism.Task;
            if (task == null)
                return false;

            // A mechanism with no joints has nothing that could drift from its base frame, so it
            // counts as up to date without any matrix comparison.
            double[] modelJointValues = mechanism.GetJointValues();
            if (modelJointValues.Length == 0)
                return true;

            // backup the model joint values
            double[] jointValues = mechanism.GetJointValues();

            // Set all joints to their model positions (Home position)
            // Note: These are known positions (zero position for robots)
            double[] currJointValues = mechanism.GetHomePosition();
            // An empty home position leaves the joints where they are, so the comparison below
            // then runs against the current pose instead of home.
            if (currJointValues.Length > 0)
                mechanism.SetJointValues(currJointValues, false);

            //the true position (actual position) of the Mechanism: this is the assumption made by Station
            //- Station calculates the GlobalMatrix by computing kinematics (Fwd/Reverse/Linear etc.)
            Matrix4 mechtrue = mechanism.Transform.GlobalMatrix;

            // Create the list of mech unit names
            List<string> strings = new List<string>();
            // Initialize to identity
            Matrix4 baseFrame = Matrix4.Identity;
            bool res = false;

            // Go through all the mech units connected to the mechanism
            foreach (RsMechanicalUnit mu in irc5ctrl.MechanicalUnits)
            {
                // Do manipulator - single combinations
                if (mu.Mechanism == mechanism)
                {
                    // Add to the list
                    strings.Add(mu.Name);
                    // Check if the base frame is moved and if so then update the calibration position
                    RsMechanicalUnit baseFrameMovedBy = mu.GetBaseFrameMovedBy();
                    // Only a positioner moving the base frame is checked here, and only by
                    // translation; any mismatch returns early after the joints are put back.
                    if (baseFrameMovedBy != null && baseFrameMovedBy.MechanicalUnitType == MechanicalUnitType.Positioner)
                    {
                        // A positioner - calculate km for the positioner including corrected calib pos
                        // First get the position of the mechunit
                        Mechanism mech = baseFrameMovedBy.Mechanism;
                        // An identity corrected calibration position is treated as meaning there
                        // is no calibration, so the model base frame takes its place; the same
                        // fallback appears wherever a calibration position is read.
                        Matrix4 calibPos = mech.GetCorrectedCalibrationPosition(0);
                        if (calibPos.IsIdentity())
                            calibPos = mech.ModelBaseFrame;
                        
                        // Take the mech global matrix times the calib pos
                        baseFrame = mech.Transform.GlobalMatrix * calibPos;
                        if (!AreEqual(mechtrue, baseFrame, true))
                        {
                            // Set the joint values back before leaving the function
                            mechanism.SetJointValues(jointValues, false);
                            return false;
                        }
                    }
                }
            }
            // We found mechanical units
            if (strings.Count > 0)
            {
                // Calculate KKM
                Matrix4 pos = CalculateMechPosition(irc5ctrl, strings.ToArray());
                // The mechunit position will be the task position * calcMechPos
                baseFrame = task.Frame * pos;
                // Are the two equal?
                res = AreEqual(mechtrue, baseFrame, false);
            }
            // Restore joint values
            mechanism.SetJointValues(jointValues, false);
            // The joints have already been restored before this return, so callers see the
            // mechanism in its original pose.
            return res;
        }

        /// <summary>
        /// Returns the flange calibration position, if present. Otherwise the matrix provided by the ModelBaseFrame property of the mechanism is returned.
        /// </summary>
        /// <param name="mechanicalUnit">RsMechanicalUnit object.</param>
        /// <param name="position">Reference to a Matrix4 object.</param>
        /// <returns>If successful true else false.</returns>
        public static bool GetCurrentMechUnitCalibPosition(RsMechanicalUnit mechanicalUnit, out Matrix4 position)
        {
            position = Matrix4.Identity;
            if (mechanicalUnit == null)
                return false;

            Mechanism mech = mechanicalUnit.Mechanism;
            if (mech == null)
                return false;

            // Index 0 is used for standard manipulators, and for other types whose mechanism has
            // exactly one active joint; otherwise the index is the joint that parents the default
            // flange.
            int index = 0;
            if (mechanicalUnit.MechanicalUnitType != MechanicalUnitType.StandardManipulator)
            {
                Flange? df = mechanicalUnit.GetDefaultFlange();
                if (!df.HasValue)
                    return false;

                //check if gennkin
                if (TryGetGenKinPosition(mechanicalUnit, out Matrix4 generalKinPosition))
                {
                    position = generalKinPosition;
                    return true;
                }

                if (mech.GetActiveJoints().Count() != 1)
                {
                    if (!mech.GetParentJoint(df.Value.Link, out index))
                        return false;
                }
            }
            Matrix4 calibPosition = mech.GetCorrectedCalibrationPosition(index);
            if (calibPosition.IsIdentity())
                calibPosition = mech.ModelBaseFrame;
            // Example: if the global matrix is a pure translation of (1, 0, 0) and the calibration
            // position is a translation of (0, 0, 0.5), the result is a translation of (1, 0,
            // 0.5).
            position = mech.Transform.GlobalMatrix * calibPosition;
            return true;
        }

        private static bool TryGetGenKinPosition(RsMechanicalUnit mechanicalUnit, out Matrix4 position)
        {
            position = Matrix4.Identity;
            Mechanism mech = mechanicalUnit.Mechanism;
            if (mech == null)
                return false;
            Matrix4 globalPosition = mech.Transform.GlobalMatrix;

            VcConfigurationData cfgData = VcManager.GetConfigData(mechanicalUnit.Parent as RsIrc5Controller);
            if (cfgData == null)
                return false;

            VcConfigurationData.CfgRobot robot;
            if (!cfgData.Robots.TryGetValue(mechanicalUnit.Name, out robot))
                return false;

            VcConfigurationData.RobotErrorModel errorModel = robot.ErrorModel;
            string robotTypeType = robot.RobotTypeType;
            // Both conditions must hold; a GEN_KIN robot with a non-nominal error model falls
            // through and is handled by the flange and joint path.
            if (errorModel == VcConfigurationData.RobotErrorModel.Nominal && robotTypeType == "GEN_KIN")
            {
                position = globalPosition * mech.ModelBaseFrame;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calculate kkine
        /// </summary>
        public static Matrix4 CalculateMechPosition(RsIrc5Controller irc5ctrl, string[] mechUnitNames)
        {
            //by design this function takes LDCS positions of all the joints and calculate final BaseFrame
            //A Robot in LDCS has base frame identity
            VcConfigurationData cfg = GetConfigData(irc5ctrl);
            RsMechanicalUnit manip = null;

            int numMechUnits = mechUnitNames.Length;
            //go through all passed mechunits
            foreach (var mechUnitName in mechUnitNames)
            {
                // Get the Mechunit of it 
                RsMechanicalUnit munit = null;
                foreach (RsMechanicalUnit mu in irc5ctrl.MechanicalUnits)
                {
                    var muname = mu.Name;
                    if (String.IsNullOrEmpty(muname))
                        continue;

                    // A unit matches either by its own name or by the robot single name the
                    // configuration maps it to, so callers may pass either form.
                    if (cfg.GetRobotSingleName(muname) == mechUnitName || muname == mechUnitName)
                    {
                        munit = mu;
                        break;
                    }                        
                }

                // The lookup throws on the first name that does not match, and no partial result
                // is returned.
                if (munit is null)
                    throw new ApplicationException("Mechanical Unit not found");            

                // = k1 * k2 * ... 
                //Here in this for loop we carry out calculate according to the MechanicalUnitType
                
                bool identityJoints = true;
                var mutype = munit.MechanicalUnitType;
                var mechan = munit.Mechanism;
                if (mechan == null)
                    throw new ApplicationException(); // We should have a valid mech!
          
                Matrix4 calibPos = mechan.ModelBaseFrame;
                Matrix4 baseFrame1 = munit.BaseFrame.Matrix;
                RobBaseFrameType baseFrameType = RobBaseFrameType.Default;

                // A lookup failure leaves the type at Default, so a unit missing from the
                // configuration is handled like a default base frame.
                try
                {
                    baseFrameType = cfg.GetMechUnitBaseFrameType(mechUnitName);
                }
                catch (Exception) { /*Happens with Activation Mode StandBy, mech unit not in config*/ }

                if (mutype == MechanicalUnitType.Positioner)
                {
                    int[] mechUnitJointIndex = munit.GetMechanismJointIndex();
                    // Use first joint index to find calib pos
                    if (ControllerHelper.GetNumMechUnitJoints(munit) > 0)
                    {
                        calibPos = mechan.GetCalibrationPosition(mechUnitJointIndex[0]);
                    }
                    if (calibPos.IsIdentity())
                        calibPos = mechan.ModelBaseFrame;
                }
                else if (mutype == MechanicalUnitType.Robot) //for robot we need base frame replaced by calib frame and current joint position
                {
                    //if type base frame is user then the robot has a base frame transformation
                    if (baseFrameType == RobBaseFrameType.Default || baseFrameType == RobBaseFrameType.AttachedWithCalib)
                    {
                        //get the base frame (not the compact frame, the base frame) that was used for calibration.
                        //and the calib position.

                        if (false == GetCalibFrameAndBaseFrameOfMechUnit(irc5ctrl, munit, mechan, out baseFrame1, out calibPos))
                        {
                            throw new ApplicationException();
                        }

                        // With several units the calculation is only finished here when both the
                        // calibration and base frames are non-identity; otherwise the loop goes on
                        // to the next unit.
                        if (numMechUnits > 1) //no need to do the adjustment if only one mechunit is to be solved.
                        {
                            //identity only if both matrices are identity
                            identityJoints = !calibPos.IsIdentity() && !baseFrame1.IsIdentity();
                        }

                    }
                }
                else if (mutype == MechanicalUnitType.StandardManipulator)
                {
                    //only for single - if single is base frame moved by positioner we need to calculate position in a different way.
                    string singleDummyName = cfg.GetBaseFrameMovedBy(mechUnitName);
                    if (!String.IsNullOrEmpty(singleDummyName))
                    {
                        // When a single's base frame is moved by another unit, the result comes
                        // from the mover's flange and ends the whole calculation at once.
                        if (CalculateMechPosition_BaseFrameMovedBy(irc5ctrl, mechan, singleDummyName, baseFrame1, out Matrix4 mkin))
                        {
                            return mkin;
                        }
                    }

                    // Be sure to base the calculation on the up to date calibrations position.                        
                    calibPos = mechan.GetCorrectedCalibrationPosition(0);
                    if (calibPos.IsIdentity())
                        calibPos = mechan.ModelBaseFrame;
                }

                //no need to compute km=identity
                if (identityJoints)
                {
                    //km = (base_frame * calibp)^-1
                    calibPos.InvertRigid();
                    return baseFrame1 * calibPos;
                }

                // The first robot among the units is remembered for the fallback after the loop.
                if (mutype == MechanicalUnitType.Robot && manip == null)
                {
                    manip = munit;
                }

            }

            //if we are here that means no identity-joints i.e. KKM is not identity
            //and this happens only with a robot with multiple dummy - single combination
            if (manip is null)
                throw new ApplicationException("Multiple singles without robot");

            // Only the nominal error model has a fallback; any other model reaches the
            // NotSupportedException below.
            if (cfg.Robots[manip.Name].ErrorModel == VcConfigurationData.RobotErrorModel.Nominal)
            {
                return manip.Mechanism.ModelBaseFrame;
            }

            //no method currently implemented to return a KKM in this case
            throw new NotSupportedException();            
        }
        #endregion ControllerMisc

        #region ConfigListenerUpdater

        /// <summary>
        /// Creates a new manipulator instance (robot) and maps mechunits to it, then computes km and sets it on
        /// the respective mech units.
        /// The function will also update the static attachment of the Mechanism object in the controller.
        /// </summary>
        /// <param name="irc5Ctrl">The <see cref="RsIrc5Controller"/>.</param>
        /// <param name="mechanism">A manipulator Mechanism instance that has all the joint configurations set for it.</param>
        /// <param name="mechUnitNames">Mechanism joints that will be aggregated by the manipulator instance.</param>
        /// <param name="updateTransform">If true, will update the robot position based on the mechanical unit(s).</param>
        public static void AddMechInstance_MechUnitMapping(RsIrc5Controller irc5Ctrl, Mechanism mechanism, string[] mechUnitNames, bool updateTransform)
        {
            if (irc5Ctrl == null || mechanism == null)
                throw new ArgumentNullException();

            //VcSim must exist on IRC5 
            var helper = GetSimHelper(irc5Ctrl);
            if (helper == null)
                throw new InvalidOperationException();

            //go through each MechUnit
            foreach (var mechUnitName in mechUnitNames)
            {
                //create all the mech units - and move mech's into it 
                Internal_AddMechUnit(irc5Ctrl, mechanism, mechUnitName);

                //set up the mapping of mechanism to mechunit
                helper.AddMechUnitMapping(mechUnitName, mechanism);
            }

            #region UndoEnvelope
            // The mechanical unit mappings above are made outside this undo step, and
            // Internal_AddMechUnit opens undo steps of its own.
            UndoContext.BeginUndoStep();
            try
            {
                //Wrap the dummy tasks
                IRC5ControllerRoot root = irc5Ctrl.GetInternalParentOfType<IRC5ControllerRoot>();
                if (root == null)
                    throw new ApplicationException();

                //get the dummy, remove it and set is as Active task if its already the active task.
                RsTask mechDummyTask = root.GetDummyTaskFromMechanism(mechanism);
                if (mechDummyTask != null)
                {
                    // The active task is moved to the default task before the dummy task is
                    // removed, so the root never points at a removed task.
                    if (mechDummyTask == root.ActiveTask)
                        root.ActiveTask = root.DefaultTask;

                    ControllerHelper.RemoveTaskFromController(mechDummyTask);
                }

                //remove the mech from dummy tasks.
                root.RemoveMechanismFromDummyTaskMap(mechanism);

                //Update:
                //the static attachment auto update is needed when, either
                //1) a mechanical unit is added to a manipulator, now the manipulator needs to be appropriately moved in the right place.
                //   This can happen when controller is started with a preexising config.
                //   Can also happen with incremental addition to an existing config - however incremental mechunit addition with preexisting
                //   controller-config will not work like during controller startup.
                //2) configuration is modifed from VCU, including robotpos but not including robottype
                //   the robot needs to be moved to new position
                if (updateTransform)
                {
                    // The mechanism is placed at the task frame times the kinematic position, so
                    // the task frame must already be final before this call.
                    Matrix4 calibPos = CalculateMechPosition(irc5Ctrl, mechUnitNames);
                    mechanism.Transform.GlobalMatrix = mechanism.Task.Frame * calibPos;
                }
            }
            finally
            {
                UndoContext.EndUndoStep();
            }
            #endregion UndoEnvelope
        }

        /// <summary>
        /// Creates conveyor mechanical unit and maps them. 
        /// </summary>
        /// <param name="irc5Ctrl">The <see cref="RsIrc5Controller"/>.</param>
        /// <param name="conveyor">Conveyor component.</param>
        /// <param name="mechUnitNames">Conveyor mechanical units that will be aggregated by the instance.</param>
        public static void AddCnvInstance_MechUnitMapping(RsIrc5Controller irc5Ctrl, Conveyor conveyor, string[] mechUnitNames)
        {
            if (irc5Ctrl == null)
                throw new ArgumentNullException();

            //VcSim must exist on IRC5 
            var helper = GetSimHelper(irc5Ctrl);
            if (helper == null)
                throw new InvalidOperationException();

            //go through each MechUnit
            foreach (var mechUnitName in mechUnitNames)
            {
                //create all the mech units - and move mech's into it 
                Internal_AddMechUnit(irc5Ctrl, null, mechUnitName, true);
            }

        }

        /// <summary>
        /// Change the configured mechanism of a mech unit.
        /// </summary>
        /// <param name="irc5Ctrl">The controller</param>
        /// <param name="mechanism">The new mechanism</param>
        /// <param name="manipMechUnits">The name of the mechunit.</param>
        public static void ChangeMechanismInMechUnits(RsIrc5Controller irc5Ctrl, Mechanism mechanism, string[] manipMechUnits)
        {
            if (irc5Ctrl == null)
                throw new ArgumentNullException(nameof(irc5Ctrl));
            if (mechanism == null)
                throw new ArgumentNullException(nameof(mechanism));

            IRC5ControllerRoot root = irc5Ctrl.GetInternalParentOfType<IRC5ControllerRoot>();
            if (root == null)
                throw new ApplicationException();

            var simHelper = GetSimHelper(irc5Ctrl);
            //go through each MechUnit
            foreach (var mechUnitName in manipMechUnits)
            {
                if (!Internal_ChangeMechInMechUnit(irc5Ctrl, mechanism, mechUnitName))
                {
                    throw new ApplicationException();
                }

                // The sim helper is given the new mechanism with null joint indexes, which here
                // means only the mechanism changes.
                if (!simHelper.ChangeMechUnitData(mechUnitName, mechanism, null))
                {
                    throw new ApplicationException();
                }
            }

            //remove and unassign the dummy.
            RsTask mechDummyTask = root.GetDummyTaskFromMechanism(mechanism);
            if (mechDummyTask != null)
            {
                if (mechDummyTask == root.ActiveTask)
                    root.ActiveTask = root.DefaultTask;

                ControllerHelper.RemoveTaskFromController(mechDummyTask);
            }

            //remove this mechanism from the dummy tasks.
            root.RemoveMechanismFromDummyTaskMap(mechanism);
        }

        /// <summary>
        /// Removes the mechunit passed as argument
        /// </summary>
        /// <param name="mechUnit">The mech unit</param>
        public static void RemoveMechUnit(RsMechanicalUnit mechUnit)
        {
            if (mechUnit == null)
                throw new ArgumentNullException(nameof(mechUnit));

            RsIrc5Controller irc5Ctrl = mechUnit.Parent as RsIrc5Controller;
            if(irc5Ctrl == null)
                throw new ApplicationException();

            //remove from controller and from the task
            irc5Ctrl.RemoveMechanicalUnit(mechUnit);

            //remove the mechunit-task mapping.
            IRC5ControllerRoot root = irc5Ctrl.GetInternalParentOfType<IRC5ControllerRoot>();
            if (root == null)
                throw new ApplicationException();

            root.RemoveMechUnitTaskMapping(mechUnit);

            // This has no null check: it assumes the controller is still registered, so
            // GetSimHelper does not return null.
            GetSimHelper(irc5Ctrl).RemoveMechUnit(mechUnit);
        }


        /// <summary>
        /// Changes the joint index of the mechanism in mechunit
        /// </summary>
        /// <param name="irc5Ctrl">The controller</param>
        /// <param name="mechUnitName">mech unit name.</param>
        /// <param name="manipMechUnits">The new joint index.</param>
        public static void ChangeJointIndexInMechUnit(RsIrc5Controller irc5Ctrl,  string mechUnitName, int[] manipMechUnits)
        {
            if (irc5Ctrl == null)
                throw new ArgumentNullException(nameof(irc5Ctrl));

            RsMechanicalUnit mechUnit = null;
            var cfg = GetConfigData(irc5Ctrl);
            foreach (RsMechanicalUnit mu in irc5Ctrl.MechanicalUnits)
            {
                var name = mu.Name;

                if (String.IsNullOrEmpty(name))
                    continue; //not fatal, -1 robot mapped in static attachment

                if (cfg.GetRobotSingleName(name) == mechUnitName || name == mechUnitName)
                {
                    mechUnit = mu;
                    break;
                }
                    
            }

            if (mechUnit is null)
                throw new ApplicationException();

            //set the mech data
            mechUnit.SetMechanismJointIndex(manipMechUnits);

            // A null mechanism is passed so that only the joint indexes change in the helper.
            if (!GetSimHelper(irc5Ctrl).ChangeMechUnitData(mechUnit.Name, null, manipMechUnits))
            {
                throw new ApplicationException();
            }
        }

        /// <summary>
        /// Gets the Flange index from mechanism.
        /// </summary>
        /// <param name="mechanism">Mechanism object</param>
        /// <param name="jointIndex">Joint index</param>
        /// <returns></returns>
        public static int GetFlangeIndexFromMechJoint(Mechanism mechanism, int jointIndex)
        {
            if (mechanism == null)
                throw new ArgumentNullException(nameof(mechanism));

            MechanismDef def = mechanism.GetDefinition();
            if (def == null)
                throw new ApplicationException();

            // With a single flange, index 0 is returned without any search.
            if (def.Flanges.Length == 1) //TCP flange - return 0 - also happens for GENKIN
                return 0;

            for (int i = 0; i < def.Flanges.Length; ++i)
            {
                if (mechanism.ChildInstances
                    .Where(link => link == def.Flanges[i].Link && mechanism.GetParentJoint(link, out int linkIndex) && linkIndex == jointIndex)
                    .FirstOrDefault() != null)
                {
                    return i;
                }
            }

            throw new ApplicationException();
        }

        /// <summary>
        /// Gets the Conveyor Properties.
        /// </summary>
        /// <param name="irc5Ctrl">IRC5 Controller</param>
        /// <param name="cnvMechUnitName">Conveyor mechunit name</param>
        /// <param name="unitName">Unit name</param>
        /// <param name="connectedSignal">Connected signal</param>
        /// <param name="positionSignal">Position signal</param>
        /// <param name="newObjStrobe">New object strobe signal</param>
        /// <param name="velocitySignal">Velocit signal</param>
        /// <param name="waitWobjSignal">Wait wobj signal</param>
        /// <param name="dropWobjSignal">Drop wobj signal</param>
        /// <param name="cntToEncStrobeSignal">Cnt to ecn strobe signal</param>
        /// <param name="cnt1FromEncSignal">Cnt 1 from encoder signal</param>
        /// <param name="cnt2FromEncSignal">Cnt 2 from encoder signal</param>
        /// <param name="cnt1ToEncSignal">Cnt 1 to encoder signal</param>
        /// <param name="cnt2ToEncSignal">Cnt 2 to encoder signal</param>
        /// <param name="countsPerMeter">Counter per meter</param>
        public static void GetConveyorProperties(RsIrc5Controller irc5Ctrl,
            string cnvMechUnitName,
            out string unitName, out string connectedSignal,
            out string positionSignal, out string newObjStrobe,
            out string velocitySignal,
            out string waitWobjSignal, out string dropWobjSignal,
            out string cntToEncStrobeSignal, out string cnt1FromEncSignal,
            out string cnt2FromEncSignal, out string cnt1ToEncSignal, 
            out string cnt2ToEncSignal, out UInt32 countsPerMeter)
        {
            if (irc5Ctrl == null)
                throw new ArgumentNullException(nameof(irc5Ctrl));

            var cfg = GetConfigData(irc5Ctrl);
                    
            // This throws KeyNotFoundException if the conveyor name is not in the configuration.
            var conv = cfg.Conveyors[cnvMechUnitName];

            //get the config from strings
            unitName = conv.Unit;
            connectedSignal = conv.ConnectedSignal;
            positionSignal = conv.PositionSignal;
            velocitySignal = conv.VelocitySignal;
            waitWobjSignal = conv.WaitWobjSignal;
            dropWobjSignal = conv.DropWobjSignal;
            cntToEncStrobeSignal = conv.CntToEncStrobeSignal;
            cnt1FromEncSignal = conv.Cnt1FromEnc16bitSignal;
            cnt2FromEncSignal = conv.Cnt2FromEnc16bitSignal;
            cnt1ToEncSignal = conv.Cnt1ToEnc16bitSignal;
            cnt2ToEncSignal = conv.Cnt2ToEnc16bitSignal;
            newObjStrobe = conv.NewObjStrobeSignal;

            // The first EIO command on the conveyor unit whose type starts with CountsPerMeter is
            // used, and First throws if there is none. Parsing uses the invariant culture so that
            // a '.' decimal separator works in any locale.
            double analogCounts = Convert.ToDouble(cfg.EioCommands.Where(c => c.Unit == conv.Unit).Where(c => c.Type.StartsWith("CountsPerMeter")).First().Value, CultureInfo.InvariantCulture);
            // Convert rounds to the nearest integer, with halves going to even, so 1000.5 becomes
            // 1000; negative values throw OverflowException.
            countsPerMeter = Convert.ToUInt32(analogCounts);
        }

        private static List<Task> _pendingShutdowns;

        /// <summary>
        /// Remove encoder counts from static attachments of ar and removes them from the <see cref="RsIrc5Controller"/>
        /// </summary>
        /// <param name="irc5Ctrl">The <see cref="RsIrc5Controller"/>.</param>
        /// <returns><see cref="Task"/>.</returns>
        public static async Task<bool> RemoveAbsAcc(RsIrc5Controller irc5Ctrl)
        {
            bool restartNeeded = false;

            if (irc5Ctrl == null)
                throw new ArgumentNullException(nameof(irc5Ctrl));

            var connection = irc5Ctrl.GetControllerConnection();
            if (connection == null)
                return restartNeeded;

            var cfg = GetConfigData(irc5Ctrl); 
            if (cfg == null)
                return restartNeeded;

            foreach (RsMechanicalUnit mu in irc5Ctrl.MechanicalUnits)
            {
                if (MechanicalUnitType.StandardManipulator == mu.MechanicalUnitType)
                {
                    var robotName = cfg.GetRobotSingleName(mu.Name);
                    if (!String.IsNullOrEmpty(robotName))
                    {
                        //Set use_robot_calib_pos to false if necessary
                        var calib = await connection.Configuration.GetAttributeValue("MOC", "ROBOT", robotName, "use_robot_calib");
                        // Only values containing "_calib" are rewritten, and every occurrence of
                        // it becomes "_uncalib", under configuration mastership.
                        if (calib.Contains("_calib"))
                        {
                            await connection.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Configuration, async () =>
                            {
                                calib = calib.Replace("_calib", "_uncalib");
                                await connection.Configuration.SetAttributeValue("MOC", "ROBOT", robotName, "use_robot_calib", calib);
                                // Any rewrite means the controller must restart before the change
                                // takes effect, which is signalled to the caller through the
                                // return value.
                                restartNeeded = true;
                            });
                        }
                    }
                }
            }

            return restartNeeded;
        }
        #endregion ConfigListenerUpdater


        #region PrivateMembers

        private static bool CalculateMechPosition_BaseFrameMovedBy(RsIrc5Controller irc5ctrl, Mechanism mechanism, string mechMoverName, Matrix4 baseFrame, out Matrix4 position)
        {
            VcConfigurationData cfg = GetConfigData(irc5ctrl);
            RsMechanicalUnit mover = null;
            foreach (RsMechanicalUnit mu in irc5ctrl.MechanicalUnits)
            {
                var muname = mu.Name;
                if (String.IsNullOrEmpty(muname))
                    continue;

                if (cfg.GetRobotSingleName(muname) == mechMoverName || muname == mechMoverName)
                {
                    mover = mu;
                    break;
                }
            }

            if (mover is null)
            {
                position = Matrix4.Identity;
                return false;
            }

            // Positions are worked out relative to the task, so the mover flange pose is brought
            // out of world coordinates with the inverse task frame.
            Matrix4 taskInverse = mechanism.Task.Frame;
            taskInverse.InvertRigid();

            Flange? df = mover.GetDefaultFlange();
            // The flange pose is the mover's global matrix times the link transform times the
            // flange offset.
            Matrix4 linkPos = df.Value.Link.Transform.Matrix;
            Matrix4 moverFlangePos = mover.Mechanism.Transform.GlobalMatrix * linkPos * df.Value.Offset;

            // Check the type if single is made out of positioner or normal manipulator
            // Normal manipulator places the base frame relative to the mover flange
            // Positioner compensate for the flange position - independent of the flange is a real flange or a tcp frame
            RobMechUnitType mutype = cfg.GetMechUnitType(mover.Name);
            Matrix4 singleBaseFrame = baseFrame;
            // For a positioner mover, only the translation of the single's base frame follows the
            // flange and its rotation is kept; for other movers the whole base frame is chained
            // onto the flange pose.
            if (mutype == RobMechUnitType.Positioner)
            {
                singleBaseFrame.Translation = (taskInverse * moverFlangePos).Translation;
                position = singleBaseFrame;
            }
            else
            {
                position = taskInverse * moverFlangePos * singleBaseFrame;
            }

            return true;
        }
        
        private static bool GetCalibFrameAndBaseFrameOfMechUnit(RsIrc5Controller irc5ctrl, RsMechanicalUnit mechUnit,  Mechanism mechanism, out Matrix4 baseFrame, out Matrix4 calibPosition)
        {
            baseFrame = calibPosition = Matrix4.Identity;

            VcConfigurationData cfg = VcManager.GetConfigData(irc5ctrl);
            if (cfg == null)
                return false;

            var robotName = cfg.GetRobotSingleName(mechUnit.Name);
            // The indexer throws if the robot name is missing from the configuration, rather than
            // returning false.
            var errorModel = cfg.Robots[robotName].ErrorModel;
            var robotTypeType = cfg.Robots[robotName].RobotTypeType;
            if (errorModel == VcConfigurationData.RobotErrorModel.Nominal && robotTypeType == "GEN_KIN")
            {
                baseFrame = mechUnit.BaseFrame.Matrix;
                calibPosition = mechanism.ModelBaseFrame;
                return true;
            }

            Flange? df = mechUnit.GetDefaultFlange();
            if (!mechanism.GetParentJoint(df.Value.Link, out int index))
            {
                return false;
            }

            if (!GetMechUnitJointIndexFromMechanismsJointIndex(irc5ctrl, mechUnit, mechanism, index, out int mechUnitJointIndex))
            {
                throw new ApplicationException();
            }

            string name = mechUnit.Name;
            Matrix4 BF = cfg.GetArmPosition(name, mechUnitJointIndex);
            Matrix4 MatF = mechanism.GetCorrectedCalibrationPosition(index);

            // If either frame at the mapped joint is identity, the first joint with a non-identity
            // arm position is used instead. If none is found, the identity values are returned
            // unchanged.
            if (BF.IsIdentity() || MatF.IsIdentity())
            {
                //Search for working solution
                int nUnitJoints = cfg.GetMechUnitNumJoints(name);

                for (int i = 0; i < nUnitJoints; ++i)
                {
                    BF = cfg.GetArmPosition(name, i);
                    if (!BF.IsIdentity())
                    {
                        MatF = mechanism.GetCorrectedCalibrationPosition(i);
                        break;
                    }
                }
            }


            baseFrame = BF;
            calibPosition = MatF;
            return true;
        }

        private static bool GetMechUnitJointIndexFromMechanismsJointIndex(RsIrc5Controller irc5ctrl, RsMechanicalUnit mechUnit, Mechanism mechanism, int mechanismJointIndex, out int mechUnitJointIndex)
        {
            VcConfigurationData cfg = GetConfigData(irc5ctrl);
            mechUnitJointIndex = -1;
            if (cfg == null)
                return false;

            int noOfJointsInMechUnit = cfg.GetMechUnitNumJoints(mechUnit.Name);
            // A one-to-one mapping is asked for when the mechanism and the unit have the same
            // number of joints.
            bool doOneToOneMapping = mechanism.GetJointValues().Length == noOfJointsInMechUnit;

            int[] jointIndexes = (int[])cfg.GetMechUnitJointIndex(mechUnit.Name, doOneToOneMapping);
            for (int mechUnitJoint = 0; mechUnitJoint < jointIndexes.Length; ++mechUnitJoint)
            {
                if (jointIndexes[mechUnitJoint] == mechanismJointIndex)
                {
                    mechUnitJointIndex = mechUnitJoint;
                    return true;
                }
            }
            return false;
        }

        private static void Internal_AddMechUnit(RsIrc5Controller irc5Ctrl,
           Mechanism mechanism, string mechUnitName, bool isConveyorMechUnit = false)
        {
            //check if MechUnit Already exists
            RsMechanicalUnit mechUnit = irc5Ctrl.MechanicalUnits.FirstOrDefault(mu => mu.Name == mechUnitName);            
            bool existing = (mechUnit != null);
            
            #region UndoEnvelope
            UndoContext.BeginUndoStep();

            try
            {
                //create the mechunit if not exists
                if (mechUnit == null)
                {
                    mechUnit = irc5Ctrl.CreateMechUnit(mechUnitName);
                }

                //get the config data
                VcConfigurationData cfg = GetConfigData(irc5Ctrl);

                Vector3 worldPos = cfg.GetMechUnitPosition(mechUnitName);
                Quaternion worldOrient = cfg.GetMechUnitOrientation(mechUnitName);
                Matrix4 worldMat = new Matrix4(worldPos, worldOrient);
                RobMechUnitType mutype = cfg.GetMechUnitType(mechUnitName);
                int nJoints = cfg.GetMechUnitNumJoints(mechUnitName);
                int[] logAxesInMechUnit = cfg.GetLogicalAxis(mechUnitName);
                bool deact = false;
                MechanicalUnitActivationMode actMode = MechanicalUnitActivationMode.On;

                VcConfigurationData.CfgMechUnit cfgMechUnit;
                if (cfg.MechUnits.TryGetValue(mechUnitName, out cfgMechUnit))
                {
                    deact = cfgMechUnit.DeactAllowed;
                    // A non-robot unit that is not activated at startup is created in StandBy
                    // mode, while robots always stay On.
                    if (!cfgMechUnit.ActivatedAtStartup && (mutype != RobMechUnitType.Robot))
                    {
                        actMode = MechanicalUnitActivationMode.StandBy;
                    }
                }

                int[] lockedAxesIndex = cfg.GetLockedAxisLogicalAxis(mechUnitName);

                // On locked or standby there is no lock axis logical index, but there is still a value in the mechUnit so
                // need to remove it here
                if (lockedAxesIndex.Length == 0)
                    lockedAxesIndex = null;

                int[] jointIndexes = null;

                // Joint indexes are only computed for new units; an existing unit gets null, which
                // leaves its current mapping as it is.
                if (!existing)
                {                    
                    // A conveyor has no mechanism, so it is treated as having one joint.
                    int nMechanismJoints = isConveyorMechUnit ? 1 :
                        mechanism.GetJointTypes().Length;

                    jointIndexes = new int[nJoints];
                    bool doOneToOneMapping = nJoints == nMechanismJoints;

                    int[] ji = cfg.GetMechUnitJointIndex(mechUnitName, doOneToOneMapping) as int[];
                    // The copy stops at the shorter of the two arrays; any slots beyond the
                    // configuration's indexes stay 0.
                    for (int i = 0; i < nJoints && i < ji.Length; ++i)
                        jointIndexes[i] = ji[i];
                }

                //required for Manipulator and Singles only
                string baseFrameMovedBy = null;
                int? safetyModel = null;

                if (mutype == RobMechUnitType.StandardManipulator || mutype == RobMechUnitType.Robot)
                {
                    safetyModel = (int)cfg.GetErrorType(mechUnitName);

                    if (mutype == RobMechUnitType.Robot)
                    {
                        baseFrameMovedBy = cfg.GetBaseFrameMovedBy(mechUnitName);
                    }
                }

                //we will keep this preset even for conveyor mechunit
                if (isConveyorMechUnit)
                {
                    actMode = MechanicalUnitActivationMode.On;
                }

                //set them
                mechUnit.SetMechUnitProperties(mechanism, worldMat, mutype,
                    nJoints, logAxesInMechUnit, deact, actMode, lockedAxesIndex,
                    jointIndexes, safetyModel, baseFrameMovedBy);

                //next we have to move the mechunit to the right task
                //identify the right task
                var taskCount = cfg.Tasks.Count;
                string taskName = string.Empty;
                // The unit is bound to the first motion task that lists it, and it is left unbound
                // when no task matches.
                for (int tid = 0; tid < taskCount; ++tid)
                {
                    var tname = cfg.Tasks[tid].Name;
                    if (cfg.Tasks[tid].IsMotionTask && cfg.GetMechUnits(tid).ToArray().Contains(mechUnitName))
                    {
                        {
                            taskName = tname;
                            break;
                        }
                    }
                }

                var task = irc5Ctrl.Tasks.FirstOrDefault(t => t.Name == taskName);
                
                if (task != null)
                {
                    //NOTE:
                    //there can be different mechunits that belong to different tasks, assumption during creation of controller.xml is that each
                    //mechunit is associated to mechanism in the way that each mechanism-mechunit mapping will map to a unique task.
                    //e.g. there cannot be two mechanisms MechA & MechB exist that are part of more than one tasks T_ROB1 & T_ROB2 
                    //[i.e. mechanism is not assumed as way to bind 1 or more tasks].
                    //Remove this restriction by NOT using internal variables of the tasks to bind mechunits but rather
                    //find the task and bind the mechunit to the task each call.
                    //Currently we know this assumption holds, so we are bypassing this logic.                    
                    
                    IRC5ControllerRoot controller = irc5Ctrl.GetInternalParentOfType<IRC5ControllerRoot>();
                    // This overwrites any earlier binding, so a unit is mapped to only one task.
                    controller.MechUnitToTask[mechUnit] = task;                    

                    foreach (var toolData in task.DataDeclarations.OfType<RsToolData>())
                    {
                        //for move tool updates ... the mechunit is of interest
                        GfxEvents.NotifyChange(toolData, GfxChange.ChangeParameter, null);
                    }
                }

            }
            finally
            {
                UndoContext.EndUndoStep();
            }
            #endregion UndoEnvelope
        }

        private static bool Internal_ChangeMechInMechUnit(RsIrc5Controller irc5Ctrl, Mechanism mech, string mechUnitName)
        {
            RsMechanicalUnit mechUnit = null;

            //get the right mechunit
            foreach (RsMechanicalUnit mu in irc5Ctrl.MechanicalUnits)
            {
                if (mechUnitName == mu.Name)
                {
                    mechUnit = mu;
                    break;
                }                
            }

            if (mechUnit == null)
                return false;

            mechUnit.SetMechUnitMechanism(mech);

            return true;
        }

        /// <summary>
        /// Check if 2 matrices are equal to some small tolerance range
        /// </summary>
        /// <param name="matOne">First matrix</param>
        /// <param name="matTwo">Second matrix</param>
        /// <param name="onlyTranslation">Should only the translation part part be checked</param>
        /// <param name="xyzTol">Floating point tolerance for values in matrix</param>
        /// <param name="tTol">Floating point tolerance for translation values</param>
        /// <returns>True if the matrices fall within the tolerance</returns>
        public static bool AreEqual(Matrix4 matOne, Matrix4 matTwo, bool onlyTranslation, double xyzTol = 0.001, double tTol = 0.00001)
        {
            // Rotation entries are compared with xyzTol and translation with the tighter tTol; for
            // example, translations differing by 0.00002 fail with the default values.
            for (int i = 0; i < 3; ++i)
            {
                if (!onlyTranslation)
                {
                    for (int j = 0; j < 3; ++j)
                    {
                        if (Math.Abs(matOne[i][j] - matTwo[i][j]) > xyzTol)
                        {
                            return false;
                        }
                    }
                }

                if (Math.Abs(matOne.t[i] - matTwo.t[i]) > tTol)
                {
                    return false;
                }
            }

            return true;
        }
        #endregion PrivateMembers
    }
}
