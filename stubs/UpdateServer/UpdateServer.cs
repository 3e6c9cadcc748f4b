/*
 * Stands in for the add-in's update host (UpdateCore.ManifestUrl, latest.json, and the release zip
 * it points to). It binds 127.0.0.1 only and answers:
 *   GET /latest.json                  the manifest, schema 1, one plugin "IxtaTix" with title,
 *                                     version, url, sha256, size and notes
 *   GET /IxtaTix-<version>.zip        the package, zipped at start from the folder "package"
 *                                     (install.ps1 and a folder per Revit year)
 * The sha256 and size in the manifest are those of the zip it serves. It stops by itself after
 * its lifetime (or on Enter when run as a program).
 * Run: mono UpdateServer.exe [port=8765] [minutes=60] [version=1.0.1],
 * then set PELRANO_UPDATE_URL=http://127.0.0.1:<port>/latest.json for Revit.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public sealed class Server : IDisposable
    {
        const string Id = "IxtaTix";
        readonly int Port;
        readonly string Version;
        public readonly byte[] Zip;
        public readonly string Sha256;
        readonly TcpListener listener;
        readonly Timer stopper;
        readonly ManualResetEvent stopped = new ManualResetEvent(false);

        public string ManifestUrl { get { return "http://127.0.0.1:" + Port + "/latest.json"; } }
        public string ZipUrl { get { return "http://127.0.0.1:" + Port + "/" + Id + "-" + Version + ".zip"; } }

        /// <summary>Serves the folder "package" beside UpdateServer.exe; port 0: any free port.</summary>
        public Server(int port = 0, string version = "1.0.1", int lifetimeSeconds = 600)
        {
            Version = version;
            Zip = Pack(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath), "package"));
            using (var sha = SHA256.Create()) Sha256 = string.Concat(sha.ComputeHash(Zip).Select(b => b.ToString("x2")));
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
            stopper = new Timer(_ => Dispose(), null, lifetimeSeconds * 1000, Timeout.Infinite);
        }

        static byte[] Pack(string dir)
        {
            dir = Path.GetFullPath(dir).TrimEnd('/', '\\');
            var ms = new MemoryStream();
            using (var za = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                    using (Stream e = za.CreateEntry(f.Substring(dir.Length + 1).Replace('\\', '/')).Open())
                    using (FileStream fs = File.OpenRead(f))
                        fs.CopyTo(e);
            return ms.ToArray();
        }

        string Manifest()
        {
            return "{\n  \"schema\": 1,\n  \"plugins\": {\n    \"" + Id + "\": {\n"
                + "      \"title\": \"IXTATIX\",\n"
                + "      \"version\": \"" + Version + "\",\n"
                + "      \"url\": \"" + ZipUrl + "\",\n"
                + "      \"sha256\": \"" + Sha256 + "\",\n"
                + "      \"size\": " + Zip.Length + ",\n"
                + "      \"notes\": \"Пакет локального сервера обновлений (заглушка).\"\n"
                + "    }\n  }\n}\n";
        }

        void Serve()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch (Exception) { return; }   // остановлен
                ThreadPool.QueueUserWorkItem(_ => Answer(c));
            }
        }

        void Answer(TcpClient c)
        {
            try
            {
                NetworkStream s = c.GetStream();
                s.ReadTimeout = 10000;
                // Заголовки запроса — до пустой строки; нужна только первая строка «GET /путь HTTP/1.1».
                var head = new StringBuilder();
                int b;
                while (head.Length < 16384 && !head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && (b = s.ReadByte()) >= 0) head.Append((char)b);
                string[] first = head.ToString().Split('\r')[0].Split(' ');
                string path = first.Length > 1 ? first[1].Split('?')[0] : "";
                int code = 200;
                byte[] body;
                string type;
                if (path == "/latest.json") { body = Encoding.UTF8.GetBytes(Manifest()); type = "application/json; charset=utf-8"; }
                else if (path == "/" + Id + "-" + Version + ".zip") { body = Zip; type = "application/zip"; }
                else { code = 404; body = Encoding.UTF8.GetBytes("Not found"); type = "text/plain"; }
                byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + (code == 200 ? " OK" : " Not Found")
                    + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                s.Write(h, 0, h.Length);
                s.Write(body, 0, body.Length);
                c.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception) { }
            finally { c.Close(); }
        }

        public void Dispose()
        {
            if (stopped.WaitOne(0)) return;
            stopped.Set();
            try { listener.Stop(); } catch (Exception) { }
            stopper.Dispose();
        }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            int minutes = args.Length > 1 ? int.Parse(args[1]) : 60;
            using (var srv = new Server(port, args.Length > 2 ? args[2] : "1.0.1", minutes * 60))
            {
                Console.WriteLine("Update server stand-in: " + srv.ManifestUrl);
                Console.WriteLine("Package " + srv.ZipUrl + "  sha256 " + srv.Sha256 + "  size " + srv.Zip.Length);
                Console.WriteLine("Set PELRANO_UPDATE_URL=" + srv.ManifestUrl + " for Revit. Stops on Enter or after " + minutes + " min.");
                new Thread(() => { if (Console.ReadLine() != null) srv.Dispose(); }) { IsBackground = true }.Start();
                srv.stopped.WaitOne();
            }
            return 0;
        }
    }
}
