/*
 * Exercises `ConveyorService` on connections that tie a host `Conveyor` to the controller unit
 * CNV1. `AddConveyor` builds both, and `UpdateConnectionFromController` reads the controller setup
 * into the connection. `UpdateControllerFromConnection` writes the setup back, with distances held
 * in metres on the connection and in millimetres in the configuration. `IsSetupUpdated` and
 * `IsBaseFrameUpdated` compare the two sides. `OpenCopy` rewrites the version in system.xml and
 * replaces EIO.cfg, so the same calls run against version 5 EIO commands, a second device and a
 * paint system's parameter file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using Example;
using RobotStudio.Services.Controller;
using RobotStudio.Services.Conveyors;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// J16 conveyor checks, J17 conveyor sync.
    /// </summary>
    public class ConveyorTests : StationTest
    {
        /// <summary>
        /// This is the version 5 layout, with commands found by unit and command type. The
        /// `qtrack2` row comes first, so a lookup that took the first `CountsPerMeter` row would
        /// read 5000 instead of qtrack1's 10000. The write test checks that `c2Counts` stays at
        /// 5000.
        /// </summary>
        private const string Version5Eio = "EIO:CFG_1.0:5:0::\n#\nEIO_COMMAND:\n\n"
            + "      -Name \"c2Counts\" -CommandType \"CountsPerMeter\" -Unit \"qtrack2\" -Value \"5000\"\n"
            + "      -Name \"c1Counts\" -CommandType \"CountsPerMeter\" -Unit \"qtrack1\" -Value \"10000\"\n"
            + "      -Name \"c1Queue\" -CommandType \"QueueTrckDist\" -Unit \"qtrack1\" -Value \"100\"\n"
            + "      -Name \"c1Start\" -CommandType \"StartWinWidth\" -Unit \"qtrack1\" -Value \"200\"\n"
            + "      -Name \"c1Sync\" -CommandType \"SyncSeparation\" -Unit \"qtrack1\" -Value \"50\"\n";

        /// <summary>
        /// This is the version 6 layout, with commands named by type and tied to a device. All
        /// `qtrack2` rows come first with other values, so reading `qtrack1` must match on the
        /// device. Otherwise it would get 300, 400 and 60 instead of 100, 200 and 50 millimetres.
        /// </summary>
        private const string TwoDevicesEio = "EIO:CFG_1.0:6:0::\n#\nDEVICENET_COMMAND:\n\n"
            + "      -Name \"CountsPerMeter\" -Device \"qtrack2\" -Value \"5000\"\n"
            + "      -Name \"QueueTrckDist\" -Device \"qtrack2\" -Value \"300\"\n"
            + "      -Name \"StartWinWidth\" -Device \"qtrack2\" -Value \"400\"\n"
            + "      -Name \"SyncSeparation\" -Device \"qtrack2\" -Value \"60\"\n"
            + "      -Name \"CountsPerMeter\" -Device \"qtrack1\" -Value \"10000\"\n"
            + "      -Name \"QueueTrckDist\" -Device \"qtrack1\" -Value \"100\"\n"
            + "      -Name \"StartWinWidth\" -Device \"qtrack1\" -Value \"200\"\n"
            + "      -Name \"SyncSeparation\" -Device \"qtrack1\" -Value \"50\"\n";

        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test gets its own service.
        /// </summary>
        private readonly ConveyorService _cnv = new ConveyorService();

        [Fact]
        public void ChecksFindTheConnectionAndCompareItWithTheController()
        {
            ConveyorConnection conn = AddConveyor();
            Assert.Same(conn, _cnv.GetConnections(Ctrl).Single());
            // The unit lookup ignores letter case: "cnv1" finds the connection made for "CNV1".
            Assert.Same(conn, _cnv.GetConnection(Ctrl, "cnv1"));
            // A second controller object on the same system path has no connections, so
            // connections belong to the controller instance, not to its path.
            Assert.Null(_cnv.GetConnection(new RsIrc5Controller("Off", Ctrl.SystemPath), "CNV1"));

            // `AddConveyor` starts the conveyor at x = -2 with a travel offset of 2, which lands
            // on CNV1's base frame at x = 0. A travel offset of 2.5 ends at x = 0.5 and fails the
            // check.
            Assert.True(_cnv.IsBaseFrameUpdated(conn));
            conn.TravelOffset = 2.5;
            Assert.False(_cnv.IsBaseFrameUpdated(conn));
            Assert.False(_cnv.IsTaskFrameAlignedConnection(conn));
            // Giving CNV1 an identity base frame turns the task-frame alignment check from false
            // to true.
            Ctrl.MechanicalUnits["CNV1"].BaseFrame.Matrix = Matrix4.Identity;
            Assert.True(_cnv.IsTaskFrameAlignedConnection(conn));

            // A new connection does not match the controller until its values have been read from
            // the controller.
            Assert.False(_cnv.IsSetupUpdated(conn));
            _cnv.UpdateConnectionFromController(conn);
            Assert.True(_cnv.IsSetupUpdated(conn));
        }

        [Fact]
        public async Task SyncWritesTheConnectionToTheControllerInMillimetresAndReadsItBack()
        {
            ConveyorConnection conn = AddConveyor();
            _cnv.UpdateConnectionFromController(conn);
            // These values are in metres, and the configuration stores millimetres. For example,
            // 0.25 becomes "250" and 15.5 becomes "15500".
            conn.CountsPerMeter = 12000;
            conn.QueueTrackingDistance = 0.25;
            conn.StartWindowWidth = 0.5;
            conn.SyncSeparation = 0.125;
            conn.MaximumDistance = 15.5;
            conn.MinimumDistance = -0.25;
            conn.SignalNames[ConveyorSignal.Position] = "c1Pos";
            // With ForceJob removed, the sensor's `force_job_signal` is written as an empty text.
            conn.SignalNames.Remove(ConveyorSignal.ForceJob);
            Assert.True(await _cnv.UpdateControllerFromConnection(conn));
            Assert.Equal("250", Vc.Config.Get("EIO", "DEVICENET_COMMAND", "QueueTrckDist", "Value"));
            Assert.Equal("15500", Vc.Config.Get("PROC", "CONVEYOR", "CNV1", "max_dist"));
            Assert.Equal("", Vc.Config.Get("PROC", "CONVEYOR_CAN_SENSOR", "CNV1_SENSOR", "force_job_signal"));

            await StationHost.StartController(Ctrl);
            // A second connection reads the written setup. Its ForceJob name "old" must disappear,
            // because `conn` has no ForceJob entry, or `Values` would differ.
            ConveyorConnection fresh = new ConveyorConnection((Conveyor)conn.Parent, "Fresh", Ctrl, "CNV1");
            fresh.SignalNames[ConveyorSignal.ForceJob] = "old";
            _cnv.UpdateConnectionFromController(fresh);
            Assert.Equal(Values(conn), Values(fresh));
            Assert.True(_cnv.IsSetupUpdated(fresh));
            // Of the thirteen out values, only the unit, the position signal and the counts per
            // metre are checked.
            VcManager.GetConveyorProperties(Ctrl, "CNV1", out string unit, out _, out string position, out _, out _, out _, out _, out _, out _, out _, out _, out _, out uint counts);
            Assert.Equal("qtrack1 c1Pos 12000", unit + " " + position + " " + counts);

            // The task frame is turned 90° about z and raised by 0.5. With travel offset 3, the
            // conveyor point is at (1, 1, 0.2) in the world. Less the task translation this is (1,
            // 1, -0.3). Turning back by -90° maps (x, y) to (y, -x), which gives the expected (1,
            // -1, -0.3).
            Matrix4 taskFrame = Matrix4.FromAxisAngle(new Vector3(0, 0, 1), Math.PI / 2);
            taskFrame.Translation = new Vector3(0, 0, 0.5);
            Ctrl.Tasks.First(t => t.Name == "T_ROB1").SetTaskFrame(taskFrame);
            conn.TravelOffset = 3;
            await _cnv.UpdateBaseFrameFromConnection(conn);
            Assert.Equal(1, double.Parse(Vc.Config.Get("MOC", "SINGLE", "CNV1", "base_frame_pos_x"), CultureInfo.InvariantCulture), 9);
            Assert.Equal(-1, double.Parse(Vc.Config.Get("MOC", "SINGLE", "CNV1", "base_frame_pos_y"), CultureInfo.InvariantCulture), 9);
            Assert.Equal(-0.3, double.Parse(Vc.Config.Get("MOC", "SINGLE", "CNV1", "base_frame_pos_z"), CultureInfo.InvariantCulture), 9);
            Assert.True(_cnv.IsBaseFrameUpdated(conn));
            conn.TravelOffset = 0;
            // Reading the base frame back from the controller recovers the travel offset of 3 that
            // was cleared just before.
            Assert.True(_cnv.TryUpdateBaseFrameFromController(conn));
            Assert.Equal(3, conn.TravelOffset, 9);

            // An unknown sensor name makes the write return false instead of throwing.
            conn.SensorName = "NoSensor";
            Assert.False(await _cnv.UpdateControllerFromConnection(conn));
        }

        /// <summary>
        /// Each row moves one value just off what the controller holds: one count, or 0.0001 m (0.1
        /// mm). The sensor and device rows differ only in letter case, so the setup check compares
        /// these names with case, unlike the unit lookup in `GetConnection`.
        /// </summary>
        [Theory]
        [InlineData("CountsPerMeter", 10001u)]
        [InlineData("QueueTrackingDistance", 0.1001)]
        [InlineData("StartWindowWidth", 0.2001)]
        [InlineData("SyncSeparation", 0.0501)]
        [InlineData("MaximumDistance", 20.0001)]
        [InlineData("MinimumDistance", -0.1001)]
        [InlineData("SensorName", "cnv1_sensor")]
        [InlineData("DeviceName", "QTRACK1")]
        public void TheSetupCheckSaysFalseWhenOneValueDiffers(string property, object value)
        {
            ConveyorConnection conn = AddConveyor();
            _cnv.UpdateConnectionFromController(conn);
            // The property name must match a `ConveyorConnection` property. `SetValue` does not
            // convert types, so the counts row needs a `uint` literal (10001u).
            typeof(ConveyorConnection).GetProperty(property).SetValue(conn, value);
            Assert.False(_cnv.IsSetupUpdated(conn));
        }

        [Fact]
        public async Task BelowVersion6TheCommandsAreEioCommandsFoundByUnitAndCommandType()
        {
            await OpenCopy("System1", "5.15.0", Version5Eio);
            ConveyorConnection conn = AddConveyor();
            // At 5.15.0, the values come from the `EIO_COMMAND` rows, and 100 mm reads as 0.1 m.
            _cnv.UpdateConnectionFromController(conn);
            Assert.Equal(10000u, conn.CountsPerMeter);
            Assert.Equal(0.1, conn.QueueTrackingDistance);
            Assert.False(conn.SignalNames.ContainsKey(ConveyorSignal.ExtFromEncoder));

            conn.CountsPerMeter = 12000;
            conn.SignalNames[ConveyorSignal.ExtFromEncoder] = "c1Ext";
            Assert.True(await _cnv.UpdateControllerFromConnection(conn));
            Assert.Equal("12000", Vc.Config.Get("EIO", "EIO_COMMAND", "c1Counts", "Value"));
            // Only the command of qtrack1 changes, and `c2Counts` on qtrack2 keeps its 5000.
            Assert.Equal("5000", Vc.Config.Get("EIO", "EIO_COMMAND", "c2Counts", "Value"));
            Assert.Equal("c1CntFromEnc", Vc.Config.Get("PROC", "CONVEYOR_CAN_SENSOR", "CNV1_SENSOR", "count_from_enc"));
        }

        [Fact]
        public async Task ASecondDeviceReadsBackItsOwnCommandsAndAMaxDistanceWithAFraction()
        {
            await OpenCopy("System1", null, TwoDevicesEio);
            ConveyorConnection conn = AddConveyor();
            _cnv.UpdateConnectionFromController(conn);
            // The values come from the qtrack1 rows, not the first rows in the file, which belong
            // to qtrack2.
            Assert.Equal(Tuple.Create(10000u, 0.1, 0.2, 0.05), Tuple.Create(conn.CountsPerMeter, conn.QueueTrackingDistance, conn.StartWindowWidth, conn.SyncSeparation));

            // 16.35 has no exact binary value, so the setup check after the millimetre round trip
            // shows that the fraction survives the write and the read.
            conn.MaximumDistance = 16.35;
            Assert.True(await _cnv.UpdateControllerFromConnection(conn));
            await StationHost.StartController(Ctrl);
            Assert.True(_cnv.IsSetupUpdated(conn));
            VcManager.GetConveyorProperties(Ctrl, "CNV1", out string unit, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out _, out uint counts);
            Assert.Equal("qtrack1 10000", unit + " " + counts);
        }

        /// <summary>
        /// The values start as 10000 counts, 0.2 m start window and 0.1 m queue distance. At 6.8.0
        /// the write goes into the parameter file: 1000 / 8000 gives MMPerCount 0.125, and 0.25 m
        /// gives StWndWidth 250. At 5.15.0 the file keeps 1000 / 10000 = 0.1 and 200.
        /// </summary>
        [Theory]
        [InlineData("6.8.0", "MMPerCount 0.125 StWndWidth 250 SyncOffset 100 SyncFilter 50")]
        [InlineData("5.15.0", "MMPerCount 0.1 StWndWidth 200 SyncOffset 100 SyncFilter 50")]
        public async Task APaintSystemKeepsTheValuesInItsParameterFileFromVersion6(string version, string file)
        {
            await OpenCopy("PaintSystem", version);
            ConveyorConnection conn = AddConveyor();
            _cnv.UpdateConnectionFromController(conn);
            Assert.Equal(Tuple.Create(10000u, 0.2, 0.1, 0.05), Tuple.Create(conn.CountsPerMeter, conn.StartWindowWidth, conn.QueueTrackingDistance, conn.SyncSeparation));
            Assert.True(_cnv.IsSetupUpdated(conn));

            conn.CountsPerMeter = 8000;
            conn.StartWindowWidth = 0.25;
            Assert.False(_cnv.IsSetupUpdated(conn));
            Assert.True(await _cnv.UpdateControllerFromConnection(conn));
            string pib = Path.Combine(Copy, ConveyorPibFileParameters.FileName);
            Assert.Equal(file, string.Join(" ", File.ReadAllLines(pib)));

            // With the parameter file deleted, the setup check passes again in both rows.
            File.Delete(pib);
            Assert.True(_cnv.IsSetupUpdated(conn));
        }

        /// <summary>
        /// (0.5 - 0.2) / 2 s = 0.15. A change time of 0 gives an acceleration of 0 instead of a
        /// division by zero.
        /// </summary>
        [Theory]
        [InlineData(2, 0.15)]
        [InlineData(0, 0)]
        public void SetVelocitySetsTheTargetAndTheAccelerationOverTheChangeTime(double changeTime, double acceleration)
        {
            Conveyor conveyor = new Conveyor("Conveyor", Matrix4.Identity);
            conveyor.Layout.Velocity = 0.2;
            _cnv.SetVelocity(conveyor, 0.5, changeTime);
            Assert.Equal(0.5, conveyor.TargetVelocity);
            Assert.Equal(acceleration, conveyor.Acceleration, 9);
        }

        /// <summary>
        /// The host's part: a conveyor along x through CNV1's base frame (0, 1, 0.2), with a
        /// connection to CNV1 at that base frame.
        /// </summary>
        private ConveyorConnection AddConveyor()
        {
            Matrix4 frame = Matrix4.Identity;
            // A travel offset of 2 along x carries this start at x = -2 to CNV1's base frame at x
            // = 0.
            frame.Translation = new Vector3(-2, 1, 0.2);
            Conveyor conveyor = new Conveyor("Conveyor", frame);
            Station.ActiveStation.GraphicComponents.Add(conveyor);
            return new ConveyorConnection(conveyor, "Connection", Ctrl, "CNV1") { TravelOffset = 2 };
        }

        private static string Values(ConveyorConnection c)
        {
            // Signal names are sorted by key, so two connections with the same names compare equal
            // whatever order their dictionaries hold.
            return string.Join(" ", c.CountsPerMeter, c.QueueTrackingDistance, c.StartWindowWidth, c.SyncSeparation, c.MaximumDistance,
                c.MinimumDistance, c.SensorName, c.DeviceName, string.Join(",", c.SignalNames.OrderBy(kv => kv.Key)));
        }

        /// <summary>
        /// Closes the station and opens one on a copy of a system, with another version and
        /// EIO.cfg when given.
        /// </summary>
        private Task OpenCopy(string system, string version = null, string eio = null)
        {
            // The function receives each copied file's relative path and text. It changes "6.8.0"
            // in system.xml only when a version is given and replaces the whole of EIO.cfg only
            // when a text is given. Every other file, and both files when the arguments are null,
            // pass through unchanged.
            return OpenCopy(system, (file, text) => file == "system.xml" && version != null ? text.Replace("6.8.0", version)
                : file == Path.Combine("SYSPAR", "EIO.cfg") && eio != null ? eio : text);
        }
    }
}
