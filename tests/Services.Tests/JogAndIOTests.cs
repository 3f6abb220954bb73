using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// J6 jog joints, J8 I/O, J12 errors and process time.
    /// </summary>
    public class JogAndIOTests : StationTest
    {
        private static readonly double[] Target = { 10, 20, 30, 40, 50, 60, 0, 0, 0, 0, 0, 0 };

        private RsMechanicalUnit Robot
        {
            get { return Ctrl.MechanicalUnits["ROB_1"]; }
        }

        private float[] RobotAxes()
        {
            RobJointTarget jt = Vc.GetJointPositions("ROB_1");
            return new[] { jt.robax.rax_1, jt.robax.rax_2, jt.robax.rax_3, jt.robax.rax_4, jt.robax.rax_5, jt.robax.rax_6 };
        }

        [Fact]
        public async Task SetJointValuesMovesTheUnitInManualAndReturnsToAuto()
        {
            await Service.SetJointValues(Robot, Target);
            Assert.Equal(Target.Take(6).Select(v => (float)v), RobotAxes());
            Assert.Equal(RobControllerOperatingMode.Auto, Vc.OperatingMode);
            Assert.True(Vc.MotorsOn);
        }

        [Theory]
        [InlineData(RobControllerOperatingMode.Auto, false)]
        [InlineData(RobControllerOperatingMode.ManualReducedSpeed, true)]
        public async Task SetJointValuesKeepsOtherModesAndSwitchesTheMotorsOff(RobControllerOperatingMode mode, bool motorsOn)
        {
            Vc.OperatingMode = mode;
            Vc.SetMotors(motorsOn);
            await Service.SetJointValues(Robot, Target);
            Assert.Equal(Target.Take(6).Select(v => (float)v), RobotAxes());
            Assert.Equal(mode, Vc.OperatingMode);
            Assert.False(Vc.MotorsOn);
        }

        [Fact]
        public async Task SetJointValuesNeedsAUnitAndTwelveValuesAndStaysUsableAfterAFailure()
        {
            await Assert.ThrowsAsync<ArgumentNullException>(() => Service.SetJointValues(null, Target));
            await Assert.ThrowsAsync<ArgumentNullException>(() => Service.SetJointValues(Robot, null));
            await Assert.ThrowsAsync<ArgumentException>(() => Service.SetJointValues(Robot, Target.Take(6).ToArray()));
            await Assert.ThrowsAsync<ArgumentException>(() => Service.SetJointValues(Robot, Target.Concat(new[] { 0.0 }).ToArray()));
            Assert.Equal(new float[6], RobotAxes());

            await Service.SetJointValues(Robot, Target).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(10f, RobotAxes()[0]);
        }

        [Fact]
        public async Task ASecondSetJointValuesWaitsUntilTheFirstIsBackInAuto()
        {
            // The first call is held inside the controller (in manual) while the second starts:
            // run at once, the second would see manual and switch the motors off.
            Task first, second;
            bool held;
            Monitor.Enter(Vc.SyncRoot);
            try
            {
                first = Task.Run(() => Service.SetJointValues(Robot, new double[12]));
                held = SpinWait.SpinUntil(() => Vc.OperatingMode == RobControllerOperatingMode.ManualFullSpeed, 5000);
                second = Task.Run(() => Service.SetJointValues(Robot, Target));
                Thread.Sleep(200);
            }
            finally
            {
                Monitor.Exit(Vc.SyncRoot);
            }
            await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(held);
            Assert.Equal(10f, RobotAxes()[0]);
            Assert.Equal(RobControllerOperatingMode.Auto, Vc.OperatingMode);
            Assert.True(Vc.MotorsOn);
        }

        [Fact]
        public async Task SetIOValueWritesASubscribedSignalThatComesOutAsAnIOEvent()
        {
            Tuple<string, int>[] statuses = await Service.SubscribeIOSignals(Ctrl, "test", new[] { "doGripper", "doNone" });
            Assert.Equal(new[] { Tuple.Create("doGripper", 1), Tuple.Create("doNone", -1) }, statuses);

            TaskCompletionSource<object> seen = new TaskCompletionSource<object>();
            Action<string, object, double> onIO = (signal, value, time) => { if (signal == "doGripper") seen.TrySetResult(value); };
            Ctrl.IOSignalEvent += onIO;
            try
            {
                Assert.True(await Service.SetIOValue(Ctrl, "doGripper", true));
                Assert.Equal(1U, Vc.GetSignal("doGripper").DigitalValue);
                Assert.Equal(1U, await seen.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            }
            finally
            {
                Ctrl.IOSignalEvent -= onIO;
            }

            Service.GetIOGroup(Ctrl, "goProgram", out string type, out string unit, out int[] group);
            Assert.Equal(new object[] { "Group", "d652", new[] { 1, 2, 3, 4 } }, new object[] { type, unit, group });
            Service.GetIOGroup(Ctrl, "goNone", out type, out unit, out group);
            Assert.Equal(new object[] { "", "", new int[0] }, new object[] { type, unit, group });
        }

        [Theory]
        [InlineData("goProgram", 5, true, 5.0)]
        [InlineData("aoSpeed", 2.5f, false, 2.5)]
        [InlineData("aoSpeed", 7.5, false, 7.5)]
        public async Task SetIOValueWritesIntegersAsDigitalAndFloatsAsAnalog(string signal, object value, bool digital, double expected)
        {
            Assert.True(await Service.SetIOValue(Ctrl, signal, value));
            RobIOLogicalValue written = Vc.GetSignal(signal);
            Assert.Equal(digital, written.IsDigital);
            Assert.Equal(expected, digital ? written.DigitalValue : written.AnalogValue);
        }

        [Fact]
        public async Task SetIOValueFailsOnAnUnknownSignalAndRefusesOtherValueTypes()
        {
            Assert.False(await Service.SetIOValue(Ctrl, "doNone", true));
            await Assert.ThrowsAsync<RobApiException>(() => Service.SetIOValue(Ctrl, "doNone", true, true, true));
            await Assert.ThrowsAsync<ArgumentException>(() => Service.SetIOValue(Ctrl, "doGripper", "1"));
            Assert.Equal(0U, Vc.GetSignal("doGripper").DigitalValue);
        }

        [Fact]
        public async Task AcknowledgeReachesTheControllerAndProcessTimeCountsOnlyProgramTime()
        {
            await Service.AcknowledgeErrors(Ctrl);
            Assert.Contains(RobAcknowledgeType.ErrorsAndTaskStates, Vc.Acknowledgements);

            await Connection.VirtualTime.SetVirtualTimeMode(RobVirtualTimeMode.WholeSync);
            Vc.AdvanceClock(1000);
            Assert.Equal(0, Service.GetProcessTime(Ctrl));
            Vc.SetExecutionState(RobControllerExecutionState.Running);
            Vc.AdvanceClock(1500);
            Vc.SetExecutionState(RobControllerExecutionState.Stopped);
            Vc.AdvanceClock(1000);
            Assert.Equal(1.5, Service.GetProcessTime(Ctrl), 9);
        }
    }
}
