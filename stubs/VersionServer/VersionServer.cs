// Stand-in for the desk client's official version server (https://downloads.example), which cannot be
// reached from here. It answers the update check from a release list and serves the installers it names.
// Run: mono VersionServer.exe PORT FOLDER   (FOLDER/releases.txt: lines "version arch minimum file")
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VersionStub
{
    public sealed class VersionServer : IDisposable
    {
        sealed class Release { public Version Version, Minimum; public string Arch, File; }
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        public string Address { get; private set; }

        VersionServer(int port, string folder) { this.folder = folder; Address = "http://127.0.0.1:" + port; listener.Prefixes.Add(Address + "/"); }

        public static VersionServer Start(int port, string folder)
        {
            if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
            var server = new VersionServer(port, Path.GetFullPath(folder));
            server.listener.Start();
            new Thread(server.Loop) { IsBackground = true }.Start();
            return server;
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        List<Release> Releases()
        {
            return File.ReadAllLines(Path.Combine(folder, "releases.txt")).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length == 4 && !p[0].StartsWith("#"))
                .Select(p => new Release { Version = Version.Parse(p[0]), Arch = p[1], Minimum = Version.Parse(p[2]), File = p[3] }).ToList();
        }

        static Release Newest(IEnumerable<Release> releases) { return releases.OrderByDescending(r => r.Version).FirstOrDefault(); }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request; HttpListenerResponse response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath;
                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
                if (path == "/api/version")
                {
                    Release release = Newest(Releases().Where(r => r.Arch == request.QueryString["arch"]));
                    Version current;
                    if (release == null || !Version.TryParse(request.QueryString["current"] ?? "", out current)) { Send(response, 400, "{\"error\":\"unknown arch or current version\"}"); return; }
                    string ext = Path.GetExtension(release.File).TrimStart('.').ToLowerInvariant();
                    string url = Address + "/download/desk-windows-" + release.Arch + "." + ext + "?os=windows&arch=" + release.Arch + "&ext=" + ext;
                    Send(response, 200, "{\"version\":\"" + release.Version + "\",\"is_force\":" + (current < release.Minimum ? "true" : "false") + ",\"url\":\"" + url + "\"}");
                    return;
                }
                if (path.StartsWith("/download/desk-windows-"))
                {
                    string name = path.Substring("/download/desk-windows-".Length);
                    Release release = Newest(Releases().Where(r => name == r.Arch + Path.GetExtension(r.File).ToLowerInvariant()));
                    if (release == null) { Send(response, 404, "{\"error\":\"no such installer\"}"); return; }
                    var file = new FileInfo(Path.Combine(folder, release.File));
                    using (var sha = SHA256.Create()) using (FileStream stream = file.OpenRead()) response.Headers["ETag"] = "\"" + BitConverter.ToString(sha.ComputeHash(stream), 0, 8).Replace("-", "").ToLowerInvariant() + "\"";
                    response.Headers["Last-Modified"] = file.LastWriteTimeUtc.ToString("r", CultureInfo.InvariantCulture);
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = file.Length;
                    if (request.HttpMethod != "HEAD") using (FileStream stream = file.OpenRead()) stream.CopyTo(response.OutputStream);
                    response.Close();
                    return;
                }
                Send(response, 404, "{\"error\":\"not found\"}");
            }
            catch (Exception ex) { Console.WriteLine("error: " + ex.Message); try { Send(response, 500, "{\"error\":\"server error\"}"); } catch (Exception) { } }
        }

        static void Send(HttpListenerResponse response, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status; response.ContentType = "application/json"; response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length); response.Close();
        }

        public void Dispose() { listener.Close(); }

        static void Main(string[] args)
        {
            if (args.Length != 2) { Console.WriteLine("usage: VersionServer.exe PORT FOLDER"); Environment.Exit(2); }
            using (VersionServer server = Start(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Version server on " + server.Address + ", releases from " + Path.Combine(args[1], "releases.txt"));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
