using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using Example;
using RobotStudio.Services.Controller;
using RobotStudio.Services.RobApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Services.Tests
{
    /// <summary>
    /// A test on a station whose controller runs a system folder, started as the host starts it
    /// (the example's host part) and closed after the test.
    /// </summary>
    public abstract class StationTest : IAsyncLifetime
    {
        protected RsIrc5Controller Ctrl { get; set; }

        protected ControllerService Service
        {
            get { return StationHost.Service; }
        }

        /// <summary>
        /// The controller system the test runs: the example's, or one under Systems.
        /// </summary>
        protected virtual string SystemName
        {
            get { return "System1"; }
        }

        protected RobControllerConnection Connection
        {
            get { return Ctrl.GetControllerConnection(); }
        }

        internal VirtualController Vc
        {
            get { return Connection.Controller; }
        }

        public virtual async Task InitializeAsync()
        {
            Ctrl = StationHost.CreateStation(StationHost.SystemFolder(SystemName));
            await StationHost.StartController(Ctrl);
        }

        public virtual Task DisposeAsync()
        {
            return StationHost.CloseStation();
        }
    }
}
