// Stand-in for the host program's system services (RobotStudio.Services.Systems).
using System.IO;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Systems
{
    public static class RobApiLogger
    {
        public static void LogRobApiException(object context, RobCtrlType controllerType, RobApiException exception)
        {
            ApplicationLogger.LogException(exception);
        }
    }

    public static class SystemHelper
    {
        /// <summary>
        /// Checks that the system folder is there (the media a virtual controller uses).
        /// </summary>
        public static Task EnsureUsedMedia(string systemPath)
        {
            if (!Directory.Exists(systemPath))
                return Task.FromException(new DirectoryNotFoundException(systemPath));
            return Task.CompletedTask;
        }
    }
}
