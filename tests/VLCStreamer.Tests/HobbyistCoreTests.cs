/*
 * Checks two helpers that run on shared static state. LogHelper writes timestamped lines to the
 * log file that the constructor's fresh working folder set up. A root browse through
 * CommandService lists drive entries and then one network status entry.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Hobbyist_Core;
using Newtonsoft.Json.Linq;
using VLC_Streamer_Configuration;
using VLC_Streamer_Configuration.SettingsService;
using VLC_Streamer_Core;
using Xunit;

namespace VLCStreamer.Tests
{
    public class HobbyistCoreTests
    {
        private readonly string _workingFolder;

        public HobbyistCoreTests()
        {
            _workingFolder = TestEnvironment.NewWorkingFolder();
        }

        [Fact]
        public void LogMessageAppendsTimestampedLines()
        {
            LogHelper.LogMessage("first line");
            LogHelper.LogMessage("second line");

            // Reads the same path string that NewWorkingFolder assigned to LogHelper.LogFileName,
            // and checks only the last two lines.
            var lines = File.ReadAllLines(_workingFolder + "\\log.txt");
            Assert.EndsWith(" first line", lines[lines.Length - 2]);
            Assert.EndsWith(" second line", lines[lines.Length - 1]);
            // The line must begin with a four-digit year, then month, day, hours, minutes and
            // seconds.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d", lines[lines.Length - 1]);

            // Logging into a folder that doesn't exist, and then with a null file name, must
            // return without throwing; no assert follows, so an exception is the only failure.
            LogHelper.LogFileName = _workingFolder + "\\missing\\log.txt";
            LogHelper.LogMessage("lost");
            LogHelper.LogFileName = null;
            LogHelper.LogMessage("lost");
        }

        [Fact]
        public void RootListsDrivesThenTheNetworkStatus()
        {
            // Unlimited mode, so the root lists drives rather than allowed folders.
            ApplicationSettings.Instance.LimitDirectories = false;

            Assert.True(CommandService.HandleCommand("?command=browse&dir=%2F", out var res));
            var files = (JArray)JObject.Parse(res)["files"];

            // Every entry except the last is checked, and one of them must be a dir whose path is
            // "/".
            Assert.Contains(files.Take(files.Count - 1), entry => (string)entry["type"] == "dir" && (string)entry["path"] == "/");
            var status = files.Last();
            Assert.Equal("networkStatus", (string)status["type"]);
            Assert.Equal("waiting", (string)status["path"]);

            // The network thread that the listing started finds no computers here and leaves the
            // status waiting.
            Thread.Sleep(500);
            CommandService.HandleCommand("?command=browse&dir=%2F", out res);
            Assert.Equal("waiting", (string)JObject.Parse(res)["files"].Last()["path"]);
            Assert.Null(NetworkService.NetworkEntries);
        }
    }
}
