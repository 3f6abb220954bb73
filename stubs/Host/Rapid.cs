// Stand-in for the host program's RAPID services (RobotStudio.Services.Rapid), working through the controller connection.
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

namespace RobotStudio.Services.Rapid
{
    public static class ControllerSymbolManager
    {
        public static RapidTaskContext GetTaskContext(RobControllerConnection connection, string taskName) { throw new NotImplementedException(); }
    }

    public class RapidEnsureResult
    {
        public bool Success { get; set; }
    }

    public static class RapidModuleTools
    {
        public static Task<RapidEnsureResult> EnsureModuleExists(RobControllerConnection connection, string taskName, string moduleName) { throw new NotImplementedException(); }
        public static Task<RapidEnsureResult> EnsureProcedureExists(RobControllerConnection connection, string taskName, string moduleName, string procedureName) { throw new NotImplementedException(); }
    }

    public class RapidSymbol
    {
        public string Url { get; set; }
    }

    public class RapidSymbolTable
    {
        public RapidSymbol FindSymbolFromLocation(string name, RapidUrl location, object filter) { throw new NotImplementedException(); }
    }

    public class RapidTaskContext
    {
        public RapidSymbolTable SymbolTable { get; set; }
    }

    public class RapidUrl
    {
        public RapidUrl(string url) { }
        public string TaskName { get; set; }
    }
}
