// Stand-in for the host program's controller references (DRAVEVIO.Robotics.RobotStudio.Controllers).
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

namespace DRAVEVIO.Robotics.RobotStudio.Controllers
{
    public static class ControllerManager
    {
        public static ControllerReferenceCollection ControllerReferences { get; set; }
    }

    public class ControllerObjectReference
    {

    }

    public class ControllerReferenceCollection
    {
        public ControllerObjectReference this[string systemId] { get { throw new NotImplementedException(); } }
    }
}
