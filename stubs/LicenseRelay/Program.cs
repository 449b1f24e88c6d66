// Stands in for the licence relay server: refuses every licence call (activate, validate, deactivate)
// with a 4xx and a JSON {"error": ...} body, and serves the update feed (GET latest-version).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LicenseRelay
{
    /// <summary>
    /// The relay on http://localhost:{port}/. Dispose stops it.
    /// </summary>
    public sealed class RelayServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _latestVersion;

        private RelayServer(int port, string latestVersion)
        {
            _latestVersion = latestVersion;
            _listener.Prefixes.Add("http://localhost:" + port + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public static RelayServer Start(int port, string latestVersion) => new RelayServer(port, latestVersion);

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; } // listener closed
                try { Handle(context); }
                catch (Exception) { context.Response.Abort(); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            string method = context.Request.HttpMethod;
            if (method == "GET" && path == "latest-version")
                Reply(context, 200, "text/plain", _latestVersion);
            else if (method == "POST" && (path == "activate" || path == "validate" || path == "deactivate"))
                Refuse(context, path);
            else
                Reply(context, 404, "application/json", Error("No such endpoint: " + method + " /" + path));
        }

        /// <summary>
        /// Every licence call is refused: 400 when the request carries no licenseKey, 404 for any key.
        /// </summary>
        private static void Refuse(HttpListenerContext context, string path)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Dictionary<string, object> request;
            try { request = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body); }
            catch (ArgumentException) { request = null; }

            string key = request != null && request.TryGetValue("licenseKey", out object value) ? value as string : null;
            if (request == null)
                Reply(context, 400, "application/json", Error("Request body is not JSON."));
            else if (string.IsNullOrWhiteSpace(key))
                Reply(context, 400, "application/json", Error("License key is missing (" + path + ")."));
            else
                Reply(context, 404, "application/json", Error("License key \"" + key + "\" was not found."));
        }

        private static string Error(string message) =>
            new JavaScriptSerializer().Serialize(new Dictionary<string, string> { ["error"] = message });

        private static void Reply(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public static class Program
    {
        /// <summary>
        /// LicenseRelay.exe [port (8787)] [latest version (1.0.0)]; runs until killed.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
            string latestVersion = args.Length > 1 ? args[1] : "1.0.0";
            using (RelayServer.Start(port, latestVersion))
            {
                Console.WriteLine("License relay stand-in on http://localhost:" + port + "/ (latest version " + latestVersion + ")");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
