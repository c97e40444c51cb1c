// Stand-in for /n software's IPWorks Zip component (nsoftware.IPWorksZip), which the package
// registry does not serve. It holds only what AutoMate.Logging's LogFileZipArchiver calls and
// writes a real zip archive with System.IO.Compression. It takes no part in licensing: the
// runtime licence string is accepted and not used.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace nsoftware.IPWorksZip
{
    public class ZIPFile
    {
        internal readonly string DecompressedName;
        internal readonly string CompressedName;

        public ZIPFile(string DecompressedName, string CompressedName)
        {
            this.DecompressedName = DecompressedName;
            this.CompressedName = CompressedName;
        }
    }

    public class ZipErrorEventArgs : EventArgs
    {
        public string Description { get; private set; }

        public ZipErrorEventArgs(string Description)
        {
            this.Description = Description;
        }
    }

    public class Zip
    {
        public delegate void OnErrorHandler(object sender, ZipErrorEventArgs e);

        public event OnErrorHandler OnError;

        public string ArchiveFile { get; set; }
        public List<ZIPFile> Files { get; private set; }

        public Zip(string RuntimeLicense)
        {
            Files = new List<ZIPFile>();
        }

        /// <summary>
        /// Writes ArchiveFile holding each of Files; raises OnError for a file that cannot be compressed.
        /// </summary>
        public void Compress()
        {
            using (var archive = new ZipArchive(File.Open(ArchiveFile, FileMode.Create), ZipArchiveMode.Create))
            {
                foreach (var file in Files)
                {
                    try
                    {
                        using (var source = File.Open(file.CompressedName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var target = archive.CreateEntry(file.DecompressedName).Open())
                        {
                            source.CopyTo(target);
                        }
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        if (OnError == null) throw;
                        OnError(this, new ZipErrorEventArgs(file.CompressedName + ": " + e.Message));
                    }
                }
            }
        }
    }
}
