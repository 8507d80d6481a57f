/*
 * Turns derived display results into real document objects. For each selected source, the output
 * of every registered provider's TryBuild is gathered. Each piece is added with a copy of the
 * source's attributes, minus its Corgi.Display. user strings, and the source can then be deleted.
 * A source's parts are added all-or-nothing: if one add fails, the parts already added for that
 * source are removed. The ReplaceInput choice is read from the plugin settings and written back,
 * so the last answer becomes the next default.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using System;
using System.Collections.Generic;

namespace Corgi
{
    public class BakeCorgiDisplay : Command
    {
        /// <summary>
        /// Settings key that holds the last ReplaceInput answer; it falls back to true when the key
        /// is absent.
        /// </summary>
        private const string ReplaceInputSetting = "BakeCorgiDisplayReplaceInput";

        public override string EnglishName => "BakeCorgiDisplay";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] selected;
            var get = RhinoGet.GetMultipleObjects("Select derived-display sources", false, ObjectType.AnyObject, out selected);
            if (get != Result.Success || selected == null || selected.Length == 0) return Result.Cancel;

            var replaceInput = Settings.GetBool(ReplaceInputSetting, true);
            var replaceToggle = new OptionToggle(replaceInput, "No", "Yes");
            var options = new GetOption();
            options.SetCommandPrompt("Bake options");
            options.AddOptionToggle("ReplaceInput", ref replaceToggle);
            options.AcceptNothing(true);
            options.AcceptEnterWhenDone(true);
            // Get is called only once. Pressing Enter or clicking the toggle ends the prompt, and
            // only Cancel aborts; the toggle's value at that moment is the one used.
            var optionResult = options.Get();
            if (optionResult == GetResult.Cancel) return Result.Cancel;
            replaceInput = replaceToggle.CurrentValue;
            Settings.SetBool(ReplaceInputSetting, replaceInput);

            int added = 0;
            foreach (var objRef in selected)
            {
                var source = objRef.Object();
                if (source == null) continue;
                var geometry = new List<GeometryBase>();
                foreach (var provider in DerivedDisplaySystem.GetProviders())
                {
                    if (!provider.TryBuild(doc, source, out var result)) continue;
                    geometry.AddRange(result.Geometry);
                }

                // Bake all derived parts together: either every derived object
                // lands and (optionally) the source is deleted, or everything is
                // rolled back and the source is left intact.
                var added_ids = new List<Guid>();
                // An empty parts list starts out as failed. A source that no provider can build is
                // therefore skipped and never deleted.
                bool allAdded = geometry.Count > 0;
                foreach (var result in geometry)
                {
                    var baked = source.Attributes.Duplicate();
                    DeleteDisplayMetadata(baked);
                    var id = doc.Objects.Add(result, baked);
                    if (id == Guid.Empty) { allAdded = false; break; }
                    added_ids.Add(id);
                }

                if (!allAdded)
                {
                    foreach (var id in added_ids) doc.Objects.Delete(id, true);
                    continue;
                }

                // Example: two sources that yield 2 and 0 parts give added = 2, and with
                // ReplaceInput on only the first source is removed.
                added += added_ids.Count;
                if (replaceInput) doc.Objects.Delete(source, true);
            }
            doc.Views.Redraw();
            RhinoApp.WriteLine($"Baked {added} derived object(s).");
            // Returns Nothing, not Cancel, when the selection produced no baked objects.
            return added > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>
        /// Removes every user string whose key starts with Corgi.Display., compared ordinally and
        /// case-sensitively; keys without the prefix stay. ClearCorgiDisplay reuses this method.
        /// </summary>
        internal static void DeleteDisplayMetadata(ObjectAttributes attributes)
        {
            var strings = attributes.GetUserStrings();
            foreach (var key in strings.AllKeys)
                if (key != null && key.StartsWith("Corgi.Display.", StringComparison.Ordinal))
                    attributes.DeleteUserString(key);
        }
    }
}
