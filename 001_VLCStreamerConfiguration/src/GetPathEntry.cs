/*
 * Carries a single root path, stored unchanged and serialized to XML as a root attribute.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VLC_Streamer_Configuration
{
    public struct GetPathEntry
    {
        [XmlAttribute("root")] public string root;

        public GetPathEntry(string _root)
        {
            root = _root;
        }
    }
}
