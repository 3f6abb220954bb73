// Stand-in for the host program's simulator (DRAVEVIO.Robotics.RobotStudio.Stations): actors, configurations and a run loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.Services.Rapid;

namespace DRAVEVIO.Robotics.RobotStudio.Stations
{
    public static class Simulator
    {
        public static SimulationDataRecorder DataRecorder { get; set; }
        public static SimulationConfiguration ActiveConfiguration { get; set; }
        public static double Resolution { get; set; }
        public static bool FullSpeed { get; set; }
        public static double SimulationSpeed { get; set; }
    }

    public class SimulationConfiguration : ProjectObject
    {
        public ControllerSimulationConfigurationCollection ControllerConfigurations { get; set; }
        public VirtualTimeMode VirtualTimeMode { get; set; }
        public ICollection<ProjectObject> SimulatedObjects { get; set; }
    }

    public class ControllerSimulationConfiguration
    {
        public bool AutoStartProgram { get; set; }
        public bool AutoStopSimulation { get; set; }
        public int RunMode { get; set; }
        public TaskSimulationConfigurationCollection TaskConfigurations { get; set; }
    }

    public class ControllerSimulationConfigurationCollection
    {
        public ControllerSimulationConfiguration this[RsIrc5Controller controller] { get { throw new NotImplementedException(); } }
    }

    public class TaskSimulationConfiguration
    {
        public bool Active { get; set; }
        public string EntryPoint { get; set; }
    }

    public class TaskSimulationConfigurationCollection
    {
        public TaskSimulationConfiguration this[RsTask task] { get { throw new NotImplementedException(); } }
    }

    public interface ISimulationActor
    {
        int Priority { get; }
        void QuerySimStep(double prevSimTime, ref double suggestedStep, ref double minStep);
        Task BeginSetSimTime(double simTime, double prevSimTime);
        Task EndSetSimTime(double simTime);
        void Initialize(ProjectObject simulatedObject);
        Task<bool> BeforeStart();
        Task Start();
        Task Stop();
        SimulationActorState GetSimulationActorState();
    }

    public enum SimulationActorState
    {
        Stopped,
        Running
    }

    public enum VirtualTimeMode
    {
        FreeRun
    }
}
