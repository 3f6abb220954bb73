using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Controller;

namespace Example
{
    /// <summary>
    /// The host program's part: a station with one controller, the registered controller
    /// service, and the handler that maps the controller's mechanical units to mechanisms.
    /// </summary>
    public static class StationHost
    {
        private static ControllerService _service;

        /// <summary>
        /// The controller service, created and registered with ApiServices once.
        /// </summary>
        public static ControllerService Service
        {
            get
            {
                if (_service == null)
                {
                    _service = new ControllerService();
                    ApiServices.Controller = _service;
                    ControllerService.MapController += MapController;
                }
                return _service;
            }
        }

        /// <summary>
        /// The folder of a controller system shipped beside the program.
        /// </summary>
        public static string SystemFolder(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, name);
        }

        /// <summary>
        /// Creates the active station with one controller for a system folder and adds the
        /// controller through the service.
        /// </summary>
        public static RsIrc5Controller CreateStation(string systemPath, string controllerName = "Controller1")
        {
            ControllerService service = Service;
            Station station = new Station();
            Project.ActiveProject = station;
            RsIrc5Controller ctrl = new RsIrc5Controller(controllerName, systemPath);
            station.AddController(ctrl);
            service.OnAddController(ctrl);
            return ctrl;
        }

        /// <summary>
        /// Starts the controller, as the host does when a station opens.
        /// </summary>
        public static Task StartController(RsIrc5Controller ctrl)
        {
            return Service.Start(ctrl, VirtualControllerRestartMode.Restart, null, true);
        }

        /// <summary>
        /// Closes the active station: every controller is shut down.
        /// </summary>
        public static async Task CloseStation()
        {
            Station station = Station.ActiveStation;
            if (station == null)
                return;
            Service.BeforeClose(station);
            await VcManager.WaitForPendingShutdowns();
            Project.ActiveProject = null;
        }

        /// <summary>
        /// The host's MapController handler: the configured tasks exist in the station, every
        /// robot or single unit gets a mechanism (its current one, one passed in, or a new one)
        /// mapped with AssociateMechanismWithMechanicalUnits, a conveyor unit is created, and the
        /// controller is marked mapped. A robot with integrated units (a multi-axis robot) is one
        /// mechanism mapped with the robot's unit and its integrated units.
        /// </summary>
        public static void MapController(MapControllerArgs args)
        {
            RsIrc5Controller ctrl = args.Ctrl;
            VcConfigurationData cfg = VcManager.GetConfigData(ctrl);
            foreach (VcConfigurationData.CfgTask task in cfg.Tasks)
            {
                if (!ctrl.Tasks.Concat(ctrl.NonMotionTasks).Any(t => t.Name == task.Name))
                    ctrl.AddTask(task.Name, task.IsMotionTask);
            }

            List<Mechanism> mechanisms = args.Mechs?.ToList() ?? new List<Mechanism>();
            foreach (VcConfigurationData.CfgMechUnit unit in cfg.MechUnitList)
            {
                if (cfg.Conveyors.ContainsKey(unit.Name))
                {
                    VcManager.AddCnvInstance_MechUnitMapping(ctrl, null, new[] { unit.Name });
                    continue;
                }
                if (cfg.Robots.Values.Any(r => r.IntegratedMechUnits.Contains(unit.Name)))
                    continue;
                VcConfigurationData.CfgRobot robot;
                string[] unitNames = new[] { unit.Name }.Concat(cfg.Robots.TryGetValue(unit.RobotName ?? "", out robot) ? robot.IntegratedMechUnits : new List<string>()).ToArray();
                Mechanism mechanism = ctrl.MechanicalUnits[unit.Name]?.Mechanism
                    ?? mechanisms.FirstOrDefault(m => m.Name == unit.Name)
                    ?? CreateMechanism(cfg, unitNames);
                ctrl.GetInternalParentOfType<IRC5ControllerRoot>().AddDummyTask(mechanism);
                Service.AssociateMechanismWithMechanicalUnits(ctrl, mechanism, unitNames, true);
            }
            ControllerHelper.SetMappingState(ctrl, ControllerMappingState.Mapped);
        }

        /// <summary>
        /// A mechanism with the units' joints in kinematic order (kinematic axis numbers, else as
        /// configured): types from the transmissions, limits from the arms, one link per joint and
        /// a flange on the last; a multi-axis robot when it joins several units.
        /// </summary>
        public static Mechanism CreateMechanism(VcConfigurationData cfg, params string[] unitNames)
        {
            string unitName = unitNames[0];
            VcConfigurationData.CfgJoint[] joints = unitNames.SelectMany(cfg.GetMechUnitJointNames).Select(j => cfg.Joints[j]).OrderBy(j => j.KinematicAxisNumber).ToArray();
            Mechanism mechanism = new Mechanism(unitName,
                joints.Select(j => j.Rotating ? JointType.Revolute : JointType.Linear).ToArray(),
                joints.Select(j => cfg.Arms[j.Arm].JointMin).ToArray(),
                joints.Select(j => cfg.Arms[j.Arm].JointMax).ToArray()) { MultiAxisRobot = unitNames.Length > 1 };
            for (int i = 0; i < joints.Length; i++)
            {
                mechanism.ChildInstances.Add(new Link(unitName + "_link" + (i + 1), i) { Parent = mechanism });
            }
            if (joints.Length > 0)
                mechanism.Flanges.Add(new Flange(mechanism.ChildInstances.Last(), DRAVEVIO.Robotics.Math.Matrix4.Identity));
            return mechanism;
        }
    }
}
