// Stand-in for NBug, which NuGet does not serve here: only the members the program calls.
// It writes the report into a local folder and tells the user where it is; the report server
// named in Destination1 is not contacted.
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using NBug.Enums;

namespace NBug
{
    /// <summary>
    /// Report settings, as the program sets them at startup.
    /// </summary>
    public static class Settings
    {
        public static StoragePath StoragePath { get; set; }
        public static UIMode UIMode { get; set; }
        public static UIProvider UIProvider { get; set; }
        public static bool ReleaseMode { get; set; }
        public static bool WriteLogToDisk { get; set; }
        /// <summary>
        /// Where the real package sends reports; not contacted here.
        /// </summary>
        public static string Destination1 { get; set; }
        public static string AppName { get; set; }
        public static int MaxQueuedReports { get; set; }
    }

    public static class Handler
    {
        /// <summary>
        /// Log lines added to the next report.
        /// </summary>
        public static string LogText { get; set; }

        /// <summary>
        /// Writes the exception and LogText into a report file in the storage folder (the user's
        /// documents, the only place StoragePath names) and tells the user where it is.
        /// </summary>
        public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var file = Path.Combine(folder, Settings.AppName + " report " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt");
            File.WriteAllText(file,
                Settings.AppName + " " + Assembly.GetEntryAssembly()?.GetName().Version + ", " + DateTime.Now + Environment.NewLine +
                "Terminating: " + e.IsTerminating + Environment.NewLine + Environment.NewLine +
                e.ExceptionObject + Environment.NewLine + Environment.NewLine +
                "Log:" + Environment.NewLine + LogText + Environment.NewLine);
            MessageBox.Show(Settings.AppName + " wrote a report of this problem to:" + Environment.NewLine + file, Settings.AppName);
        }
    }
}

namespace NBug.Enums
{
    public enum StoragePath { UserDocuments }

    public enum UIMode { Full }

    public enum UIProvider { WPF }
}
