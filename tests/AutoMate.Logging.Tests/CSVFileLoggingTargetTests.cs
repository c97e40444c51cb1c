/*
 * Drives TaskEventsCSVFileLoggingTarget through a LoggingEngine and reads the UTF-16 file back.
 * The tests check the CSV line formats, what each TrimType does once the file passes MaxFileSize,
 * the cache settings taken from a Logging.config.txt beside the log, and the Base64 line form of
 * entries. WritePastMaxSize is shared by the trim tests. It returns the log's bytes just before
 * one last, small entry, so each test can compare the trimmed, archived or grown file with that
 * state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AutoMate.Logging.Entry;
using AutoMate.Logging.Targets;
using Xunit;

namespace AutoMate.Logging.Tests
{
    public class CSVFileLoggingTargetTests
    {
        /// <summary>
        /// This is the byte size the tests take MaxFileSize = 500 to mean: 500 × 1024 = 512,000.
        /// </summary>
        private const int MaxFileSizeBytes = 500 * 1024;
        /// <summary>
        /// 20,000 characters take 40,000 bytes in UTF-16, so each entry that carries this text adds
        /// about 40 KB.
        /// </summary>
        private static readonly string BigText = new string('x', 20000);

        private static string[] ReadLines(string path)
        {
            return File.ReadAllLines(path, Encoding.Unicode);
        }

        // Writes entries of about 40 KB each until the log passes 500 KB, then one entry more; gives the log as it was before that entry
        private static byte[] WritePastMaxSize(string path, CSVFileLoggingTarget.TrimType trimSetting)
        {
            var target = new TaskEventsCSVFileLoggingTarget(path) { TrimSetting = trimSetting, MaxFileSize = 500 };
            var engine = new LoggingEngine(target);
            var index = 0;
            // With lines of roughly 40,100 bytes, twelve lines stay under 512,000 and the
            // thirteenth passes it, so about steps 0 to 12 are written before the small entry.
            while (!File.Exists(path) || new FileInfo(path).Length <= MaxFileSizeBytes)
            {
                engine.Write(new TaskEventEntry { TaskName = "Task", StepNumber = index++, Message = BigText });
            }
            var before = File.ReadAllBytes(path);
            engine.Write(new TaskEventEntry { TaskName = "Task", StepNumber = index, Message = "newest" });
            engine.Shutdown();
            return before;
        }

        [Fact]
        public void TaskAndSystemEntriesAreWrittenAsCSVLines()
        {
            var path = Path.Combine(TestFolder.Create(), "task.log");
            var engine = new LoggingEngine(new TaskEventsCSVFileLoggingTarget(path));
            engine.Write(new TaskEventEntry { TaskName = "My Task", EventType = TaskEventEntry.TaskLogEventType.StepEndFail, StepNumber = 3, Message = "Step \"3\" failed", TaskId = "t1", InstanceId = "i1" });
            engine.Write(new SystemEventEntry { EventType = SystemEventEntry.SystemLogEventType.Warning, Message = "disk low", TaskId = "t1", InstanceId = "i1", MessageID = 42 });
            engine.Shutdown();

            var lines = ReadLines(path);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z," + Environment.MachineName + @",My Task,STEPENDFAIL,3,""Step """"3"""" failed"",t1,i1$", lines[0]);
            // System entries use a different timestamp, with hyphens in the time and no
            // milliseconds, and put the event type before the message; the field of 1 to 3 digits
            // is checked only for its shape.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d-\d\d-\d\d," + Environment.MachineName + @",WARNING,disk low,t1,i1,\d{1,3},42$", lines[1]);
        }

        [Fact]
        public void TrimDropsTheOldestLinesAtALineBoundary()
        {
            var path = Path.Combine(TestFolder.Create(), "task.log");
            var before = WritePastMaxSize(path, CSVFileLoggingTarget.TrimType.Trim);

            var lines = ReadLines(path);
            // Every remaining line must be a whole entry, so trimming cut between lines. An unset
            // EventType comes out as STEPINFO, and the unset task and instance ids are the two
            // empty fields at the end.
            Assert.All(lines, line => Assert.Matches(@"^\d{4}-\d\d-\d\dT[^,]*,[^,]*,Task,STEPINFO,\d+,(x{20000}|newest),,$", line));
            var firstStep = int.Parse(lines[0].Split(',')[4]);
            Assert.True(firstStep > 0);
            // The remaining step numbers run without gaps up to the newest, so only the oldest
            // lines were dropped; firstStep > 0 shows that at least one was.
            Assert.Equal(Enumerable.Range(firstStep, lines.Length).Select(n => n.ToString()), lines.Select(line => line.Split(',')[4]));
            Assert.EndsWith(",newest,,", lines.Last());
            // Trimming frees at least about 15% of the maximum. 15% of 512,000 is 76,800, so a
            // 521,000-byte log must end below 521,000 − 76,800 + 1,000 = 445,200 bytes; the 1,000
            // leaves room for the newest line.
            Assert.True(new FileInfo(path).Length < before.Length - MaxFileSizeBytes * 15 / 100 + 1000);
        }

        [Fact]
        public void ArchiveMovesTheLogToTheNextFreeNumberAndStartsAgain()
        {
            var path = Path.Combine(TestFolder.Create(), "task.log");
            // A file already at .0 makes the archive move on to .1, and that file must be left as
            // it was.
            File.WriteAllText(path + ".0", "taken");
            var archived = WritePastMaxSize(path, CSVFileLoggingTarget.TrimType.Archive);

            Assert.Equal("taken", File.ReadAllText(path + ".0"));
            // The archive holds the log exactly as it was before the newest entry, and the new log
            // holds only that entry behind a fresh byte order mark.
            Assert.Equal(archived, File.ReadAllBytes(path + ".1"));
            Assert.EndsWith(",newest,,", Assert.Single(ReadLines(path)));
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(path).Take(2));
        }

        [Fact]
        public void ArchiveIntoAMissingFolderGivesUpAndKeepsTheLog()
        {
            var folder = TestFolder.Create();
            var path = Path.Combine(folder, "task.log");
            // 512,000 UTF-16 characters make about 1 MB, already past the limit, so the very first
            // write triggers the archive.
            File.WriteAllText(path, new string('x', MaxFileSizeBytes), Encoding.Unicode);
            var before = File.ReadAllBytes(path);
            var target = new TaskEventsCSVFileLoggingTarget(path) { TrimSetting = CSVFileLoggingTarget.TrimType.Archive, MaxFileSize = 500, ArchivePath = Path.Combine(folder, "missing") };
            var engine = new LoggingEngine(target);

            // The write must return within ten seconds, so a failing move into the absent folder
            // cannot hold it up indefinitely.
            Assert.True(Task.Run(() => engine.Write(new TaskEventEntry { TaskName = "Task", Message = "newest" })).Wait(TimeSpan.FromSeconds(10)));
            engine.Shutdown();
            // The log is untouched: it was not moved or trimmed, and the newest entry was not
            // added to it.
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void ArchiveAndCompressZipsACopyOfTheLog()
        {
            var folder = TestFolder.Create();
            var path = Path.Combine(folder, "task.log");
            var archived = WritePastMaxSize(path, CSVFileLoggingTarget.TrimType.ArchiveAndCompress);

            using (var zip = ZipFile.OpenRead(path + ".0.zip"))
            using (var content = new MemoryStream())
            {
                var entry = Assert.Single(zip.Entries);
                Assert.Equal("task.log", entry.FullName);
                entry.Open().CopyTo(content);
                Assert.Equal(archived, content.ToArray());
            }
            // Only the zip and the new log remain, so no uncompressed numbered copy is left beside
            // them.
            Assert.Equal(new[] { "task.log", "task.log.0.zip" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
            Assert.EndsWith(",newest,,", Assert.Single(ReadLines(path)));
        }

        [Fact]
        public void NoneLetsTheFileGrow()
        {
            var path = Path.Combine(TestFolder.Create(), "task.log");
            var before = WritePastMaxSize(path, CSVFileLoggingTarget.TrimType.None);

            // With None the newest entry is simply appended past the limit, and no other file
            // appears.
            Assert.True(new FileInfo(path).Length > before.Length);
            Assert.Equal(Directory.GetFiles(Path.GetDirectoryName(path)), new[] { path });
        }

        [Fact]
        public void ConfigFileBesideTheLogSetsTheCache()
        {
            var folder = TestFolder.Create();
            File.WriteAllLines(Path.Combine(folder, "Logging.config.txt"), new[] { "CacheMetric=NumberOfEntries", "CacheThreshold=5" });
            var path = Path.Combine(folder, "task.log");
            var engine = new LoggingEngine(new TaskEventsCSVFileLoggingTarget(path));
            for (var index = 0; index < 5; index++)
            {
                engine.Write(new TaskEventEntry { TaskName = "Task", Message = "waiting" });
            }
            System.Threading.Thread.Sleep(500);
            Assert.False(File.Exists(path));
            // The five entries are held without creating the file, so a threshold of 5 is crossed
            // only when the count goes above it; the sixth entry then gets all six written.
            Assert.Equal(5, engine.BufferCount);

            engine.Write(new TaskEventEntry { TaskName = "Task", Message = "sixth" });
            System.Threading.Thread.Sleep(500);
            Assert.Equal(6, ReadLines(path).Length);
            engine.Shutdown();
        }

        [Fact]
        public void ObfuscatedEntriesAreOneBase64LineEach()
        {
            var path = Path.Combine(TestFolder.Create(), "task.log");
            var entries = new[] { "direct", "cached, first", "cached, second" }.Select(message => new TaskEventEntry { TaskName = "Task", Message = message }).ToArray();
            var direct = new LoggingEngine(new TaskEventsCSVFileLoggingTarget(path) { ObfuscateEntries = true });
            direct.Write(entries[0]);
            direct.Shutdown();
            // The second engine appends to the same path, so the file ends with the direct entry
            // followed by the two cached ones.
            var cached = new LoggingEngine(new TaskEventsCSVFileLoggingTarget(path) { ObfuscateEntries = true, CacheMetric = CacheMetricType.NumberOfEntries, CacheThreshold = 10 });
            cached.Write(entries[1]);
            cached.Write(entries[2]);
            cached.Shutdown();

            // Each line decodes from Base64 to the UTF-16 bytes of its entry's ToCSVString text,
            // whether the entry was written singly or from the cache.
            Assert.Equal(entries.Select(entry => entry.ToCSVString()), ReadLines(path).Select(line => Encoding.Unicode.GetString(Convert.FromBase64String(line))));
        }
    }
}
