/*
 * Selects every instance of the block definitions behind the picked block instances. The picks are
 * reduced to a list of distinct definition ids. Each definition's references are then fetched and
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace RhinoCommands
{
    public class SelSameBlock : Command
    {
        public SelSameBlock()
        {
            Instance = this;
        }

        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed command.
        /// </summary>
        public static SelSameBlock Instance { get; private set; }

        public override string EnglishName => "SelSameBlock";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select blocks");
            go.ReferenceObjectSelect = true;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GeometryFilter = ObjectType.InstanceReference;
            // Group selection is on, so picking one member of a group also brings in the group's
            // other block instances.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();


            var guidList = new List<Guid>();

            for (int i = 0; i < go.ObjectCount; i++)
            {
                var rhObj = go.Object(i).Object();
                if (rhObj != null)
                {
                    var instRef = go.Object(i).Object().Geometry as InstanceReferenceGeometry;
                    Guid guid = instRef.ParentIdefId;
                    // The Contains check keeps each definition once; for example, three picks of
                    // two different blocks give two ids.
                    if (!guidList.Contains(guid))
                    {
                        guidList.Add(guid);
                    }
                }

            }

            for (int i = 0; i < guidList.Count; i++)
            {
                var iBlock = doc.InstanceDefinitions.FindId(guidList[i]);
                // The argument 1 asks for both top-level and nested references in the active
                // document.
                var objref = iBlock.GetReferences(1);
                for (int j = 0; j < objref.Length; j++)
                {
                    // References are selected in place, and the Redraw below shows them.
                    objref[j].Select(true);
                }
            }

            doc.Views.Redraw();
            return Result.Success;
        }  

    }

}
