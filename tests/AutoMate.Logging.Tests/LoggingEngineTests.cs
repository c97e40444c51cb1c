/*
 * Checks LoggingEngine's cache and its write thread. Entries wait in the buffer until the cache
 * metric's threshold is met, Flush or Shutdown writes them, and Shutdown(true) drops them. A batch
 * the write thread takes as Shutdown begins is still written, and a failed write loses its batch
 * but leaves the thread running. The file-backed tests read back the UTF-16 lines of a
 * TaskEventsCSVFileLoggingTarget; the others use GatedTarget to hold up or fail writes at chosen
 * moments.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using AutoMate.Logging.Entry;
using AutoMate.Logging.Targets;
using Xunit;

namespace AutoMate.Logging.Tests
{
    public class LoggingEngineTests
    {
        // Holds back each buffer written to it until its gate is opened, then fails as often as asked or counts the entries
        private class GatedTarget : LoggingTarget
        {
            public ManualResetEventSlim Gate = new ManualResetEventSlim(false);
            /// <summary>
            /// Each WriteBuffer call uses up one failure: with a value of 1, the first call throws
            /// and later calls count their entries.
            /// </summary>
            public int FailuresLeft;
            public int Written;

            public override void Write(EventEntry theEntry)
            {
            }

            public override void WriteBuffer(List<EventEntry> entries)
            {
                Gate.Wait();
                // The decrement happens even when no failure is left, so FailuresLeft goes
                // negative without effect.
                if (FailuresLeft-- > 0) throw new IOException("The database is unreachable");
                Written += entries.Count;
            }
        }

        private static LoggingEngine CreateEngine(CacheMetricType cacheMetric, int cacheThreshold, out string path)
        {
            path = Path.Combine(TestFolder.Create(), "task.log");
            var engine = new LoggingEngine(new TaskEventsCSVFileLoggingTarget(path) { CacheMetric = cacheMetric, CacheThreshold = cacheThreshold });
            // let the write thread make its first pass over the empty buffer
            Thread.Sleep(300);
            return engine;
        }

        private static void WriteEntries(LoggingEngine engine, int count)
        {
            for (var index = 0; index < count; index++)
            {
                engine.Write(new TaskEventEntry { TaskName = "Task", StepNumber = index, Message = "cached" });
            }
        }

        private static int CountLines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.Unicode).Length : 0;
        }

        [Fact]
        public void TimePeriodCacheWritesWhatWaitsEachPeriod()
        {
            string path;
            var engine = CreateEngine(CacheMetricType.TimePeriodInSeconds, 1, out path);
            WriteEntries(engine, 3);
            // With a one-second period, the three entries sit in the buffer and nothing is on disk
            // yet.
            Assert.Equal(3, engine.BufferCount);
            Assert.Equal(0, CountLines(path));

            // After 1.2 seconds at least one period has passed, so the write thread has written
            // all three.
            Thread.Sleep(1200);
            Assert.Equal(0, engine.BufferCount);
            Assert.Equal(3, CountLines(path));
            engine.Shutdown();
        }

        [Fact]
        public void FlushWritesWhatWaits()
        {
            string path;
            var engine = CreateEngine(CacheMetricType.NumberOfEntries, 10, out path);
            WriteEntries(engine, 3);
            Thread.Sleep(300);
            // Three entries are below the threshold of 10, so they are still waiting even after
            // the pause.
            Assert.Equal(3, engine.BufferCount);
            Assert.Equal(LogTargetType.File, engine.LogTargetType);

            // Flush writes synchronously: the buffer is empty and the lines are on disk as soon as
            // it returns.
            engine.Flush();
            Assert.Equal(0, engine.BufferCount);
            Assert.Equal(3, CountLines(path));
            engine.Shutdown();
        }

        [Theory]
        [InlineData(CacheMetricType.NumberOfEntries, 10)]
        [InlineData(CacheMetricType.TimePeriodInSeconds, 1)]
        public void ShutdownWritesTheRestUnlessToldNotToFlush(CacheMetricType cacheMetric, int cacheThreshold)
        {
            string flushedPath, droppedPath;
            var flushed = CreateEngine(cacheMetric, cacheThreshold, out flushedPath);
            var dropped = CreateEngine(cacheMetric, cacheThreshold, out droppedPath);
            WriteEntries(flushed, 3);
            WriteEntries(dropped, 3);

            flushed.Shutdown();
            // Passing true makes Shutdown discard the waiting entries, so this engine's file is
            // never created.
            dropped.Shutdown(true);
            Assert.Equal(3, CountLines(flushedPath));
            Assert.Equal(0, CountLines(droppedPath));
        }

        [Fact]
        public void ShutdownWritesTheBatchTheWriteThreadHasJustTaken()
        {
            var target = new GatedTarget { CacheMetric = CacheMetricType.NumberOfEntries, CacheThreshold = 1 };
            var engine = new LoggingEngine(target);
            WriteEntries(engine, 1);
            // a flush that waits on the target keeps the write thread waiting for its turn
            var flush = new Thread(engine.Flush);
            // The flush blocks at the closed gate inside WriteBuffer, which holds up the write
            // thread.
            flush.Start();
            Thread.Sleep(300);
            WriteEntries(engine, 2);
            var shutdown = new Thread(() => engine.Shutdown());
            shutdown.Start();
            Thread.Sleep(300);

            // the write thread takes the two entries after Shutdown has begun
            target.Gate.Set();
            Assert.True(shutdown.Join(5000));
            // The count is 1 from the gated flush plus the 2 that were taken during Shutdown.
            Assert.Equal(3, target.Written);
        }

        [Fact]
        public void AFailedWriteLeavesTheWriteThreadRunning()
        {
            // A threshold of 0 lets the write thread write whatever is waiting, and the open gate
            // keeps WriteBuffer from blocking.
            var target = new GatedTarget { CacheMetric = CacheMetricType.NumberOfEntries, CacheThreshold = 0, FailuresLeft = 1 };
            target.Gate.Set();
            var engine = new LoggingEngine(target);
            WriteEntries(engine, 1);
            Thread.Sleep(300);
            WriteEntries(engine, 2);
            Thread.Sleep(300);
            // Only the two later entries are counted: the first entry's batch threw and was not
            // written again, yet the thread went on to write the rest.
            Assert.Equal(2, target.Written);
            engine.Shutdown();
        }
    }
}
