/*
 * Captures the active viewport's depth buffer as a grayscale image and shows it in a modal dialog,
 * where two sliders clip the brightness range, a checkbox inverts, and Save writes the result to a
 * file. RunCommand builds the bitmaps and controls; every slider or checkbox change calls
 * UpdateImage, which rebuilds editedBitmap from the untouched originalBitmap. When the dialog
 * closes, OnFormClosed disposes the images and clears Form, and a non-null Form is what blocks a
 * second run.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace ZBuffer
{
    public class ZBufferCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// originalBitmap holds the capture and is never modified; editedBitmap either aliases it
        /// before the first edit or is a clone, which is why every Dispose checks reference
        /// equality against originalBitmap first.
        /// </summary>
        Bitmap originalBitmap;
        Bitmap editedBitmap;

        /// <summary>
        /// Fixed display width; height is derived at run time to keep the viewport's aspect ratio.
        /// </summary>
        const int Width = 700;
        private int height;

        ImageView img;
        CheckBox invertCb;
        Slider minSlider;
        Slider maxSlider;
        TextBox minText;
        TextBox maxText;

        Dialog Form { get; set; }

        public ZBufferCommand()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static ZBufferCommand Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "ZBuffer";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Form stays set from the dialog's creation until OnFormClosed clears it, so a run
            // during that time fails.
            if (Form != null)
            {
                return Result.Failure;
            }

            RhinoView view = doc.Views.ActiveView;
            RhinoViewport viewport = doc.Views.ActiveView.ActiveViewport;
            ZBufferCapture capture = new ZBufferCapture(viewport);
            ViewCapture capture2 = new ViewCapture();

            // GetZBitmap returns an image with the bounding box of objects
            // That causes issues, especially in viewports with parallel projection
            // As a workaround, I capture the viewport and use the resulting image size to draw
            // But this may not be optimal for performance

            var bitmap = RhinoDoc.ActiveDoc.Views.ActiveView.CaptureToBitmap();
            using (var zBitmap = capture.GrayscaleDib())
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                graphics.DrawImage(zBitmap, 0, 0, bitmap.Width, bitmap.Height);
            capture.Dispose();

            originalBitmap = bitmap.ToEto();
            bitmap.Dispose();

            // Aliasing means a save before any edit writes the unmodified capture.
            editedBitmap = originalBitmap;
            // Example: a 1400 by 700 viewport gives 700 * 700 / 1400 = 350 pixels of display
            // height.
            height = (int)(viewport.Bounds.Height * Width / viewport.Bounds.Width);
            // These boxes only show the slider values as fractions from 0 to 1; UpdateImage writes
            // them and nothing reads them.
            minText = new TextBox()
            {
                Text = "0"
            };
            maxText = new TextBox()
            {
                Text = "1"
            };

            Form = new Dialog()
            {
                Maximizable = false,
                Minimizable = false,
                Padding = new Padding(5),
                Resizable = false,
                ShowInTaskbar = false,
                Title = "ZBuffer",
                WindowStyle = WindowStyle.Default
            };

            img = new ImageView
            {
                Size = new Size(Width, height),
                Image = editedBitmap
            };

            invertCb = new CheckBox() { Text = "Invert" };
            invertCb.CheckedChanged += UpdateImage;

            // The 0 to 100 integer range is divided by 100 in UpdateImage to compare with pixel
            // brightness, which runs from 0 to 1.
            minSlider = new Slider
            {
                Width = 600,
                MinValue = 0,
                MaxValue = 100,
                Value = 0
            };
            minSlider.ValueChanged += UpdateImage;

            maxSlider = new Slider
            {
                Width = 600,
                MinValue = 0,
                MaxValue = 100,
                Value = 100
            };
            maxSlider.ValueChanged += UpdateImage;

            Button btn = new Button() { Text = "Save" };
            btn.Click += SaveOnClick;

            DynamicLayout layout = new DynamicLayout
            {
                Spacing = new Eto.Drawing.Size(5, 5),
                Padding = new Eto.Drawing.Padding(5, 5, 5, 5)
            };
            layout.BeginVertical();
            layout.AddRow(img);
            layout.EndVertical();
            layout.BeginVertical();
            layout.AddColumn(invertCb);
            layout.EndVertical();
            layout.BeginVertical();
            layout.BeginHorizontal();
            layout.AddColumn(minSlider);
            layout.AddColumn(minText);
            layout.EndHorizontal();
            layout.EndVertical();
            layout.BeginVertical();
            layout.BeginHorizontal();
            layout.AddColumn(maxSlider);
            layout.AddColumn(maxText);
            layout.EndHorizontal();
            layout.EndVertical();
            layout.BeginVertical();
            layout.AddRow(btn);
            layout.EndVertical();

            Form.Content = layout;
            Form.Closed += OnFormClosed;
            // ShowModal blocks until the dialog closes, so OnFormClosed has run before Success is
            // returned.
            Form.ShowModal(RhinoEtoApp.MainWindow);

            return Result.Success;
        }

        private void SaveOnClick(object sender, EventArgs e)
        {
            string path = "";
            Rhino.UI.SaveFileDialog SaveFileDialog = new Rhino.UI.SaveFileDialog
            {
                Title = "Save ZBuffer to an Image File",
                Filter = "JPeg Image|*.jpg|Bitmap Image|*.bmp|Png Image|*.png",
                InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (SaveFileDialog.ShowSaveDialog())
            {
                path = SaveFileDialog.FileName;
            }
            if (path == "") return;

            // The format comes from the last three characters, lowercased; a name ending in
            // ".jpeg" gives "peg", matches no case, and nothing is written.
            string subPath = path.Substring(path.Length - 3, 3).ToLowerInvariant();
            switch (subPath)
            {
                case "jpg":
                    // The full-size edited bitmap is saved, not the scaled copy shown in the
                    // dialog.
                    editedBitmap.Save(path, ImageFormat.Jpeg); break;
                case "bmp":
                    editedBitmap.Save(path, ImageFormat.Bitmap); break;
                case "png":
                    editedBitmap.Save(path, ImageFormat.Png); break;
            }
        }

        private void UpdateImage(object sender, EventArgs e)
        {
            // Example: a slider at 20 gives a threshold of 0.2.
            double min = minSlider.Value / 100.0;
            double max = maxSlider.Value / 100.0;
            minText.Text = min.ToString(System.Globalization.CultureInfo.InvariantCulture);
            maxText.Text = max.ToString(System.Globalization.CultureInfo.InvariantCulture);

            Bitmap prevEditedBitmap = editedBitmap;
            Image prevImg = img.Image;

            using (BitmapData sourceData = originalBitmap.Lock())
            {
                // Each update starts from a fresh clone of the original, so threshold and invert
                // edits never accumulate.
                editedBitmap = originalBitmap.Clone();

                using (BitmapData data = editedBitmap.Lock())
                {
                    for (int x = 0; x < sourceData.Image.Width; x++)
                    {
                        for (int y = 0; y < sourceData.Image.Height; y++)
                        {
                            Color color = sourceData.GetPixel(x, y);
                            float v = color.ToHSB().B;
                            // Pixels darker than min become black, brighter than max become white,
                            // and the rest keep their colour; with min 0.2 and max 0.8, brightness
                            // 0.1 turns black, 0.9 white, and 0.5 is unchanged.
                            color = v < min ? Color.FromGrayscale(0) : v > max ? Color.FromGrayscale(1) : color;
                            if (invertCb.Checked.GetValueOrDefault()) color.Invert();
                            data.SetPixel(x, y, color);
                        }
                    }
                }
            }

            // The dialog shows a copy resized to Width by height; editedBitmap itself keeps the
            // capture's size.
            img.Image = editedBitmap.WithSize(Width, height);

            // The previous bitmaps are released only after the new image is shown, and
            // originalBitmap is spared because every later update clones it.
            if (prevEditedBitmap != null && prevEditedBitmap != originalBitmap) prevEditedBitmap.Dispose();
            if (prevImg != null && prevImg != originalBitmap) prevImg.Dispose();
        }

        private void OnFormClosed(object sender, EventArgs e)
        {
            Image prevImg = img != null ? img.Image : null;

            // The displayed image is always a resized copy, so it is disposed separately from
            // editedBitmap.
            if (prevImg != null && prevImg != originalBitmap) prevImg.Dispose();
            if (editedBitmap != null && editedBitmap != originalBitmap) editedBitmap.Dispose();
            editedBitmap = null;
            if (originalBitmap != null) originalBitmap.Dispose();
            originalBitmap = null;

            Form.Dispose();
            // Clearing Form lets the next ZBuffer run pass the guard in RunCommand.
            Form = null;
        }
    }
}
