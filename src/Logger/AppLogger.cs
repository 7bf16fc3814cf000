/*
 * Static wrapper over NLog that adds properties to every log event: a severity prefix, a log-type
 * label, the calling file's name and a structure ID. Initialize sets the structure ID for all
 * later calls; until then, or when given blank input, the ID is "0". Each public method takes the
 * source name from the compiler-supplied caller file path. It then builds the event through
 * CreateEvent with a fixed NLog level and logs it through one shared logger.
 */
using NLog;
using NLog.Config;
using System;
using System.IO;
using System.Text.Json;
using static RelayClient.Logger.AppLogger;

namespace RelayClient.Logger
{
    public static class AppLogger
    {
        public enum LogMode
        {
            Dev,    // Development to debug locally
            Admin,  // Let race condition info + alert log
            Prod,   // Only information that is really needed
        }

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private static string _structureId = "0";

        public static void Initialize(string structureId)
        {
            _structureId = string.IsNullOrWhiteSpace(structureId) ? "0" : structureId;
        }

        /// <summary>
        /// Maps a level to a fixed-width tag: Error and Fatal give "[!!!]", Warn gives "[ ! ]", and
        /// every lower level gives "[   ]".
        /// </summary>
        private static string GetPrefix(LogLevel level)
        {
            if (level >= LogLevel.Error) return "[!!!]";
            if (level == LogLevel.Warn) return "[ ! ]";
            return "[   ]";
        }

        /// <summary>
        /// The exception is attached only when one is supplied, so the overloads without one log a
        /// plain message.
        /// </summary>
        private static LogEventInfo CreateEvent(string message, string logType, string className, LogLevel level, string structureId, Exception? ex = null)
        {
            var logEvent = new LogEventInfo(level, logger.Name, message);

            logEvent.Properties["prefix"] = GetPrefix(level);
            logEvent.Properties["LogType"] = logType;
            logEvent.Properties["SourceContext"] = className;
            logEvent.Properties["structureid"] = structureId;

            if (ex != null)
            {
                logEvent.Exception = ex;
            }

            return logEvent;
        }

        public static void Technical(string message, [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            // The caller's path is cut down to the file name without extension. For example,
            // "src/Heartbeat/HeartbeatService.cs" becomes "HeartbeatService", which is stored as
            // SourceContext.
            string className = Path.GetFileNameWithoutExtension(sourceFilePath);
            logger.Log(CreateEvent(message, "Technical", className, LogLevel.Info, _structureId));
        }

        public static void Default(string message, [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            string className = Path.GetFileNameWithoutExtension(sourceFilePath);
            // Default and Security both log at Warn and differ only in their LogType label.
            logger.Log(CreateEvent(message, "Default", className, LogLevel.Warn, _structureId));
        }

        public static void Security(string message, [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            string className = Path.GetFileNameWithoutExtension(sourceFilePath);
            logger.Log(CreateEvent(message, "Security", className, LogLevel.Warn, _structureId));
        }

        public static void Error(Exception ex, string message, [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            string className = Path.GetFileNameWithoutExtension(sourceFilePath);
            logger.Log(CreateEvent(message, "Error", className, LogLevel.Error, _structureId, ex));
        }

        public static void Error(string message, [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            string className = Path.GetFileNameWithoutExtension(sourceFilePath);
            logger.Log(CreateEvent(message, "Error", className, LogLevel.Error, _structureId));
        }

        public static void Fatal(Exception ex, string message, [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            string className = Path.GetFileNameWithoutExtension(sourceFilePath);
            logger.Log(CreateEvent(message, "Fatal", className, LogLevel.Fatal, _structureId, ex));
        }

        public static void Fatal(string message, [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            string className = Path.GetFileNameWithoutExtension(sourceFilePath);
            logger.Log(CreateEvent(message, "Fatal", className, LogLevel.Fatal, _structureId));
        }

        /// <summary>
        /// Purely internal development log. Prefix: [   ]
        /// </summary>
        public static void Console(string message, [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            string className = Path.GetFileNameWithoutExtension(sourceFilePath);
            // Logs at Trace, NLog's lowest level, so these events appear only if the configured
            // rules enable Trace.
            logger.Log(CreateEvent(message, "Console", className, LogLevel.Trace, _structureId));
        }
    }
}
