/*
 * Runs the main configuration window of the VLC streaming helper. The constructor loads settings,
 * checks firewall rules (relaunching the exe elevated if they can't be added), creates the tray
 * icon and starts the HTTP server. The Loaded handler then checks the settings and working folder,
 * starts the background threads and fills the UI. Settings live in the shared ApplicationSettings
 * singleton: most handlers call SaveSettings to copy control states into it, then LoadSettings to
 * repaint every control from it. Four polling threads (CPU, USB import, network, export) loop on
 * bool flags and send UI changes through the Dispatcher. OnExit clears those flags before Exit
 * ends the process.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Hobbyist_Core;
using Newtonsoft.Json;
using NBug;
using Ookii.Dialogs.Wpf;
using VLC_Streamer_Configuration.ViewModel;
using VLC_Streamer_Configuration.Models;
using VLC_Streamer_Configuration.SettingsService;
using VLC_Streamer_Core;
using Drawing = System.Drawing;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ContextMenu = System.Windows.Forms.ContextMenu;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using MessageBoxType = Hobbyist_Core.MessageBoxMetro.MessageBoxType;
using MessageBoxAnswer = Hobbyist_Core.MessageBoxMetro.MessageBoxAnswer;

namespace VLC_Streamer_Configuration.Pages
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region used objects

        /// <summary>
        /// Tray menu with a configure entry, which brings the window forward, and an exit entry,
        /// which runs the full OnExit shutdown; ShowTrayIcon builds it and attaches it to
        /// _trayIcon.
        /// </summary>
        private ContextMenu _trayContextMenu;
        /// <summary>
        /// Windows Forms tray icon whose visibility follows the TrayIcon setting; Exit and the
        /// finalizer both hide and dispose it before the process goes away.
        /// </summary>
        private NotifyIcon _trayIcon;

        private AutoAddManager autoAddManager;
        /// <summary>
        /// Set in the constructor; background threads reach the window's Dispatcher through it, and
        /// the static HandleCorruptedSettings uses it to call Exit.
        /// </summary>
        public static MainWindow Instance;

        /// <summary>
        /// Cast once in the constructor from the DataContext declared in XAML, so
        /// InitializeComponent must already have created a MainWindowViewModel; every model call in
        /// this class goes through it.
        /// </summary>
        private readonly MainWindowViewModel _dataContext;

        /// <summary>
        /// Thread is created without IsBackground, so it stays alive until its loop flag is cleared
        /// or Environment.Exit ends the process.
        /// </summary>
        private Thread _cpuWatcherThread;
        /// <summary>
        /// Loop condition for the CPU watcher; stopCPUWatcherThread clears it and the thread leaves
        /// at its next check.
        /// </summary>
        private bool _cpuWatcherThreadActive;
        /// <summary>
        /// When true, the next LoadSettings sets the custom-port checkbox from NetworkPortIsDefault
        /// and then clears the flag, so later LoadSettings calls keep whatever state the user gave
        /// the box. It starts true so the first load fills the box, and the port dialog, the reset
        /// button and unticking the checkbox set it again.
        /// </summary>
        private bool _networkPortCheckboxRefresh = true;
        #endregion

        /// <summary>
        /// Performance counter category read by GetCpuCounterXP; because it is static, the one-time
        /// switch to "Processor" after a failed lookup stays in effect for every later call.
        /// </summary>
        public static string CatName = "Processor Information";
        static PerformanceCounter cpuCounter = new PerformanceCounter
        {
            CategoryName = CatName,
            CounterName = "% Processor Time",
            InstanceName = "_Total"
        };

        /// <summary>
        /// Tolerance for comparing the double SpeedAdjustment with 1.0 in AddMovie: a rate of
        /// 1.000004 counts as normal speed and adds no --rate option, while 1.01 does.
        /// </summary>
        public static double EPSILON = 0.00001;

        /// <summary>
        /// Order matters: settings are loaded before anything reads them (ShowTrayIcon uses
        /// TrayIcon, LogAppStartup puts the log under WorkingFolder, StartWebServer reads
        /// NetworkPort), and Instance is set before AdjustFirewallSettings, which can call Exit.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            ApplicationSettings.LoadSettings();
            _dataContext = (MainWindowViewModel) DataContext;
            Instance = this;
            ShowTrayIcon();
            try
            {
                bool exitFromApp;
                // Asks for three firewall rules; if one fails, the exe is relaunched elevated and
                // this instance is asked to quit. Exceptions from the firewall helpers are
                // swallowed, so startup then goes on without the rules.
                AdjustFirewallSettings(out exitFromApp);
                if (exitFromApp)
                {
                    // Shutdown only asks WPF to close, while Environment.Exit ends the process at
                    // once, so the web server and threads below never start in an instance that a
                    // relaunched copy is replacing.
                    Application.Current.Shutdown();
                    Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                // ignored
            }
            LogAppStartup();

            StartWebServer();
            autoAddManager = new AutoAddManager(_dataContext.Model);
        }

        /// <summary>
        /// Loaded handler that finishes startup. Any exception from any step is caught at the end,
        /// logged through DumpApplicationCrash, reported in a message box, and the log file is
        /// opened, which leaves the window open but only partly set up.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs eArgs)
        {
            try
            {
                // Fills the controls before the corruption check; LoadSettings runs a second time
                // further down, after the introduction dialog, so changes made while that dialog
                // was open are shown.
                LoadSettings();
                versionLabel.Text = "Version " + VersionHelper.VersionStr;
                // The build time shown is the last write time of the running exe, formatted with
                // the current culture.
                versionLabel.Text += ". Built on " + File.GetLastWriteTime(ApplicationSettings.GetApplicationExePath()).ToString();
                // Corrupted settings restart the app, and returning here keeps the watcher threads
                // and movie list from starting in an instance that is about to exit.
                if (ApplicationSettings.Instance.SettingsCorrupted)
                {
                    HandleCorruptedSettings();
                    return;
                }

                FolderService.ClearSpecialFolders();
                VersionHelper.CheckForUpdates(false);

                // Extended selection lets the Delete key and the delete button act on several
                // queued movies at once; DeleteMovies reads SelectedItems.
                listViewQueue.SelectionMode = SelectionMode.Extended;

                // The CPU, import and network watchers start only after the settings passed the
                // corruption check.
                StartCpuWatcherThread();
                StartImportThread();
                StartNetworkWatcherThread();

                // Loads the existing movies, subscribes to later list changes, then calls the
                // handler once so the list is filled without waiting for the movie list thread's
                // next update.
                _dataContext.Model.GetExistingMovies();
                MovieListThread.MovieListUpdated += MovieListUpdated;
                MovieListUpdated();
                // Raising LimitDirectories on the model makes bindings to that property refresh
                // now that the settings are loaded.
                _dataContext.Model.OnPropertyChanged("LimitDirectories");
                // Compares against ActualHeight, which is only set once the window has been laid
                // out, so this runs in Loaded rather than in the constructor.
                FixScreenHeightIfNeeded();

                // autostart automatically at the first recorded start
                if (ApplicationSettings.Instance.FirstStart)
                {
                    // Only set on the first recorded start; on later starts the autostart value
                    // stays whatever the user chose through the checkbox.
                    ApplicationSettings.StartAutomatically = true;
                }

                // show introduction
                if (!ApplicationSettings.Instance.IntroductionAlreadyShown)
                {
                    // but only if enough screen estate is available
                    if (SystemParameters.VirtualScreenHeight >= 768)
                    {
                        // The introduction needs VirtualScreenHeight of at least 768 (the height
                        // spanned by all monitors). On a smaller screen nothing is shown and
                        // IntroductionAlreadyShown stays false, so the check runs again at the
                        // next start.
                        Window introduction = new Introduction();
                        introduction.Owner = this;
                        introduction.ShowDialog();
                        ApplicationSettings.Instance.IntroductionAlreadyShown = true;
                    }
                }

                LogHelper.LogMessage("app: VLC Streamer Helper, version: " + VersionHelper.VersionStr);
                // Reloads so the controls reflect anything changed while the introduction dialog
                // was open.
                LoadSettings();
                if (CheckWorkingFolder())
                {
                    return;
                }
                _dataContext.Model.OnPropertyChanged("AddMoviesEnabled");
            }
            catch (Exception ex)
            {
                DumpApplicationCrash(ex);
                MessageBox.Show("There was a problem starting the application. See log file for details.");
                // Process.Start on the log path opens the file in the program the shell associates
                // with it.
                Process.Start(LogHelper.LogFileName);
            }
        }

        /// <summary>
        /// Starts the server listening for network access.
        /// </summary>
        private void StartWebServer()
        {
            // if the network port number isn't available, we've got a problem...
            var retries = 0;
            // Up to five ports are tried. After each failed start the port setting is incremented,
            // so a set port of 5000 tries 5000 through 5004; if all fail, the loop leaves the
            // setting at 5005 and it is restored below.
            var started = false;
            var originalPort = ApplicationSettings.Instance.NetworkPort;
            while (retries < 5)
            {
                // StartServer reads ApplicationSettings.Instance.NetworkPort, which is why the
                // retry changes the setting itself rather than a local value.
                if (WebServer.Instance.StartServer())
                {
                    started = true;
                    break;
                }
                // change the port number, so continue trying
                ApplicationSettings.Instance.NetworkPort++;
                // Names the set port and the one about to be tried, e.g. "Port 5000 unavailable,
                // currently using port 5001".
                networkPortLabel.Content = "Port " + originalPort + $" unavailable, currently using port {ApplicationSettings.Instance.NetworkPort}";
                retries++;
            }

            // if we still haven't found a port number, we can't let it continue
            // so we'll reset the port number...
            // and we'll let the user know there's a problem...
            if (!started)
            {
                // Restoring originalPort keeps failed retries from leaving a shifted port in the
                // settings when no server could be started.
                ApplicationSettings.Instance.NetworkPort = originalPort;

                // this is a catch statement because if  windows issue occurs when stopping the srver...
                try
                {
                    // Errors raised while showing this box are swallowed, so startup goes on with
                    // the server down.
                    MetroMessageBoxDispatcher.Instance.Show(VersionHelper.AppName + " was unable to start its Http server.\nThe most likely problem is that you have chosen a port which is already in use.\nYou can change the port in the settings.", VersionHelper.AppName, MessageBoxType.OK, this);
                }
                catch
                {
                    // whatever
                }
            }
            // LoadSettings writes the port label again from these, so a fallback port stays named.
            NetworkPortDialog.SetPort = originalPort;
            // A success on the first try makes SetPort equal UsedPort, and LoadSettings then shows
            // "Using port …" instead of the unavailable message.
            NetworkPortDialog.UsedPort = ApplicationSettings.Instance.NetworkPort;

            // The movie list thread starts whether or not the HTTP server came up, and RunOnce is
            // called right after with true.
            MovieListThread.StartThread();
            MovieListThread.RunOnce(true);
        }

        /// <summary>
        /// Fits the window to the primary screen's working area, which excludes the taskbar. If the
        /// window is taller, MaxHeight is capped and the scroll viewer scrolls; otherwise its
        /// scroll bar is disabled.
        /// </summary>
        private void FixScreenHeightIfNeeded()
        {
            // get the working area, automatically removes taskbar
            int screenHeight = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;
            if (screenHeight < ActualHeight)
            {
                MaxHeight = screenHeight;
                MainWindowScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            else
            {
                MainWindowScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            // Keeps the title bar from sitting above the top of the working area, e.g. when the
            // taskbar is docked at the top.
            if (Window.Top < System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Top)
                Window.Top = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Top;
        }

        /// <summary>
        /// Returns true when the working folder passes FolderService.IsValidFolder. Otherwise it
        /// switches to the invalid-folder label, explains the problem in a message box, opens the
        /// folder chooser and returns false.
        /// </summary>
        private bool CheckWorkingFolder()
        {
            InvalidWorkingFolderType problemType;
            if (FolderService.IsValidFolder(ApplicationSettings.Instance.WorkingFolder, out problemType))
                return true;

            string reason;
            // A network folder and missing write rights get their own wording; every other problem
            // type is one of the four path characters handled below.
            if (problemType == InvalidWorkingFolderType.network)
            {
                reason = " because it is a network folder.";
            }
            else if (problemType == InvalidWorkingFolderType.access_denied)
            {
                reason = " because you don't have rights to access this folder.";
                reason += " The full path of the working folder is: " + ApplicationSettings.Instance.WorkingFolder;
            }
            else
            {
                // For a comma problem this gives "because it has a , character in the path."
                // followed by the full path; a problem type outside the four listed adds no
                // character at all.
                reason = "because it has a ";
                switch (problemType)
                {
                    case InvalidWorkingFolderType.left_parenthesis:
                        reason += "{";
                        break;
                    case InvalidWorkingFolderType.right_parenthesis:
                        reason += "}";
                        break;
                    case InvalidWorkingFolderType.apostroph:
                        reason += "'";
                        break;
                    case InvalidWorkingFolderType.comma:
                        reason += ",";
                        break;
                }
                reason += " character in the path.\n\n";
                reason += "The full path of the working folder is: " + ApplicationSettings.Instance.WorkingFolder;
            }
            // The invalid label is shown and the normal one collapsed before the message, and both
            // stay that way until a valid folder is chosen.
            labelInvalidWorkingFolder.Visibility = Visibility.Visible;
            labelWorkingFolder.Visibility = Visibility.Collapsed;

            MetroMessageBoxDispatcher.Instance.Show(
                "VLC Streamer can't convert movies to the normal default location " + reason +
                ". Please select a custom working folder.", "VLC Streamer", MessageBoxType.OK, this);

            // ChangeWorkingFolder keeps reopening the chooser after each rejected choice, so it
            // only returns once a valid folder is picked or the dialog is cancelled.
            ChangeWorkingFolder();

            return false;
        }

        /// <summary>
        /// Static, so it builds a hidden helper window to own the message box. After the message it
        /// starts a new copy of the exe with "ignoreinstance", the same argument the elevated
        /// relaunch uses, and then shuts this one down.
        /// </summary>
        private static void HandleCorruptedSettings()
        {
            // handle corrupted config file - restart app
            var window = new Window
            {
                Visibility = Visibility.Hidden
            };

            // The owner window has to be shown, even while hidden, before it can own the dialog.
            window.Show();
            MetroMessageBoxDispatcher.Instance.Show(
                "The application settings have become corrupted, so they have been reset to the defaults.",
                VersionHelper.AppName, MessageBoxType.OK, window);
            Process.Start(ApplicationSettings.GetApplicationExePath(), "ignoreinstance");
            Application.Current.Shutdown();
            // Exit ends with Environment.Exit, so this call ends the process even though Shutdown
            // only asked WPF to close.
            Instance.Exit();
        }

        /// <summary>
        /// Points the log file at log.txt in the working folder and fills the logging helper's
        /// analytics fields before the two launch entries, which are both passed the AllowAnonymous
        /// setting.
        /// </summary>
        private void LogAppStartup()
        {
            LogHelper.LogFileName = ApplicationSettings.Instance.WorkingFolder + "\\log.txt";
            LogHelper.DomainName = "http://analytics-site.example";
            // Puts an underscore before each "b" in the version string, e.g. "2.1b3" becomes
            // "2.1_b3".
            LogHelper.AppVersion = VersionHelper.VersionStr.Replace("b", "_b");
            LogHelper.GoogleAccountCode = "UA-XXXXXX-X";
            LogHelper.AnalyticsPageTitle = "VLC Streamer Helper for Windows";
            LogHelper.LogFrameworkVersion("VLC Streamer", ApplicationSettings.AllowAnonymous);
            LogHelper.LogAppLaunch("VLC Streamer", ApplicationSettings.AllowAnonymous);
        }

        /// <summary>
        /// Loads the tray icon from a pack URI resource in this assembly; the using block disposes
        /// the resource stream once the NotifyIcon has been created from it.
        /// </summary>
        private void ShowTrayIcon()
        {
            using (
                Stream iconStream =
                    Application.GetResourceStream(new Uri("pack://application:,,,/VLC Streamer Configuration;component/icon_chrome.ico"))
                        .Stream)
            {
                _trayIcon = new NotifyIcon
                {
                    Text = VersionHelper.AppName,
                    Icon = new Drawing.Icon(iconStream)
                };
            }
            _trayIcon.DoubleClick += OnNotifyDoubleClick;
            // The starting visibility comes from the TrayIcon setting; LoadSettings sets it again
            // whenever the tray checkbox changes.
            _trayIcon.Visible = ApplicationSettings.Instance.TrayIcon;
            _trayContextMenu = new ContextMenu();
            _trayContextMenu.MenuItems.Add("Configure VLC Streamer", OnConfigureClick);
            _trayContextMenu.MenuItems.Add("Exit", OnExit);
            _trayIcon.ContextMenu = _trayContextMenu;
        }

        /// <summary>
        /// Windows NT version 6 and above is Vista and later. XP reports 5.x, so it takes the
        /// PerformanceCounter path in the CPU watcher.
        /// </summary>
        private static bool IsWinVistaOrHigher()
        {
            OperatingSystem os = Environment.OSVersion;
            return (os.Platform == PlatformID.Win32NT) && (os.Version.Major >= 6);
        }

        /// <summary>
        /// Reads total CPU use from the WMI class
        /// Win32_PerfFormattedData_Counters_ProcessorInformation, instance "_Total", and returns
        /// PercentProcessorTime from the first row. Any exception, or an empty result, returns 100,
        /// which is above the watcher's 30% threshold, so a failed read never counts as idle.
        /// </summary>
        public ulong GetCpuCounter()
        {
            // use an enumerator instead of Linq for speed in case of a great number of objects
            ManagementObjectSearcher searcher;
            try
            {
                searcher = new ManagementObjectSearcher(@"root\CIMV2",
                                                        "SELECT * FROM Win32_PerfFormattedData_Counters_ProcessorInformation where Name = \"_Total\"");
                using (searcher)
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject queryObj in results)
                    {
                        // WMI hands this property back as a boxed UInt64, and unboxing only works
                        // with a cast to exactly ulong; the int conversion happens later in the
                        // watcher.
                        ulong percentProcessorTime = (ulong) (queryObj["PercentProcessorTime"]);
                        queryObj.Dispose();
                        return percentProcessorTime;
                    }
                }
            }
            catch (ManagementException e)
            {
            }
            catch (COMException e)
            {
            }
            catch (Exception e)
            {
            }
            return 100;
        }

        /// <summary>
        /// Pre-Vista CPU reading with a PerformanceCounter, returned as a boxed float. If
        /// "Processor Information" can't be opened, it switches CatName to "Processor" and calls
        /// itself once more; a failure under "Processor" returns 100f.
        /// </summary>
        public object GetCpuCounterXP()
        {
            try
            {
                var cpuCounter = new PerformanceCounter
                {
                    CategoryName = CatName,
                    CounterName = "% Processor Time",
                    InstanceName = "_Total"
                };

                // The first NextValue only primes the counter, since a rate needs two samples;
                // real readings come from the 100 ms loop below.
                cpuCounter.NextValue();
                dynamic val;
                // val is dynamic, so the comparison with 0 happens at run time on the float;
                // sampling repeats every 100 ms until a nonzero reading arrives.
                do
                {
                    Thread.Sleep(100);
                    val = cpuCounter.NextValue();
                } while (val == 0);

                cpuCounter.Dispose();
                return val;
            }
            catch (Exception ex)
            {
                // Only the first category name gets the fallback, which stops the recursion after
                // one retry.
                if (CatName == "Processor Information")
                {
                    CatName = "Processor";
                    return GetCpuCounterXP();
                }
            }
            return 100f;
        }

        /// <summary>
        /// Background loop that frees a VLC slot once the machine has been idle for a while. When
        /// the instance count is at or above AppConfig.MaxVlcProcesses and CPU is below 30%, it
        /// samples once a second for up to 300 seconds. If the count never drops below the maximum
        /// and CPU never goes over 30 in that time, VlcInstanceCount is decremented. Example:
        /// maximum 2, count 2, CPU near 10% throughout gives a count of 1 after five minutes.
        /// </summary>
        private void StartCpuWatcherThread()
        {
            _cpuWatcherThreadActive = true;
            _cpuWatcherThread = new Thread(() =>
            {
                while (_cpuWatcherThreadActive)
                {
                    // An XP reading is a boxed float, and the (int)(dynamic) cast converts it at
                    // run time; a plain (int) cast of that object would throw
                    // InvalidCastException.
                    int cpuVal = 0;
                    if (IsWinVistaOrHigher())
                    {
                        cpuVal = (int) GetCpuCounter();
                    }
                    else
                    {
                        cpuVal = (int) (dynamic) GetCpuCounterXP();
                    }

                    // Only nonzero readings are evaluated or followed by the one-second pause.
                    if (cpuVal != 0)
                    {
                        // The count is static on MainWindowModel and is also changed by other
                        // code, so it is read again on every pass of the wait loop.
                        if (MainWindowModel.VlcInstanceCount >= AppConfig.MaxVlcProcesses && cpuVal < 30)
                        {
                            LogHelper.LogMessage("CPU Usage < 30% and # of active processes less or equal than maximum: " +
                                                 AppConfig.MaxVlcProcesses);
                            var interrupted = false;
                            // 300 iterations of a one-second sleep make up the five-minute window
                            // named in the log messages; this inner loop does not check
                            // _cpuWatcherThreadActive.
                            for (int i = 0; i < 300; i++)
                            {
                                Thread.Sleep(1000);
                                if (IsWinVistaOrHigher())
                                {
                                    cpuVal = (int) GetCpuCounter();
                                }
                                else
                                {
                                    cpuVal = (int) (dynamic) GetCpuCounterXP();
                                }
                                if (MainWindowModel.VlcInstanceCount < AppConfig.MaxVlcProcesses)
                                {
                                    interrupted = true;
                                    break;
                                }
                                // The wait begins below 30 but only ends above 30, so a reading of
                                // exactly 30 neither starts nor stops it.
                                if (cpuVal > 30)
                                {
                                    interrupted = true;
                                    break;
                                }

                            }

                            // Reached only when all 300 samples passed without either stop
                            // condition, so one slot is released per full idle window.
                            if (!interrupted)
                            {
                                LogHelper.LogMessage("CPU Usage < 30% and # of active processes less or equal than maximum: " +
                                                     AppConfig.MaxVlcProcesses + " for 5 minutes. Decrementing # of active VLC processes.");
                                MainWindowModel.VlcInstanceCount--;
                            }
                        }
                        Thread.Sleep(1000);
                    }
                }
            });

            _cpuWatcherThread.Start();
        }

        /// <summary>
        /// Only clears the flag and drops the reference. The thread leaves at its next loop check,
        /// which can be up to five minutes later if it is inside the idle wait.
        /// </summary>
        private void stopCPUWatcherThread()
        {
            _cpuWatcherThreadActive = false;
            _cpuWatcherThread = null;
        }

        /// <summary>
        ///     Writes an error to the system log
        /// </summary>
        /// <param name="e">Exception to log</param>
        private static void DumpApplicationCrash(Exception e)
        {
            // The log path is set again here, so these entries go to log.txt in the current
            // working folder.
            LogHelper.LogFileName = ApplicationSettings.Instance.WorkingFolder + "\\log.txt";
            LogHelper.LogMessage("Application failed to start.");
            if (!string.IsNullOrEmpty(e.Message))
                LogHelper.LogMessage(e.Message);

            if (!String.IsNullOrEmpty(e.Message))
                LogHelper.LogMessage(e.Message);

            if (!String.IsNullOrEmpty(e.StackTrace))
                LogHelper.LogMessage(e.StackTrace);

            // Only one level of inner exception is written; deeper nesting is not followed.
            if (e.InnerException != null)
            {
                LogHelper.LogMessage("Inner exception follows");
                if (!String.IsNullOrEmpty(e.InnerException.Message))
                    LogHelper.LogMessage(e.InnerException.Message);

                if (!String.IsNullOrEmpty(e.InnerException.StackTrace))
                    LogHelper.LogMessage(e.InnerException.StackTrace);
            }
        }

        /// <summary>
        /// Asks for three firewall permissions in a chain (the app exe, the mDNS responder exe,
        /// then Bonjour), and each step runs only if the previous one succeeded. If all succeed,
        /// exitFromApp stays false. Otherwise the exe is started again elevated and this instance
        /// shuts down.
        /// </summary>
        private void AdjustFirewallSettings(out bool exitFromApp)
        {
            exitFromApp = false;
            // Each Allow returns false when the rule can't be added, which ends the chain and
            // leads to the elevated relaunch.
            bool allowFirewall = Firewall.Allow(ApplicationSettings.GetApplicationExePath(), VersionHelper.AppName);
            if (allowFirewall)
            {
                allowFirewall = Firewall.Allow(ApplicationSettings.GetMDNSResponderPath(),
                                               VersionHelper.AppName + " Bonjour Service");
            }
            if (allowFirewall)
            {
                allowFirewall = Firewall.AllowBonjour();
            }
            if (allowFirewall)
            {
                // success
                return;
            }

            // the required access rights haven't been given to the app, so let start the application as administrator
            // which is the only way we can set those firewall settings
            var processInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = ApplicationSettings.GetApplicationExePath(),
                Verb = "runas",
                Arguments = "ignoreinstance"
            };
            // Process.Start with the "runas" verb and UseShellExecute raises the elevation prompt;
            // a Win32Exception, as when the user declines the prompt, is caught and this
            // unelevated instance keeps running without the rules.
            try
            {
                Process.Start(processInfo);
                // and since the process has been spawned, we can kill this one...
                Application.Current.Shutdown();
                // Exit ends the process through Environment.Exit, so it does not come back to set
                // exitFromApp; the constructor's own exit path is for the case where it does.
                Exit();
                exitFromApp = true;
            }
            catch (Win32Exception) {}
        }

        /// <summary>
        /// Repaints every settings control from ApplicationSettings and raises the model
        /// notifications for bound values. It only reads the settings, so handlers call it after
        /// each change to keep the window in sync; it also decides visibility for the password,
        /// port, directory and auto-add controls.
        /// </summary>
        private void LoadSettings()
        {
            if (_networkPortCheckboxRefresh)
            {
                checkBoxCustomPort.IsChecked = !ApplicationSettings.Instance.NetworkPortIsDefault;
                _networkPortCheckboxRefresh = false;
            }
            // The password checkbox, and so the password button and public mode box, follow
            // PasswordEmpty; ticking the box only shows the button that opens the password dialog.
            usePasswordCheck.IsChecked = !ApplicationSettings.Instance.PasswordEmpty;
            checkBoxAllowAnonymous.IsChecked = ApplicationSettings.AllowAnonymous;
            passwordButton.Visibility = ApplicationSettings.Instance.PasswordEmpty
                                            ? Visibility.Hidden
                                            : Visibility.Visible;
            resetDirectoryButton.Visibility = ApplicationSettings.Instance.DefaultWorkingFolder
                                                  ? Visibility.Hidden
                                                  : Visibility.Visible;
            buttonChangeWorkingFolder.Visibility = ApplicationSettings.Instance.DefaultWorkingFolder
                                                       ? Visibility.Hidden
                                                       : Visibility.Visible;

            FileGetterCheckbox.IsChecked = ApplicationSettings.Instance.FileGetterEnabled;

            // Public mode is only offered once a password is set, so it stays hidden while
            // PasswordEmpty is true.
            publicModeCheck.Visibility = ApplicationSettings.Instance.PasswordEmpty
                                             ? Visibility.Hidden
                                             : Visibility.Visible;

            publicModeCheck.IsChecked = ApplicationSettings.Instance.PublicMode;
            trayIconCheck.IsChecked = ApplicationSettings.Instance.TrayIcon;
            startAutomatically.IsChecked = ApplicationSettings.StartAutomatically;
            passwordButton.Visibility = (bool) usePasswordCheck.IsChecked ? Visibility.Visible : Visibility.Hidden;
            networkPortButton.Visibility = (bool) checkBoxCustomPort.IsChecked
                                               ? Visibility.Visible
                                               : Visibility.Hidden;
            // Guard for the case where the tray icon hasn't been created yet.
            if (_trayIcon != null)
            {
                _trayIcon.Visible = (bool) trayIconCheck.IsChecked;
            }
            // SetPort and UsedPort stay 0 until StartWebServer fills them. When both are set and
            // differ, e.g. set 5000 and used 5002, the label reads "Port 5000 unavailable,
            // currently using port 5002"; otherwise it shows the port in use.
            if ((NetworkPortDialog.UsedPort != 0) && (NetworkPortDialog.SetPort != 0))
            {
                if (NetworkPortDialog.UsedPort != NetworkPortDialog.SetPort)
                {
                    networkPortLabel.Content = "Port " + NetworkPortDialog.SetPort +
                                               " unavailable, currently using port " +
                                               ApplicationSettings.Instance.NetworkPort;
                }
                else
                {
                    networkPortLabel.Content = "Using port " + ApplicationSettings.Instance.NetworkPort;
                }
            }
            else
            {
                networkPortLabel.Content = "Using port " + ApplicationSettings.Instance.NetworkPort;
            }

            var directoriesVisibility = Visibility.Visible;
            if (!ApplicationSettings.Instance.LimitDirectories)
                directoriesVisibility = Visibility.Hidden;
            // Chained assignment gives all five directory controls one visibility; Hidden rather
            // than Collapsed keeps their layout space while LimitDirectories is off.
            buttonAddDirectory.Visibility = buttonRemoveDirectory.Visibility =
            buttonResetDirectory.Visibility =
                directoriesListBorder.Visibility = directoriesListBox.Visibility = directoriesVisibility;
            checkBoxLimitDirectories.IsChecked = ApplicationSettings.Instance.LimitDirectories;
            autoAddCheckbox.IsChecked = ApplicationSettings.Instance.AddMoviesEnabled;
            // Raised so controls bound to these model properties pick up values that may have
            // changed in the settings.
            _dataContext.Model.OnPropertyChanged("AddMoviesFolder");
            _dataContext.Model.OnPropertyChanged("AddMoviesEnabled");
            _dataContext.Model.OnPropertyChanged("WorkingFolder");
            checkBoxCustomWorkingFolder.IsChecked = !ApplicationSettings.Instance.DefaultWorkingFolder;
            autoAddButton.Visibility = autoAddCheckbox.IsChecked == true
                                           ? Visibility.Visible
                                           : Visibility.Hidden;

            // Only switches to the invalid-folder label; switching back to the normal label
            // happens in the folder-change handlers.
            InvalidWorkingFolderType problemType;
            if (
                !FolderService.IsValidFolder(ApplicationSettings.Instance.WorkingFolder,
                                             out problemType))
            {
                labelInvalidWorkingFolder.Visibility = Visibility.Visible;
                labelWorkingFolder.Visibility = Visibility.Collapsed;
            }
            if (ApplicationSettings.Instance.LimitDirectories)
            {
                labelAllowedDirectories.Visibility = Visibility.Visible;
            }
            else
            {
                labelAllowedDirectories.Visibility = Visibility.Collapsed;
            }
            // true also sets the quality combo's selection from the setting; the combo's own
            // handler passes false.
            LoadConversionSettings(true);
            LoadAudioSettings();
            LoadVideoSettings();

            // Runs on every LoadSettings call, so while the path is longer than 200 characters the
            // warning returns after each settings click.
            if (ApplicationSettings.Instance.WorkingFolder.Length > 200)
            {
                MetroMessageBoxDispatcher.Instance.Show(
                    "The path to your working directory is really long. This can cause problems, so please change it!\n\nYour current working directory path is: " + ApplicationSettings.Instance.WorkingFolder, "Warning", MessageBoxType.OK, this);
            }
        }

        /// <summary>
        /// Copies checkbox states into the settings. The casts from bool? to bool need each
        /// checkbox to hold true or false, not null.
        /// </summary>
        private void SaveSettings()
        {
            // The password flag is the inverse of the checkbox: unticked means PasswordEmpty is
            // true.
            ApplicationSettings.Instance.PasswordEmpty = !(bool) usePasswordCheck.IsChecked;
            ApplicationSettings.Instance.TrayIcon = (bool) trayIconCheck.IsChecked;
            ApplicationSettings.Instance.PublicMode = (bool) publicModeCheck.IsChecked;
            ApplicationSettings.StartAutomatically = (bool) startAutomatically.IsChecked;
            ApplicationSettings.Instance.AddMoviesEnabled = (bool) autoAddCheckbox.IsChecked;
            // Reads StartAutomatically back after setting it; if the stored value differs from the
            // checkbox, the autostart change didn't take effect and the user is told.
            if (ApplicationSettings.StartAutomatically != (bool) startAutomatically.IsChecked)
            {
                MetroMessageBoxDispatcher.Instance.Show(
                    "Could not set the app to autostart because of your security settings. This is most often caused by anti-virus software.",
                    "Autostart", MessageBoxType.OK, this);
            }

            // The custom-folder checkbox maps inversely to DefaultWorkingFolder, the same
            // inversion LoadSettings uses when filling it.
            ApplicationSettings.Instance.DefaultWorkingFolder = !(bool) checkBoxCustomWorkingFolder.IsChecked;
        }

        private void NetworkPortButtonClick(object sender, RoutedEventArgs e)
        {
            Window networkPortDialog = new NetworkPortDialog();
            networkPortDialog.Owner = this;
            networkPortDialog.ShowDialog();
            // Sets the refresh flag so LoadSettings resyncs the custom-port checkbox with whatever
            // the dialog saved.
            _networkPortCheckboxRefresh = true;
            LoadSettings();
        }

        /// <summary>
        /// Turning Topmost on and then off raises the window over other applications without
        /// leaving it pinned there; errors from Show or Focus are ignored.
        /// </summary>
        public void BringToTop()
        {
            Topmost = true;
            try
            {
                Show();
                Focus();
            }
            catch
            {
                //  ignored
            }
            // un-set the topmost flag so we don't stay on top of everything.
            Topmost = false;
        }

        #region Shutdown

        private void OnNotifyDoubleClick(object sender, EventArgs e)
        {
            BringToTop();
        }

        /// <summary>
        /// Final shutdown: hides and disposes the tray icon, stops the HTTP server, saves settings,
        /// aborts the movie status threads, stops queue checks and the model thread, then ends the
        /// process with exit code 0. It does not clear the watcher flags; OnExit does that before
        /// calling it.
        /// </summary>
        private void Exit()
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            // The server stops before the settings are saved.
            WebServer.Instance.StopServer();
            ApplicationSettings.SaveSettings();

            // Stop all movie status threads
            foreach (Thread moviesStatusThread in MainWindowModel.movieStatusThreads)
            {
                // Each abort is wrapped on its own, so one thread that can't be aborted doesn't
                // stop the rest from being tried.
                try
                {
                    moviesStatusThread.Abort();
                }
                catch
                {
                //ignore, could already be finished.
                }
            }

            QueueService.StopChecks();
            _dataContext.Model.StopThread();
            // Environment.Exit ends every remaining thread, including foreground ones like the
            // watchers, so nothing after this runs.
            Environment.Exit(0);
        }

        /// <summary>
        /// Clears the loop flags of the import, network, export and CPU threads before Exit;
        /// Environment.Exit then ends any that are still sleeping.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            StopImportThread();
            StopNetworkWatcherThread();
            StopExportThread();
            stopCPUWatcherThread();
            Exit();
        }

        private void OnConfigureClick(object sender, EventArgs e)
        {
            BringToTop();
        }

        #endregion

        #region  settings events

        private void PasswordButtonClick(object sender, RoutedEventArgs e)
        {
            Window passwordDialog = new PasswordDialog();
            passwordDialog.Owner = this;
            passwordDialog.ShowDialog();
            LoadSettings();
        }

        private void StartAutomaticallyClick(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            LoadSettings();
        }

        /// <summary>
        /// The Bonjour advertisement depends on "password set and public mode on" taken together,
        /// and it is redone only when that combined value changes. Example: password on and public
        /// mode on gives true; unticking the password makes it false, so the service is
        /// deadvertised and registered again.
        /// </summary>
        private void UsePasswordCheckClick(object sender, RoutedEventArgs e)
        {
            bool originalState = !ApplicationSettings.Instance.PasswordEmpty &&
                                 ApplicationSettings.Instance.PublicMode;
            SaveSettings();
            LoadSettings();
            bool newState = !ApplicationSettings.Instance.PasswordEmpty && ApplicationSettings.Instance.PublicMode;
            if (originalState != newState)
            {
                BonjourService.Instance.Deadvertise();
                WebServer._instance.RegisterBonjour();
            }
        }

        /// <summary>
        /// All hyperlinks in the window share this handler. Two fixed URIs act as commands, one
        /// opening the log file and one sending a bug report; any other link opens in the browser.
        /// </summary>
        private void HyperlinkClick(object sender, RoutedEventArgs e)
        {
            var link = sender as Hyperlink;
            if (link == null)
                return;

            // Compares the whole URI string, so the text must match exactly, trailing slash
            // included.
            if (link.NavigateUri.ToString() == "http://log.hobbyist/")
            {
                try
                {
                    Process.Start(LogHelper.LogFileName);
                }
                catch (Exception ex)
                {
                    MetroMessageBoxDispatcher.Instance.Show("Couldn't open the log file.", VersionHelper.AppName, MessageBoxType.OK,
                                                            this);
                }
            }
            else if (link.NavigateUri.ToString() == "http://report.hobbyist/")
            {
                // The user is told first, then the last lines of the log are gathered and passed
                // to the NBug crash reporter.
                MetroMessageBoxDispatcher.Instance.Show(
                    "A bug report window will now open that will let you send your application log to our bug-tracking server.",
                    VersionHelper.AppName, MessageBoxType.OK, this);
                var logText = "";
                try
                {
                    // get the logfile, grab 100 lines of it, send it to the crash report
                    List<string> lines = File.ReadAllLines(LogHelper.LogFileName).ToList();
                    // Keeps only the tail: a 250-line log skips the first 150 and sends the last
                    // 100, joined with the platform newline.
                    if (lines.Count() > 100)
                    {
                        lines = lines.Skip(lines.Count() - 100).ToList();
                    }
                    foreach (string currentLine in lines)
                    {
                        if (logText.Length > 0)
                            logText += Environment.NewLine;
                        logText += currentLine;
                    }
                }
                catch
                {
                    // ignored
                }
                // If the log can't be read, logText stays empty and the report is still sent.
                Handler.LogText = logText;
                // A made-up exception opens NBug's report window; false marks it as not
                // terminating, so the app keeps running.
                Handler.UnhandledException(sender, new UnhandledExceptionEventArgs(new Exception("UserGeneratedException"), false));
            }
            else
            {
                // Any other link goes to the browser helper with its full URI.
                BrowserHelper.OpenURL(link.NavigateUri.ToString());
            }
        }

        #endregion

        private void TrayIconCheckClick(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            LoadSettings();
        }

        /// <summary>
        /// Closing only hides the window and cancels the close, so the app stays alive in the tray;
        /// only the tray's exit entry, through OnExit, ends it.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            try
            {
                Hide();
                e.Cancel = true;
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// Finalizer, which runs on the finalizer thread: stops the movie list thread's loop flag
        /// and removes the tray icon; every exception is swallowed.
        /// </summary>
        ~MainWindow()
        {
            try
            {
                if (MovieListThread.ThreadActive == true)
                {
                    MovieListThread.ThreadActive = false;
                }
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Opens a connection-help page built by the shared helper for this app and its current
        /// network port.
        /// </summary>
        private void ButtonConnectionHelpClick(object sender, RoutedEventArgs e)
        {
            BrowserHelper.OpenURL(Hobbyist_Core.ConnectionHelpRequestHelper.ConnectionHelpString("vlcstreamer", ApplicationSettings.Instance.NetworkPort));
        }

        #region Working Directory
        /// <summary>
        /// SaveSettings runs first so DefaultWorkingFolder already reflects the checkbox. When
        /// switching back to the default folder it is validated; if invalid, the checkbox is ticked
        /// again, the reason is shown and the chooser opens. The log path and bindings are
        /// refreshed at the end.
        /// </summary>
        private void CheckBoxCustomWorkingFolderClick(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            if (ApplicationSettings.Instance.DefaultWorkingFolder)
            {
                InvalidWorkingFolderType problemType;
                if (!FolderService.IsValidFolder(ApplicationSettings.Instance.WorkingFolder, out problemType))
                {
                    // Ticking the box again keeps the UI in custom-folder mode, since the default
                    // location can't be used.
                    checkBoxCustomWorkingFolder.IsChecked = true;
                    string message;
                    if (problemType == InvalidWorkingFolderType.network)
                    {
                        message = "Unfortunately, VLC Streamer can't use that working folder as it is a network folder.";
                    }
                    else if (problemType == InvalidWorkingFolderType.access_denied)
                    {
                        message = "You do not have write permissions in this folder.";
                    }
                    else
                    {
                        message = "Unfortunately, VLC Streamer can't use that working folder as it has a ";
                        switch (problemType)
                        {
                            case InvalidWorkingFolderType.left_parenthesis:
                                message += "{";
                                break;
                            case InvalidWorkingFolderType.right_parenthesis:
                                message += "}";
                                break;
                            case InvalidWorkingFolderType.apostroph:
                                message += "'";
                                break;
                            case InvalidWorkingFolderType.comma:
                                message += ",";
                                break;
                        }
                        message += " character in the path.\n\n";
                        message += "The full path you selected was " + ApplicationSettings.Instance.WorkingFolder;
                    }

                    MetroMessageBoxDispatcher.Instance.Show(message, "Problem with directory", MessageBoxType.OK, this);
                    ChangeWorkingFolder();
                    return;
                }
                labelInvalidWorkingFolder.Visibility = Visibility.Hidden;
                labelWorkingFolder.Visibility = Visibility.Visible;
            }
            // The log file follows the working folder, so the path is rebuilt after any possible
            // folder change.
            LogHelper.LogFileName = ApplicationSettings.Instance.WorkingFolder + "\\log.txt";
            _dataContext.Model.OnPropertyChanged("WorkingFolder");
            LoadSettings();
        }

        /// <summary>
        /// Lets the user pick a new working folder. Each rejection (a network path or a failed
        /// IsValidFolder check) shows a message and calls this method again, so the dialog keeps
        /// reopening until a valid folder is chosen or Cancel is pressed. Cancel changes nothing.
        /// </summary>
        private void ChangeWorkingFolder()
        {
            LogHelper.LogMessage("Working folder change: opening folder select dialog...");
            var folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.SelectedPath = ApplicationSettings.Instance.WorkingFolder;
            folderBrowserDialog.Description = "Select a location where VLC Streamer can store converted movies:";
            System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();
            // Cancel returns without touching the settings, ending the recursion.
            if (result != System.Windows.Forms.DialogResult.OK)
                return;
            // Network paths are caught here, before IsValidFolder, with their own message about
            // VLC and mapped drive letters.
            if (FolderService.IsNetworkFolder(folderBrowserDialog.SelectedPath))
            {
                LogHelper.LogMessage("Working folder change: network dialog was selected");
                MetroMessageBoxDispatcher.Instance.Show(
                    "Network paths are not supported by VLC player. You should select a local drive or a network drive mapped to a drive letter for a working folder.",
                    VersionHelper.AppName, MessageBoxType.OK, this);
                // The recursive call reopens the dialog; each rejection adds one level to the
                // stack.
                ChangeWorkingFolder();
                return;
            }
            InvalidWorkingFolderType problemType;
            // Validates the chosen path, not the current setting, so the message names the path
            // the user just picked.
            if (!FolderService.IsValidFolder(folderBrowserDialog.SelectedPath, out problemType))
            {
                string message;
                if (problemType == InvalidWorkingFolderType.network)
                {
                    message = "Unfortunately, VLC Streamer can't use that working folder as it is a network folder.";
                }
                else if (problemType == InvalidWorkingFolderType.access_denied)
                {
                    message = "You do not have write permissions in this folder.";
                }
                else
                {
                    message = "Unfortunately, VLC Streamer can't use that working folder as it has a ";
                    switch (problemType)
                    {
                        case InvalidWorkingFolderType.left_parenthesis:
                            message += "{";
                            break;
                        case InvalidWorkingFolderType.right_parenthesis:
                            message += "}";
                            break;
                        case InvalidWorkingFolderType.apostroph:
                            message += "'";
                            break;
                        case InvalidWorkingFolderType.comma:
                            message += ",";
                            break;
                    }
                    message += " character in the path.\n\n";
                    message += "The full path you selected was " + folderBrowserDialog.SelectedPath;
                }
                LogHelper.LogMessage("Working folder change: problem with selection: " + message);
                MetroMessageBoxDispatcher.Instance.Show(message, "Problem with directory", MessageBoxType.OK, this);
                ChangeWorkingFolder();
                return;
            }
            labelInvalidWorkingFolder.Visibility = Visibility.Hidden;
            labelWorkingFolder.Visibility = Visibility.Visible;
            // This first assignment still uses the old folder, so the success entry goes to the
            // old log; the assignment after the update points later logging at the new folder's
            // log.txt.
            LogHelper.LogFileName = ApplicationSettings.Instance.WorkingFolder + "\\log.txt";
            LogHelper.LogMessage("Working folder change: changed successfully");
            // Choosing any folder here turns custom-folder mode on, even if the user picked the
            // default location.
            ApplicationSettings.Instance.DefaultWorkingFolder = false;
            ApplicationSettings.Instance.WorkingFolder = folderBrowserDialog.SelectedPath;
            LogHelper.LogFileName = ApplicationSettings.Instance.WorkingFolder + "\\log.txt";
            _dataContext.Model.OnPropertyChanged("WorkingFolder");
        }

        #endregion

        private void ButtonChangeWorkingFolderClick(object sender, RoutedEventArgs e)
        {
            ChangeWorkingFolder();
        }
        #region Custom Port
        /// <summary>
        /// Unticking restores the default port and flags the checkbox for resync; ticking changes
        /// no settings here. SaveNetworkPort then applies the port, and SaveSettings and
        /// LoadSettings bring the other controls up to date.
        /// </summary>
        private void CheckBoxCustomPortClick(object sender, RoutedEventArgs e)
        {
            // ! on a bool? gives null for null, and the bool cast then throws, so the checkbox is
            // expected to be two-state.
            if ((bool)!checkBoxCustomPort.IsChecked)
            {
                ApplicationSettings.Instance.NetworkPortIsDefault = true;
                ApplicationSettings.Instance.NetworkPort = ApplicationSettings.DefaultNetworkPort;
                _networkPortCheckboxRefresh = true;
            }
            NetworkPortDialog.SaveNetworkPort(this);
            SaveSettings();
            LoadSettings();
        }

        #endregion

        /// <summary>
        /// Delete removes the selected queue items after a confirmation. Ctrl+L shows the hidden
        /// send-log link, and Modifiers must equal Control exactly, so Ctrl+Shift+L does nothing.
        /// </summary>
        private void WindowKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                DeleteMovies();
            }
            else
            {
                if ((Keyboard.Modifiers == ModifierKeys.Control) && (e.Key == Key.L))
                {
                    textBlockSendLog.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Raised by MovieListThread, possibly off the UI thread; BeginInvoke queues UpdateMovies
        /// on the dispatcher without blocking the caller.
        /// </summary>
        private void MovieListUpdated()
        {
            Dispatcher.BeginInvoke(new Action(() =>
                         {
                             _dataContext.Model.UpdateMovies();
                         }));
        }

        #region Allowed files and Anonymous Access
        /// <summary>
        /// Adds a folder to the list of allowed directories, kept both in LimitDirectoriesList and
        /// in the view model's list.
        /// </summary>
        private void ButtonAddDirectoryClick(object sender, RoutedEventArgs e)
        {
            var dialog = new FolderBrowserDialog();
            dialog.Description = "Select a folder to allow browsing movies in:";
            // The dialog result isn't checked; an empty SelectedPath is how Cancel is detected.
            dialog.ShowDialog();
            // cancel was pressed
            if (dialog.SelectedPath.Length == 0)
                return;
            // add the path to our current list if it isn't already there
            var listOfDirs = ApplicationSettings.Instance.LimitDirectoriesList;
            if (listOfDirs != null)
            {
                // Duplicates are found by exact string comparison, so "C:\Movies" and "c:\movies\"
                // count as different entries.
                if (listOfDirs.Cast<string>().Any(dir => dir == dialog.SelectedPath))
                    // dir is already in the directory list
                    return;
            }
            // A missing collection in the settings is created on the first add.
            if (listOfDirs == null)
                listOfDirs = new StringCollection();
            listOfDirs.Add(dialog.SelectedPath);
            ApplicationSettings.Instance.LimitDirectoriesList = listOfDirs;
            _dataContext.AddLimitDirectory(dialog.SelectedPath);
            // Selects the new entry, which AddLimitDirectory places last in the list box.
            directoriesListBox.SelectedIndex = directoriesListBox.Items.Count-1;
            _dataContext.Model.OnPropertyChanged("LimitDirectories");
        }

        /// <summary>
        /// Removes the selected directory from the view model and from the settings. With nothing
        /// selected, currentDir is null; any exception from the removal is swallowed, and the list
        /// is still written back.
        /// </summary>
        private void ButtonRemoveDirectoryClick(object sender, RoutedEventArgs e)
        {
            var listOfDirs = ApplicationSettings.Instance.LimitDirectoriesList;
            try
            {
                var currentDir = directoriesListBox.SelectedItem as string;
                _dataContext.RemoveLimitDirectory(currentDir);
                listOfDirs.Remove(currentDir);
            }
            catch
            {
                // ignored
            }
            // Written back even when removal failed, so the setting is reassigned either way.
            ApplicationSettings.Instance.LimitDirectoriesList = listOfDirs;
            _dataContext.Model.OnPropertyChanged("LimitDirectories");
        }

        /// <summary>
        /// Replaces the allowed list with a single entry, the default home folder, in both the
        /// settings collection and the view model.
        /// </summary>
        private void ButtonResetDirectoryClick(object sender, RoutedEventArgs e)
        {
            var listOfDirs = ApplicationSettings.Instance.LimitDirectoriesList;
            listOfDirs.Clear();
            // Clear and Add run on the collection read from the settings, so a null
            // LimitDirectoriesList throws here.
            listOfDirs.Add(BrowseHandler.GetDefaultHomeFolder());
            _dataContext.ClearLimitDirectories();
            _dataContext.AddLimitDirectory(BrowseHandler.GetDefaultHomeFolder());
            ApplicationSettings.Instance.LimitDirectoriesList = listOfDirs;
            _dataContext.Model.OnPropertyChanged("LimitDirectories");
        }

        /// <summary>
        /// LoadSettings shows or hides the directory buttons, list and label to match the new
        /// value.
        /// </summary>
        private void CheckBoxLimitDirectoriesClick(object sender, RoutedEventArgs e)
        {
            ApplicationSettings.Instance.LimitDirectories = checkBoxLimitDirectories.IsChecked == true;
            LoadSettings();
        }

        /// <summary>
        /// AllowAnonymous is a static setting, also passed to the launch log calls.
        /// </summary>
        private void CheckBoxAllowAnonymousClick(object sender, RoutedEventArgs e)
        {
            ApplicationSettings.AllowAnonymous = checkBoxAllowAnonymous.IsChecked == true;
            LoadSettings();
        }
        #endregion

        /// <summary>
        /// Filters typed text so only integers get in. The new fragment must parse as an int, and
        /// if the control's current text isn't already an integer every new input is refused.
        /// Example: "12" then typing "a" fails int.Parse("a") and is marked handled; a lone "-"
        /// fails as well.
        /// </summary>
        private void NumbersOnlyPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // get the current value in the control
                string currentValue = "";
                // Covers the editable width combo and the bitrate text boxes; any other sender
                // throws a NullReferenceException, which the outer catch turns into rejected
                // input.
                if (sender is ComboBox)
                {
                    currentValue = (sender as ComboBox).Text; 

                }
                else
                {
                    currentValue = (sender as TextBox).Text; 
                }

                // if the control currently contains a value, make sure it can be parsed to an int
                if (currentValue.Length > 0)
                {
                    // Each keystroke is checked on its own, so "1" then "2" passes as two digits
                    // even though the combined text is never parsed here.
                    try
                    {
                        // check to see if the existing value in the control can be parsed as a number
                        int.Parse(currentValue);
                    }
                    catch
                    {
                        // we're in some weird state, so make the entry handled, effectively stopping any new values
                        e.Handled = true;
                        return;
                    }
                }

                // check to see if the new value can be parsed - if an exception is thrown, we know this is invalid input and can cancel it
                int.Parse(e.Text);
            }
            catch
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Maps the stored width to the combo: 480, 640, 960 and 1280 select items 0 to 3, and 0
        /// selects item 4, the reverse of VideoWidthCombobox_OnSelectionChanged. Any other width is
        /// written as free text.
        /// </summary>
        private void LoadVideoSettings()
        {
            var width = ApplicationSettings.Instance.VideoWidth;
            switch (width)
            {
                case 0:
                    videoWidthCombobox.SelectedIndex = 4;
                    break;
                case 480:
                    videoWidthCombobox.SelectedIndex = 0;
                    break;
                case 640:
                    videoWidthCombobox.SelectedIndex = 1;
                    break;
                case 960:
                    videoWidthCombobox.SelectedIndex = 2;
                    break;
                case 1280:
                    videoWidthCombobox.SelectedIndex = 3;
                    break;
                // A custom width such as 720 appears as typed text with no item selected.
                default:
                    videoWidthCombobox.Text = ApplicationSettings.Instance.VideoWidth.ToString();
                    break;
            }
            textBoxVideoBitrate.Text = ApplicationSettings.Instance.VideoBitrate.ToString();

        }

        private void LoadAudioSettings()
        {
            textBoxAudioBitrate.Text = ApplicationSettings.Instance.AudioBitrate.ToString();
        }

        /// <summary>
        /// The custom width and bitrate controls are visible only while ConversionSetting is
        /// Custom. The combo's SelectedIndex is the enum value cast to int, so the combo items must
        /// stay in the enum's order.
        /// </summary>
        private void LoadConversionSettings(bool changeComboboxSelection)
        {
            Visibility customVisibility = ApplicationSettings.Instance.ConversionSetting == ConversionQualitySelection.Custom ? Visibility.Visible : Visibility.Collapsed;

            // Chained assignment gives the eight custom-quality controls one visibility; Collapsed
            // removes them from the layout.
            videoWidthCombobox.Visibility = textBoxVideoBitrate.Visibility = labelVideoWidth.Visibility =
            labelVideoBitrate.Visibility = labelVideoBitrateKbs.Visibility = labelAudioKbs.Visibility =
            labelAudioBitrate.Visibility = textBoxAudioBitrate.Visibility = customVisibility;

            // The combo's own SelectionChanged passes false, so setting SelectedIndex here doesn't
            // fire that handler again and loop.
            if (!changeComboboxSelection)
            {
                return;
            }

            // When we select qualitybased on a qualityvalue, it creates a loop being trigered again and again...
            comboBoxConversionQuality.SelectedIndex = (int)ApplicationSettings.Instance.ConversionSetting;
            comboBoxConversionQuality.UpdateLayout();
        }

        /// <summary>
        /// Drag-and-drop onto the window. Only files that MovieUtils recognises as movies are
        /// queued, in path order, and queue checks stay paused while they are added.
        /// </summary>
        private void DropHandler(object sender, DragEventArgs e)
        {
            // Uses the Windows Forms FileDrop format name; data that isn't a file drop gives null
            // and the drop is ignored.
            var filenames = (string[])e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop);

            if (filenames == null)
                return;
            // Pausing first lets every dropped file be created before the queue thread restarts
            // and looks at them.
            QueueService.PauseQueueChecks();

            // Sorting by full path makes the queue order alphabetical; addToQueue true passes the
            // queue flag on to Create for dropped files.
            foreach (var file in filenames.Where(MovieUtils.IsMovieFile).OrderBy(x => x))
                AddMovie(file, true);

            QueueService.StartThread();
        }

        /// <summary>
        /// Queues a DVD folder as a dvdsimple input; a folder counts as a DVD when it contains
        /// AUDIO_TS or VIDEO_TS.
        /// </summary>
        private void ButtonAddDVDClick(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new VistaFolderBrowserDialog();
            folderBrowserDialog.Description = "Select a DVD folder.";
            folderBrowserDialog.UseDescriptionForTitle = true;
            // The result isn't checked; an empty SelectedPath means nothing was chosen.
            folderBrowserDialog.ShowDialog(this);
            if (!string.IsNullOrEmpty(folderBrowserDialog.SelectedPath))
            {
                var dvdFolder = folderBrowserDialog.SelectedPath;
                if (!Directory.Exists(dvdFolder + "\\AUDIO_TS") && !Directory.Exists(dvdFolder + "\\VIDEO_TS"))
                {
                    MetroMessageBoxDispatcher.Instance.Show("This doesn't look like a DVD folder", "Error", MessageBoxType.OK, this);
                    return;
                }
                QueueService.PauseQueueChecks();
                AddMovie("dvdsimple:///" + dvdFolder.Replace("\\", "/"), false);
                QueueService.StartThread();
            }
        }

        /// <summary>
        /// File dialog filter built from MovieUtils.MovieTypes. With types mp4 and mkv it reads
        /// "Movies|*.mp4;*.mkv;", ending in a semicolon.
        /// </summary>
        public static string MovieFileOpenFilter
        {
            get {
                return MovieUtils.MovieTypes.Aggregate("Movies|", (current, movieType) => current + "*." + movieType + ";");
            }
        }

        /// <summary>
        /// Queues one movie picked in a file dialog; Cancel returns before anything changes.
        /// </summary>
        private void ButtonAddMoviesClick(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
                                 {
                                     Title = "Add movie",
                                     Filter = MovieFileOpenFilter,
                                     InitialDirectory = BrowseHandler.GetDefaultAddMoviesFolder()
                                 };
            System.Windows.Forms.DialogResult result = openFileDialog.ShowDialog();

            if (result != System.Windows.Forms.DialogResult.OK)
                return;
            var folderName = Path.GetDirectoryName(openFileDialog.FileName);
            // Stores the file's folder in AddMoviesFolder, the same setting SelectAddFolder uses
            // for the monitored auto-add folder.
            ApplicationSettings.Instance.AddMoviesFolder = folderName;

            QueueService.PauseQueueChecks();
            AddMovie(openFileDialog.FileName);
            QueueService.StartThread();
        }

        /// <summary>
        /// Turns a file name into a create command for the model. It fills the VLC sout template
        /// from the current quality values, adds date, width, segment and keyframe fields, then
        /// adds optional subtitle, speed and audio-language options from the settings. Errors from
        /// Create are shown to the user.
        /// </summary>
        public void AddMovie(string fileName, bool addToQueue = false)
        {
            ConversionQualityValue quality = ConversionQualityService.Value;
            string audioBitrate = quality.AudioQuality.Bitrate.ToString();
            string videoBitrate = quality.VideoQuality.Bitrate.ToString();
            string keyframe = quality.VideoQuality.Keyframe.ToString();
            string width = quality.VideoQuality.Width.ToString();
            // Replaces the ###keyint###, ###width###, ###vb### and ###ab### placeholders, then
            // drops "width=0,", so a width of 0 leaves the width option out of the sout chain.
            string sout = MainWindowModel.SoutTemplate.Replace("###keyint###", keyframe).Replace("###width###", width).Replace("###vb###", videoBitrate).Replace("###ab###", audioBitrate).Replace("width=0,", "");
            // The format's zzz gives a UTC offset with a colon, such as +02:00.
            string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
            var offsetColonIndex = date.LastIndexOf(":");
            // Cuts out the last colon, the one inside the offset, so +02:00 becomes +0200.
            date = date.Substring(0, offsetColonIndex) + date.Substring(offsetColonIndex + 1);

            // if this is an iso file, we need to add the extra bit to get VLC to read it
            if (Path.GetExtension(fileName) == ".iso")
                fileName = "dvdsimple:///" + fileName;

            // The date, width and keyframe values sent here are the same strings that were put
            // into the sout.
            var queryParameters = new Dictionary<string, string>()
            {
                {"command", "create"},
                {"file", fileName},
                {"date", date},
                {"width", width},
                {"seglen", "10"},
                {"type", "file"},
                {"keyframe", keyframe},
                {"sout", sout},
                {"createdOnDesktop", "1"}
            };
            ConfigService.ReadCurrentConfig();
            // Subtitle encoding and language are only sent while ShowSubtitles is on and the
            // setting is non-empty.
            if ((ApplicationSettings.Instance.SubtitleEncoding.Length > 0) && ApplicationSettings.Instance.ShowSubtitles)
            {
                queryParameters.Add("--subsdec-encoding", ApplicationSettings.Instance.SubtitleEncoding);
            }
            // Speed is only set while adjustment is on and the rate differs from 1.0 by more than
            // EPSILON.
            if (ApplicationSettings.Instance.SpeedAdjustmentOn && Math.Abs(ApplicationSettings.Instance.SpeedAdjustment - 1.0) > EPSILON)
            {
                // The en-US culture makes the decimal separator a dot whatever the system culture
                // is, with two decimals: 1.5 becomes "1.50".
                queryParameters.Add("--rate", string.Format(CultureInfo.GetCultureInfo("en-US"), "{0:0.00}", ApplicationSettings.Instance.SpeedAdjustment));
                queryParameters.Add("--no-audio-time-stretch", "");
            } 
            if ((ApplicationSettings.Instance.SubtitleLanguage.Length > 0) && ApplicationSettings.Instance.ShowSubtitles)
            {
                // Adds ",any" after the chosen language inside quotes, e.g. "eng,any".
                queryParameters.Add("--sub-language", "\"" + ApplicationSettings.Instance.SubtitleLanguage + ",any\"");
            }
            if (ApplicationSettings.Instance.AudioLanguage.Length > 0)
            {
                queryParameters.Add("--audio-language", '"' + ApplicationSettings.Instance.AudioLanguage + '"');
            }

            try
            {
                // Exceptions from Create are reported in a message box; an
                // InvalidOperationException raised while showing that box is ignored.
                _dataContext.Model.Create(queryParameters, true, false, false, true, addToQueue);
            }
            catch (Exception error)
            {
                try
                {
                    MetroMessageBoxDispatcher.Instance.Show(
                        "There was a problem adding movie. Error message says: " + error.Message, "VLC Streamer",
                        MessageBoxType.OK, this);
                }
                catch (InvalidOperationException mboxError)
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Runs on every key release. Text that doesn't parse, or parses to zero or less, stores
        /// the default video bitrate instead: "", "abc" and "-5" all give the default.
        /// </summary>
        private void TextBoxVideoBitrateKeyUp(object sender, KeyEventArgs e)
        {
            int intVideoBitrate;
            try
            {
                intVideoBitrate = int.Parse(textBoxVideoBitrate.Text);
            }
            catch
            {
                intVideoBitrate = 0;
            }
            // An out-of-range value falls back to VideoQualityService's default rather than being
            // saved as typed.
            if (intVideoBitrate <= 0)
                intVideoBitrate = VideoQualityService.GetDefaultValue().Bitrate;
            ApplicationSettings.Instance.VideoBitrate = intVideoBitrate;
        }

        /// <summary>
        /// Same rule as the video bitrate: unparsable or non-positive text stores
        /// AudioQualityService's default bitrate.
        /// </summary>
        private void TextBoxAudioBitrateKeyUp(object sender, KeyEventArgs e)
        {
            int intAudioBitrate;
            try
            {
                intAudioBitrate = int.Parse(textBoxAudioBitrate.Text);
            }
            catch
            {
                intAudioBitrate = 0;
            }
            if (intAudioBitrate <= 0)
                intAudioBitrate = AudioQualityService.GetDefaultValue().Bitrate;
            ApplicationSettings.Instance.AudioBitrate = intAudioBitrate;
        }

        /// <summary>
        /// Stores the selected index as the quality enum, then only refreshes the custom-control
        /// visibility.
        /// </summary>
        private void ComboBoxConversionQualitySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var source = sender as ComboBox;
            // The cast relies on the combo items being in enum order; index -1 (no selection)
            // would be stored as -1.
            ApplicationSettings.Instance.ConversionSetting = (ConversionQualitySelection)source.SelectedIndex;
            LoadConversionSettings(false);
        }

        /// <summary>
        /// Asks before resetting; only Yes resets the settings and repaints the window.
        /// </summary>
        private void ResetButtonClick(object sender, RoutedEventArgs e)
        {
            if (MetroMessageBoxDispatcher.Instance.Show("Do you really want to revert to default settings?", VersionHelper.AppName, MessageBoxType.YesNo, this) == MessageBoxAnswer.Yes)
            {
                // Set before ResetSettings so LoadSettings also resets the custom-port checkbox
                // from the restored default.
                _networkPortCheckboxRefresh = true;
                ApplicationSettings.Instance.ResetSettings();
                LoadSettings();
            }
        }

        private void ButtonOpenWorkingFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                FileService.OpenRootFolder();
            }
            catch (Exception ex)
            {
                MetroMessageBoxDispatcher.Instance.Show("Couldn't launch Explorer - looks like you have a serious Windows installation problem.", "Error", MessageBoxType.OK, this);
            }
        }

        /// <summary>
        /// Points the working folder back at the default site root, moves the log file with it and
        /// refreshes the window.
        /// </summary>
        private void ButtonResetWorkingFolderClick(object sender, RoutedEventArgs e)
        {
            // Only WorkingFolder changes; the DefaultWorkingFolder flag is left as it was.
            ApplicationSettings.Instance.WorkingFolder = FileService.GetDefaultSiteRootPath();
            LogHelper.LogFileName = ApplicationSettings.Instance.WorkingFolder + "\\log.txt";
            LoadSettings();
            _dataContext.Model.OnPropertyChanged("WorkingFolder");
        }

        private void CheckForUpdatesButtonClick(object sender, RoutedEventArgs e)
        {
            VersionHelper.CheckForUpdates(true);
        }

        /// <summary>
        ///     Creates a welcome window for first time users, explaining the benefits of the app
        ///     and offers buttons for learning how to connect their devices.
        /// </summary>
        private void ShowIntroductionButtonClick(object sender, RoutedEventArgs e)
        {
            Window introduction = new Introduction();
            introduction.Owner = this;
            introduction.ShowDialog();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Window advancedSettings = new AdvancedSettings();
            advancedSettings.Owner = this;
            advancedSettings.ShowDialog();
        }

        /// <summary>
        /// Toggles export. If an export is running, the button cancels it. Otherwise the user picks
        /// a drive, a TransferMovies folder is created on it if missing, and the export thread
        /// starts.
        /// </summary>
        private void ButtonExportMovies(object sender, RoutedEventArgs e)
        {
            // Cancelling clears both settings and restores the button text; StopExportThread only
            // clears the thread's flag.
            if(ApplicationSettings.Instance.ExportMoviesActive)
            {
                ApplicationSettings.Instance.ExportMoviesActive = false;
                ApplicationSettings.Instance.ExportDrive = "";
                ExportProgress.Visibility = Visibility.Collapsed;
                ButtonContent.Content = "Export movies";
                StopExportThread();
                return;
            }
            // The chosen drive is read from the static DriveSelectDialog.SelectedDrive after the
            // dialog closes.
            Window dialog = new DriveSelectDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
            // Cancelled: no drive, so nothing is created or started.
            if (String.IsNullOrEmpty(DriveSelectDialog.SelectedDrive))
            {
                return;
            }

            // SelectedDrive is joined directly, so it must end with a separator: "E:\" gives
            // "E:\TransferMovies".
            var transferDir = DriveSelectDialog.SelectedDrive + "TransferMovies";

            if(!System.IO.Directory.Exists(transferDir))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(transferDir);
                }
                catch
                {
                    MetroMessageBoxDispatcher.Instance.Show("Could not create a folder for movies on this drive.", "Skyflix Converter", MessageBoxType.OK, this);
                    return;
                }
            }
            // Active state and drive are saved before the thread starts; the thread reads
            // ExportDrive on every copy.
            ApplicationSettings.Instance.ExportMoviesActive = true;
            ApplicationSettings.Instance.ExportDrive = DriveSelectDialog.SelectedDrive;
            ButtonContent.Content = "Cancel movie export";
            startExportThread();
        }

        
        /// <summary>
        /// Copies a folder's files into the destination, overwriting existing files, and recurses
        /// into subfolders when copySubDirs is true; the destination and each subfolder are created
        /// as needed.
        /// </summary>
        static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            // Subfolders are listed before the Exists check, so a missing source already throws
            // from GetDirectories.
            DirectoryInfo[] dirs = dir.GetDirectories();
            
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }
            
            // If the destination directory doesn't exist, create it.       
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // true overwrites, so a copy interrupted earlier can be redone over its partial
                // files.
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
        
        /// <summary>
        /// Names of movies already exported or already marked on the drive during this export;
        /// reset at each start so a new drive is checked from scratch.
        /// </summary>
        List<string> copiedMovies = new List<string>();
        /// <summary>
        /// Loop flag of the export thread; StopExportThread clears it and the thread ends after its
        /// current pass and sleep.
        /// </summary>
        bool exportThreadRunning;
        Thread exportThread;
            /// <summary>
            /// Polls every 10 seconds. Each movie with status "complete" that isn't in copiedMovies
            /// has its folder copied from the working folder to TransferMovies on the export drive,
            /// and an exportComplete marker file is written afterwards. A movie whose marker
            /// already exists is only recorded, so a copy without a marker is redone on the next
            /// pass.
            /// </summary>
            private void startExportThread()
                {
                    copiedMovies = new List<string>();
                    LblMovieNowExporting.Content = "";

                    exportThreadRunning = true;
                    exportThread = new Thread(() =>
                    {
                        while (exportThreadRunning)
                        {
                            // The movie list is fetched fresh on each pass, so movies that finish
                            // later are picked up.
                            foreach (var movie in MovieListThread.GetMovies().movies)
                            {
                                if (!copiedMovies.Contains(movie.name))
                                {
                                    // Only finished conversions are exported; the others are
                                    // looked at again on later passes.
                                    if (movie.status == "complete")
                                    {
                                        var source = ApplicationSettings.Instance.WorkingFolder + "\\" + movie.name;
                                        var dest = ApplicationSettings.Instance.ExportDrive + "TransferMovies\\" + movie.name;
                                        
                                        try
                                        {
                                            // The marker is checked in the destination, so movies
                                            // exported in an earlier run are skipped without
                                            // copying.
                                            if (System.IO.File.Exists(dest + "\\exportComplete"))
                                            {
                                                copiedMovies.Add(movie.name);
                                                continue;
                                            }
                                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                ExportProgress.Visibility = Visibility.Visible;                                            
                                            }), System.Windows.Threading.DispatcherPriority.Normal);

                                            // The marker is created only after the whole folder
                                            // has copied, so an interrupted copy has no marker and
                                            // is tried again.
                                            DirectoryCopy(source, dest, true);
                                            File.Create(dest + "\\exportComplete").Close();
                                            copiedMovies.Add(movie.name);
                                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                LblMovieNowExporting.Content = "";
                                            }), System.Windows.Threading.DispatcherPriority.Normal);
                                                                        
                                        }
                                        catch (Exception e)
                                        {
                                            // A missing file or folder or another I/O error whose
                                            // message names the export drive is taken to mean the
                                            // drive was removed, so the export is switched off.
                                            // break only leaves the current pass.
                                            if (e is System.IO.IOException)
                                            {
                                                if (e.Message.Contains(ApplicationSettings.Instance.ExportDrive))
                                                {
                                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                    {
                                                        ApplicationSettings.Instance.ExportMoviesActive = false;
                                                        ApplicationSettings.Instance.ExportDrive = "";
                                                        ExportProgress.Visibility = Visibility.Collapsed;
                                                        ButtonContent.Content = "Export movies";
                                                        StopExportThread();
                                                        return;
                                                    }),DispatcherPriority.Normal);

                                                    //stop exporting
                                                    break;
                                                }
                                                //ignore, file could be deleted while copying, since we run this in a loop
                                            }
                                        }
                                    }
                                }
                            }
                            // After each pass the progress indicator is hidden again until the
                            // next copy shows it.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                ExportProgress.Visibility = Visibility.Collapsed;
                            }), System.Windows.Threading.DispatcherPriority.Normal);
                            // Ten seconds between passes.
                            Thread.Sleep(10000);
                        }
                    });
                    exportThread.Start();
                }

            /// <summary>
            /// Hides the progress indicator through the dispatcher and clears the loop flag; the
            /// thread itself ends on its own after its current pass and sleep.
            /// </summary>
            private void StopExportThread()
            {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                ExportProgress.Visibility = Visibility.Collapsed;
                            }), System.Windows.Threading.DispatcherPriority.Normal);
            
               exportThreadRunning = false;
                if(exportThread != null)
                {
                    exportThread = null;
                }
            }
            
            /// <summary>
            /// Loop flag of the import thread; StopImportThread clears it.
            /// </summary>
            bool importThreadRunning;
            Thread _importThread;
            /// <summary>
            /// Once a second, scans every drive for a TransferMovies folder at its root. Each
            /// subfolder is copied into the default site root unless both the destination folder
            /// and its streamer.copied marker exist, and the marker is written after the copy so an
            /// interrupted copy is redone. The media light is on while any drive has the folder.
            /// </summary>
            private void StartImportThread()
            {
                importThreadRunning = true;

                _importThread = new Thread(() =>
                {
                    while (importThreadRunning)
                    {
                        // Drives are listed again on each pass, so a USB drive plugged in later is
                        // found within about a second.
                        DriveInfo[] drives = DriveInfo.GetDrives();
                        bool usbPluggedIn = false;
                        foreach (DriveInfo driveInfo in drives)
                        {
                            try
                            {
                                // Joining a DriveInfo with a string uses its name, e.g. "E:\",
                                // giving "E:\TransferMovies".
                                if (System.IO.Directory.Exists(driveInfo + "TransferMovies"))
                                {
                                    usbPluggedIn = true;
                                    var di = new DirectoryInfo(driveInfo + "TransferMovies");
                                    foreach (var dir in di.GetDirectories())
                                    {
                                        //copy the content to the folder, if the folder does not exist
                                        var dest = FileService.GetDefaultSiteRootPath() + "\\" + dir.Name;
                                        // Copies when the destination is missing or its marker is
                                        // absent; a folder that has both is left alone.
                                        if (!System.IO.Directory.Exists(dest) || !System.IO.File.Exists(dest + "\\streamer.copied"))
                                        {
                                            // The blinking flag is only set to true here; the
                                            // steady light is set once per pass below.
                                            Instance.Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                _dataContext.MediaGreenBlinking = true; 
                                            }));
                                            DirectoryCopy(dir.FullName, dest, true);
                                            // Each drive is wrapped in its own try, so a drive
                                            // that stops being ready skips only the rest of that
                                            // drive.
                                            File.Create(dest + "\\streamer.copied").Close();
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                //drive is not ready anymore
                            }
                        }
                        // One light update per pass, sent to the UI thread: on if any drive had
                        // TransferMovies, off otherwise.
                        Instance.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _dataContext.MediaGreenButtonState = usbPluggedIn? MainWindowViewModel.ButtonState.ButtonOn : MainWindowViewModel.ButtonState.ButtonOff;
                        }));

                        Thread.Sleep(1000);
                    }
                });
                _importThread.Start();
            }

            /// <summary>
            /// Loop flag of the network watcher; StopNetworkWatcherThread clears it.
            /// </summary>
            bool networkWatchThreadRunning = false;
            Thread _networkWatcherThread;
            /// <summary>
            /// Once a second, sets the network light: it is on when any IPv4-capable interface has
            /// DHCP enabled, and off otherwise.
            /// </summary>
            private void StartNetworkWatcherThread()
            {
                networkWatchThreadRunning = true;

                _networkWatcherThread = new Thread(() =>
                {
                    while (networkWatchThreadRunning)
                    {
                        bool isDhcpEnabled = false;
                        NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                        // The search stops at the first interface with DHCP on; interfaces without
                        // IPv4 are skipped.
                        foreach (NetworkInterface networkInterface in networkInterfaces)
                        {
                            if (!networkInterface.Supports(NetworkInterfaceComponent.IPv4))
                                continue;
                            isDhcpEnabled = networkInterface.GetIPProperties().GetIPv4Properties().IsDhcpEnabled;
                            if (isDhcpEnabled)
                                break;
                        }
                        // Checked against the view model's current value, so the dispatcher is
                        // only called when the light actually changes.
                        var newButtonState = isDhcpEnabled? MainWindowViewModel.ButtonState.ButtonOn : MainWindowViewModel.ButtonState.ButtonOff;
                        if (newButtonState != _dataContext.NetworkGreenButtonState)
                        Instance.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _dataContext.NetworkGreenButtonState = newButtonState;
                        }));
                        Thread.Sleep(1000);
                    }
                });
                _networkWatcherThread.Start();
            }

            /// <summary>
            /// Only clears the flag and drops the reference; the thread ends after its current pass
            /// and one-second sleep.
            /// </summary>
            private void StopImportThread()
            {
                importThreadRunning = false;
                if (_importThread != null)
                {
                    _importThread = null;
                }
            }

            /// <summary>
            /// Same pattern as the import thread: the flag is cleared and the loop ends at its next
            /// check.
            /// </summary>
            private void StopNetworkWatcherThread()
            {
                networkWatchThreadRunning = false;
                if(_networkWatcherThread != null)
                {
                    _networkWatcherThread = null;
                }
            }
        private void ButtonCancelConversion(object sender, RoutedEventArgs e)
        {
            DeleteMovies();
        }

        /// <summary>
        /// Renames one queued item; the rename button is only enabled when exactly one item is
        /// selected. The new name is sent as a modify command to CommandService, and the server's
        /// response is not used.
        /// </summary>
        private void ButtonRenameConversion(object sender, RoutedEventArgs e)
        {
            var queueElement = listViewQueue.SelectedItem as MovieTypes.MoviesWithProcessInfo;
            RenameDialog renameDialog = new RenameDialog();
            renameDialog.Owner = this;
            renameDialog.Name = queueElement.DisplayName;
            
            renameDialog.ShowDialog();
            // An empty or null name means the dialog was cancelled, so no command is sent.
            if (string.IsNullOrEmpty(renameDialog.NewName))
            {
                return;
            }

            string response;
            // The value is a JSON object escaped for a query string: a name of My Film gives
            // value=%7B%22name%22%3A%22My%20Film%22%7D.
            var valueJson = JsonConvert.SerializeObject(new Dictionary<string, string> { { "name", renameDialog.NewName } });
            CommandService.HandleCommand("?command=modify&id=" + queueElement.serverId + "&value=" +
                                         Uri.EscapeDataString(valueJson), out response);
        }

        /// <summary>
        /// Deletes every selected queue item after one confirmation; with nothing selected it
        /// returns without asking.
        /// </summary>
        private void DeleteMovies()
        {
            // The selection is copied into a list first, so later refreshes of the list view don't
            // change what gets deleted.
            var queueElements = listViewQueue.SelectedItems.Cast<MovieTypes.MoviesWithProcessInfo>().ToList();
            if (queueElements.Count == 0)
                return;

            var deleteMessage = "Delete movie?";
            if (queueElements.Count > 1)
                deleteMessage = "Delete movies?";

            // The question is singular or plural to match the number of items; anything other than
            // Yes cancels.
            if (MetroMessageBoxDispatcher.Instance.Show(deleteMessage, "VLC Streamer", MessageBoxType.YesNo, this) != MessageBoxAnswer.Yes) return;

            foreach (var queueItem in queueElements)
            {
                _dataContext.Model.Delete(null, queueItem.serverId);
                // Asks for a list refresh after each delete, once per item.
                MovieListThread.RunOnce(true);
            }
        }

        #region GUI stuff

        /// <summary>
        /// The delete button needs at least one selected item and its label follows the count;
        /// rename needs exactly one.
        /// </summary>
        private void ListViewQueueSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BtnCancelConversion.IsEnabled = listViewQueue.SelectedItems.Count > 0;
            BtnRename.IsEnabled = listViewQueue.SelectedItems.Count == 1;
            if (listViewQueue.SelectedItems.Count == 0)
            {
                BtnCancelConversion.Content = "Delete movie";
                return;
            }
            if (listViewQueue.SelectedItems.Count > 1)
            {
                BtnCancelConversion.Content = "Delete movies";
            }
            else
            {
                BtnCancelConversion.Content = "Delete movie";
            }
        }

        #endregion 

        #region Updated video settings

        /// <summary>
        /// Maps combo items 0 to 3 to 480, 640, 960 and 1280, and item 4 to 0, which AddMovie
        /// treats as no width option. An index of -1, as with typed text, also stores 0 until the
        /// key-up handler writes the typed value.
        /// </summary>
        private void VideoWidthCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;

            int width = 0;

            switch (combo.SelectedIndex)
            {
                case 0:
                    width = 480;
                    break;
                case 1:
                    width = 640;
                    break;
                case 2:
                    width = 960;
                    break;
                case 3:
                    width = 1280;
                    break;
                case 4:
                    width = 0;
                    break;
            }

            ApplicationSettings.Instance.VideoWidth = width;
        }

        /// <summary>
        /// Typed width: text that doesn't parse, or is zero or less, stores VideoQualityService's
        /// default width, so typing "0" here gives the default rather than original size.
        /// </summary>
        private void VideoWidthCombobox_OnKeyUp(object sender, KeyEventArgs e)
        {
            var source = sender as ComboBox;
            int intVideoWidth;
            try
            {
                intVideoWidth = int.Parse(source.Text);
            }
            catch
            {
                intVideoWidth = 0;
            }
            if (intVideoWidth <= 0)
                intVideoWidth = VideoQualityService.GetDefaultValue().Width;
            ApplicationSettings.Instance.VideoWidth = intVideoWidth;
        }

        #endregion

        /// <summary>
        /// Same logic as UsePasswordCheckClick: Bonjour is re-registered only when "password set
        /// and public mode on" changes.
        /// </summary>
        private void PublicModeCheckClick(object sender, RoutedEventArgs e)
        {
            bool originalState = !ApplicationSettings.Instance.PasswordEmpty &&
                     ApplicationSettings.Instance.PublicMode;
            SaveSettings();
            LoadSettings();
            bool newSetting = !ApplicationSettings.Instance.PasswordEmpty &&
                     ApplicationSettings.Instance.PublicMode;
            if (originalState != newSetting)
            {
                BonjourService.Instance.Deadvertise();
                WebServer._instance.RegisterBonjour();
            }
        }

        #region switch lights testing

        /// <summary>
        /// The handlers in this region switch a light on while the mouse is held on it and off on
        /// release.
        /// </summary>
        private void AppGreen_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dataContext.AppGreenButtonState = MainWindowViewModel.ButtonState.ButtonOn;
        }

        private void AppGreen_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dataContext.AppGreenButtonState = MainWindowViewModel.ButtonState.ButtonOff;
        }

        private void AppOrange_OnMouseDown(object sender, MouseButtonEventArgs e)
        {

            _dataContext.AppOrangeButtonState = MainWindowViewModel.ButtonState.ButtonOn;
        }

        private void AppOrange_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dataContext.AppOrangeButtonState = MainWindowViewModel.ButtonState.ButtonOff;
        }

        private void MediaGreen_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dataContext.MediaGreenButtonState = MainWindowViewModel.ButtonState.ButtonOn;
        }

        private void MediaGreen_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dataContext.MediaGreenButtonState = MainWindowViewModel.ButtonState.ButtonOff;
        }

        private void MediaOrange_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dataContext.MediaOrangeButtonState = MainWindowViewModel.ButtonState.ButtonOn;
        }

        private void MediaOrange_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dataContext.MediaOrangeButtonState = MainWindowViewModel.ButtonState.ButtonOff;
        }

        private void NetworkGreen_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dataContext.NetworkGreenButtonState = MainWindowViewModel.ButtonState.ButtonOn;
        }

        private void NetworkGreen_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dataContext.NetworkGreenButtonState = MainWindowViewModel.ButtonState.ButtonOff;
        }

        private void NetworkOrange_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dataContext.NetworkOrangeButtonState = MainWindowViewModel.ButtonState.ButtonOn;
        }

        private void NetworkOrange_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _dataContext.NetworkOrangeButtonState = MainWindowViewModel.ButtonState.ButtonOff;
        }

        #endregion

        /// <summary>
        /// Ticking auto-add asks for a folder only if none is stored yet. If the setting is still
        /// empty afterwards, the user cancelled, so the checkbox is unticked and nothing is saved.
        /// </summary>
        private void AutoAddCheckClick(object sender, RoutedEventArgs e)
        {
            if (autoAddCheckbox.IsChecked == true)
            {
                // false makes SelectAddFolder return at once when a folder is already set.
                SelectAddFolder(false);
                if (string.IsNullOrEmpty(ApplicationSettings.Instance.AddMoviesFolder))
                {
                    // the user cancelled the folderpicker
                    autoAddCheckbox.IsChecked = false;
                    return;
                }
            }
            _dataContext.Model.OnPropertyChanged("AddMoviesEnabled");
            SaveSettings();
            LoadSettings();
        }

        private void SelectAddFolderClick(object sender, RoutedEventArgs e)
        {
            SelectAddFolder(true);
        }

        /// <summary>
        /// Picks the folder watched for auto-adding. Without forceDialog it returns early when a
        /// folder is already stored. The dialog opens at the stored folder or, if none, the user's
        /// Videos folder. Network folders are accepted with a warning.
        /// </summary>
        private void SelectAddFolder(bool forceDialog)
        {
            var initialFolder = ApplicationSettings.Instance.AddMoviesFolder;
            // Only the checkbox path passes false; the folder button always opens the dialog.
            if (!string.IsNullOrEmpty(initialFolder) && !forceDialog)
            {
                // don't ask if the folder is explicitly stated 
                return;
            }
            if (string.IsNullOrEmpty(initialFolder))
            {
                initialFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            var folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.SelectedPath = initialFolder;
            folderBrowserDialog.Description = "Choose a folder to monitor:";
            System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();
            if (result != System.Windows.Forms.DialogResult.OK)
                return;
            // Unlike the working folder, a network path isn't rejected here, only warned about.
            if (FolderService.IsNetworkFolder(folderBrowserDialog.SelectedPath))
            {
                LogHelper.LogMessage("Auto-add folder change: network folder was selected");
                MetroMessageBoxDispatcher.Instance.Show("VLC Streamer isn't designed to work with remote drives. If it doesn't work with this selection, please try with the working directory in the default location.\n\nYou selected: " + folderBrowserDialog.SelectedPath, "Warning about directory", MessageBoxType.OK, this);
            }

            // Picking the same folder again changes nothing and skips the two-minute notice.
            if (ApplicationSettings.Instance.AddMoviesFolder != folderBrowserDialog.SelectedPath)
            {
                ApplicationSettings.Instance.AddMoviesFolder = folderBrowserDialog.SelectedPath;
                _dataContext.Model.OnPropertyChanged("AddMoviesFolder");
                MetroMessageBoxDispatcher.Instance.Show("Please note: It will take up to two minutes before movies are added to the queue.", "Auto Add Enabled", MessageBoxType.OK, this);
            }
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BrowserHelper.OpenURL("https://itunes.apple.com/us/app/idYOUR_APP_ID?mt=8&uo=4&at=YOUR_AFFILIATE_TOKEN&ct=YOUR_CAMPAIGN");
        }
        
        /// <summary>
        /// The click has already flipped IsChecked, so flipping it back restores the old state; the
        /// box then only changes through the warning's answer, which LoadSettings applies.
        /// </summary>
        private void FileGetterCheckbox_Click(object sender, RoutedEventArgs e)
        {
            FileGetterCheckbox.IsChecked = !FileGetterCheckbox.IsChecked;
            showFileGetterWarning();
        }
        
        private void FileGetterWarning_Click(object sender, RoutedEventArgs e)
        {
            showFileGetterWarning();
        }
        
        /// <summary>
        /// Blurs the window while the security warning is shown. Yes enables the file getter and No
        /// disables it, each returning early if the setting is already that way. Cancel changes
        /// nothing but still runs the Bonjour step for the current setting and repaints.
        /// </summary>
        private void showFileGetterWarning()
        {
            // paint the mainwindow with the same effect as the message box
            BlurEffect blurEffect = new BlurEffect();
            // A radius of 5 matches the effect the message box uses; the blur is removed as soon
            // as the box closes.
            blurEffect.Radius = 5;
            Effect = blurEffect;
            MessageBoxAnswer answer = MetroMessageBoxDispatcher.Instance.Show("File Getter is not a secure application. You should treat it as equivalent to an unsecured network drive.\r\n\r\nYou should only use File Getter in a 'safe' network environment, such as a home network where you trust all the computers connected to the network, and where you trust the firewall in your router.\r\n\r\nFile getter does provide a password, and the ability to limit folders which can be accessed, however these are only intended and designed to prevent casual access - so you should assume that any competent hacker can completely ignore them.\r\n\r\nThis means that you should assume that any computer (including smartphones, tablets, etc) which is connected to the same network as this computer can access all the files which are on this computer - as well as all the files on any drive which this computer can access.", "Security Warning", MessageBoxType.YesNoCancel, this);
            Effect = null;
            // The early returns skip both the Bonjour change and LoadSettings when the answer
            // matches the current setting.
            if (answer == MessageBoxAnswer.Yes)
            {
                if (ApplicationSettings.Instance.FileGetterEnabled)
                    // already on
                    return;
                ApplicationSettings.Instance.FileGetterEnabled = true;
            }
            else if (answer == MessageBoxAnswer.No)
            {
                if (!ApplicationSettings.Instance.FileGetterEnabled)
                    // already off
                    return;
                ApplicationSettings.Instance.FileGetterEnabled = false;
            }
            // With the file getter on, its Bonjour service is registered; with it off, the
            // secondary advertisement is withdrawn.
            if (ApplicationSettings.Instance.FileGetterEnabled)
            {
                WebServer.Instance.RegisterFileGetterBonjour();
            }
            else
            {
                BonjourService.Instance.DeadvertiseSecondary();
            }
            LoadSettings();
        }
    }
}
