using System;
using System.IO;
using System.Text.RegularExpressions;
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

        public virtual async Task DisposeAsync()
        {
            await StationHost.CloseStation();
            if (Copy != null && Directory.Exists(Copy))
                Directory.Delete(Copy, true);
        }

        /// <summary>
        /// The folder of the system copy opened by OpenCopy, deleted after the test.
        /// </summary>
        protected string Copy { get; private set; }

        /// <summary>
        /// Closes the station and opens one on a copy of a system, each file's text passed through
        /// change (relative path, text) first.
        /// </summary>
        protected async Task OpenCopy(string system, Func<string, string, string> change)
        {
            await StationHost.CloseStation();
            string from = StationHost.SystemFolder(system);
            Copy = Path.Combine(Path.GetTempPath(), "sys" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Copy, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.WriteAllText(to, change(Path.GetRelativePath(from, file), File.ReadAllText(file)));
            }
            Ctrl = StationHost.CreateStation(Copy);
            await StationHost.StartController(Ctrl);
        }

        /// <summary>
        /// Renames the robots ROB_n of a MOC.cfg to RB_n, so that the units ROB_n use robots of
        /// another name.
        /// </summary>
        protected static string RenameRobots(string file, string text)
        {
            return file.EndsWith("MOC.cfg") ? Regex.Replace(text, "(-use_robot |-robot_1 |-name (?=\"ROB_\\d\" -use_robot_type))\"ROB_", "$1\"RB_") : text;
        }
    }
}
