// The example host: does the host's part that Rhino does for the Corgi plug-in. It loads Corgi.dll from
// beside itself as Rhino loads a plug-in, opens the model named on its command line (a .3dm or a text
// model), passes each line of standard input to RhinoApp.RunScript (a prompt that runs out of tokens reads
// the next line), lets idle work run after each, and at the end of input lets background work land, then
// shuts the plug-in down. A dialog a command opens lists its controls by number and takes the user's next
// lines (ActOnDialog).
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
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                RhinoApp.RunScript(line, true);
                Host.Pump();
            }
            // Work a command left running in the background (Task.Run) lands through queued UI invokes: keep the
            // idle loop going until none has come for half a second.
            for (var quiet = System.Diagnostics.Stopwatch.StartNew(); quiet.ElapsedMilliseconds < 500; System.Threading.Thread.Sleep(10))
                if (Host.Pump()) quiet.Restart();
            Host.Shutdown();
            return 0;
        }

        /// <summary>The user at an open dialog: each line "n" clicks button n or checks box n, "n=value" sets control
        /// n's value; "_Enter" (or the end of input) leaves the dialog as it is.</summary>
        static void ActOnDialog(Eto.Forms.Window dialog)
        {
            var controls = dialog.Children.ToArray();
            Console.WriteLine("Dialog " + dialog.Title + ":");
            for (int i = 0; i < controls.Length; i++)
                Console.WriteLine("  " + (i + 1) + " " + controls[i].GetType().Name + " " + controls[i].GetType().GetProperty("Text")?.GetValue(controls[i]));
            string line;
            while (dialog.IsOpen && (line = Console.In.ReadLine()) != null && line.Trim() != "_Enter")
            {
                var parts = line.Trim().Split(new[] { '=' }, 2);
                if (!int.TryParse(parts[0], out var n) || n < 1 || n > controls.Length) { Console.WriteLine("No control " + parts[0]); continue; }
                if (controls[n - 1] is Eto.Forms.Button button) { button.PerformClick(); continue; }
                var property = new[] { "Checked", "Value", "SelectedIndex", "Text" }.Select(controls[n - 1].GetType().GetProperty).FirstOrDefault(p => p?.CanWrite == true);
                var type = property == null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                try { property?.SetValue(controls[n - 1], Convert.ChangeType(parts.Length > 1 ? parts[1] : "true", type, CultureInfo.InvariantCulture)); }
                catch (FormatException) { Console.WriteLine("Not a value for control " + n + ": " + parts[1]); }
            }
        }
    }
}
