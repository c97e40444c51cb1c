/*
 * Keeps a set of named debug logs, each a LoggingEngine over a CSV file target that writes
 * synchronously and archives the file once it passes its size limit. A log must be registered
 * before writes to it are recorded, and writes to a name with no engine are dropped without error.
 */
using AutoMate.Logging.Entry;
using AutoMate.Logging.Targets;
using System;
using System.Collections.Generic;

namespace AutoMate.Logging
{
    public static class ApplicationDebugLog
    {
        /// <summary>
        /// Names match case-insensitively, so "general" and "General" share one engine.
        /// </summary>
        private static Dictionary<string, LoggingEngine> mEngines = new Dictionary<string, LoggingEngine>(StringComparer.OrdinalIgnoreCase);

        public static string DefaultLogName = "General";

        public static void RegisterDebugLog(string Filepath)
        {
            RegisterDebugLog(DefaultLogName, Filepath);
        }
        public static void RegisterDebugLog(string LogName, string Filepath)
        {
            // First registration wins: a later call with a taken name is ignored, even when it
            // gives a different file path.
            if (!mEngines.ContainsKey(LogName))
            {
                // Values set in the initializer apply after the target's constructor has run, so
                // they override whatever that constructor set.
                var adl = new DebugCSVFileLoggingTarget(Filepath)
                {
                    TrimSetting = CSVFileLoggingTarget.TrimType.Archive,
                    CacheMetric = CacheMetricType.None,
                    MaxFileSize = 2000
                };
                mEngines.Add(LogName, new LoggingEngine(adl));
            }
        }

        public static void Write(string Message)
        {
            Write(Message, EntrySeverity.Info, DefaultLogName);
        }

        public static void Write(string Message, EntrySeverity Severity)
        {
            Write(Message, Severity, DefaultLogName);
        }

        public static void Write(string Message, EntrySeverity Severity, string LogName)
        {
            LoggingEngine engine = null;
            mEngines.TryGetValue(LogName, out engine);
            if (engine != null)
            {
                engine.Write(new EventEntry(Message, Severity));
            }
        }
    }
}
