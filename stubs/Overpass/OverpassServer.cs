// Replacement of an Overpass API server (overpass-api.de and its mirrors), for ImportOSM: listens on 127.0.0.1 and
// answers GET /api/interpreter?data=<query> for the query ImportOSM sends,
//   [out:xml][timeout:90];(way(S,W,N,E);>;);out body qt;
// with the ways of a local .osm file that have a node in the box or a segment across it, and all their nodes
// (nodes first, then ways, each with its tags). Any other query is answered 400.
// Start: mono Overpass.exe <file.osm> [port]; ImportOSM finds it through CORGI_OVERPASS_ENDPOINTS (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Overpass
{
    public sealed class OverpassServer : IDisposable
    {
        static readonly Regex WayQuery = new Regex(@"^\s*\[out:xml\](\[timeout:\d+\])?;\(\s*way\(([^,()]+),([^,()]+),([^,()]+),([^,()]+)\);\s*>;\s*\);\s*out body( qt)?;\s*$");
        readonly XDocument _osm;
        readonly HttpListener _listener = new HttpListener();

        /// <summary>Starts answering on 127.0.0.1 at the port (0 picks a free one).</summary>
        public OverpassServer(string osmPath, int port = 0)
        {
            _osm = XDocument.Load(osmPath);
            if (port == 0) { var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
            Endpoint = "http://127.0.0.1:" + port + "/api/interpreter?data=";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The endpoint as ImportOSM names its servers: the query is appended to it.</summary>
        public string Endpoint { get; }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                var query = context.Request.Url.AbsolutePath == "/api/interpreter" ? context.Request.QueryString["data"] : null;
                var match = query == null ? null : WayQuery.Match(query);
                byte[] body;
                if (match == null || !match.Success)
                {
                    context.Response.StatusCode = 400;
                    body = Encoding.UTF8.GetBytes("Error: only [out:xml];(way(S,W,N,E);>;);out body qt; is answered here");
                }
                else
                {
                    var box = Enumerable.Range(2, 4).Select(g => double.Parse(match.Groups[g].Value, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                    body = Encoding.UTF8.GetBytes(Answer(box[0], box[1], box[2], box[3]).ToString());
                    context.Response.ContentType = "application/osm3s+xml";
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>The ways with a node in the box (south, west, north, east) or a segment across it, and their nodes.</summary>
        public XDocument Answer(double south, double west, double north, double east)
        {
            var nodes = _osm.Root.Elements("node").ToDictionary(n => (string)n.Attribute("id"), n => n);
            double Lat(XElement n) => double.Parse((string)n.Attribute("lat"), CultureInfo.InvariantCulture);
            double Lon(XElement n) => double.Parse((string)n.Attribute("lon"), CultureInfo.InvariantCulture);
            bool Crosses(XElement a, XElement b)
            {
                double t0 = 0, t1 = 1, x = Lon(a), y = Lat(a), dx = Lon(b) - x, dy = Lat(b) - y;
                foreach (var (p, q) in new[] { (-dx, x - west), (dx, east - x), (-dy, y - south), (dy, north - y) })
                {
                    if (p == 0) { if (q < 0) return false; continue; }
                    var r = q / p;
                    if (p < 0) t0 = Math.Max(t0, r); else t1 = Math.Min(t1, r);
                    if (t0 > t1) return false;
                }
                return true;
            }
            var ways = _osm.Root.Elements("way").Where(w =>
            {
                var pts = w.Elements("nd").Select(nd => nodes.TryGetValue((string)nd.Attribute("ref"), out var n) ? n : null).Where(n => n != null).ToList();
                return pts.Count == 1 ? Crosses(pts[0], pts[0]) : pts.Zip(pts.Skip(1), Crosses).Any(hit => hit);
            }).ToList();
            var used = new HashSet<string>(ways.SelectMany(w => w.Elements("nd").Select(nd => (string)nd.Attribute("ref"))));
            return new XDocument(new XElement("osm", new XAttribute("version", "0.6"), new XAttribute("generator", "Corgi Overpass stand-in"),
                nodes.Values.Where(n => used.Contains((string)n.Attribute("id"))), ways));
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: Overpass.exe <file.osm> [port]"); return 2; }
            var server = new OverpassServer(args[0], args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 0);
            Console.WriteLine("Overpass stand-in answering from " + args[0] + " at " + server.Endpoint);
            Console.WriteLine("export CORGI_OVERPASS_ENDPOINTS=\"" + server.Endpoint + "\"");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
