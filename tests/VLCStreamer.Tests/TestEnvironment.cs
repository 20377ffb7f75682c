using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Hobbyist_Core;
using VLC_Streamer_Configuration;
using VLC_Streamer_Configuration.Models;
using VLC_Streamer_Configuration.SettingsService;
using Xunit;

// The program keeps its state in statics (settings, web server, model), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VLCStreamer.Tests
{
    /// <summary>
    /// Points the program at temporary folders: the user's application data (settings file) and a
    /// working folder per test, and starts the model and web server once, as MainWindow does.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "vlcstreamer-tests-" + Guid.NewGuid().ToString("N"));

        private static WebServer _server;

        static TestEnvironment()
        {
            // Mono reads the application data folder from XDG_CONFIG_HOME on every call.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            // Mono keeps HKEY_LOCAL_MACHINE here, where a test can register a stand-in VLC.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Directory.CreateDirectory(Root);
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                // As MainWindow's Exit does: the background loops are foreground threads.
                QueueService.StopChecks();
                MainWindowModel.Instance?.StopThread();
                WebServer.Instance.StopServer();
                try
                {
                    Directory.Delete(Root, true);
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// A new empty working folder, set as the custom one, with the log in it.
        /// </summary>
        public static string NewWorkingFolder()
        {
            var folder = NewFolder("work");
            ApplicationSettings.Instance.DefaultWorkingFolder = false;
            ApplicationSettings.Instance.WorkingFolder = folder;
            LogHelper.LogFileName = folder + "\\log.txt";
            if (MainWindowModel.Instance == null)
            {
                new MainWindowModel();
            }
            return folder;
        }

        public static string NewFolder(string name)
        {
            var folder = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The program's web server on a free port of this machine.
        /// </summary>
        public static string ServerUrl
        {
            get
            {
                if (_server == null)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    ApplicationSettings.Instance.NetworkPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    Assert.True(WebServer.Instance.StartServer());
                    _server = WebServer.Instance;
                }
                return "http://127.0.0.1:" + ApplicationSettings.Instance.NetworkPort;
            }
        }
    }
}
