using System;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Stations;

namespace Example
{
    /// <summary>
    /// The start: plays the host program's part for one station with one virtual controller.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            RsIrc5Controller ctrl = StationHost.CreateStation(StationHost.SystemFolder("System1"));
            await StationHost.StartController(ctrl);

            Console.WriteLine("Controller {0}: system {1}, state {2}, {3}", ctrl.Name, ctrl.SystemId, ctrl.SystemState, ctrl.MappingState);
            foreach (RsMechanicalUnit unit in ctrl.MechanicalUnits)
            {
                Console.WriteLine("  unit {0}: {1}, {2} joints, mechanism {3}, base frame at {4}", unit.Name, unit.MechanicalUnitType,
                    unit.NumberOfJoints, unit.Mechanism?.Name ?? "(none)", Format(unit.BaseFrame.Matrix.Translation));
            }

            // A short simulation in time slices: the controller runs main's MoveAbsJ moves, one per
            // slice, and the robot's mechanism follows; the program's end stops the simulation.
            Simulator.ActiveConfiguration.VirtualTimeMode = VirtualTimeMode.TimeSlice;
            double time = await Simulator.Run(2000);
            Mechanism robot = ctrl.MechanicalUnits["ROB_1"].Mechanism;
            Console.WriteLine("Simulation: stopped after {0} ms; ROB_1 joints (deg): {1}", time,
                string.Join(", ", robot.GetJointValues().Select(v => (v * 180 / Math.PI).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))));

            await StationHost.CloseStation();
            Console.WriteLine("Station closed: controller {0}", ctrl.SystemState);
            return 0;
        }

        private static string Format(DRAVEVIO.Robotics.Math.Vector3 v)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);
        }
    }
}
