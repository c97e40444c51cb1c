using AutoMate.Logging.Archivers;
using AutoMate.Logging.Entry;
using AutoMate.Utilities.v11;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace AutoMate.Logging.Targets
{
    /// <summary>
    /// Appends entries as UTF-16 text. The file is opened and closed on every write, and is trimmed
    /// or archived once it exceeds MaxFileSize.
    /// </summary>
    public class CSVFileLoggingTarget : LoggingTarget
    {
        private FileStream m_LogFileStream = null;
        private ILogFileArchiver m_Archiver = null;

        public static readonly ILogFileArchiver DefaultLogFileArchiver = new LogFileZipArchiver();

        protected int m_TrimmingThreshold = 15;
        public int TrimmingThreshold
        {
            get
            {
                return m_TrimmingThreshold;
            }
            set
            {
                // A percentage of MaxFileSize. Values outside 10 to 100 are ignored and the old
                // value is kept.
                if (value >= 10 && value <= 100) m_TrimmingThreshold = value;
            }
        }

        protected int m_MaxFileSize = 1024;
        public int MaxFileSize
        {
            get
            {
                return m_MaxFileSize;
            }
            set
            {
                // In kilobytes, and values below 500 are ignored. The default of 1024 is 1,048,576
                // bytes.
                if (value >= 500) m_MaxFileSize = value;
            }
        }

        public string FilePath { get; private set; }
        public string FileName { get; private set; }

        public enum TrimType { None, Trim, Archive, ArchiveAndCompress }
            
        public TrimType TrimSetting = TrimType.Trim;
        public string ArchivePath { get; set; }

        public CSVFileLoggingTarget(string FileName, ILogFileArchiver theArchiver)
        {
            LogType = LogTargetType.File;
            // Save the file path and read configuration file if it exists
            if (!String.IsNullOrEmpty(FileName))
            {
                this.FileName = Path.GetFileName(FileName);
                ArchivePath = Path.GetDirectoryName(FileName);
                FilePath = Path.GetDirectoryName(FileName);
                // A Logging.config.txt in the log folder can set CacheMetric and CacheThreshold.
                // It uses "Key=Value" lines with case-sensitive keys, skips lines without exactly
                // one '=', and is ignored entirely if it cannot be read. Object initializers run
                // after this constructor, so properties set there win over the file.
                string ConfigFile = Path.Combine(FilePath, "Logging.config.txt");
                if (File.Exists(ConfigFile))
                {
                    try
                    {
                        var configLines = FileUtilities.ReadAllLines(ConfigFile);
                        foreach (var line in configLines)
                        {
                            var keyPair = line.Split('=');
                            if (keyPair.Length == 2)
                            {
                                switch (keyPair[0])
                                {
                                    case "CacheMetric":
                                        Enum.TryParse<CacheMetricType>(keyPair[1], out m_CacheMetric);
                                        break;
                                    case "CacheThreshold":
                                        var ct = -1;
                                        if (Int32.TryParse(keyPair[1], out ct))
                                        {
                                            CacheThreshold = ct;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            this.m_Archiver = theArchiver;
        }

        public CSVFileLoggingTarget(string FileName)
            :this(FileName,DefaultLogFileArchiver)
        {
        }

        // avoiding Filestream.Lock since .net does not implement to respect other unix file systems
        protected FileStream GuardedOpen()
        {
            // Up to 10 attempts, 100 ms apart, when an IOException occurs, such as another process
            // holding the file. Any other exception ends the attempts at once.
            var Attempts = 0;
            var MaxAttempts = 10;
            while (m_LogFileStream == null)
            {
                Attempts++;
                try
                {
                    // Create directory structure if it doesn't exist
                    if (!Directory.Exists(FilePath))
                        Directory.CreateDirectory(FilePath);
                    // Open our file
                    var LogFilePath = Path.Combine(FilePath, FileName);
                    m_LogFileStream = FileUtilities.Open(LogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite,FileShare.ReadWrite);

                    // Check if this file is new...if we need to write the unicode magic number
                    if (m_LogFileStream.Length == 0)
                    {
                        // This is the built-in Administrators SecurityIdentifier '[S-1-5-32-544]', which LocalSystem belongs to
                        var sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                        AddFileSecurity(LogFilePath, sid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);

                        var preamble = Encoding.Unicode.GetPreamble();
                        m_LogFileStream.Write(preamble, 0, preamble.Length);
                    }
                }
                catch (IOException)
                {
                    if (Attempts == MaxAttempts) 
                        throw;
                    else
                    {
                        // close what was opened before trying again
                        if (m_LogFileStream != null) m_LogFileStream.Dispose();
                        m_LogFileStream = null;
                        Thread.Sleep(100);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return m_LogFileStream;
        }

        private void ValidateFileSize()
        {
            // Kilobytes to bytes, e.g. 2000 gives 2,048,000. The check runs before appending, so
            // the file can exceed the limit by one write.
            var SizeInBytes = this.MaxFileSize * 1024;
            if (m_LogFileStream.Length > SizeInBytes)
            {
                switch (TrimSetting)
                {
                    case TrimType.Trim:
                        TrimFile();
                        break;
                    case TrimType.Archive:
                        ArchiveFile(false);
                        break;
                    case TrimType.ArchiveAndCompress:
                        ArchiveFile(true);
                        break;
                    default:
                    case TrimType.None:
                        break;
                }
            }
        }

        private string GenerateArchiveFileName(string FilePath, string FileName, int Number)
        {
            // For example "app.log" gives "app.log.0", "app.log.1", and so on.
            return string.Format("{0}.{1}",Path.Combine(FilePath, FileName),Number.ToString());
        }

        // Copies our stream to new filestream
        private void ArchiveFile(bool AndCompress)
        {
            // These throw into WriteCSVString, which drops the pending write.
            if (String.IsNullOrEmpty(ArchivePath)) throw new Exception("Archive path not set");
            if (AndCompress && m_Archiver == null) throw new Exception("No archiver compression set");
            FileStream ArchiveFileStream = null;
            string ArchiveFileName = String.Empty;

            if (AndCompress)
            {
                // Create new file - fails if this file already exists
                ArchiveFileName = Path.Combine(ArchivePath, Guid.NewGuid().ToString());
                ArchiveFileStream = FileUtilities.Open(ArchiveFileName, FileMode.CreateNew);
            }
            else
            {
                // Increment number until we get an unused file name
                var ArchiveAttemptIndex = 0;
                while (ArchiveFileStream == null)
                {
                    try
                    {
                        ArchiveFileName = GenerateArchiveFileName(ArchivePath, FileName, ArchiveAttemptIndex);
                        // Create new file - fails if this file already exists
                        ArchiveFileStream = FileUtilities.Open(ArchiveFileName, FileMode.CreateNew);
                    }
                    catch (IOException)
                    {
                        // Only a taken name moves on to the next number; a missing or unusable folder fails the archive
                        if (!File.Exists(ArchiveFileName)) throw;
                        ArchiveAttemptIndex++;
                    }
                }
            }

            // Save current file position
            var currentPosition = m_LogFileStream.Position;
            // Set to beginning of file
            m_LogFileStream.Seek(0L, SeekOrigin.Begin);

            try
            {
                // Copies the whole file, including the byte-order mark.
                m_LogFileStream.CopyTo(ArchiveFileStream);
            }
            catch
            {
                // a failed copy (a full disk) closes the archive file and leaves no part of it behind
                ArchiveFileStream.Dispose();
                File.Delete(ArchiveFileName);
                throw;
            }

            //close our archive streams
            ArchiveFileStream.Close();
            ArchiveFileStream.Dispose();

            //set log file back to original cursor
            m_LogFileStream.Seek(currentPosition, SeekOrigin.Begin);

            //only if compressing, then archive new file and queue it
            if (AndCompress) { TaskOperations.Add(m_Archiver.ArchiveFile(ArchiveFileName, this.FileName, true)); }

            //reset original file
            m_LogFileStream.SetLength(2);
        }

        //trimming is not ASYNC as graphing and CSV parsing of file features must remain in sync
        private void TrimFile()
        {
            var SizeInBytes = this.MaxFileSize * 1024;
            // Determine the amount to trim based on threshold.  Ensure it is in bytes that we are header chars
            double TrimPercentage =  m_TrimmingThreshold / 100.0;
            // Diff is how far the file is over the limit. For example, with 1,048,576 bytes at
            // 15%, 157,286 is trimmed, and a 1,050,000-byte file adds 1,424, so the scan starts at
            // 158,710.
            var Diff = Math.Abs(SizeInBytes - m_LogFileStream.Length);
            long BytesToReadFrom = (long)(SizeInBytes * TrimPercentage);
            BytesToReadFrom += Diff;
            // Stays on an even offset, because characters follow the two-byte mark in two-byte
            // units.
            if (BytesToReadFrom % 2 != 0) BytesToReadFrom--;

            var readbuf = new byte[2];
            // Read backwards until we find '\n'
            m_LogFileStream.Seek(BytesToReadFrom, SeekOrigin.Begin);
            int bytesRead = m_LogFileStream.Read(readbuf, 0, 2);
            // Scans back one character at a time to the previous newline so the kept text starts
            // on a whole line. If it reaches the start, nothing is trimmed.
            while (bytesRead > 1 && BitConverter.ToChar(readbuf, 0) != '\n')
            {
                // Prepare for next Seek
                BytesToReadFrom -= 2;
                if (BytesToReadFrom < 1)
                {
                    // Read everything
                    break;
                }
                m_LogFileStream.Seek(BytesToReadFrom, SeekOrigin.Begin);
                m_LogFileStream.Read(readbuf, 0, 2);
            }

            // Move our DeletionIndex past the two bytes of '\n'
            if (BytesToReadFrom > 1)
            {
                // First write our position
                var NewPositionStart = 2;
                // Skips the newline itself. Everything after it is copied down to offset 2, just
                // behind the byte-order mark.
                BytesToReadFrom += 2;
                // Buffered read bytes until end of file and write back to our stream at the beginning of the file stream
                var cbufsize = 2056;
                var buffer = new byte[cbufsize];
                // Seek to our last index to read
                m_LogFileStream.Seek(BytesToReadFrom, SeekOrigin.Begin);
                bytesRead = m_LogFileStream.Read(buffer, 0, cbufsize);
                while (bytesRead > 0)
                {
                    // Ready new position to write
                    m_LogFileStream.Seek(NewPositionStart, SeekOrigin.Begin);
                    m_LogFileStream.Write(buffer, 0, bytesRead);
                    // Modify pointers
                    BytesToReadFrom += bytesRead;
                    NewPositionStart += bytesRead;
                    // Prepare for next iteration
                    m_LogFileStream.Seek(BytesToReadFrom, SeekOrigin.Begin);
                    bytesRead = m_LogFileStream.Read(buffer, 0, cbufsize);
                }
                // Cuts off the now-duplicated tail.
                m_LogFileStream.SetLength(NewPositionStart);
            }
        }

        protected void WriteCSVString(string CSVString) 
        {
            try
            {
                // Validate our file 
                m_LogFileStream = GuardedOpen();
                // Move to the end of the file
                m_LogFileStream.Seek(0L, SeekOrigin.End);

                // Validate our file size
                ValidateFileSize();

                // Write our buffer
                using (TextWriter tw = new StreamWriter(m_LogFileStream, Encoding.Unicode))
                {
                    tw.Write(CSVString);
                }
            }
            catch (Exception) 
            {
                // Boom...failed write
            }
            finally
            {
                // The file is never held open between writes, so other readers and writers can use
                // it.
                if (m_LogFileStream != null)
                {
                    m_LogFileStream.Close();
                    m_LogFileStream.Dispose();
                    m_LogFileStream = null;
                }
            }
        }

        public override void Write(EventEntry theEntry)
        {
            WriteCSVString(Obfuscate(theEntry.ToCSVString()) + Environment.NewLine);
        }

        public override void WriteBuffer(List<EventEntry> entries)
        {
            var csvBuilder = new StringBuilder();
            // The whole batch is joined first so it costs a single open and write.
            lock (entries)
            {
                foreach (var ThisEntry in entries)
                {
                    csvBuilder.AppendLine(Obfuscate(ThisEntry.ToCSVString()));
                }
            }
            WriteCSVString(csvBuilder.ToString());
        }

        public static void AddFileSecurity(string fileName, SecurityIdentifier sid,
                       System.Security.AccessControl.FileSystemRights rights,
                       System.Security.AccessControl.AccessControlType controlType)
        {
            try
            {
                // Get a FileSecurity object that represents the 
                // current security settings.
                var fSecurity = File.GetAccessControl(fileName);

                // Add the FileSystemAccessRule to the security settings. 
                fSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, rights, controlType));
                // Set the new access settings.
                File.SetAccessControl(fileName, fSecurity);
            }
            catch (PlatformNotSupportedException)
            {
                // No Windows ACLs on this platform (Mono on Linux): the file is left as it is
            }
        }
    }
}
