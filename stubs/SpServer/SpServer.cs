// Stands in for the СтроимПросто report service: serves one report zip (report-result.zip) over
// http on 127.0.0.1 only, so SpParser.Load can take a link. It stops by itself after its lifetime.
// Run by hand: SpServer <report-result.zip> [seconds]  — prints the link and serves until the time is up.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IxtaTix.Stubs
{
    /// <summary>
    /// Serves the given zip bytes over HTTP on a system-chosen loopback port, one connection at a
    /// time. A background thread polls every 20 ms until Dispose or the lifetime ends, then stops
    /// the listener; only GET /report-result.zip gets 200, anything else 404, and errors on a
    /// connection are ignored.
    /// </summary>
    public sealed class SpServer : IDisposable
    {
        readonly byte[] zip;
        readonly TcpListener listener;
        readonly Thread thread;
        readonly DateTime until;
        volatile bool stop;

        /// <summary>Link to the report; any other path gives 404.</summary>
        public string Url { get; private set; }

        public SpServer(byte[] zip, TimeSpan life)
        {
            this.zip = zip;
            until = DateTime.UtcNow + life;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/report-result.zip";
            thread = new Thread(Loop) { IsBackground = true };
            thread.Start();
        }

        void Loop()
        {
            while (!stop && DateTime.UtcNow < until)
            {
                try
                {
                    if (!listener.Pending()) { Thread.Sleep(20); continue; }
                    using (var c = listener.AcceptTcpClient())
                    using (var s = c.GetStream())
                    {
                        s.ReadTimeout = 5000;
                        var r = new StreamReader(s, Encoding.ASCII);
                        string line = r.ReadLine() ?? "";
                        while (!string.IsNullOrEmpty(r.ReadLine())) { }
                        var parts = line.Split(' ');
                        bool ok = parts.Length >= 2 && parts[0] == "GET" && parts[1] == "/report-result.zip";
                        byte[] body = ok ? zip : Encoding.ASCII.GetBytes("not found");
                        string head = "HTTP/1.1 " + (ok ? "200 OK" : "404 Not Found") + "\r\nContent-Type: " +
                            (ok ? "application/zip" : "text/plain") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                        byte[] hb = Encoding.ASCII.GetBytes(head);
                        s.Write(hb, 0, hb.Length);
                        s.Write(body, 0, body.Length);
                    }
                }
                catch (Exception) { }
            }
            listener.Stop();
        }

        public void Dispose() { stop = true; thread.Join(2000); }

        static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(args[0])) { Console.Error.WriteLine("usage: SpServer <report-result.zip> [seconds=600]"); return 2; }
            int sec = args.Length > 1 ? int.Parse(args[1]) : 600;
            using (var srv = new SpServer(File.ReadAllBytes(args[0]), TimeSpan.FromSeconds(sec)))
            {
                Console.WriteLine(srv.Url);
                Thread.Sleep(TimeSpan.FromSeconds(sec));
            }
            return 0;
        }
    }
}
