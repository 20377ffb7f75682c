/*
 * Starts the WPF application. It checks the installed .NET Framework release in the registry and
 * shuts down when it is too old, optionally opening an installer download first. It then sets
 * rendering and TLS options, enforces a single running instance unless told otherwise, sets up
 * crash reporting, and creates the main window, showing it only when not launched with /startup.
 * The crash handler collects the last 100 log lines, logs the exception details and passes them to
 * NBug before ending the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Hobbyist_Core;
using Microsoft.Win32;
using VLC_Streamer_Configuration.Pages;
using NBug.Enums;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Static and set once in ApplicationStartup from the launch arguments.
        /// </summary>
        public static bool IgnoreSingleInstance = false;

        private bool IsFrameworkInstalled()
        {
            var installed = false;

            // A missing v4 Full key leaves installed false.
            using (var ndpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
            {
                if (ndpKey != null)
                {
                    // A missing Release value counts as 0, which fails the 393295 threshold.
                    installed = ((int)(ndpKey.GetValue("Release") ?? 0) >= 393295);
                }
            }

            return installed;
        }

        void ApplicationStartup(object sender, StartupEventArgs e)
        {
            // Runs before anything else is configured; Cancel and OK both end the app, and OK also
            // opens the installer download first.
            if (!IsFrameworkInstalled())
            {
                var result =
                    System.Windows.MessageBox.Show(
                                    VersionHelper.AppName + " requires .NET 4.6.0 or higher to function properly. Click OK to download the .NET installer, and run it after the download completes. Make sure you have at least 2 Gb free space on your C: drive before running the .NET installer.",
                                    VersionHelper.AppName, MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    System.Diagnostics.Process.Start("http://download.microsoft.com/download/D/5/C/D5C98AB0-35CC-45D9-9BA5-B18256BA2AE6/NDP462-KB3151802-Web.exe");
                }
                Application.Current.Shutdown();
                // Shutdown does not stop this handler, so the return keeps the rest of startup
                // from running.
                return;
            }
            // Forces software rendering for every window in the process.
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            // Enables TLS 1.0, 1.1 and 1.2 for connections made through ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // A copy started by this program itself (the elevated relaunch, the corrupted-settings
            // restart) passes "ignoreinstance", because the old process still runs at that moment.
            IgnoreSingleInstance = e.Args.Contains("ignoreinstance");
            if (!IgnoreSingleInstance)
                WpfSingleInstanceByEventWaitHandle.WpfSingleInstance.Make();

            // Registered before the main window is constructed, so unhandled exceptions from that
            // point on also reach the crash handler.
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;
            NBug.Settings.StoragePath = StoragePath.UserDocuments;
            NBug.Settings.UIMode = NBug.Enums.UIMode.Full;
            NBug.Settings.UIProvider = NBug.Enums.UIProvider.WPF;
            NBug.Settings.ReleaseMode = true;
            NBug.Settings.WriteLogToDisk = false;
            NBug.Settings.Destination1 = "Type=Redmine;Url=https://bugs.example/;ProjectId=9;CategoryId=35;StatusId=1;TrackerId=1;AssignedToId=5;ApiKey=YOUR_API_KEY;";
            NBug.Settings.AppName = "VLC Streamer";
            NBug.Settings.MaxQueuedReports = 29;

            // Unlike e.Args, this array starts with the executable path; the /startup match is
            // exact and case-sensitive.
            string[] args = Environment.GetCommandLineArgs();
            bool hidden = false;
            foreach (var arg in args)
            {
                if (arg != null && arg == "/startup")
                    hidden = true;
            }
            // The window is created even in hidden mode, so MainWindow is set either way.
            MainWindow = new Pages.MainWindow();

            if(!hidden)
            { 
                // The custom icon is applied only on Vista or newer; if it fails to load, the
                // error is ignored and the default icon stays.
                if (!OSVersion.OlderThanVista())
                {
                    try
                    {
                        Uri iconUri = new Uri("pack://application:,,,/VLC Streamer Configuration;component/icon_chrome.ico",
                                      UriKind.RelativeOrAbsolute);
                        MainWindow.Icon = BitmapFrame.Create(iconUri);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Any exception thrown while showing the window is swallowed.
                    MainWindow.Show();
                }
                catch
                {
                    // shhh
                }
            }
        }

        static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Read before this crash is logged, so the text holds only earlier log history; if the
            // file cannot be read, it stays empty.
            string log = "";
            try
            {
                var lines = File.ReadAllLines(LogHelper.LogFileName).ToList();
                if (lines.Count() > 100)
                {
                    lines = lines.Skip(lines.Count()-100).ToList();
                }
                foreach (var line in lines)
                {
                    if (log.Length > 0)
                        log += Environment.NewLine;
                    log += line;
                }
            }
            catch
            {
            }

            LogHelper.LogMessage("Unhandled exception");
            LogHelper.LogMessage((e.ExceptionObject as Exception).Message);
            LogHelper.LogMessage((e.ExceptionObject as Exception).StackTrace);
                
            try
            { 
                LogHelper.LogMessage("Memory usage: " + GC.GetTotalMemory(true));
            }
            catch
            {
            }

            if ((e.ExceptionObject as Exception).InnerException != null)
            {
                LogHelper.LogMessage((e.ExceptionObject as Exception).InnerException.Message);
                LogHelper.LogMessage((e.ExceptionObject as Exception).InnerException.StackTrace);
            }
            
            // Hands the collected log text to NBug before its own handler runs.
            NBug.Handler.LogText = log;
            NBug.Handler.UnhandledException(sender, e);
            // Ends the process with exit code 0 once NBug has handled the exception.
            Environment.Exit(0);
        }
    }
}
