// The example host: does the host's part that Rhino does for the Corgi plug-in. It loads Corgi.dll from
// beside itself as Rhino loads a plug-in, opens the model named on its command line (a .3dm or a text
// model), passes each line of standard input to RhinoApp.RunScript (a prompt that runs out of tokens reads
// the next line), lets idle work run after each, and at the end of input lets background work land, then
// shuts the plug-in down. A dialog a command opens lists its controls by number and takes the user's next
// lines (ActOnDialog); so does a panel a line opens (letting background work land before it is listed and after
// each line), and what its grids show and its clipboard copies is printed.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Runtime;

namespace RhinoHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var pluginPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Corgi.dll");
            Host.LoadPlugIn(Assembly.LoadFrom(pluginPath));
            Host.ReadMoreInput = Console.In.ReadLine;
            Eto.Forms.Window.ModalShown = ActOnDialog;
            if (args.Length > 0 && !RhinoApp.RunScript("_-Open \"" + args[0] + "\"", false)) return 1;
            Host.Pump();
            string line;
            while ((line = Pending ?? Console.In.ReadLine()) != null)
            {
                Pending = null;
                if (line.Trim().Length == 0) continue;
                var panels = Rhino.UI.Panels.GetOpenPanelIds();
                RhinoApp.RunScript(line, true);
                Host.Pump();
                foreach (var id in Rhino.UI.Panels.GetOpenPanelIds().Except(panels))
                    if (Rhino.UI.Panels.GetPanel(id, RhinoDoc.ActiveDoc.RuntimeSerialNumber) is Eto.Forms.Container panel)
                        ActOn(panel, "Panel " + panel.GetType().Name, () => true, LetWorkLand);
            }
            LetWorkLand();
            Host.Shutdown();
            return 0;
        }

        /// <summary>Work a command left running in the background (Task.Run) lands through queued UI invokes: keeps the
        /// idle loop going until none has come for half a second.</summary>
        static void LetWorkLand()
        {
            for (var quiet = System.Diagnostics.Stopwatch.StartNew(); quiet.ElapsedMilliseconds < 500; System.Threading.Thread.Sleep(10))
                if (Host.Pump()) quiet.Restart();
        }

        /// <summary>A line the user typed at a dialog that was not for it: it leaves the dialog and runs as the next command.</summary>
        static string Pending;

        /// <summary>The user at an open dialog: each line "n" clicks button n, checks box n or double-clicks list n,
        /// "n=value" sets control n's value (a list's item by its text); "_Enter" (or the end of input, or a line that
        /// is not for the dialog) leaves the dialog as it is.</summary>
        static void ActOnDialog(Eto.Forms.Window dialog) => ActOn(dialog, "Dialog " + dialog.Title, () => dialog.IsOpen);

        /// <summary>As ActOnDialog; "n=id" on a grid clicks the header of its column of that id, "n=#k" selects its row k.
        /// Idle work (a panel's) runs before the controls are listed and after each line; then a grid's rows and new
        /// clipboard text are printed.</summary>
        static void ActOn(Eto.Forms.Container container, string heading, Func<bool> isOpen, Action idle = null)
        {
            idle?.Invoke();
            var controls = container.Children.ToArray();
            var clipboard = new Eto.Forms.Clipboard().Text;
            Console.WriteLine(heading + ":");
            for (int i = 0; i < controls.Length; i++)
                Console.WriteLine("  " + (i + 1) + " " + controls[i].GetType().Name + " " + controls[i].GetType().GetProperty("Text")?.GetValue(controls[i]));
            ShowGrids(controls);
            string line;
            while (isOpen() && (line = Console.In.ReadLine()) != null && line.Trim() != "_Enter")
            {
                var parts = line.Trim().Split(new[] { '=' }, 2);
                if (!int.TryParse(parts[0], out var n) || n < 1 || n > controls.Length) { Pending = line; break; }
                if (controls[n - 1] is Eto.Forms.Button button) button.PerformClick();
                else if (controls[n - 1] is Eto.Forms.ListBox list)
                {
                    if (parts.Length > 1) list.SelectedIndex = list.DataStore.Select(item => item?.ToString()).ToList().IndexOf(parts[1]);
                    else Raise(list, "MouseDoubleClick", new Eto.Forms.MouseEventArgs());
                }
                else if (controls[n - 1] is Eto.Forms.GridView grid)
                {
                    var column = grid.Columns.FirstOrDefault(c => c.ID == (parts.Length > 1 ? parts[1] : null));
                    var click = typeof(Eto.Forms.GridView).GetField("ColumnHeaderClick", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(grid) as Delegate;
                    var row = parts.Length > 1 && parts[1].StartsWith("#") && int.TryParse(parts[1].Substring(1), out var k) ? k : 0;
                    if (row >= 1 && row <= grid.DataStore.Count()) grid.SelectedRow = row - 1;
                    else if (column == null) Console.WriteLine((row != 0 ? "No row " : "No column ") + (parts.Length > 1 ? parts[1] : ""));
                    else click?.DynamicInvoke(grid, new Eto.Forms.GridColumnEventArgs(column));
                }
                else SetValue(controls[n - 1], n, parts);
                idle?.Invoke();
                ShowGrids(controls);
                if (new Eto.Forms.Clipboard().Text != clipboard) Console.WriteLine(("Clipboard:" + Environment.NewLine + (clipboard = new Eto.Forms.Clipboard().Text)).TrimEnd('\r', '\n'));
            }
        }

        static void ShowGrids(Eto.Forms.Control[] controls)
        {
            foreach (var grid in controls.OfType<Eto.Forms.GridView>())
            {
                Console.WriteLine("  " + (Array.IndexOf(controls, grid) + 1) + " | " + string.Join(" | ", grid.Columns.Select(c => c.HeaderText)));
                foreach (var row in grid.DataStore)
                    Console.WriteLine("    " + (grid.SelectedItem == row ? "*" : "") + "| " + string.Join(" | ", grid.Columns.Select(c => (c.DataCell as Eto.Forms.TextBoxCell)?.Binding?.GetValue(row))));
            }
        }

        static void SetValue(Eto.Forms.Control control, int n, string[] parts)
        {
            var property = new[] { "Checked", "Value", "SelectedIndex", "Text" }.Select(control.GetType().GetProperty).FirstOrDefault(p => p?.CanWrite == true);
            var type = property == null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            try { property?.SetValue(control, Convert.ChangeType(parts.Length > 1 ? parts[1] : "true", type, CultureInfo.InvariantCulture)); }
            catch (FormatException) { Console.WriteLine("Not a value for control " + n + ": " + parts[1]); return; }
            // The user leaves the box they typed in.
            if (control is Eto.Forms.TextBox) Raise(control, "LostFocus", EventArgs.Empty);
        }

        /// <summary>Raises a control's event as the user's action would.</summary>
        static void Raise(Eto.Forms.Control control, string name, EventArgs args) =>
            (typeof(Eto.Forms.Control).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control) as Delegate)?.DynamicInvoke(control, args);
    }
}
