/*
 * Reads an SVG file, parses it as XML and walks its element tree depth-first, adding lines,
 * curves, ellipses, polylines, solid hatches and text to a Rhino document. Import creates the root
 * layer and an SvgImportState, then TraverseNode recurses through the nodes. Before each element
 * it saves the style, transform, layer, group and pending comment, and it restores them
 * afterwards, so children inherit these values and siblings do not. DrawElementIfSupported builds
 * geometry from points passed through state.MapPoint and counts each successful add in a shared
 * counter and in DrawOrder. AddFillHatchIfNeeded adds a hatch for filled closed shapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

using Eto.Forms;
using Eto.Drawing;

using static System.Math;
using static Rhino.RhinoMath;

namespace Corgi
{
  /// <summary>
  /// Minimal safe SVG importer:
  ///  - Creates/updates a layer named after the SVG file
  ///  - Converts LINE, CIRCLE, ELLIPSE, RECT, POLYLINE, POLYGON, PATH and TEXT into Rhino objects
  /// </summary>
  internal static class SvgImporter
  {

    /// <summary>
    /// Imports basic SVG geometry into the Rhino document.
    /// </summary>
    public static Result Import(string svgPath, RhinoDoc doc, out int addedCount)
    {
      // Reset first so the caller sees zero on every failure return below.
      addedCount = 0;

      string text = System.IO.File.ReadAllText(svgPath);
      // Whitespace-only content fails before any XML parsing is attempted.
      if (string.IsNullOrWhiteSpace(text)) return Result.Failure;

      XDocument xDoc;
      try
      {
        // SetLineInfo keeps source line numbers on the nodes, and PreserveWhitespace keeps text
        // nodes as written; the text branch trims them itself.
        xDoc = XDocument.Parse(text, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
      }
      catch (Exception ex)
      {
        // Parse errors are reported on the command line and end the import with nothing added.
        RhinoApp.WriteLine("Failed to parse SVG file \"{0}\": {1}", svgPath, ex.Message);
        return Result.Failure;
      }

      var root = xDoc.Root;
      // The root is matched by local name, ignoring case, so a namespaced svg root still passes;
      // any other root fails.
      if (root is null || !string.Equals(root.Name.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
        return Result.Failure;

      var state = new SvgImportState(doc);
      // Root-level mapping is set up once, before any element is drawn.
      state.ConfigureRootMapping(root);

      // Ensure root layer exists and set as current for traversal.
      string rootLayerName = System.IO.Path.GetFileNameWithoutExtension(svgPath);
      // The layer is named after the file without its extension, so drawing.svg gives drawing; an
      // existing top-level layer of that name is reused.
      state.LayerIndex = EnsureLayer(doc, rootLayerName, parentLayerIndex: -1);

      // The root itself goes through TraverseNode, so its own style and transform attributes apply
      // to everything below it.
      TraverseNode(root, state, ref addedCount);

      // Success is returned whatever addedCount ends at, including zero.
      return Result.Success;
    }

    /// <summary>
    /// Recursive walk; the ref counter is shared across the whole recursion, so the caller receives
    /// the total.
    /// </summary>
    private static void TraverseNode(XNode node, SvgImportState state, ref int added)
    {
      if (node is XComment comment)
      {
        // A comment node is not restored by this call, so its text stays pending for the following
        // sibling elements until another comment replaces it or the parent restores its own saved
        // value on exit.
        string val = (comment.Value ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(val))
          state.PendingComment = val;
        return;
      }

      // Text and other non-element nodes stop here; the text branch reads text content directly
      // from its element.
      if (node is not XElement el)
        return;

      // Definitions and metadata are not drawn, nor anything inside them (clip paths, symbols, ...)
      if (el.Name.LocalName.ToLowerInvariant() is "defs" or "metadata" or "title" or "desc" or "style" or "script")
        return;

      // Save/merge style (inheritance)
      var savedStyle = state.Style;
      // These snapshots are restored at the end of this call, so changes made for this element and
      // its subtree do not carry over to its siblings.
      var savedXform = state.SvgXform;
      var savedLayer = state.LayerIndex;
      var savedGroupIndex = state.CurrentGroupIndex;
      var savedComment = state.PendingComment;

      // Styles are layered in order: the inherited style, then any style resolved from the
      // element's class, then its own presentation attributes and inline style.
      state.Style = state.Style.Merge(state.ResolveClassStyle(el)).Merge(ParseStyleFromElement(el));

      // Transform accumulate
      string? transformAttr = (string?)el.Attribute("transform");
      // The parent's accumulated transform stays on the left of the product, and this element's
      // parsed transform goes on the right.
      if (!string.IsNullOrWhiteSpace(transformAttr))
        state.SvgXform = state.SvgXform * SvgTransform.Parse(transformAttr);

      // Group => new layer
      bool pushedGroup = false;
      // Only g elements change layer, group or GroupStack; other elements keep what the nearest
      // ancestor group set.
      if (string.Equals(el.Name.LocalName, "g", StringComparison.OrdinalIgnoreCase))
      {
        string? groupId = (string?)el.Attribute("id");
        if (!string.IsNullOrWhiteSpace(groupId))
        {
          // The sublayer goes under savedLayer, the parent's layer, so nested ids make nested
          // layers; the same id under two parents gives two layers, but both share one Rhino
          // group, because EnsureGroup matches by name.
          state.LayerIndex = EnsureLayer(state.Doc, groupId!.Trim(), savedLayer);
          state.CurrentGroupIndex = EnsureGroup(state.Doc, groupId!.Trim());
          state.GroupStack.Add(groupId.Trim());
          pushedGroup = true;
        }
        else
        {
          // A g with a class but no id only pushes a class marker onto GroupStack; the layer and
          // Rhino group stay those of the parent.
          string? groupClass = (string?)el.Attribute("class");
          if (!string.IsNullOrWhiteSpace(groupClass))
          {
            state.GroupStack.Add("class:" + groupClass!.Trim());
            pushedGroup = true;
          }
        }
      }

      // If this element contains a <desc>, it becomes the next pending comment
      var desc = el.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, "desc", StringComparison.OrdinalIgnoreCase));
      // A direct desc child sets the pending comment for this element and its subtree only, since
      // PendingComment is restored on exit.
      if (desc != null)
      {
        string val = (desc.Value ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(val))
          state.PendingComment = "description=" + val;
      }

      // Draw this element if supported
      DrawElementIfSupported(el, state, ref added);

      // Traverse children
      foreach (var child in el.Nodes())
        TraverseNode(child, state, ref added);

      // Pop group
      if (pushedGroup && state.GroupStack.Count > 0)
        state.GroupStack.RemoveAt(state.GroupStack.Count - 1);

      // Restore inherited style and layer
      state.Style = savedStyle;
      // Restoring only after the children are walked is what makes these values inherited:
      // children were drawn with this element's values, and siblings see the parent's again.
      state.SvgXform = savedXform;
      state.LayerIndex = savedLayer;
      state.CurrentGroupIndex = savedGroupIndex;
      state.PendingComment = savedComment;
    }

    /// <summary>
    /// Builds geometry for one element from the current state; an unsupported name falls through
    /// every branch and adds nothing.
    /// </summary>
    private static void DrawElementIfSupported(XElement el, SvgImportState state, ref int added)
    {
      string name = el.Name.LocalName.ToLowerInvariant();

      // Ignore non-geometry containers and metadata tags
      if (name is "defs" or "metadata" or "title" or "desc" or "style" or "script")
        return;

      // Invisible elements are skipped before attributes are built, but TraverseNode still walks
      // their children.
      if (state.Style.IsNothingVisible())
        return;

      // Attributes are built once per element, shared by its outline curves and used as the
      // template for any fill hatch.
      var attr = state.CreateRhinoAttributesForElement(el);

      if (name == "line")
      {
        // Missing coordinates default to 0.
        double x1 = SvgParse.Double(el, "x1", 0), y1 = SvgParse.Double(el, "y1", 0);
        double x2 = SvgParse.Double(el, "x2", 0), y2 = SvgParse.Double(el, "y2", 0);

        Point3d p1 = state.MapPoint(new Point3d(x1, y1, 0));
        Point3d p2 = state.MapPoint(new Point3d(x2, y2, 0));

        var line = new Line(p1, p2);
        var id = state.Doc.Objects.AddLine(line, attr);
        // Every branch records a successful add the same way: it counts the object in the shared
        // total, increments the draw order later given to hatches, and adds the object to the
        // current group when there is one.
        if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
      }
      else if (name == "circle")
      {
        double cx = SvgParse.Double(el, "cx", 0), cy = SvgParse.Double(el, "cy", 0);
        double r = SvgParse.Double(el, "r", 0);
        // A zero or negative radius draws nothing.
        if (r <= RhinoMath.ZeroTolerance) return;

        // Circle in SVG is in a plane; under affine transforms, it becomes an ellipse.
        Point3d pC = state.MapPoint(new Point3d(cx, cy, 0));
        // Mapping the centre and two radius endpoints gives the transformed axes; for example, a
        // uniform scale of 2 with r = 5 gives two perpendicular vectors of length 10.
        Point3d pX = state.MapPoint(new Point3d(cx + r, cy, 0));
        Point3d pY = state.MapPoint(new Point3d(cx, cy + r, 0));

        var vX = pX - pC;
        var vY = pY - pC;

        double lx = vX.Length;
        double ly = vY.Length;
        if (lx <= RhinoMath.ZeroTolerance || ly <= RhinoMath.ZeroTolerance) return;

        // If axes are near-orthogonal and equal => a true Rhino Circle can be added
        double dot = Abs(Vector3d.Multiply(vX, vY));
        double denom = lx * ly;

        // This is the absolute cosine of the angle between the mapped axes: 0 when they are
        // perpendicular, 1 when they are parallel.
        double ortho = dot / denom; // 0 => orthogonal
        const double orthoTol = 1e-3;

        // Axes within 1e-3 of perpendicular keep an exact shape; a skew pushes the cosine above
        // that limit and uses the sampled fallback.
        if (ortho < orthoTol)
        {
          var plane = new Plane(pC, vX, vY);

          // Lengths within ten times the model absolute tolerance count as equal, and the radius
          // is their average; a scale of 2 by 1 on r = 5 gives lx 10 and ly 5, which becomes an
          // ellipse.
          if (Abs(lx - ly) <= state.Doc.ModelAbsoluteTolerance * 10.0)
          {
            // true circle
            var circle = new Circle(plane, 0.5 * (lx + ly));
            var id = state.Doc.Objects.AddCircle(circle, attr);
            if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
            AddFillHatchIfNeeded(state, new List<Curve> { circle.ToNurbsCurve() }, attr, ref added);
          }
          else
          {
            // near-circle but transformed => ellipse
            var ellipse = new Ellipse(plane, lx, ly);
            var nurbs = ellipse.ToNurbsCurve();
            if (nurbs != null)
            {
              var id = state.Doc.Objects.AddCurve(nurbs, attr);
              if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
              AddFillHatchIfNeeded(state, new List<Curve> { nurbs }, attr, ref added);
            }
          }

          return;
        }

        // Fallback for non-orthogonal axes: sample as an interpolated curve (still visible/editable)
        var pts = new List<Point3d>();
        // With n = 48 there are 49 samples, i = 0 to 48; the last one, at 2π, lands back on the
        // first, so the interpolated curve starts and ends at the same point.
        int n = 48;
        for (int i = 0; i <= n; ++i)
        {
          double t = (2.0 * PI * i) / n;
          // Points are taken on the untransformed circle and mapped one by one, so the sampled
          // curve follows whatever the mapping does.
          var pLocal = new Point3d(cx + r * Cos(t), cy + r * Sin(t), 0);
          pts.Add(state.MapPoint(pLocal));
        }

        var interp = Curve.CreateInterpolatedCurve(pts, degree: 3);
        if (interp != null)
        {
          var id = state.Doc.Objects.AddCurve(interp, attr);
          if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
          AddFillHatchIfNeeded(state, new List<Curve> { interp }, attr, ref added);
        }
      }
      else if (name == "rect")
      {
        // SVG rect may be translate/scale/rotate-able, and may be axis-aligned
        double x = SvgParse.Double(el, "x", 0);
        double y = SvgParse.Double(el, "y", 0);
        double w = SvgParse.Double(el, "width", 0);
        double h = SvgParse.Double(el, "height", 0);
        // A zero or negative width or height draws nothing.
        if (w <= 0 || h <= 0) return;

        // rx/ry for rounded rectangles (if supported, generate rounded corners)
        double rx = SvgParse.DoubleOptional(el, "rx");
        double ry = SvgParse.DoubleOptional(el, "ry");
        // A negative rx is replaced by ry, or by 0 if ry is negative too, and then a negative ry
        // takes rx; for example, rx = -1 and ry = 5 give rx = ry = 5.
        if (rx < 0) rx = Max(ry, 0);
        if (ry < 0) ry = rx;
        // Radii are clamped to half the side; with w = 6, h = 20 and rx = ry = 5, rx becomes 3
        // while ry stays 5.
        if (rx > w / 2.0) rx = w / 2.0;
        if (ry > h / 2.0) ry = h / 2.0;

        // A radius above zero on either axis selects the rounded outline; when both are zero the
        // corners are square.
        if (rx > 0 || ry > 0)
        {
          // Rounded rectangle: build, add every loop curve, and fill the full shape.
          var rounded = BuildRoundedRectCurves(state, x, y, w, h, rx, ry);
          for (int i = 0; i < rounded.Count; i++)
          {
            var loop = rounded[i];
            if (loop == null) continue;
            var id = state.Doc.Objects.AddCurve(loop, attr);
            if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
          }

          // All rounded loops go to the hatch together; BuildRoundedRectCurves returns a single
          // closed polyline.
          AddFillHatchIfNeeded(state, rounded, attr, ref added);
        }
        else
        {
          // Corners are mapped in order (x, y), (x + w, y), (x + w, y + h), (x, y + h), so v1
          // follows the width edge and v2 the height edge.
          Point3d p0 = state.MapPoint(new Point3d(x, y, 0));
          Point3d p1 = state.MapPoint(new Point3d(x + w, y, 0));
          Point3d p2 = state.MapPoint(new Point3d(x + w, y + h, 0));
          Point3d p3 = state.MapPoint(new Point3d(x, y + h, 0));

          var v1 = p1 - p0;
          var v2 = p3 - p0;
          if (v1.Length > RhinoMath.ZeroTolerance && v2.Length > RhinoMath.ZeroTolerance)
          {
            // If near-orthogonal under the accumulated transform, import as a real Rectangle3d
            double dot = Abs(Vector3d.Multiply(v1, v2));
            double denom = v1.Length * v2.Length;
            // The same 1e-3 absolute-cosine test used for circles decides whether the mapped
            // corners still meet at a right angle.
            if ((dot / denom) < 1e-3)
            {
              var plane = new Plane(p0, v1, v2);
              // The plane is built on the mapped edges, so the intervals use their mapped lengths
              // rather than w and h.
              var rect = new Rectangle3d(plane, new Interval(0, v1.Length), new Interval(0, v2.Length));
              var nurbs = rect.ToNurbsCurve();
              if (nurbs != null)
              {
                var id = state.Doc.Objects.AddCurve(nurbs, attr);
                if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
                AddFillHatchIfNeeded(state, new List<Curve> { nurbs }, attr, ref added);
                // Returning here stops the polyline fallback below from adding the same rectangle
                // a second time.
                return;
              }
            }
          }

          // Otherwise MapPoint already applied transforms correctly, so a polyline still lands right.
          var pl = new Polyline(new[] { p0, p1, p2, p3, p0 });
          // A sheared rectangle becomes a five-point polyline with its first corner repeated at
          // the end.
          var crv = new PolylineCurve(pl);
          var polyId = state.Doc.Objects.AddCurve(crv, attr);
          if (polyId != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, polyId); }
          AddFillHatchIfNeeded(state, new List<Curve> { crv }, attr, ref added);
        }
      }
      else if (name == "polyline" || name == "polygon")
      {
        string? ptsAttr = (string?)el.Attribute("points");
        var pts = SvgParse.ParsePoints(ptsAttr);
        // A polygon needs three points and a polyline two; shorter lists draw nothing.
        int minCount = (name == "polygon") ? 3 : 2;
        if (pts.Count < minCount) return;

        // polygon: close
        if (name == "polygon")
        {
          // The closing point is compared in SVG units before mapping, and is added only when the
          // last point is not already the first.
          if (pts[0].DistanceTo(pts[^1]) > 1e-9)
            pts.Add(pts[0]);
        }

        var mapped = new List<Point3d>();
        for (int i = 0; i < pts.Count; ++i)
          mapped.Add(state.MapPoint(pts[i]));

        var pc = new PolylineCurve(mapped);
        var id = state.Doc.Objects.AddCurve(pc, attr);
        if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }

        // An open polyline reaches the hatch step but is dropped there because it is not closed.
        AddFillHatchIfNeeded(state, new List<Curve> { pc }, attr, ref added);
      }
      else if (name == "path")
      {
        string? d = (string?)el.Attribute("d");
        if (string.IsNullOrWhiteSpace(d)) return;

        // The parser receives the state and may return several curves; null entries are skipped.
        var curves = SvgPathParser.ParseToCurves(d!, state);
        var closedLoops = new List<Curve>();
        for (int i = 0; i < curves.Count; i++)
        {
          var c = curves[i];
          if (c == null) continue;
          var id = state.Doc.Objects.AddCurve(c, attr);
          if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
          // Only closed curves are kept for filling, and all of them go to a single Hatch.Create
          // call rather than one call per curve.
          if (c.IsClosed) closedLoops.Add(c);
        }

        AddFillHatchIfNeeded(state, closedLoops, attr, ref added);
      }
      // ellipse
      else if (name == "ellipse")
      {
        double cx = SvgParse.Double(el, "cx", 0), cy = SvgParse.Double(el, "cy", 0);
        double rx = SvgParse.Double(el, "rx", 0), ry = SvgParse.Double(el, "ry", 0);
        if (rx <= RhinoMath.ZeroTolerance || ry <= RhinoMath.ZeroTolerance) return;

        Point3d pC = state.MapPoint(new Point3d(cx, cy, 0));
        Point3d pX = state.MapPoint(new Point3d(cx + rx, cy, 0));
        Point3d pY = state.MapPoint(new Point3d(cx, cy + ry, 0));

        var vX = pX - pC;
        var vY = pY - pC;

        double lx = vX.Length;
        double ly = vY.Length;
        if (lx <= RhinoMath.ZeroTolerance || ly <= RhinoMath.ZeroTolerance) return;

        // axis-aligned check (rough)
        double dot = Abs(Vector3d.Multiply(vX, vY));
        double denom = lx * ly;
        // This is the same absolute-cosine test as for circles; AddEllipse stores the exact
        // ellipse, and its NURBS copy serves only as the hatch boundary.
        if ((dot / denom) < 1e-3)
        {
          var plane = new Plane(pC, vX, vY);
          var ellipse = new Ellipse(plane, lx, ly);
          var nurbs = ellipse.ToNurbsCurve();
          if (nurbs != null)
          {
            var id = state.Doc.Objects.AddEllipse(ellipse, attr);
            if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
            AddFillHatchIfNeeded(state, new List<Curve> { nurbs }, attr, ref added);
          }
        }
        else
        {
          // sampled fallback
          var pts = new List<Point3d>();
          // Sampled like the skewed circle, but with a separate radius on each axis.
          int n = 48;
          for (int i = 0; i <= n; ++i)
          {
            double t = (2.0 * PI * i) / n;
            var pLocal = new Point3d(cx + rx * Cos(t), cy + ry * Sin(t), 0);
            pts.Add(state.MapPoint(pLocal));
          }
          var interp = Curve.CreateInterpolatedCurve(pts, degree: 3);
          if (interp != null)
          {
            var id = state.Doc.Objects.AddCurve(interp, attr);
            if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
            AddFillHatchIfNeeded(state, new List<Curve> { interp }, attr, ref added);
          }
        }
      }
      // text
      else if (name == "text")
      {
        double x = SvgParse.Double(el, "x", 0);
        double y = SvgParse.Double(el, "y", 0);

        // Collect text content and tspan children
        string direct = string.Join("", el.Nodes().OfType<XText>().Select(t => t.Value ?? string.Empty)).Trim();
        var tspans = el.Elements().Where(e => string.Equals(e.Name.LocalName, "tspan", StringComparison.OrdinalIgnoreCase));
        string content;
        // With tspans, the direct text comes first, followed by each non-blank tspan trimmed, all
        // joined by single spaces; for example, direct text A with tspans B and C gives "A B C".
        if (tspans.Any())
        {
          var parts = new List<string>();
          if (!string.IsNullOrWhiteSpace(direct)) parts.Add(direct);
          foreach (var ts in tspans)
          {
            string v = ts.Value ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(v)) parts.Add(v.Trim());
          }
          content = parts.Count > 0 ? string.Join(" ", parts) : string.Empty;
        }
        else
        {
          // Without tspans, el.Value, which includes text inside any nested element, is used when
          // the direct text is blank.
          content = !string.IsNullOrWhiteSpace(direct) ? direct : (el.Value ?? string.Empty).Trim();
        }
        if (string.IsNullOrWhiteSpace(content)) return;

        // Font size
        double fontSize = SvgParse.DoubleOptional(el, "font-size");
        // The inline style is searched only when the font-size attribute gives a value that is not
        // above zero.
        if (fontSize <= 0)
        {
          // Try style attribute
          string? styleAttr = (string?)el.Attribute("style");
          if (!string.IsNullOrWhiteSpace(styleAttr))
          {
            foreach (var part in styleAttr!.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
              var kv = part.Split(new[] { ':' }, 2);
              if (kv.Length == 2 && string.Equals(kv[0].Trim(), "font-size", StringComparison.OrdinalIgnoreCase))
              {
                // A failed parse leaves fontSize at 0, so a value with a unit, such as 14px, falls
                // through to the 12.0 default below.
                double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out fontSize);
                break;
              }
            }
          }
          if (fontSize <= 0) fontSize = 12.0;
        }

        // Map to Rhino model space.
        var position = state.MapPoint(new Point3d(x, y, 0));

        var txt = new Rhino.Geometry.TextEntity();
        // The entity starts on the world XY plane and is then translated so that its origin lands
        // on the mapped x, y point.
        txt.Plane = Plane.WorldXY;
        txt.RichText = content.Trim();
        txt.TextHeight = fontSize;
        txt.Justification = TextJustification.Left;
        txt.Translate((Vector3d)position);

        var id = state.Doc.Objects.AddText(txt, attr);
        if (id != Guid.Empty) { added++; state.DrawOrder++; AddObjectToGroup(state.Doc, state.CurrentGroupIndex, id); }
      }
    }

    /// <summary>
    /// Builds a rounded rectangle as one polyline made of four quarter arcs of 8 segments each, 9
    /// points per arc, 36 points plus an optional closing point; all points are computed in SVG
    /// coordinates and then mapped.
    /// </summary>
    private static List<Curve> BuildRoundedRectCurves(SvgImportState state, double x, double y, double w, double h, double rx, double ry)
    {
      var pts = new List<Point3d>();
      int corner = 8; // segments per arc

      // The local function captures pts, rx and ry and appends each arc's points including both
      // ends, so neighbouring arcs are joined by straight edges.
      void AddArc(Point3d center, double a0, double a1)
      {
        for (int i = 0; i <= corner; i++)
        {
          double t = (double)i / (double)corner;
          double a = a0 + (a1 - a0) * t;
          pts.Add(new Point3d(center.X + rx * Cos(a), center.Y + ry * Sin(a), 0));
        }
      }

      // Corner arcs, in order around the rectangle
      AddArc(new Point3d(x + rx, y + ry, 0), PI, 1.5 * PI);
      // Angles advance a quarter turn per arc, so the first arc ends at (x + rx, y) and this one
      // starts at (x + w - rx, y), leaving the straight edge between them.
      AddArc(new Point3d(x + w - rx, y + ry, 0), 1.5 * PI, 2 * PI);
      AddArc(new Point3d(x + w - rx, y + h - ry, 0), 0, 0.5 * PI);
      AddArc(new Point3d(x + rx, y + h - ry, 0), 0.5 * PI, PI);

      // Close
      if (pts.Count > 0 && pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-9)
        pts.Add(pts[0]);

      // The closing check compares the first point (x, y + ry) with the last (x, y + h - ry); they
      // coincide only when h equals 2·ry, and then no extra point is added.
      var mapped = new List<Point3d>();
      for (int i = 0; i < pts.Count; ++i)
        mapped.Add(state.MapPoint(pts[i]));

      var pc = new PolylineCurve(mapped);
      return new List<Curve> { pc };
    }

    /// <summary>
    /// Returns the index of an existing or newly added layer; a blank name becomes SVG.
    /// </summary>
    private static int EnsureLayer(RhinoDoc doc, string name, int parentLayerIndex)
    {
      name = (name ?? string.Empty).Trim();
      if (string.IsNullOrWhiteSpace(name))
        name = "SVG";

      // If parent specified, create as a sublayer, otherwise top-level.
      if (parentLayerIndex >= 0)
      {
        // A child layer is found by its full path, the parent path plus :: plus the name, so the
        // same name under another parent is a different layer.
        var parent = doc.Layers[parentLayerIndex];

        // look for existing child with same name under parent
        string fullPath = parent.FullPath + "::" + name;
        int existing = doc.Layers.FindByFullPath(fullPath, -1);
        if (existing >= 0) return existing;

        var layer = new Layer
        {
          Name = name,
          ParentLayerId = parent.Id
        };
        return doc.Layers.Add(layer);
      }
      else
      {
        // top-level: find by name
        var existing = doc.Layers.FindName(name);
        if (existing != null) return existing.Index;

        var layer = new Layer { Name = name };
        return doc.Layers.Add(layer);
      }
    }

    /// <summary>
    /// Returns a Rhino group index for the name, or -1 for a blank name, which AddObjectToGroup
    /// then ignores.
    /// </summary>
    private static int EnsureGroup(RhinoDoc doc, string name)
    {
      name = (name ?? string.Empty).Trim();
      if (string.IsNullOrWhiteSpace(name)) return -1;

      // Try find existing group by name (case-insensitive)
      for (int i = 0; i < doc.Groups.Count; ++i)
      {
        var g = doc.Groups[i];
        // Matching ignores case, so the ids Outline and outline share one group.
        if (g != null && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))
        {
          return i;
        }
      }

      // Add empty group with desired name
      int newIndex = doc.Groups.Add();
      var group = doc.Groups[newIndex];
      if (group != null)
      {
        group.Name = name;
      }
      return newIndex;
    }

    private static void AddObjectToGroup(RhinoDoc doc, int groupIndex, Guid objectId)
    {
      // Objects are grouped only when a group is active and the add succeeded.
      if (groupIndex >= 0 && objectId != Guid.Empty)
      {
        doc.Groups.AddToGroup(groupIndex, objectId);
      }
    }

    /// <summary>
    /// Builds a style from this element alone; inheritance comes from the Merge chain in
    /// TraverseNode.
    /// </summary>
    private static SvgStyle ParseStyleFromElement(XElement el)
    {
      // Presentation attributes
      var s = new SvgStyle();
      // Presentation attributes go in first and inline style entries after them, so a key set both
      // ways reaches With twice, inline last.
      s = s.With("stroke", (string?)el.Attribute("stroke"));
      s = s.With("fill", (string?)el.Attribute("fill"));
      s = s.With("stroke-width", (string?)el.Attribute("stroke-width"));
      s = s.With("opacity", (string?)el.Attribute("opacity"));
      s = s.With("stroke-opacity", (string?)el.Attribute("stroke-opacity"));
      s = s.With("fill-opacity", (string?)el.Attribute("fill-opacity"));

      // Inline style="k:v;k:v"
      string? styleAttr = (string?)el.Attribute("style");
      if (!string.IsNullOrWhiteSpace(styleAttr))
      {
        var parts = styleAttr!.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; ++i)
        {
          // Splitting at the first colon only keeps any later colons inside the value; entries
          // without a colon are skipped.
          var kv = parts[i].Split(new[] { ':' }, 2);
          if (kv.Length != 2) continue;
          s = s.With(kv[0].Trim(), kv[1].Trim());
        }
      }

      return s;
    }

    /// <summary>
    /// Adds solid hatches for the closed planar loops when the current style has a fill, counting
    /// each hatch the same way as an outline.
    /// </summary>
    private static void AddFillHatchIfNeeded(
      SvgImportState state,
      IList<Curve> loops,
      ObjectAttributes? sourceAttr,
      ref int added
    )
    {
      if (state is null) return;
      if (!state.Style.HasFill()) return;
      if (loops is null || loops.Count == 0) return;

      // Keep only valid closed planar loops.
      var validLoops = new List<Curve>();
      for (int i = 0; i < loops.Count; i++)
      {
        var c = loops[i];
        if (c is null) continue;
        if (!c.IsClosed) continue;

        // Loops that are not planar within the model absolute tolerance are left unfilled.
        if (!c.TryGetPlane(out var plane, state.Doc.ModelAbsoluteTolerance))
          continue;

        validLoops.Add(c);
      }

      if (validLoops.Count == 0) return;

      int solidPatternIndex = state.Doc.HatchPatterns.Find("Solid", true);
      // If no pattern named Solid is found, pattern index 0 is used.
      if (solidPatternIndex < 0) solidPatternIndex = 0;

      // Uses rotation 0 and scale 1; Hatch.Create may return several hatches from one set of
      // loops, and each one is added below.
      var hatches = Hatch.Create(validLoops.ToArray(), solidPatternIndex, 0.0, 1.0);
      if (hatches is null || hatches.Length == 0) return;

      // The source attributes are duplicated, so the display order and colour set here do not
      // change the outline's attribute object; without a source, the current layer is used.
      var attr = (sourceAttr != null) ? sourceAttr.Duplicate() : new ObjectAttributes { LayerIndex = state.LayerIndex };
      // The hatch takes the draw order counted so far, which already includes the outline added
      // just before it.
      attr.DisplayOrder = state.DrawOrder;

      var fillColor = state.Style.ResolveFillColor();
      if (fillColor.HasValue)
      {
        attr.ObjectColor = fillColor.Value;
        attr.ColorSource = ObjectColorSource.ColorFromObject;
      }

      // The raw fill value is stored as user text, or an empty string when there is none.
      attr.SetUserString("svg:fill", state.Style.FillRaw ?? string.Empty);

      for (int i = 0; i < hatches.Length; i++)
      {
        var hid = state.Doc.Objects.AddHatch(hatches[i], attr);
        if (hid != Guid.Empty)
        {
          added++;
          state.DrawOrder++;
          AddObjectToGroup(state.Doc, state.CurrentGroupIndex, hid);
        }
      }
    }
  }

}
