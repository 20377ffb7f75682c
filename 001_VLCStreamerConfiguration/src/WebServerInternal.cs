using System;
using System.IO;
using System.Text;
using Griffin.WebServer;
using VLC_Streamer_Configuration.Models;
using VLC_Streamer_Core;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// The web server's worker: the phone's commands, the connection test and the files of the working folder.
    /// </summary>
    public class WebServerInternal : IWorkerModule
    {
        public ModuleResult HandleRequest(HttpRequest request, HttpResponse response)
        {
            // Movie folders may hold spaces and other escaped characters.
            var path = Uri.UnescapeDataString(request.Path);

            // Commands come before the connection test, since they are sent to the root path too.
            if (!CommandService.IsFileRequestCommand(request.QueryString))
            {
                string res;
                if (!CommandService.HandleCommand(request.QueryString, out res))
                {
                    return Send(response, 404, "Not Found", "text/plain", "");
                }
                // Xml unless the answer fell back to JSON (see ResponseHandler.GetResponse).
                return Send(response, 200, "OK", res.StartsWith("<") ? "text/xml; charset=utf-8" : "application/json; charset=utf-8", res);
            }

            if (CommandService.IsTestCommand(path))
            {
                return Send(response, 200, "OK", "text/plain; charset=utf-8", VersionHelper.AppName);
            }

            string file;
            if (!FileService.HandleFile(path, out file))
            {
                return Send(response, 404, "Not Found", "text/plain", "");
            }

            // VLC may still be writing the playlist or segment, so files are opened with write sharing.
            if (file.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            {
                string playlist;
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    playlist = reader.ReadToEnd();
                }
                playlist = WebServer.FixNegativeValues(WebServer.FixLargeValues(playlist));
                return Send(response, 200, "OK", "application/vnd.apple.mpegurl", playlist);
            }

            var contentType = "application/octet-stream";
            if (file.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
            {
                contentType = "video/MP2T";
                MainWindowModel.TryCreateAnalyticsEntry(file);
                MainWindowModel.IncrementSegmentCount(Path.GetFileName(Path.GetDirectoryName(file)));
            }
            response.Headers["Content-Type"] = contentType;
            response.Body = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return ModuleResult.Stop;
        }

        private static ModuleResult Send(HttpResponse response, int statusCode, string reasonPhrase, string contentType, string body)
        {
            response.StatusCode = statusCode;
            response.ReasonPhrase = reasonPhrase;
            response.Headers["Content-Type"] = contentType;
            response.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            return ModuleResult.Stop;
        }
    }
}
