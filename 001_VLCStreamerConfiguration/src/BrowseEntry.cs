/*
 * Describes one browse listing entry for XML and JSON output. Fields become XML attributes, and
 * type is written to JSON as its enum name. The constructor turns backslashes in name and path
 * into forward slashes, so "C:\Movies" becomes "C:/Movies"; size defaults to 0.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Listings are sorted by this order, so folders come before files.
    /// </summary>
    public enum FileType { dir, file, library, network, networkStatus }

    public struct BrowseEntry
    {
        [XmlAttribute("name")] public string name;
        [XmlAttribute("path")] public string path;
        [XmlAttribute("size")] public long size;

        [XmlAttribute("FileType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public FileType type;

        public BrowseEntry(string _name, string _path, FileType _type, long _size = 0)
        {
            name = _name.Replace("\\", "/");
            type = _type;
            path = _path.Replace("\\", "/");
            size = _size;
        }
    }
}
