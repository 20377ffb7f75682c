using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Hobbyist_Core;
using Newtonsoft.Json;
using VLC_Streamer_Configuration.Models;
using VLC_Streamer_Configuration.SettingsService;
using VLC_Streamer_Core;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Polls the "_Queue" folder for params files and starts conversions while the process limit
    /// allows.
    /// </summary>
    public static class QueueService
    {
        private static bool checkQueue = true;
        private static Thread _checkThread;
        private static bool runThread = true;
        /// <summary>
        /// Guard against concurrent CheckQueue calls, tested and set under semaphoreLock; every
        /// return path inside the method must clear it again or checks stop for good.
        /// </summary>
        private static bool semaphore = false;
        private static readonly object semaphoreLock = new object();
        private static volatile List<QueueEntry> _queueList;

        public static int ConversionProcessCount = 1;
        public static string Folder
        {
            get
            {
                return ApplicationSettings.Instance.WorkingFolder + @"\_Queue";
            }
        }


        public static void CreateFolderIfNeeded(string folder)
        {
            try
            {
                // Does nothing until a log file name is set, so the folder is not created before
                // logging is configured.
                if (string.IsNullOrEmpty(LogHelper.LogFileName))
                {
                    return;
                }
                var queueFolder = folder + @"\_Queue";

                if (!Directory.Exists(queueFolder))
                {
                    Directory.CreateDirectory(queueFolder);
                }

                //If readme file doesn't exist then extract it from resources
                var readmeFile = queueFolder + @"\Readme.txt";
                if (File.Exists(readmeFile)) return;

                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"VLC_Streamer_Configuration.Readme.txt"))
                {
                    if (stream == null) return;

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // The embedded readme may use LF line endings; converting gives CRLF for
                        // Windows editors.
                        string result = reader.ReadToEnd().Replace("\n", "\r\n"); // Replace to make sure it uses CRLF and not just LF
                        try
                        {

                            using (StreamWriter outputFile = new StreamWriter(readmeFile))
                            {
                                outputFile.Write(result);
                            }
                        }
                        catch
                        {
                            //ignored..
                        }
                    }
                }
            }
            catch
            {
                //ignored..
            }
        }
        public static string AddToQueue(string file, Dictionary<string, string> createParams, out bool fileAdded)
        {
            fileAdded = true;

            // Analytics runs on its own thread so queuing does not wait on it.
            new Thread(MarkAnalytics).Start();
            void MarkAnalytics()
            {
                MainWindowModel.MarkAnalyticsEntry(file, "Create/Queue/" + Path.GetExtension(file).Replace(".", ""), false);
            }
            try
            {
                //For EyeTV recordings (f.ex \Recording.eyetv\0000.mpeg) use the package folder name as the movie name
                var parent = Path.GetFileName(Path.GetDirectoryName(file));
                // The length test rejects a folder named exactly ".eyetv", which would leave an
                // empty movie name.
                if(Path.GetExtension(file).ToLower() == ".mpeg" && Path.GetDirectoryName(file).ToLower().EndsWith(".eyetv")&& Path.GetDirectoryName(file).ToLower().Length>".eyetv".Length)
                {
                    parent = Path.GetFileName(Path.GetDirectoryName(file).ToLower());
                    parent = parent.Substring(0, parent.Length - ".eyetv".Length); // Remove ".eyetv"
                    createParams.Add("name", parent);
                }
            }
            catch
            {

            }
    

            CreateFolderIfNeeded(ApplicationSettings.Instance.WorkingFolder);
            var output = JsonConvert.SerializeObject(createParams);

            //Create temp output filename out of the original movie path
            string fileOut = file.Replace(@"\", @"_").Replace(@"/", @"_").Replace(@":", @"_");

            //If folder+filname is too long then shorten the filename
            if (Folder.Length + fileOut.Length > 243)
            {
                // Keeps the middle part of the name to fit the limit; with a folder of 40
                // characters, 203 are kept from the centre of fileOut.
                int numLettersToCopy = 243 - Folder.Length;
                int start = (fileOut.Length - numLettersToCopy) / 2;

                fileOut = fileOut.Substring(start, numLettersToCopy);
            }


            // If an entry with same filename already existed - then add an index
            // to the new temp filename
            var outFile = Folder + @"\" + fileOut + @".params.txt";
            var index = 1;
            // Appends _1, _2 and so on until the name is unused, so queuing the same movie twice
            // keeps both entries.
            while (File.Exists(outFile))
            {
                outFile = Folder + @"\" + fileOut + @"_" + index.ToString() + @".params.txt";
                index++;
            }

            // Write json to file
            try
            {
                using (StreamWriter outputFile = new StreamWriter(outFile))
                {
                    try
                    {
                        outputFile.Write(output);
                    }
                    catch(Exception )
                    {
  
                    }
                }
 
            }
            catch
            {
                //getting IOException thrown once in a while when writing - perhaps there is potential for adding the same temp
                //file from two requests?
                if (File.Exists(outFile))
                {
                    return outFile;
                }
                
                throw; // Something went wrong...
            }

         
            return outFile;

        }

        public static List<QueueEntry> GetQueue()
        {
            try
            {
                

                // Only top level "*.params.txt" files count as queue entries; an unreadable folder
                // gives an empty queue.
                var queueFiles = Directory.GetFiles(Folder, @"*.params.txt", SearchOption.TopDirectoryOnly);
                var queueEntries = new List<QueueEntry>();

                foreach (var file in queueFiles)
                {
                    queueEntries.Add(new QueueEntry { Name = Path.GetFileNameWithoutExtension(file), FileName = file });
                }

                return queueEntries; // Queue list will now reflect the temporary files in folder
            }
            catch
            {
                return new List<QueueEntry>();
            }

        }

        public static void PauseQueueChecks()
        {
            checkQueue = false;
        }

        public static void StopChecks()
        {
            runThread = false;
        }


        //
        //
        // Delete a folder that has one or more files in use. The "_deleteMe" file will be deleted
        // on next application restart, or when a process with same movieId is started. 
        private static void DeleteMovieFolder(string path)
        {

            var files = Directory.GetFiles(path).ToList();
            foreach (var file in files)
            {
                if (Path.GetFileName(file) != "_deleteMe")
                    File.Delete(file);
            }

            var directories = Directory.GetDirectories(path).ToList();
            foreach (var directory in directories)
            {
                Directory.Delete(directory, true);
            }
            
            //Delete deleteMe specifically
            File.Delete(path + @"\_deleteMe");

            //Delete directory, will throw if directory still has a file
            Directory.Delete(path);
        }


        // Check queue for params
      
        public static void CheckQueue()
        {
            lock (semaphoreLock)
            {
                if (semaphore) return;
                semaphore = true;
            }

            // Delete old files in the Temporary Folder
            try
            {
                // Each ".txt" file in the temp folder holds the path of a file to delete; its
                // matching ".srt" is removed too when present, and the note file is deleted last.
                var files = Directory.GetFiles(ApplicationSettings.Instance.TempFolder);

                foreach (var fileName in files)
                {
                    if (Path.GetExtension(fileName) != @".txt") continue;
                    var filePath = File.ReadAllText(fileName);

                    // A file that is already gone needs no deleting; its note still goes.
                    if (File.Exists(filePath))
                    {
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        File.Delete(filePath);
                    }

                    try
                    {
                        File.SetAttributes(Path.GetDirectoryName(filePath) + @"\" + Path.GetFileNameWithoutExtension(filePath) + @".srt", FileAttributes.Normal);
                        File.Delete(Path.GetDirectoryName(filePath) + @"\" + Path.GetFileNameWithoutExtension(filePath) + @".srt");
                    }
                    catch (Exception)
                    {
                    }

                    File.Delete(fileName);
                }
            }
            catch (Exception)
            {
            }

            //Check if files are in the pending delete list. If they are then delete the folders
            var pendingDeleteFolders = MovieUtils.GetMovieDirs().Where(dir => File.Exists(dir + @"\_deleteMe"));
            foreach (var dir in pendingDeleteFolders)
            {
                LogHelper.LogMessage("Directory found for deletion in background thread: " + dir);
                try
                {
                    DeleteMovieFolder(dir);
                    LogHelper.LogMessage("Directory completely deleted");
                }

                catch
                {
                    LogHelper.LogMessage("Directory not deleted or partially deleted, will retry later..");
                    // Something went wrong, for example one or more files where open. The '_deleteMe file will
                    // make sure the deletion will be retried in the future, so we can safely ignore the exception
                    try
                    {
                        // The marker is rewritten so the folder is tried again on the next check.
                        File.WriteAllText(dir + @"\_deleteMe", "");
                    }
                    catch
                    {
                        //ignored
                    }
                }
            }


            _queueList = GetQueue();
            if (!_queueList.Any())
            {
                semaphore = false;
                return; // Nothing to do.. 
            }

            // For each entry in the queue..
            foreach (var queueEntry in _queueList)
            {
                // Add an unique 'serverid' to the queue entry file, if not existing
                MovieUtils.AddServerIDIfNeeded(queueEntry.FileName);
            }

            // Refresh config
            ConfigService.ReadCurrentConfig();

            // Entries that could not be read or taken stay in the folder for the next check.
            var failedEntries = new List<string>();

            // Are more VLC processes allowed to run? Then add one from the queue..
            while (AppConfig.MaxVlcProcesses > MainWindowModel.VlcInstanceCount)
            {
                try
                {
                    _queueList = GetQueue().Where(entry => !failedEntries.Contains(entry.FileName)).ToList();
                    if (_queueList.Count == 0)
                    {
                        semaphore = false;
                        return;
                    }

                    // Read the parameters of the first queue entry
                    var serverParams = MovieUtils.DeserializeParams(_queueList[0].FileName);

                    // Convert it to Dictionary<string, string>
                    var createParams = new Dictionary<string, string>();
                    foreach (var param in serverParams.Where(
                            value => value.Value is string))
                    {
                        createParams[param.Key] = param.Value as string;
                        LogHelper.LogMessage("Param: " + param.Key + @" value:" + createParams[param.Key]);
                    }

                    // Delete the 'ToConvert' file from queue folder and delete entry in cache
                    File.Delete(_queueList[0].FileName);
                    MainWindowModel.DeleteMovieCache(_queueList[0].FileName);

                    // Start the VLC conversion process and provide server ID to the request
                    MainWindowModel.Instance.Create(createParams, true, false, false, false, false);
                }
                catch  
                {
                    failedEntries.Add(_queueList[0].FileName);
                }
            }
            semaphore = false;

        }
        private static void CheckQueueThread()
        {
            while (runThread)
            {
                if (checkQueue)
                {
                    CheckQueue();
                    ConversionProcessCount = MainWindowModel.GetConversionProcessCount();
                }
                // Checks run at most once a minute; StopChecks takes effect only after the current
                // sleep ends.
                Thread.Sleep(60 * 1000); //one minute intervals
            }
        }

        public static void StartThread()
        {
            runThread = true;
            // A second call runs a check at once on the caller's thread and resumes paused checks
            // instead of starting another thread.
            if (_checkThread != null)
            {
                CheckQueue();
                ConversionProcessCount = MainWindowModel.GetConversionProcessCount();
                checkQueue = true;
                return;
            }
            runThread = true;
            _checkThread = new Thread(CheckQueueThread); // Kick off a new thread
            _checkThread.Start();
        }


    }
}
