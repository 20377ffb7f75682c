/*
 * Watches a folder for new movie files and adds each one once it stops changing. The constructor
 * and each AddMoviesFolder change call updateBehaviourToMatchSettings. That method clears pending
 * state and stops the old timer; when auto-add is live, it loads the already-added names and runs
 * scanDirectories at once and then every 30 seconds on new threads. scanDirectories hands unseen,
 * non-hidden movie files to considerAddingMovie. A file is added only when its last write is at
 * least 120 seconds old and its size matches the previous scan's snapshot; its name is then
 * recorded and the list saved.
 */
namespace VLC_Streamer_Configuration
{
    using System;
    using System.Linq;
    using VLC_Streamer_Configuration.Pages;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Timers;
    using VLC_Streamer_Configuration.Models;
    using Timer = System.Timers.Timer;

    public class AutoAddManager
    {
        /// <summary>
        /// True only when auto-add is enabled and a folder is set; scanDirectories rechecks it
        /// before each file, so turning it off stops a running scan.
        /// </summary>
        public bool autoAddDirectoryIsLive
        {
            get { return _model.AddMoviesEnabled && !string.IsNullOrEmpty(_model.AddMoviesFolder); }
        }
        /// <summary>
        /// Keep track of newly seen movies while we wait for them to finish copying across
        /// </summary>
        private Dictionary<string, MovieFileAttributes> _possibleNewMovie;
        /// <summary>
        /// File names, without folders, of movies already auto-added; every scan skips them, and
        /// SaveAutoAddMovieList persists them one per line.
        /// </summary>
        public List<string> AutoAddedMovies;
        /// <summary>
        /// Fires every 30 seconds while auto-add is live; each tick starts scanDirectories on a new
        /// thread.
        /// </summary>
        private Timer _scanDirectoryTimer;
        private readonly MainWindowModel _model;


        /// <summary>
        /// Snapshot of a file's size and last write time, compared between scans to tell whether
        /// copying has finished.
        /// </summary>
        public struct MovieFileAttributes
        {
            public System.DateTime LastWriteTime;
            public long FileSize;
        }

        public AutoAddManager(MainWindowModel model)
        {
            _model = model;

            model.PropertyChanged += (sender, args) =>
                                         {
                                             if (args.PropertyName == "AddMoviesFolder")
                                             {
                                                 updateBehaviourToMatchSettings();
                                             }
                                         };

            updateBehaviourToMatchSettings();
        }

        /// <summary>
        /// Built from the folder in ApplicationSettings, not from the model's AddMoviesFolder that
        /// scanDirectories reads.
        /// </summary>
        public string autoAddListPath()
        {
            return SettingsService.ApplicationSettings.Instance.AddMoviesFolder + "\\_VlcStreamerAutoAdded.txt";
        }

        public void updateBehaviourToMatchSettings()
        {
            _possibleNewMovie = new Dictionary<string, MovieFileAttributes>();

            if (_scanDirectoryTimer != null) _scanDirectoryTimer.Stop();


            AutoAddedMovies = new List<string>();
            // When auto-add is off, nothing is loaded or scanned, the list stays empty and no
            // timer runs.
            if (autoAddDirectoryIsLive)
            {
                loadAutoAddedMovies();
                _scanDirectoryTimer = new Timer(30000) { AutoReset = true };
                _scanDirectoryTimer.Elapsed += (sender, args) => new Thread(scanDirectories).Start();
                new Thread(scanDirectories).Start();
                _scanDirectoryTimer.Start();
            }
        }

        /// <summary>
        /// Replaces AutoAddedMovies from the list file. A missing file is created with just the
        /// header, and an unreadable or empty file is logged and leaves the current list as it is.
        /// </summary>
        public void loadAutoAddedMovies()
        {
            //check file exists
            if (!File.Exists(autoAddListPath()))
            {
                AutoAddedMovies = new List<string>();
                SaveAutoAddMovieList();
                return;
            }

            string[] contents = null;
            try
            {
                contents = File.ReadAllLines(autoAddListPath());
            }
            catch
            {
                //who cares 
            }

            if (contents == null || !contents.Any())
            {
                //problem reading
                Hobbyist_Core.LogHelper.LogMessage("unable to load auto-add-movies.");
                return;
            }
            //trim comments from the string
            var noComments = contents.Where(path => !path.StartsWith("#") && path.Length > 0).ToList();
            // Header lines begin with "#" and are dropped along with blank lines, so a file
            // holding only the header gives an empty list.
            AutoAddedMovies = noComments;

        }

        /// <summary>
        /// Rewrites the whole list file as the fixed header followed by the names joined with
        /// newlines. A null list writes nothing, and any write failure is only logged.
        /// </summary>
        public void SaveAutoAddMovieList()
        {
            string contents =
                "# VLC Streamer Auto-Added Movies.\r\n# Movies in this list have already been added once and will be ignored\r\n# VLC Streamer will skip movies where the size has changed in the last 30 seconds, or the file has been modified in the last 120 seconds\r\n# Please restart VLC Streamer if you manually edit this list\r\n";
            try
            {
                if (AutoAddedMovies == null) return;

                var goodMovies = new List<string>();
                for (int i = 0; i < AutoAddedMovies.Count; i++)
                {
                    try
                    {
                        goodMovies.Add(AutoAddedMovies[i]);
                    }
                    catch
                    {
                    }
                }

                var joinedMovies = string.Join(Environment.NewLine, goodMovies);
                if (joinedMovies.Length > 0) contents += joinedMovies;

                File.WriteAllText(autoAddListPath(), contents);
            }
            catch
            {
                Hobbyist_Core.LogHelper.LogMessage("Unable to save auto-add movies to : " + autoAddListPath());
            }
        }


        public void addMovieForFile(string path)
        {
            MainWindow.Instance.AddMovie(path, false);
            Hobbyist_Core.LogHelper.LogAnalytics("CreateFrom / AutoAdd", true);
        }


        /// <summary>
        /// Decides over two scans whether a file is finished. Example: a copy last written at
        /// 12:00:00 and first spotted at 12:00:10 is only snapshotted. At 12:01:40 the write is 100
        /// seconds old, so the snapshot is refreshed. At 12:02:10 it is 130 seconds old and the
        /// size equals the 12:01:40 snapshot, so the file is added.
        /// </summary>
        public void considerAddingMovie(string partialPath)
        {
            Hobbyist_Core.LogHelper.LogMessage(partialPath + " being considered for auto-add");

            MovieFileAttributes? newAttributes = null;
            //ok now we can see file attributes
            try
            {
                var fileSize = new FileInfo(partialPath).Length;
                var lastModified = File.GetLastWriteTime(partialPath);
                newAttributes = new MovieFileAttributes() { FileSize = fileSize, LastWriteTime = lastModified };
            }
            catch (System.Exception)
            {
                // A file that vanished or cannot be read is skipped without changing its snapshot.
                return;
            }


            MovieFileAttributes? oldAttributes = null;
            try
            {
                oldAttributes = _possibleNewMovie[partialPath];
            }
            catch (System.Exception)
            {
                //if this doesn't exist yet, add it into the dictionary be shure
                Hobbyist_Core.LogHelper.LogMessage(partialPath + " auto add - first spot of this file");

                _possibleNewMovie[partialPath] = newAttributes.Value;
                return;
            }



            //ok, we definitely have old attributes and new ones.

            //if it's changed recently, don't do anything yet
            var val = newAttributes.Value;
            var lastWriteTime = val.LastWriteTime;
            // Measured from the fresh write time, so any write in the last 120 seconds defers the
            // file, however old its snapshot is.
            var secondsSinceEditMade = (DateTime.Now - lastWriteTime).TotalSeconds;
            if (secondsSinceEditMade < 120)
            {
                //modified in the last couple of minutes.. leave it be
                Hobbyist_Core.LogHelper.LogMessage(partialPath + " last modified " + secondsSinceEditMade + " seconds ago. Updating attributes");

                _possibleNewMovie[partialPath] = newAttributes.Value;
                return;
            }
            else
            {
                Hobbyist_Core.LogHelper.LogMessage(partialPath + " last modified " + secondsSinceEditMade + " seconds ago. Still considering");
            }

            //if it's a different file size as well, we should wait until it matches (unchanged since the last scan)
            if (val.FileSize != oldAttributes.Value.FileSize)
            {
                Hobbyist_Core.LogHelper.LogMessage(partialPath + " size changing, so not processing yet");

                // Storing the new size makes the next scan compare against this one, so the file
                // needs one unchanged interval to pass.
                _possibleNewMovie[partialPath] = newAttributes.Value;
                return;
            }

            //ok, at this stage, the file is possibly ready for auto-addition into the system. It definitely exists, it hasn't been written to in the last 120 seconds and the file-size hasn't changed since the last scan
            Hobbyist_Core.LogHelper.LogMessage(partialPath + " file size unchanged at " + val.FileSize);
            Hobbyist_Core.LogHelper.LogMessage(partialPath + " ready to add for processing");
            // Only the file name is recorded, matching how scanDirectories checks for earlier
            // additions.
            AutoAddedMovies.Add(Path.GetFileName(partialPath));
            addMovieForFile(partialPath);
            // Saving right after each addition keeps the file from being added again after a
            // restart.
            SaveAutoAddMovieList();
        }

        /// <summary>
        /// Lists non-hidden files in the model's folder and passes each one that is a movie and not
        /// yet auto-added to considerAddingMovie; a listing failure is logged and ends the scan.
        /// </summary>
        public void scanDirectories()
        {
            Hobbyist_Core.LogHelper.LogMessage("auto-add scanning directories");

            var dirPath = _model.AddMoviesFolder;
            string[] files = { "" };
            try
            {
                files = Directory.EnumerateFiles(dirPath).Select(file => new { file, info = new FileInfo(file) })
                    .Where(e => (e.info.Attributes & FileAttributes.Hidden) == 0).Select(e => e.file).ToArray();
            }
            catch (System.Exception excp)
            {
                Hobbyist_Core.LogHelper.LogMessage("error trying to list items in auto-add directory: " + excp + " " + excp.Message);
                return;
            }

            for (int i = 0; i < files.Length; i++)
            {
                if (!autoAddDirectoryIsLive)
                {
                    //no longer around, just exit this loop
                    return;
                }

                //if we've seen it before, we don't care about it now
                if (AutoAddedMovies.Contains(Path.GetFileName(files[i])))
                {
                    continue;
                }

                //only care about video files
                if (!MovieUtils.IsMovieFile(files[i]))
                {
                    continue;
                }

                considerAddingMovie(files[i]);
            }
        }
    }
}
