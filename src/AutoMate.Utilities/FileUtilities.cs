/*
 * Thin static wrappers that hand each call straight to System.IO.File: reading all lines, opening
 * a FileStream with or without access and share modes, and deleting a file.
 */
using System.IO;

namespace AutoMate.Utilities.v11
{
    public static class FileUtilities
    {
        public static string[] ReadAllLines(string Path)
        {
            return File.ReadAllLines(Path);
        }

        public static FileStream Open(string Path, FileMode Mode, FileAccess Access, FileShare Share)
        {
            return File.Open(Path, Mode, Access, Share);
        }

        public static FileStream Open(string Path, FileMode Mode)
        {
            return File.Open(Path, Mode);
        }

        public static void Delete(string Path)
        {
            File.Delete(Path);
        }
    }
}
