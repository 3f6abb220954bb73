// Stand-in for the host program's application log (DRAVEVIO.Robotics.RobotStudio.Diagnostics).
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

namespace DRAVEVIO.Robotics.RobotStudio.Diagnostics
{
    public static class ApplicationLogger
    {
        public static void LogException(Exception ex) { throw new NotImplementedException(); }
        public static void LogException(Exception ex, bool flag) { throw new NotImplementedException(); }
        public static void LogException(string message, Exception ex, bool flag) { throw new NotImplementedException(); }
        public static void LogExceptionOnce(Exception ex, bool flag) { throw new NotImplementedException(); }
        public static void LogExceptionOnce(string key, Exception ex, bool flag) { throw new NotImplementedException(); }
    }
}
