// Stand-in for the host program's data recorder (DRAVEVIO.Robotics.RobotStudio): signals, sources and a record of written values.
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
    public enum BuiltinQuantity
    {
        Undefined,
        Length,
        Angular,
        Power,
        Energy,
        Acceleration,
        Velocity,
        RotationalVelocity
    }

    public class DataRecorderSignal
    {
        public static string GetPathFromParameters(string[] parameters) { throw new NotImplementedException(); }
        public static string[] GetParametersFromPath(string path) { throw new NotImplementedException(); }
        public string Id { get; set; }
        public DataRecorderSignalInfo Info { get; set; }
        public string DisplayPath { get; set; }
        public object InitialValue { get; set; }
    }

    public class DataRecorderSignalInfo
    {
        public DataRecorderSignalInfo(SignalDataType dataType, SignalInterpolationType interpolationType, string tag) { }
        public DataRecorderSignalInfo(SignalDataType dataType, SignalInterpolationType interpolationType, string tag, double minValue, double maxValue) { }
        public DataRecorderSignalInfo(SignalDataType dataType, SignalInterpolationType interpolationType, string tag, BuiltinQuantity quantity, double minValue, double maxValue) { }
        public SignalDataType DataType { get; set; }
        public SignalInterpolationType InterpolationType { get; set; }
        public string Tag { get; set; }
    }

    public abstract class DataRecorderSourceBase
    {
        protected DataRecorderSourceBase(string sourceId) { }
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public abstract ReadOnlyCollection<DataRecorderSignal> GetSignals();
        public virtual string GetImageKey(string displayPath) { throw new NotImplementedException(); }
        public void WriteData(double time, string signalId, object value) { throw new NotImplementedException(); }
        public DataRecorderSignal CreateSignal(string sourceId, string signalId, DataRecorderSignalInfo info, string displayPath) { throw new NotImplementedException(); }
    }

    public abstract class DataRecorderSourceBaseAsync : DataRecorderSourceBase
    {
                        protected abstract Task<DataRecorderSubscribeSignalResult> SubscribeSignalsAsync(IEnumerable<DataRecorderSignal> signals);
        protected abstract Task UnsubscribeSignalsAsync(IEnumerable<DataRecorderSignal> signals);
        protected DataRecorderSourceBaseAsync(string sourceId) : base(sourceId) { }
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public void WriteData(double time, string signalId, object value) { throw new NotImplementedException(); }
        public DataRecorderSignal CreateSignal(string sourceId, string signalId, DataRecorderSignalInfo info, string displayPath) { throw new NotImplementedException(); }
    }

    public class DataRecorderSubscribeSignalResult
    {
        public DataRecorderSubscribeSignalResult(IEnumerable<DataRecorderSignal> failedSignals) { }
    }

    public enum SignalDataType
    {
        Number,
        LogicalBool,
        Text
    }

    public enum SignalInterpolationType
    {
        Linear,
        Latest,
        LinearInteger
    }
}
