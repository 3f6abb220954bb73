/*
 * Tests simulation with the virtual controller: time-slice and free-run runs of main, copying
 * controller joint values to the station mechanism on a helper tick, carrying small slice requests
 * forward, the auto start and auto stop settings, and GetTarget's text lookup; a second class runs
 * the two-task System2. Config is the simulator's active configuration, and each test sets its
 * virtual time mode before running. AssertRobotAt compares the station mechanism of ROB_1 with
 * expected degrees, and LastTarget is the end position expected after main finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.Services.Controller;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// J13 simulate with the controller, J14 follow the controller.
    /// </summary>
    public class SimulationTests : StationTest
    {
        /// <summary>
        /// The last MoveAbsJ target of main, in degrees.
        /// </summary>
        private static readonly double[] LastTarget = { 30, 15, 5, 10, 40, -20 };

        private SimulationConfiguration Config
        {
            get { return Simulator.ActiveConfiguration; }
        }

        private void AssertRobotAt(double[] degrees)
        {
            double[] joints = Ctrl.MechanicalUnits["ROB_1"].Mechanism.GetJointValues();
            // Degrees are turned into radians before comparing, e.g. 30 becomes about 0.5236, and
            // each joint must match within 1e-6.
            Assert.All(degrees.Select((d, i) => Math.Abs(d * Math.PI / 180 - joints[i])), error => Assert.True(error < 1e-6));
        }

        [Fact]
        public async Task ATimeSliceSimulationRunsMainToItsEndAndTheRobotEndsAtTheLastTarget()
        {
            List<string> instructions = new List<string>();
            // Collects the value of each motion event; the assertions below expect instruction
            // texts there.
            Ctrl.MotionEvent += (unit, type, value, time) => instructions.Add(value);
            await Connection.InfoStream.GetInfoStreamHelper().SubscribeMocSignals("test", new[] { new RobInfoStreamMocSignal("ROB_1", RobInfoStreamMocSignalType.RunInstructionCycle, -1) });
            Config.VirtualTimeMode = VirtualTimeMode.TimeSlice;

            // The result is the simulated time at which the run ended, well below the 5000 asked
            // for because the program stops it.
            double time = await Simulator.Run(5000);

            // One slice per MoveAbsJ; the actor stops itself at the step after the last one.
            Assert.Equal(4 * Simulator.Resolution, time);
            AssertRobotAt(LastTarget);
            Assert.Equal(RobControllerExecutionState.Stopped, Vc.ExecutionState);
            Assert.Contains(RobAcknowledgeType.ActionDlg, Vc.Acknowledgements);
            Assert.Equal(3, instructions.Count);
            Assert.StartsWith("T_ROB1/MainModule/main/", instructions[2]);
            Assert.Contains("MoveAbsJ [[30,15,5,10,40,-20]", instructions[2]);
            // After the run the controller's virtual time mode reads TimeScale again, though the
            // station ran in TimeSlice.
            Assert.Equal(RobVirtualTimeMode.TimeScale, Connection.GetRetained().State.VirtualTimeMode);
        }

        [Fact]
        public async Task AJointChangeOnTheControllerReachesTheMechanismAtTheNextTick()
        {
            // The helper's timer subscribes the mapped units at its first tick; then the test ticks.
            VcSimHelper helper = VcManager.GetSimHelper(Ctrl);
            await Task.Delay(5 * (int)Simulator.Resolution);
            helper.StopTimer();
            await Task.Delay((int)Simulator.Resolution);
            // The joint values are in degrees and equal LastTarget, so the mechanism can only
            // match if the tick copied them.
            Vc.SetJointPositions("ROB_1", new RobJointTarget { robax = new RobRobJoint { rax_1 = 30, rax_2 = 15, rax_3 = 5, rax_4 = 10, rax_5 = 40, rax_6 = -20 } });

            Assert.True(await helper.Tick());
            AssertRobotAt(LastTarget);
        }

        [Fact]
        public async Task SliceRequestsBelowTenAreCarriedOverIntoTheNextStep()
        {
            Config.VirtualTimeMode = VirtualTimeMode.TimeSlice;
            VcSimActor actor = new VcSimActor();
            actor.Initialize(Ctrl);
            await actor.BeforeStart();
            await actor.Start();
            uint start = Vc.Clock;

            // A 6 ms request is carried over and leaves the controller clock unchanged; the
            // following step to 12.5 then advances it by 12 in one go.
            await actor.BeginSetSimTime(6, 0);
            await actor.EndSetSimTime(6);
            Assert.Equal(start, Vc.Clock);
            await actor.BeginSetSimTime(12.5, 6);
            await actor.EndSetSimTime(12.5);
            Assert.Equal(start + 12, Vc.Clock);
            // Joint 5 at 30 degrees shows the program started moving during the stepped slices.
            AssertRobotAt(new double[] { 0, 0, 0, 0, 30, 0 });

            // Stop comes before Dispose, which mirrors the order a simulation uses.
            await actor.Stop();
            actor.Dispose();
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public async Task WithoutAutoStopOrAutoStartTheSimulationRunsItsFullLength(bool autoStart, bool autoStop)
        {
            Config.VirtualTimeMode = VirtualTimeMode.TimeSlice;
            Config.ControllerConfigurations[Ctrl].AutoStartProgram = autoStart;
            Config.ControllerConfigurations[Ctrl].AutoStopSimulation = autoStop;
            // The task starts unselected; only auto start selects it again and runs the program,
            // otherwise the robot stays at zero.
            Vc.SelectTask("T_ROB1", false);

            // With either setting false, the run is not cut short and lasts the full 20
            // resolutions.
            Assert.Equal(20 * Simulator.Resolution, await Simulator.Run(20 * Simulator.Resolution));
            Assert.Equal(autoStart, Vc.IsTaskSelected("T_ROB1"));
            AssertRobotAt(autoStart ? LastTarget : new double[6]);
        }

        [Fact]
        public async Task AFreeRunSimulationFollowsTheControllersClockUntilTheProgramEnds()
        {
            Config.VirtualTimeMode = VirtualTimeMode.FreeRun;
            uint start = Vc.Clock;

            double time = await Simulator.Run(5000);

            // Free-run time is at least 1 and never more than the controller clock advanced during
            // the run.
            Assert.InRange(time, 1, Vc.Clock - start);
            AssertRobotAt(LastTarget);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task GetTargetGivesTheTextAtTheLastOfOneOrTwoLocations(bool twoLocations)
        {
            string[] lines = File.ReadAllLines(Path.Combine(Vc.SystemPath, "RAPID", "T_ROB1", "MainModule.mod"));
            // FindIndex is zero-based, so adding one gives the line number of the first MoveAbsJ;
            // with two locations the second is the next line.
            int first = Array.FindIndex(lines, l => l.Contains("MoveAbsJ")) + 1, last = twoLocations ? first + 1 : first;
            // A location has the form /MainModule/n,9:n,length, from column 9 to the end of line
            // n.
            Func<int, string> at = n => string.Format("/MainModule/{0},9:{0},{1}", n, lines[n - 1].Length);
            string data = "/T_ROB1" + at(first) + (twoLocations ? at(last) : "");

            string target = await VcManager.GetSimHelper(Ctrl).GetTarget(data);

            string caller = twoLocations ? "T_ROB1/MainModule/main/" + first : "/";
            // The result joins with "|" the last location, its caller (the first location, or "/"
            // for one), the text of the last line from column 9 onward, and the request unchanged.
            Assert.Equal(string.Format("T_ROB1/MainModule/main/{0}|{1}|{2}|{3}", last, caller, lines[last - 1].Substring(8), data), target);
        }
    }

    /// <summary>
    /// J13 on the test system's two motion tasks, each with its own unit group.
    /// </summary>
    public class TwoTaskSimulationTests : StationTest
    {
        /// <summary>
        /// StationTest starts this system instead of System1.
        /// </summary>
        protected override string SystemName
        {
            get { return "System2"; }
        }

        [Fact]
        public async Task EachRobotEndsAtTheLastTargetOfItsOwnTask()
        {
            Simulator.ActiveConfiguration.VirtualTimeMode = VirtualTimeMode.TimeSlice;

            await Simulator.Run(5000);

            // Reads the first two axes of each unit from the controller, not from the station
            // mechanism.
            Func<string, float[]> at = unit => new[] { Vc.GetJointPositions(unit).robax.rax_1, Vc.GetJointPositions(unit).robax.rax_2 };
            Assert.Equal(new float[] { 20, 10 }, at("ROB_1"));
            Assert.Equal(new float[] { -15, 25 }, at("ROB_2"));
        }
    }
}
