/*
 * Helpers for the movie library and its JSON parameter files. They check whether a path is an
 * existing file with a listed video extension, list movie folders under the working folder, and
 * read a parameter file into a dictionary that is cached in MainWindowModel.ParamCache. They also
 * write missing "set" and "serverid" keys back into that file. AddServerIDIfNeeded reads through
 * DeserializeParams, so the dictionary it changes is the same object held in the cache. Server ids
 * are built by RandomString from one shared random source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hobbyist_Core;
using Newtonsoft.Json;
using VLC_Streamer_Configuration.Models;
using VLC_Streamer_Configuration.SettingsService;

namespace VLC_Streamer_Configuration
{
    public static class MovieUtils
    {
        /// <summary>
        /// Entries are lowercase and have no dot, because IsMovieFile compares against a lowercased
        /// extension with its dot removed.
        /// </summary>
        public static readonly string[] MovieTypes =
        {
            "3gp", "asx", "avi", "bsf", "divx", "dvr-ms", "enc", "f4v", "flv", "m2t", "m2ts", "m2v", "m4b", "m4v",
            "mp4", "mkv", "mod", "mov", "mpg", "mpeg", "mts", "ogm", "rar", "rec", "rm", "rmvb", "trp", "ts", "vdr",
            "vob", "webm", "wmv", "wtv", "xvid"
        };

        /// <summary>
        /// Example: "D:\Films\Alien.MKV" gives ".MKV", then "mkv", so the result is true. A file
        /// with no extension gives "", which is not in the list, so it returns false. A path that
        /// does not exist is rejected before any extension check.
        /// </summary>
        public static bool IsMovieFile(string file)
        {
            if (!File.Exists(file))
                return false;

            //Check for known good movie extensions
            var ext = Path.GetExtension(file);

            if (ext == null)
                return false;

            // Lowercasing happens only inside this branch, which runs when the extension starts
            // with a dot.
            if (ext.Length > 0 && ext[0] == '.')
            //remove the "." from the extension
                ext = ext.Substring(1).ToLower();

            return MovieTypes.Contains(ext);
        }

        public static string[] GetMovieDirs()
        {

            // If listing fails, WorkingFolder switches to the default site root and an empty array
            // comes back, so later calls read the new folder.
            try
            {
                // Only immediate subfolders are listed; nested folders are not searched.
                var list = Directory.GetDirectories(ApplicationSettings.Instance.WorkingFolder);

                //if a directory is called "trailers", "extras" or "specials" then remove it from list
                FolderService.RemoveSpecialFolders(ref list);

                return list;
            }
            catch
            {
                //The working directory is probably a network drive that is currently disconnected, or un-writeable.
                //To prevent a crash, switch working directory to something the user can always write to and use that one for now
                ApplicationSettings.Instance.WorkingFolder = FileService.GetDefaultSiteRootPath();
                return new string[0];
            }
        }

        public static JsonSerializer CreateJSONSerializer()
        {
            // On write, null values are skipped. On read, deserialized collections replace
            // existing ones and unknown JSON members are ignored. Reference loops are skipped
            // instead of throwing.
            return new JsonSerializer
            {
                NullValueHandling = NullValueHandling.Ignore,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
        }

        /// <summary>
        /// Returns the text after the last separator, so "C:\Movies\Alien" gives "Alien". With no
        /// separator, LastIndexOf gives -1, ndx becomes 0 and the whole string is returned.
        /// </summary>
        public static string GetDirName(string dir)
        {
            var ndx = dir.LastIndexOf(Path.DirectorySeparatorChar) + 1;
            if (ndx != -1)
            {
                return dir.Substring(ndx);
            }

            return "";
        }

        //return a unique string
        public static string CreateServerId()
        {
            // The id is eight characters long.
            return RandomString(8);
        }

        /// <summary>
        /// Dictionary keys are unique, so at most one pair matches. The result is the value as a
        /// string, null if the value is not a string, and "" if there is no "file" key.
        /// </summary>
        public static string GetFile(Dictionary<string, object> parameters)
        {
            foreach (var param in parameters.Where(param => param.Key == "file"))
            {
                return param.Value as string;
            }

            return "";
        }

        /// <summary>
        /// Adds "set" as an empty string and a fresh "serverid" only where they are missing. The
        /// file is rewritten only when something was added. Because DeserializeParams cached this
        /// same dictionary, the cache sees the added keys too. Any failure, such as a missing file,
        /// bad JSON or a write error, returns null instead of throwing.
        /// </summary>
        public static Dictionary<string, object> AddServerIDIfNeeded(string filename)
        {
            try
            {
                var parameters = DeserializeParams(filename);
                var writeFile = false;
                if (!parameters.ContainsKey("set"))
                {
                    parameters.Add("set", "");
                    writeFile = true;
                }
                if (!parameters.ContainsKey("serverid"))
                {
                    parameters.Add("serverid", CreateServerId());
                    writeFile = true;
                }

                // Save back into file if modified
                var serialized = JsonConvert.SerializeObject(parameters);
                if (writeFile)
                {
                
                    // The StreamWriter replaces the whole file with the new JSON.
                    using (StreamWriter outputFile = new StreamWriter(filename))
                    {
                        outputFile.Write(serialized);
                    }
                }

                //Also return a deserialized dictionary object
                return parameters;

                
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One static instance is shared by every RandomString call.
        /// </summary>
        private static readonly CryptoRandom CrptRandom = new CryptoRandom(true);
        private static string RandomString(int size)
        {
            const string characterPool = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz01234567890";

            var buffer = new char[size];

            for (var i = 0; i < size; i++)
            {
                // Each position is filled independently with a character drawn from the pool.
                buffer[i] = characterPool[CrptRandom.Next(0, characterPool.Length)];
            }
            return new string(buffer);


        }

        /// <summary>
        /// Reads the whole file into a string, then parses it as one JSON object. On success the
        /// result is stored in ParamCache under filename, replacing any earlier entry, and cache
        /// errors are ignored. On a parse error the file text is logged and the exception is
        /// rethrown.
        /// </summary>
        public static Dictionary<string, object> DeserializeParams(string filename)
        {
            var serializer = CreateJSONSerializer();

            using (TextReader tr = new StreamReader(filename))
            {
                
                using (TextReader textReader = new StringReader(tr.ReadToEnd()))
                {
                    using (JsonTextReader reader = new JsonTextReader(textReader))
                    {
                        try
                        {
                            Dictionary<string, object> result =
                             serializer.Deserialize<Dictionary<string, object>>(reader);
                            //This may cause cache to become stale, but that's o.k. There is a check in GetMovie to verify filestamp
                            try
                            {
                                //Add to cache if not already there
                                if (MainWindowModel.ParamCache.ContainsKey(filename))
                                {
                                    MainWindowModel.ParamCache[filename] = result;
                                }
                                else
                                {
                                    MainWindowModel.ParamCache.Add(filename, result);
                                }
                            }
                            catch
                            {
                                //ignored..
                            }
                            return result;

                        }
                        catch (Exception )
                        {
                            // The file is read again from disk here to log its full contents.
                            LogHelper.LogMessage(@"DeserializeParams: error deserializing sequence: " + File.ReadAllText(filename));
                            throw;
                        }                        
                    }
                }
            }
        }
    }
}
