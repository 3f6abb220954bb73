// Stand-in for the host program (DRAVEVIO.Robotics.RobotStudio): project objects, the user log
// (kept as a list) and undo steps (no-ops).
using System.Collections.Generic;

namespace DRAVEVIO.Robotics.RobotStudio
{
    public enum LogMessageSeverity
    {
        Information,
        Warning,
        Error
    }

    public class LogMessage
    {
        public LogMessage(string text, LogMessageSeverity severity)
        {
            Text = text;
            Severity = severity;
        }

        public string Text { get; private set; }
        public LogMessageSeverity Severity { get; private set; }
    }

    /// <summary>
    /// The user log.
    /// </summary>
    public static class Logger
    {
        private static readonly List<LogMessage> _messages = new List<LogMessage>();

        public static IList<LogMessage> Messages
        {
            get { lock (_messages) { return _messages.ToArray(); } }
        }

        public static void AddMessage(LogMessage message)
        {
            lock (_messages) { _messages.Add(message); }
        }
    }

    /// <summary>
    /// An object of a project, with its parent. It reads as its name.
    /// </summary>
    public class ProjectObject
    {
        public string Name { get; set; }
        public ProjectObject Parent { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Undo steps: no undo history here.
    /// </summary>
    public static class UndoContext
    {
        public static void BeginUndoStep()
        {
        }

        public static void EndUndoStep()
        {
        }
    }
}
