/*
 * Runs a singleton that starts a Griffin HTTP server with an internal request module and a
 * digest-authentication module, then advertises it over Bonjour and keeps checking that the
 * advertisement can be seen. StartServer builds the server once and calls RegisterBonjour.
 * RegisterBonjour advertises the main service and, when enabled, the file-getter service, starts a
 * browse, and arms a one-shot 30-second timer. BrowseTimerElapsed reads the browse result and
 * either rearms the timer or deadvertises and registers again, up to MAX_RETRY_COUNT failures.
 * StopServer undoes all of this, and two static helpers rewrite playlist #EXTINF durations.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Web;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.Timers;
using Griffin.WebServer;
using Griffin.Net.Protocols.Http.Authentication;
using Hobbyist_Core;
using Newtonsoft.Json;
using VLC_Streamer_Configuration.SettingsService;
using VLC_Streamer_Configuration.Security;
using VLC_Streamer_Core;
using Timer = System.Timers.Timer;

namespace VLC_Streamer_Configuration
{
    public class WebServer
    {
        private const string BONJOUR_ID = "_hs-vlcstream._tcp";
        private const string GETTER_BONJOUR_ID = "_hs-filegetter._tcp";

        private readonly AuthenticationService _authenticationService = new AuthenticationService();

        /// <summary>
        /// Filled on first access to Instance and never reset.
        /// </summary>
        public static WebServer _instance;
        private HttpServer _server;
        private WebServerInternal _webServerInternal;
        private Timer _browseTimer;

        /// <summary>
        /// Milliseconds for System.Timers.Timer, so each browse check runs 30 seconds after it is
        /// armed.
        /// </summary>
        private const int BrowseTimeout = 30000;

        /// <summary>
        /// May be null. It gets true after a check finds the advertised service, and false before a
        /// failed check re-registers.
        /// </summary>
        public Action<bool> BonjourCallback; 

        private WebServer() {
        }

        public static WebServer Instance {
            get {
                return _instance ?? (_instance = new WebServer());
            }
        }

        /// <summary>
        /// Is true from a successful StartServer until StopServer; a failed start sets _server back
        /// to null.
        /// </summary>
        public bool Running => _server != null;

        public bool StartServer()
        {

            // The response is thrown away, and any exception is swallowed, so this step can never
            // stop the server from starting.
            try
            {
                ResponseHandler.GetResponse(MovieListThread.GetMovies(), ResponseHandler.Format.JSONP);
            }
            catch (Exception e)
            {

            }
            // Resets the shared failure count so that each start gets the full set of
            // re-registration attempts.
            retryCount = 0;

            // A second call while the server is running only returns true; it builds no new
            // modules and does no new advertising.
            if (_server != null)
            {
                return true;
            }

            var moduleManager = new ModuleManager();

            _server = new HttpServer(moduleManager);

            var realms = new SingleRealmRepository("VLCStreamer");
            var accountsStorage = new AccountStorage();
            var authenticator = new DigestAuthenticator(realms, accountsStorage);

            _webServerInternal = new WebServerInternal();
            _server.Add(_webServerInternal);


            // The authenticator is set on the service before the service is added to the server.
            _authenticationService._authenticator = authenticator;
            _server.Add(_authenticationService);

            QueueService.StartThread();

            try
            {
                LogHelper.LogMessage("Starting WebServer on port " +ApplicationSettings.Instance.NetworkPort);
                // Listens on all interfaces. If Start or RegisterBonjour throws, _server is
                // cleared, so a later StartServer builds a new server.
                _server.Start(IPAddress.Any, ApplicationSettings.Instance.NetworkPort);
                RegisterBonjour();

            }
            catch (Exception e)
            {
                LogHelper.LogMessage(e.Message + " " + e.StackTrace);
                _server = null;

                return false;
            }



            return true;
        }


        private void BrowseTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // A stopped server is neither checked nor advertised again.
            if (_server == null)
            {
                return;
            }
            // Read before StopBrowse and Browse restart the browse, so it reflects the browse
            // started in the previous round.
            bool bSuccess = BonjourService.Instance.BrowseSuccess;

            try
            {
                BonjourService.Instance.StopBrowse();
                BonjourService.Instance.Browse(BONJOUR_ID, ApplicationSettings.GetMDNSResponderPath());
            }
            catch
            {
                
            }
            if (bSuccess)
            {
                if (BonjourCallback != null) BonjourCallback(true);
                // Each success creates a new one-shot timer (AutoReset false), so checks continue
                // every 30 seconds.
                _browseTimer = new Timer(BrowseTimeout);
                _browseTimer.Start();
                _browseTimer.Elapsed += BrowseTimerElapsed;
                _browseTimer.AutoReset = false;
            }
            else
            {
                // With MAX_RETRY_COUNT 20, failures 1 to 20 re-register. On the 21st, retryCount
                // is 21, so the method returns without rearming any timer, and checks stop until
                // StartServer resets the count.
                retryCount++;
                if (retryCount > MAX_RETRY_COUNT)
                { 
                    return;
                }
                if (BonjourCallback != null) BonjourCallback(false);
                LogHelper.LogMessage(
                   "Advertised service not found with bonjour browser - reregistering!");
                try
                {
                    // Errors while deadvertising are ignored so that re-registration still
                    // happens.
                    BonjourService.Instance.Deadvertise();
                    BonjourService.Instance.DeadvertiseSecondary();
                }
                catch
                {
                }
                RegisterBonjour();
            }
        }

        public static int retryCount = 0;
        public const int MAX_RETRY_COUNT = 20;

        public void RegisterBonjour()
        {
            // Replaces _browseTimer on every call, which includes each re-registration from
            // BrowseTimerElapsed.
            _browseTimer = new Timer(BrowseTimeout);
            _browseTimer.Start();
            _browseTimer.Elapsed += BrowseTimerElapsed;
            _browseTimer.AutoReset = false;


            Hashtable txt = new Hashtable();

            txt["http"] = ApplicationSettings.Instance.NetworkPort.ToString();
            txt["version"] = "7";
            txt["minVersion"] = "1";
            txt["helperVersion"] = VersionHelper.VersionStr;
            txt["platform"] = "windows," + Environment.OSVersion.Version;
            // Is "1" only when a password is set and PublicMode is on. For example, PublicMode on
            // with an empty password gives "0".
            txt["publicMode"] = ApplicationSettings.Instance.PasswordEmpty == false && ApplicationSettings.Instance.PublicMode == true ? "1" : "0";

            LogHelper.LogMessage("Starting Bonjour Browse");

            try
            {
                BonjourService.Instance.Advertise(ApplicationSettings.Instance.NetworkPort,ApplicationSettings.GetMDNSResponderPath(),
                    BONJOUR_ID, txt);
                // Browses for its own service type, so that the next timer tick can check
                // BrowseSuccess.
                BonjourService.Instance.Browse(BONJOUR_ID, ApplicationSettings.GetMDNSResponderPath());
            }
            catch (Exception x)
            {
                LogHelper.LogMessage("Error advertising on Bonojur: " + x.Message);
            }

            try
            {
                if (ApplicationSettings.Instance.FileGetterEnabled)
                {
                    // Uses the same port and TXT record as the main service, but passes no
                    // responder path.
                    BonjourService.Instance.AdvertiseSecondary(ApplicationSettings.Instance.NetworkPort,
                        GETTER_BONJOUR_ID, txt);    
                }
            }
            catch (Exception x)
            {
                LogHelper.LogMessage("Error secondary advertising on Bonojur: " + x.Message);
            }
        }

        /// <summary>
        /// Splits on CRLF and LF. For each line containing #EXTINF, it parses the text between
        /// "#EXTINF:" and the last character. For example, "#EXTINF:-1," gives -1 and is replaced
        /// with "#EXTINF:10,". Lines that do not parse, such as "#EXTINF:9.5,title", are left as
        /// they are. Output is joined with LF only.
        /// </summary>
        public static string FixNegativeValues(string contents)
        {
            var lines = contents.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);
            for (var i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains("#EXTINF"))
                {
                    try
                    {
                        double val = Double.Parse(lines[i].Substring("#EXTINF:".Length, lines[i].Length - 1 - "#EXTINF:".Length), CultureInfo.InvariantCulture);
                        if (val < 0)
                        {
                            lines[i] = "#EXTINF:10,";
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Works like FixNegativeValues but replaces durations above 20. For example,
        /// "#EXTINF:25.5," becomes "#EXTINF:10,", while "#EXTINF:20," is kept.
        /// </summary>
        public static string FixLargeValues(string contents)
        {
            var lines = contents.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);
            for (var i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains("#EXTINF"))
                {
                    try
                    {
                        var val = Double.Parse(lines[i].Substring("#EXTINF:".Length, lines[i].Length - 1 - "#EXTINF:".Length), CultureInfo.InvariantCulture);
                        if (val > 20)
                        {
                            lines[i] = "#EXTINF:10,";
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return string.Join("\n", lines.ToArray());
        }

        public void StopServer()
        {

            // Queue checks are paused even when no server is running.
            QueueService.PauseQueueChecks();

            if (_server == null)
                return;

            BonjourService.Instance.Deadvertise();
            BonjourService.Instance.DeadvertiseSecondary();
            BonjourService.Instance.StopBrowse();

            // Any exception from stopping the timer is ignored, so the server is still stopped and
            // cleared.
            try {
                _browseTimer.Stop();
            }
            catch
            {
                
            }

            _server.Stop();
            _server = null;
        }

        /// <summary>
        /// Finalization runs StopServer, which deadvertises and stops the server if it is still
        /// set.
        /// </summary>
        ~WebServer() {
            StopServer();
        }

        /// <summary>
        /// Advertises only the file-getter service, with the same TXT record as RegisterBonjour. It
        /// arms no timer and starts no browse, and does nothing while FileGetterEnabled is off.
        /// </summary>
        internal void RegisterFileGetterBonjour() {
            Hashtable txt = new Hashtable();

            txt["http"] = ApplicationSettings.Instance.NetworkPort.ToString();
            txt["version"] = "7";
            txt["minVersion"] = "1";
            txt["helperVersion"] = VersionHelper.VersionStr;
            txt["platform"] = "windows," + Environment.OSVersion.Version;
            txt["publicMode"] = ApplicationSettings.Instance.PasswordEmpty == false && ApplicationSettings.Instance.PublicMode == true ? "1" : "0";


            try
            {
                if (ApplicationSettings.Instance.FileGetterEnabled)
                {
                    BonjourService.Instance.AdvertiseSecondary(ApplicationSettings.Instance.NetworkPort,
                        GETTER_BONJOUR_ID, txt);
                }
            }
            catch (Exception x)
            {
                LogHelper.LogMessage("Error secondary advertising on Bonojur: " + x.Message);
            }

        }
    }
}
