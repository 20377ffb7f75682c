using System.IO;

namespace VLC_Streamer_Core
{
    public static class DirectoryManager
    {
        /// <summary>
        /// The full paths of the folder's files that match the pattern.
        /// </summary>
        public static string[] GetFiles(string dir, string pattern)
        {
            return Directory.GetFiles(dir, pattern);
        }
    }

    public static class FeatureSupport
    {
        /// <summary>
        /// Windows has libraries from Windows 7 (6.1) on.
        /// </summary>
        public static bool Library()
        {
            var os = System.Environment.OSVersion;
            return os.Platform == System.PlatformID.Win32NT && os.Version >= new System.Version(6, 1);
        }
    }
}
