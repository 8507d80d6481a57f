// The example host: does the host's part that Rhino does for the Corgi plug-in. It loads Corgi.dll from
// beside itself as Rhino loads a plug-in, opens the model named on its command line (a .3dm or a text
// model), passes each line of standard input to RhinoApp.RunScript (a prompt that runs out of tokens reads
// the next line), lets idle work run after each, and at the end of input lets background work land, then
// shuts the plug-in down.
using System;
using System.IO;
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
    }
}
