// Stand-in for the host program's RAPID language rules (RobotStudio.Services.Rapid.Language).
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

namespace RobotStudio.Services.Rapid.Language
{
    public static class RapidLanguageUtils
    {
        public static bool IsValidRapidName(string name) { throw new NotImplementedException(); }
        public static bool IsValidRapidCharacter(char character) { throw new NotImplementedException(); }
    }
}
