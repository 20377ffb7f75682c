using System;
using System.IO;
using Microsoft.Win32;

namespace VLC_Streamer_Configuration
{
    public static class VLCService
    {
        /// <summary>
        /// The vlc.exe that VLC's installer registered, else the one in its default install folder;
        /// "" when VLC is not installed.
        /// </summary>
        public static string GetVLCPath()
        {
            // Both registry views are read. A 32-bit VLC registers under the 32-bit view and a
            // 64-bit one under the 64-bit view, whatever this process's bitness.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey("SOFTWARE\\VideoLAN\\VLC"))
                    {
                        var installDir = key?.GetValue("InstallDir") as string;
                        if (!string.IsNullOrEmpty(installDir) && File.Exists(Path.Combine(installDir, "vlc.exe")))
                        {
                            return Path.Combine(installDir, "vlc.exe");
                        }
                        // The key's default value may itself be the path of vlc.exe.
                        var exe = key?.GetValue("") as string;
                        if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                        {
                            return exe;
                        }
                    }
                }
                catch
                {
                }
            }

            // This folder fallback is used only when no registry entry names an existing file.
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var exe = Environment.GetFolderPath(folder);
                // A special folder that isn't available comes back empty and is skipped.
                if (string.IsNullOrEmpty(exe))
                {
                    continue;
                }
                exe = Path.Combine(exe, "VideoLAN\\VLC\\vlc.exe");
                if (File.Exists(exe))
                {
                    return exe;
                }
            }
            return "";
        }
    }
}
