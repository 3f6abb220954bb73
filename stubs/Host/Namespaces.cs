// Stand-in: namespaces of the host program and the controller API that the code imports but uses nothing from.
namespace DRAVEVIO.Robotics.RobotStudio.EnvironmentSetup { internal static class NamespaceMarker { } }
namespace DRAVEVIO.Robotics.RobotStudio.Project { internal static class NamespaceMarker { } }
namespace RobotStudio.API { internal static class NamespaceMarker { } }
namespace RobotStudio.Services.RobApi.Desktop { internal static class NamespaceMarker { } }
namespace RobotStudio.Services.RobApi.Exceptions { internal static class NamespaceMarker { } }
namespace RobotStudio.Services.RobApi.Data.ProgramModel.ProgramData { internal static class NamespaceMarker { } }
namespace RobotStudio.Services.RobApi.Data.ProgramModel.Tasks { internal static class NamespaceMarker { } }
namespace RobotStudio.Services.Systems.Data.Controls.SystemOverview.BackupController { internal static class NamespaceMarker { } }
