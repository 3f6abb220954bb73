/*
 * Loads a virtual controller's motion (MOC), system (SYS), process (PROC) and I/O (EIO)
 * configuration into in-memory records, then answers questions about mechanical units, robots,
 * singles, joints and arms from those records. Load reads the retained MOC and SYS domains, runs
 * Initialize, and only then builds the external axis data from the finished object. Initialize
 * fills the collections in a fixed order because later steps read earlier results: robots before
 * robot types, singles before single types, joints before joint types. Almost every public query
 * first resolves a mechanical unit name through GetRobotSingleName to one robot or single name,
 * then follows joint and arm names through the dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RobotStudio.API.Internal;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;

namespace RobotStudio.Services.Controller
{
/// <summary>
/// The constructor is private, so instances only come from Load. The properties have private
/// setters, but the records inside the collections are mutable objects that callers can change.
/// </summary>
public class VcConfigurationData
{
   /// <summary>
   /// One NORMAL task from SYS CAB_TASKS. MechUnitGroup is set to an empty string rather than null
   /// when UseMechanicalUnitGroup is absent, so GetMechUnits can pass it to TryGetValue directly.
   /// </summary>
   public class CfgTask { public string Name; public bool IsMotionTask; public string MechUnitGroup; public List<string> MechUnitNames = new List<string>(); }
   /// <summary>
   /// SingleNames always has six slots, taken from use_single_0 to use_single_5, and empty or null
   /// slots mean no single. Type and BaseFrameType keep their enum defaults when the controller
   /// reported Busy during loading.
   /// </summary>
   public class CfgMechUnit { public string Name; public string RobotName; public string[] SingleNames; public bool DeactAllowed; public bool ActivatedAtStartup; public RobMechUnitType Type; public RobBaseFrameType BaseFrameType; }
   /// <summary>
   /// MechUnitNames always has six slots, read from MechanicalUnit_1 to MechanicalUnit_6, and some
   /// may be empty or null.
   /// </summary>
   public class CfgMechUnitGroup { public string Name; public string RobotName; public string[] MechUnitNames; }
   /// <summary>
   /// Joints keeps only the non-empty use_joint_N names in their original order, so a position in
   /// this list is the robot joint index used by GetLogicalAxis, GetArmPosition and GetJointLimits.
   /// RobotTypeType, ErrorModel and the integrated-unit fields are only filled for robots that
   /// match a ROBOT_TYPE instance.
   /// </summary>
   public class CfgRobot { public string Name; public string RobotType; public string RobotTypeType; public double[] BaseFramePos; public double[] BaseFrameQuat; public string BaseFrameMovedBy; public RobotErrorModel ErrorModel; public string RobotTypeKinematicsType; public bool IsIntegratedUnit; public double GravityAlpha; public double GravityBeta; public double GammaRotation; public int ArmAngleRefDirection; public bool UseOldArmAngleDefinition; public List<string> Joints = new List<string>(); public List<string> IntegratedMechUnits = new List<string>(); }
   /// <summary>
   /// SingleTypeMechanics, SingleTypeParIdType and IsIntegratedUnit stay at their defaults unless a
   /// SINGLE_TYPE instance's name equals SingleType exactly.
   /// </summary>
   public class CfgSingle { public string Name; public string SingleType; public string SingleTypeMechanics; public string SingleTypeParIdType; public string Joint; public double[] BaseFramePos; public double[] BaseFrameQuat; public bool IsIntegratedUnit; }
   /// <summary>
   /// KinematicAxisNumber is -1 unless integrated robot types were found. Rotating is only set by
   /// GetJointTypes, and only for joints reached from a mechanical unit.
   /// </summary>
   public class CfgJoint { public string Name; public int LogicalAxisNumber; public string DriveSystem; public string Arm; public bool Locked; public string Transmission; public bool Rotating; public int KinematicAxisNumber; }
   /// <summary>
   /// ArmPos and ArmQuat start as the origin and the identity quaternion (1, 0, 0, 0). The ARM_TYPE
   /// pass overwrites them and sets PositionValid to true.
   /// </summary>
   public class CfgArm { public string Name; public string ArmType; public double JointMin; public double JointMax; public double[] ArmPos; public double[] ArmQuat; public bool PositionValid; public string CustomLoad; }
   /// <summary>
   /// Holds at most two names: the group's Robot, then its MechanicalUnit_1. Empty values are
   /// skipped.
   /// </summary>
   public class CfgConnectedMechUnits { public string Name; public List<string> MechUnits = new List<string>(); }
   /// <summary>
   /// Signal names of one PROC conveyor, all read from the sensor instance named by Sensor. Some
   /// fields stay null depending on the sensor type and on the controller version check.
   /// </summary>
   public class CfgConveyor { public string Sensor, SingleToTrack, Unit; public int MinDist, MaxDist; public string ConnectedSignal, PositionSignal, VelocitySignal, NullspeedSignal, WaitWobjSignal, DropWobjSignal, ObjectLostSignal, CntToEncStrobeSignal, Cnt1FromEnc16bitSignal, Cnt2FromEnc16bitSignal, Cnt1ToEnc16bitSignal, Cnt2ToEnc16bitSignal, NewObjStrobeSignal, CntFromEnc32bitSignal, CntToEnc32bitSignal, ObjectsInQSignal, PosInJobQSignal, RemOnePObjSignal, RemAllPObjSignal, DataReadySignal, DirOfTravel, ForceJobSignal; }
   /// <summary>
   /// One EIO command, read from DEVICENET_COMMAND or EIO_COMMAND depending on the controller
   /// version check.
   /// </summary>
   public class CfgEioCommand { public string Unit, Type, Value; }
   /// <summary>
   /// Three kinematic vector components of one rigid body. A component that cannot be read is given
   /// -1 as its default.
   /// </summary>
   public class CfgKinVecData { public double KinVec1_1, KinVec1_2, KinVec1_3; }
   /// <summary>
   /// Result of GetMechUnitItem: a robot, or one single of a mechanical unit, with its manipulator
   /// type and joint count.
   /// </summary>
   public class CfgMechUnitItem { public string Name; public RobMechUnitType Type; public string ManipulatorType; public int NumJoints; }

   public List<CfgTask> Tasks { get; private set; }
   /// <summary>
   /// Keyed by mechanical unit name, ignoring case. MechUnitList holds the same objects in the
   /// order they were loaded.
   /// </summary>
   public Dictionary<string, CfgMechUnit> MechUnits { get; private set; }
   public List<CfgMechUnit> MechUnitList { get; private set; }
   public Dictionary<string, CfgRobot> Robots { get; private set; }
   public Dictionary<string, CfgSingle> Singles { get; private set; }
   public Dictionary<string, CfgJoint> Joints { get; private set; }
   public Dictionary<string, CfgArm> Arms { get; private set; }
   public Dictionary<string, CfgConnectedMechUnits> ConnectedMechUnits { get; private set; }
   public Dictionary<string, CfgMechUnitGroup> MechUnitGroups { get; private set; }
   public Dictionary<string, CfgConveyor> Conveyors { get; private set; }
   public List<CfgEioCommand> EioCommands { get; private set; }
   /// <summary>
   /// Keyed by robot name. Each list holds one entry per non-empty use_rigid_body_1..8 of the rigid
   /// body group that the robot's dynamic model uses.
   /// </summary>
   public Dictionary<string, List<CfgKinVecData>> KinVecDatas { get; private set; }
   /// <summary>
   /// Computed as 24 times the smallest MOTION_PLANNER dynamic_resolution, or 24 when there is no
   /// motion planner instance.
   /// </summary>
   public double JointStreamSampleRate { get; private set; }
   /// <summary>
   /// Stays None unless GetOptions finds a MultiMove option description.
   /// </summary>
   public MultiMoveOptionType MultiMoveType { get; private set; }
   public RobRetainedIOConfiguration IOConfiguration { get; private set; }
   public bool IsPaintSystem { get; private set; }

   public enum MultiMoveOptionType { None, Coordinated, Independent }
   public enum RobotErrorModel { Error, Nominal }

   /// <summary>
   /// Every dictionary compares keys with OrdinalIgnoreCase, so "rob_1" and "ROB_1" are the same
   /// key. Adding a second name that differs only in case makes Dictionary.Add throw during
   /// Initialize.
   /// </summary>
   VcConfigurationData()
   {
      Tasks = new List<CfgTask>();
      MechUnits = new Dictionary<string, CfgMechUnit>(StringComparer.OrdinalIgnoreCase);
      MechUnitList = new List<CfgMechUnit>();
      Robots = new Dictionary<string, CfgRobot>(StringComparer.OrdinalIgnoreCase);
      Singles = new Dictionary<string, CfgSingle>(StringComparer.OrdinalIgnoreCase);
      Joints = new Dictionary<string, CfgJoint>(StringComparer.OrdinalIgnoreCase);
      Arms = new Dictionary<string, CfgArm>(StringComparer.OrdinalIgnoreCase);
      ConnectedMechUnits = new Dictionary<string, CfgConnectedMechUnits>(StringComparer.OrdinalIgnoreCase);
      MechUnitGroups = new Dictionary<string, CfgMechUnitGroup>(StringComparer.OrdinalIgnoreCase);
      Conveyors = new Dictionary<string, CfgConveyor>(StringComparer.OrdinalIgnoreCase);
      EioCommands = new List<CfgEioCommand>();
      KinVecDatas = new Dictionary<string, List<CfgKinVecData>>(StringComparer.OrdinalIgnoreCase);
   }

   /// <summary>
   /// The retained MOC and SYS configuration domains. They are read once in Load, and Initialize
   /// takes the Types and Instances from them.
   /// </summary>
   RobRetainedCfgDomain _mocDomain;
   RobRetainedCfgDomain _sysDomain;
   VcExternalAxisConfigurationData _extAxisData;

   public VcExternalAxisConfigurationData ExternalAxisData { get { return _extAxisData; } }

   /// <summary>
   /// Used for every live query while loading, and kept afterwards for GetSingleType and the other
   /// lookups that call into GetMechUnitBaseFrameType.
   /// </summary>
   RobControllerConnection _conn;

   /// <summary>
   /// Does all the work on a thread-pool thread and blocks on each controller call with .Result, so
   /// any failing call faults the returned task. The order is fixed: both domains and _conn must be
   /// set before Initialize, and the external axis data is initialized last with the completed
   /// object.
   /// </summary>
   public static System.Threading.Tasks.Task<VcConfigurationData> Load(RobControllerConnection conn)
   {
      return System.Threading.Tasks.Task.Run(() =>
      {
         // The whole load runs inside the object returned by BlockRestart, and that object is
         // disposed when the lambda returns or throws.
         using (conn.BlockRestart())
         {
            var c = new VcConfigurationData();

            c._mocDomain = conn.GetRetained().GetCfgDomain("MOC").Result;
            c._sysDomain = conn.GetRetained().GetCfgDomain("SYS").Result;
            c._conn = conn;
            c.Initialize();
            c._extAxisData = new VcExternalAxisConfigurationData();
            c._extAxisData.Initialize(c, conn);
            return c;
         }
      });
   }

   /// <summary>
   /// Fills every collection in dependency order. Robots must exist before the ROBOT_TYPE pass
   /// looks them up by RobotType. Singles must exist before AddSingleTypeToSingles runs.
   /// RobotType2Loaded, set in the ROBOT_TYPE pass, decides whether joints get kinematic axis
   /// numbers and whether rigid body data is read. GetJointTypes and GetOptions run last because
   /// they need the finished dictionaries.
   /// </summary>
   void Initialize()
   {
      var loadedRobotType2 = false;
      // The I/O configuration value is taken first, but its Result is only read after the motion
      // and rigid body data are loaded.
      var task = _conn.GetRetained().IOConfiguration;

      foreach (var inst in _sysDomain.Types["CAB_TASKS"].Instances)
      {
         // Only NORMAL tasks are kept, so a taskNo passed to GetMechUnits counts positions among
         // NORMAL tasks only.
         if (inst["Type"] == "NORMAL")
         {
            CfgTask t = new CfgTask();
            t.Name = inst["Name"];
            t.IsMotionTask = inst["MotionTask"] == "TRUE";
            t.MechUnitGroup = inst["UseMechanicalUnitGroup"] ?? "";
            Tasks.Add(t);
            // The mechanical unit groups are read only when at least one task names a group.
            // Otherwise MechUnitGroups stays empty.
            if (!string.IsNullOrEmpty(t.MechUnitGroup))
            {
               loadedRobotType2 = true;
            }
         }
      }

      if (loadedRobotType2)
      {
         foreach (var inst in _sysDomain.Types["MECHANICAL_UNIT_GROUP"].Instances)
         {
            CfgMechUnitGroup t = new CfgMechUnitGroup();

            t.Name = inst["Name"];
            t.RobotName = inst["Robot"];
            // The array always has six entries, even when the later MechanicalUnit_N attributes
            // are empty.
            t.MechUnitNames = new string[6] { inst["MechanicalUnit_1"], inst["MechanicalUnit_2"], inst["MechanicalUnit_3"], inst["MechanicalUnit_4"], inst["MechanicalUnit_5"], inst["MechanicalUnit_6"] };
            MechUnitGroups.Add(t.Name, t);
         }
      }

      foreach (var inst in _mocDomain.Types["MECHANICAL_UNIT"].Instances)
      {
         CfgMechUnit m = new CfgMechUnit();
         m.Name = inst["name"];
         m.RobotName = inst["use_robot"];
         m.SingleNames = new string[6] { inst["use_single_0"], inst["use_single_1"], inst["use_single_2"], inst["use_single_3"], inst["use_single_4"], inst["use_single_5"] };
         // Deactivation counts as allowed unless the attribute is exactly "TRUE". A missing or
         // lower-case value therefore allows it.
         m.DeactAllowed = !(inst["deactivation_forbidden"] == "TRUE");
         m.ActivatedAtStartup = inst["activate_at_start_up"] == "TRUE";
         // When the controller is Busy, Type and BaseFrameType keep their defaults. This changes
         // the later TCP/base-frame check in the ROBOT_TYPE pass and the answer of IsTcpRobot.
         if (_conn.GetControllerState().Result != RobControllerState.Busy) // check state so we dont get exception when starting RS8r2 and trying to connect to VC stationsvirtualkontroller.
         {
            m.Type = _conn.Motion.GetMechUnitType(m.Name).Result;
            m.BaseFrameType = _conn.Motion.GetBaseFrameType(m.Name).Result;
         }
         // Add throws if two mechanical units have names that differ only in case.
         MechUnits.Add(m.Name, m);
         MechUnitList.Add(m);
      }

      // The list of robots comes from the live configuration. For each one, the retained instance
      // of the same name is used when it exists, and each attribute is queried live only when that
      // instance is null.
      var robots = _conn.TryGetChildren("CONFIG/MOC/ROBOT").Result;
      var robotType = _mocDomain.Types["ROBOT"];
      foreach (var info in robots)
      {
         var inst = robotType.Instances[info.Name];

         CfgRobot r = new CfgRobot();
         r.Name = info.Name;
         r.RobotType = (inst != null) ? inst["use_robot_type"] : _conn.Configuration.GetAttributeValue("MOC", "ROBOT", r.Name, "use_robot_type").Result;
         r.BaseFramePos = (inst != null) ? ReadPos(inst, "base_frame_pos") : ReadPos(_conn, "ROBOT", r.Name, "base_frame_pos");
         r.BaseFrameQuat = (inst != null) ? ReadQuat(inst, "base_frame_orient") : ReadQuat(_conn, "ROBOT", r.Name, "base_frame_orient");
         // Empty joint slots are dropped, which shifts the later joints down. For example,
         // use_joint_0 = "J1", use_joint_1 = "" and use_joint_2 = "J3" give Joints = [J1, J3], so
         // joint index 1 is J3.
         for (int j2 = 0; j2 < 6; j2++)
         {
            string jointInst2 = (inst != null) ? inst["use_joint_" + j2] : _conn.Configuration.GetAttributeValue("MOC", "ROBOT", r.Name, "use_joint_" + j2).Result;
            if (!string.IsNullOrEmpty(jointInst2))
               r.Joints.Add(jointInst2);
         }
         r.BaseFrameMovedBy = (inst != null) ? inst["base_frame_coordinated"] : _conn.Configuration.GetAttributeValue("MOC", "ROBOT", r.Name, "base_frame_coordinated").Result;
         // Gravity angles and gamma rotation are always read live, with 0.0 passed as the default
         // value.
         r.GravityAlpha = _conn.Configuration.TryGetAttributeValue<double>("MOC", "ROBOT", r.Name, "gravity_alpha", 0.0).Result;
         r.GravityBeta = _conn.Configuration.TryGetAttributeValue<double>("MOC", "ROBOT", r.Name, "gravity_beta", 0.0).Result;
         r.GammaRotation = _conn.Configuration.TryGetAttributeValue<double>("MOC", "ROBOT", r.Name, "gamma_rotation", 0.0).Result;
         // A PAINTER robot takes the robot_serial_number_high_part of the ROBOT_SERIAL_NUMBER
         // instance named PID as its RobotType. SingleOrDefault throws if more than one instance
         // is named PID. If there is none, the type stays "PAINTER".
         if (r.RobotType == "PAINTER")
         {
            //Get Serial Number and create a CVC_ROBOT_TYPE from it
            var currentValueAttr = _mocDomain.Types["ROBOT_SERIAL_NUMBER"].Instances.Where(serialInst => serialInst["name"] == "PID").SingleOrDefault();
            if (currentValueAttr != null)
            {
               string serialLow = currentValueAttr["robot_serial_number_high_part"];
               r.RobotType = serialLow;
            }
         }
         Robots.Add(r.Name, r);
      }

      // Set to true when any robot type has an integrated_unit_0. It then turns on the kinematic
      // axis numbers for joints and the loading of rigid body data.
      var RobotType2Loaded = false;
      var robotsType = _conn.TryGetChildren("CONFIG/MOC/ROBOT_TYPE").Result;
      foreach (var info in robotsType)
      {
         var tName = info.Name;

         // Only the first robot whose RobotType matches the type name, ignoring case, receives
         // this type's data. Other robots that use the same type get none of it.
         var robot = Robots.Values.FirstOrDefault(r => r.RobotType.Equals(tName, StringComparison.InvariantCultureIgnoreCase));

         if (robot != null)
         {
            // The type attribute is skipped when any of the robot's mechanical units is a TCP unit
            // or has a user-defined base frame. Integrated robot types read it again below
            // regardless.
            if (!MechUnits.Values.Where( mu => string.Equals(mu.RobotName, robot.Name, StringComparison.InvariantCultureIgnoreCase)).Any(mu => mu.Type == RobMechUnitType.Tcp || mu.BaseFrameType == RobBaseFrameType.UserDefined))
            {
               robot.RobotTypeType = _conn.Configuration.GetAttributeValue("MOC", "ROBOT_TYPE", tName, "type").Result;
            }

            //Error model of robot, "ERROR"/"Nominal" 
            string errorModel = _conn.Configuration.GetAttributeValue("MOC", "ROBOT_TYPE", tName, "error_model").Result;
            // Only the exact value "ERROR" gives the Error model. Any other value, including
            // "error", gives Nominal.
            robot.ErrorModel = errorModel == "ERROR" ? RobotErrorModel.Error : RobotErrorModel.Nominal;

            robot.IsIntegratedUnit = GetIsIntegratedUnit(tName, "ROBOT_TYPE");
            if (_conn.CheckVersion(5, 15) == true)
            {
               string integratedMuName = string.Empty;
               // Any exception from this read is swallowed, and the robot is then treated as
               // having no integrated unit.
               try { integratedMuName = _conn.Configuration.TryGetAttributeValue("MOC", "ROBOT_TYPE", tName, "integrated_unit_0").Result; } catch { }

               if (!string.IsNullOrEmpty(integratedMuName))
               {
                  RobotType2Loaded = true;
                  robot.IntegratedMechUnits.Add(integratedMuName);
                  robot.RobotTypeType = _conn.Configuration.GetAttributeValue("MOC", "ROBOT_TYPE", tName, "type").Result; //If integrated robot read RobotType2 also

                  // The -1 stays when the read below throws. That exception is then only logged if
                  // it unwraps to a RobApiException.
                  robot.ArmAngleRefDirection = -1;
                  try
                  {
                     robot.ArmAngleRefDirection = _conn.Configuration.TryGetAttributeValue<int>("MOC", "ROBOT", robot.Name, "arm_angle_ref_dir", 0).Result;
                     // Controllers that fail the 6.4 version check always use the old arm angle
                     // definition.
                     if (_conn.CheckVersion(6, 4))
                     {
                        robot.UseOldArmAngleDefinition = _conn.Configuration.TryGetAttributeValue<bool>("MOC", "ROBOT", robot.Name, "use_old_arm_angle_definition", false).Result;
                     }
                     else
                     {
                        robot.UseOldArmAngleDefinition = true;
                     }
                  }
                  catch (Exception ex)
                  {
                     // Only RobApiException is logged. Any other exception in this block is
                     // swallowed without a trace, and the values set before the failure remain.
                     var rae = ex.Unwrap() as RobApiException;
                     if (rae != null)
                     {
                        Services.Systems.RobApiLogger.LogRobApiException(null, RobCtrlType.RC, rae);
                     }
                  }
               }
            }
         }

         // The kinematics type of a PAINTER robot type is written to whichever robot the
         // dictionary enumerates first, whatever that robot's type is.
         if (tName.ToUpperInvariant() == "PAINTER")
         {
            var paint = Robots.Values.FirstOrDefault();
            if (paint != null)
            {
               paint.RobotTypeKinematicsType = _conn.Configuration.GetAttributeValue("MOC", "ROBOT_TYPE", tName, "type").Result;
            }
         }
      }

      var singles = _conn.TryGetChildren("CONFIG/MOC/SINGLE").Result;
      var singleType = _mocDomain.Types["SINGLE"];
      foreach (var info in singles)
      {
         var inst = singleType.Instances[info.Name];

         CfgSingle r = new CfgSingle();
         r.Name = info.Name;
         r.SingleType = (inst != null) ? inst["use_single_type"] : _conn.Configuration.GetAttributeValue("MOC", "SINGLE", r.Name, "use_single_type").Result;
         r.Joint = (inst != null) ? inst["use_joint"] : _conn.Configuration.GetAttributeValue("MOC", "SINGLE", r.Name, "use_joint").Result;
         r.BaseFramePos = (inst != null) ? ReadPos(inst, "base_frame_pos") : ReadPos(_conn, "SINGLE", r.Name, "base_frame_pos");
         r.BaseFrameQuat = (inst != null) ? ReadQuat(inst, "base_frame_orient") : ReadQuat(_conn, "SINGLE", r.Name, "base_frame_orient");
         Singles.Add(r.Name, r);
      }
      // This has to run after the loop above, because it updates singles that are already in the
      // dictionary.
      AddSingleTypeToSingles();


      var joints = _conn.TryGetChildren("CONFIG/MOC/JOINT").Result;
      foreach (var info in joints)
      {
         CfgJoint j = new CfgJoint();
         j.Name = info.Name;
         // logical_axis, use_drive_system and use_arm are read with GetAttributeValue, which has
         // no default. use_transmission and lock_joint_in_ipol use TryGetAttributeValue.
         j.LogicalAxisNumber = _conn.Configuration.GetAttributeValue<int>("MOC", "JOINT", info.Name, "logical_axis").Result;
         j.DriveSystem = _conn.Configuration.GetAttributeValue("MOC", "JOINT", info.Name, "use_drive_system").Result;
         j.Arm = _conn.Configuration.GetAttributeValue("MOC", "JOINT", info.Name, "use_arm").Result;
         j.Transmission = _conn.Configuration.TryGetAttributeValue("MOC", "JOINT", info.Name, "use_transmission").Result;
         // Both conditions are required. Without an integrated robot type, every joint gets -1,
         // which GetMechUnitJointIndex and GetRobotJointIndex treat as "no kinematic axis".
         if ((_conn.CheckVersion(5, 13) == true) && (RobotType2Loaded == true))
         {
            j.KinematicAxisNumber = _conn.Configuration.TryGetAttributeValue<int>("MOC", "JOINT", info.Name, "kinematic_axis_number", -1).Result;
         }
         else
         {
            j.KinematicAxisNumber = -1;
         }
         // A joint is locked only when lock_joint_in_ipol is exactly "TRUE".
         j.Locked = _conn.Configuration.TryGetAttributeValue("MOC", "JOINT", info.Name, "lock_joint_in_ipol").Result == "TRUE";
         Joints.Add(j.Name, j);
      }


      var arms = _conn.TryGetChildren("/CONFIG/MOC/ARM").Result;
      var armType = _mocDomain.Types["ARM"];
      foreach (var info in arms)
      {
         var inst = armType.Instances[info.Name];

         CfgArm r = new CfgArm();
         r.Name = info.Name;
         r.ArmType = (inst != null) ? inst["use_arm_type"] : _conn.Configuration.TryGetAttributeValue("MOC", "ARM", r.Name, "use_arm_type").Result;
         // For retained instances, missing bounds default to 1.0 and -1.0, giving the range [-1,
         // 1]. Live reads have no default.
         r.JointMax = (inst != null) ? inst.GetValue<double>("upper_joint_bound", 1.0) : _conn.Configuration.GetAttributeValue<double>("MOC", "ARM", r.Name, "upper_joint_bound").Result;
         r.JointMin = (inst != null) ? inst.GetValue<double>("lower_joint_bound", -1.0) : _conn.Configuration.GetAttributeValue<double>("MOC", "ARM", r.Name, "lower_joint_bound").Result;
         r.ArmPos = new double[3];
         // Until an ARM_TYPE pose is found, the arm sits at the origin with the identity
         // quaternion (1, 0, 0, 0).
         r.ArmQuat = new double[] { 1, 0, 0, 0 };
         r.CustomLoad = (inst != null) ? inst["use_customer_arm_load"] : _conn.Configuration.TryGetAttributeValue("MOC", "ARM", r.Name, "use_customer_arm_load").Result;
         Arms.Add(r.Name, r);
      }

      var armTypes = _conn.TryGetChildren("/CONFIG/MOC/ARM_TYPE").Result;
      foreach (var armTypeObj in armTypes)
      {
         // The arm type name is compared ordinally and case-sensitively, and only the first
         // matching arm receives the pose. Other arms of the same type keep the default pose and
         // leave PositionValid false.
         CfgArm arm = Arms.Values.Where(a => String.CompareOrdinal(a.ArmType, armTypeObj.Name) == 0).FirstOrDefault();
         if (arm != null)
         {
            arm.ArmPos = ReadPos(_conn, "ARM_TYPE", armTypeObj.Name, "rot_axis_pose_pos");
            arm.ArmQuat = ReadQuat(_conn, "ARM_TYPE", armTypeObj.Name, "rot_axis_pose_orient");
            arm.PositionValid = true;
         }
      }

      var motionPlanner = _mocDomain.Types["MOTION_PLANNER"];
      // Each motion planner instance contributes its dynamic_resolution, or 0.0 if it has none,
      // and the smallest value wins. For example, resolutions 1.0 and 0.5 give 0.5, so the rate is
      // 12. With no instances the resolution is 1.0, so the rate is 24.
      var jointResolution = motionPlanner.Instances.Any() ? motionPlanner.Instances.Min(inst => inst.GetValue("dynamic_resolution", 0.0)) : 1.0;
      JointStreamSampleRate = (24 * jointResolution);

      var mechUnitGroupType = _mocDomain.Types["MECH_UNIT_GROUP"];
      foreach (var info in _conn.TryGetChildren("/CONFIG/SYS/MECHANICAL_UNIT_GROUP").Result)
      {
         // The retained MECH_UNIT_GROUP type may be null. In that case Robot and MechanicalUnit_1
         // are read live from the SYS MECHANICAL_UNIT_GROUP instance.
         var inst = mechUnitGroupType != null ? mechUnitGroupType.Instances[info.Name] : null;
         var m = new CfgConnectedMechUnits();

         m.Name = info.Name;
         var robotName = inst != null ? inst["Robot"] : _conn.Configuration.TryGetAttributeValue("SYS", "MECHANICAL_UNIT_GROUP", m.Name, "Robot").Result;
         if (!String.IsNullOrEmpty(robotName)) m.MechUnits.Add(robotName);
         var mechunitName = inst != null ? inst["MechanicalUnit_1"] : _conn.Configuration.TryGetAttributeValue("SYS", "MECHANICAL_UNIT_GROUP", m.Name, "MechanicalUnit_1").Result;
         if (!String.IsNullOrEmpty(mechunitName)) m.MechUnits.Add(mechunitName);
         ConnectedMechUnits.Add(m.Name, m);
      }

      //Load rigid body group data
      if (RobotType2Loaded)
      {
         //Get Dynamic model from MOC
         var dynamicModelInst = _conn.TryGetChildren("/CONFIG/MOC/DYNAMIC_MODEL").Result;
         //Get rigid body group from MOC
         var rigBodyGroupInst = (dynamicModelInst.Length != 0) ? _conn.TryGetChildren("/CONFIG/MOC/RIGID_BODY_GROUP").Result : null;
         // The rigid body groups are only listed when at least one dynamic model exists, so this
         // loop never runs when rigBodyGroupInst is null.
         foreach (var inst in dynamicModelInst)
         {
            var robotGroup1 = _conn.Configuration.GetAttributeValue("MOC", "DYNAMIC_MODEL", inst.Name, "robot_1").Result;
            var robot = null as CfgRobot;
            // Dynamic models whose robot_1 does not name a loaded robot are skipped.
            if (Robots.TryGetValue(robotGroup1, out robot))
            {
               var useRigBodyGrp = _conn.Configuration.GetAttributeValue("MOC", "DYNAMIC_MODEL", inst.Name, "use_rigid_body_group").Result;
               var usedRigidBodyGroupInst = rigBodyGroupInst.FirstOrDefault(o => o.Name == useRigBodyGrp);
               if (usedRigidBodyGroupInst != null)
               {
                  var kinVecList = new List<CfgKinVecData>();
                  // Rigid body slots 1 to 8 are read, and empty slots are skipped. A group that
                  // uses bodies 1 and 3 therefore gives a list of two entries.
                  for (int i = 1; i <= 8; i++)
                  {
                     string useRigBod = _conn.Configuration.GetAttributeValue("MOC", "RIGID_BODY_GROUP", useRigBodyGrp, "use_rigid_body_" + i).Result;
                     if (!string.IsNullOrEmpty(useRigBod))
                     {
                        CfgKinVecData kinVec = new CfgKinVecData();
                        kinVec.KinVec1_1 = _conn.Configuration.TryGetAttributeValue<double>("MOC", "RIGID_BODY", useRigBod, "kinvec1_1", -1).Result;
                        kinVec.KinVec1_2 = _conn.Configuration.TryGetAttributeValue<double>("MOC", "RIGID_BODY", useRigBod, "kinvec1_2", -1).Result;
                        kinVec.KinVec1_3 = _conn.Configuration.TryGetAttributeValue<double>("MOC", "RIGID_BODY", useRigBod, "kinvec1_3", -1).Result;
                        kinVecList.Add(kinVec);
                     }
                  }

                  // Add throws if two dynamic models point at the same robot.
                  KinVecDatas.Add(robot.Name, kinVecList);
               }
            }
         }
      }

      // The I/O configuration is only read here, after all motion data has been loaded.
      IOConfiguration = task.Result;

      //Load conveyor data
      IEnumerable<RobObjectInfo> conveyors = _conn.TryGetChildren("/CONFIG/PROC").Result.Length == 0 ? Enumerable.Empty<RobObjectInfo>() : _conn.TryGetChildren("/CONFIG/PROC/CONVEYOR").Result;

      // The conveyor list is only read when a PROC domain has children. Otherwise the sequence is
      // empty and no EIO commands are loaded either.
      foreach (var info in conveyors)
      {
         var m = new CfgConveyor();
         m.Sensor = _conn.Configuration.GetAttributeValue("PROC", "CONVEYOR", info.Name, "use_sensor").Result;
         m.MinDist = _conn.Configuration.GetAttributeValue<int>("PROC", "CONVEYOR", info.Name, "min_dist").Result;
         m.MaxDist = _conn.Configuration.GetAttributeValue<int>("PROC", "CONVEYOR", info.Name, "max_dist").Result;

         var sensorType = _conn.Configuration.GetAttributeValue("PROC", "CONVEYOR", info.Name, "sensor_type").Result;
         // sensor_type picks which PROC sensor type holds the signals of the instance named by
         // use_sensor. The INTERNAL check below overrides the first choice.
         string conveyorSensorType = sensorType == "public" ? "CONVEYOR_public_SENSOR" : "CONVEYOR_CAN_SENSOR";
         if (sensorType == "INTERNAL")
         {
            conveyorSensorType = "CONVEYOR_INTERNAL_SENSOR";
         }
         var internalConveyorSensor = conveyorSensorType.Equals("CONVEYOR_INTERNAL_SENSOR");

         m.ConnectedSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "connected_signal").Result;
         m.PositionSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "position_signal").Result;
         m.VelocitySignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "velocity_signal").Result;
         m.NullspeedSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "null_speed_signal").Result;
         m.WaitWobjSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "wait_wobj_signal").Result;
         m.DropWobjSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "drop_wobj_signal").Result;
         m.ObjectLostSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "object_lost_signal").Result;
         m.CntToEncStrobeSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "count_to_enc_strobe").Result;
         m.Cnt1FromEnc16bitSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "count1_from_enc").Result;
         m.Cnt2FromEnc16bitSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "count2_from_enc").Result;
         m.Cnt1ToEnc16bitSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "count1_to_enc").Result;
         m.Cnt2ToEnc16bitSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "count2_to_enc").Result;
         m.NewObjStrobeSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "newobj_strobe").Result;
         m.ObjectsInQSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "obj_in_queue_signal").Result;
         m.RemOnePObjSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "rem_one_pobj_signal").Result;
         m.RemAllPObjSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "rem_all_pobj_signal").Result;

         // These four signals are only read for non-internal sensors. For internal sensors they
         // stay null.
         if (!internalConveyorSensor)
         {
            m.DataReadySignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "data_ready_signal").Result;
            m.DirOfTravel = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "dir_of_travel_signal").Result;
            m.ForceJobSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "force_job_signal").Result;
            m.PosInJobQSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "pos_in_jobq_signal").Result;
         }

         // The 32-bit encoder counter signals are only read on controllers that pass the 6.1
         // version check.
         if (_conn.CheckVersion(6, 1))
         {
            m.CntFromEnc32bitSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "count_from_enc").Result;
            m.CntToEnc32bitSignal = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "count_to_enc").Result;
         }

         m.Unit = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "eio_unit_name").Result;
         // Only internal sensors name a single to track.
         if (internalConveyorSensor)
         {
            m.SingleToTrack = _conn.Configuration.GetAttributeValue("PROC", conveyorSensorType, m.Sensor, "track_single").Result;
         }
         Conveyors.Add(info.Name, m);
      }

      // EIO commands are loaded only when at least one conveyor exists.
      if (Conveyors.Count > 0)
      {
         // On controllers that pass the 6.0 version check, commands come from DEVICENET_COMMAND,
         // with Device as the unit and Name as the type. Otherwise they come from EIO_COMMAND,
         // with Unit and CommandType.
         if (_conn.CheckVersion(6, 0))
         {
            var eioCommandInstances = _conn.TryGetChildren("/CONFIG/EIO/DEVICENET_COMMAND").Result;
            foreach (var instance in eioCommandInstances)
            {
               var eioCommand = new CfgEioCommand();
               eioCommand.Unit = _conn.Configuration.GetAttributeValue("EIO", "DEVICENET_COMMAND", instance.Name, "Device").Result;
               eioCommand.Type = _conn.Configuration.GetAttributeValue("EIO", "DEVICENET_COMMAND", instance.Name, "Name").Result;
               eioCommand.Value = _conn.Configuration.GetAttributeValue("EIO", "DEVICENET_COMMAND", instance.Name, "Value").Result;
               EioCommands.Add(eioCommand);
            }
         }
         else
         {
            var eioCommandInstances = _conn.TryGetChildren("/CONFIG/EIO/EIO_COMMAND").Result;
            foreach (var instance in eioCommandInstances)
            {
               var eioCommand = new CfgEioCommand();
               eioCommand.Unit = _conn.Configuration.GetAttributeValue("EIO", "EIO_COMMAND", instance.Name, "Unit").Result;
               eioCommand.Type = _conn.Configuration.GetAttributeValue("EIO", "EIO_COMMAND", instance.Name, "CommandType").Result;
               eioCommand.Value = _conn.Configuration.GetAttributeValue("EIO", "EIO_COMMAND", instance.Name, "Value").Result;
               EioCommands.Add(eioCommand);
            }
         }
      }

      // Both calls depend on the finished dictionaries, so they must stay at the end.
      GetJointTypes();
      GetOptions();
   }

   /// <summary>
   /// For each SINGLE_TYPE instance, every single whose SingleType equals that name exactly
   /// (case-sensitive) gets the mechanics, the par_id_type and the integrated flag. Singles whose
   /// type is not listed keep null values and false.
   /// </summary>
   void AddSingleTypeToSingles()
   {
      var singleTypes = _conn.TryGetChildren("CONFIG/MOC/SINGLE_TYPE").Result;

      for (var i = 0; i < singleTypes.Length; ++i)
      {
         var type = singleTypes[i];
         foreach (var single in Singles.Values.Where(single => single.SingleType == type.Name))
         {
            single.SingleTypeMechanics = _conn.Configuration.GetAttributeValue("MOC", "SINGLE_TYPE", type.Name, "mechanics").Result;
            single.SingleTypeParIdType = _conn.Configuration.GetAttributeValue("MOC", "SINGLE_TYPE", type.Name, "par_id_type").Result;
            single.IsIntegratedUnit = GetIsIntegratedUnit(type.Name, "SINGLE_TYPE");
         }
      }
   }

   /// <summary>
   /// Returns true only when the controller passes the 5.15 version check and is_integrated_unit is
   /// exactly "TRUE". Any exception from the read gives false.
   /// </summary>
   bool GetIsIntegratedUnit(string name, string type)
   {
      var isIntegrated = false;
      if (_conn.CheckVersion(5, 15))
      {
         try
         {
            isIntegrated = _conn.Configuration.TryGetAttributeValue("MOC", type, name, "is_integrated_unit").Result == "TRUE";
         }
         catch { } //Ignore robots with no attribute
      }

      return isIntegrated;
   }

   /// <summary>
   /// Sets Rotating for each joint reached from a mechanical unit, through its robot's joint list
   /// or through the single returned by GetRobotSingleName. A joint without a transmission counts
   /// as rotating. Otherwise the transmission's rotating_move must be "TRUE". Joints that no
   /// mechanical unit reaches keep false.
   /// </summary>
   void GetJointTypes()
   {
      foreach (CfgMechUnit muValue in MechUnits.Values)
      {
         string robotSingleName = GetRobotSingleName(muValue.Name);

         CfgRobot outr;
         if (Robots.TryGetValue(robotSingleName, out outr))
         {
            foreach (string s in outr.Joints)
            {
               CfgJoint outj;
               if (Joints.TryGetValue(s, out outj))
               {
                  if (string.IsNullOrEmpty(outj.Transmission))
                  {
                     outj.Rotating = true;
                  }
                  else
                  {
                     outj.Rotating = _conn.Configuration.GetAttributeValue("MOC", "TRANSMISSION", outj.Transmission, "rotating_move").Result == "TRUE";
                  }
               }
            }
         }

         // GetRobotSingleName returns the robot name when there is one, so this branch only covers
         // units without a robot, and only their first non-empty single.
         CfgSingle outs;
         if (Singles.TryGetValue(robotSingleName, out outs))
         {
            CfgJoint outj;
            if (Joints.TryGetValue(outs.Joint, out outj))
            {
               if (string.IsNullOrEmpty(outj.Transmission))
               {
                  outj.Rotating = true;
               }
               else
               {
                  outj.Rotating = _conn.Configuration.GetAttributeValue("MOC", "TRANSMISSION", outj.Transmission, "rotating_move").Result == "TRUE";
               }
            }
         }
      }
   }

   /// <summary>
   /// Reads the option descriptions under ControlModule and under each DriveModule. Matching is by
   /// substring of the descr attribute. When both MultiMove variants appear, Coordinated wins.
   /// PaintWare sets IsPaintSystem independently of the MultiMove check.
   /// </summary>
   void GetOptions()
   {
      var doc = XDocument.Parse(_conn.GetControllerInfoXml(RobControllerInfoType.ControllerOptions).Result);
      IEnumerable<XElement> options = doc.Root.Element("ControlModule").Elements("Option").Concat(doc.Root.Elements("DriveModule").Elements("Option"));

      if (options.Any(n => n.Attribute("descr").Value.Contains("MultiMove Coordinated")))
      {
         MultiMoveType = MultiMoveOptionType.Coordinated;
      }
      else if (options.Any(n => n.Attribute("descr").Value.Contains("MultiMove Independent")))
      {
         MultiMoveType = MultiMoveOptionType.Independent;
      }

      if (options.Any(n => n.Attribute("descr").Value.Contains("PaintWare")))
      {
         IsPaintSystem = true;
      }
   }

   /// <summary>
   /// Prefers RobotTypeType when it was loaded, otherwise falls back to RobotType. An unknown robot
   /// name gives an empty string.
   /// </summary>
   public string GetRobotType(string robotName)
   {
      CfgRobot robotInfo;
      if (!Robots.TryGetValue(robotName, out robotInfo))
      {
         return string.Empty;
      }

      return string.IsNullOrEmpty(robotInfo.RobotTypeType) ? robotInfo.RobotType : robotInfo.RobotTypeType;
   }

   /// <summary>
   /// The indexer throws KeyNotFoundException for an unknown unit. A unit with a robot gives that
   /// robot's joint count, or 0 if the robot is not loaded. A unit without a robot always counts 1.
   /// </summary>
   int GetNoOfJoints(string muName)
   {
      CfgMechUnit mechUnit = MechUnits[muName];
      if (!string.IsNullOrEmpty(mechUnit.RobotName))
      {
         CfgRobot robot;
         if (!Robots.TryGetValue(mechUnit.RobotName, out robot))
         {
            return 0;
         }

         return robot.Joints.Count;
      }

      return 1;
   }

   /// <summary>
   /// Mechanics "TRACK" takes precedence, and otherwise par_id_type is used. The base frame
   /// fallback looks singleName up in MechUnits, so it only applies when a mechanical unit has the
   /// same name as the single. Otherwise GetMechUnitBaseFrameType returns Base and the type stays
   /// empty.
   /// </summary>
   string GetSingleType(string singleName)
   {
      CfgSingle single = Singles[singleName];
      string type;
      if (single.SingleTypeMechanics == "TRACK")
      {
         type = single.SingleTypeMechanics;
      }
      else
      {
         type = single.SingleTypeParIdType;
      }
      if (string.IsNullOrEmpty(type) && GetMechUnitBaseFrameType(singleName) == RobBaseFrameType.Track)
      {
         type = "TRACK";
      }

      return type;
   }

   /// <summary>
   /// Returns one logical axis number per joint of the unit. The array length comes from
   /// GetMechUnitNumJoints, and a robot whose joint count differs throws. Unit types other than
   /// Robot, Tcp and DeviceUnit return an array of zeros.
   /// </summary>
   public int[] GetLogicalAxis(string mechUnitName)
   {
      int noOfJoints = GetMechUnitNumJoints(mechUnitName);
      RobMechUnitType type = GetMechUnitType(mechUnitName);
      int[] jointsData = new int[noOfJoints];
      string robotSingleName = GetRobotSingleName(mechUnitName);

      if (type == RobMechUnitType.Tcp || type == RobMechUnitType.Robot)
      {
         CfgRobot robot;
         if (Robots.TryGetValue(robotSingleName, out robot))
         {
            if (robot.Joints.Count != noOfJoints)
            {
               throw new ArgumentException();
            }

            for (int i = 0; i < robot.Joints.Count; i++)
            {
               CfgJoint joint;
               if (Joints.TryGetValue(robot.Joints[i], out joint))
               {
                  // lockJoint is true when the joint keeps its logical axis. A joint flagged
                  // Locked, or one whose arm fails the checks below, gets -1 instead.
                  bool lockJoint = !joint.Locked;
                  CfgArm arm; //Fro RobotStudio lockJoint should also include arms where names start with locked.
                  if (lockJoint && Arms.TryGetValue(joint.Arm, out arm))
                  {
                     // An empty or inverted bound range marks the joint. For example, bounds of 0
                     // and 0 give -1. So does an arm whose name starts with "LOCKED".
                     if (arm.JointMax <= arm.JointMin)
                     {
                        lockJoint = false;
                     }
                     else if (arm.Name.StartsWith("LOCKED"))
                     {
                        lockJoint = false;
                     }
                  }
                  jointsData[i] = (lockJoint) ? joint.LogicalAxisNumber : -1;
               }
               else
               {
                  // A joint name with no joint record falls back to its 1-based position. For
                  // example, the third joint gives 3.
                  jointsData[i] = (i + 1);
               }
            }
         }
      }
      else if (type == RobMechUnitType.DeviceUnit)
      {
         // Each single's logical axis goes into its slot. A single or joint that cannot be found
         // leaves that slot at 0.
         if (IsMultiSingle(mechUnitName))
         {
            string[] singles = GetSingles(mechUnitName).ToArray();
            for (int i = 0; i < singles.Length; i++)
            {
               CfgSingle single;
               CfgJoint joint;
               if (Singles.TryGetValue(singles[i], out single) &&
                    Joints.TryGetValue(single.Joint, out joint))
               {
                  jointsData[i] = joint.LogicalAxisNumber;
               }
            }
         }
         else
         {
            CfgSingle single;
            if (Singles.TryGetValue(robotSingleName, out single))
            {
               if (1 != noOfJoints)
               {
                  throw new ArgumentException();
               }

               CfgJoint joint;
               if (Joints.TryGetValue(single.Joint, out joint))
               {
                  jointsData[0] = joint.LogicalAxisNumber;
               }
            }
         }
      }

      return jointsData;
   }

   /// <summary>
   /// Unlike GetLogicalAxis, only the Locked flag counts here: arm bounds and arm names are
   /// ignored. For a device unit, only the first single returned by GetRobotSingleName is checked.
   /// </summary>
   public int[] GetLockedAxisLogicalAxis(string mechUnitName)
   {
      RobMechUnitType type = GetMechUnitType(mechUnitName);
      List<int> jointsData = new List<int>();
      string robotSingleName = GetRobotSingleName(mechUnitName);

      if (type == RobMechUnitType.Tcp || type == RobMechUnitType.Robot)
      {
         CfgRobot robot;
         if (Robots.TryGetValue(robotSingleName, out robot))
         {
            for (int i = 0; i < robot.Joints.Count; i++)
            {
               CfgJoint joint;
               if (Joints.TryGetValue(robot.Joints[i], out joint) && joint.Locked)
               {
                  jointsData.Add(joint.LogicalAxisNumber);
               }
            }
         }
      }
      else if (type == RobMechUnitType.DeviceUnit)
      {
         CfgSingle single;
         CfgJoint joint;
         if (Singles.TryGetValue(robotSingleName, out single) &&
             Joints.TryGetValue(single.Joint, out joint) && joint.Locked)
         {
            jointsData.Add(joint.LogicalAxisNumber);
         }
      }


      return jointsData.ToArray();
   }

   /// <summary>
   /// TCP robots and all other non-Robot types return Nominal without a lookup. A Robot-type unit
   /// whose robot record is missing throws.
   /// </summary>
   public RobotErrorModel GetErrorType(string mechUnit)
   {
      if (GetMechUnitType(mechUnit) != RobMechUnitType.Robot)
      {
         return RobotErrorModel.Nominal;
      }

      string robotName = GetRobotSingleName(mechUnit);

      CfgRobot robot;
      if (Robots.TryGetValue(robotName, out robot))
      {
         return robot.ErrorModel;
      }

      throw new Exception();
   }

   /// <summary>
   /// Lists the arm of each robot joint in joint order. For a unit without a robot, it lists the
   /// arm of the first single's joint. Joint names without records are skipped.
   /// </summary>
   public string[] GetMechUnitArms(string mechUnit)
   {
      List<string> arms = new List<string>();
      string robotSingleName = GetRobotSingleName(mechUnit);

      CfgRobot robot;
      if (Robots.TryGetValue(robotSingleName, out robot))
      {
         foreach (string joint in robot.Joints)
         {
            CfgJoint outJ;
            if (Joints.TryGetValue(joint, out outJ))
            {
               arms.Add(outJ.Arm);
            }
         }
      }

      CfgSingle single;
      CfgJoint outJoint;
      if (Singles.TryGetValue(robotSingleName, out single) &&
          Joints.TryGetValue(single.Joint, out outJoint))
      {
         arms.Add(outJoint.Arm);
      }

      return arms.ToArray();
   }

   /// <summary>
   /// An unknown unit gives an empty name and throws first. Otherwise a robot gives its joint
   /// count, a unit with more than one single gives the number of non-empty singles, and a single
   /// gives 1.
   /// </summary>
   public int GetMechUnitNumJoints(string mechUnit)
   {
      string robotSingleName = GetRobotSingleName(mechUnit);
      if (string.IsNullOrEmpty(robotSingleName))
      {
         throw new ArgumentException();
      }

      CfgRobot robot;
      if (Robots.TryGetValue(robotSingleName, out robot))
      {
         return robot.Joints.Count;
      }

      if (IsMultiSingle(mechUnit))
      {
         return GetSingles(mechUnit).Count();
      }

      CfgSingle single;
      if (Singles.TryGetValue(robotSingleName, out single))
      {
         return 1;
      }
      throw new ArgumentException();
   }

   /// <summary>
   /// Returns an int[] of zero-based joint indexes, or null when a needed joint record is missing.
   /// With allJoints false, a robot unit is handled by GetRobotJointIndex. When a unit has both a
   /// robot and singles, the single branch overwrites the robot result.
   /// </summary>
   public object GetMechUnitJointIndex(string mechUnitName, bool allJoints)
   {
      CfgMechUnit mechUnit;
      if (!MechUnits.TryGetValue(mechUnitName, out mechUnit))
      {
         throw new ArgumentException("mechUnitName");
      }

      string robotSingleName = GetRobotSingleName(mechUnitName);
      if (string.IsNullOrEmpty(robotSingleName))
      {
         throw new ArgumentException("mechUnitName");
      }
      int[] joints = null;
      int numJoints = 0;

      CfgRobot robot;
      if (Robots.TryGetValue(robotSingleName, out robot))
      {
         if (allJoints)
         {
            numJoints = robot.Joints.Count;
            joints = new int[numJoints];
            for (int i = 0; i < robot.Joints.Count; i++)
            {
               CfgJoint joint; //Check if a joint is missing example EXTAX_012345
               if (Joints.TryGetValue(robot.Joints[i], out joint))
               {
                  // For a robot with integrated units, a kinematic axis number above 0 becomes
                  // zero-based. For example, kinematic_axis_number 3 gives index 2. Otherwise the
                  // joint's position is used, and a missing joint record leaves 0.
                  if (robot.IntegratedMechUnits.Count > 0 && joint.KinematicAxisNumber > 0)
                  {
                     joints[i] = (joint.KinematicAxisNumber - 1);
                  }
                  else
                  {
                     joints[i] = i;
                  }
               }
            }
         }
         else
         {
            return GetRobotJointIndex(mechUnitName);
         }
      }
      string muname = mechUnit.SingleNames.FirstOrDefault(s => !string.IsNullOrEmpty(s));
      CfgSingle single;
      if (muname != null && Singles.TryGetValue(muname, out single))
      {
         // Several singles are simply numbered 0 to n-1 in slot order.
         if (IsMultiSingle(mechUnitName))
         {
            string[] singles = GetSingles(mechUnitName).ToArray();
            numJoints = singles.Count();
            joints = new int[numJoints];
            for (int i = 0; i < singles.Length; i++)
            {
               joints[i] = i;
            }
            return joints;
         }
         else
         {
            string jointInst = single.Joint;
            CfgJoint joint;
            if (!Joints.TryGetValue(jointInst, out joint))
            {
               return null;
            }

            int i = 0;
            numJoints = 1;
            joints = new int[numJoints];
            // An integrated single uses its kinematic axis number minus one.
            if (single.IsIntegratedUnit && joint.KinematicAxisNumber >= 0)
            {
               joints[i] = (joint.KinematicAxisNumber - 1);
            }
            else //Not an integrated unit then join index is based on drive system
            {
               string driveSys = joint.DriveSystem;
               // When another robot has a joint on the same drive system, the single takes that
               // joint's index in the other robot's list. For example, if the robot's third joint
               // shares the drive system, the index is 2. With no sharing robot, the index is 0.
               string robotName = GetSharedDriveModuleRobotName(single.Name, driveSys);
               if (!String.IsNullOrEmpty(robotName))
               {
                  i = GetRobotJointIndexFromDriveModule(robotName, driveSys);
                  if (i < 0)
                  {
                     return null;
                  }
                  else
                  {
                     joints[0] = i;
                  }
               }
               else
               {
                  joints[0] = 0;
               }
            }
         }
      }

      // Reached with no joints when no robot or single was found, or when the robot has an empty
      // joint list.
      if (numJoints == 0)
      {
         throw new Exception("Could not find any joints");
      }

      return joints;
   }

   /// <summary>
   /// Returns the position of the first robot joint whose drive system matches, ignoring case, or
   /// -1. The Joints indexer throws if a robot lists a joint with no record.
   /// </summary>
   int GetRobotJointIndexFromDriveModule(string robotName, string driveModule)
   {
      CfgRobot robot;
      if (!Robots.TryGetValue(robotName, out robot))
      {
         return -1;
      }

      for (int i = 0; i < robot.Joints.Count; i++)
      {
         var jointName = robot.Joints[i];
         CfgJoint joint = Joints[jointName];
         if (String.Compare(driveModule, joint.DriveSystem, true) == 0)
         {
            return i;
         }
      }
      return -1;
   }

   /// <summary>
   /// Returns the first robot other than the named one that has a joint on the given drive system,
   /// or null. The caller passes a single's name here, so no robot is excluded unless one has that
   /// same name.
   /// </summary>
   string GetSharedDriveModuleRobotName(string robotName, string driveModule)
   {
      foreach (CfgRobot robot in Robots.Values)
      {
         if (String.Compare(robotName, robot.Name, true) != 0) //Search all other robots then robotName
         {
            for (int i = 0; i < robot.Joints.Count; i++)
            {
               var jointName = robot.Joints[i];
               CfgJoint joint;
               if (Joints.TryGetValue(jointName, out joint) && String.Compare(joint.DriveSystem, driveModule, true) == 0)
               {
                  return robot.Name;
               }
            }
         }
      }
      return null;
   }

   /// <summary>
   /// The argument is first matched against RobotType, then compared with robot names to exclude
   /// one. A robot is added once for each of its joints that shares a drive system, so two shared
   /// joints list it twice.
   /// </summary>
   public string[] GetSharedDriveModuleRobotNames(string robotName)
   {
      List<string> robotList = new List<string>();
      CfgRobot robotType = Robots.Values.FirstOrDefault(r => r.RobotType == robotName);

      if (robotType == null)
      {
         return robotList.ToArray();
      }

      List<string> driveModule = new List<string>();
      for (int i = 0; i < robotType.Joints.Count; i++)
      {
         CfgJoint joint;
         if (Joints.TryGetValue(robotType.Joints[i], out joint))
         {
            driveModule.Add(joint.DriveSystem);
         }
      }

      foreach (CfgRobot robot in Robots.Values)
      {
         if (String.Compare(robotName, robot.Name, true) != 0) //Search all other robots then robotName
         {
            for (int i = 0; i < robot.Joints.Count; i++)
            {
               CfgJoint joint;
               if (Joints.TryGetValue(robot.Joints[i], out joint) && driveModule.Contains(joint.DriveSystem))
               {
                  robotList.Add(robot.Name);
               }
            }
         }
      }
      return robotList.ToArray();
   }

   /// <summary>
   /// Returns a zero-based index for each robot joint, or null when a joint record is missing.
   /// Integrated robots with a kinematic axis number of 0 or more use that number minus one. Other
   /// joints use the last character of the drive system name when it is a digit from 1 to 6, and
   /// otherwise their position.
   /// </summary>
   object GetRobotJointIndex(string mechUnitName)
   {
      string robotSingleName = GetRobotSingleName(mechUnitName);
      if (string.IsNullOrEmpty(robotSingleName))
      {
         throw new ArgumentException();
      }

      CfgRobot robot;
      if (!Robots.TryGetValue(robotSingleName, out robot))
      {
         throw new ArgumentException();
      }


      int[] jointIndexes = new int[robot.Joints.Count];
      for (int i = 0; i < robot.Joints.Count; i++)
      {
         string jointInst = robot.Joints[i];
         CfgJoint joint;
         if (!Joints.TryGetValue(jointInst, out joint))
         {
            return null;
         }

         if (robot.IntegratedMechUnits.Count > 0 && joint.KinematicAxisNumber >= 0)
         {
            jointIndexes[i] = (joint.KinematicAxisNumber - 1);
         }
         else
         {
            string driveSys = joint.DriveSystem;
            int driveSysIdx;
            // For example, drive systems ending in 1, 2 and 3 give [0, 1, 2]. A name ending in 0,
            // 7 or a letter falls back to the joint's position.
            if (!int.TryParse(new string(driveSys[driveSys.Length - 1], 1), out driveSysIdx) || driveSysIdx < 1 || driveSysIdx > 6)
            {
               jointIndexes[i] = i;
            }
            else
            {
               jointIndexes[i] = driveSysIdx - 1;
            }
         }
      }

      // Check for duplicates which indicates a bad kinematic axis number (may have changed after repair)
      if (jointIndexes.Distinct().Count() != jointIndexes.Count())
      {
         // Any repeated index, such as [1, 1, 2], replaces the whole result with positions [0, 1,
         // 2].
         jointIndexes = Enumerable.Range(0, jointIndexes.Count()).ToArray();
      }

      return jointIndexes;
   }

   /// <summary>
   /// An unknown name gives Base rather than throwing.
   /// </summary>
   public RobBaseFrameType GetMechUnitBaseFrameType(string mechUnit)
   {
      if (!MechUnits.ContainsKey(mechUnit))
      {
         return RobBaseFrameType.Base;
      }

      return MechUnits[mechUnit].BaseFrameType;
   }

   /// <summary>
   /// Numbers the unit's parts from 1: the robot, if the unit has one, then each non-empty single
   /// in slot order. For example, with a robot and singles in slots 0 and 2, item 2 is slot 0, item
   /// 3 is slot 2, and item 4 returns null. An unknown unit throws KeyNotFoundException.
   /// </summary>
   public CfgMechUnitItem GetMechUnitItem(string mechUnit, int itemNo)
   {
      if (itemNo < 1 || itemNo > 7)
      {
         throw new ArgumentException();
      }

      CfgMechUnit m = MechUnits[mechUnit];
      CfgMechUnitItem item = new CfgMechUnitItem();

      int i = 0;
      bool found = false;
      if (!string.IsNullOrEmpty(m.RobotName))
      {
         if (++i == itemNo)
         {
            item.Name = m.RobotName;
            item.Type = RobMechUnitType.Robot;
            item.ManipulatorType = GetRobotType(m.RobotName);
            item.NumJoints = GetNoOfJoints(m.Name);
            found = true;
         }
      }

      for (int j = 0; !found && j < 6; j++)
      {
         if (m.SingleNames.Length > j && !string.IsNullOrEmpty(m.SingleNames[j]))
         {
            if (++i == itemNo)
            {
               item.Name = m.SingleNames[j];
               item.Type = RobMechUnitType.DeviceUnit;
               item.ManipulatorType = GetSingleType(m.SingleNames[j]);
               item.NumJoints = 1;
               found = true;
            }
         }
      }

      if (!found)
      {
         return null;
      }

      return item;
   }

   /// <summary>
   /// Every step is a direct indexer lookup, so a missing unit, robot, joint or arm throws, and so
   /// does a jointIndex outside the joint list. A GEN_KIN robot with the Nominal error model
   /// returns the robot's base frame. All other robots return the arm's rotation axis pose, which
   /// is the origin with identity rotation if the arm had no matching ARM_TYPE.
   /// </summary>
   public DRAVEVIO.Robotics.Math.Matrix4 GetArmPosition(string mechUnitName, int jointIndex)
   {
      CfgMechUnit m = MechUnits[mechUnitName];
      CfgRobot r = Robots[m.RobotName];
      CfgJoint j = Joints[r.Joints[jointIndex]];
      CfgArm a = Arms[j.Arm];

      DRAVEVIO.Robotics.Math.Vector3 pos;
      DRAVEVIO.Robotics.Math.Quaternion q;

      if ((r.RobotTypeType == "GEN_KIN") && (r.ErrorModel == RobotErrorModel.Nominal))
      {
         pos = new DRAVEVIO.Robotics.Math.Vector3(r.BaseFramePos);
         q = new DRAVEVIO.Robotics.Math.Quaternion(r.BaseFrameQuat[0], r.BaseFrameQuat[1], r.BaseFrameQuat[2], r.BaseFrameQuat[3]);
      }
      else
      {
         pos = new DRAVEVIO.Robotics.Math.Vector3(a.ArmPos);
         q = new DRAVEVIO.Robotics.Math.Quaternion(a.ArmQuat[0], a.ArmQuat[1], a.ArmQuat[2], a.ArmQuat[3]);
      }

      return new DRAVEVIO.Robotics.Math.Matrix4(pos, q);
   }

   /// <summary>
   /// The robot's base frame position is checked before the single's. An unknown unit, or a name
   /// matching neither, throws.
   /// </summary>
   public DRAVEVIO.Robotics.Math.Vector3 GetMechUnitPosition(string mechUnitName)
   {
      string robotSingleName = GetRobotSingleName(mechUnitName);
      if (string.IsNullOrEmpty(robotSingleName))
      {
         throw new ArgumentException();
      }

      CfgRobot robot;
      if (Robots.TryGetValue(robotSingleName, out robot))
      {
         return new DRAVEVIO.Robotics.Math.Vector3(robot.BaseFramePos);
      }

      CfgSingle single;
      if (Singles.TryGetValue(robotSingleName, out single))
      {
         return new DRAVEVIO.Robotics.Math.Vector3(single.BaseFramePos);
      }

      throw new ArgumentException();
   }

   /// <summary>
   /// The quaternion is built in u0, u1, u2, u3 order, which is the same order ReadQuat stores.
   /// </summary>
   public DRAVEVIO.Robotics.Math.Quaternion GetMechUnitOrientation(string mechUnitName)
   {
      string robotSingleName = GetRobotSingleName(mechUnitName);
      if (string.IsNullOrEmpty(robotSingleName))
      {
         throw new ArgumentException();
      }

      CfgRobot robot;
      if (Robots.TryGetValue(robotSingleName, out robot))
      {
         return new DRAVEVIO.Robotics.Math.Quaternion(robot.BaseFrameQuat[0], robot.BaseFrameQuat[1], robot.BaseFrameQuat[2], robot.BaseFrameQuat[3]);
      }

      CfgSingle single;
      if (Singles.TryGetValue(robotSingleName, out single))
      {
         return new DRAVEVIO.Robotics.Math.Quaternion(single.BaseFrameQuat[0], single.BaseFrameQuat[1], single.BaseFrameQuat[2], single.BaseFrameQuat[3]);
      }

      throw new ArgumentException();
   }

   /// <summary>
   /// Counts the non-empty single slots plus one for a robot. For example, a robot with two singles
   /// gives 3. An unknown unit throws KeyNotFoundException.
   /// </summary>
   public int GetNumItemsInMechUnit(string mechunitName)
   {
      var unit = MechUnits[mechunitName];
      int count = unit.SingleNames.Count(s => !string.IsNullOrEmpty(s));

      if (!string.IsNullOrEmpty(unit.RobotName))
      {
         count++;
      }

      return count;
   }

   /// <summary>
   /// Device units, and robots that are not loaded, give null. Otherwise the value is the robot's
   /// base_frame_coordinated.
   /// </summary>
   public string GetBaseFrameMovedBy(string mechUnitName)
   {
      if (GetMechUnitType(mechUnitName) == RobMechUnitType.DeviceUnit)
      {
         return null;
      }

      string robotSingleName = GetRobotSingleName(mechUnitName);

      CfgRobot robot;
      if (!Robots.TryGetValue(robotSingleName, out robot))
      {
         return null;
      }

      return robot.BaseFrameMovedBy;
   }

   /// <summary>
   /// The argument is a robot or single name, not a mechanical unit name. Robot joints give their
   /// drive systems in joint order, and a single gives its joint's drive system. Joint names
   /// without records are skipped.
   /// </summary>
   internal string[] GetManipulatorDriveSystemNames(string bstrManipulator)
   {
      List<string> driveSystem = new List<string>();

      CfgRobot robot;
      if (Robots.TryGetValue(bstrManipulator, out robot))
      {
         foreach (string s in robot.Joints)
         {
            if (Joints.ContainsKey(s))
            {
               driveSystem.Add(Joints[s].DriveSystem);
            }
         }
      }

      CfgSingle single;
      if (Singles.TryGetValue(bstrManipulator, out single) && Joints.ContainsKey(single.Joint))
      {
         driveSystem.Add(Joints[single.Joint].DriveSystem);
      }

      return driveSystem.ToArray();
   }

   /// <summary>
   /// An unknown unit gives an empty string. A unit with a robot gives the robot name, and
   /// otherwise the first non-empty single. First throws InvalidOperationException when the unit
   /// has neither.
   /// </summary>
   public string GetRobotSingleName(string mechUnitName)
   {
      CfgMechUnit mechUnit;
      if (!MechUnits.TryGetValue(mechUnitName, out mechUnit))
      {
         return string.Empty;
      }

      if (!string.IsNullOrEmpty(mechUnit.RobotName))
      {
         return mechUnit.RobotName;
      }

      return mechUnit.SingleNames.First(s => !String.IsNullOrEmpty(s));
   }

   public bool IsMultiSingle(string mechUnitName)
   {
      // Only slot 1 is checked, so a unit with singles in slots 0 and 2 but slot 1 empty counts as
      // having one single. An unknown unit throws KeyNotFoundException.
      return !String.IsNullOrEmpty(MechUnits[mechUnitName].SingleNames[1]);
   }

   public IEnumerable<string> GetSingles(string mechUnitName)
   {
      // The result is copied into an array, so callers can enumerate it more than once without
      // repeating the filter.
      return MechUnits[mechUnitName].SingleNames.Where(s => !String.IsNullOrEmpty(s)).ToArray();
   }

   /// <summary>
   /// taskNo indexes the NORMAL tasks, and a task that is not a motion task gives no units. With
   /// several tasks and at least one group, the task's group members are returned as robot and
   /// single names. A single-task system returns mechanical unit names instead.
   /// </summary>
   public IEnumerable<string> GetMechUnits(int taskNo)
   {
      if (taskNo < 0 || taskNo >= Tasks.Count)
      {
         throw new ArgumentOutOfRangeException("taskNo");
      }

      CfgTask task = Tasks[taskNo];
      if (!task.IsMotionTask)
      {
         return new string[] { };
      }

      if (Tasks.Count > 1 && Tasks.Any(t => !String.IsNullOrEmpty(t.MechUnitGroup)))
      {
         // RAPID IPA is on, so we must first check the mechUnitGroup of this motiontask

         string mechUnitGroup = task.MechUnitGroup;

         CfgMechUnitGroup mug = null;
         // A task whose group is not in MechUnitGroups, including one with an empty group name,
         // gets every robot and single that no group lists.
         if (!MechUnitGroups.TryGetValue(mechUnitGroup, out mug))
         {
            //If this is the mug, first search for all other mugs and all robot names
            HashSet<string> mugRobotSingleNames = new HashSet<string>();
            foreach (var mu in MechUnitGroups.Values)
            {
               if (!string.IsNullOrEmpty(mu.RobotName))
               {
                  mugRobotSingleNames.Add(mu.RobotName);
               }

               foreach (var muName in mu.MechUnitNames)
               {
                  if (!string.IsNullOrEmpty(muName))
                  {
                     mugRobotSingleNames.Add(muName);
                  }
               }
            }

            //Search on previously found mugnames for the mechunits that are not in default group
            List<string> robotSingleNames = new List<string>();
            foreach (var mu in MechUnits.Values)
            {
               if (!string.IsNullOrEmpty(mu.RobotName) && !mugRobotSingleNames.Contains(mu.RobotName))
               {
                  robotSingleNames.Add(mu.RobotName);
               }

               foreach (var muName in mu.SingleNames)
               {
                  if (!string.IsNullOrEmpty(muName) && !mugRobotSingleNames.Contains(muName))
                  {
                     robotSingleNames.Add(muName);
                  }
               }
            }
            return robotSingleNames;
         }

         List<string> mechUnits = new List<string>();

         // The group's robot comes first, followed by its non-empty MechanicalUnit slots in order.
         if (!String.IsNullOrEmpty(mug.RobotName))
         {
            mechUnits.Add(mug.RobotName);
         }

         foreach (var muName in mug.MechUnitNames)
         {
            if (!String.IsNullOrEmpty(muName))
            {
               mechUnits.Add(muName);
            }
         }

         return mechUnits;
      }
      else
      {
         // A single motion task system, just use all mech units
         return MechUnits.Values.Select(mu => mu.Name).ToArray();
      }
   }

   /// <summary>
   /// A robot gives Robot, or Tcp when the stored unit type is Tcp. A name that is also a single
   /// overrides this with DeviceUnit. An unknown unit gives an empty name, which matches neither
   /// dictionary, so the result is None.
   /// </summary>
   public RobMechUnitType GetMechUnitType(string mechUnitName)
   {
      var type = RobMechUnitType.None;
      string robotSingleName = GetRobotSingleName(mechUnitName);
      if (Robots.ContainsKey(robotSingleName))
      {
         type = RobMechUnitType.Robot;

         if (IsTcpRobot(mechUnitName))
         {
            type = RobMechUnitType.Tcp;
         }
      }
      if (Singles.ContainsKey(robotSingleName))
      {
         type = RobMechUnitType.DeviceUnit;
      }

      return type;
   }

   bool IsTcpRobot(string mechUnitName)
   {
      // Uses the type read from the controller at load time, so a unit loaded while the controller
      // was Busy never counts as TCP.
      return MechUnits[mechUnitName].Type == RobMechUnitType.Tcp;
   }

   public bool HasIntegratedUnits(string robotName)
   {
      // True only for a loaded robot whose robot type listed an integrated_unit_0.
      return Robots.ContainsKey(robotName) && Robots[robotName].IntegratedMechUnits.Count > 0;
   }

   /// <summary>
   /// Looks the flag up on the robot, or failing that on the first single of the unit. False when
   /// neither is found.
   /// </summary>
   public bool IsIntegratedUnit(string mechUnitName)
   {
      string robotSingleName = GetRobotSingleName(mechUnitName);
      if (Robots.ContainsKey(robotSingleName))
      {
         return Robots[robotSingleName].IsIntegratedUnit;
      }
      else if (Singles.ContainsKey(robotSingleName))
      {
         return Singles[robotSingleName].IsIntegratedUnit;
      }

      return false;
   }

   /// <summary>
   /// Returns the robot's joint names followed by the joint of each non-empty single. An unknown
   /// unit throws KeyNotFoundException from GetSingles.
   /// </summary>
   public string[] GetMechUnitJointNames(string mechUnit)
   {
      List<string> joints = new List<string>();
      string robotSingleName = GetRobotSingleName(mechUnit);
      if (robotSingleName == null)
      {
         throw new ArgumentException();
      }

      CfgRobot robot;
      if (Robots.TryGetValue(robotSingleName, out robot))
      {
         joints.AddRange(robot.Joints);
      }

      foreach (string s in GetSingles(mechUnit))
      {
         CfgSingle outs;
         if (Singles.TryGetValue(s, out outs))
         {
            joints.Add(outs.Joint);
         }
      }
      return joints.ToArray();
   }

   /// <summary>
   /// jointIndex selects the robot joint, and a single at the same index in the non-empty single
   /// list replaces it. With neither, the method throws. The limits are the arm bounds: a retained
   /// arm missing them gives max 1.0 and min -1.0.
   /// </summary>
   public void GetJointLimits(string bstrMechUnit, int jointIndex, out double max, out double min)
   {
      string robotName = GetRobotSingleName(bstrMechUnit);
      string joint = null;

      CfgRobot robot;
      if (Robots.TryGetValue(robotName, out robot))
      {
         if (jointIndex >= robot.Joints.Count)
         {
            throw new ArgumentOutOfRangeException();
         }
         joint = robot.Joints[jointIndex];
      }

      string[] singles = GetSingles(bstrMechUnit).ToArray();
      CfgSingle outS;
      if (singles.Length > jointIndex && Singles.TryGetValue(singles[jointIndex], out outS))
      {
         joint = outS.Joint;
      }

      if (joint == null)
      {
         throw new ArgumentException();
      }

      CfgJoint m = Joints[joint];
      CfgArm a = Arms[m.Arm];

      max = a.JointMax;
      min = a.JointMin;
   }

   /// <summary>
   /// Reads the _x, _y and _z attributes from a retained instance, with each missing one read as
   /// 0.0.
   /// </summary>
   private double[] ReadPos(RobRetainedCfgInstance inst, string attr)
   {
      return new double[] { 
            inst.GetValue(attr + "_x", 0.0), 
            inst.GetValue(attr + "_y", 0.0), 
            inst.GetValue(attr + "_z", 0.0) 
         };
   }

   /// <summary>
   /// Reads _u0 to _u3, defaulting to the identity quaternion (1, 0, 0, 0) when the attributes are
   /// missing.
   /// </summary>
   private double[] ReadQuat(RobRetainedCfgInstance inst, string attr)
   {
      return new double[] { 
            inst.GetValue(attr + "_u0", 1.0), 
            inst.GetValue(attr + "_u1", 0.0),
            inst.GetValue(attr + "_u2", 0.0), 
            inst.GetValue(attr + "_u3", 0.0) 
         };
   }

   /// <summary>
   /// Live MOC counterpart of the retained reader above, with the same defaults and the same
   /// attribute suffixes.
   /// </summary>
   private double[] ReadPos(RobControllerConnection conn, string type, string inst, string attr)
   {
      return new double[]{ conn.Configuration.TryGetAttributeValue<double>("MOC", type, inst, attr + "_x", 0.0).Result, 
                           conn.Configuration.TryGetAttributeValue<double>("MOC", type, inst, attr + "_y", 0.0).Result , 
                           conn.Configuration.TryGetAttributeValue<double>("MOC", type, inst, attr + "_z", 0.0).Result  };
   }

   private double[] ReadQuat(RobControllerConnection conn, string type, string inst, string attr)
   {
      return new double[]{ 
            conn.Configuration.TryGetAttributeValue<double>("MOC", type, inst, attr + "_u0", 1.0).Result, 
            conn.Configuration.TryGetAttributeValue<double>("MOC", type, inst, attr + "_u1", 0.0).Result,
            conn.Configuration.TryGetAttributeValue<double>("MOC", type, inst, attr + "_u2", 0.0).Result, 
            conn.Configuration.TryGetAttributeValue<double>("MOC", type, inst, attr + "_u3", 0.0).Result 
         };
   }

   /// <summary>
   /// Returns the robot's own list, not a copy, so any change a caller makes to it also changes the
   /// loaded data. An unknown robot gives null.
   /// </summary>
   internal List<string> GetIntegratedUnits(string robotName)
   {
      CfgRobot robot;
      if (!Robots.TryGetValue(robotName, out robot))
      {
         return null;
      }

      return robot.IntegratedMechUnits;
   }
}
}
