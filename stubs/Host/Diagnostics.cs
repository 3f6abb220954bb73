// Stand-in for the host program's application log (DRAVEVIO.Robotics.RobotStudio.Diagnostics): the
// logged exceptions are kept in a list.
using System;
using System.Collections.Generic;

namespace DRAVEVIO.Robotics.RobotStudio.Diagnostics
{
    public static class ApplicationLogger
    {
        private static readonly List<Exception> _logged = new List<Exception>();
        private static readonly HashSet<string> _onceKeys = new HashSet<string>();

        /// <summary>
        /// The exceptions logged so far.
        /// </summary>
        public static IList<Exception> Logged
        {
            get { lock (_logged) { return _logged.ToArray(); } }
        }

        public static void LogException(Exception ex)
        {
            lock (_logged) { _logged.Add(ex); }
        }

        public static void LogException(Exception ex, bool flag)
        {
            LogException(ex);
        }

        public static void LogException(string message, Exception ex, bool flag)
        {
            LogException(new Exception(message, ex));
        }

        public static void LogExceptionOnce(Exception ex, bool flag)
        {
            LogExceptionOnce(ex.GetType().FullName + ex.Message, ex, flag);
        }

        /// <summary>
        /// Logs the exception unless one was logged under the same key.
        /// </summary>
        public static void LogExceptionOnce(string key, Exception ex, bool flag)
        {
            lock (_logged)
            {
                if (_onceKeys.Add(key ?? ""))
                    _logged.Add(ex);
            }
        }
    }
}
