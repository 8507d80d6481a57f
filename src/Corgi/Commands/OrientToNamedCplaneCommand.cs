/*
 * Lets the user pick two of the document's named construction planes in a modal dialog, then
 * transforms the currently selected objects from the first plane to the second. The panel builds a
 * FROM radio group and a TO radio group, with one button per named plane in both columns, and
 * reads back the texts of the checked buttons. The command wraps the panel in a dialog and stores
 * that text pair as the dialog result when OK is pressed. It then looks each name up again in the
 * named plane table to build a plane-to-plane transform, so the dialog hands back labels, not
 * indexes.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;
using System.Collections.Generic;
using System.Linq;

namespace Corgi
{    
    public class OrientToNamedCplanePanel : Panel
    {
        /// <summary>
        /// Every FROM and TO button in creation order, one per named plane, so GetSelectedCPlanes
        /// can scan them.
        /// </summary>
        private readonly List<RadioButton> _fromRadioButtons = new List<RadioButton>();
        private readonly List<RadioButton> _toRadioButtons = new List<RadioButton>();
        /// <summary>
        /// First button of each group; later buttons take it as their controller, which makes all
        /// buttons in one column mutually exclusive.
        /// </summary>
        private readonly RadioButton _fromGroup;
        private readonly RadioButton _toGroup;

        public OrientToNamedCplanePanel(RhinoDoc doc)
        {
            _fromGroup = new RadioButton();
            _toGroup = new RadioButton();

            var layout = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(10, 10),
            };

            layout.AddRow(
            new Label { Text = "FROM", TextAlignment = TextAlignment.Center, Font = SystemFonts.Bold() },
            new Label { Text = "TO", TextAlignment = TextAlignment.Center, Font = SystemFonts.Bold() }
            );

            var fromColumn = new DynamicLayout();
            var toColumn = new DynamicLayout();

            // A snapshot of the named planes taken when the panel is built; the command looks the
            // names up again later, so this order only affects the display.
            var planes = doc.NamedConstructionPlanes.ToList(); 

            bool fromFirst = true;
            bool toFirst = true;

            foreach (var plane in planes)
            {
                // create a pair of radio buttons
                var fromRadio = fromFirst ? _fromGroup : new RadioButton(_fromGroup);
                // The first pass reuses the group field and every later pass joins it, so each
                // column forms one exclusive group.
                var toRadio = toFirst ? _toGroup : new RadioButton(_toGroup);

                // Both buttons of a pair share one label, and a blank name gets placeholder text.
                // That text is later passed to Find like any other name, and two planes with the
                // same name give identical labels.
                fromRadio.Text = toRadio.Text = string.IsNullOrWhiteSpace(plane.Name) ? "nameError" : plane.Name;
                
                // add radio buttons to list
                _fromRadioButtons.Add(fromRadio);
                _toRadioButtons.Add(toRadio);

                // add radio buttons to layout
                fromColumn.Add(fromRadio);
                toColumn.Add(toRadio);

                // set first to false
                fromFirst = false;
                toFirst = false;
            }

            // One table row with two scaling cells keeps the FROM and TO columns side by side.
            layout.AddRow(new TableLayout(
            new TableRow(
            new TableCell(fromColumn, true),
            new TableCell(toColumn, true)
            )));

            // The Scrollable lets a long plane list fit inside the fixed dialog size.
            Content = new Scrollable { Content = layout };
        }

        /// <summary>
        /// Returns the text of the checked button in each column, or null for a column with nothing
        /// checked; if several read as checked, the last one in list order wins.
        /// </summary>
        public (string fromCPlane, string toCPlane) GetSelectedCPlanes()
        {
            string fromCPLane = null, toCPlane = null;

            foreach (var radio in _fromRadioButtons)
            {
                if (radio.Checked) 
                    fromCPLane = radio.Text;
            }

            foreach (var radio in _toRadioButtons)
            {
                if (radio.Checked)
                    toCPlane = radio.Text;
            }

            return (fromCPLane, toCPlane);
        }
    }

    public class OrientToNamedCplaneCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "OrientToNamedCplane";

        

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Dialog with the scrollable named cplane list
            var form = new Dialog<(string from, string to)>
            {
                Title = "Select Named CPlanes",
                ClientSize = new Size(400, 500)
            };

            // Builds the radio columns from the document's current named planes.
            var panel = new OrientToNamedCplanePanel(doc);

            // OK button
            var okButton = new Button { Text = "OK" };
            okButton.Click += (s, e) =>
            {
                // The selection is read only when OK is pressed, and ShowModal then returns this
                // pair.
                form.Result = panel.GetSelectedCPlanes();
                form.Close();
            };

            // Cancel button
            var cancelButton = new Button { Text = "Cancel" };
            cancelButton.Click += (s, e) =>
            {
                // Null strings make the emptiness check after ShowModal return Cancel.
                form.Result = (null, null); // Result is a struct of null strings
                form.Close();
            };

            // Escape acts like Cancel and Enter acts like OK.
            form.AbortButton = cancelButton;
            form.DefaultButton = okButton;

            form.Content = new TableLayout
            {
                Rows =
                {
                    new TableRow { Cells = { panel }, ScaleHeight = true },
                    new TableRow
                    {
                        Cells = { okButton, cancelButton }
                    }
                }
            };

            // get cplanes and plane transform
            var result = form.ShowModal(RhinoEtoApp.MainWindow);

            // Covers Cancel, closing the window without a result (a default tuple of nulls), and
            // OK with either column left unchecked.
            if (string.IsNullOrEmpty(result.from) || string.IsNullOrEmpty(result.to))
                return Rhino.Commands.Result.Cancel;

            RhinoApp.WriteLine($"Selected FROM: {result.from}, TO: {result.to}");
            // When the indexer yields null, the fallback gives Plane.Unset, which the check below
            // treats as not found.
            var fromPlane = doc.NamedConstructionPlanes[doc.NamedConstructionPlanes.Find(result.from)]?.Plane ?? Plane.Unset;
            var toPlane = doc.NamedConstructionPlanes[doc.NamedConstructionPlanes.Find(result.to)]?.Plane ?? Plane.Unset;

            if (fromPlane != Plane.Unset && toPlane != Plane.Unset)
            {
                // Compute transform from source to target plane
                Transform transform = Transform.PlaneToPlane(fromPlane, toPlane);

                // Only objects already selected before the command ran are moved; lights are
                // included and grips are not.
                var selectedObjects = doc.Objects.GetSelectedObjects(true, false);
                foreach (var obj in selectedObjects)
                {
                    // Passing true deletes each original, so every object is replaced by its
                    // transformed copy instead of duplicated.
                    doc.Objects.Transform(obj, transform, true);
                }

                doc.Views.Redraw();
                RhinoApp.WriteLine("Transformed selected objects from '{0}' to '{1}'.", result.from, result.to);
            }
            else
            {
                RhinoApp.WriteLine("Failed to find one or both named CPlanes.");
            }

            // Also returns Success when a plane was not found; the message above is then the only
            // sign of it.
            return Rhino.Commands.Result.Success;
        }
    }
}
