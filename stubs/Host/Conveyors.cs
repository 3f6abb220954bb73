// Stand-in for the host program's conveyors (DRAVEVIO.Robotics.RobotStudio.Stations): a conveyor
// with its frame and layout, and its connections to controller units placed along it.
using System.Collections.Generic;
using DRAVEVIO.Robotics.Math;

namespace DRAVEVIO.Robotics.RobotStudio.Stations
{
    /// <summary>
    /// A conveyor: it travels along the x axis of its frame; its connections sit along it.
    /// </summary>
    public class Conveyor : ProjectObject
    {
        public Conveyor(string name, Matrix4 frame)
        {
            Name = name;
            Transform.GlobalMatrix = frame;
        }

        /// <summary>
        /// The conveyor's frame in the station.
        /// </summary>
        public Transform Transform { get; } = new Transform();

        public ConveyorLayout Layout { get; } = new ConveyorLayout();

        /// <summary>
        /// The velocity the conveyor accelerates to, in metres per second.
        /// </summary>
        public double TargetVelocity { get; set; }

        /// <summary>
        /// The acceleration towards the target velocity, in metres per second squared.
        /// </summary>
        public double Acceleration { get; set; }

        /// <summary>
        /// The distance of a station position along the conveyor's direction of travel, from the
        /// conveyor's origin.
        /// </summary>
        public double GetTravelDistance(Vector3 position)
        {
            return Transform.GlobalMatrix.Inverse().MultiplyPoint(position).x;
        }
    }

    /// <summary>
    /// A conveyor's connections and current velocity.
    /// </summary>
    public class ConveyorLayout
    {
        internal readonly List<ConveyorConnection> Connections = new List<ConveyorConnection>();

        public IEnumerable<ConveyorConnection> ConveyorConnections
        {
            get { return Connections; }
        }

        /// <summary>
        /// The current velocity, in metres per second.
        /// </summary>
        public double Velocity { get; set; }
    }

    /// <summary>
    /// A conveyor's connection to a controller's conveyor unit: where the unit's base frame
    /// belongs (the travel offset along the conveyor) and the tracking setup the controller keeps
    /// (distances in metres, sensor, device and signal names).
    /// </summary>
    public class ConveyorConnection : ProjectObject
    {
        private double _travelOffset;

        /// <summary>
        /// Adds a connection to a conveyor's layout, at the conveyor's origin.
        /// </summary>
        public ConveyorConnection(Conveyor conveyor, string name, RsIrc5Controller ctrl, string mechanicalUnitName)
        {
            Name = name;
            Parent = conveyor;
            Irc5Controller = ctrl;
            MechanicalUnitName = mechanicalUnitName;
            conveyor.Layout.Connections.Add(this);
            TravelOffset = 0;
        }

        public string MechanicalUnitName { get; private set; }
        public RsIrc5Controller Irc5Controller { get; private set; }

        /// <summary>
        /// The connection's frame: the conveyor's frame moved by the travel offset.
        /// </summary>
        public Transform Transform { get; } = new Transform();

        public uint CountsPerMeter { get; set; }
        public double QueueTrackingDistance { get; set; }
        public double StartWindowWidth { get; set; }
        public double SyncSeparation { get; set; }
        public string SensorName { get; set; }
        public string DeviceName { get; set; }
        public double MaximumDistance { get; set; }
        public double MinimumDistance { get; set; }
        public Dictionary<ConveyorSignal, string> SignalNames { get; } = new Dictionary<ConveyorSignal, string>();

        /// <summary>
        /// The distance along the conveyor from its origin to the connection; moves the transform.
        /// </summary>
        public double TravelOffset
        {
            get { return _travelOffset; }
            set
            {
                _travelOffset = value;
                Matrix4 local = Matrix4.Identity;
                local.Translation = new Vector3(value, 0, 0);
                Transform.Matrix = local;
                Transform.GlobalMatrix = ((Conveyor)Parent).Transform.GlobalMatrix * local;
            }
        }
    }

    public enum ConveyorSignal
    {
        FromEncoder16Bits1,
        FromEncoder16Bits2,
        ToEncoder16Bits1,
        ToEncoder16Bits2,
        ToEncoderStrobe,
        IsConnected,
        DropWorkObjSignal,
        NewObjStrobe,
        NullSpeed,
        ObjectLost,
        Position,
        RemoveOnePObj,
        RemoveAllPObj,
        WorkObjSignal,
        Velocity,
        ObjectsInQueue,
        DirectionOfTravel,
        PosInJobQueue,
        DataReady,
        ForceJob,
        ExtFromEncoder,
        ExtToEncoder
    }
}
