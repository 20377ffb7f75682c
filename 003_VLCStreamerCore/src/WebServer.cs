/*
 * Runs the app's HTTP server as a lazily created singleton: it adds digest authentication and a
 * WebServerInternal module, then listens on the configured network port on every interface. Once
 * listening succeeds, it advertises the "_hs-vlcstream._tcp" service through BonjourService and
 * browses for it. A 15-second timer then checks whether that browse succeeded and re-advertises if
 * it did not. Whether `_server` is null is the only running flag that StartServer, StopServer and
 * Running check.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Timers;
using Hobbyist_Core;
using HttpServer;
using VLC_Streamer_Core.Security;
using VLC_Streamer_Core.SettingsService;

namespace VLC_Streamer_Core
{
    public class WebServer
    {
        /// <summary>
        /// Timer interval in milliseconds between checks of the Bonjour browse result.
        /// </summary>
        private const int BrowseTimeout = 15000;
        private static WebServer _instance;
        private HttpServer.HttpServer _server;
        private WebServerInternal _webServerInternal;
        private Timer _browseTimer;
        private readonly AuthenticationService _authenticationService = new AuthenticationService();

        private WebServer()
        {
        }

        public static WebServer Instance
        {
            get { return _instance ?? (_instance = new WebServer()); }
        }

        public bool Running
        {
            get { return _server != null; }
        }

        public bool StartServer()
        {
            try
            {
                // Runs the movie listing through the JSON response path and discards the result;
                // any exception is swallowed so startup continues, and this happens even when the
                // server is already running.
                ResponseHandler.GetResponse<MovieHandler.GetMoviesResultDict>(MovieHandler.GetMovies(), ResponseHandler.Format.Json);
            }
            catch (Exception)
            {
            }
           
                
            if (Instance._server != null)
            {
                // already running
                return true;
            }
            Instance._server = new HttpServer.HttpServer();
            
            
            var authModule = new HttpServer.Authentication.DigestAuthentication(_authenticationService.OnAuthenticate, _authenticationService.OnAuthenticationRequired);
            Instance._server.AuthenticationModules.Add(authModule);

            Instance._webServerInternal = new WebServerInternal();
            Instance._server.Add(Instance._webServerInternal);
            
            // Started before Start is attempted, so it is not undone by the catch below when
            // listening fails.
            QueueService.StartThread();            
            
            try
            {
                LogHelper.LogMessage("Starting WebServer on port " + SettingsService.ApplicationSettings.Instance.NetworkPort);
                Instance._server.Start(IPAddress.Any, SettingsService.ApplicationSettings.Instance.NetworkPort);
                RegisterBonjour();
                
               
            }
            catch (Exception ex)
            {
                LogHelper.LogMessage(ex.Message + " " + ex.StackTrace);
                // Resetting to null makes Running false and lets a later StartServer call build
                // the server again.
                Instance._server = null;
                return false;
            }
           
            return true;
        }

        private void BrowseTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Read before the browse restarts, so the check reflects the browse that ran during
            // the last interval.
            bool browseSuccess = BonjourService.Instance.BrowseSuccess;
            try
            {
                BonjourService.Instance.StopBrowse();
                BonjourService.Instance.Browse("_hs-vlcstream._tcp");
            }
            catch
            {
            }
            // On success the same timer keeps firing and only restarts the browse each interval.
            if (!browseSuccess)
            {
               
                    LogHelper.LogMessage("Advertised service not found with bonjour browser - reregistering!");
                    //SWITCH ON AND OFF BONJOUR
                    try
                    {
                        // Stops this timer because RegisterBonjour creates and starts a new one,
                        // so re-advertising repeats every interval until a browse reports success.
                        _browseTimer.Stop();
                        RegisterBonjour();
                    }
                    catch
                    {
                    }
            }
           
        }

        public void RegisterBonjour()
        {
            // Each call replaces the field with a new timer; the previous one is not stopped here,
            // which is why BrowseTimerElapsed stops it first.
            _browseTimer = new Timer(BrowseTimeout);
            _browseTimer.Start();
            _browseTimer.Elapsed += BrowseTimerElapsed;


            // Properties published with the advertisement: the HTTP port as text, version numbers,
            // the helper version and the OS version.
            var fileProps = new Hashtable
                {
                    {"http", ApplicationSettings.Instance.NetworkPort.ToString()},
                     {"version", "4"},
                     {"minVersion", "1"},
                          {"helperVersion", VersionHelper.VersionStr},
                     {"platform","windows," + Environment.OSVersion.Version}};
            LogHelper.LogMessage("Starting Bonjour Browse");
            try
            {
                // Advertise or Browse failures are ignored; the timer started above still checks
                // the browse result later.
                BonjourService.Instance.Advertise(SettingsService.ApplicationSettings.Instance.NetworkPort,
                    ApplicationSettings.GetMDNSResponderPath(),
                    "_hs-vlcstream._tcp", fileProps);
                BonjourService.Instance.Browse("_hs-vlcstream._tcp");
            }
            catch
            {
            }
        }

        public void StopServer()
        {
            // The queue thread is stopped even when the server was never started.
            QueueService.StopThread();

            if (_server == null)
            {
                // not started
                return;
            }
            // Withdraws the advertisement and stops the timer before the server stops.
            BonjourService.Instance.Deadvertise();
            BonjourService.Instance.StopBrowse();
            if (_browseTimer != null)
            {
                _browseTimer.Stop();
            }
            _server.Stop();
            _server = null;
        }

        ~WebServer()
        {
            StopServer();
        }
    }
}
