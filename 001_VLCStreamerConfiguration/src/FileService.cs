/*
 * Resolves client-requested file names against the configured working folder, builds the top-level
 * browse list, turns source names into names usable for temp output files, and maps virtual
 * library paths to real folders. HandleFile relies on PathAllowed, and both build a path by
 * joining the working folder and the request with no separator. FillRootItems either returns the
 * user's limited directories or lists drives, Windows libraries and any network entries found so
 * far. In the drive mode it also starts a background scan that fills
 * NetworkService.NetworkEntries, so a later call can include network entries that an earlier one
 * reported as "waiting".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.WindowsAPICodePack.Shell;
using VLC_Streamer_Core;

namespace VLC_Streamer_Configuration
{
    public static class FileService
    {
        /// <summary>
        /// Read once, when the class is first used; only GetDefaultSiteRootPath uses it.
        /// </summary>
        private static string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// On an empty or disallowed name, this returns false with path set to "". Otherwise path
        /// holds the joined candidate even when the file is missing, e.g. folder "C:\Root" and file
        /// "\a.mp4" give "C:\Root\a.mp4".
        /// </summary>
        public static bool HandleFile(string file, out string path)
        {
            path = "";
            if (file.Length == 0)
            {
                return false;
            }
            if (!PathAllowed(file))
            {
                return false;
            }
            path = SettingsService.ApplicationSettings.Instance.WorkingFolder + file;
            return File.Exists(path);
        }

        public static bool PathAllowed(string file)
        {
            try
            {
                // Plain string concatenation, so file is expected to start with a separator. The
                // directory is normalised with GetFullPath so ".." segments are resolved before
                // the prefix test. The test is case-sensitive and ends at a separator, so a
                // sibling folder whose name starts with the working folder's name is outside.
                var workingFolder = SettingsService.ApplicationSettings.Instance.WorkingFolder;
                // Example with working folder "C:\Root": "\sub\a.mp4" gives "C:\Root\sub\", which
                // passes; "\..\x.txt" resolves to "C:\\", which fails the "C:\Root\" prefix test.
                return (Path.GetFullPath(Path.GetDirectoryName(workingFolder + file)) + Path.DirectorySeparatorChar).StartsWith(workingFolder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
            }
            catch
            {
                // Invalid path characters throw here, and so does a null directory name passed to
                // GetFullPath; both count as not allowed.
                return false;
            }

        }

        /// <summary>
        /// Returns the path even when creating the folder fails, so callers can't assume the folder
        /// exists.
        /// </summary>
        public static string GetDefaultSiteRootPath()
        {
            var root = Path.Combine(AppData, "Sample Vendor\\VLC Streamer\\Root");
            try
            {
                if (!Directory.Exists(root))
                {
                    Directory.CreateDirectory(root);
                }
                return root;
            }
            catch
            {
                return root;
            }
        }

        /// <summary>
        /// The names of the .library-ms files in the user's Libraries folder, without the
        /// extension. The list is empty when the feature isn't supported or the folder can't be
        /// read.
        /// </summary>
        public static List<string> GetLibrariesList()
        {
            var libraries = new List<string>();
            if (FeatureSupport.Library())
            {
                try
                {
                    var librariesFolder = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Windows\\Libraries");
                    var libFiles = librariesFolder.GetFiles("*.library-ms");
                    libraries.AddRange(from f in libFiles select Path.GetFileNameWithoutExtension(f.Name));
                }
                catch
                {
                }
            }
            return libraries;
        }

        /// <summary>
        /// In limited mode, browseList is replaced with a new list. Otherwise entries are appended
        /// to the list passed in, so that list must not be null.
        /// </summary>
        public static void FillRootItems(ref List<BrowseEntry> browseList)
        {
            if (SettingsService.ApplicationSettings.Instance.LimitDirectories)
            {
                //show only defined dirs
                var userAllowedList = BrowseHandler.LimitDirectories.ToArray();
                // Example: an entry named "Movies" gets the path "/Movies".
                for (var i = 0; i < userAllowedList.Length; i++)
                {
                    // * invent a fake path for root as ROOT needs to be à virtual root uri
                    userAllowedList[i].path = "/" + userAllowedList[i].name;
                }
                browseList = userAllowedList.ToList();
            }
            else
            {
                //show drives
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // "C:\" becomes "C:", and a drive labelled "Data" shows as "Data (C:)".
                    // Reading the label throws for a drive that isn't ready, and the catch then
                    // keeps the bare letter.
                    var letter = drive.Name.Replace("\\", "");
                    try
                    {
                        if (!string.IsNullOrEmpty(drive.VolumeLabel))
                        {
                            letter = drive.VolumeLabel + " (" + letter + ")";
                        }
                    }
                    catch
                    {
                    }
                    // The entry's path keeps the raw drive name, e.g. "C:\".
                    browseList.Add(new BrowseEntry(letter, drive.Name, FileType.dir, 0));
                }

                //show libraries
                var libraries = GetLibrariesList();
                // Library entries get a path of a backslash plus the name, e.g. "\Videos".
                browseList.AddRange(from library in libraries select new BrowseEntry(library, "\\" + library, FileType.library, 0));
                string networkPathStatus;
                if (NetworkService.NetworkEntries != null)
                {
                    networkPathStatus = "complete";
                    browseList.AddRange(NetworkService.NetworkEntries);
                }
                else
                {
                    networkPathStatus = "waiting";
                }
                // The trailing status entry tells the client whether network entries are present
                // ("complete") or still being scanned ("waiting").
                browseList.Add(new BrowseEntry("", networkPathStatus, FileType.networkStatus, 0));

                // A new scan thread starts on every call in drive mode, even if entries are
                // already filled.
                var t = new System.Threading.Thread(NetworkService.FillServers);
                t.Start();
            }

        }

        /// <summary>
        /// If the joined path is longer than 255 characters, the name stem is cut by the excess and
        /// the extension is kept. Example: a 200-character temp folder plus "\" plus a 60-character
        /// stem and ".mp4" gives 265 characters, so 10 are cut and the stem keeps 50. It throws
        /// when the stem is no longer than the excess.
        /// </summary>
        public static string GetCorrectFileNameWithPath(string fileName)
        {
            var tempFolder = SettingsService.ApplicationSettings.Instance.TempFolder;
            var newfile = tempFolder + '\\' + GetCorrectFileName(fileName);
            if (newfile.Length > 255) //Windows MAX_PATH limit    
            {
                var lengthToCut = newfile.Length - 255;
                if (Path.GetFileNameWithoutExtension(newfile).Length <= lengthToCut)
                {
                    throw new Exception("Temp folder path is too long");
                }
                newfile = Path.GetFileNameWithoutExtension(newfile).Substring(0, Path.GetFileNameWithoutExtension(newfile).Length - lengthToCut) + Path.GetExtension(newfile);
                // The shortened name is cleaned again, so the leading '_' rule also applies after
                // the cut.
                newfile = tempFolder + '\\' + GetCorrectFileName(newfile);
            }
            return newfile;
        }

        /// <summary>
        /// Expects a non-empty name, because reading the first character throws on an empty string.
        /// </summary>
        public static string GetCorrectFileName(string fileName)
        {
            // '_' as first character creates problems with VLC remote playback, we replace it with hyphen
            if (fileName[0] == '_')
            {
                // Example: "_ab#c.mp4" becomes "-ab_c.mp4", and a lone "_" becomes "-".
                fileName = "-" + (fileName.Length > 1 ? fileName.Substring(1) : "");
            }
            fileName = fileName.Replace("#", "_");
            fileName = fileName.Replace("'", " ");
            fileName = fileName.Replace(",", " ");
            fileName = fileName.Replace("{", "[");
            fileName = fileName.Replace("}", "]");
            // Invalid characters are removed last, which includes path separators, so pass a bare
            // file name and not a full path.
            var invalidChars = Path.GetInvalidFileNameChars();
            return new string((from x in fileName where !invalidChars.Contains(x) select x).ToArray());
        }

        /// <summary>
        /// Maps "/Library/Folder/rest" to the real path of the library member named Folder,
        /// followed by "/" and rest. Example: "/Videos/Clips/a.mp4" becomes "D:\Clips/a.mp4" when
        /// Clips is at "D:\Clips". A path starting with "//", or a bare "/Library", gives "". A
        /// path without a leading "/" is returned unchanged.
        /// </summary>
        public static string GetRealPath(string path)
        {
            if (path.IndexOf("//") == 0)
            {
                return "";
            }
            if (path.IndexOf("/") != 0)
            {
                return path;
            }
            var firstSlash = path.IndexOf("/", 1);
            // The library is loaded read-only and disposed when the block ends.
            using (var library = ShellLibrary.Load(
                path.Substring(1, firstSlash == -1 ? path.Length - 1 : firstSlash - 1), true))
            {
                if (firstSlash == -1)
                {
                    return "";
                }
                var secondSlash = path.IndexOf("/", firstSlash + 1);
                var folderName = path.Substring(firstSlash + 1,
                    secondSlash == -1 ? path.Length - firstSlash - 1 : secondSlash - firstSlash - 1);
                var found = "";
                foreach (var folder in library)
                {
                    // The match is exact and case-sensitive, and the first match wins. If nothing
                    // matches, found stays "" and the result starts with "/".
                    if (folder.Name.Equals(folderName))
                    {
                        found = folder.Path;
                        break;
                    }
                }
                var remainingString = "";
                if (secondSlash != -1)
                {
                    remainingString = path.Substring(secondSlash + 1, path.Length - secondSlash - 1);
                }
                return found + "/" + remainingString;
            }
        }

        public static void OpenRootFolder()
        {
            // Opens the working folder through the shell.
            System.Diagnostics.Process.Start(SettingsService.ApplicationSettings.Instance.WorkingFolder);
        }
    }
}
