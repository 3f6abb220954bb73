/*
 * Lists the data signals of each online controller in the active station and turns the
 * controller's live callbacks into time-stamped samples for a data recorder. GetSignals builds the
 * catalog per online controller: I/O signals, joint positions, event log categories and motion
 * signals, each with a signal id, a display path of localized names and an info record giving
 * type, interpolation, tag and range. The subscribe and unsubscribe overrides keep _signals as the
 * current subscription set and resubscribe that whole set per controller through the info stream
 * helper, reporting back the signals that failed. The internal Write* callbacks convert incoming
 * values to each signal's data type and hand them to WriteData, using _lastValueDict to bridge
 * gaps and _maxAccDict to collect per-segment acceleration maxima. Near axis limit, near
 * singularity, total motor energy and segment maximum acceleration are computed here from raw
 * joint or motion values rather than subscribed directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Stations;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.API.Internal;
using RobViC = RobotStudio.Services.RobApi.Retained.RobRetainedIOConfiguration;
using RobViCSignal = RobotStudio.Services.RobApi.Retained.RobRetainedIOSignal;
using RobLogicalValue = RobotStudio.Services.RobApi.RobIOLogicalValue;
using RobIOSignalProperties = RobotStudio.Services.RobApi.RobIOSignalProperties;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.Services.RobApi;
using RobTexts = RobotStudio.Resources.Strings;

namespace RobotStudio.Services.Controller
{
    /// <summary>
    /// A data recorder source that retrieves signal data from the real time oob access channel
    /// </summary>
    public sealed class DataRecorderControllerSource : DataRecorderSourceBaseAsync
    {
        /// <summary>
        /// Prefix put in front of the controller's UniqueId in every display path;
        /// RemoveSpecialCharacters strips every occurrence of it before a path is shown in a log
        /// message.
        /// </summary>
        private const string uniqueChar = "#";
        /// <summary>
        /// Serves as both offset and gap threshold in the Write* methods: if the previous sample is
        /// older than 2 × 0.024 = 0.048 s, the old value is written again at time − 0.024. Example:
        /// last sample at 1.000, new one at 1.200; 1.000 &lt; 1.152, so the old value is repeated
        /// at 1.176 and a linear plot stays flat until just before the jump.
        /// </summary>
        private const double MotionSampleRate = 0.024; // larger one to make sure sample is earlier than the live data, otherwise there is a small gap

        /// <summary>
        /// Currently subscribed signals keyed by signal Id. The Write* callbacks drop data for ids
        /// not found here, and ConvertToDataType reads each entry's data type from it.
        /// </summary>
        private Dictionary<string, DataRecorderSignal> _signals = new Dictionary<string, DataRecorderSignal>();
        /// <summary>
        /// Previous sample per signal id, holding the raw unconverted value and its time. For the
        /// total motor power signal it holds the running energy total as a double instead of a raw
        /// value.
        /// </summary>
        private Dictionary<string, TimeValuePair> _lastValueDict = new Dictionary<string, TimeValuePair>();
        /// <summary>
        /// Running acceleration maximum per segment_acc_max signal id. It is cleared and re-seeded
        /// on every subscription pass, UpdateMaxAcc updates only keys that already exist, and an
        /// empty dictionary skips that work entirely.
        /// </summary>
        private Dictionary<string, SegmentsMaxAccPair> _maxAccDict = new Dictionary<string, SegmentsMaxAccPair>();

        /// <summary>
        /// DisplayName becomes the first element of every display path built in this class, which
        /// is why GetImageKey starts reading paths at index 3.
        /// </summary>
        public DataRecorderControllerSource(string sourceId)
            : base(sourceId)
        {
            this.DisplayName = RobTexts.DataRecorderControllerSourceDisplayName;
        }

        # region signal registration

        /// <summary>
        /// Path parameters are source name, "#" plus UniqueId, controller name, the I/O category,
        /// unit and signal name; GetImageKey reads index 3 as the category and index 4 as the unit.
        /// </summary>
        private string GetDisplayIOSignalUrl(RsIrc5Controller ctrl, string unit, string ioName)
        {
            return DataRecorderSignal.GetPathFromParameters(new string[] { this.DisplayName, DataRecorderControllerSource.uniqueChar + ctrl.UniqueId, GetControllerUrlPart(ctrl), RobTexts.DataRecorderIOSignalDisplayName, unit, ioName });
        }

        /// <summary>
        /// Same layout as the I/O path, but with the mechanical unit category, "unit [mechanism]",
        /// a subcategory and "J" plus the 1-based joint index, so jointIndex 3 yields "J3".
        /// </summary>
        private string GetDisplayJointUrl(RsIrc5Controller ctrl, RsMechanicalUnit mechUnit, string subCategory, int jointIndex)
        {
            return DataRecorderSignal.GetPathFromParameters(new string[] { this.DisplayName, DataRecorderControllerSource.uniqueChar +  ctrl.UniqueId, GetControllerUrlPart(ctrl), RobTexts.DataRecorderMechanicalUnitDisplayName,
                GetMechanicalUnitDisplayName(mechUnit), subCategory, "J" + jointIndex.ToString()});
        }

        /// <summary>
        /// Five parameters with the localized category name last; GetImageKey maps the category at
        /// index 3 to "EventRecorder".
        /// </summary>
        private string GetDisplayEventLogUrl(RsIrc5Controller ctrl, string categoryName)
        {
            return DataRecorderSignal.GetPathFromParameters(new string[] { this.DisplayName, DataRecorderControllerSource.uniqueChar + ctrl.UniqueId, GetControllerUrlPart(ctrl), RobTexts.DataRecorderEventLogMessageDisplayName,
                categoryName});
        }

        /// <summary>
        /// Because GetImageKey splits display paths at backslashes, a backslash left in the
        /// controller name would add segments and shift every index it checks.
        /// </summary>
        private string GetControllerUrlPart(RsIrc5Controller ctrl)
        {
            return ctrl.DisplayName.Replace('\\', '/');
        }

        /// <summary>
        /// Same layout as the joint path, with name as the last parameter. Several localized names
        /// passed here contain backslashes, which nests them one level deeper; GetImageKey compares
        /// only their first segment.
        /// </summary>
        private string GetDisplayMotionSignalUrl(RsIrc5Controller ctrl, RsMechanicalUnit mechUnit, string subCategory, string name)
        {
            return DataRecorderSignal.GetPathFromParameters(new string[] { this.DisplayName, DataRecorderControllerSource.uniqueChar +  ctrl.UniqueId, GetControllerUrlPart(ctrl), RobTexts.DataRecorderMechanicalUnitDisplayName,
                GetMechanicalUnitDisplayName(mechUnit), subCategory, name });
        }

        /// <summary>
        /// Gets the image key based on the 'display path'.
        /// </summary>
        /// <param name="displayPath">Path for the display.</param>
        /// <returns>The type of signal.</returns>
        public override string GetImageKey(string displayPath)
        {
            // Paths shorter than four segments, meaning the source or a controller itself, keep
            // this default key.
            string imageKey = "Controller";
            string[] displayPathSegments = displayPath.Split('\\');
            // Indexes 0 to 2 are source name, "#"+id and controller name. Each later index refines
            // the key chosen at the level before, like a small state machine.
            for (int i = 3; i < displayPathSegments.Length; i++)
            {
                string cur = displayPathSegments[i];
                // Index 3 holds the category: I/O, mechanical units or event log. Any other text
                // keeps "Controller".
                if (i == 3)
                {
                    if (cur == RobTexts.DataRecorderIOSignalDisplayName)
                    {
                        imageKey = "IOSystem";
                    }
                    else if (cur == RobTexts.DataRecorderMechanicalUnitDisplayName)
                    {
                        imageKey = "Mechanism";
                    }
                    else if (cur == RobTexts.DataRecorderEventLogMessageDisplayName)
                    {
                        imageKey = "EventRecorder";
                    }
                }
                // Index 4 is the unit or mechanical unit name; only the category already chosen
                // decides the key, not the text itself.
                if (i == 4)
                {
                    if (imageKey == "IOSystem")
                    {
                        imageKey = "IOUnit";
                    }
                    else if (imageKey == "Mechanism")
                    {
                        imageKey = "Robot";
                    }
                }
                if (i == 5 && imageKey == "Robot")
                {
                    if (cur == RobTexts.DataRecorderJointDisplayName)
                    {
                        imageKey = "Joint";
                    }
                    else if (cur == RobTexts.DataRecorderTCPDisplayName)
                    {
                        imageKey = "Tool";
                    }
                    else if (cur == RobTexts.DataRecorderTargetDisplayName)
                    {
                        imageKey = "RsTarget";
                    }
                }

                // Index 6 under TCP is compared with the first backslash segment of the localized
                // position, orientation and configuration names. These are separate ifs rather
                // than else-if, so if two of those first segments were equal, the last match would
                // win.
                if (i == 6 && imageKey == "Tool")
                {
                    if (cur == RobTexts.DataRecorderTCPXInCurrentWobjPosDisplayName.Split('\\').First())
                    {
                        imageKey = "Position";
                    }
                    if (cur == RobTexts.DataRecorderTCPQ1InCurrentWobjPosDisplayName.Split('\\').First())
                    {
                        imageKey = "Orientation";
                    }
                    if (cur == RobTexts.DataRecorderRobotConfigCf1DisplayName.Split('\\').First())
                    {
                        imageKey = "RobotConfigurations";
                    }
                }
            }
            // The key stays at the deepest level that matched; leaf segments such as the joint
            // name or the TCP component never change it further.
            return imageKey;
        }

        /// <summary>
        /// Builds "unit [mechanism]". The mechanism name is used when present, otherwise the
        /// conveyor connection name, otherwise the brackets stay empty, giving for example "M7 []".
        /// The conveyor lookup runs only when there is no mechanism.
        /// </summary>
        private string GetMechanicalUnitDisplayName(RsMechanicalUnit mechUnit)
        {
            var conveyorConnection = mechUnit.Mechanism == null ? mechUnit.GetConveyorConnection() : null;

            var mechanism = mechUnit.Mechanism != null
                ? mechUnit.Mechanism.Name
                : conveyorConnection != null
                    ? conveyorConnection.Name
                    : String.Empty;

            return mechUnit.Name + " [" + mechanism + "]";
        }

        # endregion

        # region callback events

        /// <summary>
        /// Writes one sample per joint value, then the near-limit signal and, for six values, the
        /// near-singularity signal for robot units. Values are compared with limits and with
        /// DegToRad(20), so they are taken in radians. Joint ids are not checked against _signals
        /// here, only whether anything is subscribed at all.
        /// </summary>
        internal void WriteJoints(double time, RsIrc5Controller ctrl, Mechanism mech, string mechUnitName, double[] value)
        {
            // With no subscription at all, this skips the station lookups that would otherwise run
            // on every joint callback.
            if (this._signals.Count == 0)
                return;

            Station station = ctrl.ContainingProject as Station;

            if (station == null)
                return;

            // value[i] feeds joint i + 1, so six values go to J1 through J6, matching the 1-based
            // ids built in GetJointSignals.
            for (int i = 0; i < value.Length; i++)
            {
                string signalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetJointIdByMechanicalUnit(ctrl.SystemId, mechUnitName, i + 1);

                WriteData(time, signalId, value[i]);
            }

            // Looked up by name; the null check covers a name the controller does not know.
            RsMechanicalUnit mechUnit = ctrl.MechanicalUnits[mechUnitName];

            if (mechUnit != null && mechUnit.MechanicalUnitType == MechanicalUnitType.Robot)
            {
                string motionSignalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId, mechUnit.Name, BuiltInDataRecorderMotionSignal.model_inverse_near_axis_limit);

                // The derived near-limit value is written on every joint callback; it is never
                // subscribed on the controller, since SubscribeSignalsInternal filters it out.
                WriteData(time, motionSignalId, CalcNearLimit(mech, value));

                // doesnt convert to 6D system, only for 6 joint robots
                if (value.Length == 6)
                {
                    // value[4] is the fifth joint; the written value is its absolute angle capped
                    // at 20° (about 0.349 rad). Example: value[4] = −0.1 gives 0.1, and value[4] =
                    // 1.2 gives 0.349.
                    motionSignalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId, mechUnit.Name, BuiltInDataRecorderMotionSignal.model_inverse_near_singularity);

                    WriteData(time, motionSignalId, Math.Min(DRAVEVIO.Robotics.Math.Globals.DegToRad(20), Math.Abs(value[4])));
                }
            }
        }

        /// <summary>
        /// Returns the smallest distance of any joint to either of its limits, capped at 20°. A
        /// joint beyond a limit gives a distance of 0 through Math.Max. Example: limits −3 and 3
        /// rad with a value of 2.9 gives dMax = 0.1, so 0.1 is returned unless another joint is
        /// closer. The limit arrays are indexed by the same i as value.
        /// </summary>
        private double CalcNearLimit(Mechanism mech,
            double[] value)
        {
            double nearLimit = DRAVEVIO.Robotics.Math.Globals.DegToRad(20);
            double[] minLimits;
            double[] maxLimits;

            mech.GetJointLimits(out minLimits, out maxLimits);

            for (int i = 0; i < value.Length; i++)
            {
                var dMinLimit = Math.Max(0, value[i] - minLimits[i]);
                var dMaxLimit = Math.Max(0, maxLimits[i] - value[i]);

                if (dMinLimit < nearLimit)
                {
                    nearLimit = dMinLimit;
                }

                if (dMaxLimit < nearLimit)
                {
                    nearLimit = dMaxLimit;
                }
            }
            return nearLimit;
        }

        /// <summary>
        /// Writes an I/O sample for a subscribed signal, first bridging a gap for linear numbers.
        /// Digital signals are LogicalBool with Latest interpolation, so they skip the bridge and
        /// keep their step shape.
        /// </summary>
        internal void WriteIOSignal(double time, RsIrc5Controller ctrl, string signalName, object value)
        {
            Station station = ctrl.ContainingProject as Station;

            if (station == null)
                return;

            string signalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetIOSignalId(ctrl.SystemId, signalName);

            DataRecorderSignal dataRecSignal;

            if (!this._signals.TryGetValue(signalId, out dataRecSignal))
                return;

            TimeValuePair lastValue;
            if (_lastValueDict.TryGetValue(signalId, out lastValue))
            {
                // Only linearly interpolated numbers get the extra point; without it, a line drawn
                // from an old sample would slope across the whole gap instead of jumping at the
                // change.
                if ((dataRecSignal.Info.DataType == SignalDataType.Number
                        && dataRecSignal.Info.InterpolationType == SignalInterpolationType.Linear)
                    && lastValue.Time < time - MotionSampleRate * 2)
                {
                    WriteData(time - MotionSampleRate, signalId, ConvertToDataType(signalId, lastValue.Value));
                }
            }

            WriteData(time, signalId, ConvertToDataType(signalId, value));
            // Stores the raw value rather than the converted one; it is converted again whenever
            // it is reused for a gap point.
            _lastValueDict[signalId] = new TimeValuePair {Time = time, Value = value};
        }

        /// <summary>
        /// Writes each message twice: once to its category signal and once to the category 0
        /// signal, which collects every message. Neither id is checked against _signals; a null
        /// message becomes an empty string first.
        /// </summary>
        internal void WriteEventLog(double time, RsIrc5Controller ctrl, int id, string message)
        {
            Station station = ctrl.ContainingProject as Station;

            if (station == null)
                return;

            if (message == null) message = String.Empty;

            // Integer division yields the category: id 10015 gives 1 and 40223 gives 4, while any
            // id below 10000 gives 0.
            int category = id / 10000;

            string signalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetEventLogId(ctrl.SystemId, category);

            WriteData(time, signalId, message);

            signalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetEventLogId(ctrl.SystemId, 0);

            WriteData(time, signalId, message);
        }

        /// <summary>
        /// Handles the motion callbacks that carry no axis. The derived accumulators are fed before
        /// the subscription check because their raw inputs, such as target_counter, segment_acc and
        /// joint_moc_power, are requested on behalf of the derived signals and may not be in
        /// _signals under their own ids.
        /// </summary>
        internal void WriteMotionSignal(double time, RsIrc5Controller ctrl, string mechUnitName, int signalName, object value)
        {
            Station station = ctrl.ContainingProject as Station;

            if (station == null)
                return;

            string signalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId, mechUnitName, (BuiltInDataRecorderMotionSignal)signalName);

            // check if segment_acc_max signals are being recorded at all
            if (_maxAccDict.Count > 0 && GetNeededMocSignals(BuiltInDataRecorderMotionSignal.segment_acc_max).Contains((uint)(signalName)))
                UpdateMaxAcc(time, ctrl, mechUnitName, signalName, value);

            // Raw joint_moc_power samples are integrated into the energy total whether or not the
            // power signal itself is subscribed.
            if (signalName == (int)BuiltInDataRecorderMotionSignal.joint_moc_power &&
                GetNeededMocSignals(BuiltInDataRecorderMotionSignal.joint_total_motor_power).Contains((uint)(signalName)))
                UpdatePowerConsumption(time, ctrl, mechUnitName, signalName, value);

            DataRecorderSignal dataRecSignal;
            
            if (!this._signals.TryGetValue(signalId, out dataRecSignal))
                return;

            // Tool and work object change events that carry a null or empty name are dropped and
            // are not stored as the last value either.
            if (signalName == (int)BuiltInDataRecorderMotionSignal.target_tool_name_changed ||
                signalName == (int)BuiltInDataRecorderMotionSignal.target_wobj_name_changed)
            {
                var valueChanged = value as string;
                if (String.IsNullOrEmpty(valueChanged)) return;
            }

            TimeValuePair lastValue;
            // Same gap bridging as WriteIOSignal: a linear number whose last sample is more than
            // 0.048 s old is repeated 0.024 s before the new one.
            if (_lastValueDict.TryGetValue(signalId, out lastValue))
            {
                if ((dataRecSignal.Info.DataType == SignalDataType.Number
                        && dataRecSignal.Info.InterpolationType == SignalInterpolationType.Linear)
                    && lastValue.Time < time - MotionSampleRate * 2)
                {
                    WriteData(time - MotionSampleRate, signalId, ConvertToDataType(signalId, lastValue.Value));
                }
            }

            WriteData(time, signalId, ConvertToDataType(signalId, value));
            _lastValueDict[signalId] = new TimeValuePair {Time = time, Value = value};
        }

        /// <summary>
        /// Overload for axis-specific motion values. The id is built directly as six parameters,
        /// source name, system id, unit, motion tag, axis and signal type, which is the layout
        /// SubscribeSignalsInternal parses back for hidden signals.
        /// </summary>
        internal void WriteMotionSignal(double time, RsIrc5Controller ctrl, string mechUnitName, int signalName,
            object value, int jointIndex)
        {
            // Only the presence of a station is required; unlike the other overload, no station
            // lookup is needed to build the id.
            if (!(ctrl.ContainingProject is Station)) return;

            var signalId = DataRecorderSignal.GetPathFromParameters(new[]
            {"RobotStudio.ControllerSource", ctrl.SystemId, mechUnitName, BuiltInControllerSourceSignals.MotionSignalTag, jointIndex.ToString(), signalName.ToString()});

            DataRecorderSignal dataRecSignal;
            if (!_signals.TryGetValue(signalId, out dataRecSignal)) return;
            TimeValuePair lastValue;
            if (_lastValueDict.TryGetValue(signalId, out lastValue))
            {
                if (dataRecSignal.Info.DataType == SignalDataType.Number &&
                    dataRecSignal.Info.InterpolationType == SignalInterpolationType.Linear &&
                    lastValue.Time < time - MotionSampleRate*2)
                {
                    WriteData(time - MotionSampleRate, signalId, ConvertToDataType(signalId, lastValue.Value));
                }
            }

            WriteData(time, signalId, ConvertToDataType(signalId, value));
            _lastValueDict[signalId] = new TimeValuePair {Time = time, Value = value};
        }

        #endregion

        # region signals

        /// <summary>
        /// Parameter 1 of a signal id is the controller's system id, as in the path built in the
        /// axis overload of WriteMotionSignal. An id with one parameter or fewer gives an empty
        /// string.
        /// </summary>
        private static string GetControllerSystemId(string signalUrl)
        {
            string[] strArr = DataRecorderSignal.GetParametersFromPath(signalUrl);
            if (strArr.Length <= 1)
                return String.Empty;
            
            return strArr[1];
        }

        /// <summary>
        /// Finds the controller in the active station whose SystemId matches the id; this gives
        /// null when there is no active station or no system id. It is used to group signals by
        /// controller.
        /// </summary>
        private static RsIrc5Controller GetController(string signal)
        {
            string systemId = GetControllerSystemId(signal);

            Station stn = Station.ActiveStation;

            return stn != null && !String.IsNullOrEmpty(systemId)
                ? stn.Irc5Controllers.FirstOrDefault(c => c.SystemId == systemId)
                : null;
        }

        /// <summary>
        /// Returns parameter 2, the mechanical unit name, but only for ids with at least four
        /// parameters; shorter ids give an empty string and land in the empty-key group.
        /// </summary>
        private static string GetMechanicalUnitName(string signalUrl)
        {
            string[] strArr = DataRecorderSignal.GetParametersFromPath(signalUrl);
            if (strArr.Length <= 3)
                return String.Empty;

            return strArr[2];
        }

        /// <summary>
        /// Name match over the controller's units; null controller or empty name gives null.
        /// </summary>
        private static RsMechanicalUnit GetMechanicalUnit(RsIrc5Controller ctrl, string mechUnit)
        {
            return ctrl != null && !String.IsNullOrEmpty(mechUnit)
                ? ctrl.MechanicalUnits.FirstOrDefault(mu => mu.Name == mechUnit)
                : null;
        }

        /// <summary>
        /// Maps a derived signal to the raw motion signals it is computed from: segment_acc_max
        /// needs target_counter and segment_acc, and joint_total_motor_power needs joint_moc_power.
        /// Any other input gives an empty array.
        /// </summary>
        private uint[] GetNeededMocSignals(BuiltInDataRecorderMotionSignal motionSignal)
        {
            uint[] signalsNeeded = new uint[0];

            if (motionSignal == BuiltInDataRecorderMotionSignal.segment_acc_max)
            {
                signalsNeeded = new uint[] { (uint)BuiltInDataRecorderMotionSignal.target_counter, (uint)BuiltInDataRecorderMotionSignal.segment_acc };
            }

            if (motionSignal == BuiltInDataRecorderMotionSignal.joint_total_motor_power)
            {
                signalsNeeded = new uint[] { (uint)BuiltInDataRecorderMotionSignal.joint_moc_power };
            }
            
            return signalsNeeded;
        }

        /// <summary>
        /// Tracks maximum acceleration per robot and segment
        /// </summary>
        private void UpdateMaxAcc(double time, RsIrc5Controller ctrl, string mechUnitName, int signalName, object value)
        {
            // Only ids seeded in _maxAccDict during subscription are tracked. segment_acc raises
            // the running maximum of |acc|; a new target_counter value closes the segment by
            // writing that maximum at the segment's start time and at the current time, drawing
            // one flat step over it. Example: a segment starting at 2.0 with accelerations 3.1,
            // −4.5 and 2.0 has a maximum of 4.5; a counter change at 2.6 writes 4.5 at 2.0 and at
            // 2.6, then resets.
            Station station = ctrl.ContainingProject as Station;

            if (station == null)
                return;

            string signalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId, mechUnitName, BuiltInDataRecorderMotionSignal.segment_acc_max);
            SegmentsMaxAccPair oldValue;
            if (_maxAccDict.TryGetValue(signalId, out oldValue))
            {
                if (signalName == (int)BuiltInDataRecorderMotionSignal.segment_acc)
                {
                    // Invariant culture, so a string such as "4.5" parses the same under any
                    // regional settings.
                    double tempValue = Math.Abs(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    if (tempValue > Convert.ToDouble(oldValue.MaxAcc, CultureInfo.InvariantCulture))
                        oldValue.MaxAcc = tempValue;
                }

                if (signalName == (int)BuiltInDataRecorderMotionSignal.target_counter && 
                    oldValue.Segment != value.ToString())
                {
                    WriteData(oldValue.Time, signalId, ConvertToDataType(signalId, oldValue.MaxAcc));
                    WriteData(time, signalId, ConvertToDataType(signalId, oldValue.MaxAcc));
                    oldValue.Time = time;
                    oldValue.Segment = value.ToString();
                    oldValue.MaxAcc = 0;
                }

                // SegmentsMaxAccPair is a struct, so TryGetValue returned a copy; without writing
                // it back, every change above would be lost.
                _maxAccDict[signalId] = oldValue;
            }
        }

        /// <summary>
        /// Tracks total consumed energy per robot
        /// </summary>
        private void UpdatePowerConsumption(double time, RsIrc5Controller ctrl, string mechUnitName, int signalName, object value)
        {
            // Integrates power into a running total: new = last + (t − tLast) × max(0, power).
            // Example: a total of 5.0 at t = 1.0 and a power of "200" at t = 1.5 give 5 + 0.5 ×
            // 200 = 105. Negative power adds nothing. With no stored value, or a time not later
            // than the stored one, newValue stays 0, and 0 is written and stored as the total.
            Station station = ctrl.ContainingProject as Station;

            if (station == null)
                return;

            // Default used when there is no earlier sample or the time has not advanced.
            double newValue = 0;
            string signalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId, mechUnitName, BuiltInDataRecorderMotionSignal.joint_total_motor_power);

            // get last power value
            TimeValuePair lastValue;
            if (_lastValueDict.TryGetValue(signalId, out lastValue))
            {
                if (time > lastValue.Time)
                {
                    // sample last value on current time if no values in last sampling rate interval -> interpolates the right millijoule value
                    if (lastValue.Time < time - MotionSampleRate * 2)  
                        WriteData(time - MotionSampleRate, signalId, ConvertToDataType(signalId, lastValue.Value));
                    
                    // calculate delta -> add to lastValue
                    newValue = Convert.ToDouble(lastValue.Value) + ((time - lastValue.Time) *
                            Math.Max(0, double.Parse((string)value, CultureInfo.InvariantCulture)));
                }
            }
                
            WriteData(time, signalId, ConvertToDataType(signalId, newValue));
            _lastValueDict[signalId] = new TimeValuePair { Time = time, Value = newValue };
        }

        /// <summary>
        /// Reads the retained I/O configuration synchronously; any failure reaching it gives no I/O
        /// signals. Digital signals become LogicalBool with Latest interpolation, analog ones
        /// Number with Linear, and group signals Number with LinearInteger, each ranged by the
        /// signal's Min and Max.
        /// </summary>
        private IEnumerable<DataRecorderSignal> GetIOSignals(RsIrc5Controller ctrl)
        {
            Station stn = ctrl.ContainingProject as Station;

            if (stn == null)
                return Enumerable.Empty<DataRecorderSignal>();

            RobViC cfg;
            
            try
            {
                RobControllerConnection conn = ctrl.GetControllerConnection();
                // .Result blocks until the configuration has been read; a failed task throws here
                // and is caught below.
                cfg = conn.GetRetained().IOConfiguration.Result;
            }
            catch
            {
                return Enumerable.Empty<DataRecorderSignal>();
            }

            List<DataRecorderSignal> signals = new List<DataRecorderSignal>();

            // Group signals are listed once, as numbers, by the loop below.
            foreach (RobViCSignal sig in cfg.GetAnalogDigitalSignals().Where(s => s.Type != RobotStudio.Services.RobApi.RobIOSignalType.Group))
            {
                try
                {
                    // The group filter above leaves only digital and analog types, so anything not
                    // digital is treated as a number.
                    SignalDataType dataType = sig.Type == RobotStudio.Services.RobApi.RobIOSignalType.Digital
                                              ? SignalDataType.LogicalBool 
                                              : SignalDataType.Number;

                    SignalInterpolationType interpolationType = dataType == SignalDataType.LogicalBool ?
                                                                    SignalInterpolationType.Latest :
                                                                    SignalInterpolationType.Linear;

                    string signalId = stn.BuiltInDataRecorderSignals.ControllerSignals.GetIOSignalId(ctrl.SystemId, sig.Name);
                    string displayUrl = GetDisplayIOSignalUrl(ctrl, sig.Unit, sig.Name);

                    DataRecorderSignalInfo info = new DataRecorderSignalInfo(dataType, interpolationType, BuiltInControllerSourceSignals.IOSignalTag,
                        sig.Min, sig.Max);
                    signals.Add(CreateSignal(this.Id, signalId, info, displayUrl));
                }
                catch
                {
                    // eat it
                }

            }

            // A failure on one group signal skips only that signal; the others are still listed.
            foreach (RobViCSignal sig in cfg.GetGroupSignals())
            {
                try
                {
                    SignalDataType dataType = SignalDataType.Number;

                    string signalId = stn.BuiltInDataRecorderSignals.ControllerSignals.GetIOSignalId(ctrl.SystemId, sig.Name);
                    string displayUrl = GetDisplayIOSignalUrl(ctrl, sig.Unit, sig.Name);

                    DataRecorderSignalInfo info = new DataRecorderSignalInfo(dataType, SignalInterpolationType.LinearInteger, BuiltInControllerSourceSignals.IOSignalTag,
                        sig.Min, sig.Max);
                    signals.Add(CreateSignal(this.Id, signalId, info, displayUrl));
                }
                catch
                {
                    // eat it
                }

            }

            return signals;
        }

        /// <summary>
        /// Lists one joint signal for each mechanism joint that the unit maps, ranged by the joint
        /// limits and typed by joint kind. Units without a mechanism are skipped, and a failure
        /// inside one unit skips that unit only.
        /// </summary>
        private IEnumerable<DataRecorderSignal> GetJointSignals(RsIrc5Controller ctrl)
        {
            Station station = ctrl.ContainingProject as Station;

            if (station == null)
                return Enumerable.Empty<DataRecorderSignal>();

            List<DataRecorderSignal> signals = new List<DataRecorderSignal>();

            foreach (RsMechanicalUnit mech in ctrl.MechanicalUnits)
            {
                try
                {
                    Mechanism mechanism = mech.Mechanism;

                    if (mechanism == null)
                        continue;

                    int[] mechJointIndex = mech.GetMechanismJointIndex();

                    double[] minLimits;
                    double[] maxLimits;

                    mechanism.GetJointLimits(out minLimits, out maxLimits);

                    JointType[] jointTypes = mechanism.GetJointTypes();

                    for (int i = 0; i < minLimits.Length; i++)
                    {
                        // i indexes the mechanism's joints. If the unit maps indexes 0, 1, 2, 4
                        // and 5, joint 4 (J4) is left out, while ids still use i + 1 so the others
                        // stay J1, J2, J3, J5 and J6.
                        if (!mechJointIndex.Contains(i)) // ignore unknown mechanism joints
                            continue;

                        string signalId = station.BuiltInDataRecorderSignals.ControllerSignals.GetJointIdByMechanicalUnit(ctrl.SystemId,
                            mech.Name, i + 1);

                        string displayUrl = GetDisplayJointUrl(ctrl, mech, RobTexts.DataRecorderJointDisplayName, i + 1);

                        // Linear joints get Length and rotational ones Angular; any other type
                        // falls back to Undefined.
                        BuiltinQuantity category = jointTypes[i] == JointType.Linear ? BuiltinQuantity.Length : jointTypes[i] == JointType.Rotational ?
                            BuiltinQuantity.Angular : BuiltinQuantity.Undefined;

                        DataRecorderSignalInfo info = new DataRecorderSignalInfo(SignalDataType.Number, SignalInterpolationType.Linear,
                            BuiltInControllerSourceSignals.JointSignalTag, category, minLimits[i], maxLimits[i]);

                        signals.Add(CreateSignal(this.Id, signalId, info, displayUrl));
                    }
                }
                catch
                {
                    // eat it
                    continue;
                }
            }

            return signals;
        }

        /// <summary>
        /// Each child of the controller's "/EVENTLOGS" node is an event log domain whose name
        /// parses as its integer id, named through the localized elog texts. A failure anywhere,
        /// including one name that does not parse, gives no event log signals at all.
        /// </summary>
        private IEnumerable<DataRecorderSignal> GetEventLogSignals(RsIrc5Controller ctrl)
        {
            List<DataRecorderSignal> signals = new List<DataRecorderSignal>();
            if (ctrl == null) return signals;

            Station stn = ctrl.ContainingProject as Station;

            if (stn == null) return signals;

            RobControllerConnection conn = ctrl.GetControllerConnection();

            if (conn == null) return signals;

            EventLogDomain[] categories = null;
            
            try
            {
                var res = conn.GetChildren("/EVENTLOGS").Result;
                var elogTexts = conn.GetRetained().LocalizedTexts.ElogTexts.Result;
                
                // Materialized with ToArray inside the try, so parse errors are caught here rather
                // than during the loop.
                categories = res.Select(d =>  new EventLogDomain {Id = int.Parse(d.Name), Name = elogTexts.GetDomainName(int.Parse(d.Name))}).ToArray();
            }
            catch { /* eat exception */}

            if (categories == null) return signals;

            foreach (EventLogDomain cat in categories)
            {
                try
                {
                    string signalId = stn.BuiltInDataRecorderSignals.ControllerSignals.GetEventLogId(ctrl.SystemId, cat.Id);
                    string displayUrl = GetDisplayEventLogUrl(ctrl, cat.Name);

                    // Event messages are text held until the next message, with no numeric range.
                    DataRecorderSignalInfo info = new DataRecorderSignalInfo(SignalDataType.Text, SignalInterpolationType.Latest, BuiltInControllerSourceSignals.EventLogSignalTag);

                    signals.Add(CreateSignal(this.Id, signalId, info, displayUrl));
                }
                catch
                {
                    // eat it
                }
            }

            return signals;
        }

        /// <summary>
        /// Lists the derived and streamed motion signals. The power, energy, maximum acceleration
        /// and TCP signals require supportsWobj; target, fine point, near limit and near
        /// singularity signals are listed for every robot unit regardless.
        /// </summary>
        private IEnumerable<DataRecorderSignal> GetMotionSignals(RsIrc5Controller ctrl)
        {
            Station stn = ctrl.ContainingProject as Station;

            if (stn == null)
                return Enumerable.Empty<DataRecorderSignal>();

            bool supportsWobj = false;

            try
            {
                // A version check that throws leaves supportsWobj false, which hides the signals
                // that depend on it.
                supportsWobj = ApiServices.Controller.IsValidRobotWareVersion(ctrl, 5, 14);
            }
            catch
            {
                // bad version format, just eat the exception
            }

            // Power and energy are listed once per controller; their ids use the name of the first
            // unit reached in the loop, while their display paths carry no unit at all.
            bool addedWobjIndependentSignals = false;
            string signalTag = BuiltInControllerSourceSignals.MotionSignalTag;
            List<DataRecorderSignal> signals = new List<DataRecorderSignal>();
            foreach (RsMechanicalUnit mech in ctrl.MechanicalUnits)
            {
                // A failure anywhere in one unit's block keeps the signals already added for that
                // unit and skips the rest of it, then moves on to the next unit.
                try
                {
                    if (supportsWobj)
                    {
                        if (!addedWobjIndependentSignals)
                        {
                            string signalId = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                                  mech.Name, BuiltInDataRecorderMotionSignal.joint_moc_power);

                            // Four-parameter display path, so GetImageKey returns "Controller" for
                            // it.
                            string displayUrl = DataRecorderSignal.GetPathFromParameters(new string[]
                                {
                                    this.DisplayName,
                                    DataRecorderControllerSource.uniqueChar + ctrl.UniqueId,
                                    this.GetControllerUrlPart(ctrl),
                                    RobTexts.DataRecorderPowerTotalDisplayName
                                });

                            // Power signal ranged 0 to 100000 with Linear interpolation.
                            DataRecorderSignalInfo info = new DataRecorderSignalInfo(SignalDataType.Number,
                                SignalInterpolationType.Linear, signalTag, BuiltinQuantity.Power, 0.0, 100000);

                            signals.Add(CreateSignal(this.Id, signalId, info, displayUrl));

                            signalId = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                                mech.Name, BuiltInDataRecorderMotionSignal.joint_total_motor_power);

                            displayUrl = DataRecorderSignal.GetPathFromParameters(new string[]
                                {
                                    this.DisplayName,
                                    DataRecorderControllerSource.uniqueChar + ctrl.UniqueId,
                                    this.GetControllerUrlPart(ctrl),
                                    RobTexts.DataRecorderTotalMotorEnergyName
                                });

                            // Tagged as derived, which lets SubscribeSignalsInternal find it by
                            // tag and by the signal number at the end of its id.
                            info = new DataRecorderSignalInfo(SignalDataType.Number,
                                SignalInterpolationType.Linear, BuiltInControllerSourceSignals.DerivedSignalTag, BuiltinQuantity.Energy, 0.0, 100000);

                            signals.Add(CreateSignal(this.Id, signalId, info, displayUrl));

                            addedWobjIndependentSignals = true;
                        }

                        // Maximum segment acceleration per robot, stepped with LinearInteger and
                        // ranged ±10000.
                        if (mech.MechanicalUnitType == MechanicalUnitType.Robot)
                        {
                            string signalId = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                                mech.Name, BuiltInDataRecorderMotionSignal.segment_acc_max);

                            string displayUrl = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                                RobTexts.DataRecorderMaxAccDisplayName);

                            DataRecorderSignalInfo info = new DataRecorderSignalInfo(SignalDataType.Number,
                                SignalInterpolationType.LinearInteger, signalTag, BuiltinQuantity.Acceleration, -10000, 10000);

                            signals.Add(CreateSignal(this.Id, signalId, info, displayUrl));
                        }
                    }

                    // The remaining signals exist only for robot units.
                    if (mech.MechanicalUnitType != MechanicalUnitType.Robot)
                        continue;

                    
                    // Computed in WriteJoints, with a range of 0 to 20° that matches the cap in
                    // CalcNearLimit.
                    string signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.model_inverse_near_axis_limit);

                    string displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderJointDisplayName,
                        RobTexts.DataRecorderNearLimitDisplayName);

                    DataRecorderSignalInfo info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, BuiltInControllerSourceSignals.DerivedSignalTag, BuiltinQuantity.Angular,
                        0, DRAVEVIO.Robotics.Math.Globals.DegToRad(20));

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    // Listed only for six-joint robots, matching the value.Length == 6 check in
                    // WriteJoints.
                    if (ControllerHelper.GetNumMechUnitJoints(mech) == 6)
                    {
                        signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                            mech.Name, BuiltInDataRecorderMotionSignal.model_inverse_near_singularity);

                        displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderJointDisplayName,
                            RobTexts.DataRecorderNearSingularityDisplayName);

                        info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                            SignalInterpolationType.Linear, BuiltInControllerSourceSignals.DerivedSignalTag, BuiltinQuantity.Angular,
                            0.0, DRAVEVIO.Robotics.Math.Globals.DegToRad(20));

                        signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));
                    }

                    // The target counter is text with LinearInteger interpolation; its changes
                    // also close segments in UpdateMaxAcc.
                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.target_counter);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTargetDisplayName,
                        RobTexts.DataRecorderTargetChangedDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Text,
                        SignalInterpolationType.LinearInteger, signalTag, BuiltinQuantity.Undefined,
                        0.0, 0.0);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.target_tool_name_changed);

                    // Tool and work object changes are text; WriteMotionSignal drops their empty
                    // values.
                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTargetDisplayName,
                        RobTexts.DataRecorderToolChangedDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Text,
                        SignalInterpolationType.LinearInteger, signalTag, BuiltinQuantity.Undefined,
                        0, 1);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.target_wobj_name_changed);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTargetDisplayName,
                        RobTexts.DataRecorderWobjChangedDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Text,
                        SignalInterpolationType.LinearInteger, signalTag, BuiltinQuantity.Undefined,
                        0.0, 1.0);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.finepoint_changed);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTargetDisplayName,
                        RobTexts.DataRecorderFinePointDisplayName);

                    // Fine point changes are recorded as LogicalBool, converted through
                    // ConvertToDataType.
                    info2 = new DataRecorderSignalInfo(SignalDataType.LogicalBool,
                        SignalInterpolationType.LinearInteger, signalTag, BuiltinQuantity.Undefined,
                        0, 1);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    // The TCP speed, position, orientation and configuration signals below require
                    // supportsWobj.
                    if (!supportsWobj)
                        continue;

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_speed);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderTCPSpeedInCurrentWobjDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, signalTag, BuiltinQuantity.Velocity, 0.0,
                        10000.0);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_rotation_speed);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderTCPOrientationSpeedInCurrentWobjDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, signalTag, BuiltinQuantity.RotationalVelocity, 0.0,
                        10000.0);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_x);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderTCPXInCurrentWobjPosDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, signalTag, BuiltinQuantity.Length, -10000, 10000);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_y);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderTCPYInCurrentWobjPosDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, signalTag, BuiltinQuantity.Length, -10000, 10000);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_z);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderTCPZInCurrentWobjPosDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, signalTag, BuiltinQuantity.Length, -10000, 10000);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    // q1 to q4 share the range −10 to 10 with no physical quantity; in GetImageKey
                    // their first display segment groups them under "Orientation".
                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_q1);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderTCPQ1InCurrentWobjPosDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, signalTag, BuiltinQuantity.Undefined, -10, 10);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_q2);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderTCPQ2InCurrentWobjPosDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, signalTag, BuiltinQuantity.Undefined, -10, 10);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_q3);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderTCPQ3InCurrentWobjPosDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, signalTag, BuiltinQuantity.Undefined, -10, 10);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_q4);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderTCPQ4InCurrentWobjPosDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.Linear, signalTag, BuiltinQuantity.Undefined, -10, 10);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    // The configuration values cf1, cf4, cf6 and cfx use LinearInteger, so they
                    // plot as steps rather than ramps.
                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_cf1);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderRobotConfigCf1DisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.LinearInteger, signalTag, BuiltinQuantity.Undefined, -10, 10);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_cf4);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderRobotConfigCf4DisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.LinearInteger, signalTag, BuiltinQuantity.Undefined, -10, 10);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_cf6);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderRobotConfigCf6DisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.LinearInteger, signalTag, BuiltinQuantity.Undefined, -10, 10);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));

                    signalId2 = stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionId(ctrl.SystemId,
                        mech.Name, BuiltInDataRecorderMotionSignal.tcp_wobj_coor_cfx);

                    displayUrl2 = GetDisplayMotionSignalUrl(ctrl, mech, RobTexts.DataRecorderTCPDisplayName,
                        RobTexts.DataRecorderRobotConfigCfxDisplayName);

                    info2 = new DataRecorderSignalInfo(SignalDataType.Number,
                        SignalInterpolationType.LinearInteger, signalTag, BuiltinQuantity.Undefined, -10, 10);

                    signals.Add(CreateSignal(this.Id, signalId2, info2, displayUrl2));
                }
                catch
                {
                    // eat it
                    continue;
                }
            }

            // Holds whatever was added before any per-unit failure.
            return signals;
        }

        /// <summary>
        /// Gets the supported signals of this source.
        /// </summary>
        /// <returns>A read only collection of data recorder signals.</returns>
        public override ReadOnlyCollection<DataRecorderSignal> GetSignals()
        {
            // Only online controllers contribute. Each one adds I/O, joint, event log and motion
            // signals in that order; with no active station the collection is empty.
            List<DataRecorderSignal> retVal = new List<DataRecorderSignal>();

            Station stn = Station.ActiveStation;

            if (stn != null)
            {
                foreach (RsIrc5Controller ctrl in stn.Irc5Controllers)
                {
                    if (ctrl.SystemState == SystemState.Online)
                    {
                        retVal.AddRange(GetIOSignals(ctrl));
                        retVal.AddRange(GetJointSignals(ctrl));
                        retVal.AddRange(GetEventLogSignals(ctrl));
                        retVal.AddRange(GetMotionSignals(ctrl));
                    }
                }
            }

            return new ReadOnlyCollection<DataRecorderSignal>(retVal);
        }

        /// <summary>
        /// Subscribes the specified signals asynchronous.
        /// </summary>
        /// <param name="signals">The signals.</param>
        /// <returns>A collection of subscribed signals.</returns>
        protected override async Task<DataRecorderSubscribeSignalResult> SubscribeSignalsAsync(IEnumerable<DataRecorderSignal> signals)
        {
            // New signals join _signals first, so SubscribeSignalsInternal receives the full set,
            // old and new together.
            foreach (DataRecorderSignal signal in signals)
            {
                this._signals[signal.Id] = signal;
            }

            // The list returned holds the signals whose subscription failed.
            IEnumerable<DataRecorderSignal> subscribedSignals = await this.SubscribeSignalsInternal(this._signals.Values, signals);

            foreach (DataRecorderSignal signal in subscribedSignals)
            {
                // Failed signals leave _signals, so the Write* callbacks drop their data and later
                // passes do not request them again.
                this._signals.Remove(signal.Id);
            }

            return new DataRecorderSubscribeSignalResult(subscribedSignals);
        }
        
        /// <summary>
        /// Unsubscribes the specified signals asynchronously.
        /// </summary>
        /// <param name="signals">The signals.</param>
        /// <returns>A collection of subscribed signals.</returns>
        protected override async Task UnsubscribeSignalsAsync(IEnumerable<DataRecorderSignal> signals)
        {
            // After removal, the remaining set is subscribed again; null newSignals means no
            // failure is reported or logged.
            foreach (DataRecorderSignal signal in signals)
            {
                this._signals.Remove(signal.Id);
            }

            // The stream subscription is replaced by the full remaining list, which is how removed
            // signals stop arriving.
            await this.SubscribeSignalsInternal(this._signals.Values, null);
        }

        /// <summary>
        /// Subscribe/Unsubscribe All signals.
        /// </summary>
        private async Task<IEnumerable<DataRecorderSignal>> SubscribeSignalsInternal(IEnumerable<DataRecorderSignal> allSignals,
            IEnumerable<DataRecorderSignal> newSignals)
        {
            // Any running maximum is lost; the dictionary is re-seeded below for each
            // segment_acc_max signal found.
            this._maxAccDict.Clear();

            // this list will track failed subscriptions
            List<DataRecorderSignal> retval = new List<DataRecorderSignal>();

            Station stn = Station.ActiveStation;
            // With no active station, nothing is subscribed and nothing is reported as failed.
            if (stn == null) return retval;

            // Loop-through the controllers
            foreach (RsIrc5Controller ctrl in stn.Irc5Controllers)
            {
                // Group signals by controller
                IEnumerable<DataRecorderSignal> ctrlGrp = allSignals.Where(s => GetController(s.Id) == ctrl);

                // check if robot communication is up
                RobControllerConnection conn = ctrl.GetControllerConnection();

                // A controller without a connection is skipped; its signals are neither subscribed
                // nor returned as failed.
                if (conn == null)
                    continue;

                #region IO

                // Lazy queries; they are evaluated again, with the GetController lookup, each time
                // they are enumerated.
                IEnumerable<DataRecorderSignal> ioSignals =
                    ctrlGrp.Where(s => stn.BuiltInDataRecorderSignals.ControllerSignals.IsIOSignal(s));

                IEnumerable<string> ioNames =
                    ioSignals.Select(s => stn.BuiltInDataRecorderSignals.ControllerSignals.GetIOSignalName(s));

                // All I/O names of this controller go out in one call under this source's Id; each
                // result pairs a name with a status, where 1 counts as success.
                Tuple<string, int>[] ioResults = await conn.InfoStream.GetInfoStreamHelper().SubscribeIOSignals(this.Id, ioNames);

                if (newSignals != null)
                {
                    // Only newly added signals are checked and reported; signals that were already
                    // subscribed are just resubscribed.
                    foreach (DataRecorderSignal sig in newSignals.Where(s => ioSignals.Contains(s)))
                    {
                        string name = stn.BuiltInDataRecorderSignals.ControllerSignals.GetIOSignalName(sig);

                        Tuple<string, int> res = ioResults.FirstOrDefault(r => r.Item1 == name);

                        // A status of 1 counts as success; a missing result or any other status
                        // falls through to the failure handling.
                        if (res != null && res.Item2 == 1)
                        {
                            try
                            {
                                // get the initial value for logical signals - this avoids one cycle of data do not start with an edge
                                RobIOSignalProperties prop = await conn.IO.GetIOSignalProperties(name);
                                // Digital values are cast to float, other values use the analog
                                // reading; a failed read leaves the signal counted as subscribed.
                                sig.InitialValue = prop.LogicalValue.IsDigital ? (float)prop.LogicalValue.DigitalValue : prop.LogicalValue.AnalogValue;
                            }
                            catch
                            {
                                // eat it
                            }
                            // Skips the logging and failure list below.
                            continue;
                        }
                        // Reached when no result matches the name or its status is not 1.
                        SignalLogMessage(sig);

                        retval.Add(sig);
                    }
                }
                #endregion

                # region MOC
                
                // Collect and subscribe MOC signal info
                IEnumerable<MocSignalInfo> mocInfos = Enumerable.Empty<MocSignalInfo>();

                // joint_total_motor_power needs to be sampled to calculate total consumption power
                var jointTotalMotorPower = ctrlGrp.FirstOrDefault(s => 
                    s.Info.Tag == BuiltInControllerSourceSignals.DerivedSignalTag && DataRecorderSignal.GetParametersFromPath(s.Id).Last() == ((int)(BuiltInDataRecorderMotionSignal.joint_total_motor_power)).ToString());

                // hide unnecessary signals from user
                IEnumerable<IGrouping<string, DataRecorderSignal>> mechunits = ctrlGrp.Where(s => stn.BuiltInDataRecorderSignals.ControllerSignals.IsMotionSignal(s)).GroupBy(s => GetMechanicalUnitName(s.Id));

                // Builds the motion stream requests unit by unit; mocInfos accumulates across all
                // units of this controller.
                foreach (RsMechanicalUnit mech in ctrl.MechanicalUnits)
                {
                    string mechUnit = mech.Name;

                    // Visible motion signals of this unit, grouped by the name at parameter 2 of
                    // their ids.
                    IGrouping<string, DataRecorderSignal> grp = mechunits.FirstOrDefault(g => g.Key == mechUnit);
                    if (grp != null)
                    {
                        // subscribe signals with one parameter
                        var mechParentSignals = grp.Where(s => DataRecorderSignal.GetParametersFromPath(s.Id).Count() == 5);

                        // Five-parameter ids are the visible per-unit motion signals; a type of 0
                        // is excluded. Union deduplicates by MocSignalInfo.Equals, which compares
                        // only the stream request.
                        mocInfos = mocInfos.Union(
                                mechParentSignals.Select(s => new MocSignalInfo(mechUnit, s,
                                                        stn.BuiltInDataRecorderSignals.ControllerSignals.GetMotionSignalType(s))
                                                        ).Where(s => (int)s.Type != 0));
                    }

                    // total moc power for robot
                    if (jointTotalMotorPower != null && mech.MechanicalUnitType == MechanicalUnitType.Robot)
                    {
                        // One joint_moc_power request per robot, each mapped to the single energy
                        // signal, so power from every robot feeds the total.
                        mocInfos = mocInfos.Union(new[] {new MocSignalInfo(mechUnit, jointTotalMotorPower,
                            BuiltInDataRecorderMotionSignal.joint_moc_power)});
                    }

                    // segment max acc sampling
                    MocSignalInfo maxAccInfo = mocInfos.FirstOrDefault(i => i.Type == BuiltInDataRecorderMotionSignal.segment_acc_max);
                    // Seeds the accumulator that UpdateMaxAcc needs, then requests target_counter
                    // and segment_acc mapped to the maximum acceleration signal.
                    if (maxAccInfo != null)
                    {
                        // init max acc array
                        _maxAccDict[maxAccInfo.Signal.Id] = new SegmentsMaxAccPair
                        {
                            Time = 0,
                            Segment = "",
                            MaxAcc = 0
                        };

                        // Both raw inputs carry the default axis −1, so they are not hidden and
                        // their failures are logged.
                        mocInfos = mocInfos.Union(new[] {new MocSignalInfo(mechUnit, maxAccInfo.Signal, 
                            BuiltInDataRecorderMotionSignal.target_counter), new MocSignalInfo(mechUnit, maxAccInfo.Signal, 
                            BuiltInDataRecorderMotionSignal.segment_acc)});
                    }

                    // subscribe signals with two parameters
                    if (grp != null)
                    {
                        // Six-parameter ids carry axis and type as their last two parameters; for
                        // example, "2" then "5" become axis 2 and type 5, and an axis other than
                        // −1 marks the request hidden.
                        var mechHiddenSignals = grp.Where(s => DataRecorderSignal.GetParametersFromPath(s.Id).Count() == 6);
                        
                        mocInfos = mocInfos.Union(mechHiddenSignals.Select(s =>
                                                        {
                                                            string[] strArr = DataRecorderSignal.GetParametersFromPath(s.Id);
                                                            return new MocSignalInfo(mechUnit, s, (BuiltInDataRecorderMotionSignal)uint.Parse(strArr[strArr.Length - 1]), int.Parse(strArr[strArr.Length - 2]));
                                                        }));
                    }
                }

                // remove signals visible to the user
                mocInfos = mocInfos
                    .Where(s => s.Type != BuiltInDataRecorderMotionSignal.segment_acc_max &&
                                s.Type != BuiltInDataRecorderMotionSignal.model_inverse_near_axis_limit &&
                                s.Type != BuiltInDataRecorderMotionSignal.joint_total_motor_power &&
                                s.Type != BuiltInDataRecorderMotionSignal.model_inverse_near_singularity);

                // The derived types removed just above are computed locally and never requested,
                // while their raw inputs remain in the list; the whole controller list is sent in
                // one call.
                Tuple<RobInfoStreamMocSignal, int>[] mocResults = await conn.InfoStream.GetInfoStreamHelper().SubscribeMocSignals(this.Id,
                    mocInfos.Select(s => s.MocSignal));

                if (newSignals != null)
                {
                    foreach (DataRecorderSignal newSignal in newSignals)
                    {
                        // The first remaining request mapped to this signal decides; for a derived
                        // signal, that is one of its raw inputs.
                        MocSignalInfo mocInfo = mocInfos.FirstOrDefault(mi => mi.Signal == newSignal);

                        if (mocInfo != null)
                        {
                            Tuple<RobInfoStreamMocSignal, int> res = mocResults.FirstOrDefault(
                                r => Equals(r.Item1, mocInfo.MocSignal));
                            // A missing result or a status other than 1 marks the signal failed.
                            if (res == null || res.Item2 != 1)
                            {
                                // Hidden axis requests are not logged but are still returned as
                                // failed.
                                if (!mocInfo.Hidden)
                                //dont log errors for RW 5.14 signals
                                    SignalLogMessage(mocInfo.Signal);
                                retval.Add(mocInfo.Signal);
                            }
                        }
                    }
                }
                #endregion
            }

            // Signals that failed across every controller.
            return retval;
        }

        /// <summary>
        /// Logs a subscription failure using the display path without its first two parameters.
        /// Example: after "#" is stripped, [Source, 7, Ctrl, IO, Unit, di1] is joined again as
        /// Ctrl, IO, Unit, di1. Exceptions are swallowed so logging never interrupts subscription.
        /// </summary>
        private void SignalLogMessage(DataRecorderSignal signal)
        {
            try
            {
                string[] path = DataRecorderSignal.GetParametersFromPath(RemoveSpecialCharacters(signal.DisplayPath));
                string signalName = path.Length > 2
                    ? DataRecorderSignal.GetPathFromParameters(path.Skip(2).ToArray())
                    : path.Last();

                Logger.AddMessage(new LogMessage(String.Format(RobTexts.DataRecorderSubscriptionFailed, signalName), LogMessageSeverity.Error));
            }
            catch
            {
                // eat it
            }
        }

        /// <summary>
        /// Removes every "#" in the path, including any inside signal names; null or empty gives an
        /// empty string.
        /// </summary>
        private static string RemoveSpecialCharacters(string path)
        {
            if (String.IsNullOrEmpty(path)) {
                return String.Empty;
            }
            return path.Replace(uniqueChar, String.Empty);
        }

        #endregion

        /// <summary>
        /// convert IR5 value to RobotStudio data format
        /// </summary>
        private object ConvertToDataType(string signalId, object value)
        {
            // Signals not in _signals pass through unchanged. Number becomes a float through
            // invariant culture, so "1.5" gives 1.5f; Text becomes a string; any other type is
            // returned as it is.
            DataRecorderSignal sig;
            _signals.TryGetValue(signalId, out sig);
            if (sig == null)
                return value;

            object retval = null;

            switch (sig.Info.DataType)
            {
                case SignalDataType.Number:
                    retval = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    break;
                case SignalDataType.LogicalBool:
                    // Strings are parsed as integers first: "0" gives false and "1" gives true,
                    // while non-string values are converted directly.
                    retval = Convert.ToBoolean(value is string ? int.Parse((string)value) : value, CultureInfo.InvariantCulture);
                    break;
                case SignalDataType.Text:
                    retval = Convert.ToString(value);
                    break;
                default:
                    retval = value;
                    break;
            }

            return retval; 
        }

        #region private structs and classes
        /// <summary>
        /// An event log domain id with its localized name; ToString shows the name.
        /// </summary>
        private class EventLogDomain
        {
            public string Name;
            public int Id;
            
            public override string  ToString()
            {
 	            return Name;
            }
        }
        
        /// <summary>
        /// mapping between 
        /// DataRecorderSignal and MOC signal
        /// </summary>
        private class MocSignalInfo
        {
            /// <summary>
            /// Pairs a stream request with the recorder signal that receives it. Equality and hash
            /// use only the request, so Union keeps the first of two requests with the same unit,
            /// type and axis even when they map to different signals.
            /// </summary>
            public DataRecorderSignal Signal;
            public RobInfoStreamMocSignal MocSignal;
            public bool Hidden;

            /// <summary>
            /// An axis of −1 stands for a per-unit signal; any other axis marks the request hidden,
            /// which suppresses its failure log.
            /// </summary>
            public MocSignalInfo(string mechUnit, DataRecorderSignal signal, BuiltInDataRecorderMotionSignal type, int axis = -1)
            {
                Signal = signal;
                MocSignal = new RobInfoStreamMocSignal(mechUnit, type, axis);
                Hidden = axis != -1;
            }

            public BuiltInDataRecorderMotionSignal Type
            {
                get { return MocSignal.Type; }
            }

            public override bool Equals(object obj)
            {
                return MocSignal.Equals(((MocSignalInfo)obj).MocSignal);
            }

            public override int GetHashCode()
            {
                return MocSignal.GetHashCode();
            }
        }
        #endregion

        private struct SegmentsMaxAccPair
        {
            public double Time;
            public string Segment;
            public object MaxAcc;
        }

        /// <summary>
        /// Time and raw value of a signal's previous sample, kept per id in _lastValueDict.
        /// </summary>
        private struct TimeValuePair
        {
            public double Time;
            public Object Value;
        }
    }
}
