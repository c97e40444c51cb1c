/*
 * Records each global step's output line in one CSV log under the agent's Logs folder, but only
 * when InfoManager.IsBPA is true. The engine is created lazily on the first write and shared by
 * all callers. Shutdown stops its writer thread after the queued entries are written.
 */
using AutoMate.Logging.Targets;
using AutoMate.Utilities.v11;

using AutoMate.Logging.Entry;
using System.IO;

namespace AutoMate.Logging
{
    public static class GlobalStepExecutionOutputLog
    {
        private static LoggingEngine Engine = null;
        private static readonly object EngineLock = new object();

        public static void Write(string TaskId, string InstanceId, string TaskName, string TaskFile, string FunctionName, int StepNumber, string Message)
        {
            if (InfoManager.IsBPA == false) { return; }


            // one caller at a time creates the engine, so that no second engine is left running on the same file
            lock (EngineLock)
            {
                // If creation fails, Engine stays null and this entry is dropped, and the next
                // call tries again.
                if (Engine == null) {
                    try
                    {
                        var globalStepFullLogFilePath = Path.Combine(InfoManager.GetAgentPath(), "Logs");
                        globalStepFullLogFilePath = Path.Combine(globalStepFullLogFilePath, "GlobalStepExecutionOutput.log");
                    
                        // Entries are queued and written in batches about once a second. With
                        // TrimSetting None the file is never trimmed or archived, so MaxFileSize
                        // has no effect here.
                        var globalStepDebugLogTarget = new DebugCSVFileLoggingTarget(globalStepFullLogFilePath)
                        {
                            TrimSetting = CSVFileLoggingTarget.TrimType.None,
                            CacheMetric = CacheMetricType.TimePeriodInSeconds,
                            CacheThreshold = 1,
                            MaxFileSize = 200000,
                        };
                        Engine = new LoggingEngine(globalStepDebugLogTarget);
                    }
                    catch
                    {
                        //if Engine cannot be created then just allow the global step output to not be logged for whatever reason
                    }
                }
            }

            // Engine is read outside the lock because, once set, it is never reassigned, and
            // LoggingEngine.Write locks its own queue.
            if (Engine != null)
            {
                Engine.Write(new GlobalStepExecutionOutputEntry()
                {
                    TaskId = TaskId,
                    TaskName = TaskName,
                    InstanceId = InstanceId,
                    TaskFile = TaskFile,
                    FunctionName = FunctionName,
                    StepNumber = StepNumber,
                    Message = Message
                });
            }
        }

        public static void Shutdown()
        {
            if (Engine != null) 
                Engine.Shutdown();
        }


    }
}
