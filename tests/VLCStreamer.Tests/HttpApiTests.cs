/*
 * Drives the program's web server over real HTTP on loopback. Get returns error responses instead
 * of throwing, Body reads a response and disposes it, and Json also asserts a 200 JSON answer
 * before parsing it. The constructor gives each test a fresh working folder. PrepareMovie writes
 * the params.txt and stream.m3u8 found in a converted movie's folder, and LimitToNewFolder
 * switches on limited-folders mode. The settings live in the shared ApplicationSettings.Instance,
 * so Dispose resets the password and folder limits for the next test.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using System.Diagnostics;
using Hobbyist_Core;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using VLC_Streamer_Configuration;
using VLC_Streamer_Configuration.SettingsService;
using Xunit;

namespace VLCStreamer.Tests
{
    public class HttpApiTests : IDisposable
    {
        private readonly string _workingFolder;

        public HttpApiTests()
        {
            _workingFolder = TestEnvironment.NewWorkingFolder();
            // No password, so requests need no credentials unless a test sets a hash.
            ApplicationSettings.Instance.PasswordEmpty = true;
        }

        public void Dispose()
        {
            // ApplicationSettings.Instance outlives the test, so a test that enables the password
            // or limited folders would otherwise affect the tests after it.
            ApplicationSettings.Instance.PasswordEmpty = true;
            ApplicationSettings.Instance.PasswordHash = "";
            ApplicationSettings.Instance.LimitDirectories = false;
            ApplicationSettings.Instance.LimitDirectoriesList = new StringCollection();
        }

        /// <summary>
        /// HttpWebRequest throws WebException for 4xx and 5xx statuses; returning e.Response lets
        /// tests assert on 401 and 404. A failure with no response, such as a refused connection,
        /// still throws.
        /// </summary>
        private static HttpWebResponse Get(string pathAndQuery, ICredentials credentials = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(TestEnvironment.ServerUrl + pathAndQuery);
            // A null credentials value means no Authorization header, so a password-protected
            // server answers with its Digest challenge.
            request.Credentials = credentials;
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                return (HttpWebResponse)e.Response;
            }
        }

        private static string Body(HttpWebResponse response)
        {
            // Disposes the response, so a response can be read only once through this helper.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static JObject Json(string pathAndQuery)
        {
            var response = Get(pathAndQuery);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Content type is part of the contract: JSON must come as application/json with a
            // utf-8 charset.
            Assert.Equal("application/json; charset=utf-8", response.ContentType);
            return JObject.Parse(Body(response));
        }

        /// <summary>
        /// The status line for a request line sent as is (HttpWebRequest would resolve "..").
        /// </summary>
        private static string RawStatusLine(string target)
        {
            using (var client = new TcpClient("127.0.0.1", new Uri(TestEnvironment.ServerUrl).Port))
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            {
                // A single HTTP/1.1 request with only the Host header, sent byte for byte, so that
                // a target like "/../x" reaches the server unchanged.
                var request = Encoding.ASCII.GetBytes("GET " + target + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                stream.Write(request, 0, request.Length);
                // Reads only the first line, e.g. "HTTP/1.1 404 Not Found", and ignores the
                // headers and body.
                return reader.ReadLine();
            }
        }

        /// <summary>
        /// A converted movie's folder in the working folder, as a conversion leaves it.
        /// </summary>
        private string PrepareMovie(string name, string serverId, string playlist)
        {
            var folder = Path.Combine(_workingFolder, name);
            Directory.CreateDirectory(folder);
            // params.txt keys: file under /videos/, the server id the movie commands look up, the
            // display name and the set "Normal".
            File.WriteAllText(Path.Combine(folder, "params.txt"),
                new JObject { ["file"] = "/videos/" + name + ".mp4", ["serverid"] = serverId, ["name"] = name, ["set"] = "Normal" }.ToString());
            File.WriteAllText(Path.Combine(folder, "stream.m3u8"), playlist);
            return folder;
        }

        /// <summary>
        /// Limited-folders mode with one allowed folder holding a sub-folder and a movie; returns its virtual name.
        /// </summary>
        private static string LimitToNewFolder()
        {
            // NewFolder appends a random suffix, so the folder's virtual name differs in each
            // test.
            var allowed = TestEnvironment.NewFolder("allowed");
            Directory.CreateDirectory(Path.Combine(allowed, "Series"));
            File.WriteAllText(Path.Combine(allowed, "film.mp4"), "movie");
            ApplicationSettings.Instance.LimitDirectoriesList = new StringCollection { allowed };
            ApplicationSettings.Instance.LimitDirectories = true;
            // The virtual name is the folder's last path component, not its full path.
            return Path.GetFileName(allowed);
        }

        [Fact]
        public void ConnectionTestAnswers()
        {
            var response = Get("/t");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("VLC Streamer", Body(response));
        }

        [Fact]
        public void BrowseInLimitedModeListsAllowedFolderUnderItsVirtualName()
        {
            var name = LimitToNewFolder();

            var root = Json("/?command=browse&dir=%2F");
            Assert.Equal("/", (string)root["root"]);
            // In limited mode the root holds only the allowed folder, as one dir entry at "/" plus
            // its name.
            var entry = Assert.Single(root["files"]);
            Assert.Equal(name, (string)entry["name"]);
            Assert.Equal("/" + name, (string)entry["path"]);
            Assert.Equal("dir", (string)entry["type"]);

            var files = Json("/?command=browse&dir=%2F" + name)["files"];
            // Folders come before files, and the sub-folder's path is the virtual name plus
            // "/Series", with no leading slash, unlike the root entry.
            Assert.Equal(new[] { "Series|dir", "film.mp4|file" }, files.Select(f => f["name"] + "|" + f["type"]));
            Assert.Equal(name + "/Series", (string)files[0]["path"]);

            // A sub-folder named like its allowed folder.
            var inner = Path.Combine(ApplicationSettings.Instance.LimitDirectoriesList[0], name);
            Directory.CreateDirectory(inner);
            File.WriteAllText(Path.Combine(inner, "inner.mp4"), "movie");
            // Browsing "/name/name" must reach the inner folder, so its listing holds only
            // inner.mp4 and not the allowed folder's own Series and film.mp4.
            Assert.Equal("inner.mp4", (string)Assert.Single(Json("/?command=browse&dir=%2F" + name + "%2F" + name)["files"])["name"]);
        }

        [Fact]
        public void BrowseOutsideTheAllowedFoldersListsNothing()
        {
            var name = LimitToNewFolder();
            var outside = TestEnvironment.NewFolder("outside");
            File.WriteAllText(Path.Combine(outside, "secret.mp4"), "movie");

            // Both a real absolute path outside the allowed folder and a ".." path that climbs out
            // of it must give a JSON null for files.
            foreach (var dir in new[] { outside, "/" + name + "/../" + Path.GetFileName(outside) })
            {
                var answer = Json("/?command=browse&dir=" + Uri.EscapeDataString(dir));
                Assert.Equal(JTokenType.Null, answer["files"].Type);
            }
        }

        [Fact]
        public void GetPathHomeInLimitedModeIsTheVirtualRoot()
        {
            LimitToNewFolder();
            // "...home..." must map to the virtual root "/" in limited mode.
            Assert.Equal("/", (string)Json("/?command=getpath&dir=...home...")["root"]);
        }

        [Fact]
        public void MoviesListsConvertedAndQueuedMoviesWithTheirStatuses()
        {
            // The queue thread would otherwise take the queued movie and start its conversion.
            QueueService.PauseQueueChecks();
            // No #EXT-X-ENDLIST, so this movie counts as still converting, with its three segments
            // giving "segments-3".
            PrepareMovie("Movie A", "srv00001", "#EXTM3U\n#EXTINF:10,\nstream-0.ts\n#EXTINF:10,\nstream-1.ts\n#EXTINF:10,\nstream-2.ts\n");
            // With #EXT-X-ENDLIST the movie is "complete", and the movies command must also leave
            // a complete.txt in its folder.
            var done = PrepareMovie("Movie B", "srv00002", "#EXTM3U\n#EXTINF:10,\nstream-0.ts\n#EXT-X-ENDLIST\n");
            QueueService.AddToQueue("/videos/Queued Film.mp4",
                new Dictionary<string, string> { ["file"] = "/videos/Queued Film.mp4", ["serverid"] = "srv00003" }, out _);

            var movies = Json("/?command=movies")["movies"];

            // Folders come first, then the queued entry, whose name is its file name without the
            // extension.
            Assert.Equal(new[] { "Movie A|segments-3|srv00001", "Movie B|complete|srv00002", "Queued Film|queued|srv00003" },
                movies.Select(m => m["name"] + "|" + m["status"] + "|" + m["serverId"]));
            // Each movie entry also carries its parsed params.txt under "params".
            Assert.Equal("Movie A", (string)movies[0]["params"]["name"]);
            Assert.True(File.Exists(Path.Combine(done, "complete.txt")));
        }

        [Fact]
        public void ModifyRenamesTheMovieInItsParams()
        {
            var folder = PrepareMovie("Movie A", "srv00001", "#EXTM3U\n");
            var value = Uri.EscapeDataString("{\"name\":\"New Name\"}");

            var answer = Json("/?command=modify&id=srv00001&value=" + value);

            Assert.Equal("movie updated", (string)answer["result"]);
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(folder, "params.txt")));
            Assert.Equal("New Name", (string)saved["name"]);
            // Only the name changes; the file key keeps its value from PrepareMovie.
            Assert.Equal("/videos/Movie A.mp4", (string)saved["file"]);
            // An id with no matching serverid gives an error entry instead of a result.
            Assert.Equal("movie not found", (string)Json("/?command=modify&id=unknown1&value=" + value)["error"]);
        }

        [Fact]
        public void CreateAndInfoAnswerVlcNotFound()
        {
            foreach (var command in new[] { "create", "info" })
            {
                var answer = Json("/?command=" + command + "&file=" + Uri.EscapeDataString("/videos/film.mp4"));
                // Both commands answer "VLC not found" with an empty result, since no VLC install
                // is registered at this point.
                Assert.Equal("", (string)answer["result"]);
                Assert.Equal("VLC not found", (string)answer["error"]);
            }
        }

        [Fact]
        public void InfoStartsVlcAgainAfterATimeOut()
        {
            // A stand-in vlc.exe: its first run writes nothing, so that info times out; later runs
            // write what VLC's dumpmeta script logs.
            var vlcFolder = TestEnvironment.NewFolder("vlc");
            var vlc = Path.Combine(vlcFolder, "vlc.exe");
            // A shell script: its first run creates a marker next to itself and exits without
            // writing, so info times out. Later runs take the path from --logfile= and write
            // Duration and Title lines and an end line.
            File.WriteAllText(vlc, "#!/bin/sh\n[ -e \"$0.ran\" ] || { touch \"$0.ran\"; exit 0; }\n"
                + "for a; do case \"$a\" in --logfile=*) log=\"${a#--logfile=}\";; esac; done\n"
                + "printf 'lua: Duration: 600\\nlua: Title: film\\n-- logger module stopped --\\n' > \"$log\"\n");
            // The script must be executable for the server to start it, which needs a chmod on the
            // host.
            Process.Start("chmod", "+x " + vlc).WaitForExit();
            // The InstallDir under this HKLM key is the folder where the program looks for
            // vlc.exe.
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\VideoLAN\\VLC"))
            {
                key.SetValue("InstallDir", vlcFolder);
            }
            try
            {
                // The movie name is the vlc folder's random name, so this file differs from the
                // ones other tests request.
                var info = "/?command=info&file=" + Uri.EscapeDataString("/videos/" + Path.GetFileName(vlcFolder) + ".mp4");

                Assert.Equal("timed out waiting for the response", (string)Json(info)["error"]);
                // The same request again must start VLC anew and read Duration 600 from the log,
                // instead of keeping the timeout.
                Assert.Equal("600", (string)Json(info)["info"]["Duration"]);
            }
            finally
            {
                // Removes the registration even when an assert fails, so later tests still get
                // "VLC not found".
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\VideoLAN");
            }
        }

        [Fact]
        public void PlaylistIsServedFixedAndSegmentsAsMpegTs()
        {
            // Segment durations -3.5, 25 and 9.5.
            var folder = PrepareMovie("Movie A", "srv00001",
                "#EXTM3U\n#EXTINF:-3.5,\nstream-0.ts\n#EXTINF:25,\nstream-1.ts\n#EXTINF:9.5,\nstream-2.ts\n");
            File.WriteAllBytes(Path.Combine(folder, "stream-0.ts"), new byte[] { 0x47, 0x40, 0x00, 0x10 });

            var playlist = Get("/Movie%20A/stream.m3u8");
            Assert.Equal(HttpStatusCode.OK, playlist.StatusCode);
            Assert.Equal("application/vnd.apple.mpegurl", playlist.ContentType);
            // -3.5 and 25 are both served as 10, while 9.5 is kept, and the rest of the playlist
            // is unchanged.
            Assert.Equal("#EXTM3U\n#EXTINF:10,\nstream-0.ts\n#EXTINF:10,\nstream-1.ts\n#EXTINF:9.5,\nstream-2.ts\n", Body(playlist));

            var segment = Get("/Movie%20A/stream-0.ts");
            Assert.Equal("video/MP2T", segment.ContentType);
            using (segment)
            using (var bytes = new MemoryStream())
            {
                segment.GetResponseStream().CopyTo(bytes);
                // The segment's bytes must come back unchanged.
                Assert.Equal(new byte[] { 0x47, 0x40, 0x00, 0x10 }, bytes.ToArray());
            }
        }

        [Fact]
        public void FilesOutsideTheWorkingFolderOrMissingAreNotFound()
        {
            var outside = TestEnvironment.NewFolder("outside");
            // A sibling whose name starts with the working folder's.
            var sibling = _workingFolder + "-old";
            foreach (var folder in new[] { outside, sibling })
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "stream.m3u8"), "#EXTM3U\n");
                // The server must answer 404 for both, and FileService.PathAllowed must reject the
                // same path.
                Assert.Equal("HTTP/1.1 404 Not Found", RawStatusLine("/../" + Path.GetFileName(folder) + "/stream.m3u8"));
                Assert.False(VLC_Streamer_Core.FileService.PathAllowed("/../" + Path.GetFileName(folder) + "/stream.m3u8"));
            }
            // Movie A was not prepared in this test's fresh working folder, so a file that doesn't
            // exist also gives 404.
            Assert.Equal(HttpStatusCode.NotFound, Get("/Movie%20A/stream.m3u8").StatusCode);
        }

        [Fact]
        public void PasswordRequiresDigestCredentials()
        {
            // The stored hash is the MD5 of the password, not the word itself.
            ApplicationSettings.Instance.PasswordHash = CryptHelper.MD5("secret");
            ApplicationSettings.Instance.PasswordEmpty = false;

            var challenge = Get("/t");
            Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
            // Without credentials the server challenges with a Digest header.
            Assert.StartsWith("Digest ", challenge.Headers["WWW-Authenticate"]);

            // The client sends the MD5 of the password as its password; HttpWebRequest answers the
            // Digest challenge with it.
            var right = Get("/t", new NetworkCredential("user", CryptHelper.MD5("secret")));
            Assert.Equal(HttpStatusCode.OK, right.StatusCode);
            Assert.Equal("VLC Streamer", Body(right));

            // A hash of a different word is refused with another 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Get("/t", new NetworkCredential("user", CryptHelper.MD5("wrong"))).StatusCode);
        }

        [Fact]
        public void XmlFormatAnswersBrowseAsXmlAndDictionariesAsJson()
        {
            var name = LimitToNewFolder();

            // The format option follows a second "?" inside the command value, and that is enough
            // to switch the browse answer to XML.
            var response = Get("/?command=browse?format=xml&dir=%2F");
            Assert.Equal("text/xml; charset=utf-8", response.ContentType);
            // Each entry is a BrowseEntry element whose name, path and FileType are attributes.
            var entry = XDocument.Parse(Body(response)).Descendants("BrowseEntry").Single();
            Assert.Equal(name, entry.Attribute("name").Value);
            Assert.Equal("/" + name, entry.Attribute("path").Value);
            Assert.Equal("dir", entry.Attribute("FileType").Value);

            // The movie list holds dictionaries, which XmlSerializer cannot write.
            Assert.NotNull(Json("/?command=movies?format=xml")["movies"]);
        }

        [Fact]
        public void UnknownCommandIsNotFound()
        {
            // A command the server doesn't know gives 404 rather than a JSON error.
            Assert.Equal(HttpStatusCode.NotFound, Get("/?command=unknown").StatusCode);
        }
    }
}
