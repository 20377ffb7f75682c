/*
 * Keeps a static MovieList snapshot, rebuilt by GetMovies either every ten seconds on a background
 * thread or once on demand, and raises MovieListUpdated after each successful rebuild. GetMovies
 * scans the movie folders that have params.txt and no _deleteMe marker, works out a status from
 * each folder's stream files, adds queued entries, prunes MovieInfoCache entries whose file no
 * longer appears, and sorts by name. A lock keeps background and on-demand builds from
 * overlapping. ThreadActive controls the loop, and RestartThread aborts the old thread before
 * starting a new one.
 */
using Hobbyist_Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using VLC_Streamer_Core;

namespace VLC_Streamer_Configuration
{
    public class MovieListThread
    {
        /// <summary>
        /// Starts empty, so readers see no movies rather than null before the first pass.
        /// </summary>
        public static MovieTypes.GetMoviesResultDict MovieList = new MovieTypes.GetMoviesResultDict() { movies = new List<MovieTypes.GetMoviesResult>() };
        /// <summary>
        /// Raised on whichever thread rebuilt the list, so handlers must marshal to the UI
        /// themselves.
        /// </summary>
        public static event Action MovieListUpdated;
        public static bool ThreadActive = true; // used for thread handling be aware that the MovieList can also be returned if false and has to be checked in the gui!
        private static object lockObject = new object();
        /// <summary>
        /// Only the most recent background thread is kept.
        /// </summary>
        private static Thread _thread;

        public static void StartThread()
        {
            _thread = new Thread(() =>
            {
                try
                {
                    while (ThreadActive)
                    {
                        // A failed pass is dropped; the next pass tries again.
                        try
                        {
                            MovieList = GetMovies();
                            if (MovieListUpdated != null)
                            {
                                MovieListUpdated();
                            }
                        }
                        catch (Exception)
                        {
                            // An abort is raised again at the end of this block and ends the loop.
                        }
                        // The loop waits ten seconds after every pass, failed or not, and checks
                        // ThreadActive again only after the wait.
                        Thread.Sleep(10 * 1000);
                    }
                }
                catch (ThreadAbortException)
                {
                }
            });
            _thread.Start();
        }

        /// <summary>
        /// attempts counts every try, including this one: 3 allows up to three builds, and 1 or
        /// less allows just one. An exception thrown by a handler also counts as a failure, so it
        /// causes a rebuild and the event is raised again.
        /// </summary>
        public static void RunOnce(bool updateUI = true, int attempts = 3)
        {
            try
            {
                MovieList = GetMovies();
                if (MovieListUpdated != null & updateUI)
                {
                    MovieListUpdated();
                }
            }
            catch
            {
                // Retries a few times; a failure that persists is then dropped.
                if (attempts > 1)
                {
                    RunOnce(updateUI, attempts - 1);
                }
            }
        }

        public static void RestartThread()
        {
            // capture if there is a old thread running, alert it to shut down and start the thread again
            if (_thread != null)
            {
                try
                {
                    // The abort reaches the old loop as ThreadAbortException, which its outer
                    // catch absorbs; a failure to abort is ignored.
                    _thread.Abort();
                    ThreadActive = false;
                }
                catch
                {
                }
            }
            ThreadActive = true;
            StartThread();
        }

        // we need a properly locked method to generate the return data structure for the movies
        // else we will run into errors when the data structure is changed somwhere between..
        public static MovieTypes.GetMoviesResultDict GetMovies()
        {
            lock (lockObject)
            {
                var res = new MovieTypes.GetMoviesResultDict() { movies = new List<MovieTypes.GetMoviesResult>() };
                // The queue is read once, before the folder scan.
                List<QueueEntry> queue = QueueService.GetQueue();

                // retrieve all information
                foreach (
                    var dir in
                    MovieUtils.GetMovieDirs()
                        .Where(
                            dir =>
                                dir != null && File.Exists(dir + "\\params.txt") &&
                                !File.Exists(dir + "\\_deleteMe")))
                {
                    try
                    {
                        var parms = MovieUtils.DeserializeParams(dir + "\\params.txt");
                        if (parms == null)
                        {
                            continue;
                        }
                        if (!parms.ContainsKey("set"))
                        {
                            // Every result gets a "set" key, empty when params.txt has none.
                            parms.Add("set", "");
                        }

                        string status;
                        // With no playlist yet, the folder is "processing" if its stored processid
                        // names a live process, and "not processed" otherwise. A non-numeric
                        // processid throws, and the outer catch logs it and skips the folder.
                        if (File.Exists(dir + "\\stream.m3u8") == false)
                            //7.5.62: sometimes FFmpeg uses temporary names while processing and renames it when stream is complete
                        {
                            status = "not processed";
                            var processId = parms.Where(p => p.Key == "processid").Select(p => p.Value).FirstOrDefault();
                            if (processId != null)
                            {
                                var pId = int.Parse(processId.ToString());
                                try
                                {
                                    // Throws when no process has that id, which leaves the status
                                    // as "not processed".
                                    Process.GetProcessById(pId);
                                    status = "processing";
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            // The complete.txt marker records completion, so later passes don't
                            // read the playlist again.
                            if (File.Exists(dir + "\\complete.txt"))
                            {
                                status = "complete";
                            }
                            else
                            {
                                string fileToRead;
                                // The .tmp playlist is preferred when present.
                                if (File.Exists(dir + "\\stream.m3u8.tmp"))
                                {
                                    fileToRead = dir + "\\stream.m3u8.tmp";
                                }
                                else
                                {
                                    fileToRead = dir + "\\stream.m3u8";
                                }
                                if (StreamService.IsCompleted(fileToRead))
                                {
                                    status = "complete";
                                    // The marker is created on the first pass that finds the
                                    // playlist complete.
                                    File.Create(dir + "\\complete.txt").Close();
                                }
                                else
                                {
                                    var streamTxt = "";
                                    // FileShare.ReadWrite lets the playlist be read while another
                                    // process still has it open for writing.
                                    using (var fs = new FileStream(fileToRead, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    using (TextReader tr = new StreamReader(fs))
                                    {
                                        streamTxt = tr.ReadToEnd();
                                    }
                                    // Example: playlist text with five "stream-" occurrences gives
                                    // the status "segments-5".
                                    var segments = new Regex("stream-").Matches(streamTxt).Count;
                                    status = "segments-" + segments;
                                }
                            }
                        }

                        var readableDir = MovieUtils.GetDirName(dir); // 'visible' directory name; with special dirs stripped off

                        res.movies.Add(new MovieTypes.GetMoviesResult(readableDir, status, parms));
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogMessage("Exception listing movies (step 2): " + ex.Message + " " + ex.StackTrace);
                        continue;
                    }
                }

                // .. add also movies in the queue
                foreach (var x in queue.Where(x => x.FileName != null))
                {
                    try
                    {
                        // Queued entries that have no params or no "file" value are skipped; the
                        // name shown is the file name without its extension.
                        var parms = MovieUtils.AddServerIDIfNeeded(x.FileName);
                        if (parms == null)
                        {
                            continue;
                        }

                        var myFile = parms.Where(p => p.Key.Equals("file")).Select(p => p.Value).FirstOrDefault();
                        if (myFile == null)
                        {
                            continue;
                        }

                        res.movies.Add(new MovieTypes.GetMoviesResult(Path.GetFileNameWithoutExtension(myFile.ToString()), "queued", parms));
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogMessage("Exception listing movies: " + ex.Message + " " + ex.StackTrace);
                    }
                }

                // clear data structures to stay in sync with the html permalink structure
                try
                {
                    // ToList collects the stale keys first, so the dictionary isn't changed while
                    // it is being enumerated. Any failure leaves the cache as it was.
                    MovieInfoCache.infoResultDictionary.Where(kvp => MovieInfoCache.EntryNotInRes(kvp.Key, res.movies)).ToList().ForEach(x => MovieInfoCache.infoResultDictionary.Remove(x.Key));
                }
                catch
                {
                }

                // use list instead of array because of manipulation with .Insert
                res.movies = res.movies.Where(x => x.name != null).OrderBy(x => x.name).ToList();

                return res;
            }
        }
    }
}
