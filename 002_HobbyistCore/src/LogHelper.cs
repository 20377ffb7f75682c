using System;
using System.IO;

namespace Hobbyist_Core
{
    /// <summary>
    /// The program's log, and its analytics events: the analytics service is not contacted, an
    /// allowed event is written to the log instead and a disallowed one is dropped.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// Full path of the log file; nothing is written until it is set.
        /// </summary>
        public static string LogFileName { get; set; }

        public static string DomainName { get; set; }
        public static string AppVersion { get; set; }
        public static string GoogleAccountCode { get; set; }
        public static string AnalyticsPageTitle { get; set; }

        /// <summary>
        /// Appends a timestamped line. Called from many threads and never throws: without a log
        /// name, or when the file can't be written, the line is lost.
        /// </summary>
        public static void LogMessage(string text)
        {
            try
            {
                lock (LogLock)
                {
                    File.AppendAllText(LogFileName,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        public static void LogAnalytics(string evt, bool allowed)
        {
            if (allowed)
            {
                LogMessage("Analytics (" + AnalyticsPageTitle + " " + AppVersion + "): " + evt);
            }
        }

        public static void LogFrameworkVersion(string app, bool allowed)
        {
            LogAnalytics(app + "/Framework/" + Environment.Version, allowed);
        }

        public static void LogAppLaunch(string app, bool allowed)
        {
            LogAnalytics(app + "/Launch/" + AppVersion, allowed);
        }
    }
}
