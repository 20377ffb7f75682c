using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using VLC_Streamer_Configuration;

namespace VLC_Streamer_Core
{
    public static class ResponseHandler
    {
        public enum Format { Json, Xml, JSONP }

        /// <summary>
        /// Serializes a command's answer. Xml goes by the answer's own type; the movie list and movie info hold
        /// dictionaries, which XmlSerializer cannot take, so those are answered in JSON instead.
        /// </summary>
        public static string GetResponse<T>(T data, Format format)
        {
            switch (format)
            {
                case Format.Xml:
                    XmlSerializer serializer;
                    try
                    {
                        serializer = new XmlSerializer(data.GetType());
                    }
                    catch (InvalidOperationException)
                    {
                        return JsonConvert.SerializeObject(data);
                    }
                    using (var text = new StringWriter())
                    {
                        // No declaration: the answer goes out as UTF-8, not the UTF-16 a StringWriter would declare.
                        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                        {
                            serializer.Serialize(writer, data);
                        }
                        return text.ToString();
                    }
                case Format.JSONP:
                    return "callback(" + JsonConvert.SerializeObject(data) + ")";
                default:
                    return JsonConvert.SerializeObject(data);
            }
        }
    }

    public class Result
    {
        public string result;
        public string error;

        public Result(string result, string error)
        {
            this.result = result;
            this.error = error;
        }

        /// <summary>
        /// For XmlSerializer.
        /// </summary>
        public Result()
        {
        }
    }

    public class BrowseResult
    {
        public List<BrowseEntry> files;
        public string root;
    }
}
