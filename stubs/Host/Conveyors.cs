// Stand-in for the host program's conveyors (DRAVEVIO.Robotics.RobotStudio.Stations): conveyor, layout and connections.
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
    public class Conveyor : ProjectObject
    {
        public ConveyorLayout Layout { get; set; }
        public double TargetVelocity { get; set; }
        public double Acceleration { get; set; }
        public double GetTravelDistance(Vector3 position) { throw new NotImplementedException(); }
    }

    public class ConveyorConnection : ProjectObject
    {
        public string Name { get; set; }
        public string MechanicalUnitName { get; set; }
        public RsIrc5Controller Irc5Controller { get; set; }
        public Transform Transform { get; set; }
        public uint CountsPerMeter { get; set; }
        public double QueueTrackingDistance { get; set; }
        public double StartWindowWidth { get; set; }
        public double SyncSeparation { get; set; }
        public string SensorName { get; set; }
        public string DeviceName { get; set; }
        public double MaximumDistance { get; set; }
        public double MinimumDistance { get; set; }
        public double TravelOffset { get; set; }
        public Dictionary<ConveyorSignal, string> SignalNames { get; set; }
    }

    public class ConveyorLayout
    {
        public IEnumerable<ConveyorConnection> ConveyorConnections { get; set; }
        public double Velocity { get; set; }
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
