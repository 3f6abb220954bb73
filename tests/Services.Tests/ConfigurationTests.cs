/*
 * Checks how the configuration service (`Service`) and `VcConfigurationData` answer from a
 * controller's system files. The first class opens "System2", and the second keeps the base
 * class's system. Most rows go through `Reload`, which writes one attribute to the controller
 * through `Connection.Configuration` and then loads the configuration data again. That way each
 * assertion sees the changed value. A row whose value is null writes nothing, so it checks the
 * files as they are. The facts that call `Service` read the opened controller `Ctrl` directly,
 * without reloading.
 */
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using RobotStudio.Services.Controller;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// J4 robot configuration and J10 activation on the test system: a seven-axis ROB_1 (with the
    /// integrated unit INT_1), a two-axis ROB_2, stations STN_1 and STN_2 on one drive system and
    /// a track STN_3 on STN_1's logical axis, in two tasks with unit groups.
    /// </summary>
    public class ConfigurationTests : StationTest
    {
        /// <summary>
        /// Selects the system files this class runs on. `ExampleConfigurationTests` below does not
        /// override this, so it keeps the base class's choice.
        /// </summary>
        protected override string SystemName
        {
            get { return "System2"; }
        }

        private RsMechanicalUnit Unit(string name)
        {
            return Ctrl.MechanicalUnits[name];
        }

        /// <summary>
        /// Sets an attribute on the controller (when given) and loads the configuration again.
        /// </summary>
        private async Task<VcConfigurationData> Reload(string domain, string type, string instance, string attribute, string value)
        {
            // The write must finish before `Load` runs, or the loaded data would still show the
            // old value. When value is null, `Set` does nothing and this only reloads the
            // unchanged files.
            await Set(domain, type, instance, attribute, value);
            return await VcConfigurationData.Load(Connection);
        }

        private Task Set(string domain, string type, string instance, string attribute, string value)
        {
            // Only null skips the write. An empty string is still written, which is how the third
            // row of the task-group theory clears both groups and the group member.
            return value == null ? Task.CompletedTask : Connection.Configuration.SetAttributeValue(domain, type, instance, attribute, value);
        }

        [Fact]
        public void TheRobotConfigurationAnswersFromTheSystemFiles()
        {
            RsMechanicalUnit robot = Unit("ROB_1"), station = Unit("STN_1");
            // STN_3 is answered by its single name, `TRACK_3`, not by its unit name.
            Assert.Equal("TRACK_3", Service.GetRobotSingleName(Unit("STN_3")));
            Assert.Equal("SEVEN_AXIS_ARM", Service.GetRobotType(robot));
            Assert.Equal("", Service.GetRobotType(station));
            // The kinematics type of ROB_1 is null while a station's is an empty string, so the
            // assertions keep these two results apart.
            Assert.Null(Service.GetKinematicsType(robot));
            Assert.Equal("", Service.GetKinematicsType(station));
            Service.GetRobotGravity(robot, out double alpha, out double beta, out double gamma);
            // The three out values are compared as one array, in the order alpha, beta, gamma.
            Assert.Equal(new[] { 0.5, 0.25, 0.1 }, new[] { alpha, beta, gamma });
            // The -1 entries fill the last two of the six kinematic values.
            Assert.Equal(new[] { 0.1, 0.2, 0.3, 0.4, -1, -1 }, Service.GetRobotKinVecs(robot));
            Assert.Equal(2, Service.GetArmAngleReferenceDirection(robot));
            // For a unit without an arm angle reference, the answer is -1 rather than an
            // exception.
            Assert.Equal(-1, Service.GetArmAngleReferenceDirection(station));
            Assert.True(Service.GetUseOldArmAngleDefinition(robot));
            Assert.False(Service.GetUseOldArmAngleDefinition(station));
            Assert.False(Service.IsConveyorMechUnit(station));
            Assert.True(Service.IsMultiAxisRobot(robot));
            Assert.False(Service.IsMultiAxisRobot(Unit("ROB_2")));
            // The overload that takes the connection answers true for this system, where ROB_1 is
            // a multi-axis robot and ROB_2 is not. The example system below, whose only robot is
            // not multi-axis, answers false.
            Assert.True(Service.IsMultiAxisRobot(Connection));
            Service.GetRobotWareVersion(Ctrl, out uint major, out uint minor);
            // Controller version 6.10 is the reference for the rows of
            // `TheControllerVersionMustBeAtLeastTheOneAskedFor`.
            Assert.Equal(new uint[] { 6, 10 }, new[] { major, minor });
        }

        [Fact]
        public async Task AUnitWhoseRobotHasAnotherNameAnswersForThatRobot()
        {
            // Reopens on a copy changed by `RenameRobots`. The answers must stay the same as in
            // the first fact.
            await OpenCopy("System2", RenameRobots);
            Assert.Equal("SEVEN_AXIS_ARM", Service.GetRobotType(Unit("ROB_1")));
            Assert.True(Service.IsMultiAxisRobot(Unit("ROB_1")));
        }

        [Fact]
        public async Task ActivationIsRefusedForSharedDrivesAndAxesAndTheModeReachesTheController()
        {
            RsMechanicalUnit stn1 = Unit("STN_1"), stn2 = Unit("STN_2"), stn3 = Unit("STN_3");
            Assert.Equal(MechanicalUnitActivationMode.StandBy, stn1.ActivationMode);
            stn1.ActivationMode = MechanicalUnitActivationMode.Active;
            stn2.ActivationMode = stn3.ActivationMode = MechanicalUnitActivationMode.Deactivated;
            // With STN_1 active and STN_2 and STN_3 deactivated, all three are refused. STN_2
            // shares STN_1's drive system, and STN_3 uses STN_1's logical axis.
            Assert.False(Service.IsActivationAllowed(stn1));
            Assert.False(Service.IsActivationAllowed(stn2));
            Assert.False(Service.IsActivationAllowed(stn3));
            // A unit created only on the host, with no configuration behind it, is also refused.
            RsMechanicalUnit unknown = Ctrl.CreateMechUnit("NOT_CONFIGURED");
            unknown.ActivationMode = MechanicalUnitActivationMode.Deactivated;
            Assert.False(Service.IsActivationAllowed(unknown));

            // Once STN_1, the unit that shares STN_2's drive system, is deactivated, STN_2 may be
            // activated even though STN_3 is active.
            stn1.ActivationMode = MechanicalUnitActivationMode.Deactivated;
            stn3.ActivationMode = MechanicalUnitActivationMode.Active;
            Assert.True(Service.IsActivationAllowed(stn2));

            await Service.SetMechUnitActivationModeAsync(stn2, MechanicalUnitActivationMode.Active);
            // The mode is read back from the controller's motion domain, so this proves the change
            // reached the controller and not only the host unit. `Active` maps to
            // `RobMechUnitMode.Active` and `Deactivated` maps to `RobMechUnitMode.Deactivated`.
            Assert.Equal(RobMechUnitMode.Active, await Connection.Motion.GetMechUnitMode("STN_2"));
            await Service.SetMechUnitActivationModeAsync(stn2, MechanicalUnitActivationMode.Deactivated);
            Assert.Equal(RobMechUnitMode.Deactivated, await Connection.Motion.GetMechUnitMode("STN_2"));
        }

        /// <summary>
        /// Each row changes one attribute of joint or arm `rob2_2` so that ROB_2's second joint has
        /// no logical axis; -1 in `{ 1, -1 }` marks this. Only `lock_joint_in_ipol` also lists the
        /// axis as locked, with logical axis 2.
        /// </summary>
        [Theory]
        [InlineData("JOINT", "lock_joint_in_ipol", "TRUE", new[] { 2 })]
        [InlineData("ARM", "upper_joint_bound", "-3", new int[0])]
        [InlineData("JOINT", "use_arm", "LOCKED_ARM", new int[0])]
        public async Task ALockedJointOrArmHasNoLogicalAxis(string type, string attribute, string value, int[] locked)
        {
            VcConfigurationData cfg = await Reload("MOC", type, "rob2_2", attribute, value);
            Assert.Equal(new[] { 1, -1 }, cfg.GetLogicalAxis("ROB_2"));
            Assert.Equal(locked, cfg.GetLockedAxisLogicalAxis("ROB_2"));
        }

        /// <summary>
        /// The expected indexes come from the rows themselves. For example, ROB_1 with all joints
        /// gives 0, 1, 3, 4, 5, 6 and skips 2, the index INT_1 gets. Setting
        /// `kinematic_axis_number` of `rob1_2` to 1 closes that gap to 0–5. Moving `stn_1` to
        /// `drive2_6` moves STN_1 from 0 to 1.
        /// </summary>
        [Theory]
        [InlineData("ROB_1", true, null, null, null, new[] { 0, 1, 3, 4, 5, 6 })]
        [InlineData("ROB_1", false, "rob1_2", "kinematic_axis_number", "1", new[] { 0, 1, 2, 3, 4, 5 })]
        [InlineData("ROB_2", true, null, null, null, new[] { 0, 1 })]
        [InlineData("ROB_2", false, null, null, null, new[] { 4, 5 })]
        [InlineData("INT_1", false, null, null, null, new[] { 2 })]
        [InlineData("STN_1", true, null, null, null, new[] { 0 })]
        [InlineData("STN_1", true, "stn_1", "use_drive_system", "drive2_6", new[] { 1 })]
        public async Task JointIndexesFollowKinematicNumbersDriveSystemsOrPositions(string unit, bool allJoints, string joint, string attribute, string value, int[] expected)
        {
            VcConfigurationData cfg = await Reload("MOC", "JOINT", joint, attribute, value);
            Assert.Equal(expected, (int[])cfg.GetMechUnitJointIndex(unit, allJoints));
        }

        /// <summary>
        /// `group1` and `group2` go to T_ROB1 and T_ROB2, and `thirdOfGroup2` becomes the third
        /// member of group `rob2`. Row one splits the units by group. Row two removes STN_3 from
        /// `rob2`, and T_ROB1, on group "other", then lists only `TRACK_3`. Row three clears
        /// everything, and both tasks get all six units.
        /// </summary>
        [Theory]
        [InlineData("rob1", "rob2", "STN_3", "ROB_1 INT_1", "ROB_2 STN_1 STN_2 STN_3")]
        [InlineData("other", "rob2", "", "TRACK_3", "ROB_2 STN_1 STN_2")]
        [InlineData("", "", "STN_3", "ROB_1 INT_1 ROB_2 STN_1 STN_2 STN_3", "ROB_1 INT_1 ROB_2 STN_1 STN_2 STN_3")]
        public async Task EachTaskGetsTheUnitsOfItsGroupOrTheUnclaimedOnesOrAll(string group1, string group2, string thirdOfGroup2, string units1, string units2)
        {
            await Set("SYS", "CAB_TASKS", "T_ROB1", "UseMechanicalUnitGroup", group1);
            await Set("SYS", "CAB_TASKS", "T_ROB2", "UseMechanicalUnitGroup", group2);
            // Both task settings are written first. The group member is then written by `Reload`
            // itself, and only after that is the configuration loaded once with all three changes.
            VcConfigurationData cfg = await Reload("SYS", "MECHANICAL_UNIT_GROUP", "rob2", "MechanicalUnit_3", thirdOfGroup2);
            // Task indexes 0 and 1 are compared with the units expected for T_ROB1 and T_ROB2.
            Assert.Equal(units1, string.Join(" ", cfg.GetMechUnits(0)));
            Assert.Equal(units2, string.Join(" ", cfg.GetMechUnits(1)));
        }

        /// <summary>
        /// Every row sets ROB_2's `base_frame_coordinated`, with null meaning unchanged. When ROB_2
        /// is coordinated by STN_3, its base frame type becomes `UserDefined` and its robot type
        /// changes from `TWO_AXIS_T` to `TWO_AXIS`. The unknown unit "NONE" answers `None`, `Base`
        /// and an empty string.
        /// </summary>
        [Theory]
        [InlineData("ROB_1", null, RobMechUnitType.Tcp, RobBaseFrameType.Base, "SEVEN_AXIS_ARM")]
        [InlineData("ROB_2", null, RobMechUnitType.Robot, RobBaseFrameType.Base, "TWO_AXIS_T")]
        [InlineData("ROB_2", "STN_3", RobMechUnitType.Robot, RobBaseFrameType.UserDefined, "TWO_AXIS")]
        [InlineData("STN_3", null, RobMechUnitType.DeviceUnit, RobBaseFrameType.Track, "")]
        [InlineData("NONE", null, RobMechUnitType.None, RobBaseFrameType.Base, "")]
        public async Task UnitTypesBaseFrameTypesAndRobotTypesFollowTheConfiguration(string unit, string coordinatedBy, RobMechUnitType type, RobBaseFrameType frame, string robotType)
        {
            VcConfigurationData cfg = await Reload("MOC", "ROBOT", "ROB_2", "base_frame_coordinated", coordinatedBy);
            Assert.Equal(type, cfg.GetMechUnitType(unit));
            Assert.Equal(frame, cfg.GetMechUnitBaseFrameType(unit));
            Assert.Equal(robotType, cfg.GetRobotType(unit));
        }

        /// <summary>
        /// The controller here is 6.10. A request for 6.9 or 6.10 passes and 6.11 fails. The major
        /// number decides first, so 5.20 passes and 7.0 fails.
        /// </summary>
        [Theory]
        [InlineData(6u, 9u, true)]
        [InlineData(6u, 10u, true)]
        [InlineData(6u, 11u, false)]
        [InlineData(5u, 20u, true)]
        [InlineData(7u, 0u, false)]
        public void TheControllerVersionMustBeAtLeastTheOneAskedFor(uint major, uint minor, bool valid)
        {
            Assert.Equal(valid, Service.IsValidRobotWareVersion(Ctrl, major, minor));
        }
    }

    /// <summary>
    /// J4 on the example's system: a six-axis robot and a conveyor in one task.
    /// </summary>
    public class ExampleConfigurationTests : StationTest
    {
        [Fact]
        public void TheExampleSystemAnswersFromItsFiles()
        {
            RsMechanicalUnit robot = Ctrl.MechanicalUnits["ROB_1"], conveyor = Ctrl.MechanicalUnits["CNV1"];
            Assert.Equal("SIX_AXIS_A", Service.GetRobotType(robot));
            Assert.True(Service.IsConveyorMechUnit(conveyor));
            Assert.False(Service.IsConveyorMechUnit(robot));
            Assert.False(Service.IsMultiAxisRobot(robot));
            Assert.False(Service.IsMultiAxisRobot(Connection));
            // The units of task 0 come in configuration order, with the robot before the conveyor.
            Assert.Equal(new[] { "ROB_1", "CNV1" }, VcManager.GetConfigData(Ctrl).GetMechUnits(0));

            Service.GetIOGroup(Ctrl, "goProgram", out string type, out string device, out int[] bits);
            Assert.Equal(new[] { "Group", "d652" }, new[] { type, device });
            Assert.Equal(new[] { 1, 2, 3, 4 }, bits);
            // An unknown signal gives empty type and device texts and an empty bit array rather
            // than an error.
            Service.GetIOGroup(Ctrl, "noSuchSignal", out type, out device, out bits);
            Assert.Equal(new[] { "", "" }, new[] { type, device });
            Assert.Empty(bits);
            Service.GetRobotWareVersion(Ctrl, out uint major, out uint minor);
            Assert.Equal(new uint[] { 6, 8 }, new[] { major, minor });
        }
    }
}
