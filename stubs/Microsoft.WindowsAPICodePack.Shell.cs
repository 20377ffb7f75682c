// Stand-in for Microsoft.WindowsAPICodePack.Shell, which NuGet does not serve here: only the
// members the program calls. It reads the user's Windows library files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject
    {
        public string Name { get; protected set; }
    }

    /// <summary>
    /// A file system folder; Name is the last part of its path (of a drive root, the drive).
    /// </summary>
    public class ShellFileSystemFolder : ShellObject
    {
        public ShellFileSystemFolder(string path)
        {
            Path = path;
            var trimmed = path.TrimEnd('\\', '/');
            Name = trimmed.Substring(trimmed.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        public string Path { get; }
    }

    /// <summary>
    /// A Windows library (Videos, Music, ...) and the folders it holds.
    /// </summary>
    public class ShellLibrary : IEnumerable<ShellFileSystemFolder>, IDisposable
    {
        private readonly List<ShellFileSystemFolder> _folders;

        private ShellLibrary(List<ShellFileSystemFolder> folders)
        {
            _folders = folders;
        }

        /// <summary>
        /// Reads %APPDATA%\Microsoft\Windows\Libraries\&lt;libraryName&gt;.library-ms; the file is
        /// only read, so isReadOnly changes nothing.
        /// </summary>
        public static ShellLibrary Load(string libraryName, bool isReadOnly)
        {
            var file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Libraries", libraryName + ".library-ms");
            var doc = XDocument.Load(file);
            var ns = doc.Root.Name.Namespace;
            return new ShellLibrary(doc.Descendants(ns + "searchConnectorDescription")
                .Select(d => ToPath((string)d.Element(ns + "simpleLocation")?.Element(ns + "url")))
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => new ShellFileSystemFolder(p))
                .ToList());
        }

        /// <summary>
        /// A location is a folder path or "knownfolder:{guid}"; an unknown known folder gives null.
        /// </summary>
        private static string ToPath(string url)
        {
            if (url == null || !url.StartsWith("knownfolder:", StringComparison.OrdinalIgnoreCase))
                return url;
            if (SHGetKnownFolderPath(new Guid(url.Substring("knownfolder:".Length)), 0, IntPtr.Zero, out var pathPtr) != 0)
                return null;
            var path = Marshal.PtrToStringUni(pathPtr);
            Marshal.FreeCoTaskMem(pathPtr);
            return path;
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

        public IEnumerator<ShellFileSystemFolder> GetEnumerator()
        {
            return _folders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
