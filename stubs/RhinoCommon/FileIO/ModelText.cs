// Part of the Rhino host stand-in: the plain text form of a model's records, one record a line, that the
// host's text models hold and its .3dm container frames. A record is its kind, its positional tokens, and
// name=value tokens; an object record is a geometry's text form with its attributes as name=value tokens
// (id, layer, name, color, visible, mode, user.<key>). Tokens holding spaces are quoted.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    /// <summary>A record's tokens: positional ones in order, and the name=value ones.</summary>
    internal class RecordArgs
    {
        int _next;
        internal RecordArgs(string kind, List<string> positional, List<KeyValuePair<string, string>> named)
        { Kind = kind; Positional = positional; Named = named; }
        internal string Kind { get; }
        internal List<string> Positional { get; }
        internal List<KeyValuePair<string, string>> Named { get; }
        internal bool HasMore => _next < Positional.Count;
        internal string Next() => _next < Positional.Count ? Positional[_next++] : throw new FormatException("Record '" + Kind + "' is missing a value");
        internal double Double() => ModelText.ParseDouble(Next());
        internal int Int() => int.Parse(Next(), CultureInfo.InvariantCulture);
        internal Point3d Point() => ModelText.ParsePoint(Next());
        internal Vector3d Vector() => new Vector3d(ModelText.ParsePoint(Next()));
        internal List<Point3d> RemainingPoints() { var pts = new List<Point3d>(); while (HasMore) pts.Add(Point()); return pts; }
        internal string Get(string name) => Named.LastOrDefault(n => string.Equals(n.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    internal static class ModelText
    {
        internal static string Num(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        internal static double ParseDouble(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        internal static Point3d ParsePoint(string s)
        {
            var p = s.Split(',').Select(ParseDouble).ToArray();
            return new Point3d(p[0], p.Length > 1 ? p[1] : 0, p.Length > 2 ? p[2] : 0);
        }
        internal static string ColorText(Color c) => c.A == 255 ? $"{c.R},{c.G},{c.B}" : $"{c.R},{c.G},{c.B},{c.A}";
        internal static Color ParseColor(string s)
        {
            var p = s.Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return Color.FromArgb(p.Length > 3 ? p[3] : 255, p[0], p[1], p[2]);
        }

        // ---- tokens
        internal static string Quote(string token)
        {
            if (token.Length > 0 && !token.Any(c => char.IsWhiteSpace(c) || c == '"' || c == '\\')) return token;
            return "\"" + token.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }
        internal static string Pair(string name, string value) => Quote(name + "=" + value);
        /// <summary>Splits on white space; a quoted part keeps its spaces and loses its quotes (\n and \r in it are line breaks).</summary>
        internal static List<string> Tokenize(string line)
        {
            var tokens = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (inQuotes)
                {
                    if (c == '\\' && i + 1 < line.Length) { c = line[++i]; sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c); }
                    else if (c == '"') inQuotes = false;
                    else sb.Append(c);
                }
                else if (c == '"') { inQuotes = true; any = true; }
                else if (char.IsWhiteSpace(c)) { if (any) tokens.Add(sb.ToString()); sb.Clear(); any = false; }
                else { sb.Append(c); any = true; }
            }
            if (any) tokens.Add(sb.ToString());
            return tokens;
        }
        internal static RecordArgs Parse(string line)
        {
            var tokens = Tokenize(line);
            var positional = new List<string>();
            var named = new List<KeyValuePair<string, string>>();
            foreach (var t in tokens.Skip(1))
            {
                int eq = t.IndexOf('=');
                if (eq > 0) named.Add(new KeyValuePair<string, string>(t.Substring(0, eq), t.Substring(eq + 1)));
                else positional.Add(t);
            }
            return new RecordArgs(tokens[0], positional, named);
        }

        // ---- geometry
        internal static readonly Dictionary<string, Func<RecordArgs, GeometryBase>> GeometryParsers = new Dictionary<string, Func<RecordArgs, GeometryBase>>(StringComparer.OrdinalIgnoreCase)
        {
            ["point"] = a => new Geometry.Point(a.Point()),
            ["line"] = a => new LineCurve(a.Point(), a.Point()),
            ["polyline"] = a => new PolylineCurve(a.RemainingPoints()),
            ["arc"] = a => new ArcCurve(new Arc(a.Point(), a.Point(), a.Point())),
            ["circle"] = a =>
            {
                var center = a.Point(); var radius = a.Double();
                var plane = new Plane(center, a.HasMore ? a.Vector() : Vector3d.ZAxis);
                if (a.HasMore) { var x = a.Vector(); plane = new Plane(center, x, Vector3d.CrossProduct(plane.ZAxis, x)); }
                return new ArcCurve(new Circle(plane, radius));
            },
            ["nurbs"] = a =>
            {
                var degree = a.Int();
                var knots = a.Next().Split(',').Select(ParseDouble).ToList();
                var cps = new List<ControlPoint>();
                while (a.HasMore)
                {
                    var v = a.Next().Split(',').Select(ParseDouble).ToArray();
                    cps.Add(new ControlPoint(new Point3d(v[0], v[1], v[2]), v.Length > 3 ? v[3] : 1));
                }
                return new NurbsCurve(degree, cps, knots);
            },
            ["extrusion"] = Extrusion.Parse,
            ["nurbssurface"] = NurbsSurface.Parse,
            ["polycurve"] = a =>
            {
                var polycurve = new PolyCurve();
                while (a.HasMore) { var segment = Parse(a.Next()); polycurve.Append((Curve)GeometryParsers[segment.Kind](segment)); }
                return polycurve;
            },
            ["planesurface"] = a =>
            {
                var plane = new Plane(a.Point(), a.Vector(), a.Vector());
                var u = a.Next().Split(',').Select(ParseDouble).ToArray(); var v = a.Next().Split(',').Select(ParseDouble).ToArray();
                return new PlaneSurface(plane, new Interval(u[0], u[1]), new Interval(v[0], v[1]));
            },
            ["clippingplane"] = a =>
            {
                var plane = new Plane(a.Point(), a.Vector(), a.Vector());
                var u = a.Next().Split(',').Select(ParseDouble).ToArray(); var v = a.Next().Split(',').Select(ParseDouble).ToArray();
                var surface = new ClippingPlaneSurface(plane, new Interval(u[0], u[1]), new Interval(v[0], v[1]));
                while (a.HasMore) surface.Viewports.Add(Guid.Parse(a.Next()));
                return surface;
            },
            ["brep"] = Brep.Parse,
            ["mesh"] = Mesh.Parse,
            ["hatch"] = Hatch.Parse,
            ["text"] = TextEntity.Parse,
            ["textdot"] = a => new TextDot(a.Next(), a.Point()),
            ["pointcloud"] = PointCloud.Parse,
            ["insert"] = InstanceReferenceGeometry.Parse,
            ["detail"] = DetailView.Parse,
        };
        /// <summary>The document a record is being read into.</summary>
        internal static RhinoDoc ReadingDoc;

        internal static string GeometryText(GeometryBase g) => string.Join(" ", new[] { g.TextKind }.Concat(g.TextArgs().Select(Quote))
            .Concat(g.UserStrings.Select(kv => Pair("geometry." + kv.Key, kv.Value))));

        // ---- object attributes
        internal static readonly List<Func<RhinoDoc, ObjectAttributes, IEnumerable<string>>> AttributeWriters = new List<Func<RhinoDoc, ObjectAttributes, IEnumerable<string>>>
        {
            (doc, a) => new[] { Pair("id", a.ObjectId.ToString()), Pair("layer", doc.Layers.FindIndex(a.LayerIndex)?.FullPath ?? "Default") },
            (doc, a) => string.IsNullOrEmpty(a.Name) ? new string[0] : new[] { Pair("name", a.Name) },
            (doc, a) => a.ColorSource == ObjectColorSource.ColorFromObject ? new[] { Pair("color", ColorText(a.ObjectColor)) } : new string[0],
            (doc, a) => a.Visible ? new string[0] : new[] { "visible=false" },
            (doc, a) => a.Mode == ObjectMode.Normal ? new string[0] : new[] { "mode=" + a.Mode.ToString().ToLowerInvariant() },
            (doc, a) => a.GroupCount == 0 ? new string[0] : new[] { "groups=" + string.Join(",", a.GetGroupList()) },
            (doc, a) => doc.InstanceDefinitions.Where(d => d.GetObjects().Any(o => o.Id == a.ObjectId)).Take(1).Select(d => Pair("block", d.Name)),
            (doc, a) => a.GetUserStrings().AllKeys.Select(k => Pair("user." + k, a.GetUserString(k))),
            (doc, a) => a.ColorSource == ObjectColorSource.ColorFromMaterial || a.ColorSource == ObjectColorSource.ColorFromParent
                ? new[] { "colorsource=" + (a.ColorSource == ObjectColorSource.ColorFromMaterial ? "material" : "parent") } : new string[0],
            (doc, a) => a.MaterialIndex < 0 ? new string[0] : new[] { "material=" + a.MaterialIndex },
            (doc, a) => a.MaterialSource == ObjectMaterialSource.MaterialFromLayer ? new string[0]
                : new[] { "materialsource=" + (a.MaterialSource == ObjectMaterialSource.MaterialFromObject ? "object" : "parent") },
            (doc, a) => a.WireDensity == 1 ? new string[0] : new[] { "wiredensity=" + a.WireDensity },
            (doc, a) => a.Space == ActiveSpace.PageSpace ? new[] { "page=" + a.ViewportId } : new string[0],
        };
        internal static readonly Dictionary<string, Action<RhinoDoc, ObjectAttributes, string>> AttributeReaders = new Dictionary<string, Action<RhinoDoc, ObjectAttributes, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = (doc, a, v) => a.ObjectId = Guid.Parse(v),
            ["layer"] = (doc, a, v) => a.LayerIndex = doc.Layers.EnsureFullPath(v),
            ["name"] = (doc, a, v) => a.Name = v,
            ["color"] = (doc, a, v) => { a.ObjectColor = ParseColor(v); a.ColorSource = ObjectColorSource.ColorFromObject; },
            ["visible"] = (doc, a, v) => a.Visible = bool.Parse(v),
            ["mode"] = (doc, a, v) => a.Mode = (ObjectMode)Enum.Parse(typeof(ObjectMode), v, true),
            ["groups"] = (doc, a, v) => { foreach (var g in v.Split(',')) { var i = int.Parse(g); while (doc.Groups.Count <= i) doc.Groups.Add(); a.AddToGroup(i); } },
            ["block"] = (doc, a, v) => { },
            ["colorsource"] = (doc, a, v) => a.ColorSource = (ObjectColorSource)Enum.Parse(typeof(ObjectColorSource), "ColorFrom" + v, true),
            ["material"] = (doc, a, v) => a.MaterialIndex = int.Parse(v, CultureInfo.InvariantCulture),
            ["materialsource"] = (doc, a, v) => a.MaterialSource = (ObjectMaterialSource)Enum.Parse(typeof(ObjectMaterialSource), "MaterialFrom" + v, true),
            ["wiredensity"] = (doc, a, v) => a.WireDensity = int.Parse(v, CultureInfo.InvariantCulture),
            ["page"] = (doc, a, v) => { a.Space = ActiveSpace.PageSpace; a.ViewportId = Guid.Parse(v); },
        };
        internal static string AttributesText(RhinoDoc doc, ObjectAttributes a) => string.Join(" ", AttributeWriters.SelectMany(w => w(doc, a)));
        internal static ObjectAttributes ReadAttributes(RhinoDoc doc, RecordArgs args)
        {
            var a = new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };
            foreach (var n in args.Named)
            {
                if (n.Key.StartsWith("user.", StringComparison.OrdinalIgnoreCase)) a.SetUserString(n.Key.Substring(5), n.Value);
                else if (n.Key.StartsWith("geometry.", StringComparison.OrdinalIgnoreCase)) continue;
                else if (AttributeReaders.TryGetValue(n.Key, out var read)) read(doc, a, n.Value);
                else throw new FormatException("Unknown attribute '" + n.Key + "'");
            }
            return a;
        }

        // ---- document records
        /// <summary>Readers of the records that are not objects, by kind.</summary>
        internal static readonly Dictionary<string, Action<RhinoDoc, RecordArgs>> RecordReaders = new Dictionary<string, Action<RhinoDoc, RecordArgs>>(StringComparer.OrdinalIgnoreCase)
        {
            ["units"] = (doc, a) => doc.ModelUnitSystem = (Rhino.UnitSystem)Enum.Parse(typeof(Rhino.UnitSystem), a.Next(), true),
            ["tolerance"] = (doc, a) => doc.ModelAbsoluteTolerance = a.Double(),
            ["string"] = (doc, a) => doc.Strings.SetString(a.Next(), a.Next()),
            ["group"] = (doc, a) => doc.Groups.Add(a.Next()),
            ["cplane"] = (doc, a) => doc.NamedConstructionPlanes.Add(a.Next(), new Plane(a.Point(), a.Vector(), a.Vector())),
            ["view"] = (doc, a) =>
            {
                var name = a.Next();
                var view = doc.Views.GetStandardRhinoViews().FirstOrDefault(v => string.Equals(v.MainViewport.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new FormatException("No view " + name);
                var vp = view.MainViewport;
                Point3d location = a.Point(), target = a.Point();
                vp.SetCamera(location, target, target - location, a.Vector(), a.Next() == "parallel");
                vp.Camera35mmLensLength = a.Double();
                vp.SetConstructionPlane(new Plane(a.Point(), a.Vector(), a.Vector()));
                if (a.Get("id") != null) vp.Id = Guid.Parse(a.Get("id"));
                if (a.Get("active") == "true") doc.Views.ActiveView = view;
            },
            ["hatchpattern"] = (doc, a) => doc.HatchPatterns.Add(a.Next()),
            ["pageunits"] = (doc, a) => doc.PageUnitSystem = (Rhino.UnitSystem)Enum.Parse(typeof(Rhino.UnitSystem), a.Next(), true),
            ["page"] = (doc, a) =>
            {
                var active = doc.Views.ActiveView;
                var page = doc.Views.AddPageView(a.Next(), a.Double(), a.Double());
                if (a.Get("id") != null) page.MainViewport.Id = Guid.Parse(a.Get("id"));
                if (a.Get("active") != "true") doc.Views.ActiveView = active;
            },
            ["layerstate"] = (doc, a) =>
            {
                var state = doc.NamedLayerStates.Add(a.Next());
                foreach (var n in a.Named)
                {
                    var flags = n.Value.ToLowerInvariant().Split(',');
                    state.Layers[doc.Layers[doc.Layers.EnsureFullPath(n.Key)]] = (flags[0] != "hidden", flags.Contains("locked"));
                }
            },
            ["namedview"] = (doc, a) =>
            {
                var name = a.Next();
                var vp = new Display.RhinoViewport(name);
                Point3d location = a.Point(), target = a.Point();
                vp.SetCamera(location, target, target - location, a.Vector(), a.Next() == "parallel");
                vp.Camera35mmLensLength = a.Double();
                doc.NamedViews.Add(name, vp);
            },
            ["earthanchor"] = (doc, a) => doc.EarthAnchorPoint = EarthAnchorPoint.Parse(a),
            ["material"] = (doc, a) => doc.Materials.Add(new Material
            {
                Name = a.Next(), DiffuseColor = a.Get("diffuse") == null ? Color.White : ParseColor(a.Get("diffuse")), BitmapTexturePath = a.Get("texture"),
            }),
            ["block"] = (doc, a) => doc.InstanceDefinitions.Add(a.Next(), a.Get("id") == null ? Guid.Empty : Guid.Parse(a.Get("id"))).ReadLink(a.Get("source"), a.Get("time")),
            ["layer"] = (doc, a) =>
            {
                var layer = doc.Layers[doc.Layers.EnsureFullPath(a.Next())];
                foreach (var n in a.Named)
                {
                    switch (n.Key.ToLowerInvariant())
                    {
                        case "id": layer.Id = Guid.Parse(n.Value); break;
                        case "color": layer.Color = ParseColor(n.Value); break;
                        case "visible": layer.IsVisible = bool.Parse(n.Value); break;
                        case "locked": layer.IsLocked = bool.Parse(n.Value); break;
                        case "current": if (bool.Parse(n.Value)) doc.Layers.CurrentLayerIndex = layer.Index; break;
                        case var k when k.StartsWith("viewport."): layer.SetPerViewportVisible(Guid.Parse(k.Substring(9)), bool.Parse(n.Value)); break;
                        default: throw new FormatException("Unknown layer field '" + n.Key + "'");
                    }
                }
            },
        };
        /// <summary>Writers of the records that are not objects, in file order, with the 3dm table each goes in.</summary>
        internal static readonly List<KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>> RecordWriters = new List<KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>>
        {
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.SettingsTable, doc => new[]
                { "units " + doc.ModelUnitSystem, "tolerance " + Num(doc.ModelAbsoluteTolerance) }
                .Concat(Enumerable.Range(0, doc.Strings.Count).Select(i => "string " + Quote(doc.Strings.GetKey(i)) + " " + Quote(doc.Strings.GetValue(i))))),
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.SettingsTable, doc => doc.EarthAnchorPoint.Record()),
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.LayerTable, doc => doc.Layers.Where(l => !l.IsReference).Select(l =>
                "layer " + Quote(l.FullPath) + " id=" + l.Id + " color=" + ColorText(l.Color)
                + (l.IsVisible ? "" : " visible=false") + (l.IsLocked ? " locked=true" : "") + (l.Index == doc.Layers.CurrentLayerIndex ? " current=true" : "")
                + string.Concat(l.PerViewportVisible.Select(v => " viewport." + v.Key + "=" + (v.Value ? "true" : "false"))))),
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.SettingsTable, doc =>
                Enumerable.Range(1, doc.HatchPatterns.Count - 1).Select(i => "hatchpattern " + Quote(doc.HatchPatterns[i].Name))),
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.SettingsTable, doc => doc.Views.GetStandardRhinoViews().Select(v =>
                "view " + Quote(v.MainViewport.Name) + " " + ViewText(v.MainViewport) + " id=" + v.MainViewport.Id + (v == doc.Views.ActiveView ? " active=true" : ""))
                .Concat(doc.NamedConstructionPlanes.Select(c => "cplane " + Quote(c.Name) + " " + PlaneText(c.Plane)))),
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.SettingsTable, doc => new[] { "pageunits " + doc.PageUnitSystem }.Concat(doc.Views.GetPageViews().Select(p =>
                "page " + Quote(p.PageName) + " " + Num(p.PageWidth) + " " + Num(p.PageHeight) + " id=" + p.MainViewport.Id + (p == doc.Views.ActiveView ? " active=true" : "")))),
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.SettingsTable, doc => doc.NamedViews.Views.Select(v =>
                "namedview " + Quote(v.Name) + " " + v.Camera.CameraLocation + " " + v.Camera.CameraTarget + " " + v.Camera.CameraUp + " "
                + (v.Camera.IsParallelProjection ? "parallel " : "perspective ") + Num(v.Camera.Camera35mmLensLength))),
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.SettingsTable, doc => doc.NamedLayerStates.States.Select(s =>
                "layerstate " + Quote(s.Name) + string.Concat(s.Layers.Where(l => !l.Key.IsDeleted && !l.Key.IsReference).Select(l =>
                    " " + Pair(l.Key.FullPath, (l.Value.Visible ? "visible" : "hidden") + (l.Value.Locked ? ",locked" : "")))))),
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.GroupTable, doc =>
                Enumerable.Range(0, doc.Groups.Count).Select(i => "group " + Quote(doc.Groups.FindIndex(i).Name))),
            // A definition's objects follow the document's objects (ModelFile.ObjectsToWrite), each with block=<name>.
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.InstanceDefinitionTable, doc => doc.InstanceDefinitions.Select(d =>
                "block " + Quote(d.Name) + " id=" + d.Id + d.LinkText())),
            new KeyValuePair<uint, Func<RhinoDoc, IEnumerable<string>>>(TypeCode.MaterialTable, doc => Enumerable.Range(0, doc.Materials.Count).Select(i => doc.Materials[i]).Select(m =>
                "material " + Quote(m.Name) + " diffuse=" + ColorText(m.DiffuseColor) + (m.BitmapTexturePath == null ? "" : " " + Pair("texture", m.BitmapTexturePath)))),
        };

        static string PlaneText(Plane p) => p.Origin + " " + p.XAxis + " " + p.YAxis;
        static string ViewText(Display.RhinoViewport vp) => vp.CameraLocation + " " + vp.CameraTarget + " " + vp.CameraUp + " "
            + (vp.IsParallelProjection ? "parallel " : "perspective ") + Num(vp.Camera35mmLensLength) + " " + PlaneText(vp.ConstructionPlane());

        internal static string ObjectText(RhinoObject o) => GeometryText(o.Geometry) + " " + AttributesText(o.Document, o.CommittedAttributes);

        /// <summary>Reads one record line into the document.</summary>
        internal static void ReadRecord(RhinoDoc doc, string line)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#")) return;
            var args = Parse(trimmed);
            ReadingDoc = doc;
            if (RecordReaders.TryGetValue(args.Kind, out var reader)) { reader(doc, args); return; }
            if (!GeometryParsers.TryGetValue(args.Kind, out var parse)) throw new FormatException("Unknown record kind '" + args.Kind + "'");
            var attributes = ReadAttributes(doc, args);
            var geometry = parse(args);
            foreach (var n in args.Named.Where(n => n.Key.StartsWith("geometry.", StringComparison.OrdinalIgnoreCase))) geometry.SetUserString(n.Key.Substring(9), n.Value);
            var obj = RhinoObject.Create(geometry, attributes);
            if (attributes.ObjectId == Guid.Empty) attributes.ObjectId = Guid.NewGuid();
            var block = args.Get("block");
            if (block != null) doc.InstanceDefinitions.AddMember(doc.InstanceDefinitions.Find(block) ?? throw new FormatException("No block definition " + block), obj);
            else doc.Objects.AddObject(obj);
        }
    }
}
