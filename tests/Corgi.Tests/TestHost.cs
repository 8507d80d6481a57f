using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Corgi.Tests
{
    /// <summary>
    /// Loads Corgi through the example host's loader once, starts each test on a new document with the
    /// command line captured, and runs jobs by their macros as a user types them.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// This is static because xUnit builds a new instance for every test, and the plug-in must
        /// be loaded only once per process.
        /// </summary>
        static bool _loaded;
        /// <summary>
        /// It is taken before the redirect so that Dispose can restore the console.
        /// </summary>
        readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Output = new StringWriter();
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "corgi-tests", Guid.NewGuid().ToString("N"));

        protected HostTest()
        {
            Console.SetOut(Output);
            if (!_loaded) { Host.LoadPlugIn(typeof(CorgiPlugin).Assembly); _loaded = true; }
            // These hooks are static and outlive a test, so one test's handlers must not reach the
            // next.
            Host.ReadMoreInput = null;
            Eto.Forms.Window.ModalShown = null;
            Directory.CreateDirectory(Dir);
            // Every test starts on a new document, which is what lets the fixed ids repeat.
            RhinoApp.RunScript("_-New", false);
        }

        protected static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>Runs a macro as typed on the command line, lets idle work run, returns what it printed.</summary>
        protected string Run(string macro)
        {
            // Output grows for the whole test, so only the text after this offset belongs to this
            // macro.
            var start = Output.ToString().Length;
            RhinoApp.RunScript(macro, false);
            // Queued idle work, such as an AsyncInvoke, runs here before the output is read.
            Host.Pump();
            return Output.ToString().Substring(start);
        }

        /// <summary>Writes a text model (one record a line) and opens it as the active document.</summary>
        protected RhinoDoc Open(string model, string fileName = "model.txt")
        {
            var path = Path.Combine(Dir, fileName);
            File.WriteAllText(path, model);
            Run("_-Open \"" + path + "\"");
            return Doc;
        }

        protected string PathIn(string fileName) => Path.Combine(Dir, fileName);

        /// <summary>Acts as the user on a control event that has no setter to raise it (a double-click, a lost focus).</summary>
        protected static void Raise(object control, string eventName)
        {
            for (var type = control.GetType(); type != null; type = type.BaseType)
            {
                // A field-like event is stored in a private field of the class declaring it, so
                // the walk climbs the base types.
                var field = type.GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null) continue;
                (field.GetValue(control) as Delegate)?.DynamicInvoke(control, Activator.CreateInstance(field.FieldType.GetGenericArguments().FirstOrDefault() ?? typeof(EventArgs)));
                return;
            }
            throw new ArgumentException("No event " + eventName);
        }

        public void Dispose()
        {
            Eto.Forms.Window.ModalShown = null;
            Console.SetOut(_console);
            // A file still in use must not fail the test on cleanup.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
