/*
 * Checks whether a folder can serve as the working folder, caching each verdict in FolderChecks
 * under the exact folder string. A folder first has to accept the creation and deletion of a
 * GUID-named subfolder. After that, a leading backslash and the characters ' { } , each set a
 * reason, and because later checks overwrite earlier ones, only the last match is reported. It
 * also filters out underscore-prefixed folders and removes the old _Temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VLC_Streamer_Configuration
{
    public static class FolderService
    {
        /// <summary>
        /// Keyed by the exact string, so different spellings of one folder are probed separately;
        /// this class never removes entries.
        /// </summary>
        public static Dictionary<string, InvalidWorkingFolderType> FolderChecks = new Dictionary<string, InvalidWorkingFolderType>();

        public static bool IsValidFolder(string folder, out InvalidWorkingFolderType reason)
        {
            reason = InvalidWorkingFolderType.no_error;
            if (FolderChecks.ContainsKey(folder))
            {
                reason = FolderChecks[folder];
                return reason == InvalidWorkingFolderType.no_error;
            }

            try
            {
                // The probe fails if the folder is missing or can't be written to.
                var tempDir = folder + "\\" + Guid.NewGuid();
                Directory.CreateDirectory(tempDir);
                Directory.Delete(tempDir);
            }
            catch
            {
                // Caching access_denied means a folder whose permissions are later fixed is not
                // probed again while this entry stays.
                FolderChecks[folder] = reason =
                    InvalidWorkingFolderType.access_denied;
                return false;
            }
            // Example: a folder containing both ' and , is reported as comma, because that check
            // runs last.
            if (IsNetworkFolder(folder))
            {
                reason = InvalidWorkingFolderType.network;
            }
            if (folder.Contains("'")) //! HTML-Channel: Y U NO WORK WITH '
            {
                reason = InvalidWorkingFolderType.apostroph;
            }
            if (folder.Contains("{"))
            {
                reason = InvalidWorkingFolderType.left_parenthesis;
            }
            if (folder.Contains("}"))
            {
                reason = InvalidWorkingFolderType.right_parenthesis;
            }
            if (folder.Contains(","))
            {
                reason = InvalidWorkingFolderType.comma;
            }
            FolderChecks[folder] = reason;
            return reason == InvalidWorkingFolderType.no_error;
        }

        public static bool IsValidFile(string file)
        {
            // Applies the same four character rules as IsValidFolder, with no network or access
            // check.
            return !file.Contains("'") && !file.Contains("{") && !file.Contains("}") && !file.Contains(",");
        }

        public static bool IsNetworkFolder(string folder)
        {
            return folder.IndexOf("\\", StringComparison.Ordinal) == 0;
        }

        /// <summary>
        /// return true if last folder of the element starts with an underscore, false otherwise
        /// </summary>
        private static bool LastElementInvalid(string element)
        {
            var i = element.LastIndexOf("\\", StringComparison.Ordinal);
            // i > 0 skips a leading backslash and the bound skips a trailing one. "C:\Root\_Temp"
            // is true; "C:\Root\_Temp\" and "_x" are false.
            return i > 0 && i < element.Length - 1 && element.ElementAt(i + 1) == '_';
        }

        public static void RemoveSpecialFolders(ref string[] dirList)
        {
            //remove folders starting with '_' (but exclude root folder)
            dirList = dirList.Where(dir => !LastElementInvalid(dir)).ToArray();
        }

        /// <summary>
        /// delete the _temp folder in the root folder
        /// </summary>
        public static void ClearSpecialFolders()
        {
            // The folder is deleted recursively, and any failure leaves it in place without an
            // error.
            var legacyTempDir = SettingsService.ApplicationSettings.Instance.WorkingFolder + "\\" + "_Temp";
            try
            {
                if (Directory.Exists(legacyTempDir))
                {
                    Directory.Delete(legacyTempDir, true);
                }
            }
            catch
            {}
        }
    }
}
