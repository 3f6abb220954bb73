using System;
using DRAVEVIO.Robotics.Math;
using DRAVEVIO.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Conveyors
{
    /// <summary>
    /// Finds the controller objects that belong to a conveyor connection.
    /// </summary>
    public static class ConveyorHelper
    {
        /// <summary>
        /// Gets the controller's mechanical unit named by the connection, or null.
        /// </summary>
        /// <param name="cnvConnection">The conveyor connection.</param>
        public static RsMechanicalUnit GetMechanicalUnit(ConveyorConnection cnvConnection)
        {
            RsIrc5Controller ctrl = cnvConnection?.Irc5Controller;
            if (ctrl == null || string.IsNullOrEmpty(cnvConnection.MechanicalUnitName))
                return null;
            return ctrl.MechanicalUnits[cnvConnection.MechanicalUnitName];
        }

        /// <summary>
        /// Gets the task that the connection's mechanical unit is bound to, or null.
        /// </summary>
        /// <param name="cnvConnection">The conveyor connection.</param>
        public static RsTask GetTask(ConveyorConnection cnvConnection)
        {
            RsMechanicalUnit mechUnit = GetMechanicalUnit(cnvConnection);
            IRC5ControllerRoot root = cnvConnection?.Irc5Controller?.GetInternalParentOfType<IRC5ControllerRoot>();
            RsTask task;
            if (mechUnit == null || root == null || !root.MechUnitToTask.TryGetValue(mechUnit, out task))
                return null;
            return task;
        }

        /// <summary>
        /// Gets the unit's base frame in world coordinates: the task frame times the base frame.
        /// </summary>
        /// <param name="mechUnit">The conveyor's mechanical unit.</param>
        /// <exception cref="NotSupportedException">The unit is missing or bound to no task.</exception>
        public static Matrix4 GetGlobalBaseFrameMatrix(RsMechanicalUnit mechUnit)
        {
            RsIrc5Controller ctrl = mechUnit?.Parent as RsIrc5Controller;
            IRC5ControllerRoot root = ctrl?.GetInternalParentOfType<IRC5ControllerRoot>();
            RsTask task;
            if (root == null || !root.MechUnitToTask.TryGetValue(mechUnit, out task))
                throw new NotSupportedException("The mechanical unit is not bound to a task.");
            return task.Frame * mechUnit.BaseFrame.Matrix;
        }
    }
}
