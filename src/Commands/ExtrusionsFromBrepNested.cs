/*
 * A Rhino command that replaces selected solid Breps, including those inside block definitions,
 * with lighter capped Extrusion objects when an equivalent extrusion can be found. RunCommand
 * walks the selection and sends each Brep through the splitting overload of extrusionFromBrep,
 * which breaks it into connected pieces and hands each piece to the geometric test overload. Block
 * instances go to extrusionFromBlock instead, which rewrites the shared definition in place and
 * recurses into nested blocks. The escapeKey flag, set by an event handler, and the checkedBlocks
 * set are shared state that RunCommand resets at the start of every run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Rhino.Geometry;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System.Linq;

namespace Corgi
{
    public class ExtrusionsFromBrepNested : Command
    {
        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed command object.
        /// </summary>
        static public ExtrusionsFromBrepNested Instance { get; private set; }

        /// <summary>
        /// Written by the Escape handler while the command runs; the selection loop and the face
        /// scan in extrusionFromBrep poll it to stop early.
        /// </summary>
        bool escapeKey;

        public ExtrusionsFromBrepNested()
        {
            Instance = this;
        }

        public override string EnglishName => "ExtrusionsFromBrepNested";

        /// <summary>
        /// Ids of instance definitions already rewritten during this run, so a definition used by
        /// many instances or nested in several blocks is converted only once.
        /// </summary>
        private HashSet<System.Guid> checkedBlocks;

        /// <summary>
        /// Subscribed only for the duration of RunCommand; besides raising the flag it hides the
        /// progress meter right away.
        /// </summary>
        private void RhinoApp_EscapeKeyPressed(object sender, EventArgs e)
        {
            escapeKey = true;
            Rhino.UI.StatusBar.HideProgressMeter();
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Cleared before subscribing so an Escape from a previous run cannot abort this one.
            escapeKey = false;
            Rhino.RhinoApp.EscapeKeyPressed += RhinoApp_EscapeKeyPressed;

            try
            {
                RhinoApp.WriteLine("replace Breps with Extrusions");

                // The display choice is persisted in the plug-in settings and offered as the
                // default next time.
                bool display = Settings.GetBool("ExtrusionsFromBrepNestedDisplay", true);
                RhinoGet.GetBool("display", true, "No", "Yes", ref display);
                Settings.SetBool("ExtrusionsFromBrepNestedDisplay", display);
                GetObject go = new GetObject();
                go.SetCommandPrompt("Select objects");
                go.ReferenceObjectSelect = true;
                go.SubObjectSelect = false;
                go.GroupSelect = true;
                // Only Breps and block instances can be picked; with GroupSelect, picking one
                // group member brings in the rest of the group.
                go.GeometryFilter = ObjectType.Brep | ObjectType.InstanceReference;
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                var objs = go.Objects();

                Rhino.UI.StatusBar.ShowProgressMeter(0, objs.Length, "converting", true, true);
                int count = 0;
                // A fresh set per run, since definitions may have been edited since the last run.
                checkedBlocks = new HashSet<Guid>();
                foreach (var objRef in objs)
                {
                    var obj = objRef.Object();
                    if (escapeKey)
                    {
                        Rhino.UI.StatusBar.HideProgressMeter();
                        break;
                    }
                    if (display)
                    {
                        // With display on, only the object being processed is selected and the
                        // view redrawn, so the user can follow progress.
                        doc.Objects.UnselectAll();
                        doc.Objects.Select(obj.Id);
                        doc.Views.Redraw();
                    }

                    if (obj.ObjectType == ObjectType.InstanceReference)
                    {
                        List<Rhino.Geometry.GeometryBase> geometries = new List<Rhino.Geometry.GeometryBase>();
                        List<Rhino.DocObjects.ObjectAttributes> attributes;
                        // The outputs are not used here: the conversion happens inside the
                        // definition, so every instance of it updates without touching the
                        // instance object.
                        extrusionFromBlock(doc, obj, out geometries, out attributes);
                    }
                    else if (obj.ObjectType == ObjectType.Brep)
                    {
                        List<Rhino.Geometry.GeometryBase> geometries = new List<Rhino.Geometry.GeometryBase>();
                        List<Rhino.DocObjects.ObjectAttributes> attributes;
                        // The outputs are index-aligned pairs, one per connected piece of the
                        // Brep, either an extrusion or the unchanged piece; all of them replace
                        // the original object, which is then deleted.
                        extrusionFromBrep(doc, obj, out geometries, out attributes);
                        for (int i = 0; i < geometries.Count; i++)
                        {
                            doc.Objects.Add(geometries[i], attributes[i]);
                        }
                        doc.Objects.Delete(obj);
                    }

                    count++;
                    Rhino.UI.StatusBar.UpdateProgressMeter(count, true);

                }
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();

                Rhino.UI.StatusBar.HideProgressMeter();
                return Result.Success;
            }
            finally
            {
                // Unsubscribing in finally keeps the handler from staying attached after a
                // cancelled selection or an exception.
                Rhino.RhinoApp.EscapeKeyPressed -= RhinoApp_EscapeKeyPressed;
            }
        }

        private bool extrusionFromBlock(RhinoDoc doc, RhinoObject obj, out List<Rhino.Geometry.GeometryBase> geometries, out List<Rhino.DocObjects.ObjectAttributes> attributes)
        {
            geometries = new List<Rhino.Geometry.GeometryBase>();
            attributes = new List<Rhino.DocObjects.ObjectAttributes>();

            InstanceReferenceGeometry geo = obj.Geometry as InstanceReferenceGeometry;
            System.Guid id = geo.ParentIdefId;
            // Returns false without filling the lists when this definition was already rewritten
            // in this run.
            if (checkedBlocks.Contains(id))
                return false; // already done

            InstanceDefinition idef = doc.InstanceDefinitions.FindId(id);
            RhinoObject[] blockObs = idef.GetObjects();
            // Rebuilds the definition's contents as parallel geometry and attribute lists; each
            // branch appends to both lists together so they stay index-aligned for ModifyGeometry.
            for (int i = 0; i < blockObs.Length; i++)
            {
                if (blockObs[i].ObjectType == ObjectType.InstanceReference)
                {
                    List<Rhino.Geometry.GeometryBase> recursiveGeos;
                    List<Rhino.DocObjects.ObjectAttributes> recursiveAtts;

                    // converts the nested block's own definition (once); every parent keeps its reference to it
                    extrusionFromBlock(doc, blockObs[i], out recursiveGeos, out recursiveAtts);
                    geometries.Add(blockObs[i].Geometry);
                    attributes.Add(blockObs[i].Attributes);
                }
                else if (blockObs[i].ObjectType == ObjectType.Brep)
                {
                    List<Rhino.Geometry.GeometryBase> recursiveGeos;
                    List<Rhino.DocObjects.ObjectAttributes> recursiveAtts;
                    // A Brep inside the block may come back as several pieces, each given the
                    // Brep's original attributes.
                    extrusionFromBrep(doc, blockObs[i], out recursiveGeos, out recursiveAtts);
                    for (int j = 0; j < recursiveGeos.Count; j++)
                        geometries.Add(recursiveGeos[j]);
                    for (int j = 0; j < recursiveAtts.Count; j++)
                        attributes.Add(recursiveAtts[j]);
                }
                else
                {
                    // Anything that is neither a block nor a Brep is carried over unchanged.
                    geometries.Add(blockObs[i].Geometry);
                    attributes.Add(blockObs[i].Attributes);
                }
            }

            // Replaces every object in the definition at once; the id is recorded only after the
            // rewrite, so later instances skip it.
            doc.InstanceDefinitions.ModifyGeometry(idef.Index, geometries, attributes);
            checkedBlocks.Add(id);
            return true;
        }

        /// <summary>
        /// Tries to express one connected solid Brep as a single capped extrusion. It returns true
        /// with the extrusion in the lists, or false with the unchanged Brep, so the caller always
        /// gets exactly one geometry and one attribute entry.
        /// </summary>
        private bool extrusionFromBrep(RhinoDoc doc, RhinoObject obj, Rhino.Geometry.Brep brep, out List<Rhino.Geometry.GeometryBase> geometries, out List<Rhino.DocObjects.ObjectAttributes> attributes)
        {
            geometries = new List<Rhino.Geometry.GeometryBase>();
            attributes = new List<Rhino.DocObjects.ObjectAttributes>();

            if (!brep.IsSolid)
            {
                geometries.Add(brep);
                attributes.Add(obj.Attributes);
                return false;
            }

            // Faces are ordered by how many trims their outer loop has and tried from the highest
            // count down, since a profile face usually has the most edges, while the side faces of
            // an extrusion have four.
            List<Rhino.Geometry.BrepFace> faces = brep.Faces.OrderBy(face =>
            {
                return face.OuterLoop.Trims.Count;
            }).ToList();

            int count2 = 0;
            for (int i = faces.Count - 1; i >= 0; i--)
            {
                if (count2 > 2) // only check first 3 faces
                {
                    geometries.Add(brep);
                    attributes.Add(obj.Attributes);
                    return false;
                }

                if (faces[i].OuterLoop == null)
                {
                    geometries.Add(brep);
                    attributes.Add(obj.Attributes);
                    return false;
                }

                // A non-planar face met while picking a profile ends the attempt for the whole
                // Brep instead of trying the next face.
                if (!faces[i].IsPlanar())
                {
                    geometries.Add(brep);
                    attributes.Add(obj.Attributes);
                    return false;
                }

                Rhino.Geometry.Curve crv = faces[i].OuterLoop.To3dCurve();
                Rhino.Geometry.Plane plane;
                bool gotPlane = faces[i].TryGetPlane(out plane);

                if (!gotPlane)
                {
                    continue; // this should normally never happen
                }

                // The plane's Z axis is the candidate extrusion direction; bounding boxes below
                // are taken in this plane, so their Z values are distances along this normal.
                Rhino.Geometry.Vector3d planeNormal = plane.ZAxis;
                planeNormal.Unitize();
                double maxZ = 0.0;

                bool changed = false;
                int sign = 1;
                // Every other face's outer loop must reach the same farthest distance from the
                // profile plane, within model tolerance. For a 10 by 10 by 5 box with the bottom
                // face as profile, the sides span Z 0 to 5 and the top sits at 5, so maxZ is 5 and
                // sign +1; measured from a top face whose normal points up, the far side is at -5,
                // giving maxZ 5 and sign -1.
                for (int j = 0; j < faces.Count; j++)
                {
                    if (escapeKey)
                    {
                        Rhino.UI.StatusBar.HideProgressMeter();
                        break;
                    }
                    if (j == i)
                        continue;

                    Rhino.Geometry.BoundingBox tempBox = faces[j].OuterLoop.To3dCurve().GetBoundingBox(plane);
                    // While maxZ is still zero, each face seeds it again, so faces lying in the
                    // profile plane itself do not fix the depth.
                    if (maxZ == 0)
                    {
                        if (Math.Abs(tempBox.Max.Z) < Math.Abs(tempBox.Min.Z))
                        {
                            maxZ = Math.Abs(tempBox.Min.Z);
                            sign = -1;
                        }
                        else
                            maxZ = Math.Abs(tempBox.Max.Z);
                    }
                    else
                    {
                        if (Math.Abs(tempBox.Max.Z) < Math.Abs(tempBox.Min.Z))
                        {
                            if (Math.Abs(maxZ - Math.Abs(tempBox.Min.Z)) > doc.ModelAbsoluteTolerance)
                            {
                                changed = true;
                                break;
                            }
                        }
                        else
                        {
                            if (Math.Abs(maxZ - Math.Abs(tempBox.Max.Z)) > doc.ModelAbsoluteTolerance)
                            {
                                changed = true;
                                break;
                            }
                        }
                    }
                }
                // A face ending at a different depth means this face is not the profile; the next
                // candidate is tried.
                if (changed)
                    continue;

                if (maxZ == 0)
                {
                    geometries.Add(brep);
                    attributes.Add(obj.Attributes);
                    return false;
                }

                // Each other face's normal, sampled at the middle of its parameter domain, must be
                // parallel (caps) or perpendicular (sides) to the profile normal. A face tilted 45
                // degrees gives a dot product of about 0.707 and rejects the Brep.
                for (int j = 0; j < faces.Count; j++)
                {
                    if (i == j)
                        continue;
                    double t1 = faces[j].Domain(0).Mid;
                    double t2 = faces[j].Domain(1).Mid;
                    Rhino.Geometry.Vector3d normalOpp = faces[j].NormalAt(t1, t2);
                    normalOpp.Unitize();
                    double dot = normalOpp * planeNormal;

                    bool parallel = Math.Abs(dot) > 0.999;
                    bool onPlane = Math.Abs(dot) < 0.001;

                    if (!(parallel || onPlane))
                    {
                        geometries.Add(brep);
                        attributes.Add(obj.Attributes);
                        return false;
                    }
                }

                // A capped extrusion of the outer profile by the signed depth; holes are added
                // afterwards.
                Rhino.Geometry.Extrusion extrusion = Rhino.Geometry.Extrusion.Create(crv, maxZ * sign, true);
                if (extrusion == null)
                {
                    geometries.Add(brep);
                    attributes.Add(obj.Attributes);
                    return false;
                }

                // Area centroids are compared in the profile plane's coordinates: if the Brep lies
                // at positive Z and the extrusion at negative Z, for example 2.5 and -2.5, their
                // product is negative and the extrusion went the wrong way.
                Rhino.Geometry.Point3d planeCentroid = Rhino.Geometry.AreaMassProperties.Compute(brep).Centroid;
                Rhino.Geometry.Point3d extCentroid = Rhino.Geometry.AreaMassProperties.Compute(extrusion).Centroid;

                plane.RemapToPlaneSpace(planeCentroid, out planeCentroid);
                plane.RemapToPlaneSpace(extCentroid, out extCentroid);

                if (planeCentroid.Z * extCentroid.Z < 0)
                {
                    // Reversing the profile flips the orientation the extrusion is built on, so
                    // the same signed height then extends to the Brep's side.
                    crv.Reverse();
                    extrusion = Rhino.Geometry.Extrusion.Create(crv, maxZ * sign, true);
                }

                if (extrusion == null)
                {
                    geometries.Add(brep);
                    attributes.Add(obj.Attributes);
                    return false;
                }

                // Inner loops become holes; each is mapped from the profile curve's plane into
                // world XY, the frame in which the code passes inner profiles to AddInnerProfile.
                for (int j = 1; j < faces[i].Loops.Count; j++) // skip first loop since it's outer                
                {
                    Plane cPlane;
                    crv.TryGetPlane(out cPlane);
                    Transform movePlaneXform = Transform.PlaneToPlane(cPlane, Rhino.Geometry.Plane.WorldXY);
                    Rhino.Geometry.Curve innerCrv = faces[i].Loops[j].To3dCurve();
                    innerCrv.Transform(movePlaneXform);
                    extrusion.AddInnerProfile(innerCrv);
                }

                if (extrusion == null)
                {
                    geometries.Add(brep);
                    attributes.Add(obj.Attributes);
                    return false;
                }

                List<Rhino.Geometry.Extrusion> geoList = new List<Rhino.Geometry.Extrusion> { extrusion };

                double vol1 = brep.GetVolume();
                double vol2 = 0;
                for (int j = 0; j < geoList.Count; j++)
                    vol2 += geoList[j].ToBrep().GetVolume();

                // Adding 0.001 to both volumes avoids dividing by zero for a zero volume. With 500
                // and 500.4 the ratio is about 1.0008, so dif is about 0.0008 and the extrusion is
                // accepted; a larger volume mismatch sends the loop to the next candidate face.
                double dif = Math.Abs((vol2+0.001) / (vol1+0.001) - 1.0);

                if (dif < 0.001)
                {
                    if (geoList != null)
                    {
                        if (geoList.Count > 0)
                        {
                            for (int j = 0; j < geoList.Count; j++)
                            {

                                geometries.Add(geoList[j]);
                                attributes.Add(obj.Attributes);
                            }


                        }
                    }

                    return true;
                }
            }

            // Reached when no candidate face produced a matching extrusion.
            geometries.Add(brep);
            attributes.Add(obj.Attributes);
            return false;
        }
        /// <summary>
        /// Splits the object's Brep into connected pieces and converts each independently,
        /// concatenating the paired results; it returns true whether or not any piece was
        /// converted.
        /// </summary>
        private bool extrusionFromBrep(RhinoDoc doc, RhinoObject obj, out List<Rhino.Geometry.GeometryBase> geometries, out List<Rhino.DocObjects.ObjectAttributes> attributes)
        {
            geometries = new List<Rhino.Geometry.GeometryBase>();
            attributes = new List<Rhino.DocObjects.ObjectAttributes>();

            Brep[] breps = this.splitDisjointBreps(obj.Geometry as Rhino.Geometry.Brep);
            foreach (var brep in breps)
            {

                List<Rhino.Geometry.GeometryBase> geos;
                List<Rhino.DocObjects.ObjectAttributes> atts;

                extrusionFromBrep(doc, obj, brep, out geos, out atts);
                for (int i = 0; i < geos.Count; i++)
                {
                    geometries.Add(geos[i]);
                }
                for (int i = 0; i < atts.Count; i++)
                {
                    attributes.Add(atts[i]);
                }
            }

            return true;
        }

        /// <summary>
        /// Finds connected groups of faces by a breadth-first walk over shared edges and copies
        /// each group out as its own Brep. A Brep made of two separate boxes, 12 faces, yields two
        /// 6-face Breps; a fully connected Brep yields one copy.
        /// </summary>
        private Brep[] splitDisjointBreps(Brep brep)
        {
            if (brep == null) return null;

            List<Brep> breps = new List<Brep>();
            HashSet<int> visitedFaces = new HashSet<int>();

            BrepFaceList faces = brep.Faces;
            for (int i = 0; i < faces.Count; i++)
            {
                if (!visitedFaces.Contains(i))
                {
                    // Start a new component
                    Queue<int> queue = new Queue<int>();
                    queue.Enqueue(i);
                    HashSet<int> componentFaces = new HashSet<int>();

                    while (queue.Count > 0)
                    {
                        int faceIndex = queue.Dequeue();

                        // A face can be queued more than once from different edges; the visited
                        // check at dequeue makes the extra entries no-ops.
                        if (!visitedFaces.Contains(faceIndex))
                        {
                            visitedFaces.Add(faceIndex);
                            componentFaces.Add(faceIndex);

                            // Enqueue adjacent faces
                            BrepFace face = faces[faceIndex];
                            BrepLoopList loops = face.Loops;
                            foreach (BrepLoop loop in loops)
                            {
                                foreach (BrepTrim trim in loop.Trims)
                                {
                                    BrepEdge edge = trim.Edge;
                                    if (edge != null)
                                    {
                                        // An edge lists every face that uses it, including the
                                        // current one, which is already visited and so not queued.
                                        int[] adjacentFaces = edge.AdjacentFaces();
                                        foreach (int adjacentFaceIndex in adjacentFaces)
                                        {
                                            if (!visitedFaces.Contains(adjacentFaceIndex))
                                            {
                                                queue.Enqueue(adjacentFaceIndex);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Create a new Brep for the current component
                    int[] subBrepFaceIndices = new int[componentFaces.Count];
                    int counter = 0;
                    foreach (int faceIndex in componentFaces)
                        subBrepFaceIndices[counter++] = faceIndex;

                    // Face indices come in hash-set order, not sorted order; the copy is
                    // standardized and compacted to drop unused edges, vertices and trims left
                    // over from the parent.
                    Brep subBrep = brep.DuplicateSubBrep(subBrepFaceIndices);
                    subBrep.Standardize();
                    subBrep.Compact();
                    breps.Add(subBrep);
                }
            }

            return breps.ToArray();
        }


    }
}
