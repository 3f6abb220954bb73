using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Controller
{
    /// <summary>
    /// A class for extension methods specific to controllers.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Gets the robot controller connection, or null if the
        /// controller has no connection.
        /// </summary>
        /// <returns>The controller connection.</returns>
        /// <exception cref="System.ArgumentNullException">ctrl is null.</exception>
        public static RobControllerConnection GetControllerConnection(this DRAVEVIO.Robotics.RobotStudio.Stations.RsIrc5Controller ctrl)
        {
            if (ctrl == null) throw new System.ArgumentNullException("ctrl");
            // A controller without a connection yields null instead of throwing.
            if (ctrl.ControllerConnection == null)
                return null;
            else
                return ctrl.ControllerConnection.RobConnection as RobControllerConnection;
        }
    }
}
