using System;

namespace AutoMate.Utilities.v11
{
    public static class InfoManager
    {
        /// <summary>
        /// True when running inside a BPA agent; the hosting agent sets it.
        /// </summary>
        public static bool IsBPA { get; set; }

        public static string GetAgentPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
