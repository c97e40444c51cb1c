/*
 * Writes one task run, made of task start, one step's start and success, and task success, to a
 * CSV task log through a logging engine, then prints the log file's path. Every entry carries the
 * same task id and instance id. Shutdown runs after the last Write and before the path is printed.
 */
using System;
using AutoMate.Logging;
using AutoMate.Logging.Entry;
using AutoMate.Logging.Targets;

namespace TaskLogExample
{
    // Logs a short task run to the CSV task log given on the command line
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument, the log file path, is required; otherwise usage goes to stderr
            // and the exit code is 1.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TaskLogExample.exe <task log file>");
                return 1;
            }

            var target = new TaskEventsCSVFileLoggingTarget(args[0]);
            var engine = new LoggingEngine(target);
            // New GUIDs are made on each run, and all four entries below reuse both.
            var taskId = Guid.NewGuid().ToString();
            var instanceId = Guid.NewGuid().ToString();

            engine.Write(new TaskEventEntry { TaskName = "Example", EventType = TaskEventEntry.TaskLogEventType.TaskStart, Message = "Task started", TaskId = taskId, InstanceId = instanceId });
            engine.Write(new TaskEventEntry { TaskName = "Example", EventType = TaskEventEntry.TaskLogEventType.StepStart, StepNumber = 1, Message = "Copy files", TaskId = taskId, InstanceId = instanceId });
            engine.Write(new TaskEventEntry { TaskName = "Example", EventType = TaskEventEntry.TaskLogEventType.StepEndSuccess, StepNumber = 1, Message = "Copied 3 files", TaskId = taskId, InstanceId = instanceId });
            engine.Write(new TaskEventEntry { TaskName = "Example", EventType = TaskEventEntry.TaskLogEventType.TaskSuccess, Message = "Task ended", TaskId = taskId, InstanceId = instanceId });
            engine.Shutdown();

            // The printed path is built from the target's FilePath and FileName, not from args[0].
            Console.WriteLine(System.IO.Path.Combine(target.FilePath, target.FileName));
            return 0;
        }
    }
}
