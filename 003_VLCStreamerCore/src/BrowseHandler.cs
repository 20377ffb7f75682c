/*
 * Turns directory requests into listings for a remote client, optionally confined to a configured
 * set of folders. Browse chooses between the root view, network servers and shares, Windows shell
 * libraries and plain folders, and hands plain folders to BrowseDirectory. When the
 * LimitDirectories setting is on, the client sees each allowed folder under a unique virtual name.
 * ResolveDirectoryName maps that name back to the real path and refuses paths outside the allowed
 * folders, and BrowseDirectory writes the virtual name back into the returned paths. GetPathEntry
 * and the home-folder helpers give the client a starting point, taken from the shell's special
 * folders through SHGetFolderPath.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Hobbyist_Core;
using Microsoft.WindowsAPICodePack.Shell;
using VLC_Streamer_Configuration;
using VLC_Streamer_Configuration.SettingsService;

namespace VLC_Streamer_Core
{
    /// <summary>
    /// Carries one starting path back to the client; when serialized to XML the value is written as
    /// the root attribute.
    /// </summary>
    public struct GetPathEntry
    {
        [System.Xml.Serialization.XmlAttribute("root")]
        public string root;

        public GetPathEntry(string _root)
        {
            this.root = _root;
        }
    }

    public static class BrowseHandler
    {
        /// <summary>
        /// Each value is passed unchanged as the folder id argument of SHGetFolderPath; MyDocuments
        /// is an alias with the same value as Personal.
        /// </summary>
        public enum SpecialFolderType
        {
            Desktop = 0,
            Internet = 1,
            Programs = 2,
            Controls = 3,
            Printers = 4,
            Personal = 5,
            Favorites = 6,
            Startup = 7,
            Recent = 8,
            SendTo = 9,
            BitBucket = 10,
            StartMenu = 11,
            MyDocuments = Personal,
            MyMusic = 13,
            MyVideo = 14,
            DesktopDirectory = 16,
            Drives = 17,
            Network = 18,
            NetHood = 19,
            Fonts = 20,
            Templates = 21,
            CommonStartMenu = 22,
            CommonPrograms = 23,
            CommonStartup = 24,
            CommonDesktopDirectory = 25,
            AppData = 26,
            PrintHood = 27,
            LocalAppData = 28,
            AltStartup = 29,
            CommonAltStartup = 30,
            CommonFavorites = 31,
            InternetCache = 32,
            Cookies = 33,
            History = 34,
            CommonAppData = 35,
            Windows = 36,
            System = 37,
            ProgramFiles = 38,
            MyPictures = 39,
            Profile = 40,
            SystemX86 = 41,
            ProgramFilesX86 = 42,
            ProgramFilesCommon = 43,
            ProgramFilesCommonX86 = 44,
            CommonTemplates = 45,
            CommonDocuments = 46,
            CommonAdminTools = 47,
            AdminTools = 48,
            Connections = 49,
            CommonMusic = 53,
            CommonPictures = 54,
            CommonVideo = 55,
            Resources = 56,
            ResourcesLocalized = 57,
            CommonOemLinks = 58,
            CDBurning = 59,
            ComputersNearMe = 61
        } ;

        [DllImport("shell32.dll")]
        static extern int SHGetFolderPath(
            IntPtr hwndOwner,
            int nFolder,
            IntPtr hToken,
            uint dwFlags,
            [Out] StringBuilder pszPath);

        /// <summary>
        /// Asks the shell for a special folder's path, using a buffer of 260 characters. The call's
        /// return code is ignored, so if nothing is written the result is an empty string, which
        /// GetDefaultHomeFolder tests for.
        /// </summary>
        public static string GetFolderPath(SpecialFolderType spfolder)
        {
            StringBuilder path = new StringBuilder(260); // MAX_PATH

            SHGetFolderPath(IntPtr.Zero, (int)spfolder, IntPtr.Zero, 1, path);

            return path.ToString();
        } //GetFolderPath

        /// <summary>
        /// Gives each allowed folder a display name that no earlier entry in the list uses, keeping
        /// the real path beside it. The name is the last path segment; on a clash it becomes
        /// parent_last, and if that still clashes a counter is appended. Example: C:\Movies,
        /// D:\Movies and D:\Movies again yield Movies, D:_Movies and D:_Movies_1. The names
        /// therefore depend on the order of dirNames.
        /// </summary>
        public static List<BrowseEntry> GetLimitDirectoriesWithUniqueNames(StringCollection dirNames)
        {
            List<BrowseEntry> returnList = new List<BrowseEntry>();
            foreach (string entry in dirNames)
            {
                string dirName = "";
                string[] dirParts = entry.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                dirName = dirParts[dirParts.Count() - 1];

                // The parent-prefixed form is tried only when the path has a parent segment; a
                // bare drive such as C:\ has just one segment.
                if (returnList.Count(x => x.name == dirName) > 0 && dirParts.Count() > 1)
                {
                    dirName = dirParts[dirParts.Count() - 2] + "_" + dirParts[dirParts.Count() - 1];
                }

                string uniqueName = dirName;
                int i = 1;
                // uniqueName stays fixed, so the counter replaces the previous suffix rather than
                // piling up: base_1, then base_2, and so on.
                while (returnList.Count(x => x.name == dirName) > 0)
                {
                    dirName = uniqueName + "_" + i;
                    i++;
                }

                returnList.Add(new BrowseEntry(dirName, entry, FileType.dir));
            }
            return returnList;
        }
        /// <summary>
        /// Rebuilt from the settings on every read, so a changed list takes effect at once. With no
        /// configured folders, the default home folder is the only allowed root.
        /// </summary>
        public static List<BrowseEntry> LimitDirectories
        {
            get
            {
                StringCollection dirNames;

                if (ApplicationSettings.Instance.LimitDirectoriesList.Count > 0)
                    dirNames = ApplicationSettings.Instance.LimitDirectoriesList;
                else
                    dirNames = new StringCollection { GetDefaultHomeFolder() };

                return GetLimitDirectoriesWithUniqueNames(dirNames);
            }
        }
        /// <summary>
        /// Prefers the user's video folder and falls back to the profile folder when the shell
        /// returns no path for it.
        /// </summary>
        public static string GetDefaultHomeFolder()
        {
            string myPath = GetFolderPath(SpecialFolderType.MyVideo);
            if (string.IsNullOrEmpty(myPath))
                myPath = GetFolderPath(SpecialFolderType.Profile);
            return myPath;
        }
        /// <summary>
        /// With limits on, the home is the virtual root "/", which Browse treats as the root
        /// listing rather than as a disk path.
        /// </summary>
        public static string GetHomeFolder()
        {
            if (!ApplicationSettings.Instance.LimitDirectories)
            {
                return GetDefaultHomeFolder();
            }
            else
            {
                return "/";
            }
        }
        /// <summary>
        /// Maps the client's two symbolic tokens to a starting path: the home token to
        /// GetHomeFolder's result and the drives token to the root "/". Any other input gives an
        /// empty root.
        /// </summary>
        public static GetPathEntry GetPathEntry(string directory)
        {
            if (directory.Equals("...home..."))
            {
                string home = GetHomeFolder();
                return new GetPathEntry(home);
            }
            else if (directory.Equals("...drives..."))
            {
                return new GetPathEntry("/");
            }
            else
                return new GetPathEntry("");
        }

        /// <summary>
        /// Turns a client path whose first segment is a virtual folder name into a real path and
        /// enforces the limit. With limits off, the input comes back unchanged and both out values
        /// stay empty. A leading dvdsimple: segment is skipped when picking the virtual name. On
        /// success, the out values give the virtual name and its real path.
        /// </summary>
        public static string ResolveDirectoryName(string directory, out string virtualParent, out string virtualParentRealPath)
        {
            virtualParent = "";
            virtualParentRealPath = "";

            if (!ApplicationSettings.Instance.LimitDirectories)
                return directory;

            string[] dirParts = directory.Split(new[] { "\\", "/" }, StringSplitOptions.RemoveEmptyEntries);
            string rootEntry = dirParts[0];
            if (rootEntry == "")
                rootEntry = dirParts[1];
            else if (rootEntry == "dvdsimple:")
                rootEntry = dirParts[1];

            string realPath = LimitDirectories.FirstOrDefault(x => x.name == rootEntry).path;
            // No virtual name matched. The path is accepted unchanged only if it already lies
            // inside one of the allowed real folders; otherwise access is refused.
            if (realPath == null)
            {
                if (LimitDirectories.Any(entry => IsInsideFolder(directory, entry.path)))
                    return directory;

                throw new AccessViolationException();
            }

            virtualParentRealPath = realPath;
            virtualParent = rootEntry;
            // Only the virtual root is replaced; a sub-folder of the same name stays.
            var rootIndex = directory.IndexOf(rootEntry, StringComparison.Ordinal);
            // Example: with Movies mapped to D:\Media\Movies, /Movies/Action becomes
            // /D:\Media\Movies/Action here, and D:\Media\Movies/Action once the leading slash is
            // removed below.
            directory = directory.Substring(0, rootIndex) + realPath + directory.Substring(rootIndex + rootEntry.Length);

            // A leading double backslash is removed when anything follows it.
            if (directory.StartsWith("\\\\") && directory.Length > "\\\\".Length)
                directory = directory.Substring("\\\\".Length);

            if (directory.IndexOf("/", StringComparison.Ordinal) == 0)
                directory = directory.Remove(0, 1);

            string resolvedPath = directory;
            // The containment test needs a file-system path, so the dvdsimple: prefix and the
            // slashes after it are stripped for the test only; the returned directory keeps the
            // prefix.
            if (resolvedPath.StartsWith("dvdsimple:", StringComparison.Ordinal))
                resolvedPath = resolvedPath.Substring("dvdsimple:".Length).TrimStart('/');

            // Path.GetFullPath collapses .. segments, so /Movies/../.. resolves to D:\ in the
            // example above and is refused here.
            if (!IsInsideFolder(resolvedPath, realPath))
                throw new AccessViolationException();

            return directory;
        }

        /// <summary>
        /// True when path is the folder itself or lies below it, compared case-insensitively after
        /// both are made absolute. The separator appended to the folder keeps D:\Movies2 from
        /// counting as inside D:\Movies. Any exception while normalizing, such as one caused by an
        /// invalid path, counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            try
            {
                string fullPath = Path.GetFullPath(path);
                string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return fullPath.Equals(fullFolder, StringComparison.OrdinalIgnoreCase) ||
                       fullPath.StartsWith(fullFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Lists the subfolders and files of one folder. A bare drive such as C: first gets a slash
        /// so that the drive root is listed. The path then goes through ResolveDirectoryName. Any
        /// exception, including a refused or nonexistent folder, is logged and turns into a null
        /// result instead of propagating.
        /// </summary>
        public static List<BrowseEntry> BrowseDirectory(string directory)
        {
            try
            {
                // drive
                if (directory.Contains(":") && !directory.Contains("/") && !directory.Contains("\\"))
                    directory += "/";

                string virtualParent;
                string virtualParentRealPath;
                directory = ResolveDirectoryName(directory, out virtualParent, out virtualParentRealPath);

                // A nonexistent folder becomes FileNotFoundException, which the catch below logs
                // like any other failure.
                if (!Directory.Exists(directory))
                {
                    throw new FileNotFoundException();
                }

                var dirs = new DirectoryInfo(directory);
                // Subfolders carry their full real path, which the limit loop below may rewrite
                // into the virtual form.
                List<BrowseEntry> fileList = dirs.GetDirectories().Select(dirEntry => new BrowseEntry(dirEntry.Name, dirEntry.FullName, FileType.dir)).ToList();

                #region Add files
                // Files from DirectoryManager.GetFiles are appended after the subfolders, each
                // named by its last path segment.
                var files = DirectoryManager.GetFiles(directory, "*.*");
                fileList.AddRange(files.Select(fileEntry => new BrowseEntry(Path.GetFileName(fileEntry), fileEntry, FileType.file)));
                var browseEntries = fileList.ToArray();

                if (ApplicationSettings.Instance.LimitDirectories)
                {
                    for (int i = 0; i < browseEntries.Count(); i++)
                    {
                        // The real-path prefix is replaced by the virtual name, so the returned
                        // paths are in the form that ResolveDirectoryName accepts on the next
                        // request. The rewrite is skipped when no virtual root was used or when
                        // its name has two characters or fewer.
                        if (!string.IsNullOrEmpty(virtualParentRealPath) && virtualParent.Length > 2)
                            browseEntries[i].path = browseEntries[i].path.Replace(virtualParentRealPath, virtualParent);
                    }
                }

                // Entries are ordered by their FileType value first and then by name.
                return browseEntries.OrderBy(entry => entry.type).ThenBy(entry => entry.name).ToList();
                #endregion
            }
            catch (Exception e)
            {
                LogHelper.LogMessage("Exception:" + e.Message + " " + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Chooses a listing source from the shape of the path and wraps the result in a
        /// BrowseResult whose root echoes the request. Network and library paths are recognised
        /// only with limits off. With limits on, every non-root path goes to BrowseDirectory, which
        /// applies the virtual-name mapping.
        /// </summary>
        public static BrowseResult Browse(string directory)
        {
            LogHelper.LogMessage("Browse begin");
            BrowseResult result = new BrowseResult { files = new List<BrowseEntry>(), root = directory };

            if (directory.Equals("/"))
            {
                VLC_Streamer_Configuration.FileService.FillRootItems(ref result.files);
            }
            else
            {
                // network server or share
                if (directory.IndexOf("//") == 0 && !ApplicationSettings.Instance.LimitDirectories)
                {
                    // For //server the remainder has no slash, so the server's shares are listed;
                    // for //server/share/... the path is browsed as a folder.
                    string serverPath = directory.Substring(2);
                    if (serverPath.IndexOf("/") == -1)
                        NetworkService.FillShares(ref result.files, serverPath);
                    else
                        result.files = BrowseDirectory(directory);
                    return result;
                }

                // library
                if (directory.StartsWith("/") && !ApplicationSettings.Instance.LimitDirectories)
                {
                    // The first segment after the leading slash names a shell library; i is -1
                    // when the path is just /Library.
                    int i = directory.IndexOf("/", 1);
                    string libraryName = directory.Substring(1, i == -1 ? directory.Length - 1 : i - 1);
                    try
                    {
                        using (ShellLibrary shellLibrary = ShellLibrary.Load(libraryName, true))
                        {
                            if (i == -1)
                            {
                                foreach (ShellFileSystemFolder shellFolder in shellLibrary)
                                {
                                    result.files.Add(new BrowseEntry(shellFolder.Name, shellFolder.Path, FileType.dir));
                                }
                                return result;
                            }

                            // Example: /Videos/My Videos/Action gives i = 7, libraryName Videos, j
                            // = 17, folderName My Videos and restOfPath Action.
                            int j = directory.IndexOf("/", i + 1);
                            string folderName = directory.Substring(i + 1, j == -1 ? directory.Length - i - 1 : j - i - 1);
                            string folderPath = "";
                            // If no folder in the library has that name, folderPath stays empty
                            // and the browse receives just the slash and the rest of the path.
                            foreach (ShellFileSystemFolder shellFolder in shellLibrary)
                            {
                                if (shellFolder.Name.Equals(folderName))
                                {
                                    folderPath = shellFolder.Path;
                                    break;
                                }
                            }

                            string restOfPath = "";
                            if (j != -1)
                            {
                                restOfPath = directory.Substring(j + 1, directory.Length - j - 1);
                            }

                            result.files = BrowseDirectory(folderPath + "/" + restOfPath);
                            return result;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while loading or reading the library falls back to the root
                        // listing instead of an error.
                        return Browse("/");
                    }
                }

                // Drive paths, and with limits on all virtual paths, are handled here.
                result.files = BrowseDirectory(directory);
                return result;
            }

            LogHelper.LogMessage("Browse end");
            return result;
        }

        /// <summary>
        /// Uses the configured add-movies folder only if it is set and still exists on disk;
        /// otherwise it uses the default home folder.
        /// </summary>
        public static string GetDefaultAddMoviesFolder()
        {
            string answer = ApplicationSettings.Instance.AddMoviesFolder;
            if (String.IsNullOrEmpty(answer) || !Directory.Exists(answer))
            {
                answer = GetDefaultHomeFolder();
            }
            return answer;
        }
    }
}
