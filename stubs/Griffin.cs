// Stand-in for the Griffin.WebServer and Griffin.Net.Protocols.Http.Authentication packages, which NuGet does not
// serve here: a small HTTP/1.1 server on a TcpListener (one GET request per connection, answered with
// "Connection: close") with worker and authentication modules, and RFC 2617 digest authentication (MD5, qop=auth).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Griffin.WebServer;

namespace Griffin.WebServer
{
    public enum ModuleResult { Continue, Stop }

    public class HttpRequest
    {
        public string Method { get; set; }

        /// <summary>
        /// The path as sent, still URL-encoded, without the query.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The query as sent, starting with '?', or empty.
        /// </summary>
        public string QueryString { get; set; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// http://host/path?query from the Host header; null when it does not form a URI.
        /// </summary>
        public Uri Uri { get; set; }
    }

    public class HttpResponse
    {
        public int StatusCode { get; set; } = 200;
        public string ReasonPhrase { get; set; } = "OK";
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sent after the headers and disposed by the server; null for an empty body.
        /// </summary>
        public Stream Body { get; set; }
    }

    /// <summary>
    /// Handles a request: Stop when it has answered it, Continue to leave it to the next module.
    /// </summary>
    public interface IWorkerModule
    {
        ModuleResult HandleRequest(HttpRequest request, HttpResponse response);
    }

    /// <summary>
    /// Lets a request through (Continue) or answers it itself (Stop), before any worker module sees it.
    /// </summary>
    public interface IAuthenticatorModule
    {
        ModuleResult Authenticate(HttpRequest request, HttpResponse response);
    }

    public class ModuleManager
    {
        private readonly List<IAuthenticatorModule> _authenticationModules = new List<IAuthenticatorModule>();
        private readonly List<IWorkerModule> _workerModules = new List<IWorkerModule>();

        public void Add(IAuthenticatorModule module)
        {
            _authenticationModules.Add(module);
        }

        public void Add(IWorkerModule module)
        {
            _workerModules.Add(module);
        }

        /// <summary>
        /// Authentication modules first, whatever order the modules were added in; 404 when no worker answers.
        /// </summary>
        public void HandleRequest(HttpRequest request, HttpResponse response)
        {
            foreach (var module in _authenticationModules)
            {
                if (module.Authenticate(request, response) == ModuleResult.Stop)
                    return;
            }
            foreach (var module in _workerModules)
            {
                if (module.HandleRequest(request, response) == ModuleResult.Stop)
                    return;
            }
            response.StatusCode = 404;
            response.ReasonPhrase = "Not Found";
        }
    }

    public class HttpServer
    {
        private readonly ModuleManager _modules;
        private TcpListener _listener;

        public HttpServer(ModuleManager modules)
        {
            _modules = modules;
        }

        public void Add(IAuthenticatorModule module)
        {
            _modules.Add(module);
        }

        public void Add(IWorkerModule module)
        {
            _modules.Add(module);
        }

        /// <summary>
        /// Listens at once (a port in use throws here); connections are served on background threads.
        /// </summary>
        public void Start(IPAddress address, int port)
        {
            var listener = new TcpListener(address, port);
            listener.Start();
            _listener = listener;
            new Thread(() => AcceptConnections(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            listener.Stop();
        }

        private void AcceptConnections(TcpListener listener)
        {
            while (_listener == listener)
            {
                try
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
                catch (Exception)
                {
                    // Stop closes the listener; other accept failures leave the loop running.
                }
            }
        }

        private void Serve(TcpClient client)
        {
            HttpResponse response = null;
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var request = ReadRequest(stream);
                    if (request == null)
                        return;

                    response = new HttpResponse();
                    try
                    {
                        _modules.HandleRequest(request, response);
                    }
                    catch (Exception)
                    {
                        response.Body?.Dispose();
                        response = new HttpResponse { StatusCode = 500, ReasonPhrase = "Internal Server Error" };
                    }
                    WriteResponse(stream, response);
                }
            }
            catch (Exception)
            {
                // The client went away; nothing to answer.
            }
            finally
            {
                response?.Body?.Dispose();
            }
        }

        /// <summary>
        /// Reads the request line and headers; null when the connection closes first or the request line is malformed.
        /// </summary>
        private static HttpRequest ReadRequest(Stream stream)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[4096];
            var head = "";
            while (true)
            {
                var read = stream.Read(chunk, 0, chunk.Length);
                if (read == 0)
                    return null;
                buffer.Write(chunk, 0, read);
                head = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
                var end = head.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end >= 0)
                {
                    head = head.Substring(0, end);
                    break;
                }
            }

            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var parts = lines[0].Split(' ');
            if (parts.Length != 3)
                return null;

            var request = new HttpRequest { Method = parts[0] };
            var target = parts[1];
            var queryStart = target.IndexOf('?');
            request.Path = queryStart < 0 ? target : target.Substring(0, queryStart);
            request.QueryString = queryStart < 0 ? "" : target.Substring(queryStart);
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0)
                    request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            string host;
            request.Headers.TryGetValue("Host", out host);
            Uri uri;
            request.Uri = Uri.TryCreate("http://" + host + target, UriKind.Absolute, out uri) ? uri : null;
            return request;
        }

        private static void WriteResponse(Stream stream, HttpResponse response)
        {
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(response.StatusCode).Append(' ').Append(response.ReasonPhrase).Append("\r\n");
            foreach (var header in response.Headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            head.Append("Content-Length: ").Append(response.Body == null ? 0 : response.Body.Length).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");

            var bytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            response.Body?.CopyTo(stream);
            stream.Flush();
        }
    }
}

namespace Griffin.Net.Protocols.Http.Authentication
{
    public interface IAuthenticationUser
    {
        string Username { get; set; }
        string Password { get; set; }

        /// <summary>
        /// MD5 of username:realm:password in lowercase hex; when empty, it is computed from Password.
        /// </summary>
        string HA1 { get; set; }
    }

    public interface IAccountService
    {
        bool ComparePassword(IAuthenticationUser user, string password);
        string HashPassword(string userName, Uri host, string password);
        IAuthenticationUser Lookup(string userName, Uri host);
    }

    public class SingleRealmRepository
    {
        public SingleRealmRepository(string realm)
        {
            Realm = realm;
        }

        public string Realm { get; }
    }

    /// <summary>
    /// RFC 2617 digest authentication with MD5 and qop=auth (answers without qop, as in RFC 2069, are accepted too).
    /// Nonces are not tracked: any nonce the client signs is taken.
    /// </summary>
    public class DigestAuthenticator
    {
        private static readonly Regex ParameterPattern = new Regex("(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^\\s,]*))");
        private readonly SingleRealmRepository _realms;
        private readonly IAccountService _accounts;

        public DigestAuthenticator(SingleRealmRepository realms, IAccountService accounts)
        {
            _realms = realms;
            _accounts = accounts;
        }

        /// <summary>
        /// The user whose credentials the request's Authorization header proves, or null.
        /// </summary>
        public IAuthenticationUser Authenticate(HttpRequest request)
        {
            string header;
            if (!request.Headers.TryGetValue("Authorization", out header) ||
                !header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                return null;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in ParameterPattern.Matches(header.Substring("Digest ".Length)))
            {
                values[match.Groups[1].Value] = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            }
            string userName, nonce, uri, answer, qop;
            if (!values.TryGetValue("username", out userName) || !values.TryGetValue("nonce", out nonce) ||
                !values.TryGetValue("uri", out uri) || !values.TryGetValue("response", out answer))
                return null;

            var user = _accounts.Lookup(userName, request.Uri);
            if (user == null || user.Username != userName)
                return null;

            var ha1 = string.IsNullOrEmpty(user.HA1) ? Md5(user.Username + ":" + _realms.Realm + ":" + user.Password) : user.HA1;
            var ha2 = Md5(request.Method + ":" + uri);
            string expected;
            if (values.TryGetValue("qop", out qop))
            {
                string nc, cnonce;
                values.TryGetValue("nc", out nc);
                values.TryGetValue("cnonce", out cnonce);
                expected = Md5(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + ha2);
            }
            else
            {
                expected = Md5(ha1 + ":" + nonce + ":" + ha2);
            }
            return string.Equals(expected, answer, StringComparison.OrdinalIgnoreCase) ? user : null;
        }

        /// <summary>
        /// Answers 401 with a fresh Digest challenge.
        /// </summary>
        public void CreateChallenge(HttpResponse response)
        {
            var nonce = Guid.NewGuid().ToString("N");
            response.StatusCode = 401;
            response.ReasonPhrase = "Unauthorized";
            response.Headers["WWW-Authenticate"] =
                "Digest realm=\"" + _realms.Realm + "\", nonce=\"" + nonce + "\", qop=\"auth\", algorithm=MD5";
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var hex = new StringBuilder();
                foreach (var b in hash)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
