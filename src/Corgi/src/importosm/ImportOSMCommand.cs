/*
 * Imports OpenStreetMap ways into the Rhino document as curves, for a region picked by the user or
 * given in a script. The region's model-space corners are mapped to longitude and latitude through
 * the document's earth anchor and covered by Web Mercator tiles at a fixed zoom. Each tile is read
 * from an on-disk cache or fetched from a list of Overpass API mirrors by up to three background
 * tasks. The main thread polls those tasks, retries failures on other mirrors, splits a tile into
 * four when every mirror has failed it, and parses each payload into polylines on three layers
 * chosen by building and terminal tags. A second set of helpers downloads a bbox on the calling
 * thread, trying each mirror in turn and recursing into quadrants.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Threading;
using Rhino.UI;

namespace Corgi
{
    public class ImportOSMCommand : Command
    {
        /// <summary>
        /// Read on every access: a space-separated list in CORGI_OVERPASS_ENDPOINTS replaces the
        /// three defaults. Each entry must end so that the escaped query can be appended directly,
        /// and array indices are the mirror numbers used by all per-mirror state.
        /// </summary>
        private static string[] overpassEndpoints => Environment.GetEnvironmentVariable("CORGI_OVERPASS_ENDPOINTS")?.Split(' ') ?? new string[]
        {
            "https://overpass-api.de/api/interpreter?data=",
            "https://overpass.kumi.systems/api/interpreter?data=",
            "https://overpass.private.coffee/api/interpreter?data="
        };

        /// <summary>
        /// Pieces may be split down to this many zoom levels below the starting zoom;
        /// DownloadQuadrants also uses it as its recursion cap.
        /// </summary>
        private const int maxTileDepth = 2;
        /// <summary>
        /// Zoom 14 means 2^14 = 16384 tiles per axis.
        /// </summary>
        private const int defaultTileZoom = 14;
        /// <summary>
        /// Upper bound on tasks in flight; the one-request-per-mirror rule can lower it further.
        /// </summary>
        private const int maxConcurrentTileDownloads = 3;
        /// <summary>
        /// Tag keys dropped before tags become user strings; isBlockedTagKey checks these prefixes
        /// and the exact names below.
        /// </summary>
        private static readonly string[] blockedTagKeyPrefixes = new string[]
        {
            "tiger:",
            "gnis:",
            "source:",
            "check_date:"
        };
        private static readonly string[] blockedTagKeyExact = new string[]
        {
            "source",
            "check_date",
            "created_by",
            "fixme",
            "note"
        };
        /// <summary>
        /// Root folder for per-piece cache files and assembled root tiles.
        /// </summary>
        private const string osmCacheRoot = @"C:\temp\OSM";
        /// <summary>
        /// Set by the escape handler on the UI thread and read by worker threads between chunks;
        /// volatile so each read sees the latest write.
        /// </summary>
        private static volatile bool cancelDownloads;

        /// <summary>
        /// A slippy-map tile address; ToString's "z/x/y" is the key for assemblies and for log
        /// lines.
        /// </summary>
        private class OsmTile
        {
            public int Zoom;
            public int X;
            public int Y;

            public OsmTile(int zoom, int x, int y)
            {
                Zoom = zoom;
                X = x;
                Y = y;
            }

            public override string ToString()
                => Zoom + "/" + X + "/" + Y;
        }

        /// <summary>
        /// One unit of download work: the piece to fetch and the canonical tile it belongs to.
        /// RootTile defaults to the tile itself for top-level work.
        /// </summary>
        private class TileWork
        {
            public OsmTile Tile;
            public OsmTile RootTile;
            /// <summary>
            /// Mirror indices already used for this piece, so it is never sent again to a mirror
            /// that failed it.
            /// </summary>
            public HashSet<int> TriedEndpoints = new HashSet<int>();

            public TileWork(OsmTile tile, OsmTile rootTile = null)
            {
                Tile = tile;
                RootTile = rootTile ?? tile;
            }
        }

        /// <summary>
        /// Collects results for one canonical tile and all its split pieces until they can be
        /// written as a single cache file.
        /// </summary>
        private class TileAssembly
        {
            public OsmTile RootTile;
            /// <summary>
            /// Pieces of this root that are queued, in flight or split but not yet resolved; the
            /// root is complete at 0.
            /// </summary>
            public int Outstanding;
            /// <summary>
            /// Set when any piece finally fails or fails to parse; blocks writing the root cache
            /// file.
            /// </summary>
            public bool Failed;
            /// <summary>
            /// Successful payloads in arrival order, merged when there is more than one.
            /// </summary>
            public List<byte[]> Payloads = new List<byte[]>();
        }

        /// <summary>
        /// What a worker task hands back: a payload, an error description, or the cancelled flag.
        /// </summary>
        private class TileDownloadResult
        {
            public TileWork Work;
            public int EndpointIndex;
            public byte[] Payload;
            public string Error;
            public bool Cancelled;
        }

        /// <summary>
        /// Links an in-flight task to its mirror so the mirror can be freed when the task ends.
        /// </summary>
        private class ActiveTileDownload
        {
            public TileWork Work;
            public int EndpointIndex;
            public Task<TileDownloadResult> Task;
        }

        /// <summary>
        /// A parsed way waiting to be added, with its tags kept for user strings.
        /// </summary>
        private class TaggedCurve
        {
            public Curve Curve;
            public string WayId;
            public List<KeyValuePair<string, string>> Tags = new List<KeyValuePair<string, string>>();
        }

        public ImportOSMCommand(){ Instance = this; }

        public static ImportOSMCommand Instance { get; private set; }

        public override string EnglishName => "ImportOSM";

        /// <summary>
        /// Rhino's entry point: converts the run mode into a scripted flag and catches any
        /// exception, printing its type, message and stack and appending them with a timestamp to a
        /// log file.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                return runCommand(doc, mode == RunMode.Scripted);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("ImportOSM: unexpected error — " + ex.GetType().Name + ": " + ex.Message);
                RhinoApp.WriteLine(ex.StackTrace);
                // The log write is wrapped separately so a missing folder or denied write cannot
                // throw out of the command handler.
                try
                {
                    Directory.CreateDirectory(@"C:\tmp");
                    File.AppendAllText(@"C:\tmp\importosm-error.log",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + ex.GetType().Name + ": " + ex.Message
                        + Environment.NewLine + ex.StackTrace + Environment.NewLine);
                }
                catch { }
                return Result.Failure;
            }
        }

        /// <summary>
        /// Runs one import: ensure an earth anchor, get a region, convert it to lon/lat bounds,
        /// confirm large requests, create layers, hook escape, then hand off to ImportTiles. The
        /// finally block removes the escape handler and hides the meter whatever ImportTiles
        /// returns or throws.
        /// </summary>
        Result runCommand( RhinoDoc doc, bool scripted )
        {
            // Must run first because DefaultRegion, SelectScriptedRegion and the transform below
            // all read the earth anchor.
            EnsureEarthAnchorPoint(doc);

            int tileZoom = defaultTileZoom;
            BoundingBox selectedBBox;
            bool usedDefaultRegion;

            if (scripted)
            {
                Result boundsResult = SelectScriptedRegion(doc, out selectedBBox, out usedDefaultRegion);
                if (boundsResult != Result.Success) return boundsResult;
            }
            else
            {
                Result boundsResult = SelectRegion(doc, out selectedBBox, out usedDefaultRegion);
                if (boundsResult != Result.Success) return boundsResult;
            }

            bool useCache = true;
            // Only the scripted path can set usedDefaultRegion (Enter at the bbox prompt); the
            // interactive picker always leaves it false.
            if (usedDefaultRegion)
                selectedBBox = DefaultRegion(doc, tileZoom);

            // Maps model points to (longitude, latitude, elevation), which the loop below reads as
            // X = lon and Y = lat. The inverse is passed down so parsed nodes can be placed back
            // in model space.
            Transform toEarth = doc.EarthAnchorPoint.GetModelToEarthTransform(doc.ModelUnitSystem);
            Transform toWorld;
            if (!toEarth.TryGetInverse(out toWorld))
            {
                RhinoApp.WriteLine("ImportOSM: could not invert the model-to-earth transform.");
                return Result.Failure;
            }

            // All eight corners are transformed because with a rotated ModelNorth or ModelEast the
            // lon/lat extremes need not come from the box's min and max corners.
            Point3d[] regionCorners = selectedBBox.GetCorners();
            double minLon = double.MaxValue;
            double maxLon = double.MinValue;
            double minLat = double.MaxValue;
            double maxLat = double.MinValue;
            for (int i = 0; i < regionCorners.Length; i++)
            {
                Point3d earthPoint = toEarth * regionCorners[i];
                minLon = Math.Min(minLon, earthPoint.X);
                maxLon = Math.Max(maxLon, earthPoint.X);
                minLat = Math.Min(minLat, earthPoint.Y);
                maxLat = Math.Max(maxLat, earthPoint.Y);
            }

            // Computed here only to report and confirm the count; ImportTiles rebuilds the same
            // list from the same bounds.
            int expectedTileCount = GetTilesForBounds(minLon, minLat, maxLon, maxLat, tileZoom).Count;
            RhinoApp.WriteLine("ImportOSM: will request " + expectedTileCount + " tiles at zoom " + tileZoom);
            // Scripted runs skip the prompt so macros never block. Interactive runs over 20 tiles
            // ask, and Enter keeps the default true ("Yes").
            if (!scripted && expectedTileCount > 20)
            {
                bool proceed = true;
                Result confirmResult = RhinoGet.GetBool("do you want to proceed?", true, "No", "Yes", ref proceed);
                if (confirmResult != Result.Success) return confirmResult;
                if (!proceed) return Result.Cancel;
            }

            string bboxString = FormatBbox(minLon, minLat, maxLon, maxLat);
            Layer layer5, layer1, layer0;
            makeLayers(doc, out layer5, out layer1, out layer0);
            if (layer5 == null || layer1 == null || layer0 == null)
            {
                RhinoApp.WriteLine("ImportOSM: could not create the OSM layers.");
                return Result.Failure;
            }

            RhinoApp.WriteLine(" ");
            RhinoApp.WriteLine("ImportOSM: loading OSM data for bbox " + bboxString
                + " (" + (maxLon - minLon).ToString("0.0000") + "° x " + (maxLat - minLat).ToString("0.0000") + "° — large areas can take a few minutes)");

            // There are two flags because the local is passed by ref through UI-thread code, while
            // worker tasks can only see the static field. Both are reset here since the static
            // keeps its value between runs.
            bool cancelRequested = false;
            cancelDownloads = false;
            // Fires on the UI thread; the lambda captures the local, so the ref parameters passed
            // into ImportTiles see the change.
            EventHandler escapeHandler = (sender, e) =>
            {
                cancelRequested = true;
                cancelDownloads = true;
            };
            RhinoApp.EscapeKeyPressed += escapeHandler;
            try
            {
                return ImportTiles(doc, minLon, minLat, maxLon, maxLat, tileZoom, toWorld, layer5, layer1, layer0, useCache, ref cancelRequested);
            }
            finally
            {
                RhinoApp.EscapeKeyPressed -= escapeHandler;
                Rhino.UI.StatusBar.HideProgressMeter();
            }
        }


        /// <summary>
        /// Interactive region: if any objects are selected, the union of their bounding boxes is
        /// the region. Otherwise two picked points define a flat rectangle at the first point's Z.
        /// </summary>
        static Result SelectRegion(RhinoDoc doc, out BoundingBox region, out bool usedDefault )
        {
            region = BoundingBox.Unset;
            usedDefault = false;

            ObjRef[] boundaryRefs;
            // The return code is ignored. An empty or cancelled selection leaves boundaryRefs null
            // or empty and falls through to the point picks.
            RhinoGet.GetMultipleObjects("select boundary", false, ObjectType.AnyObject, out boundaryRefs);
            if (boundaryRefs != null && boundaryRefs.Length > 0)
            {
                // Union on an Unset box takes the other box, so the first object's bounds seed the
                // region.
                for (int i = 0; i < boundaryRefs.Length; i++)
                    region.Union(boundaryRefs[i].Geometry().GetBoundingBox(false));
                return region.IsValid ? Result.Success : Result.Failure;
            }

            Point3d boundaryMin;
            using (GetPoint boundsPointGetter = new GetPoint())
            {
                boundsPointGetter.SetCommandPrompt("select start point");
                if (boundsPointGetter.Get() != GetResult.Point)
                    return boundsPointGetter.CommandResult();

                boundaryMin = boundsPointGetter.Point();
            }

            using (GetPoint boundsPointGetter = new GetPoint())
            {
                boundsPointGetter.SetCommandPrompt("select end point");
                boundsPointGetter.SetBasePoint(boundaryMin, true);
                // Previews the rectangle in the first point's Z plane while the cursor moves,
                // using the same corners the box below is built from.
                boundsPointGetter.DynamicDraw += (sender, e) =>
                {
                    Point3d p1 = new Point3d(e.CurrentPoint.X, boundaryMin.Y, boundaryMin.Z);
                    Point3d p2 = new Point3d(boundaryMin.X, e.CurrentPoint.Y, boundaryMin.Z);
                    e.Display.DrawLine(boundaryMin, p1, Color.DarkRed);
                    e.Display.DrawLine(p1, e.CurrentPoint, Color.DarkRed);
                    e.Display.DrawLine(e.CurrentPoint, p2, Color.DarkRed);
                    e.Display.DrawLine(p2, boundaryMin, Color.DarkRed);
                };
                if (boundsPointGetter.Get() != GetResult.Point)
                    return boundsPointGetter.CommandResult();

                Point3d p = boundsPointGetter.Point();
                // Min and max are taken per axis so the two points can be picked in any order.
                // Both corners share the first point's Z, giving a zero-height box.
                region = new BoundingBox(
                    new Point3d(Math.Min(boundaryMin.X, p.X), Math.Min(boundaryMin.Y, p.Y), boundaryMin.Z),
                    new Point3d(Math.Max(boundaryMin.X, p.X), Math.Max(boundaryMin.Y, p.Y), boundaryMin.Z));
            }
            return region.IsValid ? Result.Success : Result.Failure;
        }

        /// <summary>
        /// Scripted region: reads "xmin,ymin,xmax,ymax" in model units, e.g. "0,0,1000,500" gives a
        /// box at the model base point's Z. Enter sets usedDefault and returns Success with region
        /// still Unset, so the caller must replace it.
        /// </summary>
        private static Result SelectScriptedRegion(RhinoDoc doc, out BoundingBox region, out bool usedDefault)
        {
            region = BoundingBox.Unset;
            usedDefault = false;

            using (GetString getString = new GetString())
            {
                getString.SetCommandPrompt("bounding box xmin,ymin,xmax,ymax (Enter for default)");
                getString.AcceptNothing(true);
                GetResult result = getString.Get();
                if (result == GetResult.Nothing)
                {
                    usedDefault = true;
                    return Result.Success;
                }
                if (result != GetResult.String)
                    return getString.CommandResult();

                // Splitting on commas rules out comma decimal separators, which is why each part
                // is parsed with the invariant culture.
                string[] parts = getString.StringResult().Split(',');
                if (parts.Length != 4)
                {
                    RhinoApp.WriteLine("ImportOSM: scripted bounding box must be xmin,ymin,xmax,ymax.");
                    return Result.Failure;
                }

                double[] values = new double[4];
                for (int i = 0; i < values.Length; i++)
                {
                    if (!double.TryParse(parts[i].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out values[i]))
                    {
                        RhinoApp.WriteLine("ImportOSM: scripted bounding box must contain four invariant-culture numbers.");
                        return Result.Failure;
                    }
                }

                // Strictly greater is required, so a zero-width or zero-height box such as
                // "5,0,5,10" is rejected.
                if (values[2] <= values[0] || values[3] <= values[1])
                {
                    RhinoApp.WriteLine("ImportOSM: scripted bounding box requires xmax > xmin and ymax > ymin.");
                    return Result.Failure;
                }

                double z = doc.EarthAnchorPoint.ModelBasePoint.Z;
                region = new BoundingBox(new Point3d(values[0], values[1], z), new Point3d(values[2], values[3], z));
                return Result.Success;
            }
        }

        /// <summary>
        /// Returns a square one tile wide at the given zoom, centred on the model base point.
        /// 40075016.685578488 m is the Web Mercator equatorial circumference, so at zoom 14 the
        /// width is about 2446 m and the half-width about 1223 m, which is about 1223000 in a
        /// millimetre model.
        /// </summary>
        private static BoundingBox DefaultRegion(RhinoDoc doc, int zoom)
        {
            double mercatorZoom0Meters = 40075016.685578488 / (1 << zoom);
            double earthMeterScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            double halfWidthModelUnits = mercatorZoom0Meters * earthMeterScale * 0.5;
            Point3d c = doc.EarthAnchorPoint.ModelBasePoint;
            return new BoundingBox(
                new Point3d(c.X - halfWidthModelUnits, c.Y - halfWidthModelUnits, c.Z),
                new Point3d(c.X + halfWidthModelUnits, c.Y + halfWidthModelUnits, c.Z));
        }

        /// <summary>
        /// Writes a fixed default location only when none is set: model origin as base point, X
        /// east, Y north, and the name shown. A location the user already set is never overwritten,
        /// and the modified copy is assigned back to store it.
        /// </summary>
        private static void EnsureEarthAnchorPoint(RhinoDoc doc)
        {
            if (doc.EarthAnchorPoint.EarthLocationIsSet())
                return;

            EarthAnchorPoint earthAnchorPoint = doc.EarthAnchorPoint;
            earthAnchorPoint.EarthBasepointLatitude = 36.13165029085638;
            earthAnchorPoint.EarthBasepointLongitude = -86.66866354184236;
            earthAnchorPoint.ModelBasePoint = Point3d.Origin;
            earthAnchorPoint.ModelEast = Vector3d.XAxis;
            earthAnchorPoint.ModelNorth = Vector3d.YAxis;
            earthAnchorPoint.Name = "BNA";
            doc.EarthAnchorPoint = earthAnchorPoint;
            RhinoApp.WriteLine("EarthAnchorPoint not set — defaulting to BNA");
        }

        /// <summary>
        /// Core loop, run on the UI thread except for the HTTP transfers. Each canonical tile gets
        /// a TileWork and a TileAssembly keyed by "z/x/y". Cached tiles are parsed first; the loop
        /// then keeps up to three downloads in flight, processes finished ones, re-queues failures
        /// on untried mirrors, splits pieces whose mirrors are exhausted, and gives up once a piece
        /// is maxTileDepth levels deeper than the start.
        /// </summary>
        private static Result ImportTiles(RhinoDoc doc, double minLon, double minLat, double maxLon, double maxLat, int tileZoom, Transform toModelTransform,
            Layer layer5, Layer layer1, Layer layer0, bool useCache, ref bool cancelRequested)
        {
            List<OsmTile> tilesNeeded = GetTilesForBounds(minLon, minLat, maxLon, maxLat, tileZoom);
            List<TileWork> pendingWork = new List<TileWork>();
            Dictionary<string, TileAssembly> activeAssemblies = new Dictionary<string, TileAssembly>();
            for (int t = 0; t < tilesNeeded.Count; t++)
            {
                pendingWork.Add(new TileWork(tilesNeeded[t]));
                // Outstanding starts at 1, counting the root tile itself as its only unresolved
                // piece.
                activeAssemblies[tilesNeeded[t].ToString()] = new TileAssembly
                {
                    RootTile = tilesNeeded[t],
                    Outstanding = 1
                };
            }
            // Shared across all tiles so that a way returned by several neighbouring tiles is
            // drawn only once.
            HashSet<string> seenWayIds = new HashSet<string>();
            // Display orders -1, 1 and 2: ordinary ways lowest, buildings in the middle, aeroway
            // terminals highest.
            ObjectAttributes layer5Attributes = MakeLayerAttributes(layer5, -1);
            ObjectAttributes layer1Attributes = MakeLayerAttributes(layer1, 1);
            ObjectAttributes layer0Attributes = MakeLayerAttributes(layer0, 2);
            int tilesProcessed = 0, tilesFailed = 0, added = 0;
            long bytesDownloaded = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Per-mirror state indexed like overpassEndpoints. mirrorReady is the UTC time a
            // mirror may be used again (default MinValue, so immediately). mirrorBackoff counts
            // consecutive failures, and mirrorBusy allows one request per mirror at a time.
            DateTime[] mirrorReady = new DateTime[overpassEndpoints.Length];
            int[] mirrorBackoff = new int[overpassEndpoints.Length];
            bool[] mirrorBusy = new bool[overpassEndpoints.Length];
            List<ActiveTileDownload> activeDownloads = new List<ActiveTileDownload>();
            RhinoApp.WriteLine("ImportOSM: " + tilesNeeded.Count + " canonical tiles at zoom " + tileZoom
                + "; cache=" + (useCache ? "on" : "off") + ".");
            Rhino.UI.StatusBar.ShowProgressMeter(0, 100, "ImportOSM: preparing OSM tiles", true, true);
            try
            {
            // Walked backwards because pendingWork was built in the same order as tilesNeeded, so
            // RemoveAt(t) removes the matching entry and does not shift the lower indices still to
            // be visited.
            for (int t = tilesNeeded.Count - 1; t >= 0 && useCache; t--)
            {
                string cachePath = TileCachePath(tilesNeeded[t]);
                if (!File.Exists(cachePath)) continue;
                byte[] cached;
                try { cached = File.ReadAllBytes(cachePath); }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("ImportOSM: cache read failed for " + tilesNeeded[t]
                        + " (" + ex.Message + "); downloading it.");
                    continue;
                }
                // Removed only after a successful read; an unreadable cache file leaves the tile
                // queued for download.
                pendingWork.RemoveAt(t);
                RhinoApp.WriteLine("ImportOSM: using cached tile " + tilesNeeded[t] + " ("
                    + (cached.Length / (1024.0 * 1024.0)).ToString("0.0") + " MB)");
                int tileAdded;
                // A cached tile is parsed and drawn at once. Its assembly keeps Outstanding at 1
                // and is never finished here, so the cache file is not rewritten.
                if (!ProcessTile(doc, cached, tilesNeeded[t], toModelTransform, seenWayIds,
                                 layer5Attributes, layer1Attributes, layer0Attributes,
                                 ref added, ref cancelRequested, out tileAdded))
                {
                    if (cancelRequested) return Result.Cancel;
                    tilesFailed++; // a tile that does not parse fails alone
                    continue;
                }
                tilesProcessed++;
                doc.Views.Redraw();
                RhinoApp.Wait();
            }
            // Runs until nothing is queued and no task is running; retries and split children keep
            // it going.
            while (pendingWork.Count > 0 || activeDownloads.Count > 0)
            {
                if (cancelRequested) return Result.Cancel;
                int pendingIndex = 0;
                // Scans pending work in order and starts downloads until three are in flight. An
                // item with no usable mirror (all busy, cooling down or already tried by it) is
                // skipped and stays queued.
                while (pendingIndex < pendingWork.Count && activeDownloads.Count < maxConcurrentTileDownloads)
                {
                    TileWork work = pendingWork[pendingIndex];
                    int endpointIndex = FindAvailableEndpoint(work, mirrorBusy, mirrorReady);
                    if (endpointIndex < 0)
                    {
                        pendingIndex++;
                        continue;
                    }

                    // The item leaves the queue now; on failure it is re-added at the end, so
                    // retries wait behind other queued tiles.
                    pendingWork.RemoveAt(pendingIndex);
                    work.TriedEndpoints.Add(endpointIndex);
                    mirrorBusy[endpointIndex] = true;
                    string endpointLabel = overpassEndpoints[endpointIndex].Replace("https://", "").Split('/')[0];
                    RhinoApp.WriteLine("ImportOSM: requesting tile " + work.Tile + " from " + endpointLabel + " ...");
                    // work and endpointIndex are declared inside the loop body, so each task's
                    // lambda captures its own values.
                    ActiveTileDownload active = new ActiveTileDownload
                    {
                        Work = work,
                        EndpointIndex = endpointIndex,
                        Task = Task.Run(() => DownloadTile(work, endpointIndex))
                    };
                    activeDownloads.Add(active);
                }

                bool completedDownload = false;
                // Walked backwards so RemoveAt(a) does not skip entries. Only completed tasks are
                // handled, so reading Result does not block.
                for (int a = activeDownloads.Count - 1; a >= 0; a--)
                {
                    ActiveTileDownload active = activeDownloads[a];
                    if (!active.Task.IsCompleted) continue;

                    completedDownload = true;
                    activeDownloads.RemoveAt(a);
                    // The mirror is freed as soon as its task ends, whether the task succeeded or
                    // not.
                    mirrorBusy[active.EndpointIndex] = false;
                    TileDownloadResult download = active.Task.Result;
                    // Returns at once without waiting for other tasks; they stop on their own when
                    // they next read cancelDownloads, which is what produced this flag.
                    if (download.Cancelled) return Result.Cancel;
                    if (download.Payload != null)
                    {
                        // Success resets the mirror's failure count, so its next failure starts
                        // again at the shortest cooldown.
                        mirrorBackoff[active.EndpointIndex] = 0;
                        bytesDownloaded += download.Payload.Length;
                        // The payload is recorded and the piece resolved before parsing, so a
                        // piece that fails to parse still counts as resolved but marks the
                        // assembly Failed.
                        TileAssembly assembly = activeAssemblies[active.Work.RootTile.ToString()];
                        assembly.Payloads.Add(download.Payload);
                        assembly.Outstanding--;
                        RhinoApp.WriteLine("ImportOSM: tile " + active.Work.Tile + " downloaded; parsing and drawing ...");
                        int tileAdded;
                        if (!ProcessTile(doc, download.Payload, active.Work.Tile, toModelTransform, seenWayIds,
                                         layer5Attributes, layer1Attributes, layer0Attributes,
                                         ref added, ref cancelRequested, out tileAdded))
                        {
                            if (cancelRequested) return Result.Cancel;
                            assembly.Failed = true; // neither it nor its root tile is cached
                            tilesFailed++;
                            continue;
                        }
                        // Each piece is cached under its own z/x/y path, including split children
                        // at deeper zooms, and only after it parsed and drew.
                        if (!WriteTileCache(active.Work.Tile, download.Payload))
                            RhinoApp.WriteLine("ImportOSM: warning — could not write cache for " + active.Work.Tile);
                        tilesProcessed++;
                        // Writes the root cache once the last outstanding piece of an unfailed
                        // assembly arrives; for earlier pieces it returns without writing.
                        FinishTileAssembly(assembly);
                        doc.Views.Redraw();
                        RhinoApp.Wait();
                    }
                    else
                    {
                        string error = download.Error ?? "unknown error";
                        // DescribeError strings begin with the HTTP status for server replies,
                        // e.g. "429 Too Many Requests" gives 429. Transport errors such as
                        // "Timeout" give 0.
                        int statusCode = ErrorStatusCode(error);
                        mirrorBackoff[active.EndpointIndex]++;
                        // Status 429 or 406 cools the mirror for a flat 30 s. Other errors back
                        // off 5, 10, 20 and 40 s for the first to fourth consecutive failure, then
                        // 60 s (5*16 = 80, capped at 60).
                        int wait = statusCode == 429 || statusCode == 406 ? 30
                                 : Math.Min(60, 5 * (1 << Math.Min(4, mirrorBackoff[active.EndpointIndex] - 1)));
                        mirrorReady[active.EndpointIndex] = DateTime.UtcNow.AddSeconds(wait);
                        string endpointLabel = overpassEndpoints[active.EndpointIndex].Replace("https://", "").Split('/')[0];
                        RhinoApp.WriteLine("ImportOSM: " + active.Work.Tile + " failed on " + endpointLabel
                            + " (" + error + "); mirror cooldown " + wait + "s.");
                        // Retry the same piece on another mirror while any mirror is still untried
                        // for it.
                        if (active.Work.TriedEndpoints.Count < overpassEndpoints.Length)
                        {
                            pendingWork.Add(active.Work);
                        }
                        else if (active.Work.Tile.Zoom < tileZoom + maxTileDepth)
                        {
                            // Every mirror failed and the piece is less than maxTileDepth levels
                            // below the start, so it is replaced by its four children. With zoom
                            // 14, pieces can split to 15 and 16, and a zoom-16 piece gives up.
                            List<OsmTile> children = SplitTile(active.Work.Tile);
                            TileAssembly assembly = activeAssemblies[active.Work.RootTile.ToString()];
                            assembly.Outstanding--;
                            // Net +3 per split: the parent is resolved and four children become
                            // outstanding, each with an empty TriedEndpoints and the same
                            // RootTile.
                            assembly.Outstanding += children.Count;
                            for (int c = 0; c < children.Count; c++)
                                pendingWork.Add(new TileWork(children[c], active.Work.RootTile));
                            RhinoApp.WriteLine("ImportOSM: splitting " + active.Work.Tile + " into four smaller tiles.");
                        }
                        else
                        {
                            // A final failure marks the root Failed, so FinishTileAssembly returns
                            // without writing any cache for it.
                            TileAssembly assembly = activeAssemblies[active.Work.RootTile.ToString()];
                            assembly.Outstanding--;
                            assembly.Failed = true;
                            FinishTileAssembly(assembly);
                            tilesFailed++;
                            RhinoApp.WriteLine("ImportOSM: giving up on " + active.Work.Tile
                                + " after all mirrors and tile splits.");
                        }
                    }
                }

                int queued = pendingWork.Count, activeCount = activeDownloads.Count;
                // The total grows as pieces split, so the percentage can drop. Example: 3 done, 1
                // failed, 4 queued and 2 active gives 4/10 = 40%.
                int totalWork = tilesProcessed + tilesFailed + queued + activeCount;
                int percent = totalWork > 0 ? (int)(100L * (tilesProcessed + tilesFailed) / totalWork) : 100;
                Rhino.UI.StatusBar.UpdateProgressMeter("ImportOSM: tiles " + tilesProcessed
                    + " complete, " + queued + " queued, " + activeCount + " active", percent, true);
                // Pumps Rhino's message loop so escape, redraws and the meter stay responsive
                // while tasks run.
                RhinoApp.Wait();
                // Sleeps only when nothing finished, nothing is running and work is waiting, which
                // means every pending item is held back by mirror cooldowns. Otherwise the loop
                // polls again without sleeping.
                if (!completedDownload && activeDownloads.Count == 0 && pendingWork.Count > 0)
                    Thread.Sleep(250);
            }
            }
            finally
            {
                Rhino.UI.StatusBar.HideProgressMeter();
            }
            RhinoApp.WriteLine("ImportOSM: " + tilesProcessed + " tiles complete, " + tilesFailed + " failed, "
                + added + " curves added, " + (bytesDownloaded / (1024.0 * 1024.0)).ToString("0.0")
                + " MB downloaded in " + (stopwatch.ElapsedMilliseconds / 1000L) + "s.");
            // Any failed tile makes the command return Failure, while curves from the other tiles
            // stay in the document.
            if (tilesFailed > 0)
            {
                RhinoApp.WriteLine("ImportOSM: some tiles failed; cached tiles were not substituted during this run.");
                return Result.Failure;
            }
            RhinoApp.WriteLine("OSM file imported");
            return Result.Success;
        }

        /// <summary>
        /// Template attributes per layer; addTaggedCurves duplicates them for each curve so user
        /// strings do not pile up on the shared template.
        /// </summary>
        private static ObjectAttributes MakeLayerAttributes(Layer layer, int displayOrder)
        {
            ObjectAttributes attributes = new ObjectAttributes();
            attributes.LayerIndex = layer.Index;
            attributes.DisplayOrder = displayOrder;
            return attributes;
        }

        /// <summary>
        /// Lists every tile at the zoom that covers the lon/lat box, row by row from north to
        /// south. Latitudes are clamped to ±85.05112878, the Web Mercator limit, so the log/tan
        /// formula stays finite.
        /// </summary>
        private static List<OsmTile> GetTilesForBounds(double minLon, double minLat, double maxLon, double maxLat, int tileZoom)
        {
            minLat = Math.Max(-85.05112878, Math.Min(85.05112878, minLat));
            maxLat = Math.Max(-85.05112878, Math.Min(85.05112878, maxLat));

            int minTileX = LongitudeToTileX(minLon, tileZoom);
            int maxTileX = LongitudeToTileX(maxLon, tileZoom);
            // Tile Y grows southward, so the northern edge (maxLat) gives the smallest Y.
            int minTileY = LatitudeToTileY(maxLat, tileZoom);
            int maxTileY = LatitudeToTileY(minLat, tileZoom);

            List<OsmTile> tiles = new List<OsmTile>();
            for (int tileY = minTileY; tileY <= maxTileY; tileY++)
            {
                for (int tileX = minTileX; tileX <= maxTileX; tileX++)
                    tiles.Add(new OsmTile(tileZoom, tileX, tileY));
            }
            return tiles;
        }

        /// <summary>
        /// Slippy-map X: longitude 0 at zoom 14 gives (180/360)*16384 = 8192. The clamp maps
        /// longitude 180 to the last column, 16383, instead of one past it.
        /// </summary>
        private static int LongitudeToTileX(double longitude, int zoom)
        {
            int max = 1 << zoom;
            int x = (int)Math.Floor((longitude + 180.0) / 360.0 * max);
            return Math.Max(0, Math.Min(max - 1, x));
        }

        /// <summary>
        /// Mercator Y: latitude 0 gives ln(tan 0 + 1/cos 0) = ln 1 = 0, so normalized is 0.5 and
        /// the tile is 8192 at zoom 14. The result is clamped to 0..2^zoom-1.
        /// </summary>
        private static int LatitudeToTileY(double latitude, int zoom)
        {
            double latitudeRadians = latitude * Math.PI / 180.0;
            double normalized = (1.0 - Math.Log(Math.Tan(latitudeRadians) + 1.0 / Math.Cos(latitudeRadians)) / Math.PI) * 0.5;
            int max = 1 << zoom;
            int y = (int)Math.Floor(normalized * max);
            return Math.Max(0, Math.Min(max - 1, y));
        }

        /// <summary>
        /// Cache layout is root\zoom\x\y.osm, so tile 14/8192/8192 maps to ...\14\8192\8192.osm.
        /// The invariant culture keeps the digits plain.
        /// </summary>
        private static string TileCachePath(OsmTile tile)
        {
            return Path.Combine(osmCacheRoot, tile.Zoom.ToString(CultureInfo.InvariantCulture),
                tile.X.ToString(CultureInfo.InvariantCulture), tile.Y.ToString(CultureInfo.InvariantCulture) + ".osm");
        }

        /// <summary>
        /// Returns the four children one zoom deeper that cover the same area: tile 14/100/200
        /// gives 15/200/400, 15/201/400, 15/200/401 and 15/201/401.
        /// </summary>
        private static List<OsmTile> SplitTile(OsmTile tile)
        {
            int x = tile.X * 2, y = tile.Y * 2;
            return new List<OsmTile>
            {
                new OsmTile(tile.Zoom + 1, x, y),
                new OsmTile(tile.Zoom + 1, x + 1, y),
                new OsmTile(tile.Zoom + 1, x, y + 1),
                new OsmTile(tile.Zoom + 1, x + 1, y + 1)
            };
        }

        /// <summary>
        /// Returns the lowest-indexed mirror that is idle, not yet tried for this piece and past
        /// its cooldown, or -1. The check is made per item, so one item can be blocked while a
        /// later one starts.
        /// </summary>
        private static int FindAvailableEndpoint(TileWork work, bool[] busy, DateTime[] ready)
        {
            for (int e = 0; e < overpassEndpoints.Length; e++)
                if (!busy[e] && !work.TriedEndpoints.Contains(e) && DateTime.UtcNow >= ready[e])
                    return e;
            return -1;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Download errors and cancellation are returned in the
        /// result rather than thrown, so the UI loop reads them from Task.Result.
        /// </summary>
        private static TileDownloadResult DownloadTile(TileWork work, int endpointIndex)
        {
            TileDownloadResult result = new TileDownloadResult { Work = work, EndpointIndex = endpointIndex };
            try
            {
                result.Payload = DownloadDataBackground(BuildOverpassUri(overpassEndpoints[endpointIndex], TileBbox(work.Tile)));
            }
            catch (OperationCanceledException)
            {
                result.Cancelled = true;
            }
            catch (Exception ex)
            {
                result.Error = DescribeError(ex);
            }
            return result;
        }

        /// <summary>
        /// Inverse of the tile formulas, giving tile edges in degrees. Example: zoom 1, tile 1/1/0
        /// has n = 2, longitude 0 to 180, north edge atan(sinh(π)) ≈ 85.0511 and south edge
        /// atan(sinh(0)) = 0.
        /// </summary>
        private static string TileBbox(OsmTile tile)
        {
            double n = 1 << tile.Zoom;
            double minLon = tile.X / n * 360.0 - 180.0;
            double maxLon = (tile.X + 1) / n * 360.0 - 180.0;
            double maxLat = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * tile.Y / n))) * 180.0 / Math.PI;
            double minLat = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * (tile.Y + 1) / n))) * 180.0 / Math.PI;
            return FormatBbox(minLon, minLat, maxLon, maxLat);
        }

        /// <summary>
        /// Writes to a uniquely named temp file beside the target and then swaps it in, so a reader
        /// never sees a half-written tile. Any exception gives false instead of propagating.
        /// </summary>
        private static bool WriteTileCache(OsmTile tile, byte[] payload)
        {
            try
            {
                string path = TileCachePath(tile);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, payload);
                // File.Move cannot overwrite, so an existing tile is replaced with File.Replace,
                // keeping no backup.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the root's cache only when every piece has resolved, none failed and at least one
        /// payload arrived. A single payload is written as is; several are merged into one OSM
        /// document.
        /// </summary>
        private static void FinishTileAssembly(TileAssembly assembly)
        {
            if (assembly.Outstanding != 0 || assembly.Failed || assembly.Payloads.Count == 0) return;
            byte[] payload = assembly.Payloads.Count == 1 ? assembly.Payloads[0] : MergeOsmPayloads(assembly.Payloads);
            if (!WriteTileCache(assembly.RootTile, payload))
                RhinoApp.WriteLine("ImportOSM: warning — could not assemble cache tile " + assembly.RootTile);
            else if (assembly.Payloads.Count > 1)
                RhinoApp.WriteLine("ImportOSM: assembled " + assembly.Payloads.Count
                    + " fallback responses into cache tile " + assembly.RootTile);
        }

        /// <summary>
        /// Parses the integer before the first space: "503 Service Unavailable" gives 503, while
        /// "Timeout" or "" gives 0.
        /// </summary>
        private static int ErrorStatusCode(string error)
        {
            if (string.IsNullOrEmpty(error)) return 0;
            int space = error.IndexOf(' ');
            int code;
            return int.TryParse(space > 0 ? error.Substring(0, space) : error, out code) ? code : 0;
        }

        /// <summary>
        /// Streams one OSM XML payload, turning nodes into model points and ways into polylines,
        /// then adds the curves in three passes. Returns false on cancel or an XML error; on
        /// success tileAdded holds this tile's curve count.
        /// </summary>
        private static bool ProcessTile(
            RhinoDoc doc,
            byte[] osmXml,
            OsmTile tile,
            Transform toModelTransform,
            HashSet<string> seenWayIds,
            ObjectAttributes layer5Attributes,
            ObjectAttributes layer1Attributes,
            ObjectAttributes layer0Attributes,
            ref int added,
            ref bool cancelRequested,
            out int tileAdded)
        {
            tileAdded = 0;
            // Node positions are looked up by id as nd refs arrive, so a way only gets points for
            // nodes read earlier in the document; unresolved refs are dropped silently.
            Dictionary<string, Point3d> nodesById = new Dictionary<string, Point3d>();
            List<Point3d> way = new List<Point3d>();
            List<KeyValuePair<string, string>> tags = new List<KeyValuePair<string, string>>();
            string wayId = null;
            bool isBuilding = false;
            bool isTerminal = false;
            List<TaggedCurve> curves = new List<TaggedCurve>();
            List<TaggedCurve> curves1 = new List<TaggedCurve>();
            List<TaggedCurve> curves0 = new List<TaggedCurve>();

            try
            {
                using (MemoryStream input = new MemoryStream(osmXml))
                using (XmlReader reader = XmlReader.Create(input))
                {
                    while (reader.Read())
                    {
                        if (cancelRequested)
                            return false;

                        // Ways are finalised on </way>, the only end element acted on. A
                        // self-closing way element produces no end element and is never drawn.
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "way")
                            {
                                // Add returns false for an id already drawn by this or an earlier
                                // tile, so the way is skipped. Ways without an id bypass the
                                // check.
                                if (wayId != null && !seenWayIds.Add(wayId))
                                {
                                    continue;
                                }
                                // A way needs two resolved points to form a curve; its id has
                                // already been recorded above.
                                if (way.Count < 2)
                                    continue;

                                TaggedCurve curve = new TaggedCurve
                                {
                                    Curve = new PolylineCurve(way).ToNurbsCurve(),
                                    WayId = wayId
                                };
                                curve.Tags.AddRange(tags);
                                // Terminal wins over building, so a way tagged as both goes to the
                                // heaviest layer.
                                if (isTerminal)
                                    curves0.Add(curve);
                                else if (isBuilding)
                                    curves1.Add(curve);
                                else
                                    curves.Add(curve);
                            }
                            continue;
                        }

                        if (reader.Name == "node")
                        {
                            string nodeId = reader.GetAttribute("id");
                            double lat, lon;
                            // Nodes with a missing or unparseable id, lat or lon are ignored.
                            // Longitude becomes X and latitude Y, matching how the bounds were
                            // built.
                            if (nodeId != null &&
                                double.TryParse(reader.GetAttribute("lat"), NumberStyles.Float, CultureInfo.InvariantCulture, out lat) &&
                                double.TryParse(reader.GetAttribute("lon"), NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
                            {
                                nodesById[nodeId] = toModelTransform * new Point3d(lon, lat, 0.0);
                            }
                            continue;
                        }

                        if (reader.Name == "way")
                        {
                            // A new way resets the point, tag and classification state. Tag
                            // elements outside a way, such as tags on nodes, are also collected,
                            // but they are discarded here.
                            wayId = reader.GetAttribute("id");
                            way.Clear();
                            tags.Clear();
                            isBuilding = false;
                            isTerminal = false;
                            continue;
                        }

                        if (reader.Name == "nd")
                        {
                            string nodeId = reader.GetAttribute("ref");
                            Point3d pt;
                            if (nodeId != null && nodesById.TryGetValue(nodeId, out pt))
                                way.Add(pt);
                            continue;
                        }

                        if (reader.Name == "tag")
                        {
                            string k = reader.GetAttribute("k");
                            // A missing value becomes an empty string so the user string and the
                            // Contains test below always have a value.
                            string v = reader.GetAttribute("v") ?? "";
                            if (k != null)
                            {
                                // Blocking only keeps the key out of the stored tags; the building
                                // and terminal tests below still see it.
                                if (!isBlockedTagKey(k))
                                    tags.Add(new KeyValuePair<string, string>(k, v));
                                // This is a substring test, so keys like "building:levels" also
                                // mark the way as a building.
                                if (k.Contains("building"))
                                    isBuilding = true;
                                // Key and value are both substring matches, e.g. aeroway=terminal.
                                if (k.Contains("aeroway") && v.Contains("terminal"))
                                    isTerminal = true;
                            }
                            continue;
                        }
                    }
                }
            }
            catch (XmlException ex)
            {
                RhinoApp.WriteLine("ImportOSM: error parsing tile " + tile + ": " + ex.Message);
                foreach (List<TaggedCurve> parsed in new[] { curves, curves1, curves0 }) // another tile that has these ways draws them
                    foreach (TaggedCurve undrawn in parsed) seenWayIds.Remove(undrawn.WayId);
                return false;
            }

            // One stopwatch is shared by the three passes, so UI updates stay about 100 ms apart
            // across the whole tile.
            Stopwatch meterWatch = Stopwatch.StartNew();
            long lastMeterMs = 0;
            if (!addTaggedCurves(doc, layer5Attributes, curves, ref added, ref cancelRequested, meterWatch, ref lastMeterMs)) return false;
            if (!addTaggedCurves(doc, layer1Attributes, curves1, ref added, ref cancelRequested, meterWatch, ref lastMeterMs)) return false;
            if (!addTaggedCurves(doc, layer0Attributes, curves0, ref added, ref cancelRequested, meterWatch, ref lastMeterMs)) return false;
            tileAdded = curves.Count + curves1.Count + curves0.Count;
            return true;
        }

        /// <summary>
        /// Six decimals and the invariant culture give a fixed "minLon,minLat,maxLon,maxLat"
        /// string, which BuildOverpassUri splits on commas.
        /// </summary>
        private static string FormatBbox(double minLon, double minLat, double maxLon, double maxLat)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0:0.000000},{1:0.000000},{2:0.000000},{3:0.000000}",
                minLon, minLat, maxLon, maxLat);
        }

        /// <summary>
        /// Tries each mirror in order on the calling thread and returns the first payload.
        /// DownloadData returns null only on cancel; an exception stores its description in
        /// lastError and moves on to the next mirror. False means cancelled or every mirror failed.
        /// </summary>
        static bool TryDownloadArea( string bbox, string label, ref bool cancelRequested, out byte[] payload, out string lastError )
        {
            payload = null;
            lastError = null;
            foreach (string endpoint in overpassEndpoints)
            {
                Uri url = BuildOverpassUri(endpoint, bbox);
                RhinoApp.WriteLine("ImportOSM: requesting " + label + " from " + url.Host + " ...");
                try
                {
                    payload = DownloadData(url, ref cancelRequested);
                    if (payload != null)
                        return true;
                    if (cancelRequested)
                        return false;
                }
                catch (Exception ex)
                {
                    lastError = DescribeError(ex);
                    RhinoApp.WriteLine("ImportOSM: " + url.Host + " failed (" + lastError + "), trying next mirror ...");
                }
                if (cancelRequested)
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Splits the box at its lon/lat midpoints into SW, SE, NW and NE quadrants and downloads
        /// each with TryDownloadArea, appending payloads in that order. A quadrant that fails on
        /// every mirror is split again only below maxTileDepth and for errors IsSplittableError
        /// accepts. Otherwise the call returns false with lastError set, keeping payloads already
        /// added.
        /// </summary>
        static bool DownloadQuadrants(
            double minLon, double minLat, double maxLon, double maxLat,
            int depth, List<byte[]> payloads, ref bool cancelRequested, ref string lastError)
        {
            double midLon = (minLon + maxLon) * 0.5;
            double midLat = (minLat + maxLat) * 0.5;
            double[,] quads = new double[,]
            {
                { minLon, minLat, midLon, midLat },
                { midLon, minLat, maxLon, midLat },
                { minLon, midLat, midLon, maxLat },
                { midLon, midLat, maxLon, maxLat }
            };

            for (int q = 0; q < 4; q++)
            {
                if (cancelRequested)
                    return false;

                double qMinLon = quads[q, 0];
                double qMinLat = quads[q, 1];
                double qMaxLon = quads[q, 2];
                double qMaxLat = quads[q, 3];
                string quadBbox = FormatBbox(qMinLon, qMinLat, qMaxLon, qMaxLat);
                string quadLabel = "tile " + (q + 1) + "/4 at level " + depth;

                byte[] quadPayload;
                string quadError;
                if (TryDownloadArea(quadBbox, quadLabel, ref cancelRequested, out quadPayload, out quadError))
                {
                    payloads.Add(quadPayload);
                    continue;
                }

                lastError = quadError;
                if (cancelRequested)
                    return false;

                // Called with depth 1, a failed quadrant is split once into depth-2 quadrants, and
                // a failure there ends the call.
                if (depth >= maxTileDepth || !IsSplittableError(quadError))
                    return false;

                RhinoApp.WriteLine("ImportOSM: " + quadLabel + " failed on every mirror; splitting it again ...");
                if (!DownloadQuadrants(qMinLon, qMinLat, qMaxLon, qMaxLat,
                    depth + 1, payloads, ref cancelRequested, ref lastError))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Errors worth retrying on a smaller area: statuses 502 to 504, transport failures matched
        /// by WebExceptionStatus name, and an empty description. Errors such as 400 or 429 do not
        /// qualify.
        /// </summary>
        static bool IsSplittableError(string error)
        {
            if (string.IsNullOrEmpty(error)) return true;
            return error.StartsWith("502", StringComparison.Ordinal)
                   || error.StartsWith("503", StringComparison.Ordinal)
                   || error.StartsWith("504", StringComparison.Ordinal)
                   || error.IndexOf("Timeout", StringComparison.OrdinalIgnoreCase) >= 0
                   || error.IndexOf("ConnectFailure", StringComparison.OrdinalIgnoreCase) >= 0
                   || error.IndexOf("ReceiveFailure", StringComparison.OrdinalIgnoreCase) >= 0
                   || error.IndexOf("ConnectionClosed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Overpass QL takes the bbox as south,west,north,east, so the
        /// "minLon,minLat,maxLon,maxLat" parts are reordered 1,0,3,2. The query selects ways in the
        /// box, "&gt;" adds their nodes, and "out body qt" prints them under a 90 s server timeout.
        /// </summary>
        private static Uri BuildOverpassUri(string endpoint, string bbox)
        {
            string[] bboxParts = bbox.Split(',');
            if (bboxParts.Length != 4) throw new ArgumentException("Invalid bbox: " + bbox);
            string query = "[out:xml][timeout:90];("
                + "way(" + bboxParts[1] + "," + bboxParts[0] + "," + bboxParts[3] + "," + bboxParts[2] + ");"
                + ">;);out body qt;";
            // The whole query is percent-escaped and appended, so each endpoint must end with a
            // query parameter ready to take it, as the defaults do with "data=".
            return new Uri(endpoint + Uri.EscapeDataString(query));
        }

        /// <summary>
        /// Merges several OSM payloads into one document. Node, way and relation elements are
        /// copied in payload order, keeping the first copy of each id per element kind; elements
        /// without an id are always copied, and all other elements are dropped.
        /// </summary>
        private static byte[] MergeOsmPayloads(List<byte[]> payloads)
        {
            if (payloads.Count == 1)
                return payloads[0];

            HashSet<string> seenNodeIds = new HashSet<string>();
            HashSet<string> seenWayIds = new HashSet<string>();
            HashSet<string> seenRelationIds = new HashSet<string>();

            using (MemoryStream output = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    Indent = false
                };
                using (XmlWriter writer = XmlWriter.Create(output, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("osm");
                    writer.WriteAttributeString("version", "0.6");
                    writer.WriteAttributeString("generator", "Corgi ImportOSM tiled merge");
                    for (int p = 0; p < payloads.Count; p++)
                    {
                        using (MemoryStream input = new MemoryStream(payloads[p]))
                        using (XmlReader reader = XmlReader.Create(input))
                        {
                            // Priming read. After it, WriteNode and Skip both advance past the
                            // current element, so the loop calls Read only for nodes it does not
                            // copy.
                            reader.Read();
                            while (!reader.EOF)
                            {
                                if (reader.NodeType != XmlNodeType.Element ||
                                    (reader.Name != "node" && reader.Name != "way" && reader.Name != "relation"))
                                {
                                    reader.Read();
                                    continue;
                                }

                                string id = reader.GetAttribute("id");
                                // Each element kind has its own set because a node and a way can
                                // share a numeric id.
                                HashSet<string> seen = reader.Name == "node" ? seenNodeIds :
                                    reader.Name == "way" ? seenWayIds : seenRelationIds;
                                if (id == null || seen.Add(id))
                                    writer.WriteNode(reader, true);
                                else
                                    reader.Skip();
                            }
                        }
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Worker-thread download that makes no UI calls. Cancellation is checked after each 64 KB
        /// read through the static flag and reported by throwing OperationCanceledException, which
        /// DownloadTile turns into Cancelled.
        /// </summary>
        private static byte[] DownloadDataBackground(Uri url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Version.ToString(2) yields "major.minor".
            request.UserAgent = "Corgi/" + typeof(ImportOSMCommand).Assembly.GetName().Version.ToString(2)
                              + " (Rhino plug-in, ImportOSM)";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Timeout (120 s) covers getting the response. ReadWriteTimeout (300 s) bounds each
            // stream read, so a slow but steady transfer can run longer.
            request.Timeout = 120000;
            request.ReadWriteTimeout = 300000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memoryStream = new MemoryStream())
            {
                byte[] buffer = new byte[65536];
                int bytesRead;
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (cancelDownloads) throw new OperationCanceledException();
                    memoryStream.Write(buffer, 0, bytesRead);
                }
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// UI-thread download. It pumps Rhino every 100 ms so escape is noticed, returns null on
        /// cancel, and shows a percentage only when the server sends Content-Length. Callers treat
        /// null as cancellation.
        /// </summary>
        static byte[] DownloadData(Uri url, ref bool cancelRequested)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "Corgi/" + typeof(ImportOSMCommand).Assembly.GetName().Version.ToString(2)
                              + " (Rhino plug-in, ImportOSM)";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.Timeout = 120000;
            request.ReadWriteTimeout = 300000;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memoryStream = new MemoryStream())
            {
                long totalBytes = response.ContentLength; // -1 when unknown
                Rhino.UI.StatusBar.ShowProgressMeter(0, 100, "ImportOSM: downloading from " + url.Host, true, true);
                Stopwatch throttle = Stopwatch.StartNew();
                long lastMeterMs = 0;
                byte[] buffer = new byte[65536];
                int bytesRead;
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memoryStream.Write(buffer, 0, bytesRead);
                    if (throttle.ElapsedMilliseconds - lastMeterMs >= 100)
                    {
                        lastMeterMs = throttle.ElapsedMilliseconds;
                        Rhino.RhinoApp.Wait();
                        if (cancelRequested) return null;
                        // 3 MB of 12 MB gives 25. With an unknown length the meter stays at 0
                        // while the MB count grows.
                        int percent = totalBytes > 0 ? (int)(100L * memoryStream.Length / totalBytes) : 0;
                        string status = "ImportOSM: downloading from " + url.Host + " — "
                            + (memoryStream.Length / (1024.0 * 1024.0)).ToString("0.0") + " MB"
                            + (totalBytes > 0 ? " of " + (totalBytes / (1024.0 * 1024.0)).ToString("0.0") + " MB" : "");
                        Rhino.UI.StatusBar.UpdateProgressMeter(status, percent, true);
                    }
                }
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Turns an exception into a short string: "status description" for HTTP error replies, the
        /// WebExceptionStatus name (e.g. "Timeout") for transport failures, otherwise the message.
        /// ErrorStatusCode and IsSplittableError parse these forms.
        /// </summary>
        static string DescribeError( Exception ex )
        {
            WebException webEx = ex as WebException;
            if (webEx != null && webEx.Response != null)
            {
                HttpWebResponse response = (HttpWebResponse)webEx.Response;
                return ((int)response.StatusCode) + " " + response.StatusDescription.Trim();
            }
            else if (webEx != null) return webEx.Status.ToString();
            return ex.Message;
        }

        /// <summary>
        /// Three layers from light to heavy; ProcessTile puts ordinary ways, buildings and
        /// terminals on them in that order.
        /// </summary>
        void makeLayers(RhinoDoc doc, out Layer layer5, out Layer layer1, out Layer layer0)
        {
            layer5 = findOrAddLayer(doc, "05-light", Color.FromArgb(209, 209, 209), 0.13);
            layer1 = findOrAddLayer(doc, "01-heavy", Color.FromArgb(53, 53, 53), 0.5);
            layer0 = findOrAddLayer(doc, "00-x-heavy", Color.FromArgb(17, 17, 17), 0.7);
        }

        /// <summary>
        /// An existing layer of this name is returned unchanged; plot weight is set only on a newly
        /// added layer. Returns null if adding fails, which runCommand reports.
        /// </summary>
        private static Layer findOrAddLayer( RhinoDoc doc, string name, Color color, double plotWeight)
        {
            Layer layer = doc.Layers.FindName(name);
            if (layer == null)
            {
                int index = doc.Layers.Add(name, color);
                if( index >= 0 )
                {
                    layer = doc.Layers.FindIndex(index);
                    if( layer != null)
                        layer.PlotWeight = plotWeight;
                }
            }
            return layer;
        }

        /// <summary>
        /// Checks prefixes first, then exact names: "tiger:county" and "note" are blocked, while
        /// "notes" and "sources" are kept.
        /// </summary>
        static bool isBlockedTagKey(string k)
        {
            for (int i = 0; i < blockedTagKeyPrefixes.Length; i++)
                if (k.StartsWith(blockedTagKeyPrefixes[i], StringComparison.Ordinal)) return true;
            for (int i = 0; i < blockedTagKeyExact.Length; i++)
                if (k == blockedTagKeyExact[i]) return true;
            return false;
        }

        /// <summary>
        /// Adds each curve with its own copy of the layer attributes, carrying its id and tags as
        /// user strings, and counts it into the shared total. Returns false as soon as escape is
        /// seen, leaving curves already added in the document.
        /// </summary>
        static bool addTaggedCurves(RhinoDoc doc, ObjectAttributes templateAttributes, List<TaggedCurve> curves,
            ref int added, ref bool cancelRequested, Stopwatch meterWatch, ref long lastMeterMs)
        {
            for (int i = 0; i < curves.Count; i++)
            {
                if (cancelRequested)
                    return false;

                ObjectAttributes curveAttributes = templateAttributes.Duplicate();
                // Keys get an "osm:" prefix, so building=yes becomes user string "osm:building" =
                // "yes", and the way id is stored under "osm:id".
                curveAttributes.SetUserString("osm:id", curves[i].WayId);
                List<KeyValuePair<string, string>> tags = curves[i].Tags;
                for (int t = 0; t < tags.Count; t++)
                    curveAttributes.SetUserString("osm:" + tags[t].Key, tags[t].Value);
                doc.Objects.AddCurve(curves[i].Curve, curveAttributes);
                added += 1;
                // Pumps the UI and updates the meter at most every 100 ms instead of once per
                // curve.
                if (meterWatch.ElapsedMilliseconds - lastMeterMs >= 100)
                {
                    lastMeterMs = meterWatch.ElapsedMilliseconds;
                    Rhino.RhinoApp.Wait();
                    Rhino.UI.StatusBar.UpdateProgressMeter("ImportOSM: adding curves", added, true);
                }
            }
            return true;
        }
    }
}
