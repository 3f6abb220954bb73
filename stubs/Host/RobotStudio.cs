// Stand-in for the host program: logging, project objects and undo (DRAVEVIO.Robotics.RobotStudio).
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

namespace DRAVEVIO.Robotics.RobotStudio
{
    public class LogMessage
    {
        public LogMessage(string text, LogMessageSeverity severity) { }
    }

    public enum LogMessageSeverity
    {
        Error
    }

    public static class Logger
    {
        public static void AddMessage(LogMessage message) { throw new NotImplementedException(); }
    }

    public class ProjectObject
    {
        public ProjectObject Parent { get; set; }
    }

    public static class UndoContext
    {
        public static void BeginUndoStep() { throw new NotImplementedException(); }
        public static void EndUndoStep() { throw new NotImplementedException(); }
    }
}
