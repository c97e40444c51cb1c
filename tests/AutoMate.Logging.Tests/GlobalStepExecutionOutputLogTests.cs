/*
 * Checks that GlobalStepExecutionOutputLog writes step output to
 * Logs/GlobalStepExecutionOutput.log under the agent folder only while InfoManager.IsBPA is set,
 * and that Shutdown writes the entries still waiting.
 */
using System.IO;
using System.Text;
using System.Threading;
using AutoMate.Utilities.v11;
using Xunit;

namespace AutoMate.Logging.Tests
{
    public class GlobalStepExecutionOutputLogTests
    {
        [Fact]
        public void StepOutputIsWrittenOnlyInsideABPAAgent()
        {
            var path = Path.Combine(InfoManager.GetAgentPath(), "Logs", "GlobalStepExecutionOutput.log");
            File.Delete(path);

            GlobalStepExecutionOutputLog.Write("t1", "i1", "Task", "task.aml", "Run", 1, "outside");
            // The 1.2-second waits give the cached write time to reach the file before it is
            // checked.
            Thread.Sleep(1200);
            Assert.False(File.Exists(path));

            InfoManager.IsBPA = true;
            GlobalStepExecutionOutputLog.Write("t1", "i1", "Task", "task.aml", "Run", 2, "cached");
            Thread.Sleep(1200);
            Assert.Contains(",t1,i1,Task,task.aml,Run,2,cached", File.ReadAllText(path, Encoding.Unicode));

            // No wait follows, so this entry can reach the file only through Shutdown.
            GlobalStepExecutionOutputLog.Write("t1", "i1", "Task", "task.aml", "Run", 3, "at shutdown");
            GlobalStepExecutionOutputLog.Shutdown();
            Assert.Contains(",t1,i1,Task,task.aml,Run,3,at shutdown", File.ReadAllText(path, Encoding.Unicode));
        }
    }
}
