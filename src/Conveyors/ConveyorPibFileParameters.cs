using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DRAVEVIO.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Conveyors
{
    /// <summary>
    /// The conveyor parameters of a paint system, which it keeps in a parameter file in the
    /// controller system's folder instead of device commands. Distances are in millimetres.
    /// </summary>
    public class ConveyorPibFileParameters
    {
        /// <summary>
        /// The name of the parameter file in the controller system's folder.
        /// </summary>
        public const string FileName = "conveyor.pib";

        private RsIrc5Controller _ctrl;

        /// <summary>
        /// Millimetres per encoder count.
        /// </summary>
        public double MMPerCount { get; private set; }

        /// <summary>
        /// Start window width in millimetres.
        /// </summary>
        public double StWndWidth { get; private set; }

        /// <summary>
        /// Synchronization offset (queue tracking distance) in millimetres.
        /// </summary>
        public double SyncOffset { get; private set; }

        /// <summary>
        /// Synchronization filter (sync separation) in millimetres.
        /// </summary>
        public double SyncFilter { get; private set; }

        /// <summary>
        /// Loads the parameter file of a controller, or returns null when it has none.
        /// </summary>
        /// <param name="ctrl">The controller.</param>
        public static ConveyorPibFileParameters LoadFromController(RsIrc5Controller ctrl)
        {
            string path = GetPath(ctrl);
            if (path == null || !File.Exists(path))
                return null;

            Dictionary<string, double> values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                double value;
                if (parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    values[parts[0]] = value;
            }

            ConveyorPibFileParameters pib = new ConveyorPibFileParameters { _ctrl = ctrl };
            pib.MMPerCount = GetValue(values, "MMPerCount");
            pib.StWndWidth = GetValue(values, "StWndWidth");
            pib.SyncOffset = GetValue(values, "SyncOffset");
            pib.SyncFilter = GetValue(values, "SyncFilter");
            return pib;
        }

        /// <summary>
        /// Builds the parameters from a conveyor connection, remembering its controller.
        /// </summary>
        /// <param name="cnvConnection">The conveyor connection.</param>
        public static ConveyorPibFileParameters FromConnection(ConveyorConnection cnvConnection)
        {
            return new ConveyorPibFileParameters
            {
                _ctrl = cnvConnection.Irc5Controller,
                MMPerCount = cnvConnection.CountsPerMeter == 0 ? 0 : 1000.0 / cnvConnection.CountsPerMeter,
                StWndWidth = cnvConnection.StartWindowWidth * 1000,
                SyncOffset = cnvConnection.QueueTrackingDistance * 1000,
                SyncFilter = cnvConnection.SyncSeparation * 1000
            };
        }

        /// <summary>
        /// Writes the parameters to the parameter file of the controller they came from.
        /// </summary>
        public void SaveToController()
        {
            string path = GetPath(_ctrl);
            if (path == null)
                throw new InvalidOperationException("The parameters belong to no controller.");

            File.WriteAllLines(path, new[]
            {
                FormatLine("MMPerCount", MMPerCount),
                FormatLine("StWndWidth", StWndWidth),
                FormatLine("SyncOffset", SyncOffset),
                FormatLine("SyncFilter", SyncFilter)
            });
        }

        /// <summary>
        /// Copies the parameters to a conveyor connection, in metres and counts per metre.
        /// </summary>
        /// <param name="cnvConnection">The conveyor connection.</param>
        public void WriteToConnection(ConveyorConnection cnvConnection)
        {
            cnvConnection.CountsPerMeter = MMPerCount == 0 ? 0 : Convert.ToUInt32(1000.0 / MMPerCount);
            cnvConnection.StartWindowWidth = StWndWidth / 1000;
            cnvConnection.QueueTrackingDistance = SyncOffset / 1000;
            cnvConnection.SyncSeparation = SyncFilter / 1000;
        }

        private static string GetPath(RsIrc5Controller ctrl)
        {
            return string.IsNullOrEmpty(ctrl?.SystemPath) ? null : Path.Combine(ctrl.SystemPath, FileName);
        }

        private static double GetValue(Dictionary<string, double> values, string name)
        {
            double value;
            return values.TryGetValue(name, out value) ? value : 0;
        }

        private static string FormatLine(string name, double value)
        {
            return name + " " + value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
