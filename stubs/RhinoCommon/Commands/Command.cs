// Stand-in for RhinoCommon's commands (Rhino.Commands). The host (Rhino.Runtime.Host) creates each command
// of a plug-in and runs it by name; a SelCommand's filter is run over the document's objects, as Rhino does.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    [Flags]
    public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    public abstract class Command
    {
        PersistentSettings _settings;
        public abstract string EnglishName { get; }
        /// <summary>The result of the last command the host ran (built-in ones included).</summary>
        public static Result LastCommandResult { get; internal set; }
        public virtual string LocalName => EnglishName;
        public Guid Id => GetType().GetCustomAttributes(typeof(GuidAttribute), false).OfType<GuidAttribute>().Select(a => new Guid(a.Value)).FirstOrDefault();
        public PlugIn PlugIn { get; internal set; }
        public PersistentSettings Settings => _settings ?? (_settings = new PersistentSettings());
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal virtual Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }

    public abstract class SelCommand : Command
    {
        protected abstract bool SelFilter(RhinoObject rhObj);

        internal override Result Run(RhinoDoc doc, RunMode mode)
        {
            var rc = base.Run(doc, mode);
            if (rc != Result.Success) return rc;
            int count = 0;
            foreach (var obj in doc.Objects.GetObjectList(new ObjectEnumeratorSettings { LockedObjects = false }))
                if (obj.IsSelected(false) == 0 && SelFilter(obj) && obj.Select(true) != 0) count++;
            RhinoApp.WriteLine(count == 0 ? "No objects added to selection." : count == 1 ? "1 object added to selection." : count + " objects added to selection.");
            return Result.Success;
        }
    }
}
