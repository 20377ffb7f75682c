/*
 * Acts as the main window's view model and as the engine that turns streaming requests into
 * running VLC transcodes, each writing HTTP live-streaming segments into its own folder under the
 * working folder. Create is the central path: it resolves the requested file, either queues it or
 * claims a slot in VlcInstanceCount, creates the output folder, writes params.txt and cmd.txt,
 * starts VLC and then starts status and metadata threads. Create2 turns a compact request into the
 * sout string and player options that Create consumes. Static state ties Create, VLCExited, the
 * watchdog thread, the kill and delete paths and the analytics helpers together: the instance
 * count, the analytics dictionary, the clientid results and the shared process list. Info and
 * GetMovieInfoInternal run a separate VLC metadata dump and parse its log into nested
 * dictionaries. UpdateMovies keeps MovieList in step with MovieListThread's snapshot and drives
 * the taskbar progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Remoting;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;
using FluidKit.Controls;
using GalaSoft.MvvmLight;
using Hobbyist_Core;
using Microsoft.WindowsAPICodePack.Shell;
using Newtonsoft.Json;
using VLC_Streamer_Configuration.Pages;
using VLC_Streamer_Configuration.SettingsService;
using VLC_Streamer_Core;

namespace VLC_Streamer_Configuration.Models
{
    /// <summary>
    /// The constructor stores itself in the static Instance, so the static helpers that read
    /// Instance.MovieList (CheckMovieStatus, KillConversionProcess, Info) work on the most recently
    /// constructed model and need one to exist first.
    /// </summary>
    public class MainWindowModel : ObservableObject
    {
        /// <summary>
        /// Set by the constructor; static methods in this class dereference it without a null
        /// check.
        /// </summary>
        public static MainWindowModel Instance;
        /// <summary>
        /// Parameter dictionaries keyed by params.txt path; DeleteMovieCache and Modify remove an
        /// entry when its movie is deleted or its file is rewritten, so readers of the cache reload
        /// the file.
        /// </summary>
        public static Dictionary<string, Dictionary<string, object>> ParamCache = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Only UpdateMovies takes this lock, so it keeps concurrent UpdateMovies calls on one
        /// instance from interleaving the add, update and remove passes.
        /// </summary>
        readonly object _lockObject = new object();
        /// <summary>
        /// Loop condition for the watchdog thread; StopThread clears it so the loop ends after its
        /// current sleep.
        /// </summary>
        public static bool ConversionProcessCountActive = true;
        private static Thread _processCountWatchdogThread;

        private ObservableCollection<string> _limitDirectories;

        /// <summary>
        /// The watchdog starts at construction and from then on overwrites VlcInstanceCount every
        /// five seconds with the number of VLC processes actually running, replacing the increments
        /// and decrements that Create and VLCExited make.
        /// </summary>
        public MainWindowModel()
        {
            Instance = this;
            MovieList = new ObservableCollection<MovieTypes.MoviesWithProcessInfo>();
            _processCountWatchdogThread = new Thread(ProcessWatchdogThread);
            _processCountWatchdogThread.Start();
        }

        /// <summary>
        /// Per movie file, true while a metadata dump is in progress. GetMovieInfoInternal sets it
        /// before starting VLC and clears it once a result is cached or the wait times out; a
        /// caller that finds it set waits for the cache instead of launching a second dump.
        /// </summary>
        private static readonly Dictionary<string, bool> InfoConversionActiveDictionary = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a request's clientid to the result text of a conversion that started; Create
        /// answers a repeated clientid from here without starting VLC again.
        /// </summary>
        private static readonly Dictionary<string, string> ResultDictionary = new Dictionary<string, string>();
        /// <summary>
        /// Number of running conversions, compared with AppConfig.MaxVlcProcesses to decide whether
        /// Create queues. Create increments it before its file checks and decrements it on every
        /// early return after that point; VLCExited decrements it, clamped at zero.
        /// </summary>
        public static int VlcInstanceCount;

		/// <summary>
		/// Polls the process count every 5000 ms for as long as ConversionProcessCountActive stays
		/// true.
		/// </summary>
		void ProcessWatchdogThread()
        {
            while (ConversionProcessCountActive)
            {
                UpdateConversionProcessCount();
                Thread.Sleep(5000);
            }
        }
        /// <summary>
        /// The flag is cleared before Abort, so the loop would still end after its sleep if Abort
        /// threw; any exception from Abort is ignored.
        /// </summary>
        public void StopThread()
        {
            try
            {
                ConversionProcessCountActive = false;
                _processCountWatchdogThread.Abort();
            }
            catch { }
        }

		/// <summary>
		/// Value side of the analytics dictionary: Count is raised by IncrementSegmentCount, and
		/// WatchStarted is set on the first increment, or at creation by TryCreateAnalyticsEntry;
		/// GetSegmentCount reads both.
		/// </summary>
		private class AnalyticsCountRecord
        {
            public int Count = 0;
            public DateTime? WatchStarted = null;
        }

        /// <summary>
        /// Used as a dictionary key. As a struct it compares by its fields, so two records with the
        /// same MoviePath and FileType find the same entry.
        /// </summary>
        private struct MovieAnalyticsRecord
        {
            public string MoviePath;
            public string FileType;

            /// <summary>
            /// Last segment after the final backslash, e.g. "C:\Work\Movie" gives "Movie"; a path
            /// with no backslash is returned whole because LastIndexOf gives -1 and the substring
            /// starts at 0.
            /// </summary>
            public string MovieName
            {
                get
                {
                    if (string.IsNullOrEmpty(MoviePath))
                    {
                        return null;
                    }
                    return MoviePath.Substring(MoviePath.LastIndexOf("\\", StringComparison.Ordinal) + 1);
                }
            }
        }

        /// <summary>
        /// Filled when a request is queued (keyed by the source file), when a conversion starts
        /// (keyed by the output folder) and by TryCreateAnalyticsEntry; the helpers below look
        /// entries up by MovieName or MoviePath.
        /// </summary>
        private static readonly Dictionary<MovieAnalyticsRecord, AnalyticsCountRecord> AnalyticsQueueDictionary = new Dictionary<MovieAnalyticsRecord, AnalyticsCountRecord>();

        /// <summary>
        /// Holds the threads that Create starts to run CheckMovieStatus.
        /// </summary>
        public static List<Thread> movieStatusThreads = new List<Thread>();
        /// <summary>
        /// Per serverid, the number of "stream-" occurrences seen at the last stall check in
        /// CheckMovieStatus; it starts at 0 when monitoring begins.
        /// </summary>
        public static Dictionary<string, int> movieSegmentCount = new Dictionary<string, int>();

        /// <summary>
        /// Movie file to the temp log path of its latest metadata dump, so a later
        /// GetMovieInfoInternal call can also read a log left by an earlier run.
        /// </summary>
        private static readonly Dictionary<string, string> TempFileDictionary = new Dictionary<string, string>();

        /// <summary>
        /// These description properties read ConversionQualityService on every get, so they reflect
        /// the current preset values whenever a binding reads them.
        /// </summary>
        public string LowSettingsVideoDescription => "Video width: " + ConversionQualityService.GetSettings(ConversionQualitySelection.Low).VideoQuality.Width + " px, bitrate: " + ConversionQualityService.GetSettings(ConversionQualitySelection.Low).VideoQuality.Bitrate + " Kbps";

        public string LowSettingsAudioDescription => "Audio bitrate: " + ConversionQualityService.GetSettings(ConversionQualitySelection.Low).AudioQuality.Bitrate + " Kbps";

        public string NormalSettingsVideoDescription => "Video width: " + ConversionQualityService.GetSettings(ConversionQualitySelection.Normal).VideoQuality.Width + " px, bitrate: " + ConversionQualityService.GetSettings(ConversionQualitySelection.Normal).VideoQuality.Bitrate + " Kbps";

        public string NormalSettingsAudioDescription => "Audio bitrate: " + ConversionQualityService.GetSettings(ConversionQualitySelection.Normal).AudioQuality.Bitrate + " Kbps";

        public string HighSettingsVideoDescription => "Video width: " + ConversionQualityService.GetSettings(ConversionQualitySelection.High).VideoQuality.Width + " px, bitrate: " + ConversionQualityService.GetSettings(ConversionQualitySelection.High).VideoQuality.Bitrate + " Kbps";

        public string HighSettingsAudioDescription => "Audio bitrate: " + ConversionQualityService.GetSettings(ConversionQualitySelection.High).AudioQuality.Bitrate + " Kbps";

        public string VeryHighSettingsVideoDescription => "Video width: " + ConversionQualityService.GetSettings(ConversionQualitySelection.VeryHigh).VideoQuality.Width + " px, bitrate: " + ConversionQualityService.GetSettings(ConversionQualitySelection.VeryHigh).VideoQuality.Bitrate + " Kbps";

        public string VeryHighSettingsAudioDescription => "Audio bitrate: " + ConversionQualityService.GetSettings(ConversionQualitySelection.VeryHigh).AudioQuality.Bitrate + " Kbps";

        /// <summary>
        /// Three passes against one snapshot: add rows for new server ids, copy status fields into
        /// rows that still exist, remove rows that vanished; the taskbar state is set afterwards
        /// from the same snapshot.
        /// </summary>
        public void UpdateMovies()
        {
            lock (_lockObject)
            {
                var currList = MovieListThread.MovieList;
                // Only snapshot movies whose serverId has no row yet are taken, sorted by name;
                // conversions that fail come back null and are skipped.
                foreach (var movie in
                    currList.movies.Where(x => MovieList.All(y => y.serverId != x.serverId))
                        .ToList()
                        .OrderBy(x => x.name).ToList()
                        .Select(MoviesResultToMovieWithProcessInfo)
                        .Where(moviewithprocessinfo => moviewithprocessinfo != null))
                {
                    AddMovieToMovieList(movie);
                }
                // Rows are updated in place, keeping their process references and folders while
                // status, progress, display name and temp-copy path follow the snapshot.
                foreach (var movieWithInfo in MovieList)
                {
                    if (currList.movies.All(y => y.serverId != movieWithInfo.serverId)) continue;
                    var movie = currList.movies.First(y => y.serverId == movieWithInfo.serverId);
                    movieWithInfo.Status = movie.readableStatus;
                    movieWithInfo.FormattedProgress = movie.formattedProgress;
                    movieWithInfo.DisplayName = movie.displayedName;
                    movieWithInfo.FileToDelete = movie.fileToDelete;
                }
                // Runs after both passes, so a row added above survives because its serverId is in
                // the snapshot.
                MovieList.RemoveAll(x => currList.movies.All(y => y.serverId != x.serverId));
                // A movie counts as processing when its status contains "processing", a colon or a
                // percent sign.
                var processingMovieCount =
                    currList.movies.Count(movie => movie.readableStatus.ToLower().Contains("processing") || movie.readableStatus.ToLower().Contains(":") || movie.readableStatus.Contains("%"));
                if (processingMovieCount > 0)
                {
                    // Determinate progress is shown only when exactly one movie is processing and
                    // its status has a percent, e.g. formattedProgress "42%" becomes 0.42; the
                    // return skips the indeterminate state. A failed parse falls through to
                    // Indeterminate.
                    if (processingMovieCount == 1)
                    {
                        foreach (var processingMovie in currList.movies.Where(movie => movie.readableStatus.Contains("%")))
                        {
                            try
                            {
                                var percentconverted = int.Parse(processingMovie.formattedProgress.Replace("%", ""));
                                MainWindow.Instance.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
                                MainWindow.Instance.TaskbarItemInfo.ProgressValue = percentconverted / 100.0f;
                                return;
                            }
                            catch { }
                        }
                    }
                    MainWindow.Instance.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
                }
                else
                    MainWindow.Instance.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
            }
        }

        /// <summary>
        /// Falls back to a single default home folder when the setting is null, empty or throws on
        /// read, so callers always get at least one directory.
        /// </summary>
        static StringCollection LimitDirectoriesInternal
        {
            get
            {
                try
                {
                    var limitDirectoriesList = ApplicationSettings.Instance.LimitDirectoriesList;
                    if (limitDirectoriesList == null || limitDirectoriesList.Count == 0)
                    {
                        limitDirectoriesList = new StringCollection { BrowseHandler.GetDefaultHomeFolder() };
                    }
                    return limitDirectoriesList;
                }
                catch
                {
                    return new StringCollection { BrowseHandler.GetDefaultHomeFolder() };
                }
            }
        }

        /// <summary>
        /// Rebuilt from settings on every get, which is what lets UpdateDirectories refresh
        /// bindings simply by raising a change for this property.
        /// </summary>
        public ObservableCollection<string> LimitDirectories
        {
            get
            {
                _limitDirectories = new ObservableCollection<string>();
                foreach (var directory in LimitDirectoriesInternal)
                {
                    _limitDirectories.Add(directory);
                }
                return _limitDirectories;
            }
        }

        public void UpdateDirectories()
        {
            OnPropertyChanged("LimitDirectories");
        }

        /// <summary>
        /// Reloads the config before building the template. The ###keyint###, ###vb### (used for
        /// both maxrate and bufsize), ###width###, ###ab### and ##dest## tokens are filled later by
        /// the caller; "stream-###.ts" matches none of those tokens and is left as it is.
        /// </summary>
        public static string SoutTemplate
        {
            get
            {
                ConfigService.ReadCurrentConfig();
                return "--sout=#transcode{vcodec=h264" + (ApplicationSettings.Instance.ShowSubtitles ? ",soverlay" : "") + ",acodec=" + (AppConfig.AacAudio ? "aac" : "mp3") + ",channels=2,venc=x264{hrd=vbr,profile=baseline,level=3,preset=fast,keyint=###keyint###,ref=1,vbv-maxrate=###vb###,vbv-bufsize=###vb###},width=###width###" + (AppConfig.Framerate == 0 ? "" : ",fps=" + Math.Round(AppConfig.Framerate, 3)) + (ApplicationSettings.Instance.Deinterlace ? ",deinterlace" : "") + ",ab=###ab###}:std{access=livehttp{seglen=10,index=\"" + "##dest##" + "/stream.m3u8\",index-url=stream-###.ts},mux=ts{use-key-frames},dst=\"" + "##dest##" + "/stream-###.ts\"}";
            }
        }

        /// <summary>
        /// Same template built from arguments instead of settings: a Framerate of 0 omits fps,
        /// otherwise it is rounded to three places, e.g. 23.976023 gives 23.976; disableSubtitles
        /// drops the soverlay filter.
        /// </summary>
        public static string CustomSoutTemplate(bool disableSubtitles, bool AacAudio, double Framerate, bool Deinterlace)
        {
            return "--sout=#transcode{vcodec=h264" + (disableSubtitles ? "" : ",soverlay") + ",acodec=" + (AacAudio ? "aac" : "mp3") + ",channels=2,venc=x264{hrd=vbr,profile=baseline,level=3,preset=fast,keyint=###keyint###,ref=1,vbv-maxrate=###vb###,vbv-bufsize=###vb###},width=###width###" + (Framerate == 0 ? "" : ",fps=" + Math.Round(Framerate, 3)) + (Deinterlace ? ",deinterlace" : "") + ",ab=###ab###}:std{access=livehttp{seglen=10,index=\"" + "##dest##" + "/stream.m3u8\",index-url=stream-###.ts},mux=ts{use-key-frames},dst=\"" + "##dest##" + "/stream-###.ts\"}";
        }

        public ObservableCollection<MovieTypes.MoviesWithProcessInfo> MovieList { get; set; }

        public string WorkingFolder => ApplicationSettings.Instance.WorkingFolder;

        public string AddMoviesFolder => ApplicationSettings.Instance.AddMoviesFolder;

        public bool AddMoviesEnabled => ApplicationSettings.Instance.AddMoviesEnabled;

        /// <summary>
        /// Builds the output folder under the working folder from a sanitized name, with % replaced
        /// by _. A path over 243 characters is replaced by a folder named "a". Existing folders get
        /// numbered suffixes: with "Movie" and "Movie_1" taken, folderNumber ends at 3, "Movie_2"
        /// is created and postfix is "_2". newMovieName never includes the suffix. Returns false
        /// with an empty movieDir if creation throws.
        /// </summary>
        private static bool CreateMovieFolder(string movieName, out string movieDir, out string newMovieName, out string postfix)
        {
            postfix = "";
            movieName = FileService.GetCorrectFileName(movieName).Replace("%", "_");
            newMovieName = movieName;
            var baseDir = ApplicationSettings.Instance.WorkingFolder + "\\" + movieName;
            if (baseDir.Length > 243)
            {
                baseDir = ApplicationSettings.Instance.WorkingFolder + "\\a";
            }
            movieDir = baseDir.TrimEnd(' ');
            var folderNumber = 1;
            var movieNameCorrected = false;
            while (Directory.Exists(movieDir))
            {
                movieDir = baseDir + "_" + folderNumber++;
                movieNameCorrected = true;
            }
            try
            {
                Directory.CreateDirectory(movieDir);
                if (movieNameCorrected)
                {
                    postfix = "_" + (folderNumber - 1);
                }
            }
            catch (Exception)
            {
                movieDir = "";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Merges two sources: working-folder movie directories that contain params.txt, and queue
        /// entries. A failing entry is logged and skipped; a failure of the whole enumeration
        /// returns an empty list.
        /// </summary>
        public static List<MovieIDEntry> GetMovieIDs()
        {
            LogHelper.LogMessage("Retrieving a list of Movie ID's");
            try
            {
                var ret = new List<MovieIDEntry>();
                var dirs = MovieUtils.GetMovieDirs();
                var queue = QueueService.GetQueue();
                foreach (var dir in dirs.Where(dir => File.Exists(dir + "\\params.txt")))
                {
                    LogHelper.LogMessage("Examining directory " + dir);
                    try
                    {
                        var json = MovieUtils.DeserializeParams(dir + "\\params.txt");
                        var serverid = json.Where(p => p.Key.Equals("serverid")).Select(p => p.Value).FirstOrDefault();
                        var file = json.Where(p => p.Key.Equals("file")).Select(p => p.Value).FirstOrDefault();
                        var filetodelete = json.Where(p => p.Key.Equals("fileToDelete")).Select(p => p.Value).FirstOrDefault();
                        // Directory entries leave QueueParamsFileName empty, and Delete and Modify
                        // rely on that to tell them from queued entries.
                        ret.Add(new MovieIDEntry
                        {
                            Name = MovieUtils.GetDirName(dir),
                            FileType = Path.GetExtension(file.ToString()).Replace(".", ""),
                            ServerID = serverid.ToString(),
                            QueueParamsFileName = "",
                            ParamsPath = dir + "\\params.txt",
                            FileName = file.ToString().Replace("/", "\\"),
                            FileToDelete = filetodelete?.ToString() ?? ""
                        });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogMessage("Exception enumerating movie dir: " + ex.Message + " " + ex.StackTrace);
                    }
                }
                foreach (var queueEntry in queue)
                {
                    LogHelper.LogMessage("Examining queue file " + queueEntry);
                    try
                    {
                        // A null result means the queue file could not be used, and the entry is
                        // skipped.
                        var json = MovieUtils.AddServerIDIfNeeded(queueEntry.FileName);
                        if (json == null)
                        {
                            continue;
                        }
                        var serverid = json.Where(p => p.Key.Equals("serverid")).Select(p => p.Value).FirstOrDefault();
                        var fileobj = json.Where(p => p.Key.Equals("file")).Select(p => p.Value).FirstOrDefault();
                        // Queue entries carry no ParamsPath, FileType or FileToDelete, so Delete
                        // by name handles them through the queue branch only.
                        ret.Add(new MovieIDEntry
                        {
                            Name = Path.GetFileNameWithoutExtension(fileobj.ToString()),
                            FileName = fileobj.ToString(),
                            ServerID = serverid.ToString(),
                            QueueParamsFileName = queueEntry.FileName
                        });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogMessage("Exception enumerating movie dir: " + ex.Message + " " + ex.StackTrace);
                    }
                }
                return ret;
            }
            catch (Exception ex)
            {
                LogHelper.LogMessage("Exception enumerating movie dirs: " + ex.Message + " " + ex.StackTrace);
                return new List<MovieIDEntry>();
            }
        }

        public static string RemovePrefix(string file, string prefix)
        {
            if (file == null)
            {
                return "";
            }
            if (file.IndexOf(prefix) == 0)
            {
                if (file.Length > prefix.Length)
                {
                    var subfile = file.Substring(prefix.Length);
                    if (subfile.IndexOf(":") == -1)
                    {
                        return "\\\\" + subfile;
                    }
                    return subfile;
                }
            }
            return file;
        }

        /// <summary>
        /// A queued row is added only when the queue accepted the file; the queue params file path
        /// goes into the row's folder field and the file name is kept as given.
        /// </summary>
        void EnqueueMovie(string file, Dictionary<string, string> createParams)
        {
            LogHelper.LogMessage("EnqueueMovie " + file);
            bool enqueuesuccess;
            var queueParamsFile = QueueService.AddToQueue(file, createParams, out enqueuesuccess);
            if (enqueuesuccess)
            {
                AddCurrentSessionMovie(Path.GetFileNameWithoutExtension(file), Path.GetExtension(file), queueParamsFile, createParams, "queued", null, "", true, file);
            }
        }

        /// <summary>
        /// With a serverId, the first row with that id is overwritten field by field and the method
        /// returns; DisplayName is taken from the incoming Name. A null serverId, or no match,
        /// appends the row.
        /// </summary>
        void AddMovieToMovieList(MovieTypes.MoviesWithProcessInfo movieInfo)
        {
            if (movieInfo.serverId != null)
            {
                foreach (var foundMovie in MovieList.Where(x => x.serverId == movieInfo.serverId))
                {
                    foundMovie.Status = movieInfo.Status;
                    foundMovie.FormattedProgress = movieInfo.FormattedProgress;
                    foundMovie.Name = movieInfo.Name;
                    foundMovie.DisplayName = movieInfo.Name;
                    foundMovie.File = movieInfo.File;
                    foundMovie.FileToDelete = movieInfo.FileToDelete;
                    foundMovie.folder = movieInfo.folder;
                    foundMovie.FileType = movieInfo.FileType;
                    foundMovie.VLCProcess = movieInfo.VLCProcess;
                    foundMovie.processID = movieInfo.processID;
                    return;
                }
            }
            MovieList.Add(movieInfo);
        }

        /// <summary>
        /// The serverid comes from createParams when present, otherwise a new GUID. Queued rows are
        /// merged by serverId; all other statuses are matched by display name, raw or sanitized,
        /// and every matching row is updated. Status is title-cased, e.g. "not processed" becomes
        /// "Not Processed".
        /// </summary>
        void AddCurrentSessionMovieInternal(string movieName, string fileType, string folder, Dictionary<string, string> createParams,
            string status, Process process = null, string FileToDelete = "", bool retainFileName = false, string file = "")
        {
            var serverid = Guid.NewGuid().ToString();
            if (createParams != null)
            {
                if (createParams.ContainsKey("serverid"))
                {
                    serverid = createParams["serverid"];
                }
            }

            if (status.ToLower() == "queued")
            {
                AddMovieToMovieList(new MovieTypes.MoviesWithProcessInfo(movieName, FileService.GetCorrectFileName(movieName), fileType,
                    folder, CultureInfo.CurrentCulture.TextInfo.ToTitleCase(status), process, FileToDelete, file, serverid));
                return;
            }
            else
            {
                // Unless retainFileName is set, the row name becomes the output folder's last
                // segment, e.g. "...\Movie_2", so suffixed duplicates get their own rows.
                if (!retainFileName && folder != "")
                {
                    movieName = Path.GetFileName(folder);
                }

                if (!MovieList.Where(x => x.DisplayName == movieName || x.DisplayName == FileService.GetCorrectFileName(movieName)).Any())
                {
                    var correctedName = movieName;
                    if (createParams != null)
                    {
                        if (createParams.ContainsKey("name"))
                        {
                            correctedName = createParams["name"];
                        }
                    }
                    AddMovieToMovieList(new MovieTypes.MoviesWithProcessInfo(movieName, correctedName, fileType, folder, CultureInfo.CurrentCulture.TextInfo.ToTitleCase(status), process, FileToDelete, file, serverid));
                }
                else
                {
                    for (var i = 0; i < MovieList.Count; i++)
                    {
                        if (MovieList[i].DisplayName != movieName && MovieList[i].DisplayName != FileService.GetCorrectFileName(movieName)) continue;
                        var movieWithProc = MovieList[i];
                        movieWithProc.Status = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(status);
                        movieWithProc.FormattedProgress = "";
                        movieWithProc.FileType = fileType;
                        movieWithProc.VLCProcess = process;
                        movieWithProc.folder = folder;
                        movieWithProc.FileToDelete = FileToDelete;
                        if (process != null)
                        {
                            movieWithProc.processID = process.Id;
                        }
                        // Writing the element back through the indexer makes the
                        // ObservableCollection raise a replace notification for it.
                        MovieList[i] = movieWithProc;
                    }
                }
            }
            // Only reached by non-queued statuses, since the queued branch returns earlier.
            MovieListThread.RunOnce(true);
        }

        /// <summary>
        /// When the main window exists the work is posted to its dispatcher, so MovieList changes
        /// run on the window's thread; BeginInvoke does not wait, so the row may appear after this
        /// method returns. Without a window it runs inline.
        /// </summary>
        void AddCurrentSessionMovie(string movieName, string fileType, string folder, Dictionary<string, string> createParams, string status, Process process = null, string FileToDelete = "", bool retainFileName = false, string file = "")
        {
            if (MainWindow.Instance == null)
            {
                AddCurrentSessionMovieInternal(movieName, fileType, folder, createParams, status, process, FileToDelete, retainFileName, file);
            }
            else
            {
                MainWindow.Instance.Dispatcher.BeginInvoke
                    ((Action)(() =>
                    {
                        AddCurrentSessionMovieInternal(movieName, fileType, folder, createParams, status, process, FileToDelete, retainFileName, file);
                    }));
            }
        }

        /// <summary>
        /// Removing the id from the snapshot as well keeps a following UpdateMovies with the same
        /// snapshot from adding the row back.
        /// </summary>
        void DeleteCurrentSessionMovie(string serverId)
        {
            MovieList.RemoveAll(x => x.serverId == serverId);
            MovieListThread.MovieList.movies.RemoveAll(x => x.serverId == serverId);
        }

        public void RemoveMovies(List<MovieTypes.MoviesWithProcessInfo> items)
        {
            foreach (var movie in items)
            {
                MovieList.Remove(movie);
            }
        }

        /// <summary>
        /// Counts processes named "vlc" whose executable path equals the configured VLC path, which
        /// includes the metadata dumps started by GetMovieInfoInternal. A process that has exited
        /// or throws while being inspected is not counted.
        /// </summary>
        public static int GetConversionProcessCount()
        {
            var retVal = 0;
            var vlcpath = VLCService.GetVLCPath();
            var vlcprocesses = Process.GetProcessesByName("vlc");
            foreach (var process in vlcprocesses)
            {
                try
                {
                    if (process.HasExited)
                    {
                        continue;
                    }
                    // The WMI query lists every process, and it runs again for each VLC process
                    // found.
                    using (var searcher = new ManagementObjectSearcher(
                        "SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
                    using (var results = searcher.Get())
                    {
                        var query = from p in Process.GetProcesses()
                                    join mo in results.Cast<ManagementObject>()
                                        on p.Id equals (int)(uint)mo["ProcessId"]
                                    select new
                                    {
                                        Process = p,
                                        Path = (string)mo["ExecutablePath"],
                                    };
                        // Only a matching process with a different path is skipped; one with no
                        // WMI row is still counted.
                        if (query.Any(e => e.Process.Id == process.Id && e.Path != vlcpath))
                        {
                            continue;
                        }
                    }
                }
                catch
                {
                    continue;
                }
                retVal++;
            }
            return retVal;
        }

        /// <summary>
        /// The player options that create2 and the desktop put in a request; no other "--" key is
        /// passed on to VLC.
        /// </summary>
        private static readonly string[] PlayerOptions = { "--subsdec-encoding", "--sub-language", "--audio-language", "--rate", "--no-audio-time-stretch" };

        /// <summary>
        /// With test set, VLC is named "VLC", folder validation and the queue limit are skipped,
        /// "dest" replaces the destination, and the command line is returned instead of run.
        /// relaunch marks the second pass after a source is copied, and launchedFromDesktop allows
        /// the "args" key. The first Result string is the status, the second the error.
        /// </summary>
        public Result Create(Dictionary<string, string> createParams, bool ignoreDirLimit, bool test, bool relaunch, bool launchedFromDesktop, bool addToQueue = false)
        {
            try
            {
                string fileToDelete = "";
                string createdOnDesktop = "0";
                try
                {
                    // A missing key makes TryGetValue set null, which differs from "1", so such a
                    // request is logged as coming from a device.
                    createParams.TryGetValue("createdOnDesktop", out createdOnDesktop);
                }
                catch { }
                try
                {
                    createParams.TryGetValue("fileToDelete", out fileToDelete);
                } catch { }
                var createdFrom = createdOnDesktop == "1" ? "Computer" : "Device";
                LogHelper.LogAnalytics("CreateFrom/" + createdFrom, ApplicationSettings.AllowAnonymous);
                var createMethodStartTimeTicks = DateTime.Now.Ticks;
                var vlcInstallation = VLCService.GetVLCPath();
                if (test)
                {
                    vlcInstallation = "VLC";
                }
                if (vlcInstallation.Length == 0)
                {
                    return new Result("", "VLC not found");
                }

                string clientid;
                createParams.TryGetValue("clientid", out clientid);

                // A clientid that already started a conversion gets the stored result back and
                // nothing is launched.
                try
                {
                    if (clientid != null && ResultDictionary.ContainsKey(clientid))
                    {
                        var result = ResultDictionary.First(x => x.Key == clientid);
                        return new Result(result.Value, "");
                    }
                }
                catch { }

                if (!test && !FolderService.IsValidFolder(ApplicationSettings.Instance.WorkingFolder, out var invalidReason))
                {
                    return new Result("", "Invalid working folder");
                }

                var fileCollection = createParams.Where(p => p.Key.Equals("file"));
                if (!fileCollection.Any())
                {
                    return new Result("", "File not specified");
                }

                var file = fileCollection.First().Value;
                var origFile = file;
                // isDVD looks at the raw request; origBaseFile is the path with its dvdsimple
                // prefix removed, turned into a UNC path when it has no drive colon.
                var isDVD = file.StartsWith("dvdsimple:");
                var origBaseFile = RemovePrefix(RemovePrefix(file, "dvdsimple:///"), "dvdsimple://").Replace("\\\\/", "////");
                try
                {
                    // The id is added before any queueing, so the queued row, params.txt and the
                    // process list all share it.
                    if (!createParams.ContainsKey("serverid"))
                    {
                        createParams.Add("serverid", MovieUtils.CreateServerId());
                    }
                }
                catch { }

                if (!test && ApplicationSettings.Instance.LimitDirectories)
                {                    
                    try
                    {
                        file = BrowseHandler.ResolveDirectoryName(origBaseFile, out _, out _);
                        if (isDVD)
                        {
                            file = "dvdsimple:///" + file.Replace("\\", "/");
                        }
                    }
                    catch (AccessViolationException)
                    {
                        if (createdOnDesktop == "1")
                        {
                            file = origBaseFile;
                        }
                    }
                    if (file.StartsWith("\\\\"))
                    {
                        file = file.Replace("\\\\", "dvdsimple:///");
                    }
                    origBaseFile = RemovePrefix(RemovePrefix(file, "dvdsimple:///"), "dvdsimple://");
                }

                // Records the quality preset name in use, or an empty name if it cannot be read.
                if (!createParams.ContainsKey("set"))
                {                    
                    try
                    {
                        createParams.Add("set", ConversionQualityService.GetQualityName(ApplicationSettings.Instance.ConversionSetting));
                    }
                    catch
                    {
                        createParams.Add("set", "");
                    }
                }

                // Queues when the caller asks or when the running count has reached the maximum.
                // The analytics record starts at zero views. A queue check is started only for
                // requests queued because of the limit.
                if (addToQueue || (!test && VlcInstanceCount >= AppConfig.MaxVlcProcesses))
                {
                    var analyticsRecord = new MovieAnalyticsRecord
                    {
                        MoviePath = file,
                        FileType = Path.GetExtension(file) ?? ""
                    };
                    if (!AnalyticsQueueDictionary.ContainsKey(analyticsRecord))
                    {
                        AnalyticsQueueDictionary.Add(analyticsRecord, new AnalyticsCountRecord
                        {
                            Count = 0,
                        });
                    }

                    EnqueueMovie(file, createParams);

                    var queuedResponseTime = (DateTime.Now.Ticks - createMethodStartTimeTicks) / TimeSpan.TicksPerMillisecond;
                    LogHelper.LogMessage("Movie queued, it took " + queuedResponseTime + "ms.");
                    if (!addToQueue)
                        new Thread(QueueService.CheckQueue).Start();
                    return new Result("movie queued", "Movie has been added to the queue.");
                }
                // The slot is claimed here, and each failure return below gives it back, so the
                // count tracks only conversions that actually start.
                VlcInstanceCount++;
                // Checks origFile, the request before limit resolution, for the three-slash DVD
                // prefix.
                var dvdPath = origFile.IndexOf("dvdsimple:///") != -1;
                string movieDir;
                // A source that is not a file can still be a DVD folder, checked with and without
                // a trailing slash; a missing plain file gets a "not processed" row and an error.
                if (!test && !File.Exists(origBaseFile))
                {
                    if (dvdPath)
                    {
                        if (!Directory.Exists(origBaseFile) && !Directory.Exists(origBaseFile + "/"))
                        {
                            VlcInstanceCount--;
                            return new Result("", "Couldn't find file");
                        }
                        //handle the case where the DVD is in the root of the drive.
                        if (origBaseFile.IndexOf("/") == -1 && origBaseFile.IndexOf("\\") == -1)
                        {
                            movieDir = Path.GetPathRoot(file);
                            if (movieDir == "")
                            {
                                movieDir = origBaseFile;
                            }
                            movieDir = movieDir.Replace(":", "");
                        }
                        else
                        {
                            movieDir = file.Substring(Math.Max(origBaseFile.IndexOf("/"), origBaseFile.IndexOf("\\")) + 1);
                            if (movieDir.Length == 0 || movieDir.StartsWith("simple:///"))
                            {
                                var driveName = file.Replace("dvdsimple:///", "").Replace("/", "\\");
                                var drive = DriveInfo.GetDrives().FirstOrDefault(x => x.Name == driveName);
                                if (drive != null)
                                {
                                    movieDir = drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : drive.Name;
                                }
                            }
                        }
                    }
                    else
                    {
                        VlcInstanceCount--;
                        AddCurrentSessionMovie(Path.GetFileNameWithoutExtension(file), Path.GetExtension(file), "", createParams, "not processed");
                        return new Result("", "Couldn't find file");
                    }
                }
                else
                {
                    // For an existing file, the folder name is the source name without extension,
                    // e.g. "Movie.mkv" gives "Movie".
                    movieDir = Path.GetFileNameWithoutExtension(origBaseFile);
                    // A source that FolderService rejects is copied, with any same-named .srt, to
                    // a corrected location, and the copy becomes file and fileToDelete. An
                    // existing copy means a conversion of it is running, so the request is
                    // refused.
                    if (!FolderService.IsValidFile(origBaseFile))
                    {
                        var copyLoc = FileService.GetCorrectFileNameWithPath(Path.GetFileName(file));
                        var sourceSubtitleFile = Path.GetDirectoryName(origBaseFile) + "\\" + Path.GetFileNameWithoutExtension(origBaseFile) + ".srt";
                        if (File.Exists(sourceSubtitleFile))
                        {
                            var copySubtitleLoc = Path.GetDirectoryName(copyLoc) + "\\" + Path.GetFileNameWithoutExtension(copyLoc) + ".srt";
                            if (File.Exists(copySubtitleLoc))
                            {
                                VlcInstanceCount--;
                                return new Result("", "This movie is currently being converted");
                            }
                            File.Copy(sourceSubtitleFile, copySubtitleLoc);
                        }
                        if (File.Exists(copyLoc))
                        {
                            VlcInstanceCount--;
                            return new Result("", "This movie is currently being converted");
                        }
                        File.Copy(origBaseFile, copyLoc);
                        file = copyLoc;
                        fileToDelete = file;
                        createParams["file"] = file;
                        createParams["fileToDelete"] = fileToDelete;
                        // On the first pass, Create is rerun on a new thread with relaunch set and
                        // "encoding started" is returned at once. The slot is given back first
                        // because the rerun claims its own; the copy itself has already finished
                        // synchronously.
                        if (!relaunch)
                        {
                            VlcInstanceCount--;
                            new Thread(() =>
                            {
                                Create(createParams, ignoreDirLimit, test, true, launchedFromDesktop);
                            }).Start();
                            return new Result("encoding started", "");
                        }
                    }
                }

                // A DVD folder name that still begins with the tail of the prefix is cut down to
                // its last path segment.
                var movieName = movieDir;
                if (movieDir.StartsWith("simple:///"))
                {
                    movieName = movieDir.Substring("simple:///".Length);
                    if (movieName.Length > 0)
                    {
                        movieName = Path.GetFileName(movieName);
                    }
                }
                string outputFolder;
                string newMovieName;
                string postfix;
                if (!CreateMovieFolder(movieName, out outputFolder, out newMovieName, out postfix))
                {
                    VlcInstanceCount--;
                    AddCurrentSessionMovie(movieDir, Path.GetExtension(file), "", createParams, "not processed");
                    return new Result("", "Couldn't setup directory for output");
                }
                // movieName differs from newMovieName only when sanitizing changed it, e.g. "50%
                // Off" gives the folder "50_ Off"; the unsanitized name plus any postfix is then
                // kept as the display name.
                if (movieName != newMovieName && !createParams.ContainsKey("name"))
                {
                    createParams["name"] = movieName + postfix;
                }

                //Add name to params if not already present
                try
                {
                    // Dictionary.Add throws when "name" is already set, and the catch leaves the
                    // earlier value in place. An .mpeg inside a ".eyetv" directory takes that
                    // directory's name instead, e.g. "C:\Rec\Show.eyetv\x.mpeg" gives "show".
                    var nameParam = Path.GetFileName(outputFolder);
                    if (Path.GetExtension(file).ToLower() == ".mpeg")
                    {
                        if (Path.GetDirectoryName(file).ToLower().EndsWith(".eyetv"))
                        {
                            if (Path.GetDirectoryName(file).ToLower().Length > ".eyetv".Length)
                            {
                                nameParam = Path.GetFileName(Path.GetDirectoryName(file).ToLower());
                                nameParam = nameParam.Substring(0, nameParam.Length - ".eyetv".Length);
                            }
                        }
                    }
                    createParams.Add("name", nameParam);
                }
                catch { }

                // DVD names get the prefix back if limit resolution dropped it and use forward
                // slashes throughout.
                var fileName = GetMacFriendlyFileName(file);
                if (isDVD)
                {
                    if (!fileName.StartsWith("dvdsimple:///"))
                    {
                        fileName = "dvdsimple:///" + fileName.Replace("\\", "/");
                    }
                }
                if (isDVD)
                {
                    fileName = fileName.Replace("\\", "/");
                    if (fileName.EndsWith(":"))    //Needs to be bla/. NOT bla:
                    {
                        fileName += "/";
                    }
                }
                // This ProcessStartInfo only accumulates Arguments; the process started below
                // builds its own StartInfo from FileName, Arguments and WindowStyle alone.
                var startInfo = new ProcessStartInfo(vlcInstallation)
                    {
                        RedirectStandardOutput = true,
                        Arguments = "--ignore-config -I dummy --dummy-quiet --no-sout-all --no-crashdump "
                    };
                // Free player arguments come only from the desktop, never from a phone's request.
                var argParams = createParams.Where(p => p.Key.Equals("args"));
                if (argParams.Any() && launchedFromDesktop)
                {
                    startInfo.Arguments += CommandService.componentsSeparatedByString(argParams.First().Value) + " ";
                }
                var audioParams = createParams.Where(p => p.Key.Equals("audiotrack"));
                if (audioParams.Any())
                {
                    startInfo.Arguments += "--audio-track-id=" + CommandService.componentsSeparatedByString(audioParams.First().Value) + " ";
                }
                // Font options are added only when subtitles are shown and a custom font is
                // configured; the size is followed directly by the modifier setting.
                if (ApplicationSettings.Instance.CustomFont && ApplicationSettings.Instance.ShowSubtitles)
                {
                    startInfo.Arguments += "--freetype-font=\"" + ApplicationSettings.Instance.FontFamily + "\" --freetype-fontsize=" + ApplicationSettings.Instance.FontSize + ApplicationSettings.Instance.FontModifier + " ";
                }
                var subtitleParams = createParams.Where(p => p.Key.Equals("subtitletrack"));
                if (subtitleParams.Any())
                {
                    startInfo.Arguments += "--sub-track-id=" + CommandService.componentsSeparatedByString(subtitleParams.First().Value) + " ";
                }
                if (fileName.StartsWith("dvdsimple:///"))
                {
                    fileName = HttpUtility.UrlEncode(fileName).Replace("%2f", "/").Replace("%3a", ":").Replace("+", " ");
                }
                startInfo.Arguments += "\"" + fileName + "\" ";
                startInfo.Arguments += "vlc://quit";
                // A request without "sout" cannot produce output; it is shown as "not processed"
                // and the slot is released.
                if (!createParams.Where(p => p.Key.Equals("sout")).Any())
                {
                    VlcInstanceCount--;
                    AddCurrentSessionMovie(movieDir, Path.GetExtension(fileName), "", createParams, "not processed");
                    return new Result("", "Sout not specified");
                }
                // Keys in PlayerOptions are appended as " key=value", or bare when the value is
                // empty, as with --no-audio-time-stretch. Every key containing "sout" is appended
                // with ##dest## replaced by the output folder. Arguments follow the dictionary's
                // enumeration order.
                foreach (var param in createParams)
                {
                    var sout = param.Value;
                    if (PlayerOptions.Contains(param.Key))
                    {
                        startInfo.Arguments += " " + param.Key;
                        if (param.Value.Length > 0)
                        {
                            startInfo.Arguments += "=" + param.Value;
                        }
                    }
                    if (param.Key.IndexOf("sout") != -1)
                    {
                        if (test)
                        {
                            sout = sout.Replace("##dest##", "dest");
                        }
                        else
                        {
                            sout = sout.Replace("##dest##", outputFolder);
                        }
                        startInfo.Arguments += " " + sout;
                    }
                }
                // The avcodec strictness option is added whenever the sout asks for AAC audio.
                if (createParams["sout"].Contains("acodec=aac"))
                {
                    startInfo.Arguments += @" --sout-avcodec-strict=-2";
                }
                // VLC logs verbosely into errLog_<name>.txt inside the output folder.
                var logLoc = outputFolder + "\\errLog_" + movieName + ".txt";
                startInfo.Arguments += @" -vvv --extraintf=logger --file-logging --logfile=""" + logLoc + @"""";
                if (test)
                {
                    return new Result(CreateCmd(startInfo.Arguments, true), "");
                }

                Process vlcProcess;
                try
                {
                    LogHelper.LogMessage("Creating conversion process");
                    // Runs with a hidden window; a failed start gives back the slot claimed
                    // earlier.
                    vlcProcess = new Process
                    {
                        StartInfo =
                    {
                        FileName = vlcInstallation,
                        Arguments = startInfo.Arguments,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                    };
                    vlcProcess.Start();
                    LogHelper.LogMessage("Started conversion process");
                }
                catch
                {
                    VlcInstanceCount--;
                    return new Result("", "Could not start the VLC conversion process.");
                }
                try
                {
                    // Raising events is enabled so VLCExited runs when this process ends; a
                    // failure here is logged and the conversion continues.
                    vlcProcess.EnableRaisingEvents = true;
                    vlcProcess.Exited += VLCExited;
                }
                catch (Exception ex)
                {
                    LogHelper.LogMessage("Error setting process properties: " + ex.Message);
                }
                LogHelper.LogMessage("Turning off sleep");
                // Sleep stays off until VLCExited sees the running count reach zero.
                SleepService.TurnSleepOff();
                LogHelper.LogMessage("Sleep turned off");
                // The thread is created here but started only after params.txt and the analytics
                // record exist; the folder's last segment is passed as the name the analytics
                // entry is matched by.
                var checkStatusThread = new Thread(() =>
                {
                    CheckMovieStatus(outputFolder, createParams["serverid"], outputFolder.Substring(outputFolder.LastIndexOf("\\", StringComparison.Ordinal) + 1), Path.GetExtension(fileName).Replace(".", ""));   //check whether the movie is finished correctly after 60 seconds
                });

                var discoveryMovieName = movieDir;
                if (createParams.ContainsKey("name") && !string.IsNullOrEmpty(createParams["name"]))
                {
                    discoveryMovieName = createParams["name"];
                    LogHelper.LogMessage("params: createname: " + discoveryMovieName);
                }

                LogHelper.LogMessage("Deserializing params to write processid");
                // The process id goes into params.txt so KillConversionProcess can find the
                // process when the shared list has no entry, and so rows rebuilt from the snapshot
                // get processID.
                createParams["processid"] = vlcProcess.Id.ToString();
                var json = JsonConvert.SerializeObject(createParams);
                using (var writetext = new StreamWriter(outputFolder + "\\params.txt"))
                {
                    writetext.Write(json);
                }
                try
                {
                    vlcProcess.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                catch { }
                LogHelper.LogMessage("Adding session movie");
                AddCurrentSessionMovie(discoveryMovieName, Path.GetExtension(file), outputFolder, createParams, "processing", vlcProcess, fileToDelete, false, file);
                LogHelper.LogMessage("Movie added");
                // Started after params.txt is written, because the metadata thread reads that file
                // and rewrites it.
                ExtractMovieInfo(file, outputFolder + "\\params.txt");
                LogHelper.LogMessage("Movie info extracted");

                // Registering the process under the serverid is what KillConversionProcess(string)
                // uses to stop this conversion.
                MovieVLCProcessDictionary.Instance.ProcessList.Add(new MovieVLCProcessEntry { MovieID = createParams["serverid"], VLCProcessID = vlcProcess.Id });

                LogHelper.LogMessage("Process added to list");
                // cmd.txt keeps a runnable copy of the command with the real VLC path.
                WriteCmdFile(outputFolder, startInfo.Arguments);

                var responseTime = (DateTime.Now.Ticks - createMethodStartTimeTicks) / TimeSpan.TicksPerMillisecond;
                LogHelper.LogMessage("Movie added in " + responseTime + "ms.");

                try
                {
                    // Keyed by the output folder, replacing any record for it, so
                    // MarkAnalyticsEntry can match the folder name that CheckMovieStatus reports.
                    AnalyticsQueueDictionary[new MovieAnalyticsRecord
                    {
                        MoviePath = outputFolder,
                        FileType = Path.GetExtension(fileName) ?? ""
                    }] = new AnalyticsCountRecord();

                    checkStatusThread.Start();
                    movieStatusThreads.Add(checkStatusThread);

                    // A duplicate clientid makes Add throw; the catch swallows it after the status
                    // thread has already started.
                    if (!string.IsNullOrEmpty(clientid))
                    {
                        ResultDictionary.Add(clientid, "encoding started");
                    }
                }
                catch { }

                return new Result("encoding started", "");
            }
            catch (Exception ex)
            {
                LogHelper.LogMessage("Movie creation crashed with the following reason: " + ex.Message + " " + ex.StackTrace);
                return new Result("not found", "Unable to create movie - Windows says " + ex.Message);
            }
        }

        public void UpdateConversionProcessCount()
        {
            VlcInstanceCount = GetConversionProcessCount();
        }

        /// <summary>
        /// Forward slashes are changed to backslashes, then on a separate thread the movie info is
        /// looked up using the serverid from params.txt and written back into params.txt under
        /// "movieinfo"; errors are ignored.
        /// </summary>
        public static void ExtractMovieInfo(string movieFile, string paramsTxtPath)
        {
            movieFile = movieFile.Replace("/", "\\");
            new Thread(() =>
            {
                try
                {
                    var movieParams = MovieUtils.DeserializeParams(paramsTxtPath);
                    if (GetMovieInfoInternal(movieFile, movieParams["serverid"].ToString(), out _, out var movieInfo))
                    {
                        movieParams["movieinfo"] = movieInfo;
                        using (var writetext = new StreamWriter(paramsTxtPath))
                        {
                            var newJson = JsonConvert.SerializeObject(movieParams);
                            writetext.Write(newJson);
                        }
                    }
                }
                catch { }
            }).Start();
        }

        /// <summary>
        /// Combines a monitor thread with a synchronous analytics check. Every 300000 ms the
        /// monitor stops once the row is "complete", and kills the conversion when the playlist is
        /// gone or its segment count has not changed since the last check, e.g. 30 then 30. The
        /// baseline is 0, so a playlist with no segments after five minutes is also killed.
        /// </summary>
        public static void CheckMovieStatus(string MoviePath, string serverid, string movieName, string FileType)
        {
            movieSegmentCount[serverid] = 0;
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        Thread.Sleep(300000);
                        string moviem3u8;
                        // The .tmp playlist is preferred when present, with stream.m3u8 as the
                        // fallback.
                        if (File.Exists(MoviePath + "\\stream.m3u8.tmp"))
                        {
                            moviem3u8 = MoviePath + "\\stream.m3u8.tmp";
                        }
                        else
                        {
                            moviem3u8 = MoviePath + "\\stream.m3u8";
                        }
                        var movieWithInfo = Instance.MovieList.FirstOrDefault(x => x.serverId == serverid);
                        if (movieWithInfo != null)
                        {
                            if (movieWithInfo.Status.ToLower() == "complete")
                            {
                                break;
                            }
                        }
                        if (!File.Exists(moviem3u8))
                        {
                            KillConversionProcess(serverid);
                            break;
                        }
                        String data;
                        // ReadWrite sharing lets the playlist be read while VLC still has it open
                        // for writing.
                        using (var fs = new FileStream(moviem3u8, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var textReader = new StreamReader(fs))
                        {
                            data = textReader.ReadToEnd();
                        }
                        var segments = new Regex("stream-").Matches(data).Count;
                        if (segments == movieSegmentCount[serverid])
                        {
                            KillConversionProcess(serverid);
                            break;
                        }
                        movieSegmentCount[serverid] = segments;
                    }
                    catch { }
                }
            }).Start();

            // Runs on the status thread Create started, so this 60-second wait does not hold up
            // Create. No playlist means Fail; complete.txt or at least one segment means Succeed;
            // anything else, including a read error, is Fail.
            Thread.Sleep(60000);
            if (!File.Exists(MoviePath + "\\stream.m3u8"))
            {
                MarkAnalyticsEntry(movieName, "Create/Fail/" + FileType);
                return;
            }
            if (File.Exists(MoviePath + "\\complete.txt"))
            {
                MarkAnalyticsEntry(movieName, "Create/Succeed/" + FileType);
                return;
            }
            string playlistPath;
            if (File.Exists(MoviePath + "\\stream.m3u8.tmp"))
            {
                playlistPath = MoviePath + "\\stream.m3u8.tmp";
            }
            else
            {
                playlistPath = MoviePath + "\\stream.m3u8";
            }
            try
            {
                var sr = new StreamReader(playlistPath);
                var data = sr.ReadToEnd();
                sr.Close();
                if (new Regex("stream-").Matches(data).Count > 0)
                {
                    MarkAnalyticsEntry(movieName, "Create/Succeed/" + FileType);
                    return;
                }
            }
            catch { }
            MarkAnalyticsEntry(movieName, "Create/Fail/" + FileType);
        }



        /// <summary>
        /// Quotes the executable, the configured path or "VLC" in test, and removes "
        /// --dummy-quiet", so "--ignore-config -I dummy --dummy-quiet --no-sout-all" becomes
        /// "--ignore-config -I dummy --no-sout-all".
        /// </summary>
        public static string CreateCmd(string arguments, bool test)
        {
            var commandLine = "\"";
            if (!test)
            {
                commandLine += VLCService.GetVLCPath();
            }
            else
            {
                commandLine += "VLC";
            }
            commandLine += "\" ";
            arguments = arguments.Replace(" --dummy-quiet", "");
            commandLine += arguments;
            return commandLine;
        }

        /// <summary>
        /// Always uses the real VLC path and writes cmd.txt as UTF-8.
        /// </summary>
        static void WriteCmdFile(string movieDir, string arguments)
        {
            File.WriteAllText(movieDir + @"\cmd.txt", CreateCmd(arguments, false), Encoding.UTF8);
        }

        public static string GetMacFriendlyFileName(string fileName)
        {
            if (fileName.IndexOf("dvdsimple:////") == 0)
            {
                return "dvdsimple:////" + GetMacFriendlyFileName(fileName.Substring("dvdsimple:////".Length));
            }
            else if (fileName.IndexOf("dvdsimple:///") == 0)
            {
                return "dvdsimple:///" + GetMacFriendlyFileName(fileName.Substring("dvdsimple:///".Length));
            }
            else if (fileName.IndexOf("dvdsimple://") == 0)
            {
                return "dvdsimple://" + GetMacFriendlyFileName(fileName.Substring("dvdsimple://".Length));
            }
            return fileName.Replace(@"/", @"\");
        }

        void VLCExited(object sender, EventArgs e)
        {
            var proc = sender as Process;
            // Rows rebuilt from params.txt have no Process object, so they are matched by their
            // stored nonzero processID instead.
            var exitedMovies = MovieList.Where(x => x.VLCProcess == proc || (x.VLCProcess == null && x.processID != 0 && x.processID == proc.Id));
            LogHelper.LogMessage("Conversion process exited");
            try
            {
                if (exitedMovies.Any())
                {
                    var exitedMovie = exitedMovies.First();
                    // Marks the row complete by name with retainFileName set; a crash is recorded
                    // for exit code 1, and any temporary source copy is deleted.
                    MainWindow.Instance.Dispatcher.BeginInvoke
                                 ((Action)(() =>
                                 {
                                     AddCurrentSessionMovie(exitedMovie.Name, "", exitedMovie.folder, null, "complete", null, "", true);
                                 }));
                    if ((proc != null) && (proc.ExitCode == 1))
                    {
                        MarkAnalyticsEntry(exitedMovie.Name, "Create/Crash/" + exitedMovie.FileType.Replace(".", ""));
                    }
                    exitedMovie.DeleteFileToDeleteIfExists();
                }
                // The count is clamped at zero, and sleep is allowed again once no conversions
                // remain.
                VlcInstanceCount--;
                if (VlcInstanceCount < 0)
                {
                    VlcInstanceCount = 0;
                }
                if (VlcInstanceCount == 0)
                {
                    SleepService.TurnSleepOn();
                }
            }
            catch (Exception)
            {

            }
            // Runs whether or not a row matched, so the freed slot can go to a queued movie.
            new Thread(QueueService.CheckQueue).Start();
        }

        /// <summary>
        /// Only folders holding params.txt count, which is what Delete checks before marking a
        /// folder.
        /// </summary>
        static bool IsMovieFolder(string folder)
        {
            return File.Exists(folder + @"\params.txt");
        }

        /// <summary>
        /// Kills every process registered for the movie id and removes its entries. With none
        /// registered, it falls back to the processid in the row's params.txt; the "Didn't find"
        /// message is logged on that path even when the fallback kill succeeded.
        /// </summary>
        private static void KillConversionProcess(string movieId)
        {
            LogHelper.LogMessage("Killing conversion process for movie ID:" + movieId);
            var movieProcesses = MovieVLCProcessDictionary.Instance.ProcessList.Where(p => p.MovieID == movieId).ToList();
            LogHelper.LogMessage("Found movie processes: " + movieProcesses.Count);
            if (!movieProcesses.Any())
            {
                try
                {
                    var movieWithProcessInfo = Instance.MovieList.FirstOrDefault(x => x.serverId == movieId);
                    if (movieWithProcessInfo != null)
                    {
                        var pid =
                             int.Parse(MovieUtils.DeserializeParams(movieWithProcessInfo.folder + "\\params.txt")
                                                 .Where(p => p.Key == "processid")
                                                 .Select(p => p.Value)
                                                 .FirstOrDefault().ToString());

                        LogHelper.LogMessage("Killing VLC process");
                        var vlcProcess = Process.GetProcessById(pid);
                        vlcProcess.Kill();
                        vlcProcess.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogMessage("Exception while terminating process: " + ex.Message + " " + ex.StackTrace);
                }
                LogHelper.LogMessage("Didn't find a VLC process");
                return;
            }
            foreach (var movieProcess in movieProcesses)
            {
                try
                {
                    LogHelper.LogMessage("Killing VLC process");
                    var vlcProcess = Process.GetProcessById(movieProcess.VLCProcessID);
                    vlcProcess.Kill();
                    vlcProcess.WaitForExit();
                }
                catch (Exception ex)
                {
                    LogHelper.LogMessage("VLC process not killed with exception " + ex.Message + " " + ex.StackTrace);
                }
                if (MovieVLCProcessDictionary.Instance.ProcessList != null)
                    MovieVLCProcessDictionary.Instance.ProcessList.RemoveAll(x => x.MovieID == movieId);
            }
        }

        /// <summary>
        /// Kills the first process registered with this pid, removes its entries, and returns right
        /// away, so the lazy query is not enumerated after the list changes.
        /// </summary>
        public static void KillConversionProcess(int processID)
        {
            var movieProcesses = MovieVLCProcessDictionary.Instance.ProcessList.Where(p => p.VLCProcessID == processID);
            if (!movieProcesses.Any())
            {
                LogHelper.LogMessage("Didn't find a VLC process");
                return;
            }
            foreach (var movieProcess in movieProcesses)
            {
                try
                {
                    LogHelper.LogMessage("Killing VLC process");
                    var process = Process.GetProcessById(movieProcess.VLCProcessID);
                    process.Kill();
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    LogHelper.LogMessage("VLC process not killed with exception " + ex.Message);
                }
                if(MovieVLCProcessDictionary.Instance.ProcessList != null)
                    MovieVLCProcessDictionary.Instance.ProcessList.RemoveAll(x => x.VLCProcessID == processID);
                return;
            }
        }

        /// <summary>
        /// Logs State only when an entry matches by folder name or full path, or when the state is
        /// a deletion; with no match FirstOrDefault gives a default pair whose key name is null.
        /// </summary>
        public static void MarkAnalyticsEntry(string movieName, string State, bool ignore = false)
        {
            try
            {
                var result = AnalyticsQueueDictionary.Where(entry => entry.Key.MovieName == movieName || entry.Key.MoviePath == movieName).FirstOrDefault();
                if (State.Contains("Create/Deleted/") || !string.IsNullOrEmpty(result.Key.MovieName))
                {
                    
                    LogHelper.LogAnalytics(State, ApplicationSettings.AllowAnonymous);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 when no entry matches, -1 once more than 330 seconds have passed since the
        /// first counted segment, otherwise the count. A null WatchStarted compares as now, so it
        /// gives the count.
        /// </summary>
        public static int GetSegmentCount(string movieName)
        {
            try
            {
                var result = AnalyticsQueueDictionary.Where(entry => entry.Key.MovieName == movieName).FirstOrDefault();
                if (!string.IsNullOrEmpty(result.Key.MovieName))
                {
                    if (DateTime.Now.Subtract(result.Value.WatchStarted ?? DateTime.Now).TotalSeconds > 330.0)
                    {
                        return -1;
                    }
                    return result.Value.Count;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Returns the stored extension, which includes its dot where it came from
        /// Path.GetExtension, or "" when no entry matches.
        /// </summary>
        public static string GetFileType(string movieName)
        {
            try
            {
                var result = AnalyticsQueueDictionary.Where(entry => entry.Key.MovieName == movieName).FirstOrDefault();
                if (!string.IsNullOrEmpty(result.Key.MovieName))
                {
                    return result.Key.FileType;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// AnalyticsCountRecord is a class, so the indexer gives the stored instance and the
        /// increment changes it in place; the first increment also starts the watch clock.
        /// </summary>
        public static void IncrementSegmentCount(string movieName)
        {
            try
            {
                var result = AnalyticsQueueDictionary.Where(entry => entry.Key.MovieName == movieName).FirstOrDefault();
                if (!string.IsNullOrEmpty(result.Key.MovieName))
                {
                    AnalyticsQueueDictionary[result.Key].Count++;
                    if (!AnalyticsQueueDictionary[result.Key].WatchStarted.HasValue)
                    {
                        AnalyticsQueueDictionary[result.Key].WatchStarted = DateTime.Now;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops the cached movie info by file name, and the cached parameters by params path when
        /// that file still exists.
        /// </summary>
        private static void DeleteMovieCache(MovieIDEntry movie)
        {
            try
            {
                MovieInfoCache.infoResultDictionary.Remove(movie.FileName);
            }
            catch { }

            if (movie.ParamsPath != null && File.Exists(movie.ParamsPath))
            {
                try
                {
                    ParamCache.Remove(movie.ParamsPath);
                }
                catch { }
            }
        }

        public static void DeleteMovieCache(string path)
        {
            try
            {
                ParamCache.Remove(path);
            }
            catch { }
        }

        /// <summary>
        /// Finds the movie by id when one is given, otherwise by name. With neither, the empty
        /// entry falls through to the empty-name checks and returns "Couldn't find movie"; an id or
        /// name that matches nothing gives null.
        /// </summary>
        public Result Delete(string movie, string id)
        {
            var movieEntry = new MovieIDEntry();
            var movieIds = GetMovieIDs();
            if (!string.IsNullOrEmpty(id))
            {
                LogHelper.LogMessage("Deleting movie by id - verbose logging");
                movieEntry = movieIds.Where(entry => entry.ServerID == id).FirstOrDefault();
            }
            else if (!string.IsNullOrEmpty(movie))
            {
                LogHelper.LogMessage("Deleting movie by name - verbose logging");
                movieEntry = movieIds.Where(entry => entry.Name == movie).FirstOrDefault();
            }
            if (movieEntry == null)
            {
                return new Result("", "Couldn't find movie");
            }
            // For a movie whose source was copied, a GUID-named .txt containing that copy's path
            // is written beside it.
            if (!string.IsNullOrEmpty(movieEntry.FileToDelete))
            {
                try
                {
                    File.WriteAllText(Path.GetDirectoryName(movieEntry.FileToDelete) + "\\" + Guid.NewGuid().ToString() + ".txt", movieEntry.FileToDelete, Encoding.UTF8);
                } catch {}
            }           
            LogHelper.LogMessage("Deleting movie cache entry");
            DeleteMovieCache(movieEntry);
            LogHelper.LogMessage("Movie cache entry deleted");
            // Queued movies are removed by deleting their queue params file, and their row is
            // removed on the UI thread; no folder is involved.
            if (!string.IsNullOrEmpty(movieEntry.QueueParamsFileName))
            {
                LogHelper.LogMessage("Deleting movie from queue");
                try
                {
                    File.Delete(movieEntry.QueueParamsFileName);
                }
                catch (VLC_Streamer_Core.FileNotFoundException)
                {
                    LogHelper.LogMessage("Couldn't find movie");
                    return new Result("", "Couldn't find movie");
                }
                catch (IOException ex)
                {
                    LogHelper.LogMessage("Couldn't delete movie");
                    return new Result(ex.Message, "Movie not removed");
                }
                if (!string.IsNullOrEmpty(movieEntry.Name))
                {
                    MainWindow.Instance.Dispatcher.BeginInvoke
                     ((Action)(() =>
                     {
                         DeleteCurrentSessionMovie(movieEntry.ServerID);
                     }));
                }
                LogHelper.LogMessage("movie deleted");
                DeleteMovieCache(movieEntry);
                LogHelper.LogMessage("Movie cache entry deleted");
                return new Result("movie deleted", "");
            }
            // For folder movies the folder name is the requested name, or the entry's name when
            // deleting by id.
            var dirName = string.IsNullOrEmpty(movie) ? movieEntry.Name : movie;
            if(string.IsNullOrEmpty(dirName))
            {
                LogHelper.LogMessage("Couldn't find movie because movie name is empty");
                return new Result("", "Couldn't find movie");
            }
            if (dirName == "")
            {
                LogHelper.LogMessage("Couldn't find movie because movie name is empty");
                return new Result("", "Couldn't find movie");
            }
            if (!string.IsNullOrEmpty(movieEntry.FileType))
            {
                MarkAnalyticsEntry(dirName, "Create/Deleted/" + movieEntry.FileType.Replace(".", ""));
            }
            // Refuses any folder without params.txt, so only movie folders are marked.
            var dir = ApplicationSettings.Instance.WorkingFolder + "\\" + dirName;
            if (!IsMovieFolder(dir))
            {
                LogHelper.LogMessage("Folder not deleted - it may not be a VLC Streamer working folder");
                return new Result("", "Folder not deleted - it may not be a VLC Streamer working folder");
            }
            try
            {
                LogHelper.LogMessage("Killing VLC process");
                // The kill and row removal are posted to the dispatcher and run after the marker
                // is written; this method does not wait for them.
                MainWindow.Instance.Dispatcher.BeginInvoke
                             ((Action)(() =>
                             {
                                 if (!string.IsNullOrEmpty(movieEntry.ServerID))
                                 {
                                     KillConversionProcess(movieEntry.ServerID);
                                     DeleteCurrentSessionMovie(movieEntry.ServerID);
                                 }
                             }));

                TryDeletingFolder(dir);
            }
            catch (DirectoryNotFoundException ex)
            {
                LogHelper.LogMessage(ex.Message + " " + ex.StackTrace);
                return new Result("", "Couldn't find movie folder");
            }
            catch (IOException ex)
            {
                LogHelper.LogMessage(ex.Message + " " + ex.StackTrace);
                return new Result(ex.Message, "Movie folder not removed");
            }
            catch (UnauthorizedAccessException ex)
            {
                LogHelper.LogMessage(ex.Message + " " + ex.StackTrace);
                return new Result("", "Movie folder not removed - access denied");
            }
            catch (Exception ex)
            {
                LogHelper.LogMessage(ex.Message + " " + ex.StackTrace);
                return new Result(ex.Message, "Movie folder not removed");
            }
            LogHelper.LogMessage("movie deleted");
            DeleteMovieCache(movieEntry);
            LogHelper.LogMessage("Movie cache entry deleted");
            return new Result("movie deleted", "");
        }

        /// <summary>
        /// Writes only an empty "_deleteMe" marker; the folder itself is not removed by this
        /// method.
        /// </summary>
        public static void TryDeletingFolder(string moviePath)
        {
            File.WriteAllText(moviePath + "/_deleteMe", "");
            LogHelper.LogMessage("Deleting folder: " + moviePath + " , _deleteMe file created");
        }

        /// <summary>
        /// Keys the entry by the file's directory, e.g. "C:\Work\Movie\stream-3.ts" gives
        /// "C:\Work\Movie" with type ".ts", and starts the watch clock; an existing entry for the
        /// directory leaves everything unchanged.
        /// </summary>
        internal static void TryCreateAnalyticsEntry(string path)
        {
            if (AnalyticsQueueDictionary.Where(entry => entry.Key.MoviePath == Path.GetDirectoryName(path)).Any())
            {
                return;
            }
            AnalyticsQueueDictionary.Add(new MovieAnalyticsRecord
            {
                MoviePath = Path.GetDirectoryName(path),
                FileType = Path.GetExtension(path) ?? ""
            }, new AnalyticsCountRecord
            {
                Count = 0,
                WatchStarted = DateTime.Now
            });
        }

        /// <summary>
        /// Successful result of Info: the file string as requested, and the parsed metadata.
        /// </summary>
        public struct InfoReturnType
        {
            public string file;
            public Dictionary<string, object> info;
        }

        /// <summary>
        /// Resolves the file the same way Create does under directory limits, then uses the
        /// resolved path as both file and movie id for the lookup. On success it adds
        /// convertedPercent from the matching row's progress when the metadata has none.
        /// </summary>
        public static object Info(Dictionary<string, string> commands)
        {
            var fileCollection = commands.Where(p => p.Key.Equals("file"));
            if (!fileCollection.Any())
            {
                return new Result("", "File not specified");
            }
            var file = fileCollection.Single().Value.Replace("/", "\\");
            var origFile = RemovePrefix(RemovePrefix(file, "dvdsimple:///"), "dvdsimple://").Replace("\\\\/", "////");

            if (ApplicationSettings.Instance.LimitDirectories)
            {
                try
                {
                    file = BrowseHandler.ResolveDirectoryName(origFile, out _, out _);
                }
                catch (AccessViolationException)
                {
                }
                if (file.StartsWith("\\\\"))
                {
                    file = file.Replace("\\\\", "dvdsimple:///");
                }
                origFile = RemovePrefix(RemovePrefix(file, "dvdsimple:///"), "dvdsimple://");
            }
            origFile = origFile.Replace("/", "\\");
            string error;
            Dictionary<string, object> result;
            var movieId = origFile;
            if (GetMovieInfoInternal(origFile, movieId, out error, out result))
            {
                var originalFile = fileCollection.Single().Value;

                //enhance with conversion progress, if present
                if (!result.ContainsKey("convertedPercent"))
                {
                    if (Instance.MovieList.Any(x => x.File == originalFile))
                    {
                        var movie = Instance.MovieList.First(x => x.File == originalFile);
                        if (!string.IsNullOrEmpty(movie.FormattedProgress))
                        {
                            result["convertedPercent"] = movie.FormattedProgress;
                        }
                    }
                }

                return new InfoReturnType { file = fileCollection.Single().Value, info = result };
            }
            return new Result("", error);
        }

        /// <summary>
        /// Returns from the cache when possible. Otherwise the first caller for a file sets the
        /// active flag and runs VLC's dumpmeta interface, logging into a new temp file; later
        /// callers poll the cache. Polling stops after 1500 rounds of 100 ms or 15 seconds,
        /// whichever comes first.
        /// </summary>
        static bool GetMovieInfoInternal(string movieFile, string movieId, out string errorMessage, out Dictionary<string, object> result)
        {
            var vlcInstallation = VLCService.GetVLCPath();
            errorMessage = "";
            result = null;
            if (vlcInstallation.Length == 0)
            {
                errorMessage = "VLC not found";
                return false;
            }

            if(MovieInfoCache.infoResultDictionary.ContainsKey(movieFile))
            {
                var currDict = MovieInfoCache.infoResultDictionary[movieFile];
                if (currDict != null)
                {
                    result = currDict;
                    return true;
                }
            }
            var outputFile = Path.GetTempFileName();
            var readingOutput = false;
            Process vlcProcess = null;
            if (!InfoConversionActiveDictionary.ContainsKey(movieFile) || !InfoConversionActiveDictionary[movieFile])
            {
                InfoConversionActiveDictionary[movieFile] = true;
                readingOutput = true;
                vlcProcess = new Process
                {
                    StartInfo =
                {
                    FileName = vlcInstallation,
                    Arguments = "--no-crashdump --ignore-config -I luaintf --lua-intf dumpmeta \"" + movieFile + "\" --file-logging --logfile=\"" + outputFile + "\" -V dummy -A dummy",
                    WindowStyle = ProcessWindowStyle.Hidden
                }
                };
                vlcProcess.Start();
                MovieVLCProcessDictionary.Instance.ProcessList.Add(new MovieVLCProcessEntry
                {
                    MovieID = movieId,
                    VLCProcessID = vlcProcess.Id
                });
            }
            var possibleExistingFile = "";
            try
            {
                if (TempFileDictionary.ContainsKey(movieFile))
                {
                    possibleExistingFile = TempFileDictionary[movieFile];
                }
            }
            catch (Exception) { };
            // The previous temp path is kept in possibleExistingFile before this call's log
            // replaces it, so an earlier run's finished log can still be used.
            TempFileDictionary[movieFile] = outputFile;
            var outsideStart = DateTime.Now;
            for (var iterCount = 0; iterCount < 1500; iterCount++)
            {
                if ((DateTime.Now - outsideStart).TotalMilliseconds >= 15 * 1000)
                {
                    break;
                }
                // A caller that did not launch VLC waits for the launcher to cache a result while
                // the flag is still set.
                if (!readingOutput && InfoConversionActiveDictionary.ContainsKey(movieFile) && InfoConversionActiveDictionary[movieFile])
                {
                    if (MovieInfoCache.infoResultDictionary.ContainsKey(movieFile))
                    {
                        var currDict = MovieInfoCache.infoResultDictionary[movieFile];
                        if (currDict != null)
                        {
                            result = currDict;
                            return true;
                        }
                    }
                }
                else
                {
                    if (!(string.IsNullOrEmpty(possibleExistingFile)))
                    {
                        if (File.Exists(possibleExistingFile))
                        {
                            try
                            {
                                var outputLines = File.ReadAllLines(possibleExistingFile);
                                // A log counts as finished when it has more than two lines and its
                                // last line is the logger's stop marker; the process is then
                                // killed, the log deleted, the result parsed and cached, and the
                                // flag cleared.
                                if (outputLines.Count() > 2)
                                {
                                    if (outputLines[outputLines.Count() - 1] == "-- logger module stopped --")
                                    {
                                        try
                                        {
                                            vlcProcess.Kill();
                                        }
                                        catch { }
                                        try
                                        {
                                            File.Delete(possibleExistingFile);
                                        }
                                        catch { }
                                        if (outputLines.Count() < 2)
                                        {
                                            InfoConversionActiveDictionary[movieFile] = true;
                                            errorMessage = "Could not get movie information";
                                            return false;
                                        }
                                        result = DictionaryFromOutputArray(outputLines);
                                        MovieInfoCache.infoResultDictionary.Add(movieFile, result);
                                        InfoConversionActiveDictionary[movieFile] = false;
                                        return true;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    try
                    {
                        var outputLines = File.ReadAllLines(outputFile);
                        if (outputLines.Count() > 2)
                        {
                            if (outputLines[outputLines.Count() - 1] == "-- logger module stopped --")
                            {
                                try
                                {
                                    vlcProcess.Kill();
                                }
                                catch { }
                                try
                                {
                                    File.Delete(outputFile);
                                }
                                catch { }
                                if (outputLines.Count() < 2)
                                {
                                    InfoConversionActiveDictionary[movieFile] = true;
                                    errorMessage = "Could not get movie information";
                                    return false;
                                }
                                result = DictionaryFromOutputArray(outputLines);
                                MovieInfoCache.infoResultDictionary.Add(movieFile, result);
                                InfoConversionActiveDictionary[movieFile] = false;
                                return true;
                            }
                        }
                    }
                    catch { }
                }
                Thread.Sleep(100);
            }
            // On timeout the process and its log are cleaned up sixty seconds later on a
            // background thread, and the flag is cleared so a later call can try again.
            new Thread(() =>
            {
                Thread.Sleep(60 * 1000);
                try
                {
                    vlcProcess.Kill();
                }
                catch (Exception)
                {
                }
                try
                {
                    File.Delete(outputFile);
                }
                catch { }
            }).Start();
            InfoConversionActiveDictionary[movieFile] = false;
            errorMessage = "timed out waiting for the response";
            return false;
        }

        /// <summary>
        /// Splits a dump line into key and value at the first ": "; a value that itself contains ":
        /// " produces more than two parts, and the line's value is then treated as empty.
        /// </summary>
        private static readonly string[] separator = new string[] { ": " };

        /// <summary>
        /// Keeps only "lua: " lines. Indentation drives nesting: a valueless "Stream N" line opens
        /// a child dictionary, and a smaller indent closes one level. Afterwards each stream moves
        /// into a "tracks-&lt;type&gt;" list with a "track" number. "Stream 0", "  Type: Video", "
        /// Codec: H264", "Duration: 00:10" give Duration plus tracks-video [{Type, Codec, track
        /// 0}].
        /// </summary>
        public static Dictionary<string, object> DictionaryFromOutputArray(string[] outputLines)
        {
            var lastIndent = 0;
            var entryList = new List<Dictionary<string, object>>();
            var retVal = new Dictionary<string, object>();
            entryList.Add(retVal);
            foreach (var line in outputLines)
            {
                if (line.StartsWith("--"))  //Unlike the normal lua dump command, luaintf always starts and stops the logger.  Don't include any lines from it
                    continue;
                if (!line.StartsWith("lua: "))
                    continue;
                var paramValue = line.Substring("lua: ".Length);
                var trimmedLine = paramValue.Trim();
                var indent = paramValue.Length - trimmedLine.Length;
                // lastIndent only grows and is not lowered when a level closes, so each drop below
                // it closes just one level.
                if (indent > lastIndent)
                {
                    lastIndent = indent;
                }
                else if (indent < lastIndent && entryList.Count > 1)
                {
                    entryList.RemoveAt(entryList.Count - 1);
                }
                var parameters = trimmedLine.Split(separator, StringSplitOptions.None);
                var key = parameters[0];
                var value = "";
                if (parameters.Count() == 2)
                {
                    value = parameters[1].Trim();
                }
                var currentEntry = entryList[entryList.Count - 1];
                // A key with an empty value is stored only when it starts with "Stream"; other
                // empty keys are dropped.
                if (!string.IsNullOrEmpty(value))
                {
                    currentEntry[key] = value;
                }
                else if (key.StartsWith("Stream"))
                {
                    var newDict = new Dictionary<string, object>();
                    entryList.Add(newDict);
                    currentEntry[key] = newDict;
                }
            }
            foreach (var key in retVal.Keys.ToList())
            {
                if (key.StartsWith("Stream"))
                {
                    var keySplit = key.Split(' ');
                    if (keySplit.Length == 2)
                    {
                        var stream = int.Parse(keySplit[1]);
                        var dictValue = retVal[key] as Dictionary<string, object>;
                        dictValue["track"] = stream;
                        var arrayKey = dictValue["Type"] as string;
                        if (!string.IsNullOrEmpty(arrayKey))
                        {
                            arrayKey = "tracks-" + arrayKey.ToLower();
                            var trackList = new ArrayList();
                            if (retVal.ContainsKey(arrayKey))
                            {
                                try
                                {
                                    trackList = retVal[arrayKey] as ArrayList;
                                    if (trackList == null)
                                    {
                                        trackList = new ArrayList();
                                        retVal[arrayKey] = trackList;
                                    }
                                }
                                catch { }
                            }
                            trackList.Add(dictValue);
                            retVal[arrayKey] = trackList;
                            retVal.Remove(key);
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Parses "value" as a JSON object and copies each key into the params file of the first
        /// movie with that id, overwriting existing keys. Queued movies use their queue file,
        /// others working folder\name\params.txt. The parameter cache is cleared and the movie list
        /// refreshed.
        /// </summary>
        public static Result Modify(Dictionary<string, string> createParams)
        {
            var value = getValue(createParams, "value");
            if (value.Length == 0)
            {
                return new Result("", "value not specified");
            }
            var serializer = MovieUtils.CreateJSONSerializer();
            var reader = new JsonTextReader(new StringReader(value));
            var modifyDict = serializer.Deserialize<Dictionary<string, object>>(reader);
            value = getValue(createParams, "id");
            if (value.Length == 0)
            {
                return new Result("", "movie id not specified");
            }
            foreach (var movie in GetMovieIDs().Where(movie => movie.ServerID == value))
            {
                DeleteMovieCache(movie);
                var paramsPath = movie.QueueParamsFileName;
                if (string.IsNullOrEmpty(paramsPath))
                {
                    paramsPath = ApplicationSettings.Instance.WorkingFolder + "\\" + movie.Name + "\\params.txt";
                }
                if (!File.Exists(paramsPath))
                {
                    return new Result("", "params.txt not found");
                }
                var origDict = MovieUtils.DeserializeParams(paramsPath);
                foreach (var p in modifyDict)
                {
                    origDict[p.Key] = p.Value;
                }
                var json = JsonConvert.SerializeObject(origDict);
                using (var writetext = new StreamWriter(paramsPath))
                {
                    writetext.Write(json);
                }
                try
                {
                    ParamCache.Remove(paramsPath);
                }
                catch { }
                MovieListThread.RunOnce(true);
                return new Result("movie updated", "");
            }
            return new Result("", "movie not found");
        }

        /// <summary>
        /// Returns "" for a missing key, which the callers treat as not given.
        /// </summary>
        public static string getValue(Dictionary<string, string> createParams, string key)
        {
            var urlParams = createParams.Where(p => p.Key == key);
            if (!urlParams.Any())
            {
                return "";
            }
            return urlParams.First().Value;
        }

        /// <summary>
        /// Starts from the default settings, or the current configuration when usehelpersettings
        /// (or usehelpersettings2) is 1, then applies per-request overrides, builds the sout from
        /// the template and merges the result into the request before calling Create as a non-test,
        /// non-desktop request, so "args" is ignored.
        /// </summary>
        public object Create2(Dictionary<string, string> createParams)
        {
            var usingHelperSettings = 0;
            var val = getValue(createParams, "usehelpersettings");
            if (val.Length > 0)
            {
                usingHelperSettings = int.Parse(val);
            }
            else
            {
                val = getValue(createParams, "usehelpersettings2");
                if (val.Length > 0)
                {
                    usingHelperSettings = int.Parse(val);
                }
            }
            var defaultValue = ConversionQualityService.GetDefaultValue();
            var audioBitrate = defaultValue.AudioQuality.Bitrate.ToString();
            var videoBitrate = defaultValue.VideoQuality.Bitrate.ToString();
            var keyframe = defaultValue.VideoQuality.Keyframe.ToString();
            var width = defaultValue.VideoQuality.Width.ToString();
            var disableSubtitles = !ApplicationSettings.DefaultShowSubtitles;
            var aacAudio = ApplicationSettings.DefaultAudioEncoding.ToLower() == "aac";
            var framerate = ApplicationSettings.DefaultFramerate;
            var deinterlace = ApplicationSettings.DefaultDeinterlace;
            var subEncoding = ApplicationSettings.DefaultSubEncoding;
            var subLanguage = ApplicationSettings.DefaultSubLanguage;
            var audioLanguage = ApplicationSettings.DefaultSubLanguage;
            var speedAdjustmentOn = ApplicationSettings.DefaultSpeedAdjustmentOn;
            var speedAdjustment = ApplicationSettings.DefaultSpeedAdjustment;
            if (usingHelperSettings == 1)
            {
                ConfigService.ReadCurrentConfig();
                var conversionQualityValue = ConversionQualityService.Value;
                audioBitrate = conversionQualityValue.AudioQuality.Bitrate.ToString();
                videoBitrate = conversionQualityValue.VideoQuality.Bitrate.ToString();
                keyframe = conversionQualityValue.VideoQuality.Keyframe.ToString();
                width = conversionQualityValue.VideoQuality.Width.ToString();
                disableSubtitles = !ApplicationSettings.Instance.ShowSubtitles;
                aacAudio = AppConfig.AacAudio;
                framerate = AppConfig.Framerate;
                deinterlace = ApplicationSettings.Instance.Deinterlace;
                subEncoding = ApplicationSettings.Instance.SubtitleEncoding;
                subLanguage = ApplicationSettings.Instance.SubtitleLanguage;
                audioLanguage = ApplicationSettings.Instance.AudioLanguage;
                speedAdjustmentOn = ApplicationSettings.Instance.SpeedAdjustmentOn;
                speedAdjustment = ApplicationSettings.Instance.SpeedAdjustment;
            }

            val = getValue(createParams, "ab");
            if (!string.IsNullOrEmpty(val))
            {
                audioBitrate = val;
            }
            val = getValue(createParams, "vb");
            if (!string.IsNullOrEmpty(val))
            {
                videoBitrate = val;
            }
            val = getValue(createParams, "keyframe");
            if (!string.IsNullOrEmpty(val))
            {
                keyframe = val;
            }
            val = getValue(createParams, "preflanguage");
            if (!string.IsNullOrEmpty(val))
            {
                subLanguage = val;
            }
            val = getValue(createParams, "audiolanguage");
            if (!string.IsNullOrEmpty(val))
            {
                audioLanguage = val;
            }
            val = getValue(createParams, "width");
            if (!string.IsNullOrEmpty(val))
            {
                width = val;
            }
            val = getValue(createParams, "subtitles");
            if (val.Length > 0)
            {
                disableSubtitles = val != "1";
            }
            val = getValue(createParams, "acodec");
            if (val == "aac")
            {
                aacAudio = true;
            }
            else if (val == "mp3")
            {
                aacAudio = false;
            }
            // fps is parsed with the invariant culture, so "29.97" works whatever the machine's
            // locale.
            val = getValue(createParams, "fps");
            if (val.Length > 0)
            {
                framerate = double.Parse(val, CultureInfo.InvariantCulture);
            }
            val = getValue(createParams, "deinterlace");
            if (val.Length > 0)
            {
                deinterlace = val == "1";
            }
            val = getValue(createParams, "subencoding");
            if (val.Length > 0)
            {
                subEncoding = val;
            }
            var sout = CustomSoutTemplate(
                            disableSubtitles,
                            aacAudio,
                            framerate,
                            deinterlace);
            sout = sout.Replace("###keyint###", keyframe);
            sout = sout.Replace("###width###", width);
            sout = sout.Replace("###vb###", videoBitrate);
            sout = sout.Replace("###ab###", audioBitrate);
            // A width of 0 drops the width setting from the sout.
            sout = sout.Replace("width=0", "");
            // The colon in the zone offset is removed, so an offset written "+02:00" is stored as
            // "+0200".
            var date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
            var index = date.LastIndexOf(":");
            date = date.Substring(0, index) + date.Substring(index + 1);
            int seglen = 10;
            val = getValue(createParams, "seglen");
            if (val.Length > 0)
            {
                seglen = int.Parse(val);
            }
            var dict = new Dictionary<string, string> {
			{ "command", "create2" },
			{ "date", date },
			{ "width", width },
			{ "seglen", seglen.ToString() },
			{ "type", "file" },
			{ "keyframe", keyframe },
			{ "sout", sout }
                };
            // Subtitle encoding and language are passed only when subtitles are enabled; languages
            // are wrapped in quotes.
            if (!disableSubtitles)
            {
                if (subEncoding.Length > 0)
                {
                    dict["--subsdec-encoding"] = subEncoding;
                }
                if (subLanguage.Length > 0)
                {
                    dict["--sub-language"] = "\"" + subLanguage + "\"";
                }

            }
            if (audioLanguage.Length > 0)
            {
                dict["--audio-language"] = "\"" + audioLanguage + "\"";
            }

            val = getValue(createParams, "adjustspeed");
            if (val.Length > 0)
            {
                speedAdjustmentOn = val == "1";
            }
            // A missing or unparsable rate makes float.Parse throw, and the configured speed is
            // kept.
            val = getValue(createParams, "adjustspeedrate");
            try
            {
                speedAdjustment = float.Parse(val, CultureInfo.InvariantCulture);
            }
            catch { }
            // The rate is written with two decimals in en-US form, e.g. 1.1 becomes "1.10", and
            // audio time stretching is turned off whenever a rate other than 1 is set.
            if (speedAdjustmentOn && speedAdjustment != 1f)
            {
                dict.Add("--rate", string.Format(CultureInfo.GetCultureInfo("en-US"), "{0:0.00}", speedAdjustment));
                dict.Add("--no-audio-time-stretch", "");
            }
            // Values built here overwrite any same-named keys the request already had.
            foreach (var param in dict)
            {
                createParams[param.Key] = param.Value;
            }
            return Create(createParams, false, false, false, false);
        }

        /// <summary>
        /// Builds a row from the snapshot's saved parameters: DisplayName prefers the "name"
        /// parameter, Name and folder come from the folder name, and processid is parsed when
        /// present. Any failure, such as a missing "file", returns null, which both callers skip.
        /// </summary>
        private static MovieTypes.MoviesWithProcessInfo MoviesResultToMovieWithProcessInfo(MovieTypes.GetMoviesResult movie)
        {
            try
            {
                var createParams = movie.createParams;
                var file = createParams["file"] as string;
                var movieName = movie.name;
                if (createParams.ContainsKey("name"))
                {
                    try
                    {
                        movieName = createParams["name"] as string;
                    }
                    catch { }
                }
                var serverid = "";
                if (createParams.ContainsKey("serverid"))
                {
                    try
                    {
                        serverid = createParams["serverid"] as string;
                    }
                    catch { }
                }
                var processid = 0;
                if (createParams.ContainsKey("processid"))
                {
                    try
                    {
                        processid = int.Parse(createParams["processid"] as string);
                    }
                    catch { }
                }
                return new MovieTypes.MoviesWithProcessInfo
                {
                    DisplayName = movieName,
                    FormattedProgress = movie.formattedProgress,
                    File = file,
                    FileType = Path.GetExtension(file).Replace(".", ""),
                    Status = movie.readableStatus,
                    VLCProcess = null,
                    processID = processid,
                    Name = movie.name,
                    folder = ApplicationSettings.Instance.WorkingFolder + "\\" + movie.name,
                    serverId = serverid
                };
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Loads every snapshot movie into MovieList; AddMovieToMovieList merges rows that share a
        /// serverId.
        /// </summary>
        public void GetExistingMovies()
        {
            foreach (var movie in MovieListThread.MovieList.movies)
            {
                var movieWithProcessInfo = MoviesResultToMovieWithProcessInfo(movie);
                if (movieWithProcessInfo != null)
                {
                    AddMovieToMovieList(movieWithProcessInfo);
                }
            }
        }
    }
}
