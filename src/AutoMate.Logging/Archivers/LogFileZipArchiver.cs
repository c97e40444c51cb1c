/*
 * Compresses a log file into a numbered zip archive in the same folder, on a background task, and
 * can delete the original afterwards. ArchiveFile tries archive numbers from 0 upward until it
 * finds a file name that is not taken. It then hands the source file to the Zip component under
 * the chosen entry name. zip_OnError turns errors the component reports into exceptions. Callers
 * learn of any failure only through the returned Task.
 */
using System;
using System.Threading.Tasks;
using AutoMate.Utilities.v11;
using nsoftware.IPWorksZip;

namespace AutoMate.Logging.Archivers
{
    public class LogFileZipArchiver : ILogFileArchiver
    {
        private string GenerateArchiveFileName(string FilePath, string FileName, int Number)
        {
            // Example: folder C:\logs, name app.log and number 2 give C:\logs\app.log.2.zip. If
            // FileName is already rooted, Path.Combine returns it unchanged and the folder is
            // ignored.
            return String.Format("{0}.{1}.zip", System.IO.Path.Combine(FilePath,FileName), Number.ToString());
        }

        public System.Threading.Tasks.Task ArchiveFile(string LogFileToCompress, string CompressedLogFileName, bool DeleteLogFileAfterCompress)
        {
            var theTask = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // With no name given, the source path is used. Because that path is rooted,
                    // the archive ends up next to the log file as <logpath>.<n>.zip.
                    if (string.IsNullOrEmpty(CompressedLogFileName))
                        CompressedLogFileName = LogFileToCompress;

                    var archiveNumber = 0;
                    var ArchiveFileName = GenerateArchiveFileName(System.IO.Path.GetDirectoryName(LogFileToCompress), CompressedLogFileName, archiveNumber);
                    // Tries 0, 1, 2 and so on until a name is free, so existing archives are never
                    // overwritten. For example, if .0 and .1 exist, the result is .2.
                    while (System.IO.File.Exists(ArchiveFileName))
                    {
                        archiveNumber++;
                        ArchiveFileName = GenerateArchiveFileName(System.IO.Path.GetDirectoryName(LogFileToCompress), CompressedLogFileName, archiveNumber);
                    }

                    string key = "YOUR_IPWORKS_ZIP_RUNTIME_LICENSE";  // IPWorks Zip
                    Zip zip = new Zip(key);
                    zip.OnError += new Zip.OnErrorHandler(zip_OnError);
                    zip.ArchiveFile = ArchiveFileName;
                    // The entry inside the archive gets only the file-name part of the compressed
                    // name. Its contents are read from the LogFileToCompress path.
                    zip.Files.Add(new ZIPFile(System.IO.Path.GetFileName(CompressedLogFileName), LogFileToCompress));
                    zip.Compress();

                    // Deletion runs only after Compress returns. Failures to delete are ignored,
                    // so the task still completes.
                    if (DeleteLogFileAfterCompress)
                    {
                        try { FileUtilities.Delete(LogFileToCompress); }
                        catch
                        {
                            // ok
                        }
                    }
                }
            );

            return theTask;
        }

        private void zip_OnError(object sender, ZipErrorEventArgs e)
        {
            throw new Exception("Log file could not be compressed: " + e.Description);
        }
    }
}
