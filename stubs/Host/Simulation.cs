// Stand-in for the host program's simulator (DRAVEVIO.Robotics.RobotStudio.Stations): actor types,
// the active simulation configuration and a run loop for the host part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DRAVEVIO.Robotics.RobotStudio.Stations
{
    public enum SimulationActorState
    {
        Stopped,
        Running
    }

    public enum VirtualTimeMode
    {
        FreeRun,
        TimeSlice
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

    /// <summary>
    /// The simulator: registered actor types, the data recorder and the active configuration.
    /// </summary>
    public static class Simulator
    {
        private static readonly Dictionary<Type, Type> _actorTypes = new Dictionary<Type, Type>();

        public static SimulationDataRecorder DataRecorder { get; } = new SimulationDataRecorder();

        /// <summary>
        /// The active station's first simulation configuration.
        /// </summary>
        public static SimulationConfiguration ActiveConfiguration
        {
            get { return Station.ActiveStation?.SimulationConfigurations[0]; }
        }

        /// <summary>
        /// The simulation step in milliseconds.
        /// </summary>
        public static double Resolution { get; set; } = 24;

        public static bool FullSpeed { get; set; }

        /// <summary>
        /// The simulation speed (1 = real time).
        /// </summary>
        public static double SimulationSpeed { get; set; } = 1.0;

        internal static void RegisterActorType(Type simulatedObjectType, Type simActorType)
        {
            lock (_actorTypes) { _actorTypes[simulatedObjectType] = simActorType; }
        }

        /// <summary>
        /// Runs a simulation of the active configuration until <paramref name="duration"/> ms of
        /// simulation time have passed or no actor runs any more: creates the registered actors
        /// of the simulated objects, initializes, prepares and starts them, then steps them (time
        /// slice: steps of Resolution; free run: every Resolution ms of wall time, the step the
        /// actors suggest) and stops them. Returns the simulation time reached.
        /// </summary>
        public static async Task<double> Run(double duration)
        {
            SimulationConfiguration config = ActiveConfiguration;
            List<ISimulationActor> actors = new List<ISimulationActor>();
            foreach (ProjectObject simulatedObject in config.SimulatedObjects.ToArray())
            {
                Type actorType = GetActorType(simulatedObject.GetType());
                if (actorType == null)
                    continue;
                ISimulationActor actor = (ISimulationActor)Activator.CreateInstance(actorType);
                actor.Initialize(simulatedObject);
                actors.Add(actor);
            }
            actors.Sort((a, b) => a.Priority.CompareTo(b.Priority));
            bool freeRun = config.VirtualTimeMode == VirtualTimeMode.FreeRun;
            double time = 0;
            try
            {
                foreach (ISimulationActor actor in actors)
                {
                    if (!await actor.BeforeStart())
                        return time;
                }
                foreach (ISimulationActor actor in actors)
                {
                    await actor.Start();
                }
                while (time < duration && actors.Any(a => a.GetSimulationActorState() == SimulationActorState.Running))
                {
                    double step = Resolution, minStep = 0;
                    if (freeRun)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(Resolution));
                        foreach (ISimulationActor actor in actors)
                        {
                            actor.QuerySimStep(time, ref step, ref minStep);
                        }
                    }
                    double next = time + System.Math.Max(step, minStep);
                    foreach (ISimulationActor actor in actors)
                    {
                        await actor.BeginSetSimTime(next, time);
                    }
                    foreach (ISimulationActor actor in actors)
                    {
                        await actor.EndSetSimTime(next);
                    }
                    time = next;
                }
            }
            finally
            {
                foreach (ISimulationActor actor in actors)
                {
                    await actor.Stop();
                    (actor as IDisposable)?.Dispose();
                }
            }
            return time;
        }

        /// <summary>
        /// The actor type registered for a simulated object's type, or null.
        /// </summary>
        public static Type GetActorType(Type simulatedObjectType)
        {
            lock (_actorTypes)
            {
                Type actor;
                return _actorTypes.TryGetValue(simulatedObjectType, out actor) ? actor : null;
            }
        }
    }

    /// <summary>
    /// A simulation configuration: simulated objects, per-controller settings, virtual time mode.
    /// </summary>
    public class SimulationConfiguration : ProjectObject
    {
        public ControllerSimulationConfigurationCollection ControllerConfigurations { get; } = new ControllerSimulationConfigurationCollection();
        public VirtualTimeMode VirtualTimeMode { get; set; }
        public ICollection<ProjectObject> SimulatedObjects { get; } = new List<ProjectObject>();
    }

    /// <summary>
    /// A controller's simulation settings.
    /// </summary>
    public class ControllerSimulationConfiguration
    {
        public bool AutoStartProgram { get; set; } = true;
        public bool AutoStopSimulation { get; set; } = true;

        /// <summary>
        /// The run mode code passed as the cycle of a program start (0 = single cycle).
        /// </summary>
        public int RunMode { get; set; }

        public TaskSimulationConfigurationCollection TaskConfigurations { get; } = new TaskSimulationConfigurationCollection();
    }

    public class ControllerSimulationConfigurationCollection
    {
        private readonly Dictionary<RsIrc5Controller, ControllerSimulationConfiguration> _configs = new Dictionary<RsIrc5Controller, ControllerSimulationConfiguration>();

        /// <summary>
        /// A controller's settings, created with the defaults on first use.
        /// </summary>
        public ControllerSimulationConfiguration this[RsIrc5Controller controller]
        {
            get
            {
                lock (_configs)
                {
                    ControllerSimulationConfiguration config;
                    if (!_configs.TryGetValue(controller, out config))
                        _configs[controller] = config = new ControllerSimulationConfiguration();
                    return config;
                }
            }
        }
    }

    /// <summary>
    /// A task's simulation settings: active motion tasks start at main.
    /// </summary>
    public class TaskSimulationConfiguration
    {
        public bool Active { get; set; }
        public string EntryPoint { get; set; } = "main";
    }

    public class TaskSimulationConfigurationCollection
    {
        private readonly Dictionary<RsTask, TaskSimulationConfiguration> _configs = new Dictionary<RsTask, TaskSimulationConfiguration>();

        public TaskSimulationConfiguration this[RsTask task]
        {
            get
            {
                lock (_configs)
                {
                    TaskSimulationConfiguration config;
                    if (!_configs.TryGetValue(task, out config))
                        _configs[task] = config = new TaskSimulationConfiguration { Active = task.IsMotionTask };
                    return config;
                }
            }
        }
    }
}
