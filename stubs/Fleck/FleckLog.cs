// A stand-in for the Fleck websocket library, written for this project because no registry serves it.
// Logging: the project routes these messages to its own logger through FleckLog.LogAction.
using System;

namespace Fleck
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public static class FleckLog
    {
        public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) => { };

        internal static void Log(LogLevel level, string message, Exception ex = null)
        {
            LogAction?.Invoke(level, message, ex);
        }
    }
}
