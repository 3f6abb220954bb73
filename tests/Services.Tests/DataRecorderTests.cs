/*
 * Drives the host data recorder's controller source. Tests subscribe ids and write the values a
 * controller would stream, then read the source's records. `Subscribe` resolves each id to a
 * listed signal or builds one, and keeps every signal in `_subscribed` so that `DisposeAsync` can
 * remove them from the shared source. Each test notes `Source.Records.Count` before writing and
 * reads only later records, since records from earlier tests stay in the source. The write calls
 * take the time in seconds, the controller and the unit or signal, and derived signals such as
 * maximum acceleration and energy are computed from them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.Services.Controller;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// J15: the controller source of the host's data recorder (list, subscribe, write, record).
    /// </summary>
    public class DataRecorderTests : StationTest
    {
        /// <summary>
        /// This is the source's key in `Simulator.DataRecorder.Sources` and the first element of
        /// ids built by hand, as for the per-axis path below.
        /// </summary>
        private const string SourceId = "RobotStudio.ControllerSource";
        /// <summary>
        /// Holds every signal passed to `Subscribe`, including refused ones, so that `DisposeAsync`
        /// can unsubscribe them all.
        /// </summary>
        private readonly List<DataRecorderSignal> _subscribed = new List<DataRecorderSignal>();

        private static DataRecorderControllerSource Source
        {
            get { return (DataRecorderControllerSource)Simulator.DataRecorder.Sources[SourceId]; }
        }

        private static BuiltInControllerSourceSignals Ids
        {
            get { return Station.ActiveStation.BuiltInDataRecorderSignals.ControllerSignals; }
        }

        /// <summary>
        /// Builds a motion signal id on this controller's system, defaulting to ROB_1.
        /// </summary>
        private string Motion(BuiltInDataRecorderMotionSignal signal, string unit = "ROB_1")
        {
            return Ids.GetMotionId(Ctrl.SystemId, unit, signal);
        }

        /// <summary>
        /// The source is the host's single one: what a test subscribed is unsubscribed again.
        /// </summary>
        public override async Task DisposeAsync()
        {
            await Simulator.DataRecorder.Unsubscribe(_subscribed);
            await base.DisposeAsync();
        }

        /// <summary>
        /// Subscribes the listed signals with these ids (or, for ids not listed, signals made from
        /// the id as a saved set would hold them) and returns the failed ones.
        /// </summary>
        private async Task<DataRecorderSignal[]> Subscribe(params string[] ids)
        {
            IList<DataRecorderSignal> listed = Simulator.DataRecorder.GetSignals();
            // An id not in the list still becomes a signal: a number with linear interpolation and
            // the motion tag, named by the id itself. The source then decides whether to accept
            // it, as the refused ROB_2 and axis 6 ids show.
            DataRecorderSignal[] signals = ids.Select(id => listed.FirstOrDefault(s => s.Id == id)
                ?? DataRecorderSourceBase.CreateSignal(SourceId, id, new DataRecorderSignalInfo(SignalDataType.Number, SignalInterpolationType.Linear, BuiltInControllerSourceSignals.MotionSignalTag), id)).ToArray();
            _subscribed.AddRange(signals);
            return (await Simulator.DataRecorder.Subscribe(signals)).ToArray();
        }

        private static DataRecorderEntry[] Recorded(int from, string id)
        {
            // Records from before `from` are skipped first, and only then filtered by id.
            return Source.Records.Skip(from).Where(e => e.SignalId == id).ToArray();
        }

        [Fact]
        public async Task TheHostListsSubscribesAndReadsTheRecord()
        {
            // doGripper is set to 1 before subscribing, so its initial value below is 1.
            await Service.SetIOValue(Ctrl, "doGripper", 1);
            IList<DataRecorderSignal> listed = Simulator.DataRecorder.GetSignals();
            // The number of listed signals is checked per tag, in the order the tags first appear
            // in the list.
            Assert.Equal("IO 5, Joint 6, EventLog 7, Motion 19, Derived 3", string.Join(", ", listed.GroupBy(s => s.Info.Tag).Select(g => g.Key + " " + g.Count())));
            DataRecorderSignal ao = listed.Single(s => s.Id == Ids.GetIOSignalId("System1", "aoSpeed"));
            Assert.Equal((SignalDataType.Number, SignalInterpolationType.Linear, 0.0, 10.0), (ao.Info.DataType, ao.Info.InterpolationType, ao.Info.MinValue, ao.Info.MaxValue));
            Assert.Equal(15, listed.Single(s => s.Id.EndsWith("\\goProgram")).Info.MaxValue);
            Assert.Equal(1.22, listed.Single(s => s.Id == Ids.GetJointIdByMechanicalUnit("System1", "ROB_1", 3)).Info.MaxValue);
            Assert.EndsWith("\\Controller1\\Event Log\\Operational", listed.Single(s => s.Id == Ids.GetEventLogId("System1", 1)).DisplayPath);

            string gripper = Ids.GetIOSignalId("System1", "doGripper"), j1 = Ids.GetJointIdByMechanicalUnit("System1", "ROB_1", 1);
            string log1 = Ids.GetEventLogId("System1", 1), speed = Motion(BuiltInDataRecorderMotionSignal.tcp_speed);
            string singularity = Motion(BuiltInDataRecorderMotionSignal.model_inverse_near_singularity);
            int mark = Source.Records.Count;
            Assert.Empty(await Subscribe(gripper, j1, singularity, log1, speed));
            Assert.Equal(1f, _subscribed[0].InitialValue);

            // Written as VcSimHelper writes what the controller streams.
            await Service.SetIOValue(Ctrl, "doGripper", 0);
            // Process times arrive in milliseconds and become seconds, and a missing time counts
            // as 0.
            foreach (InfoStreamIOEvent e in Connection.InfoStream.GetInfoStreamHelper().GetIOEvents())
            {
                Source.WriteIOSignal(0.001 * (e.ProcessTime ?? 0), Ctrl, e.Signal, e.Value);
            }
            // Joint 1 records 0.1. The fifth joint value, 0.2, comes back as the near-singularity
            // record.
            Source.WriteJoints(0.5, Ctrl, Ctrl.MechanicalUnits["ROB_1"].Mechanism, "ROB_1", new[] { 0.1, 0, 0, 0, 0.2, 0 });
            Source.WriteMotionSignal(0.5, Ctrl, "ROB_1", (int)BuiltInDataRecorderMotionSignal.tcp_speed, "0.25");
            Source.WriteEventLog(0.6, Ctrl, 10052, "10052|Motors on");

            // Values keep the type of each signal: the digital output as bool false, joints as
            // double, the TCP speed text "0.25" as float 0.25, and the event log as its text.
            Assert.Equal(new[] { (gripper, (object)false), (j1, 0.1), (singularity, 0.2), (speed, 0.25f), (log1, "10052|Motors on") }, Source.Records.Skip(mark).Select(e => (e.SignalId, e.Value)));
        }

        /// <summary>
        /// With a 0.1 s gap, which is more than 0.048 s, an extra record holding the old value 1 is
        /// written at 1.1 - 0.024 = 1.076. A 0.04 s gap gets none.
        /// </summary>
        [Theory]
        [InlineData("aoSpeed", 0.1, true)]   // a linear number quiet for more than 2 x 0.024 s
        [InlineData("aoSpeed", 0.04, false)] // quiet for less
        [InlineData("goProgram", 0.1, false)] // integers step
        [InlineData("diStart", 0.1, false)]   // logical values step
        public async Task ALinearNumberQuietForLongerIsPaddedWithItsLastValue(string name, double gap, bool padded)
        {
            string id = Ids.GetIOSignalId("System1", name);
            await Subscribe(id);
            int mark = Source.Records.Count;
            Source.WriteIOSignal(1.0, Ctrl, name, 1f);
            Source.WriteIOSignal(1.0 + gap, Ctrl, name, 0f);

            DataRecorderEntry[] rec = Recorded(mark, id);
            double[] times = padded ? new[] { 1.0, 1.0 + gap - 0.024, 1.0 + gap } : new[] { 1.0, 1.0 + gap };
            Assert.Equal(times, rec.Select(e => e.Time));
            // Whether a pad was written or not, the record before the last holds the first value.
            // Without a pad, that record is the first one itself.
            Assert.Equal(rec[0].Value, rec[rec.Length - 2].Value);
        }

        [Fact]
        public async Task MaximumAccelerationIsTheLargestMagnitudeOfEachSegmentDrawnAcrossIt()
        {
            // Segments start when the target counter changes. The first segment, from 1.0 to 1.3,
            // has -3.5 and 2, and the largest magnitude, 3.5, is drawn across it. The repeated
            // counter 1 at 1.25 starts nothing. The second segment, from 1.3 to 1.5, gets 1.
            // Before the first segment the value is 0, from 0.0 to 1.0.
            string maxAcc = Motion(BuiltInDataRecorderMotionSignal.segment_acc_max);
            Assert.Empty(await Subscribe(maxAcc));
            int mark = Source.Records.Count;
            foreach ((double t, BuiltInDataRecorderMotionSignal s, string v) in new[]
            {
                (1.0, BuiltInDataRecorderMotionSignal.target_counter, "1"), (1.1, BuiltInDataRecorderMotionSignal.segment_acc, "-3.5"),
                (1.2, BuiltInDataRecorderMotionSignal.segment_acc, "2"), (1.25, BuiltInDataRecorderMotionSignal.target_counter, "1"),
                (1.3, BuiltInDataRecorderMotionSignal.target_counter, "2"), (1.4, BuiltInDataRecorderMotionSignal.segment_acc, "1"),
                (1.5, BuiltInDataRecorderMotionSignal.target_counter, "3")
            })
            {
                Source.WriteMotionSignal(t, Ctrl, "ROB_1", (int)s, v);
            }
            Assert.Equal(new[] { (0.0, 0f), (1.0, 0f), (1.0, 3.5f), (1.3, 3.5f), (1.3, 1f), (1.5, 1f) },
                Recorded(mark, maxAcc).Select(e => (e.Time, (float)e.Value)));
        }

        [Fact]
        public async Task EnergyIntegratesPositivePowerAndRestartsWhenTimeDoesNotAdvance()
        {
            string energy = Motion(BuiltInDataRecorderMotionSignal.joint_total_motor_power);
            Assert.Empty(await Subscribe(energy));
            int mark = Source.Records.Count;
            foreach ((double t, string power) in new[] { (0.0, "500"), (0.02, "500"), (0.2, "-100"), (0.24, "1000"), (0.24, "1000") })
            {
                Source.WriteMotionSignal(t, Ctrl, "ROB_1", (int)BuiltInDataRecorderMotionSignal.joint_moc_power, power);
            }
            // 0.02 s x 500 W; regeneration adds nothing (padded before); 0.04 s x 1000 W; no time: 0.
            Assert.Equal(new[] { (0.0, 0f), (0.02, 10f), (0.176, 10f), (0.2, 10f), (0.24, 50f), (0.24, 0f) },
                Recorded(mark, energy).Select(e => (System.Math.Round(e.Time, 3), (float)System.Math.Round((float)e.Value, 3))));
            // Only the energy signal was subscribed, so the power samples fed into it are not
            // recorded themselves.
            Assert.Empty(Recorded(mark, Motion(BuiltInDataRecorderMotionSignal.joint_moc_power)));
        }

        [Theory]
        [InlineData(10052, "1")] // category = id / 10000
        [InlineData(95001, null)] // category 9 is not listed: only the common one records it
        public async Task AnEventLogMessageGoesToItsCategoryAndToCategoryZero(int id, string category)
        {
            // Every event log signal is subscribed, including category 0.
            string[] all = Simulator.DataRecorder.GetSignals().Where(s => s.Info.Tag == BuiltInControllerSourceSignals.EventLogSignalTag).Select(s => s.Id).ToArray();
            Assert.Empty(await Subscribe(all));
            int mark = Source.Records.Count;
            // A null text is recorded as an empty string, as the last assertion checks.
            Source.WriteEventLog(2.0, Ctrl, id, null);

            // The record for the message's own category comes first, then the one for category 0.
            string[] expected = new[] { category, "0" }.Where(c => c != null).Select(c => Ids.GetEventLogId("System1", int.Parse(c))).ToArray();
            Assert.Equal(expected, Source.Records.Skip(mark).Select(e => e.SignalId));
            Assert.All(Source.Records.Skip(mark), e => Assert.Equal("", e.Value));
        }

        [Fact]
        public async Task RefusedSignalsAreReturnedLoggedUnlessPerJointAndNotRecorded()
        {
            // ROB_2 exists only on the host, so the controller refuses its TCP speed.
            Ctrl.CreateMechUnit("ROB_2"); // a station unit the controller does not have
            string rob2Speed = Motion(BuiltInDataRecorderMotionSignal.tcp_speed, "ROB_2"), gone = Ids.GetIOSignalId("System1", "diGone");
            // The per-axis `GroupPos` path has a "{0}" place for the axis number, which is filled
            // with 6 and 2 below.
            string axis = DataRecorderSignal.GetPathFromParameters(new[] { SourceId, "System1", "ROB_1", "Motion", "{0}", ((int)RobInfoStreamMocSignalType.GroupPos).ToString() });
            int logs = Logger.Messages.Count;

            DataRecorderSignal[] failed = await Subscribe(rob2Speed, gone, string.Format(axis, 6), string.Format(axis, 2),
                Ids.GetIOSignalId("System1", "doGripper"), Motion(BuiltInDataRecorderMotionSignal.tcp_speed));

            // The refused ids come back in this order, not in the order they were asked for. Axis
            // 6 is refused and axis 2 is accepted.
            Assert.Equal(new[] { gone, rob2Speed, string.Format(axis, 6) }, failed.Select(s => s.Id));
            // Only two messages are logged, so the refused per-joint signal writes none. Each
            // message names the signal by its display path.
            Assert.Equal(new[] { "Could not subscribe to the signal IO\\diGone.", "Could not subscribe to the signal Controller1\\Mechanical Units\\ROB_2 []\\TCP\\TCP Speed." },
                Logger.Messages.Skip(logs).Select(m => m.Text));
            // The three accepted ids are axis 2, doGripper and ROB_1's TCP speed.
            Assert.Equal(3, Source.SubscribedSignalIds.Count);
            int mark = Source.Records.Count;
            // Writes to the refused ROB_2 speed and axis 6 make no records. The other accepted
            // signals get no writes here.
            Source.WriteMotionSignal(1.0, Ctrl, "ROB_2", (int)BuiltInDataRecorderMotionSignal.tcp_speed, "1");
            Source.WriteMotionSignal(1.0, Ctrl, "ROB_1", (int)RobInfoStreamMocSignalType.GroupPos, "1", 6);
            Source.WriteMotionSignal(1.0, Ctrl, "ROB_1", (int)RobInfoStreamMocSignalType.GroupPos, "1", 2);
            Assert.Equal(new[] { string.Format(axis, 2) }, Source.Records.Skip(mark).Select(e => e.SignalId));
        }

        [Fact]
        public async Task UnsubscribingResubscribesTheRestAtTheController()
        {
            string gripper = Ids.GetIOSignalId("System1", "doGripper"), speed = Ids.GetIOSignalId("System1", "aoSpeed");
            await Subscribe(gripper, speed);
            // Only the aoSpeed signal is removed, and doGripper stays subscribed.
            await Simulator.DataRecorder.Unsubscribe(_subscribed.Where(s => s.Id == speed).ToArray());

            await Service.SetIOValue(Ctrl, "aoSpeed", 3.0);
            await Service.SetIOValue(Ctrl, "doGripper", 1);
            // The info stream reports only doGripper, which shows that the controller subscription
            // was rebuilt with the remaining signal.
            Assert.Equal(new[] { "doGripper" }, Connection.InfoStream.GetInfoStreamHelper().GetIOEvents().Select(e => e.Signal));
            Assert.Equal(new[] { gripper }, Source.SubscribedSignalIds);
        }

        /// <summary>
        /// The key is chosen from display texts in the path below the controller. For example, "TCP
        /// Position\X" gives Position and "Configuration\Cf1" gives `RobotConfigurations`.
        /// </summary>
        [Theory]
        [InlineData("I/O Signals", "IOSystem")]
        [InlineData("I/O Signals\\d652\\diStart", "IOUnit")]
        [InlineData("Mechanical Units", "Mechanism")]
        [InlineData("Mechanical Units\\ROB_1 [ROB_1]", "Robot")]
        [InlineData("Mechanical Units\\ROB_1 [ROB_1]\\Joints\\Near Joint Limit", "Joint")]
        [InlineData("Mechanical Units\\ROB_1 [ROB_1]\\Target\\Fine Point", "RsTarget")]
        [InlineData("Mechanical Units\\ROB_1 [ROB_1]\\TCP\\TCP Speed", "Tool")]
        [InlineData("Mechanical Units\\ROB_1 [ROB_1]\\TCP\\TCP Position\\X", "Position")]
        [InlineData("Mechanical Units\\ROB_1 [ROB_1]\\TCP\\TCP Orientation\\Q1", "Orientation")]
        [InlineData("Mechanical Units\\ROB_1 [ROB_1]\\TCP\\Configuration\\Cf1", "RobotConfigurations")]
        [InlineData("Event Log\\Common", "EventRecorder")]
        [InlineData("Total Motor Power", "Controller")]
        public void ImageKeysFollowTheDisplayTexts(string path, string imageKey)
        {
            // The full path is "Controllers", then "#" with the controller's unique id, then the
            // controller's display name, then the row's path.
            Assert.Equal(imageKey, Source.GetImageKey("Controllers\\#" + Ctrl.UniqueId + "\\Controller1\\" + path));
        }
    }
}
