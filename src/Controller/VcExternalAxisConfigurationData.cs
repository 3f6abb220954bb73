using System.Collections.Generic;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Controller
{
    /// <summary>
    /// The drive systems that each configured mechanical unit uses, so that units sharing a drive
    /// system are not active at the same time.
    /// </summary>
    public class VcExternalAxisConfigurationData
    {
        /// <summary>
        /// The drive-system data of one mechanical unit. A struct, so that a unit without an entry
        /// gives a default value whose drive systems are null.
        /// </summary>
        public struct MechUnitData
        {
            /// <summary>
            /// The mechanical unit name.
            /// </summary>
            public string MechUnitName;

            /// <summary>
            /// The drive systems used by the joints of the unit's robot and singles.
            /// </summary>
            public string[] DriveSystems;
        }

        private List<MechUnitData> _mechUnitDatas = new List<MechUnitData>();

        /// <summary>
        /// One entry per configured mechanical unit.
        /// </summary>
        public List<MechUnitData> MechUnitDatas
        {
            get { return _mechUnitDatas; }
        }

        /// <summary>
        /// Fills the drive-system data from the loaded configuration tables.
        /// </summary>
        /// <param name="configData">The configuration, with its mechanical units, robots, singles and joints loaded.</param>
        /// <param name="conn">The controller connection the configuration was read from.</param>
        public void Initialize(VcConfigurationData configData, RobControllerConnection conn)
        {
            _mechUnitDatas.Clear();
            foreach (VcConfigurationData.CfgMechUnit mechUnit in configData.MechUnitList)
            {
                // The robot and every single of the unit contribute the drive systems of their
                // joints.
                List<string> driveSystems = new List<string>();
                if (!string.IsNullOrEmpty(mechUnit.RobotName))
                {
                    driveSystems.AddRange(configData.GetManipulatorDriveSystemNames(mechUnit.RobotName));
                }
                foreach (string single in mechUnit.SingleNames)
                {
                    if (!string.IsNullOrEmpty(single))
                    {
                        driveSystems.AddRange(configData.GetManipulatorDriveSystemNames(single));
                    }
                }

                _mechUnitDatas.Add(new MechUnitData { MechUnitName = mechUnit.Name, DriveSystems = driveSystems.ToArray() });
            }
        }
    }
}
