/*
 * Hides the top-level ancestor layer of a selected object when that object sits on a reference
 * layer. The loop climbs ParentLayerId links until one is Guid.Empty, then turns off the last
 * layer it reached. For an object on a non-reference layer, no layer is changed and the command
 * still reports success.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Controls;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using Rhino.UI;
using Rhino.FileIO;
using Rhino.DocObjects.Tables;
using Rhino.Render.Fields;
using Rhino.Render.Utilities;
using System.Drawing.Imaging;

namespace RhinoCommands
{
    public class LayerHideAttached : Command
    {
        static LayerHideAttached _instance;
        public LayerHideAttached()
        {
            _instance = this;
        }

        ///<summary>The only instance of the LayerHideAttached command.</summary>
        public static LayerHideAttached Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "LayerHideAttached";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Rhino.DocObjects.ObjRef objRef;
            var rc = RhinoGet.GetOneObject("Select object", true, ObjectType.AnyObject, out objRef);
            if (rc != Result.Success) return rc;

            var rh_object = objRef.Object();
            if (rh_object == null)
                return Result.Failure;

            var attibs = rh_object.Attributes;
            var index = attibs.LayerIndex;
            var childLayer = doc.Layers[index];
            // Only reference layers are handled; for any other layer nothing further happens.
            if (childLayer.IsReference)
            {
                Guid reference_id = childLayer.Id;
                Guid parentLayerId = getParent(childLayer);
                // Example: for an object on reference layer C, nested as A > B > C, the loop
                // climbs from C to B to A; A has no parent, so A is hidden.
                while (parentLayerId != Guid.Empty)
                {
                    reference_id = parentLayerId;
                    childLayer = doc.Layers.FindId(reference_id);
                    parentLayerId = getParent(childLayer);
                }
                var ParentLayer = doc.Layers.FindId(reference_id);
                ParentLayer.IsVisible = false;

            }

            return Result.Success;
        }
        /// <summary>
        /// Returns the parent's id, which is Guid.Empty for a top-level layer and so ends the
        /// climb.
        /// </summary>
        private Guid getParent(Layer childLayer)
        {
            return childLayer.ParentLayerId;
        }
    }
}
