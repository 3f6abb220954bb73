// Stand-in for the robot controller's RAPID program access (RobotStudio.Services.RobApi): modules, symbols, routines and text of the loaded program modules.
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

namespace RobotStudio.Services.RobApi
{
    public partial class RobRapid
    {
        public static bool IsObjectProgramModule(RobObjectInfo info) { throw new NotImplementedException(); }
        public Task<RobSymbol[]> SearchSymbols(RobSymbolSearchProperties properties) { throw new NotImplementedException(); }
        public Task DeleteModule(string taskName, string moduleName) { throw new NotImplementedException(); }
        public Task<RobSymbol> GetRoutine(string taskName, string moduleName, RobPos position) { throw new NotImplementedException(); }
        public Task<string> GetTextRange(string taskName, string moduleName, RobPosExt range) { throw new NotImplementedException(); }
    }

    public class RobSymbol
    {
        public string Url { get; set; }
    }

    public class RobSymbolDataDeclaration : RobSymbol
    {
        public string Name { get; set; }
        public int[] Dimensions { get; set; }
        public bool Local { get; set; }
    }

    public enum RobSymbolSearchMethod
    {
        ExactMatch
    }

    public class RobSymbolSearchProperties
    {
        public bool Recursive { get; set; }
        public string BlockUrl { get; set; }
        public RobSymbolType SymbolTypes { get; set; }
        public bool Builtin { get; set; }
        public bool Installed { get; set; }
        public string RegEx { get; set; }
        public string DataType { get; set; }
        public RobSymbolSearchMethod SearchMethod { get; set; }
    }

    public enum RobSymbolType
    {
        DataType,
        PersistantVariable,
        VariableDeclaration,
        Any
    }

    public class RobPos
    {
        public RobPos(int line, int column) { }
        public int Line { get; set; }
    }

    public class RobPosExt
    {
        public RobPosExt(RobPos start, RobPos end) { }
    }

    public class RobDataService
    {
        internal RobControllerConnection Connection { get; set; }
        public Task<string> TryGetValue(string url) { throw new NotImplementedException(); }
    }
}
