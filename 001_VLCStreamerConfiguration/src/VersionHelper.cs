/*
 * Supplies the application name, a two-part version string taken from the executing assembly, and
 * an update check that starts a NetSparkle loop against a fixed feed.
 */
using System;
using System.Reflection;
using AppLimit.NetSparkle;

namespace VLC_Streamer_Configuration
{
    public static class VersionHelper
    {
        public static string AppName { get { return "VLC Streamer"; } }

        public static string VersionStr
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;

                // The minor part is padded to two digits, so version 3.5 gives "3.05".
                return version.Major + "." + String.Format("{0:00}", version.Minor);
            }
        }

        const string CheckUrl = "https://updates.example/Downloads/VLCStreamer/win-ver.xml";

        /// <summary>
        /// Each call builds a new Sparkle and passes verbose straight to StartLoop.
        /// </summary>
        public static void CheckForUpdates(bool verbose)
        {
            Sparkle sparkle = new Sparkle(
                CheckUrl);
            sparkle.StartLoop(true, false, verbose);
        }

    }
}
