// Stand-in for the host program's system services (RobotStudio.Services.Systems).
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

namespace RobotStudio.Services.Systems
{
    public static class RobApiLogger
    {
        public static void LogRobApiException(object context, RobCtrlType controllerType, RobApiException exception) { throw new NotImplementedException(); }
    }

    public static class SystemHelper
    {
        public static Task EnsureUsedMedia(string systemPath) { throw new NotImplementedException(); }
    }
}
