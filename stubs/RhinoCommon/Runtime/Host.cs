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
            ["CopyToClipboard"] = (doc, mode) =>
            {
                var go = new Input.Custom.GetObject();
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success) return go.CommandResult();
                Clipboard.Clear();
                Clipboard.AddRange(go.Objects().Select(o => FileIO.ModelText.ObjectText(o.Object())));
                return Result.Success;
            },
            ["Paste"] = (doc, mode) =>
            {
                if (Clipboard.Count == 0) { RhinoApp.WriteLine("Nothing to paste."); return Result.Nothing; }
                doc.Objects.UnselectAll();
                foreach (var record in Clipboard)
                {
                    var args = FileIO.ModelText.Parse(record);
                    var attributes = FileIO.ModelText.ReadAttributes(doc, args);
                    attributes.ObjectId = Guid.Empty;
                    doc.Objects.Select(doc.Objects.Add(FileIO.ModelText.GeometryParsers[args.Kind](args), attributes));
                }
                return Result.Success;
            },
            ["Move"] = (doc, mode) => TransformObjects(doc, 2, p => Geometry.Transform.Translation(p[1] - p[0])),
            ["Scale1D"] = (doc, mode) => TransformObjects(doc, 3, p =>
            {
                var axis = p[1] - p[0];
                return Geometry.Transform.Scale(new Geometry.Plane(p[0], axis), 1, 1, (p[2] - p[0]) * axis / axis.SquareLength);
            }),
            // -Worksession _Open <file.rws>: attaches the reference models the file lists (one path a line).
            ["Worksession"] = (doc, mode) =>
            {
                if (!string.Equals(NextToken()?.TrimStart('_'), "Open", StringComparison.OrdinalIgnoreCase)) { RhinoApp.WriteLine("-Worksession: only _Open <path> is known"); return Result.Failure; }
                var path = NextToken();
                return path != null && doc.Worksession.Open(doc, path) ? Result.Success : Result.Failure;
            },
            // Render, -SaveRenderWindowAs <path>, CloseRenderWindow: rendering is plain; the render window holds a blank
            // image of the active view's size, saved as a PNG (a JPEG or BMP by the path's extension).
            ["Render"] = (doc, mode) => { RenderWindow?.Dispose(); RenderWindow = doc.Views.ActiveView.CaptureToBitmap(); return Result.Success; },
            ["SaveRenderWindowAs"] = (doc, mode) =>
            {
                var path = NextToken();
                if (RenderWindow == null) { RhinoApp.WriteLine("No render window is open."); return Result.Failure; }
                if (path == null || path.TrimStart('_').Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return Result.Cancel;
                var extension = Path.GetExtension(path).ToLowerInvariant();
                RenderWindow.Save(path, extension == ".jpg" || extension == ".jpeg" ? System.Drawing.Imaging.ImageFormat.Jpeg
                    : extension == ".bmp" ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Png);
                return Result.Success;
            },
            ["CloseRenderWindow"] = (doc, mode) => { RenderWindow?.Dispose(); RenderWindow = null; return Result.Success; },
        };

        static System.Drawing.Bitmap RenderWindow;

        /// <summary>The host's clipboard: the text records of the objects copied to it.</summary>
        static readonly List<string> Clipboard = new List<string>();
        static readonly Stack<Queue<string>> OuterTokens = new Stack<Queue<string>>();

        /// <summary>The host commands that transform objects: the objects (selected, or ids up to _Enter), then points
        /// ("x,y,z" on the active construction plane, "wx,y,z" in world coordinates) that give the transform.</summary>
        static Result TransformObjects(RhinoDoc doc, int pointCount, Func<Geometry.Point3d[], Geometry.Transform> xform)
        {
            var go = new Input.Custom.GetObject();
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();
            var points = new Geometry.Point3d[pointCount];
            var cplane = doc.Views.ActiveView.ActiveViewport.ConstructionPlane();
            for (int i = 0; i < pointCount; i++)
            {
                var token = NextToken();
                var xyz = token?.TrimStart('w', 'W').Split(',');
                if (xyz?.Length != 3 || !xyz.All(v => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)))
                    return Result.Cancel;
                var p = FileIO.ModelText.ParsePoint(token.TrimStart('w', 'W'));
                points[i] = char.ToLowerInvariant(token[0]) == 'w' ? p : cplane.PointAt(p.X, p.Y, p.Z);
            }
            var t = xform(points);
            foreach (var o in go.Objects()) doc.Objects.Transform(o, t, true);
            return Result.Success;
        }

        /// <summary>While a command waits with a mouse callback enabled, the user acts: the next token is a mouse action
        /// (Rhino.UI.MouseCallback) or Escape, as the end of input is.</summary>
        internal static void WaitForUser()
        {
            var token = NextToken();
            if (token == null || string.Equals(token.TrimStart('_'), "Escape", StringComparison.OrdinalIgnoreCase)) RhinoApp.RaiseEscapeKeyPressed();
            else if (!UI.MouseCallback.Act(token)) RhinoApp.WriteLine("Not a mouse action: " + token);
        }

        /// <summary>Where more tokens come from when a prompt finds none left (the example host reads standard input).</summary>
        public static Func<string> ReadMoreInput { get; set; }

        /// <summary>Loads a plug-in as Rhino does: creates its PlugIn and every public command, then calls OnLoad.</summary>
        public static PlugIn LoadPlugIn(Assembly assembly)
        {
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.NewActive();
            Eto.Forms.SelectFolderDialog.Answer = folder =>
            {
                var token = NextToken();
                return token == null || token.TrimStart('_').Equals("Cancel", StringComparison.OrdinalIgnoreCase) ? null
                    : token.TrimStart('_').Equals("Enter", StringComparison.OrdinalIgnoreCase) ? folder : token;
            };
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
            OuterTokens.Push(saved);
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
            finally { _tokens = saved; OuterTokens.Pop(); }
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
                try { return Command.LastCommandResult = command.Run(doc, mode); }
                catch (Exception ex) { RhinoApp.WriteLine("Exception in " + command.EnglishName + ": " + ex.GetType().FullName + ": " + ex.Message); return Command.LastCommandResult = Result.Failure; }
            }
            if (BuiltIns.TryGetValue(name, out var builtIn)) return Command.LastCommandResult = builtIn(doc, mode);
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
            var token = _tokens.Count > 0 ? _tokens.Dequeue() : null;
            if (token == null || !string.Equals(token.TrimStart('_'), "Pause", StringComparison.OrdinalIgnoreCase)) return token;
            // a script's "_Pause": the user answers, from the input that ran the script
            var script = _tokens;
            _tokens = OuterTokens.Count > 0 ? OuterTokens.Peek() : new Queue<string>();
            try { return NextToken(); }
            finally { _tokens = script; }
        }
    }
}
