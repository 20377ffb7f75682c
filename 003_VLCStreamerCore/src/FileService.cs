/*
 * Serves the file side of the server. It resolves requested files inside the working folder only
 * when the request stays within that folder. It also builds a root listing of drives, shell
 * libraries and network entries, and cleans up file names. With the LimitDirectories setting on,
 * the root listing is instead the virtual folder set from BrowseHandler. Each unlimited root
 * listing starts network discovery on a background thread, and the entries it finds appear in
 * later listings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using VLC_Streamer_Configuration;
using VLC_Streamer_Configuration.SettingsService;

using Microsoft.WindowsAPICodePack.Shell;

namespace VLC_Streamer_Core
{
    public static class FileService
    {
        /// <summary>
        /// Resolves a requested name by appending it as text to the working folder. path stays
        /// empty for an empty or refused name, and the result is true only when the file exists.
        /// </summary>
        public static bool HandleFile(string file, out string path)
        {
            path = "";
            if (file.Length == 0) return false;

            if (!PathAllowed(file))
                return false;

            path = ApplicationSettings.Instance.WorkingFolder + file;

            return File.Exists(path);
        }

        /// <summary>
        /// Normalizes the folder part of the combined path and requires it to start with the
        /// working folder plus one separator. Example with working folder C:\Root: \movie\a.ts
        /// gives C:\Root\movie\ and is allowed, while \..\x.txt resolves to the drive root and is
        /// refused. Any exception, such as one from an invalid path, refuses the name.
        /// </summary>
        public static bool PathAllowed(string file)
        {
            try
            {
                var fullPath = Path.GetFullPath(Path.GetDirectoryName(ApplicationSettings.Instance.WorkingFolder + file)) + Path.DirectorySeparatorChar;
                return fullPath.StartsWith(ApplicationSettings.Instance.WorkingFolder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
            }
            catch
            {
                return false;
            }
        }

        public static string GetDefaultSiteRootPath()
        {
            // The per-user location is used unless its path contains an apostrophe; in that case
            // the shared application data folder is used instead.
            string location = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Sample Vendor\\VLC Streamer\\Root";

            if (location.Contains("'"))
            {
                location = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Sample Vendor\\VLC Streamer\\Root";
            }
                        
            // CreateDirectory does nothing when the folder already exists, so every caller gets a
            // folder that is present.
            System.IO.Directory.CreateDirectory(location);
            return location;
        }

        /// <summary>
        /// Only where FeatureSupport.Library() is true, lists the .library-ms files in the user's
        /// Libraries folder by name without extension. Any error leaves the list empty.
        /// </summary>
        public static List<string> GetLibrariesList()
        {
            List<string> librariesList = new List<string>();
            if (FeatureSupport.Library())
            {
                try
                {
                    string source_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Windows\\Libraries";
                    DirectoryInfo di = new DirectoryInfo(source_path);

                    FileInfo[] rgFiles = di.GetFiles("*.library-ms");
                    librariesList.AddRange(from FileInfo f in rgFiles select Path.GetFileNameWithoutExtension(f.Name));
                }
                catch
                {
                    
                }
            }
            return librariesList;
        }

        /// <summary>
        /// Builds the top-level listing. The list is passed by ref because the limited case
        /// replaces it outright, while the unlimited case appends to whatever the caller passed in.
        /// </summary>
        public static void FillRootItems(ref List<BrowseEntry> browseList)
        {
            if (ApplicationSettings.Instance.LimitDirectories)
            {
                var limitDirectories = BrowseHandler.LimitDirectories.ToArray();
                for (int i = 0; i < limitDirectories.Length; i++)
                {
                    // Each root entry points at /name, the virtual path that
                    // BrowseHandler.ResolveDirectoryName maps back to the real folder.
                    limitDirectories[i].path = "/" + limitDirectories[i].name;
                }

                browseList = limitDirectories.ToList();
            }
            else
            {
                DriveInfo[] driveArray = DriveInfo.GetDrives();
                foreach (DriveInfo drive in driveArray)
                {
                    // A drive shows as Label (C:); if reading the volume label throws, only C: is
                    // shown.
                    string name = drive.Name.Replace("\\", "");
                    try
                    {
                        name = (drive.VolumeLabel) + " (" + name + ")";
                    }
                    catch
                    {
                    }

                    browseList.Add(new BrowseEntry(name, drive.Name, FileType.dir));
                }

                var libList = GetLibrariesList();
                
                // Library entries get a backslash plus the library name as their path.
                browseList.AddRange(from library in libList
                                    select new BrowseEntry(library, "\\" + library, FileType.library));
                
                string networkStatus;
                // Network entries are added only once discovery has produced them. The final
                // networkStatus entry tells the client complete or waiting accordingly.
                if (NetworkService.NetworkEntries != null)
                {
                    networkStatus = "complete";
                    browseList.AddRange(NetworkService.NetworkEntries);
                }
                else
                {
                    networkStatus = "waiting";
                }
                browseList.Add(new BrowseEntry("", networkStatus, FileType.networkStatus));

                // Discovery is started again on every unlimited root listing, and the listing
                // returns without waiting for the thread.
                Thread networkThread = new System.Threading.Thread(NetworkService.FillServers);
                networkThread.Start();
            }
        }

        /// <summary>
        /// Rewrites a name for use in URLs and by VLC. A leading underscore becomes a hyphen, #
        /// becomes an underscore, apostrophes and commas become spaces, and braces become square
        /// brackets. Characters invalid in file names are then dropped. Example: _a#b{1}.avi
        /// becomes -a_b[1].avi.
        /// </summary>
        public static string GetCorrectFileName(string fileName)
        {
            //Some characters are not OK in URLs  (iPhone)
            
            //1. Replace _-
            if (fileName[0] == '_')
                fileName = '-' + (fileName.Length > 1 ? fileName.Substring(1): "");

            //2. Replace #
            fileName = fileName.Replace("#", "_");

            //3. Replace ' with space (bug VLC)
            fileName = fileName.Replace("'", " ");

            //4. Replace , with space (bug VLC)
            fileName = fileName.Replace(",", " ");
            
            //5. Replace {,} with [,] brackets
            fileName = fileName.Replace("{", "[");
            fileName = fileName.Replace("}", "]");

            char[] invalidChars = Path.GetInvalidFileNameChars();
            
            return new string(fileName.Where(x => !invalidChars.Contains(x)).ToArray());
        }

        
        /// <summary>
        /// Maps a library path /Library/Folder/rest to the folder's disk path plus /rest, parsing
        /// it the same way as BrowseHandler.Browse. Network paths starting with // and a bare
        /// /Library give an empty string, and any other path is returned unchanged. An unknown
        /// folder name leaves folderPath empty, so the result is just /rest.
        /// </summary>
        public static string GetRealPath(string path)
        {
            if (path.IndexOf("//") == 0) return "";

            if (path.IndexOf("/") == 0)
            {
                int i = path.IndexOf("/", 1);
                var libraryName = path.Substring(1, i == -1 ? path.Length - 1 : i - 1);

                using (var shellLibrary = ShellLibrary.Load(libraryName, true))
                {
                    if (i == -1) 
                        return "";

                    int j = path.IndexOf("/", i + 1);
                    var folderName = path.Substring(i + 1, j == -1 ? path.Length - i - 1 : j - i - 1);
                    var folderPath = "";
                    foreach (ShellFileSystemFolder shellFolder in shellLibrary)
                    {
                        if (shellFolder.Name.Equals(folderName))
                        {
                            folderPath = shellFolder.Path;
                            break;
                        }
                    }

                    var restOfPath = "";
                    if (j != -1)
                    {
                        restOfPath = path.Substring(j + 1, path.Length - j - 1);
                    }
                    return folderPath + "/" + restOfPath;
                }
            }

            return path;
        }

        /// <summary>
        /// Passes the working folder to Process.Start, which opens it through the shell.
        /// </summary>
        public static void OpenRootFolder()
        {
            System.Diagnostics.Process.Start(ApplicationSettings.Instance.WorkingFolder);
        }
    }
}
