/*
 * Sets the isocurve wire density of each selected object to -1 and then redraws once. For block
 * instances the same change is applied to every object in the block definition, and nested
 * instances are handled by recursion.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using System;

namespace Corgi
{
    public class IsocurvesOff : Command
    {
        public IsocurvesOff()
        {
            Instance = this;
        }

        public static IsocurvesOff Instance { get; private set; }

        public override string EnglishName
        {
            get { return "IsocurvesOff"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("The {0} command will turn off isocurve display.", EnglishName);

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select objects");
            go.ReferenceObjectSelect = true;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GeometryFilter = ObjectType.AnyObject;
            // At least one object is required. Any object type can be picked, including reference
            // objects and whole groups.
            go.GetMultiple(1, 0);

            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            ObjRef[] obs = go.Objects();
            foreach ( var ob in obs)
            {
                var rh = ob.Object();
                wireDensityOff(doc, rh);
            }
            doc.Views.Redraw();
            return Result.Success;
        }

        bool wireDensityOff(RhinoDoc doc, RhinoObject obj)
        {
            // Changes the live attributes and commits them straight away. The method returns true
            // in every case.
            obj.Attributes.WireDensity = -1;
            obj.CommitChanges();
            if (obj.ObjectType == ObjectType.InstanceReference)
            {
                var iref = obj.Geometry as InstanceReferenceGeometry;
                // The definition is found through the instance's parent definition id.
                Guid id = iref.ParentIdefId;
                InstanceDefinition idef = doc.InstanceDefinitions.FindId(id);
                RhinoObject[] defObjs = idef.GetObjects();
                for (int i=0;i<defObjs.Length;i++)
                {
                    wireDensityOff(doc, defObjs[i]);
                }
            }
            return true;
        }
    }
}
