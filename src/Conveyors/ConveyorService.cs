using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Controller;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.Conveyors
{
    /// <summary>
    /// Provides various methods for the RobotStudio Conveyor Tracking feature.
    /// </summary>
    public class ConveyorService : API.Internal.IApiConveyorService, IDisposable
    {
        /// <summary>
        /// Tolerance value for comparing a <see cref="Conveyor"/> base frame
        /// with the base frame specified in the <see cref="VcConfigurationData"/>.
        /// </summary>
        private const double CnvTolerance = 1E-05;

        /// <summary>
        /// Gets the first on a <see cref="RsIrc5Controller"/> object of a specific <see cref="Conveyor"/> .
        /// </summary>
        /// <param name="ctrl">A <see cref="RsIrc5Controller"/> on a <see cref="Station"/>.</param>
        /// <param name="mechanicalUnitName">Name of the <see cref="MechanicalUnit"/>
        /// the <see cref="Conveyor"/> is connected to.</param>
        /// <returns>A <see cref="ConveyorConnection"/> or <c>null</c>.</returns>
        public ConveyorConnection GetConnection(RsIrc5Controller ctrl, string mechanicalUnitName)
        {
            // A controller that is not in a Station has no conveyors to search, so null is
            // returned instead of an empty result.
            if (!(ctrl?.ContainingProject is Station))
                return null;

            // The unit name is matched without regard to case. When several connections use the
            // same unit, the first in station order is returned.
            return GetConnections(ctrl).FirstOrDefault(
                c => string.Equals(c.MechanicalUnitName, mechanicalUnitName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets a list of <see cref="Conveyor.Layout.ConveyorConnections"/> for a <see cref="RsIrc5Controller"/>.
        /// </summary>
        /// <param name="ctrl">A <see cref="RsIrc5Controller"/> on a <see cref="Station"/>.</param>
        /// <returns>A list of the <see cref="ConveyorConnection"/>s that are connected to 
        /// <paramref name="ctrl"/>.</returns>
        public IEnumerable<ConveyorConnection> GetConnections(RsIrc5Controller ctrl)
        {
            // Returns null, not an empty list, when the controller is null or is not on a Station;
            // callers must check for this.
            Station station = ctrl?.ContainingProject as Station;
            if (station == null)
                return null;

            // Collects every conveyor's connections to this controller, using Equals instead of
            // reference identity. The result is materialized so later station changes do not
            // affect it.
            return station.GraphicComponents
                .OfType<Conveyor>()
                .SelectMany(c => c.Layout.ConveyorConnections)
                .Where(conn => conn.Irc5Controller != null && conn.Irc5Controller.Equals(ctrl))
                .ToList();
        }

        /// <summary>
        /// Checks if the base frame for a <see cref="ConveyorConnection.MechanicalUnit"/> is
        /// equal to the appropriate <see cref="ConveyorConnection.Transform"/> value, based
        /// on the <see cref="RsTask"/> attached to the <see cref="ConveyorConnection.Irc5Controller"/>.
        /// </summary>
        /// <param name="cnvConnection">The <see cref="ConveyorConnection"/> to check.</param>
        /// <returns><c>true</c> if up to date; otherwise <c>false</c>.</returns>
        public bool IsBaseFrameUpdated(ConveyorConnection cnvConnection)
        {
            // The unit's base frame is taken in global coordinates so it can be compared directly
            // with the connection's global transform. Both tolerance arguments use CnvTolerance.
            bool isEqual = VcManager.AreEqual(
                ConveyorHelper.GetGlobalBaseFrameMatrix(ConveyorHelper.GetMechanicalUnit(cnvConnection)),
                cnvConnection.Transform.GlobalMatrix,
                false,
                CnvTolerance,
                CnvTolerance);

            return isEqual;
        }

        /// <summary>
        /// Checks if the conveyor configuration data for a given <see cref="ConveyorConnection"/>,
        /// matches the corresponding data on the Controller.
        /// </summary>
        /// <param name="cnvConnection">A <see cref="ConveyorConnection"/> on a <see cref="Station"/>.</param>
        /// <returns><c>true</c> if the data matches or cannot be compared; otherwise <c>false</c>.</returns>
        public bool IsSetupUpdated(ConveyorConnection cnvConnection)
        {
            // Whenever the comparison cannot be made (no controller, no config, or no conveyor
            // entry for the unit), the setup is reported as up to date.
            RsIrc5Controller ctrl = cnvConnection?.Irc5Controller;
            if (ctrl == null)
                return true;

            VcConfigurationData config = VcManager.GetConfigData(ctrl);
            if (config == null)
                return true;

            VcConfigurationData.CfgConveyor cfgCnv;
            if (!config.Conveyors.TryGetValue(cnvConnection.MechanicalUnitName, out cfgCnv))
                return true;

            string eioUnit = cfgCnv.Unit;

            // check paint systems parameters
            if (config.IsPaintSystem)
            {
                // Load the pib params and compare with the ones we would use
                ConveyorPibFileParameters pibParams = ConveyorPibFileParameters.LoadFromController(ctrl);

                if (pibParams != null)
                {
                    ConveyorPibFileParameters conveyorParams = ConveyorPibFileParameters.FromConnection(cnvConnection);
                    if (!pibParams.SyncFilter.AlmostEquals(conveyorParams.SyncFilter))
                        return false;

                    if (!pibParams.SyncOffset.AlmostEquals(conveyorParams.SyncOffset))
                        return false;

                    if (!pibParams.StWndWidth.AlmostEquals(conveyorParams.StWndWidth))
                        return false;

                    if (!pibParams.MMPerCount.AlmostEquals(conveyorParams.MMPerCount))
                        return false;
                }
            }
            // check non-paint systems EIO commands
            else
            {
                // Only EIO commands for this conveyor's unit are compared; the unit name is
                // matched without regard to case.
                List<VcConfigurationData.CfgEioCommand> eioCommands =
                    config.EioCommands.Where(e => e.Unit.Equals(eioUnit, StringComparison.OrdinalIgnoreCase)).ToList();

                VcConfigurationData.CfgEioCommand command;

                // CountsPerMeter
                command = eioCommands.FirstOrDefault(c => c.Type.StartsWith("CountsPerMeter"));
                if (command != null && !string.IsNullOrEmpty(command.Value))
                {
                    // An unparsable value throws FormatException here rather than returning false.
                    double cmdVal = Convert.ToDouble(command.Value, CultureInfo.InvariantCulture);
                    if (Math.Abs(cnvConnection.CountsPerMeter - cmdVal) > 1e-6)
                        return false;
                }

                // QueueTrckDist
                command = eioCommands.FirstOrDefault(c => c.Type.StartsWith("QueueTrckDist"));
                if (command != null && !string.IsNullOrEmpty(command.Value))
                {
                    // The controller stores this in millimetres and the connection in metres: 500
                    // becomes 0.5, and any difference above 1e-6 counts as changed.
                    double cmdVal = Convert.ToDouble(command.Value, CultureInfo.InvariantCulture) / 1000d;
                    if (Math.Abs(cnvConnection.QueueTrackingDistance - cmdVal) > 1e-6)
                        return false;
                }

                // StartWinWidth
                command = eioCommands.FirstOrDefault(c => c.Type.StartsWith("StartWinWidth"));
                if (command != null && !string.IsNullOrEmpty(command.Value))
                {
                    double cmdVal = Convert.ToDouble(command.Value, CultureInfo.InvariantCulture) / 1000d;
                    if (Math.Abs(cnvConnection.StartWindowWidth - cmdVal) > 1e-6)
                        return false;
                }

                // SyncSeparation
                command = eioCommands.FirstOrDefault(c => c.Type.StartsWith("SyncSeparation"));
                if (command != null && !string.IsNullOrEmpty(command.Value))
                {
                    double cmdVal = Convert.ToDouble(command.Value, CultureInfo.InvariantCulture) / 1000d;
                    if (Math.Abs(cnvConnection.SyncSeparation - cmdVal) > 1e-6)
                        return false;
                }
            }

            // The sensor and device names are compared with an ordinal, case-sensitive match,
            // unlike the unit lookup above.
            if (!string.Equals(cnvConnection.SensorName, cfgCnv.Sensor))
                return false;

            if (!string.Equals(cnvConnection.DeviceName, eioUnit))
                return false;

            // MaxDist and MinDist are read as whole millimetres (no text is parsed here) and
            // converted to metres: 2000 becomes 2.0.
            if (Math.Abs(cnvConnection.MaximumDistance - (Convert.ToDouble(cfgCnv.MaxDist) / 1000d)) > 1e-6)
                return false;

            if (Math.Abs(cnvConnection.MinimumDistance - (Convert.ToDouble(cfgCnv.MinDist) / 1000d)) > 1e-6)
                return false;

            // CONVEYOR_CAN_SENSOR_ params (signals)
            if (!SignalEquals(ConveyorSignal.FromEncoder16Bits1, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.FromEncoder16Bits2, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.ToEncoder16Bits1, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.ToEncoder16Bits2, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.ToEncoderStrobe, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.IsConnected, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.DropWorkObjSignal, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.NewObjStrobe, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.NullSpeed, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.ObjectLost, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.Position, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.RemoveOnePObj, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.RemoveAllPObj, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.WorkObjSignal, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.Velocity, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.ObjectsInQueue, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.DirectionOfTravel, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.PosInJobQueue, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.DataReady, cnvConnection, cfgCnv))
                return false;

            if (!SignalEquals(ConveyorSignal.ForceJob, cnvConnection, cfgCnv))
                return false;

            return true;
        }

        /// <summary>
        /// Checks if a <see cref="ConveyorConnection"/> is attached to a Task Frame Aligned Conveyor Object, 
        /// and that the <see cref="RsMechanicalUnit.BaseFrame"/> value is up to date.
        /// </summary>
        /// <param name="cnvConnection">A <see cref="ConveyorConnection"/> on a <see cref="Station" />.</param>
        /// <returns><c>true</c> if the connection is properly TFA; <c>false</c> otherwise.</returns>
        public bool IsTaskFrameAlignedConnection(ConveyorConnection cnvConnection)
        {
            RsMechanicalUnit conveyorMech = ConveyorHelper.GetMechanicalUnit(cnvConnection);
            if (conveyorMech == null)
                return true;

            // A task-frame-aligned conveyor has an identity base frame. The two tolerances differ
            // here (0.001 and CnvTolerance); a connection with no mechanical unit counts as
            // aligned.
            return VcManager.AreEqual(Matrix4.Identity, conveyorMech.BaseFrame.Matrix, false, 0.001, CnvTolerance);
        }

        /// <summary>
        /// Changes the speed for a <see cref="Conveyor"/>
        /// </summary>
        /// <param name="conveyor">The <see cref="Conveyor"/> to change the speed for</param>
        /// <param name="velocity">The target speed</param>
        /// <param name="changeTime">The time period to accelerate to the target speed</param>
        public void SetVelocity(Conveyor conveyor, double velocity, double changeTime)
        {
            if (conveyor == null)
                return;

            // If the requested speed is already the target, nothing changes, so an acceleration
            // already in progress is kept.
            if (conveyor.TargetVelocity == velocity)
                return;

            // A zero change time gives acceleration 0, which avoids dividing by zero. Otherwise
            // the rate is the speed difference over the time: going from 0.2 to 0.5 in 2 s gives
            // 0.15.
            conveyor.Acceleration = (Math.Abs(changeTime) < double.Epsilon) ? 0 : Math.Abs((conveyor.Layout.Velocity - velocity) / changeTime);
            conveyor.TargetVelocity = velocity;
        }

        /// <summary>
        /// Tries to update the given connection's travel offset based on the controller.
        /// </summary>
        /// <param name="cnvConnection">A <see cref="ConveyorConnection"/> on a <see cref="Station"/>.</param>
        /// <returns><see langword="true"/> if an update was performed.</returns>
        public bool TryUpdateBaseFrameFromController(ConveyorConnection cnvConnection)
        {
            // Only a connection whose parent is a Conveyor can have its travel offset derived.
            Conveyor conveyor = cnvConnection?.Parent as Conveyor;
            if (conveyor == null)
                return false;

            try
            {
                // The offset is the distance along the conveyor to the base frame origin.
                // NotSupportedException from this block is reported as no update.
                Matrix4 baseFrame = ConveyorHelper.GetGlobalBaseFrameMatrix(ConveyorHelper.GetMechanicalUnit(cnvConnection));
                cnvConnection.TravelOffset = conveyor.GetTravelDistance(baseFrame.Translation);
                return true;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the connections mechanical unit base frame from the station, by setting the BaseFrameValue on the virtual controller.
        /// </summary>
        /// <param name="cnvConnection">The <see cref="ConveyorConnection"/> for which to update the mechanical unit base frame.</param>
        public Task UpdateBaseFrameFromConnection(ConveyorConnection cnvConnection)
        {
            RsTask task = ConveyorHelper.GetTask(cnvConnection);
            if (task == null)
                throw new InvalidOperationException("cnvConnection must be associated with an RsTask.");

            RsMechanicalUnit unit = ConveyorHelper.GetMechanicalUnit(cnvConnection);
            // The global transform is expressed relative to the task frame, since the base frame
            // is stored in task coordinates.
            Matrix4 newBaseFrame =  task.Frame.Inverse() * cnvConnection.Transform.GlobalMatrix;
            
            // The returned task finishes when the controller write finishes; the caller must await
            // it to see failures.
            return unit.SetBaseFrameAsync(newBaseFrame, false);
        }

        /// <summary>
        /// Sets the primitive value of a retained conveyor parameter instance.
        /// </summary>
        /// <param name="ctrl">The <see cref="RsIrc5Controller"/> to which the retained instance belongs.</param>
        /// <param name="domain">The configuration domain the instance belongs to.</param>
        /// <param name="type">The configuration type the instance belongs to.</param>
        /// <param name="instanceName">The name of the retained instance.</param>
        /// <param name="parameterName">The name of the parameter to set.</param>
        /// <param name="value">The primitive value to set.</param>
        private Task<RobApiResult> TrySetConveyorValue(RsIrc5Controller ctrl, string domain, string type,
            string instanceName, string parameterName, object value, string commandDeviceName = null)
        {
            RobControllerConnection conn = ctrl?.GetControllerConnection();
            string strValue = Convert.ToString(value, CultureInfo.InvariantCulture);

            // Handle EIO commands separately because multiple instances can have the same name
            // We have to look for the one that has the correct device
            if (!string.IsNullOrEmpty(commandDeviceName))
            {
                // Controller version 6 and later names the EIO command fields differently: "Name"
                // and "Device" on version 6, "CommandType" and "Unit" before it.
                bool isV6 = conn.CheckVersion(6, 0, 0);
                string instanceNameID = isV6 ? "Name" : "CommandType";
                string deviceParamName = isV6 ? "Device" : "Unit";

                // Picks the command whose device matches and whose name starts with the parameter
                // name. First throws InvalidOperationException when no instance matches, and
                // Result blocks on the domain read.
                RobRetainedCfgInstance cfgInstance = (conn.GetRetained().GetCfgDomain(domain).Result.Types[type].Instances
                        .Where(instance => instance.GetValue(deviceParamName)
                            .Equals(commandDeviceName, StringComparison.OrdinalIgnoreCase)))
                        .First(instance => instance[instanceNameID].StartsWith(parameterName, StringComparison.OrdinalIgnoreCase));

                // The write goes to the "Value" attribute of the instance ID that was found,
                // because several instances can share the same instance name.
                return conn.Configuration.TrySetAttributeValue(domain, type, cfgInstance.InstanceId, "Value", 1, strValue);
            }
            else
            {
                return conn.Configuration.TrySetAttributeValue(domain, type, instanceName, parameterName, strValue);
            }
        }

        /// <summary>
        /// Updates all the conveyor commands on the controller, given an input <see cref="ConveyorConnection"/>.
        /// </summary>
        /// <param name="cnvConnection">The <see cref="ConveyorConnection"/> we want to get the conveyor data from.</param>
        public async Task<bool> UpdateControllerFromConnection(ConveyorConnection cnvConnection)
        {
            if (cnvConnection == null)
                throw new ArgumentNullException(nameof(cnvConnection));

            RsIrc5Controller ctrl = cnvConnection.Irc5Controller;
            if (ctrl == null)
                return false;

            // Check if we are a pib-based system or a non-pib system
            // A non-pib system will write the EIO commands manually
            VcConfigurationData config = VcManager.GetConfigData(ctrl);
            bool isPaintSystem = config != null && config.IsPaintSystem;
            // Every write is issued and awaited while mastership of all resources is held, so the
            // batch runs as one mastership session and no other client can write in between.
            bool sucess = await ctrl.GetControllerConnection().Mastership.ExecuteWithResourceAsync(RobMastershipResource.All, async () =>
            {
                List<Task<RobApiResult>> tasks = new List<Task<RobApiResult>>();
                string domain = "PROC", type = "CONVEYOR";
                string instName = cnvConnection.MechanicalUnitName;
                string eioUnit = cnvConnection.DeviceName;

                // set proc instances
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "max_dist", cnvConnection.MaximumDistance * 1000));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "min_dist", cnvConnection.MinimumDistance * 1000));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "use_sensor", cnvConnection.SensorName));

                // set CONVEYOR_CAN_SENSOR params
                type = "CONVEYOR_CAN_SENSOR";
                instName = cnvConnection.SensorName;
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "eio_unit_name", eioUnit));
                // A signal with no entry in SignalNames passes null as the value, and
                // Convert.ToString turns null into an empty string, which clears the parameter.
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "count1_from_enc", GetSensorParameterValue(cnvConnection, ConveyorSignal.FromEncoder16Bits1)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "count2_from_enc", GetSensorParameterValue(cnvConnection, ConveyorSignal.FromEncoder16Bits2)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "count1_to_enc", GetSensorParameterValue(cnvConnection, ConveyorSignal.ToEncoder16Bits1)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "count2_to_enc", GetSensorParameterValue(cnvConnection, ConveyorSignal.ToEncoder16Bits2)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "count_to_enc_strobe", GetSensorParameterValue(cnvConnection, ConveyorSignal.ToEncoderStrobe)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "connected_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.IsConnected)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "drop_wobj_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.DropWorkObjSignal)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "newobj_strobe", GetSensorParameterValue(cnvConnection, ConveyorSignal.NewObjStrobe)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "null_speed_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.NullSpeed)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "object_lost_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.ObjectLost)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "position_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.Position)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "rem_one_pobj_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.RemoveOnePObj)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "rem_all_pobj_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.RemoveAllPObj)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "wait_wobj_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.WorkObjSignal)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "velocity_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.Velocity)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "obj_in_queue_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.ObjectsInQueue)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "dir_of_travel_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.DirectionOfTravel)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "pos_in_jobq_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.PosInJobQueue)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "data_ready_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.DataReady)));
                tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "force_job_signal", GetSensorParameterValue(cnvConnection, ConveyorSignal.ForceJob)));

                // Additional parameters for V6
                bool isV6 = ctrl.GetControllerConnection().CheckVersion(6, 0, 0);
                // The 32-bit encoder count parameters are only written on controllers of version 6
                // or later.
                if (isV6)
                {
                    tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "count_from_enc", GetSensorParameterValue(cnvConnection, ConveyorSignal.ExtFromEncoder)));
                    tasks.Add(TrySetConveyorValue(ctrl, domain, type, instName, "count_to_enc", GetSensorParameterValue(cnvConnection, ConveyorSignal.ExtToEncoder)));
                }

                // On a paint system the conveyor values are held in the pib file instead of EIO
                // commands. That file is only saved on version 6, and the save runs outside the
                // tasks list, so its result does not affect the returned value.
                if (isPaintSystem)
                {
                    if (isV6)
                    {
                        ConveyorPibFileParameters pibParams = ConveyorPibFileParameters.FromConnection(cnvConnection);
                        pibParams.SaveToController();
                    }
                }
                else // Non-paint system (Normal robots use EIO)
                {
                    // Set EIO commands
                    domain = "EIO";
                    type = isV6 ? "DEVICENET_COMMAND" : "EIO_COMMAND";

                    tasks.Add(TrySetConveyorValue(ctrl, domain, type, "", "CountsPerMeter", cnvConnection.CountsPerMeter, eioUnit));
                    // The distance values go from metres to millimetres: a QueueTrackingDistance
                    // of 0.1 is written as 100. CountsPerMeter is written without scaling.
                    tasks.Add(TrySetConveyorValue(ctrl, domain, type, "", "QueueTrckDist", cnvConnection.QueueTrackingDistance * 1000, eioUnit));
                    tasks.Add(TrySetConveyorValue(ctrl, domain, type, "", "StartWinWidth", cnvConnection.StartWindowWidth * 1000, eioUnit));
                    tasks.Add(TrySetConveyorValue(ctrl, domain, type, "", "SyncSeparation", cnvConnection.SyncSeparation * 1000, eioUnit));
                }

                // Wait for all updates to complete and check that no error occurred
                RobApiResult[] results = await Task.WhenAll(tasks);
                // A negative Status counts as a failure. Every write is still attempted, so a
                // partial failure can leave some values already changed.
                return results.All(r => r.Status >= 0);
            });

            return sucess;
        }

        /// <summary>
        /// Updates all connection signals for a <see cref="ConveyorConnection"/>, computing the correct string value 
        /// based on the chosen <see cref="VcConfigurationData.CfgConveyor"/> of the <see cref="ConveyorConnection"/>.
        /// </summary>
        /// <param name="cnvConnection">The <see cref="ConveyorConnection"/> we wish to set the parameters for.</param>
        public void UpdateConnectionSignals(ConveyorConnection cnvConnection)
        {
            // Copies the configured sensor, device and signal names onto the connection. A null
            // connection throws NullReferenceException here.
            RsIrc5Controller ctrl = cnvConnection.Irc5Controller;
            if (ctrl == null)
                return;

            VcConfigurationData config = VcManager.GetConfigData(ctrl);
            if (config == null)
                return;

            VcConfigurationData.CfgConveyor cfgCnv;
            if (!config.Conveyors.TryGetValue(cnvConnection.MechanicalUnitName, out cfgCnv))
                return;

            // Update the basic properties
            string eioUnit = cfgCnv.Unit;
            cnvConnection.SensorName = cfgCnv.Sensor;
            cnvConnection.DeviceName = eioUnit;

            // Update CONVEYOR_CAN_SENSOR params
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.FromEncoder16Bits1);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.FromEncoder16Bits2);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.ToEncoder16Bits1);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.ToEncoder16Bits2);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.ToEncoderStrobe);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.IsConnected);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.DropWorkObjSignal);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.NewObjStrobe);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.NullSpeed);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.ObjectLost);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.Position);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.RemoveOnePObj);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.RemoveAllPObj);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.WorkObjSignal);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.Velocity);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.ObjectsInQueue);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.DirectionOfTravel);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.PosInJobQueue);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.DataReady);
            SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.ForceJob);

            // Additional parameters version 6
            if (ctrl.GetControllerConnection().CheckVersion(6, 0, 0))
            {
                SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.ExtFromEncoder);
                SetSensorParameter(cnvConnection, cfgCnv, ConveyorSignal.ExtToEncoder);
            }
        }

        /// <summary>
        /// Updates a <see cref="ConveyorConnection"/> with the conveyor configuration data found on its controller.
        /// </summary>
        /// <param name="cnvConnection">The <see cref="ConveyorConnection"/> to update.</param>
        public void UpdateConnectionFromController(ConveyorConnection cnvConnection)
        {
            RsIrc5Controller ctrl = cnvConnection.Irc5Controller;
            if (ctrl == null)
                return;

            VcConfigurationData config = VcManager.GetConfigData(ctrl);
            if (config == null)
                return;

            VcConfigurationData.CfgConveyor cfgCnv;
            if (!config.Conveyors.TryGetValue(cnvConnection.MechanicalUnitName, out cfgCnv))
                return;

            string eioUnit = cfgCnv.Unit;

            // read paint systems parameters from the pib file
            if (config.IsPaintSystem)
            {
                // A paint system whose pib file cannot be loaded leaves these parameters
                // unchanged, while the distances and signals below are still copied.
                ConveyorPibFileParameters.LoadFromController(ctrl)?.WriteToConnection(cnvConnection);
            }
            // read non-paint systems EIO commands
            else
            {
                List<VcConfigurationData.CfgEioCommand> eioCommands =
                    config.EioCommands.Where(e => e.Unit.Equals(eioUnit, StringComparison.OrdinalIgnoreCase)).ToList();

                VcConfigurationData.CfgEioCommand command;

                // CountsPerMeter
                command = eioCommands.FirstOrDefault(c => c.Type.StartsWith("CountsPerMeter"));
                if (command != null && !string.IsNullOrEmpty(command.Value))
                {
                    double cmdVal = Convert.ToDouble(command.Value, CultureInfo.InvariantCulture);
                    // A fractional count is rounded to the nearest whole number; a negative or too
                    // large value makes Convert.ToUInt32 throw OverflowException.
                    cnvConnection.CountsPerMeter = Convert.ToUInt32(cmdVal);
                }

                // QueueTrckDist
                command = eioCommands.FirstOrDefault(c => c.Type.StartsWith("QueueTrckDist"));
                if (command != null && !string.IsNullOrEmpty(command.Value))
                    cnvConnection.QueueTrackingDistance = Convert.ToDouble(command.Value, CultureInfo.InvariantCulture) / 1000d;

                // StartWinWidth
                command = eioCommands.FirstOrDefault(c => c.Type.StartsWith("StartWinWidth"));
                if (command != null && !string.IsNullOrEmpty(command.Value))
                    cnvConnection.StartWindowWidth = Convert.ToDouble(command.Value, CultureInfo.InvariantCulture) / 1000d;

                // SyncSeparation
                command = eioCommands.FirstOrDefault(c => c.Type.StartsWith("SyncSeparation"));
                if (command != null && !string.IsNullOrEmpty(command.Value))
                    cnvConnection.SyncSeparation = Convert.ToDouble(command.Value, CultureInfo.InvariantCulture) / 1000d;
            }

            // These are whole millimetres, as in IsSetupUpdated, converted to metres.
            cnvConnection.MaximumDistance = Convert.ToDouble(cfgCnv.MaxDist) / 1000d;
            cnvConnection.MinimumDistance = Convert.ToDouble(cfgCnv.MinDist) / 1000d;

            // The signal names are refreshed last; this repeats the config lookup done above.
            UpdateConnectionSignals(cnvConnection);
        }

        /// <summary>
        /// Releases the resources used by the service.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Gets the name of the signal string for a <see cref="VcConfigurationData.CfgConveyor"/> 
        /// and <see cref="ConveyorSignal"/>.
        /// </summary>
        /// <param name="cfgCnvObj">The <see cref="VcConfigurationData.CfgConveyor"/> to get the signal from.</param>
        /// <param name="conveyorSignal">The <see cref="ConveyorSignal"/> to get.</param>
        /// <returns>The name of the signal on the controller.</returns>
        private static string GetCfgCnvObjSignal(VcConfigurationData.CfgConveyor cfgCnvObj, ConveyorSignal conveyorSignal)
        {
            switch (conveyorSignal)
            {
                case ConveyorSignal.FromEncoder16Bits1:
                    return cfgCnvObj.Cnt1FromEnc16bitSignal;
                case ConveyorSignal.ToEncoder16Bits1:
                    return cfgCnvObj.Cnt1ToEnc16bitSignal;
                case ConveyorSignal.FromEncoder16Bits2:
                    return cfgCnvObj.Cnt2FromEnc16bitSignal;
                case ConveyorSignal.ToEncoder16Bits2:
                    return cfgCnvObj.Cnt2ToEnc16bitSignal;
                case ConveyorSignal.ExtFromEncoder:
                    return cfgCnvObj.CntFromEnc32bitSignal;
                case ConveyorSignal.ExtToEncoder:
                    return cfgCnvObj.CntToEnc32bitSignal;
                case ConveyorSignal.ToEncoderStrobe:
                    return cfgCnvObj.CntToEncStrobeSignal;
                case ConveyorSignal.IsConnected:
                    return cfgCnvObj.ConnectedSignal;
                case ConveyorSignal.DataReady:
                    return cfgCnvObj.DataReadySignal;
                case ConveyorSignal.DirectionOfTravel:
                    return cfgCnvObj.DirOfTravel;
                case ConveyorSignal.DropWorkObjSignal:
                    return cfgCnvObj.DropWobjSignal;
                case ConveyorSignal.ForceJob:
                    return cfgCnvObj.ForceJobSignal;
                case ConveyorSignal.NewObjStrobe:
                    return cfgCnvObj.NewObjStrobeSignal;
                case ConveyorSignal.NullSpeed:
                    return cfgCnvObj.NullspeedSignal;
                case ConveyorSignal.ObjectsInQueue:
                    return cfgCnvObj.ObjectsInQSignal;
                case ConveyorSignal.ObjectLost:
                    return cfgCnvObj.ObjectLostSignal;
                case ConveyorSignal.PosInJobQueue:
                    return cfgCnvObj.PosInJobQSignal;
                case ConveyorSignal.Position:
                    return cfgCnvObj.PositionSignal;
                case ConveyorSignal.RemoveOnePObj:
                    return cfgCnvObj.RemOnePObjSignal;
                case ConveyorSignal.RemoveAllPObj:
                    return cfgCnvObj.RemAllPObjSignal;
                case ConveyorSignal.WorkObjSignal:
                    return cfgCnvObj.WaitWobjSignal;
                case ConveyorSignal.Velocity:
                    return cfgCnvObj.VelocitySignal;
                // The 32-bit encoder signals map here as well, so SetSensorParameter can handle
                // them; any other signal throws.
                default:
                    throw new NotSupportedException(conveyorSignal.ToString());
            }
        }

        /// <summary>
        /// Returns the sensor parameter value of a <see cref="ConveyorConnection"/> given a <see cref="ConveyorSignal"/>.
        /// </summary>
        /// <param name="cnvConnection">The <see cref="ConveyorConnection"/> to get the value from.</param>
        /// <param name="signal">The <see cref="ConveyorSignal"/>to get the value from.</param>
        /// <returns>The value of the connection's signal.</returns>
        private static string GetSensorParameterValue(ConveyorConnection cnvConnection, ConveyorSignal signal)
        {
            string value;
            // A missing signal returns null instead of throwing.
            cnvConnection.SignalNames.TryGetValue(signal, out value);
            return value;
        }

        /// <summary>
        /// Sets a sensor signal parameter to the given value.
        /// </summary>
        /// <param name="cnvConnection">The <see cref="ConveyorConnection"/> to set the parameter for.</param>
        /// <param name="cfgCnvObj">The <see cref="VcConfigurationData.CfgConveyor"/> we wish to set the signals from.</param>
        /// <param name="signal">The <see cref="ConveyorSignal"/> to set.</param>
        private static void SetSensorParameter(ConveyorConnection cnvConnection, VcConfigurationData.CfgConveyor cfgCnvObj, ConveyorSignal signal)
        {
            string value = GetCfgCnvObjSignal(cfgCnvObj, signal);
            // A null or empty configured value removes the signal, so a later lookup returns null.
            if (string.IsNullOrEmpty(value))
            {
                cnvConnection.SignalNames.Remove(signal);
                return;
            }
            cnvConnection.SignalNames[signal] = value;
        }

        /// <summary>
        /// Checks if a <see cref="ConveyorSignal"/> is equal between a <see cref="ConveyorConnection"/>
        /// and a <see cref="VcConfigurationData.CfgConveyor"/>.
        /// </summary>
        /// <param name="conveyorSignal">The <see cref="ConveyorSignal"/> to check.</param>
        /// <param name="cnvConnection">The <see cref="ConveyorConnection"/>.</param>
        /// <param name="cfgCnvObj">The <see cref="VcConfigurationData.CfgConveyor"/>.</param>
        /// <returns><c>true</c> if the signals are equal, <c>false</c> otherwise.</returns>
        private static bool SignalEquals(
            ConveyorSignal conveyorSignal,
            ConveyorConnection cnvConnection,
            VcConfigurationData.CfgConveyor cfgCnvObj)
        {
            // Null and empty are both treated as empty, so a signal missing on both sides counts
            // as equal. The comparison is ordinal and case-sensitive.
            string signal1 = GetCfgCnvObjSignal(cfgCnvObj, conveyorSignal) ?? string.Empty;
            string signal2 = GetSensorParameterValue(cnvConnection, conveyorSignal) ?? string.Empty;
            return signal1.Equals(signal2);
        }
    }
}
