// Stand-in for the robot controller's retained (cached) model (RobotStudio.Services.RobApi.Retained).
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

namespace RobotStudio.Services.RobApi.Retained
{
    public class RobElogMessage
    {

    }

    public class RobElogMessageText
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Consequences { get; set; }
        public string Causes { get; set; }
        public string Actions { get; set; }
    }

    public class RobElogTexts
    {
        public Task<RobElogMessageText> GetMessageBody(RobElogMessage message) { throw new NotImplementedException(); }
        public string GetDomainName(int domain) { throw new NotImplementedException(); }
    }

    public class RobRetainedCfgDomain
    {
        public RobRetainedCfgTypeCollection Types { get; set; }
    }

    public class RobRetainedCfgInstance
    {
        public string this[string attribute] { get { throw new NotImplementedException(); } }
        public string InstanceId { get; set; }
        public string GetValue(string attribute) { throw new NotImplementedException(); }
        public T GetValue<T>(string attribute, T defaultValue) { throw new NotImplementedException(); }
    }

    public class RobRetainedCfgInstanceCollection : IEnumerable<RobRetainedCfgInstance>
    {
        public RobRetainedCfgInstance this[string instanceName] { get { throw new NotImplementedException(); } }
        public IEnumerator<RobRetainedCfgInstance> GetEnumerator() { throw new NotImplementedException(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class RobRetainedCfgType
    {
        public RobRetainedCfgInstanceCollection Instances { get; set; }
    }

    public class RobRetainedCfgTypeCollection
    {
        public RobRetainedCfgType this[string typeName] { get { throw new NotImplementedException(); } }
    }

    public class RobRetainedController
    {
        public RobRetainedState State { get; set; }
        public Task<RobRetainedCfgDomain> GetCfgDomain(string domain) { throw new NotImplementedException(); }
        public Task<RobRetainedIOConfiguration> IOConfiguration { get; set; }
        public Task<RobRetainedEventLog> EventLog { get; set; }
        public RobRetainedLocalizedTexts LocalizedTexts { get; set; }
    }

    public class RobRetainedEventLog
    {
        public event Action<RobRetainedEventLogMessage> MessageAdded;
    }

    public class RobRetainedEventLogMessage
    {
        public int Id { get; set; }
        public RobElogMessage Message { get; set; }
    }

    public class RobRetainedIOConfiguration
    {
        public RobRetainedIOSignal GetSignal(string name) { throw new NotImplementedException(); }
        public IEnumerable<RobRetainedIOSignal> GetAnalogDigitalSignals() { throw new NotImplementedException(); }
        public IEnumerable<RobRetainedIOSignal> GetGroupSignals() { throw new NotImplementedException(); }
    }

    public class RobRetainedIOSignal
    {
        public string Name { get; set; }
        public RobIOSignalType Type { get; set; }
        public string Unit { get; set; }
        public List<int> UnitMap { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
    }

    public class RobRetainedLocalizedTexts
    {
        public Task<RobElogTexts> ElogTexts { get; set; }
    }

    public class RobRetainedState
    {
        public RobControllerState ControllerState { get; set; }
        public RobVirtualTimeMode VirtualTimeMode { get; set; }
    }
}
