/*
 * Tests for preparing conversions and for the movie queue and list. They work through the shared
 * MainWindowModel.Instance, ApplicationSettings.Instance and the static QueueService and
 * MovieListThread. Each test class gets a new working folder from TestEnvironment in its
 * constructor. Tests build movie files, params.txt files and stream.m3u8 playlists on disk, then
 * check the command lines, request dictionaries, queue files and statuses the program derives from
 * them. Because the singletons are shared between tests, a test that changes settings or the movie
 * list puts them back before it ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using VLC_Streamer_Configuration;
using VLC_Streamer_Configuration.Models;
using VLC_Streamer_Configuration.SettingsService;
using VLC_Streamer_Core;
using Xunit;

namespace VLCStreamer.Tests
{
    /// <summary>
    /// What a conversion is started with: the VLC command line, a phone's create2 request and the
    /// working folder checks.
    /// </summary>
    public class ConversionTests
    {
        /// <summary>
        /// The output part that the tests expect after each sout. In Create's command line, every
        /// "##dest##" appears replaced by "dest", and its seglen=10 matches the "seglen" value that
        /// Create2 writes into the request.
        /// </summary>
        private const string LiveHttp = ":std{access=livehttp{seglen=10,index=\"##dest##/stream.m3u8\",index-url=stream-###.ts},mux=ts{use-key-frames},dst=\"##dest##/stream-###.ts\"}";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test runs against a working folder of
        /// its own.
        /// </summary>
        private readonly string _workingFolder;

        public ConversionTests()
        {
            _workingFolder = TestEnvironment.NewWorkingFolder();
        }

        /// <summary>
        /// Internal so that MovieQueueTests can reuse it; the file only holds placeholder text, and
        /// the tests use its path and name.
        /// </summary>
        internal static string NewMovieFile(string name)
        {
            var file = Path.Combine(TestEnvironment.NewFolder("movies"), name);
            File.WriteAllText(file, "movie");
            return file;
        }

        /// <summary>
        /// Passes fixed flags to Create; as the assertions show, the answer's result field holds
        /// the command line with "VLC" as the program, and error is empty on success.
        /// </summary>
        private static Result CreateInTestMode(Dictionary<string, string> request)
        {
            return MainWindowModel.Instance.Create(request, false, true, false, false);
        }

        [Fact]
        public void CreateBuildsTheVlcCommandLineAndTheMovieFolder()
        {
            var movie = NewMovieFile("My Movie.mkv");
            var request = new Dictionary<string, string>
            {
                { "file", movie },
                { "sout", "--sout=#transcode{vcodec=h264,acodec=aac,ab=96}" + LiveHttp },
                { "audiotrack", "2" },
                { "subtitletrack", "3" },
                { "--sub-language", "\"eng\"" },
                // Player options that are not the program's own are not passed on from a request.
                { "--extraintf", "lua" },
                { "args", "--lua-config=x" }
            };

            // Create also writes the chosen folder name back into the request under "name", which
            // the last assertion checks.
            var result = CreateInTestMode(request);

            // The movie folder is the working folder plus the file name without its extension,
            // joined with a backslash.
            var movieFolder = _workingFolder + "\\My Movie";
            Assert.Equal("", result.error);
            Assert.Equal("\"VLC\" --ignore-config -I dummy --no-sout-all --no-crashdump --audio-track-id=2 --sub-track-id=3 \""
                + movie.Replace("/", "\\") + "\" vlc://quit"
                + " --sout=#transcode{vcodec=h264,acodec=aac,ab=96}" + LiveHttp.Replace("##dest##", "dest")
                + " --sub-language=\"eng\" --sout-avcodec-strict=-2"
                + " -vvv --extraintf=logger --file-logging --logfile=\"" + movieFolder + "\\errLog_My Movie.txt\"", result.result);
            Assert.True(Directory.Exists(Path.Combine(_workingFolder, "My Movie")));
            Assert.Equal("My Movie", request["name"]);
        }

        [Fact]
        public void CreateGivesEachConversionAFolderOfItsOwnWithAUsableName()
        {
            var movie = NewMovieFile("Film.mkv");
            // The first conversion of Film.mkv takes the folder "Film", so the next one has to go
            // elsewhere.
            CreateInTestMode(new Dictionary<string, string> { { "file", movie }, { "sout", "--sout=#std{}" } });
            var again = new Dictionary<string, string> { { "file", movie }, { "sout", "--sout=#std{}" } };
            // Example: "_#50% off" becomes "-_50_ off"; the leading '_' turns into '-', and '#'
            // and '%' each turn into '_'.
            var odd = new Dictionary<string, string> { { "file", NewMovieFile("_#50% off.mkv") }, { "sout", "--sout=#std{}" } };

            var result = CreateInTestMode(again);
            CreateInTestMode(odd);

            // The second conversion of one movie goes to Film_1 and is named so; VLC logs there.
            Assert.True(Directory.Exists(Path.Combine(_workingFolder, "Film_1")));
            Assert.Equal("Film_1", again["name"]);
            // The folder and the request name get the _1 suffix, but the log file keeps the
            // movie's own name, Film.
            Assert.EndsWith("--logfile=\"" + _workingFolder + "\\Film_1\\errLog_Film.txt\"", result.result);
            // A leading '_', '#' and '%' would trouble VLC and the phones' URLs.
            Assert.True(Directory.Exists(Path.Combine(_workingFolder, "-_50_ off")));
            // A request without a "file" entry fails with this error text.
            Assert.Equal("File not specified", CreateInTestMode(new Dictionary<string, string> { { "sout", "--sout=#std{}" } }).error);
        }

        [Fact]
        public void Create2TurnsAPhoneRequestIntoTheSoutAndOptions()
        {
            var request = new Dictionary<string, string>
            {
                { "file", NewMovieFile("Phone.mkv") }, { "ab", "128" }, { "vb", "900" }, { "width", "800" }, { "keyframe", "48" },
                { "acodec", "aac" }, { "subtitles", "1" }, { "subencoding", "UTF-8" }, { "preflanguage", "eng" },
                { "adjustspeed", "1" }, { "adjustspeedrate", "1.5" }
            };

            // Create2 answers "VLC not found" here, yet it has already written the sout and the
            // player options into the request, which is what the assertions check.
            var result = (Result)MainWindowModel.Instance.Create2(request);

            Assert.Equal("VLC not found", result.error);
            // Traced from the request: ab 128 gives ab=128, vb 900 gives both vbv values, keyframe
            // 48 gives keyint=48, width 800 gives width=800, subtitles 1 adds soverlay, and fps
            // comes out as 25 although the request names none.
            Assert.Equal("--sout=#transcode{vcodec=h264,soverlay,acodec=aac,channels=2,venc=x264{hrd=vbr,profile=baseline,level=3,preset=fast,"
                + "keyint=48,ref=1,vbv-maxrate=900,vbv-bufsize=900},width=800,fps=25,ab=128}" + LiveHttp, request["sout"]);
            Assert.Equal("UTF-8", request["--subsdec-encoding"]);
            Assert.Equal("\"eng\"", request["--sub-language"]);
            // An adjustspeedrate of 1.5 is written with two decimals, and --no-audio-time-stretch
            // is added with an empty value.
            Assert.Equal("1.50", request["--rate"]);
            Assert.Equal("", request["--no-audio-time-stretch"]);
            // Without the desktop settings, preflanguage only sets the subtitle language, never
            // the audio one.
            Assert.False(request.ContainsKey("--audio-language"));
            Assert.Equal("10", request["seglen"]);
        }

        [Fact]
        public void Create2TakesTheDesktopSettingsWhenAskedAndLeavesOutWhatIsOff()
        {
            // A singleton that other tests read, so the finally block resets the conversion
            // settings and the Normal preset.
            var settings = ApplicationSettings.Instance;
            try
            {
                settings.ConversionSetting = ConversionQualitySelection.Low;
                settings.ShowSubtitles = false;
                settings.AudioEncoding = "AAC";
                settings.Framerate = 0;
                settings.Deinterlace = true;
                settings.AudioLanguage = "fre";
                settings.SpeedAdjustmentOn = true;
                settings.SpeedAdjustment = 1f;
                // "usehelpersettings" 1 makes Create2 use the desktop settings set above in place
                // of the request's own quality values.
                var request = new Dictionary<string, string>
                {
                    { "file", NewMovieFile("Desk.mkv") }, { "usehelpersettings", "1" }, { "preflanguage", "eng" }, { "width", "0" }
                };

                MainWindowModel.Instance.Create2(request);

                var sout = request["sout"];
                // Low preset; its keyframe interval is fixed at 5 (VideoQualityValue.Keyframe).
                Assert.StartsWith("--sout=#transcode{vcodec=h264,acodec=aac,channels=2,venc=x264{hrd=vbr,profile=baseline,level=3,preset=fast,"
                    + "keyint=5,ref=1,vbv-maxrate=200,vbv-bufsize=200}", sout);
                // Low gives ab=40 and vbv 200. Deinterlace adds "deinterlace". A width of 0 and a
                // Framerate of 0 leave out width and fps.
                Assert.EndsWith(",deinterlace,ab=40}" + LiveHttp, sout);
                Assert.DoesNotContain("width", sout);
                Assert.DoesNotContain("fps", sout);
                Assert.Equal("\"fre\"", request["--audio-language"]);
                // ShowSubtitles false drops both subtitle options, even though the request asks
                // for "eng".
                Assert.False(request.ContainsKey("--sub-language"));
                Assert.False(request.ContainsKey("--subsdec-encoding"));
                // A SpeedAdjustment of 1 leaves out --rate even with SpeedAdjustmentOn set.
                Assert.False(request.ContainsKey("--rate"));
            }
            finally
            {
                settings.ResetConversionSettings();
                settings.ConversionSetting = ConversionQualitySelection.Normal;
            }
        }

        [Fact]
        public void QualityDescriptionGivesTheAskedPresetsValues()
        {
            // The selected preset is Normal, yet the description asked for is High's, so the text
            // depends on the argument and not on the selection.
            ApplicationSettings.Instance.ConversionSetting = ConversionQualitySelection.Normal;

            Assert.EndsWith("\r\n\r\nWidth: 960 px.\r\nVideo bitrate: 1800 Kbps.\r\nAudio bitrate: 100 Kbps.",
                ConversionQualityService.GetQualityDescription(ConversionQualitySelection.High));
        }

        [Fact]
        public void FolderServiceRefusesAWorkingFolderWithACommaOrWithoutWriteAccess()
        {
            var good = TestEnvironment.NewFolder("good");
            var file = Path.Combine(TestEnvironment.NewFolder("file"), "file.txt");
            File.WriteAllText(file, "");

            // A valid folder is left with no entries afterwards, which the Assert.Empty below
            // checks.
            Assert.True(FolderService.IsValidFolder(good, out var reason));
            Assert.Equal(InvalidWorkingFolderType.no_error, reason);
            Assert.Empty(Directory.GetFileSystemEntries(good));
            Assert.False(FolderService.IsValidFolder(TestEnvironment.NewFolder("a,b"), out reason));
            Assert.Equal(InvalidWorkingFolderType.comma, reason);
            // This path lies under a file, so no folder can be made there; that is reported as
            // access_denied.
            Assert.False(FolderService.IsValidFolder(file + "\\work", out reason));
            Assert.Equal(InvalidWorkingFolderType.access_denied, reason);
        }
    }

    /// <summary>
    /// The queue of movies waiting for a free conversion slot and the movie list with each movie's status.
    /// </summary>
    public class MovieQueueTests
    {
        private readonly string _workingFolder;

        public MovieQueueTests()
        {
            _workingFolder = TestEnvironment.NewWorkingFolder();
            // The web server's minute-long queue loop must not take the tests' entries.
            QueueService.PauseQueueChecks();
            // A static count shared with other tests; it is zeroed so each test starts with no VLC
            // instances counted.
            MainWindowModel.VlcInstanceCount = 0;
        }

        private static MovieTypes.GetMoviesResult Movie(string name)
        {
            // Single throws when the name is not listed or is listed twice, so it also checks that
            // a movie appears once.
            return MovieListThread.GetMovies().movies.Single(m => m.name == name);
        }

        /// <summary>
        /// Makes a movie folder with params.txt and, when segments is given, a playlist of that
        /// many ten-second entries; for example, 3 gives stream-1.ts to stream-3.ts. complete
        /// appends #EXT-X-ENDLIST.
        /// </summary>
        private string MovieFolder(string name, string paramsJson, int? segments = null, bool complete = false)
        {
            var folder = Path.Combine(_workingFolder, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "params.txt"), paramsJson);
            if (segments != null)
            {
                var playlist = new StringBuilder("#EXTM3U\n#EXT-X-TARGETDURATION:10\n");
                for (var i = 1; i <= segments; i++)
                {
                    playlist.Append("#EXTINF:10,\nstream-" + i + ".ts\n");
                }
                File.WriteAllText(Path.Combine(folder, "stream.m3u8"), playlist + (complete ? "#EXT-X-ENDLIST\n" : ""));
            }
            return folder;
        }

        private static string Params(string name, string extra = "")
        {
            // For example, Params("Half", extra) gives file "/movies/Half.mkv" and serverid
            // "id-Half", with extra inserted before the closing brace.
            return "{\"file\":\"/movies/" + name + ".mkv\",\"serverid\":\"id-" + name + "\"" + extra + "}";
        }

        [Fact]
        public void QueuedMovieIsListedThenTakenByCheckQueue()
        {
            var movie = ConversionTests.NewMovieFile("Waiting.mkv");

            var paramsFile = QueueService.AddToQueue(movie, new Dictionary<string, string> { { "file", movie } }, out var added);

            Assert.True(added);
            // The queue file name is the movie path with each '/' turned into '_', plus
            // ".params.txt", in QueueService.Folder; the queue entry's Name drops the ".txt".
            Assert.Equal(QueueService.Folder + "\\" + movie.Replace("/", "_") + ".params.txt", paramsFile);
            Assert.Equal(movie.Replace("/", "_") + ".params", QueueService.GetQueue().Single().Name);
            var queued = Movie("Waiting");
            Assert.Equal("queued", queued.status);
            Assert.NotEqual("", queued.serverId);
            // AddToQueue also writes Readme.txt from the embedded resource, with its line ends
            // turned into CRLF.
            using (var resource = typeof(QueueService).Assembly.GetManifestResourceStream("VLC_Streamer_Configuration.Readme.txt"))
            using (var reader = new StreamReader(resource))
            {
                Assert.Equal(reader.ReadToEnd().Replace("\n", "\r\n"), File.ReadAllText(QueueService.Folder + "\\Readme.txt"));
            }

            // Taking the entry deletes its params file, so the movie drops out of both the queue
            // and the list.
            QueueService.CheckQueue();

            Assert.False(File.Exists(paramsFile));
            Assert.Empty(QueueService.GetQueue());
            Assert.DoesNotContain(MovieListThread.GetMovies().movies, m => m.name == "Waiting");
        }

        [Fact]
        public void AddToQueueKeepsEveryRequestInAFileOfItsOwnWithinThePathLimit()
        {
            var movie = ConversionTests.NewMovieFile("Twice.mkv");
            var longName = "/movies/" + new string('m', 300) + ".mkv";

            var first = QueueService.AddToQueue(movie, new Dictionary<string, string> { { "file", movie } }, out _);
            var second = QueueService.AddToQueue(movie, new Dictionary<string, string> { { "file", movie } }, out _);
            var longFile = QueueService.AddToQueue(longName, new Dictionary<string, string> { { "file", longName } }, out _);

            // A second request for the same movie gets a _1 suffix in place of overwriting the
            // first file.
            Assert.Equal(first.Replace(".params.txt", "_1.params.txt"), second);
            // A 300-character name is cut so that the whole path is 255 characters long.
            Assert.Equal(255, longFile.Length);
            Assert.Equal(3, QueueService.GetQueue().Count);
            var twice = MovieListThread.GetMovies().movies.Where(m => m.name == "Twice").ToList();
            Assert.Equal(2, twice.Count);
            // Each queued request gets its own serverId, even for the same movie.
            Assert.NotEqual(twice[0].serverId, twice[1].serverId);
            Assert.Equal("queued", Movie(new string('m', 300)).status);
        }

        [Fact]
        public void CheckQueueGetsPastAnUnreadableEntryAndAVanishedTemporaryCopy()
        {
            // Notes on temporary copies to delete: one whose copy is already gone, one whose copy is there.
            var temp = ApplicationSettings.Instance.TempFolder;
            var copy = Path.Combine(temp, Guid.NewGuid() + ".mkv");
            File.WriteAllText(copy, "movie");
            var notes = new[] { Path.Combine(temp, Guid.NewGuid() + ".txt"), Path.Combine(temp, Guid.NewGuid() + ".txt") };
            File.WriteAllText(notes[0], Path.Combine(temp, "gone.mkv"));
            File.WriteAllText(notes[1], copy);
            var movie = ConversionTests.NewMovieFile("Next.mkv");
            var next = QueueService.AddToQueue(movie, new Dictionary<string, string> { { "file", movie } }, out _);
            // Not valid JSON; CheckQueue must leave this file in place and still take the entry
            // after it.
            var unreadable = QueueService.Folder + "\\unreadable.params.txt";
            File.WriteAllText(unreadable, "{not json");

            // Run on a thread with a ten-second Join, so a hang makes the test fail instead of
            // blocking it.
            var check = new Thread(QueueService.CheckQueue) { IsBackground = true };
            check.Start();

            Assert.True(check.Join(10000));
            Assert.False(File.Exists(next));
            Assert.True(File.Exists(unreadable));
            Assert.False(File.Exists(copy));
            // Both note files are deleted, whether or not the copy they name still exists.
            Assert.DoesNotContain(notes, File.Exists);
        }

        [Fact]
        public void MovieListRefreshOutlivesAFailingUpdate()
        {
            var calls = 0;
            var nextPass = new ManualResetEventSlim();
            // Calls 1 to 3 come from RunOnce, call 4 from the loop's first pass and call 5 from
            // its next pass. Call 5 clears ThreadActive to end the loop and releases the wait.
            Action failing = () =>
            {
                if (++calls == 5)
                {
                    MovieListThread.ThreadActive = false;
                    nextPass.Set();
                }
                throw new InvalidOperationException("window closed");
            };
            MovieListThread.MovieListUpdated += failing;
            try
            {
                // RunOnce tries three times, then gives up.
                MovieListThread.RunOnce();
                Assert.Equal(3, calls);

                // The background loop's first pass fails too; its next pass, ten seconds on, still runs.
                MovieListThread.StartThread();
                // Fifteen seconds leaves room for the ten-second gap between passes.
                Assert.True(nextPass.Wait(15000));
            }
            finally
            {
                MovieListThread.MovieListUpdated -= failing;
            }
        }

        [Fact]
        public void CheckQueueRemovesAMovieFolderMarkedForDeletion()
        {
            var folder = MovieFolder("Old", Params("Old"), 3);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "part.ts"), "");

            // After this, the folder is gone from the list at once and is removed from disk on the
            // next CheckQueue, even with a subfolder and files inside.
            MainWindowModel.TryDeletingFolder(folder);

            Assert.Empty(MovieListThread.GetMovies().movies);
            QueueService.CheckQueue();
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void MovieListShowsNotProcessedSegmentsAndComplete()
        {
            MovieFolder("Plain", Params("Plain"));
            MovieFolder("Half", Params("Half", ",\"movieinfo\":{\"duration\":\"600\"}"), 12);
            var done = MovieFolder("Done", Params("Done"), 30, true);

            // A folder with params.txt and no playlist is reported as "not processed".
            Assert.Equal("not processed", Movie("Plain").status);
            var half = Movie("Half");
            Assert.Equal("segments-12", half.status);
            Assert.Equal("17%", half.formattedProgress);
            Assert.Equal("Ready to play now (Processed: 17%)", half.readableStatus);
            Assert.Equal("complete", Movie("Done").status);
            // Listing a complete movie also writes complete.txt into its folder.
            Assert.True(File.Exists(Path.Combine(done, "complete.txt")));
        }

        [Fact]
        public void MissingFileIsListedAsNotProcessedUnderTheNameCreateGives()
        {
            // Create's "Couldn't find file" answer lists the movie through this method, which
            // AddCurrentSessionMovie hands to the UI thread (WPF, not under Mono).
            var addMovie = typeof(MainWindowModel).GetMethod("AddCurrentSessionMovieInternal", BindingFlags.Instance | BindingFlags.NonPublic);
            var list = MainWindowModel.Instance.MovieList;
            list.Add(new MovieTypes.MoviesWithProcessInfo("Listed", "Listed", ".mkv", "", "Complete", null, "", "", "id-Listed"));

            addMovie.Invoke(MainWindowModel.Instance,
                new object[] { "Missing", ".mkv", "", new Dictionary<string, string>(), "not processed", null, "", false, "" });

            Assert.Equal("Not Processed", list.Single(m => m.DisplayName == "Missing").Status);
            // Cleans up the shared MovieList so that other tests do not see these entries.
            list.RemoveAll(m => m.DisplayName == "Missing" || m.DisplayName == "Listed");
        }

        [Fact]
        public void MovieListStatusRules()
        {
            MovieFolder("Five", Params("Five", ",\"movieinfo\":{\"duration\":\"600\"}"), 5);
            MovieFolder("NoInfo", Params("NoInfo"), 6);
            // The test's own process id, so the process named in params.txt is running.
            MovieFolder("Running", Params("Running", ",\"processid\":\"" + Process.GetCurrentProcess().Id + "\""));

            // Playable from six ten-second segments; without a duration the progress is time.
            Assert.Equal("Processed: 7%", Movie("Five").readableStatus);
            // Six segments of ten seconds give 60 seconds, shown as 00:01:00.
            Assert.Equal("Ready to play now (Processed: 00:01:00)", Movie("NoInfo").readableStatus);
            // No playlist yet but its VLC process lives: processing, reported to phones as not processed.
            Assert.Equal("Processing", Movie("Running").readableStatus);
            Assert.Equal("not processed", Movie("Running").status);

            // A zero duration, or movie info without one, keeps the time; no progress gives no percent.
            MovieFolder("Zero", Params("Zero", ",\"movieinfo\":{\"duration\":0}"), 6);
            Assert.Equal("Ready to play now (Processed: 00:01:00)", Movie("Zero").readableStatus);
            var noDuration = new MovieTypes.GetMoviesResult("Info", "segments-3",
                new Dictionary<string, object> { { "movieinfo", new Dictionary<string, object> { { "title", "Info" } } } });
            // "segments-3" gives 30 seconds, shown as 00:00:30.
            Assert.Equal("00:00:30", noDuration.formattedProgress);
            Assert.Null(new MovieTypes.GetMoviesResult().convertedpercent);
        }
    }
}
