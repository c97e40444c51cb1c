/*
 * Creates and returns a new, uniquely named empty folder under the system temp path on each call.
 */
using System;
using System.IO;

namespace AutoMate.Logging.Tests
{
    static class TestFolder
    {
        public static string Create()
        {
            var folder = Path.Combine(Path.GetTempPath(), "AutoMate.Logging.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
