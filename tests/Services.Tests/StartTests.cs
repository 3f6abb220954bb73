/*
 * Tests the controller lifecycle as the service and station host drive it. This covers startup
 * mapping of System1's units, restarting a connected controller in warm and cold modes, a
 * MapController handler requesting a restart, losing and regaining the connection, starting after
 * a shutdown, adding and removing controllers, and the station load and close hooks. Each test
 * checks the station controller's SystemState and MappingState and, where it applies, the virtual
 * controller behind the connection. Static service events get handlers attached for one test and
 * detached in finally, so later tests never see them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using Example;
using RobotStudio.API.Internal;
using RobotStudio.Services.Controller;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// J1 start, J2 add and remove, J3 load and close.
    /// </summary>
    public class StartTests : StationTest
    {
        [Fact]
        public void StartLoadsTheSystemAndMapsItsUnits()
        {
            Assert.Equal(SystemState.Up, Ctrl.SystemState);
            Assert.Equal(ControllerMappingState.Mapped, Ctrl.MappingState);
            Assert.Equal("System1", Ctrl.SystemId);
            Assert.NotNull(VcManager.GetConfigData(Ctrl));
            Assert.Equal(RobControllerOperatingMode.Auto, Vc.OperatingMode);
            Assert.True(Vc.MotorsOn);

            RsMechanicalUnit robot = Ctrl.MechanicalUnits["ROB_1"];
            Assert.Equal(MechanicalUnitType.Robot, robot.MechanicalUnitType);
            Assert.Equal(6, robot.NumberOfJoints);
            Assert.Equal(MechanicalUnitActivationMode.On, robot.ActivationMode);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, robot.GetLogicalAxis());
            // The controller root maps each mechanical unit to the task that drives it.
            Assert.Equal("T_ROB1", Ctrl.GetInternalParentOfType<IRC5ControllerRoot>().MechUnitToTask[robot].Name);
            // The base frame x of 0.5 comes from the system's configuration, the same value a cold
            // start restores below.
            Assert.Equal(0.5, robot.BaseFrame.Matrix.Translation.x, 9);
            Assert.Equal(0.2, robot.Mechanism.Transform.GlobalMatrix.Translation.y, 9);
            // No task whose name starts with Dummy_ is left on the station controller.
            Assert.DoesNotContain(Ctrl.Tasks, t => t.Name.StartsWith("Dummy_"));

            RsMechanicalUnit conveyor = Ctrl.MechanicalUnits["CNV1"];
            Assert.Equal(MechanicalUnitActivationMode.On, conveyor.ActivationMode);
            // The conveyor is active but has no station mechanism.
            Assert.Null(conveyor.Mechanism);
        }

        [Fact]
        public async Task StartOnAConnectedControllerRestartsItInTheGivenMode()
        {
            int loads = Vc.LoadCount;
            await Connection.Configuration.SetAttributeValue("MOC", "ROBOT", "ROB_1", "base_frame_pos_x", "0.75");

            // A restart reloads configuration without loading the system again: the load count
            // stays the same, yet the new base frame value of 0.75 is read.
            await Service.Start(Ctrl, VirtualControllerRestartMode.Restart, null, true);
            Assert.Equal(loads, Vc.LoadCount);
            Assert.Equal(SystemState.Up, Ctrl.SystemState);
            Assert.Equal(ControllerMappingState.Mapped, Ctrl.MappingState);
            Assert.Equal(0.75, VcManager.GetConfigData(Ctrl).Robots["ROB_1"].BaseFramePos[0], 9);

            // A cold start loads the system once more, and the configuration change is gone, so
            // the value is back to 0.5.
            await Service.Start(Ctrl, VirtualControllerRestartMode.ColdStart, null, true);
            Assert.Equal(loads + 1, Vc.LoadCount);
            Assert.Equal(0.5, VcManager.GetConfigData(Ctrl).Robots["ROB_1"].BaseFramePos[0], 9);
        }

        [Fact]
        public async Task AHandlerAskingForARestartGetsOneAndTheControllerStaysMapped()
        {
            // The running station is closed first so the handler is attached before the controller
            // is created and mapped.
            await StationHost.CloseStation();
            int calls = 0;
            // The handler asks for a restart only on its first call; the count of 1 shows it was
            // not called again afterwards.
            Action<MapControllerArgs> askOnce = args => { if (++calls == 1) args.RestartNeeded = true; };
            ControllerService.MapController += askOnce;
            try
            {
                Ctrl = StationHost.CreateStation(StationHost.SystemFolder("System1"));
                await StationHost.StartController(Ctrl);
            }
            finally
            {
                ControllerService.MapController -= askOnce;
            }
            Assert.Equal(1, calls);
            // Event log message 10001 appears after the requested restart.
            Assert.Contains(Vc.EventLog.Messages, m => m.Id == 10001);
            Assert.Equal(SystemState.Up, Ctrl.SystemState);
            Assert.Equal(ControllerMappingState.Mapped, Ctrl.MappingState);
        }

        [Fact]
        public async Task ALostConnectionIsAnUnexpectedShutdownAndAReconnectStartsAgain()
        {
            Connection.SetConnected(false);
            // Dropping the connection alone marks the controller as unexpectedly shut down and
            // unmapped.
            Assert.Equal(SystemState.UnexpectedShutdown, Ctrl.SystemState);
            Assert.Equal(ControllerMappingState.NotMapped, Ctrl.MappingState);

            Connection.SetConnected(true);
            // Polls up to 100 times at 20 ms, about two seconds, for the reconnect to map the
            // controller again.
            for (int i = 0; i < 100 && Ctrl.MappingState != ControllerMappingState.Mapped; i++)
            {
                await Task.Delay(20);
            }
            Assert.Equal(SystemState.Up, Ctrl.SystemState);
            Assert.Equal(ControllerMappingState.Mapped, Ctrl.MappingState);
        }

        [Fact]
        public async Task StartAfterAShutdownReconnectsTheConnectionToTheStartedSystem()
        {
            // The same connection object is kept; after the start it is connected again to the
            // controller found under the system id.
            RobControllerConnection connection = Connection;
            await VcManager.ShutdownController(Ctrl);
            Assert.False(connection.IsConnected);

            await StationHost.StartController(Ctrl);
            Assert.True(connection.IsConnected);
            Assert.Same(VirtualController.Find(Ctrl.SystemId), connection.Controller);
            Assert.Equal(SystemState.Up, Ctrl.SystemState);
            Assert.Equal(ControllerMappingState.Mapped, Ctrl.MappingState);
        }

        [Fact]
        public async Task AddingAndRemovingAControllerRegistersAndShutsItDown()
        {
            RsIrc5Controller added = null, removed = null;
            Action<RsIrc5Controller> onAdded = c => added = c, onRemoved = c => removed = c;
            ControllerService.Irc5ControllerAdded += onAdded;
            ControllerService.Irc5ControllerRemoved += onRemoved;
            try
            {
                Station station = Station.ActiveStation;
                RsIrc5Controller second = new RsIrc5Controller("Controller2", StationHost.SystemFolder("System1"));
                station.AddController(second);
                // A controller added to the station also needs the service call, which raises the
                // event, adds it to the first simulation configuration and gives it a sim helper.
                Service.OnAddController(second);
                Assert.Same(second, added);
                Assert.Contains(second, station.SimulationConfigurations[0].SimulatedObjects);
                Assert.NotNull(VcManager.GetSimHelper(second));
                station.RemoveController(second);

                string systemId = Ctrl.SystemId;
                // Removing through the service unregisters and shuts down the controller, drops
                // its config data and leaves it in Error, so a simulation run afterwards reaches
                // time 0.
                await Service.OnRemoveController(Ctrl);
                Assert.Same(Ctrl, removed);
                Assert.DoesNotContain(Ctrl, station.Irc5Controllers);
                Assert.Null(ControllerManager.ControllerReferences[systemId]);
                Assert.Null(VirtualController.Find(systemId));
                Assert.Equal(SystemState.Error, Ctrl.SystemState);
                Assert.Null(VcManager.GetConfigData(Ctrl));
                Assert.Equal(0, await Simulator.Run(Simulator.Resolution));
            }
            finally
            {
                ControllerService.Irc5ControllerAdded -= onAdded;
                ControllerService.Irc5ControllerRemoved -= onRemoved;
            }
        }

        [Fact]
        public async Task LoadingAStationAnchorsTasksAndClosingItShutsControllersDown()
        {
            string systemId = Ctrl.SystemId;
            Mechanism robot = Ctrl.MechanicalUnits["ROB_1"].Mechanism;
            // Unregistering first means the sim helper checked below can only have come from
            // AfterLoad.
            VcManager.UnregisterController(Ctrl);
            // The quaternion (1,0,0,0) is the identity rotation, so only the translations matter.
            Matrix4 world = new Matrix4(new Vector3(1, 2, 0), new Quaternion(1, 0, 0, 0));
            Matrix4 anchored = new Matrix4(new Vector3(0, 0, 3), new Quaternion(1, 0, 0, 0));
            Ctrl.ControllerWorld = world;
            Ctrl.MechanismMovingControllerWorld = robot;
            RsTask second = Ctrl.AddTask("T_ROB2", true);
            second.SetTaskFrame(anchored);

            Service.AfterLoad(Station.ActiveStation);
            Assert.NotNull(VcManager.GetSimHelper(Ctrl));
            // The first task takes the controller world, x = 1; the second keeps its own frame, z
            // = 3.
            Assert.Equal(1, Ctrl.Tasks.First().Frame.Translation.x, 9);
            Assert.Equal(3, second.Frame.Translation.z, 9);
            // AfterLoad makes every task frame move with the robot mechanism set as moving the
            // controller world.
            Assert.All(Ctrl.Tasks, t => Assert.Same(robot, t.GetMechanismMovingTaskFrame()));

            Service.BeforeClose(Station.ActiveStation);
            // BeforeClose starts the shutdowns, so the test waits for them before checking the
            // controller is gone.
            await VcManager.WaitForPendingShutdowns();
            Assert.Null(VcManager.GetSimHelper(Ctrl));
            Assert.Null(ControllerManager.ControllerReferences[systemId]);
            Assert.Null(VirtualController.Find(systemId));
            Assert.Equal(SystemState.Error, Ctrl.SystemState);
        }
    }
}
