/*
 * Draws one horizontal bar for each FileSizeItem, or a single line of text, on an Eto Drawable.
 * SetRows and SetMessage each replace whatever was shown before, resize the control's height and
 * request a repaint; DrawChart then lays out its columns from the current width. Bars are scaled
 * against the largest row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Corgi;

sealed class FileSizeChart : Drawable
{
  /// <summary>
  /// Colors repeat every six rows, chosen by row index.
  /// </summary>
  static readonly Color[] BarColors =
  {
    Color.FromArgb(52, 120, 246),
    Color.FromArgb(124, 77, 255),
    Color.FromArgb(0, 150, 136),
    Color.FromArgb(255, 152, 0),
    Color.FromArgb(233, 30, 99),
    Color.FromArgb(96, 125, 139)
  };

  string _message;
  readonly List<FileSizeItem> _rows = new();

  public FileSizeChart()
  {
    Size = new Size(850, 60);
    BackgroundColor = Colors.Transparent;
    ToolTip = "Bars are scaled relative to the largest item in the active tab.";
    Paint += DrawChart;
    SizeChanged += (_, _) => Invalidate();
  }

  public void SetRows(IEnumerable<FileSizeItem> rows)
  {
    _rows.Clear();
    _rows.AddRange(rows ?? Enumerable.Empty<FileSizeItem>());
    _message = null;
    Visible = true;
    // Each row is 22 px plus a 6 px margin, with a minimum of 44; for example, 5 rows give 116.
    Height = Math.Max(44, _rows.Count * 22 + 6);
    Invalidate();
  }

  public void SetMessage(string message)
  {
    _rows.Clear();
    _message = message;
    Visible = true;
    Height = 50;
    Invalidate();
  }

  void DrawChart(object sender, PaintEventArgs args)
  {
    var g = args.Graphics;
    var themedText = Colors.White;
    g.Clear(Colors.Transparent);
    var font = SystemFonts.Default();
    // Text is drawn only when there are no rows; SetRows clears the message and SetMessage clears
    // the rows.
    if (_rows.Count == 0)
    {
      if (!string.IsNullOrWhiteSpace(_message))
        g.DrawText(font, themedText, 2, 4, _message);
      return;
    }

    // The layout assumes a width of at least 420: the label column is a quarter of the width,
    // clamped to 175–260, and 145 px plus 16 px of padding is kept on the right for the value
    // text.
    var width = Math.Max(420, ClientSize.Width);
    var labelWidth = Math.Max(175, Math.Min(260, width / 4));
    var barX = labelWidth + 8;
    var barWidth = Math.Max(60, width - barX - 145 - 16);
    var valueX = barX + barWidth + 8;
    // Using a floor of 1 avoids dividing by zero when every row has 0 bytes.
    var maximum = Math.Max(1L, _rows.Max(item => item.Bytes));
    using var labelBrush = new SolidBrush(themedText);
    for (var i = 0; i < _rows.Count; i++)
    {
      var row = _rows[i];
      var y = i * 22;
      // Example: with a 500 px bar and a row of 250 bytes against a maximum of 1000, fill is 125;
      // fill is at least 3, so very small rows still show.
      var fill = Math.Max(3, (int)Math.Round(barWidth * (double)row.Bytes / maximum));
      g.DrawText(font, labelBrush, new RectangleF(0, y, labelWidth - 2, 20), row.Name ?? string.Empty,
        FormattedTextWrapMode.None, FormattedTextAlignment.Left,
        FormattedTextTrimming.CharacterEllipsis);
      g.DrawRectangle(SystemColors.DisabledText, barX, y + 2, barWidth, 15);
      // The fill sits 1 px inside the outline, which is why its width is fill - 2 with a minimum
      // of 1.
      g.FillRectangle(BarColors[i % BarColors.Length], barX + 1, y + 3, Math.Max(1, fill - 2), 13);
      g.DrawText(font, themedText, valueX, y, row.SizeText + "  " + row.PercentText);
    }
  }
}
