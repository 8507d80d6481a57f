using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace Corgi
{
  /// <summary>
  /// Mutable state carried through an SVG walk: current style, accumulated transform, target layer
  /// and group, draw order, class styles and the root mapping into model space.
  /// </summary>
  sealed class SvgImportState
  {
    public RhinoDoc Doc { get; private set; }
    public SvgStyle Style { get; set; }
    public Transform SvgXform { get; set; }
    public int LayerIndex { get; set; }
    public int CurrentGroupIndex { get; set; }
    public int DrawOrder { get; set; }

    // Pending SVG comment that should annotate the next emitted object (description).
    public string PendingComment { get; set; }

    // Breadcrumb of open <g> ids, stashed onto emitted ObjectAttributes.
    public List<string> GroupStack { get; private set; }
    public Dictionary<string, SvgStyle> ClassStyles { get; private set; }

    // Y-flip range computed at root element time; points are inverted in MapPoint
    // so the output is authored in a Y-up space.
    bool _invertY;
    double _minX, _minY, _height;
    double _coordScale; // multiplier from SVG user units to model units

    public SvgImportState(RhinoDoc doc)
    {
      Doc = doc;
      Style = SvgStyle.Default;
      SvgXform = Transform.Identity;
      LayerIndex = -1;
      CurrentGroupIndex = -1;
      DrawOrder = 0;
      PendingComment = null;
      GroupStack = new List<string>();
      ClassStyles = new Dictionary<string, SvgStyle>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Called once we've seen the root &lt;svg&gt; element. Picks up either a viewBox or a
    /// bare height so points can be mirrored in Rhino's +Y-up space.
    /// coordScale is intentionally left at 1.0: SVG user units ARE the Rhino model unit
    /// representation of distances (a path coordinate of 100 means 100 model units, full stop).
    /// </summary>
    public void ConfigureRootMapping(XElement svgRoot)
    {
      // Reset first so no mapping survives from an earlier root.
      _minX = 0; _minY = 0; _height = 0; _invertY = false; _coordScale = 1.0;

      string vb = (string)svgRoot.Attribute("viewBox");
      if (!string.IsNullOrWhiteSpace(vb))
      {
        // The viewBox is "min-x min-y width height", split on spaces or commas. Width is not read
        // because only Y is mirrored, e.g. "0 0 200 100" gives origin (0, 0) and height 100.
        var parts = System.Text.RegularExpressions.Regex.Split(vb.Trim(), @"[\s,]+")
          .Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        if (parts.Length >= 4)
        {
          double mx, my, h;
          // If any of the three numbers fails to parse, there is no offset and no flip.
          if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out mx) &&
              double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out my) &&
              double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out h))
          {
            _minX = mx; _minY = my; _height = h;
            _invertY = true;
          }
        }
      }
      else
      {
        // Without a viewBox there is no origin offset; a missing or zero height means no flip.
        double h = SvgParse.LengthOptional(svgRoot, "height");
        if (h > 0) { _height = h; _invertY = true; }
      }
      // coordScale stays 1.0: SVG user units ARE the Rhino model unit representation of distances.
      _coordScale = 1.0;

      LoadClassStyles(svgRoot);
    }

    /// <summary>
    /// With viewBox "0 0 200 100" and an identity transform, SVG (10, 20) maps to (10, 80, 0).
    /// </summary>
    public Point3d MapPoint(Point3d svgPoint)
    {
      // Ancestor transforms may contain rotation AND translation - apply in SVG space first.
      Point3d p = svgPoint;
      p.Transform(SvgXform);
      // Then scale from SVG user units into Rhino model units and offset by the viewBox origin.
      double x = (p.X - _minX) * _coordScale;
      double y = (p.Y - _minY) * _coordScale;
      // Then mirror from SVG's Y-down space into Rhino's Y-up space.
      double mirrored = _invertY ? (_height * _coordScale - y) : y;
      return new Point3d(x, mirrored, 0);
    }

    public ObjectAttributes CreateRhinoAttributesForElement(XElement el)
    {
      var attrs = new ObjectAttributes();
      attrs.LayerIndex = LayerIndex;
      // The id is used untrimmed as the name, or an empty string when it is missing.
      attrs.Name = (string)el.Attribute("id") ?? string.Empty;
      attrs.DisplayOrder = DrawOrder;
      // A pending <!-- description: ... --> comment is stored as a description; the svg:tag
      // breadcrumb is always recorded so the user can tell what each object was.
      string desc = SvgParse.TryParseDescriptionFromComment(PendingComment);
      if (!string.IsNullOrWhiteSpace(desc)) attrs.SetUserString("description", desc.Trim());
      attrs.SetUserString("svg:tag", el.Name.LocalName);
      string elId = (string)el.Attribute("id");
      if (!string.IsNullOrWhiteSpace(elId)) attrs.SetUserString("svg:id", elId.Trim());
      // Ids are joined in list order with commas, so an id that contains a comma cannot be split
      // back out.
      if (GroupStack.Count > 0) attrs.SetUserString("svg:groups", string.Join(",", GroupStack));

      var c = Style.ResolveDisplayColor();
      if (c.HasValue)
      {
        attrs.ObjectColor = c.Value;
        attrs.ColorSource = ObjectColorSource.ColorFromObject;
        // Plot color follows the object color as well.
        attrs.PlotColorSource = ObjectPlotColorSource.PlotColorFromDisplay;
      }
      // A missing, zero or negative stroke width falls back to the layer's plot weight.
      if (Style.StrokeWidth.HasValue && Style.StrokeWidth.Value > 0)
      {
        // e.g. a stroke-width of 5 becomes a plot weight of 0.5.
        double mm = Style.StrokeWidth.Value * 0.1;
        attrs.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
        attrs.PlotWeight = mm;
      }
      else
        attrs.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromLayer;

      return attrs;
    }

    /// <summary>
    /// Merges the styles of all listed classes in attribute order, so a later class overrides
    /// earlier ones property by property. Unknown names are ignored, and an all-unset style is
    /// returned when nothing matches.
    /// </summary>
    public SvgStyle ResolveClassStyle(XElement el)
    {
      if (ClassStyles.Count == 0)
        return SvgStyle.Default;

      string classAttr = (string)el.Attribute("class");
      if (string.IsNullOrWhiteSpace(classAttr))
        return SvgStyle.Default;

      var classNames = Regex.Split(classAttr.Trim(), @"\s+")
        .Where(s => !string.IsNullOrWhiteSpace(s))
        .ToArray();
      if (classNames.Length == 0)
        return SvgStyle.Default;

      var resolved = SvgStyle.Default;
      for (int i = 0; i < classNames.Length; i++)
      {
        SvgStyle cs;
        if (ClassStyles.TryGetValue(classNames[i], out cs))
          resolved = resolved.Merge(cs);
      }

      return resolved;
    }

    private void LoadClassStyles(XElement svgRoot)
    {
      // Style elements are read anywhere in the tree in document order. A class defined in several
      // blocks is merged, with later blocks winning per property.
      ClassStyles.Clear();
      if (svgRoot == null)
        return;

      var styleElements = svgRoot.Descendants()
        .Where(e => string.Equals(e.Name.LocalName, "style", StringComparison.OrdinalIgnoreCase));

      foreach (var styleEl in styleElements)
      {
        string cssText = styleEl.Value;
        if (string.IsNullOrWhiteSpace(cssText))
          continue;

        var parsed = SvgParse.ParseClassStyles(cssText);
        foreach (var kvp in parsed)
        {
          SvgStyle existing;
          if (ClassStyles.TryGetValue(kvp.Key, out existing))
            ClassStyles[kvp.Key] = existing.Merge(kvp.Value);
          else
            ClassStyles[kvp.Key] = kvp.Value;
        }
      }
    }
  }

  /// <summary>
  /// Value type whose null members mean "not set"; With and Merge return altered copies.
  /// </summary>
  internal struct SvgStyle
  {
    // Raw style strings; null = inherited / not set.
    public string StrokeRaw { get; private set; }
    public string FillRaw { get; private set; }
    public double? StrokeWidth { get; private set; }
    public double? Opacity { get; private set; }
    public double? StrokeOpacity { get; private set; }
    public double? FillOpacity { get; private set; }

    public static SvgStyle Default
    {
      get
      {
        return new SvgStyle { StrokeRaw = null, FillRaw = null, StrokeWidth = null, Opacity = null, StrokeOpacity = null, FillOpacity = null };
      }
    }

    /// <summary>
    /// The child's value wins wherever it is set, e.g. parent stroke red with child stroke unset
    /// stays red.
    /// </summary>
    public SvgStyle Merge(SvgStyle child)
    {
      var r = new SvgStyle();
      r.StrokeRaw = child.StrokeRaw ?? StrokeRaw;
      r.FillRaw = child.FillRaw ?? FillRaw;
      r.StrokeWidth = child.StrokeWidth ?? StrokeWidth;
      r.Opacity = child.Opacity ?? Opacity;
      r.StrokeOpacity = child.StrokeOpacity ?? StrokeOpacity;
      r.FillOpacity = child.FillOpacity ?? FillOpacity;
      return r;
    }

    public SvgStyle With(string key, string val)
    {
      // A blank key or null value returns the style unchanged, and unknown keys are ignored. A
      // number that fails to parse keeps the old value.
      if (string.IsNullOrWhiteSpace(key) || val == null) return this;
      string k = key.Trim().ToLowerInvariant();
      string v = val.Trim();

      var r = this;
      if (k == "stroke") r.StrokeRaw = v;
      else if (k == "fill") r.FillRaw = v;
      else if (k == "stroke-width") { double w; if (SvgParse.TryParseNumber(v, out w)) r.StrokeWidth = w; }
      else if (k == "opacity") { double o; if (SvgParse.TryParseNumber(v, out o)) r.Opacity = Clamp01(o); }
      else if (k == "stroke-opacity") { double o; if (SvgParse.TryParseNumber(v, out o)) r.StrokeOpacity = Clamp01(o); }
      else if (k == "fill-opacity") { double o; if (SvgParse.TryParseNumber(v, out o)) r.FillOpacity = Clamp01(o); }

      return r;
    }

    public bool IsNothingVisible()
    {
      // Only an explicit "none" on both stroke and fill counts; an unset stroke or fill is not
      // "none".
      bool strokeNone = string.Equals(StrokeRaw, "none", StringComparison.OrdinalIgnoreCase);
      bool fillNone = string.Equals(FillRaw, "none", StringComparison.OrdinalIgnoreCase);
      return strokeNone && fillNone;
    }

    /// <summary>
    /// Alpha is the color alpha x opacity x the opacity of whichever color was chosen. e.g. opaque
    /// red with opacity 0.5 and stroke-opacity 0.5 gives 0.25, stored as 64.
    /// </summary>
    public Color? ResolveDisplayColor()
    {
      // Prefer stroke for 2D-laser contexts, else fall back to fill.
      Color? sc = SvgParse.ParseColor(StrokeRaw);
      Color? fc = SvgParse.ParseColor(FillRaw);
      Color? c = sc ?? fc;
      if (!c.HasValue) return null;

      double a = c.Value.A / 255.0;
      if (Opacity.HasValue) a *= Clamp01(Opacity.Value);
      if (sc.HasValue && StrokeOpacity.HasValue) a *= Clamp01(StrokeOpacity.Value);
      else if (!sc.HasValue && fc.HasValue && FillOpacity.HasValue) a *= Clamp01(FillOpacity.Value);

      int ai = (int)Math.Round(255 * Clamp01(a));
      return Color.FromArgb(ai, (int)c.Value.R, (int)c.Value.G, (int)c.Value.B);
    }

    public bool HasFill()
    {
      if (string.IsNullOrWhiteSpace(FillRaw)) return false;
      string raw = FillRaw.Trim();
      if (string.Equals(raw, "none", StringComparison.OrdinalIgnoreCase)) return false;
      var c = SvgParse.ParseColor(raw);
      if (!c.HasValue) return false;
      double a = c.Value.A / 255.0;
      if (Opacity.HasValue) a *= Clamp01(Opacity.Value);
      if (FillOpacity.HasValue) a *= Clamp01(FillOpacity.Value);
      // A fill counts only above one alpha step, e.g. opacity 0.003 is below 1/255 and gives no
      // fill.
      return a > (1.0 / 255.0);
    }

    public Color? ResolveFillColor()
    {
      Color? fc = SvgParse.ParseColor(FillRaw);
      if (!fc.HasValue) return null;
      double a = fc.Value.A / 255.0;
      if (Opacity.HasValue) a *= Clamp01(Opacity.Value);
      if (FillOpacity.HasValue) a *= Clamp01(FillOpacity.Value);
      int ai = (int)Math.Round(255 * Clamp01(a));
      return Color.FromArgb(ai, (int)fc.Value.R, (int)fc.Value.G, (int)fc.Value.B);
    }

    static double Clamp01(double x)
    {
      if (x < 0) return 0;
      if (x > 1) return 1;
      return x;
    }
  }

  // Covers the SVG 2D affine transform functions: matrix, translate, scale, rotate, skewX and skewY.
  internal static class SvgTransform
  {
    public static Transform Identity { get { return Transform.Identity; } }

    /// <summary>
    /// Unknown function names contribute identity, and a matrix with fewer than six numbers is
    /// identity. Arguments that fail to parse are dropped, which shifts the positions of the rest.
    /// </summary>
    public static Transform Parse(string transform)
    {
      Transform cur = Identity;
      if (string.IsNullOrWhiteSpace(transform)) return cur;

      // Parse repeated functions in order; each "name(arg, arg)" is combined left-to-right.
      var re = new Regex(@"(?<name>[a-zA-Z]+)\s*\((?<args>[^)]*)\)");
      foreach (Match m in re.Matches(transform))
      {
        string name = m.Groups["name"].Value.Trim().ToLowerInvariant();
        double[] args = Regex.Split(m.Groups["args"].Value.Trim(), @"[\s,]+")
          .Where(s => !string.IsNullOrWhiteSpace(s))
          .Select(s => { double a; return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a) ? (double?)a : null; })
          .Where(v => v.HasValue).Select(v => v.Value).ToArray();

        Transform delta = Identity;
        if (name == "matrix")
        {
          if (args.Length >= 6) delta = FromSvgMatrix(args[0], args[1], args[2], args[3], args[4], args[5]);
        }
        else if (name == "translate")
        {
          double tx = args.Length >= 1 ? args[0] : 0, ty = args.Length >= 2 ? args[1] : 0;
          delta = FromSvgMatrix(1, 0, 0, 1, tx, ty);
        }
        else if (name == "scale")
        {
          // A single argument scales uniformly, e.g. scale(2) gives sx = sy = 2.
          double sx = args.Length >= 1 ? args[0] : 1, sy = args.Length >= 2 ? args[1] : sx;
          delta = FromSvgMatrix(sx, 0, 0, sy, 0, 0);
        }
        else if (name == "rotate")
        {
          // rotate(a [x y]) -> translate(x,y) * rotate(a) * translate(-x,-y)
          double angR = (args.Length >= 1 ? args[0] : 0) * Math.PI / 180.0;
          double c = Math.Cos(angR), s = Math.Sin(angR);
          Transform rot = FromSvgMatrix(c, s, -s, c, 0, 0);
          // With exactly two arguments the center is ignored and the rotation is about the origin.
          if (args.Length >= 3)
          {
            double cx = args[1], cy = args[2];
            Transform t1 = FromSvgMatrix(1, 0, 0, 1, cx, cy);
            Transform t2 = FromSvgMatrix(1, 0, 0, 1, -cx, -cy);
            delta = t1 * rot * t2;
          }
          else
          {
            delta = rot;
          }
        }
        else if (name == "skewx")
        {
          double degrees = args.Length >= 1 ? args[0] : 0;
          double tan = Math.Tan(degrees * Math.PI / 180.0);
          delta = FromSvgMatrix(1, 0, tan, 1, 0, 0);
        }
        else if (name == "skewy")
        {
          double degrees = args.Length >= 1 ? args[0] : 0;
          double tan = Math.Tan(degrees * Math.PI / 180.0);
          delta = FromSvgMatrix(1, tan, 0, 1, 0, 0);
        }

        // Each function is post-multiplied onto the accumulated transform.
        cur = cur * delta;
      }
      return cur;
    }

    // Accepts SVG matrix(a,b,c,d,e,f) and builds the Rhino 4x4 Transform
    // [a c 0 e; b d 0 f; 0 0 1 0; 0 0 0 1].
    static Transform FromSvgMatrix(double a, double b, double c, double d, double e, double f)
    {
      // Applied to column vectors this gives x' = a x + c y + e and y' = b x + d y + f, matching
      // SVG's matrix form.
      Transform T = Rhino.Geometry.Transform.Identity;
      T.M00 = a; T.M01 = c; T.M02 = 0; T.M03 = e;
      T.M10 = b; T.M11 = d; T.M12 = 0; T.M13 = f;
      T.M20 = 0; T.M21 = 0; T.M22 = 1; T.M23 = 0;
      T.M30 = 0; T.M31 = 0; T.M32 = 0; T.M33 = 1;
      return T;
    }
  }
}
