/*
 * Turns SVG attribute text into numbers, point lists, per-class styles, description text and
 * colours for the importer. Numbers are read with the invariant culture through TryParseNumber or
 * NumRx, so the host culture's decimal separator has no effect. ParseClassStyles strips CSS
 * comments, splits rule blocks and runs each declaration through SvgStyle.With, merging repeated
 * class selectors. ParseColor tries hex forms, then rgb()/rgba(), then named colours, and returns
 * null when none match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Rhino.Geometry;

namespace Corgi
{
  static class SvgParse
  {
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Matches signed decimals with an optional exponent, so unseparated values still split: "10-5"
    /// yields the tokens "10" and "-5".
    /// </summary>
    static readonly Regex NumRx = new Regex(@"[-+]?(?:\d*\.\d+|\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);

    // ---- attribute access ---------------------------------------------------

    public static double Double(XElement el, string attrName, double defaultValue = 0.0)
    {
      string s = (string)el.Attribute(attrName);
      double v;
      if (TryParseNumber(s, out v)) return v;
      return defaultValue;
    }

    public static double DoubleOptional(XElement el, string attrName)
    {
      string s = (string)el.Attribute(attrName);
      double v;
      if (TryParseNumber(s, out v)) return v;
      // A missing or unparsable attribute returns -1; ConfigureRootMapping only accepts a height
      // above zero.
      return -1;
    }

    public static double LengthOptional(XElement el, string attrName)
    {
      string s = (string)el.Attribute(attrName);
      double v;
      if (TryParseNumber(s, out v)) return v;
      return -1;
    }

    // Accepts a raw number with an optional unit suffix, which is ignored.
    public static bool TryParseNumber(string s, out double v)
    {
      v = 0;
      if (string.IsNullOrWhiteSpace(s)) return false;
      string t = s.Trim();
      // Strip unit suffixes that SVG allows; we treat all sizes as raw user units.
      t = Regex.Replace(t, @"(px|mm|cm|in|pt|pc|%)\s*$", "", RegexOptions.IgnoreCase);
      return double.TryParse(t, System.Globalization.NumberStyles.Float, CI, out v);
    }

    // ---- point lists --------------------------------------------------------

    // "x1,y1 x2,y2 x3,y3" per SVG list grammar (whitespace OR comma separated).
    public static List<Point3d> ParsePoints(string pointsAttr)
    {
      var list = new List<Point3d>();
      if (string.IsNullOrWhiteSpace(pointsAttr)) return list;
      var tokens = NumRx.Matches(pointsAttr).Cast<Match>().Select(m => m.Value).ToArray();
      // Consumes tokens in pairs, so an odd trailing coordinate is dropped: "1,2 3" gives the
      // single point (1,2).
      for (int i = 0; i + 1 < tokens.Length; i += 2)
      {
        double x, y;
        if (double.TryParse(tokens[i], NumberStyles.Float, CI, out x) &&
            double.TryParse(tokens[i + 1], NumberStyles.Float, CI, out y))
        {
          list.Add(new Point3d(x, y, 0));
        }
      }
      return list;
    }

    public static Dictionary<string, SvgStyle> ParseClassStyles(string cssText)
    {
      var styles = new Dictionary<string, SvgStyle>(StringComparer.OrdinalIgnoreCase);
      if (string.IsNullOrWhiteSpace(cssText))
        return styles;

      // Comments are removed first so braces inside them cannot split or close a rule block.
      string css = Regex.Replace(cssText, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
      var blockRx = new Regex(@"(?<sel>[^{]+)\{(?<body>[^}]*)\}", RegexOptions.Singleline);
      foreach (Match m in blockRx.Matches(css))
      {
        string body = m.Groups["body"].Value;
        var style = ParseStyleBlock(body);
        // Grouped selectors share one body, so ".a, .b { ... }" stores the same style under both
        // "a" and "b".
        var selectorParts = m.Groups["sel"].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < selectorParts.Length; i++)
        {
          string sel = selectorParts[i].Trim();
          // Only bare class selectors pass; "rect.a", ".a .b" and "#id" are skipped.
          if (!Regex.IsMatch(sel, @"^\.[A-Za-z0-9_-]+$"))
            continue; // keep this import path simple and robust: class selectors only

          string cls = sel.Substring(1);
          SvgStyle existing;
          // Merge keeps earlier properties and lets the later rule override any property it sets.
          if (styles.TryGetValue(cls, out existing))
            styles[cls] = existing.Merge(style);
          else
            styles[cls] = style;
        }
      }

      return styles;
    }

    static SvgStyle ParseStyleBlock(string body)
    {
      var style = SvgStyle.Default;
      if (string.IsNullOrWhiteSpace(body))
        return style;

      var decls = body.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < decls.Length; i++)
      {
        string decl = decls[i];
        // Splits on the first colon only, so values that contain colons stay whole.
        var kv = decl.Split(new[] { ':' }, 2);
        if (kv.Length != 2)
          continue;
        style = style.With(kv[0].Trim(), kv[1].Trim());
      }

      return style;
    }

    public static string TryParseDescriptionFromComment(string comment)
    {
      if (string.IsNullOrWhiteSpace(comment))
        return null;

      string c = comment.Trim();
      // Accepts "description: text" or "description=text"; "description: Cut line" returns "Cut
      // line".
      var m = Regex.Match(c, @"^\s*description\s*[:=]\s*(.*)$", RegexOptions.IgnoreCase);
      if (m.Success)
        return m.Groups[1].Value.Trim();

      // Fallback for the form with only whitespace after the keyword, such as "description Cut
      // line".
      m = Regex.Match(c, @"^\s*description\s+(.*)$", RegexOptions.IgnoreCase);
      if (m.Success)
        return m.Groups[1].Value.Trim();

      return null;
    }

    public static Color? ParseColor(string raw)
    {
      if (string.IsNullOrWhiteSpace(raw)) return null;
      string s = raw.Trim();
      if (s.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;

      if (s.StartsWith("#"))
      {
        string hex = s.Substring(1).Trim();
        // Each digit of the short form is doubled: "#f80" becomes ff, 88, 00.
        if (hex.Length == 3)
        {
          int r = Convert.ToInt32(new string(hex[0], 2), 16);
          int g = Convert.ToInt32(new string(hex[1], 2), 16);
          int b = Convert.ToInt32(new string(hex[2], 2), 16);
          return Color.FromArgb(r, g, b);
        }
        if (hex.Length == 6)
        {
          int r = Convert.ToInt32(hex.Substring(0, 2), 16);
          int g = Convert.ToInt32(hex.Substring(2, 2), 16);
          int b = Convert.ToInt32(hex.Substring(4, 2), 16);
          return Color.FromArgb(r, g, b);
        }
        // The eight-digit form carries alpha in its last pair (RRGGBBAA); other lengths fall
        // through to the function and name checks.
        if (hex.Length == 8)
        {
          int r = Convert.ToInt32(hex.Substring(0, 2), 16);
          int g = Convert.ToInt32(hex.Substring(2, 2), 16);
          int b = Convert.ToInt32(hex.Substring(4, 2), 16);
          int a = Convert.ToInt32(hex.Substring(6, 2), 16);
          return Color.FromArgb(a, r, g, b);
        }
      }

      var rgbaMatch = Regex.Match(
        s,
        @"rgba?\s*\(\s*(?<r>[^,]+)\s*,\s*(?<g>[^,]+)\s*,\s*(?<b>[^,\)]+)\s*(?:,\s*(?<a>[^,\)]+)\s*)?\)",
        RegexOptions.IgnoreCase);
      if (rgbaMatch.Success)
      {
        int r = ParseCssColorComponent(rgbaMatch.Groups["r"].Value);
        int g = ParseCssColorComponent(rgbaMatch.Groups["g"].Value);
        int b = ParseCssColorComponent(rgbaMatch.Groups["b"].Value);

        if (rgbaMatch.Groups["a"].Success)
        {
          double rawAlpha;
          if (TryParseNumber(rgbaMatch.Groups["a"].Value, out rawAlpha))
          {
            // Alpha is a 0..1 fraction clamped and scaled: 0.5 gives round(127.5) = 128; an
            // unparsable alpha leaves the colour opaque.
            int a = (int)Math.Round(255 * Math.Max(0.0, Math.Min(1.0, rawAlpha)));
            return Color.FromArgb(a, r, g, b);
          }
        }

        return Color.FromArgb(r, g, b);
      }

      var c = Color.FromName(s);
      // Color.FromName gives an all-zero colour for unknown names, so any nonzero channel means
      // the name was recognised.
      if (c.A != 0 || c.R != 0 || c.G != 0 || c.B != 0) return c;
      return null;
    }

    static int ParseCssColorComponent(string raw)
    {
      string s = (raw ?? string.Empty).Trim();
      double v;
      if (s.EndsWith("%", StringComparison.OrdinalIgnoreCase))
      {
        // TryParseNumber strips the "%" itself: "50%" gives 50, then round(127.5) = 128.
        if (TryParseNumber(s, out v))
        {
          v = Math.Max(0.0, Math.Min(100.0, v));
          return (int)Math.Round(255 * (v / 100.0));
        }
        return 0;
      }

      if (TryParseNumber(s, out v))
      {
        // Plain values are clamped and rounded, so "300" gives 255 and "-4" gives 0; unparsable
        // text gives 0.
        v = Math.Max(0.0, Math.Min(255.0, v));
        return (int)Math.Round(v);
      }

      return 0;
    }
  }
}
