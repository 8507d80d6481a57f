/*
 * Strips Corgi.Display. user strings from the selected objects. Each object's attributes are
 * duplicated, edited and then committed through ModifyAttributes. Objects with no such keys are
 * skipped, and the reported count includes only objects whose update succeeded.
 */
using System;
using System.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;

namespace Corgi
{
    public class ClearCorgiDisplay : Command
    {
        public override string EnglishName => "ClearCorgiDisplay";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] objects;
            var get = RhinoGet.GetMultipleObjects("Select objects", false, ObjectType.AnyObject, out objects);
            if (get != Result.Success || objects == null || objects.Length == 0) return Result.Cancel;

            int cleared = 0;
            foreach (var objRef in objects)
            {
                var source = objRef.Object();
                if (source == null) continue;
                var updated = source.Attributes.Duplicate();
                var strings = updated.GetUserStrings();
                // Checking for the prefix first means objects without display metadata cause no
                // ModifyAttributes call and are not counted.
                if (!strings.AllKeys.Any(key => key != null && key.StartsWith("Corgi.Display.", StringComparison.Ordinal)))
                    continue;
                BakeCorgiDisplay.DeleteDisplayMetadata(updated);
                if (doc.Objects.ModifyAttributes(source, updated, quiet: true))
                    cleared++;
            }
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Cleared Corgi display metadata on {cleared} object(s).");
            return cleared > 0 ? Result.Success : Result.Nothing;
        }
    }
}
