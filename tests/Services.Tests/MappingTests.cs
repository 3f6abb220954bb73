using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using Example;
using RobotStudio.API.Internal;
using RobotStudio.Services.Controller;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// J11 mechanism mapping changes.
    /// </summary>
    public class MappingTests : StationTest
    {
        private static readonly Matrix4 Moved = new Matrix4(new Vector3(1, 2, 0), new Quaternion(1, 0, 0, 0));

        private IRC5ControllerRoot Root
        {
            get { return Ctrl.GetInternalParentOfType<IRC5ControllerRoot>(); }
        }

        /// <summary>
        /// A field of the sim helper's mapping of a unit, or null when the unit is not mapped.
        /// </summary>
        private object SimMapping(string unit, string field)
        {
            object map = typeof(VcSimHelper).GetField("_mapMechUnits", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(VcManager.GetSimHelper(Ctrl));
            object info = ((IDictionary)map)[unit];
            return info?.GetType().GetField(field).GetValue(info);
        }

        /// <summary>
        /// A new mechanism for the robot, in a dummy task as the host puts it.
        /// </summary>
        private Mechanism NewRobotMechanism()
        {
            Mechanism mechanism = StationHost.CreateMechanism(VcManager.GetConfigData(Ctrl), "ROB_1");
            Root.AddDummyTask(mechanism);
            return mechanism;
        }

        [Fact]
        public void ARemovedUnitIsReportedAndCreatedAgainWhenItsMechanismIsAssociated()
        {
            RsMechanicalUnit removed = Ctrl.MechanicalUnits["ROB_1"];
            VcManager.RemoveMechUnit(removed);
            Assert.Null(Ctrl.MechanicalUnits["ROB_1"]);
            Assert.False(Root.MechUnitToTask.ContainsKey(removed));
            Assert.Null(SimMapping("ROB_1", "Mechanism"));

            RsTask task = Ctrl.Tasks.Single();
            task.SetTaskFrame(Moved);
            Mechanism mechanism = NewRobotMechanism();
            MappingResult result = Service.AssociateMechanismWithMechanicalUnits(Ctrl, mechanism, new[] { "ROB_1" }, true);

            Assert.Equal(MappingFailureReason.MechanicalUnitNotFound, result.Reason);
            RsMechanicalUnit unit = Ctrl.MechanicalUnits["ROB_1"];
            Assert.Same(mechanism, unit.Mechanism);
            Assert.Equal(MechanicalUnitType.Robot, unit.MechanicalUnitType);
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, unit.GetMechanismJointIndex());
            Assert.Same(task, Root.MechUnitToTask[unit]);
            Assert.Same(mechanism, SimMapping("ROB_1", "Mechanism"));
            Assert.Null(Root.GetDummyTaskFromMechanism(mechanism));
            Assert.Single(Ctrl.Tasks);
            Assert.Equal(1.5, mechanism.Transform.GlobalMatrix.Translation.x, 9);
            Assert.Equal(2.2, mechanism.Transform.GlobalMatrix.Translation.y, 9);
        }

        [Fact]
        public void ChangingTheMechanismRepointsTheUnitAndMapsTheControllerAgain()
        {
            RsMechanicalUnit unit = Ctrl.MechanicalUnits["ROB_1"];
            Mechanism mechanism = NewRobotMechanism();
            MapControllerArgs mapped = null;
            Action<MapControllerArgs> onMap = args => mapped = args;
            ControllerService.MapController += onMap;
            try
            {
                Service.ChangeMechanismInMechanicalUnits(Ctrl, mechanism, new[] { "ROB_1" });
            }
            finally
            {
                ControllerService.MapController -= onMap;
            }

            Assert.Same(unit, Ctrl.MechanicalUnits["ROB_1"]);
            Assert.Same(mechanism, unit.Mechanism);
            Assert.Same(mechanism, SimMapping("ROB_1", "Mechanism"));
            Assert.Null(Root.GetDummyTaskFromMechanism(mechanism));
            Assert.Single(Ctrl.Tasks);
            Assert.Same(Ctrl, mapped.Ctrl);
            Assert.Contains(mechanism, mapped.Mechs);
            Assert.False(mapped.CheckBaseFrame);
            // The host's handler mapped it again: the new mechanism stands at the robot's base.
            Assert.Equal(0.5, mechanism.Transform.GlobalMatrix.Translation.x, 9);
        }

        [Fact]
        public void AnExistingUnitKeepsItsJointIndexesAndPlaceWhenAssociatedAgain()
        {
            RsMechanicalUnit unit = Ctrl.MechanicalUnits["ROB_1"];
            Mechanism mechanism = unit.Mechanism;
            int[] reversed = { 5, 4, 3, 2, 1, 0 };
            VcManager.ChangeJointIndexInMechUnit(Ctrl, "ROB_1", reversed);
            Assert.Equal(reversed, unit.GetMechanismJointIndex());
            Assert.Equal(reversed, SimMapping("ROB_1", "JointIndex"));

            Ctrl.Tasks.Single().SetTaskFrame(Moved);
            MappingResult result = Service.AssociateMechanismWithMechanicalUnits(Ctrl, mechanism, new[] { "ROB_1" }, false);
            Assert.Equal(MappingFailureReason.None, result.Reason);
            Assert.Same(unit, Ctrl.MechanicalUnits.Single(u => u.Name == "ROB_1"));
            Assert.Equal(reversed, unit.GetMechanismJointIndex());
            Assert.Equal(0.5, mechanism.Transform.GlobalMatrix.Translation.x, 9);
        }

        [Fact]
        public void AConveyorUnitIsCreatedWithOneJointAndNoMechanism()
        {
            RsMechanicalUnit removed = Ctrl.MechanicalUnits["CNV1"];
            VcManager.RemoveMechUnit(removed);
            VcManager.AddCnvInstance_MechUnitMapping(Ctrl, null, new[] { "CNV1" });

            RsMechanicalUnit conveyor = Ctrl.MechanicalUnits["CNV1"];
            Assert.NotSame(removed, conveyor);
            Assert.Null(conveyor.Mechanism);
            Assert.Equal(1, conveyor.NumberOfJoints);
            Assert.Equal(new[] { 0 }, conveyor.GetMechanismJointIndex());
            Assert.Equal(MechanicalUnitActivationMode.On, conveyor.ActivationMode);
            Assert.Equal(0.2, conveyor.BaseFrame.Matrix.Translation.z, 9);
            Assert.Null(SimMapping("CNV1", "Mechanism"));
        }

        [Fact]
        public async Task JointIndexesChangeForAUnitNamedByItsRobot()
        {
            await OpenCopy("System1", RenameRobots);
            int[] reversed = { 5, 4, 3, 2, 1, 0 };
            VcManager.ChangeJointIndexInMechUnit(Ctrl, "RB_1", reversed);
            Assert.Equal(reversed, Ctrl.MechanicalUnits["ROB_1"].GetMechanismJointIndex());
            Assert.Equal(reversed, SimMapping("ROB_1", "JointIndex"));
        }

        [Theory]
        [InlineData(1, 2, 0)]
        [InlineData(2, 1, 0)]
        [InlineData(2, 4, 1)]
        [InlineData(2, 2, -1)]
        [InlineData(0, 1, -1)]
        public void TheFlangeIndexIsThatOfTheFlangeOnTheJointsLink(int flanges, int joint, int expected)
        {
            // Five joints; links on joints 1, 2 and 4; flange 0 on joint 1's link, flange 1 on joint 4's.
            Mechanism mechanism = new Mechanism("M", new JointType[5], new double[5], new double[5]);
            mechanism.ChildInstances.Add(new Link("L1", 1));
            mechanism.ChildInstances.Add(new Link("L2", 2));
            mechanism.ChildInstances.Add(new Link("L4", 4));
            mechanism.Flanges.AddRange(new[] { 0, 2 }.Take(flanges).Select(link => new Flange(mechanism.ChildInstances[link], Matrix4.Identity)));
            if (expected < 0)
                Assert.Throws<ApplicationException>(() => VcManager.GetFlangeIndexFromMechJoint(mechanism, joint));
            else
                Assert.Equal(expected, VcManager.GetFlangeIndexFromMechJoint(mechanism, joint));
        }

        [Fact]
        public void MappingWithoutAControllerOrMechanismThrows()
        {
            Mechanism mechanism = Ctrl.MechanicalUnits["ROB_1"].Mechanism;
            string[] names = { "ROB_1" };
            Assert.Throws<ArgumentNullException>(() => Service.AssociateMechanismWithMechanicalUnits(null, mechanism, names, true));
            Assert.Throws<ArgumentNullException>(() => Service.AssociateMechanismWithMechanicalUnits(Ctrl, null, names, true));
            Assert.Throws<ArgumentNullException>(() => Service.ChangeMechanismInMechanicalUnits(Ctrl, null, names));
            Assert.Throws<ArgumentNullException>(() => VcManager.AddCnvInstance_MechUnitMapping(null, null, new[] { "CNV1" }));
            Assert.Throws<ArgumentNullException>(() => VcManager.GetFlangeIndexFromMechJoint(null, 0));
        }
    }
}
