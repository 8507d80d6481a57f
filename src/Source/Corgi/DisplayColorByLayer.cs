/*
 * Sets the selected objects' display color source to By Layer. For block instances, the same
 * change is applied to every object in the block's definition, down through nested blocks.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace Corgi
{
    /// <summary>
    /// Changes display color to "By Layer".
    /// </summary>
    public class DisplayColorByLayer : Command
    {
        ///<summary>The only instance of the DisplayColorByLayer command.</summary>
        public static DisplayColorByLayer Instance { get; private set; }

        public DisplayColorByLayer()
        {
            Instance = this;
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName
        {
            get { return "DisplayColorByLayer"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("The {0} command will change to display color By Layer inside nested blocks.", EnglishName);

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select objects");
            go.EnablePreSelect(true, false);
            go.ReferenceObjectSelect = true;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GeometryFilter = ObjectType.AnyObject;
            // Minimum 1 and maximum 0 let the user pick any number of objects. Preselected,
            // reference and grouped objects are all accepted.
            go.GetMultiple(1, 0); //min is at least 1

            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            ObjRef[] rh_objrefs = go.Objects();

            for (int i = 0; i < rh_objrefs.Length; i++)
            {
                var obj = rh_objrefs[i].Object();
                displayColorByLayer(doc, obj);
            }

            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Changes the object's own attributes and commits them, then recurses into the instance
        /// definition's objects. Definition objects are shared, so every instance of that block
        /// shows the change. Always returns true.
        /// </summary>
        bool displayColorByLayer(RhinoDoc doc, RhinoObject obj)
        {
            obj.Attributes.ColorSource = ObjectColorSource.ColorFromLayer;
            obj.CommitChanges();
            if(obj.ObjectType == ObjectType.InstanceReference)
            {
                var instRef = obj.Geometry as Rhino.Geometry.InstanceReferenceGeometry;
                // Any instance reference found among the definition objects is followed in turn,
                // so blocks nested at any depth are reached.
                var instDef = doc.InstanceDefinitions.FindId(instRef.ParentIdefId);
                var instObjs = instDef.GetObjects();
                for (int i = 0; i < instObjs.Length; i++)
                {
                    displayColorByLayer(doc, instObjs[i]);
                }
            }
            return true;
        }
    }
}
