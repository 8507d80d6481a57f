/*
 * Selects every object that shares a layer with any picked object. The distinct layer indices of
 * the picks are gathered, and all objects on those layers are selected directly. Their ids are
 * also queued into Corgi_HiddenSelectByID.SelObjects before that command is run by script.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace RhinoCommands
{
    public class SelObjectsOnLayer : Command
    {
        static SelObjectsOnLayer _instance;
        public SelObjectsOnLayer()
        {
            _instance = this;
        }

        ///<summary>The only instance of the SelObjectsOnLayer command.</summary>
        public static SelObjectsOnLayer Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "SelObjectsOnLayer";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select objects");
            go.EnablePreSelect(true, true);
            go.ReferenceObjectSelect = true;
            // Sub-objects may be picked, but the layer is read from each pick's owning object.
            go.SubObjectSelect = true;
            go.GroupSelect = false;

            go.GeometryFilter = ObjectType.AnyObject;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();


            // A set is used so each layer is searched once, however many picks share it.
            var hSetlayerIndex = new HashSet<int>();
            foreach (var obj in go.Objects())
            {
                var layer = obj.Object().Attributes.LayerIndex;
                if (!hSetlayerIndex.Contains(layer))
                {
                    hSetlayerIndex.Add(layer);
                }
            }
            // The first pass selects the objects directly; a layer for which FindByLayer returns
            // null or nothing is skipped.
            foreach (var item in hSetlayerIndex)
            {
                RhinoObject[] objs = doc.Objects.FindByLayer(doc.Layers[item]);
                if (objs == null || objs.Length < 1)
                {
                    
                }
                else
                {
                    // select all the objects we found
                    for (int i = 0; i < objs.Length; i++)
                        objs[i].Select(true);
                }
            }
            // The second pass repeats the layer search to collect ids. An object has a single
            // layer index and each layer is visited once, so no id repeats.
            List<Guid> guids = new List<Guid>();
            foreach (var item in hSetlayerIndex)
            {
                RhinoObject[] objs = doc.Objects.FindByLayer(doc.Layers[item]);
                if (objs == null || objs.Length < 1)
                {

                }
                else
                {
                    foreach (var ob in objs)
                    {
                        guids.Add(ob.Id);
                    }

                }
            }

            // The queue is filled before the script runs; the false argument keeps the script text
            // from being echoed.
            Corgi_HiddenSelectByID.SelObjects = new ConcurrentQueue<Guid>(guids);
            RhinoApp.RunScript("Corgi_HiddenSelectByID", false);

            // Redraws so the new selection shows.
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
