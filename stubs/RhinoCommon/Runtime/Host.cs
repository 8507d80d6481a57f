// Part of the Rhino host stand-in (not a RhinoCommon API): what Rhino itself does around a plug-in. It loads
// a plug-in assembly as Rhino does, runs macros typed on the command line (the first token names a command,
// a leading "_" is dropped and a leading "-" means scripted; the other tokens answer its prompts), holds the
// built-in commands that Corgi's own scripts use, and pumps idle work. The example host and the tests use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
    public static class Host
    {
        static Queue<string> _tokens = new Queue<string>();
        static readonly Dictionary<string, Func<RhinoDoc, RunMode, Result>> BuiltIns = new Dictionary<string, Func<RhinoDoc, RunMode, Result>>(StringComparer.OrdinalIgnoreCase)
        {
            ["New"] = (doc, mode) => { TakeToken("None"); RhinoDoc.NewActive(); return Result.Success; },
            ["Open"] = (doc, mode) => { var path = NextToken(); return path != null && RhinoDoc.OpenActive(path) ? Result.Success : Result.Failure; },
            ["Save"] = (doc, mode) =>
            {
                var path = NextToken();
                if (path == null || !doc.Write3dmFile(path, new FileIO.FileWriteOptions())) return Result.Failure;
                doc.Path = Path.GetFullPath(path);
                doc.Modified = false;
                RhinoApp.WriteLine("Saved " + doc.Path);
                return Result.Success;
            },
            // -Worksession _Open <file.rws>: attaches the reference models the file lists (one path a line).
            ["Worksession"] = (doc, mode) =>
            {
                if (!string.Equals(NextToken()?.TrimStart('_'), "Open", StringComparison.OrdinalIgnoreCase)) { RhinoApp.WriteLine("-Worksession: only _Open <path> is known"); return Result.Failure; }
                var path = NextToken();
                return path != null && doc.Worksession.Open(doc, path) ? Result.Success : Result.Failure;
            },
        };

        /// <summary>Where more tokens come from when a prompt finds none left (the example host reads standard input).</summary>
        public static Func<string> ReadMoreInput { get; set; }

        /// <summary>Loads a plug-in as Rhino does: creates its PlugIn and every public command, then calls OnLoad.</summary>
        public static PlugIn LoadPlugIn(Assembly assembly)
        {
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.NewActive();
            var type = assembly.GetTypes().Single(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            var plugin = (PlugIn)Activator.CreateInstance(type);
            foreach (var t in assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract && typeof(Command).IsAssignableFrom(t)))
            {
                var command = (Command)Activator.CreateInstance(t);
                command.PlugIn = plugin;
                plugin.Commands.Add(command);
            }
            PlugIn.Loaded.Add(plugin);
            string error = null;
            if (plugin.LoadTime == PlugInLoadTime.AtStartup && plugin.CallOnLoad(ref error) != LoadReturnCode.Success)
                throw new InvalidOperationException("OnLoad failed: " + error);
            return plugin;
        }

        /// <summary>Calls each loaded plug-in's OnShutdown, as Rhino does when it exits.</summary>
        public static void Shutdown()
        {
            foreach (var plugin in PlugIn.Loaded.ToArray()) plugin.CallOnShutdown();
            PlugIn.Loaded.Clear();
        }

        /// <summary>Runs the idle handlers and queued UI work, as Rhino's idle loop does; true when queued work ran.</summary>
        public static bool Pump()
        {
            bool ran = false;
            for (int round = 0; round < 100; round++)
            {
                bool any = Eto.Forms.Application.Instance.RunPending();
                RhinoApp.RaiseIdle();
                ran |= any;
                if (!any) break;
            }
            return ran;
        }

        internal static bool RunMacro(string macro, bool echo)
        {
            var saved = _tokens;
            _tokens = new Queue<string>(FileIO.ModelText.Tokenize(macro ?? ""));
            try
            {
                bool ok = true;
                while (_tokens.Count > 0)
                {
                    var name = _tokens.Dequeue();
                    if (string.Equals(name.TrimStart('_'), "Enter", StringComparison.OrdinalIgnoreCase)) continue; // Enter with no command running does nothing
                    ok &= RunCommand(name, echo) == Result.Success;
                }
                return ok;
            }
            finally { _tokens = saved; }
        }

        static Result RunCommand(string token, bool echo)
        {
            var name = token.TrimStart('_');
            var mode = RunMode.Interactive;
            if (name.StartsWith("-")) { mode = RunMode.Scripted; name = name.Substring(1).TrimStart('_'); }
            var doc = RhinoDoc.ActiveDoc;
            if (echo) RhinoApp.WriteLine("Command: " + token);
            var command = PlugIn.Loaded.SelectMany(p => p.Commands).FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command != null)
            {
                // As RhinoCommon does, an exception a command throws is reported and the command fails.
                try { return command.Run(doc, mode); }
                catch (Exception ex) { RhinoApp.WriteLine("Exception in " + command.EnglishName + ": " + ex.GetType().FullName + ": " + ex.Message); return Result.Failure; }
            }
            if (BuiltIns.TryGetValue(name, out var builtIn)) return builtIn(doc, mode);
            RhinoApp.WriteLine("Unknown command: " + token);
            return Result.UnknownCommand;
        }

        /// <summary>Takes the next token when it is the given option name (a leading "_" ignored).</summary>
        static bool TakeToken(string option)
        {
            if (_tokens.Count == 0 || !string.Equals(_tokens.Peek().TrimStart('_'), option, StringComparison.OrdinalIgnoreCase)) return false;
            _tokens.Dequeue();
            return true;
        }

        /// <summary>The next token that answers a prompt, or null when there is none.</summary>
        internal static string NextToken()
        {
            if (_tokens.Count == 0 && ReadMoreInput != null)
            {
                var line = ReadMoreInput();
                if (line != null) foreach (var t in FileIO.ModelText.Tokenize(line)) _tokens.Enqueue(t);
            }
            return _tokens.Count > 0 ? _tokens.Dequeue() : null;
        }
    }
}
