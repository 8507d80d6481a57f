/*
 * Moves the corner vertices of selected polysurfaces onto one or more reference meshes and adds
 * the reshaped polysurfaces as new objects. For each vertex, a projection along the world Z axis
 * is tried first. When that projection returns nothing, the vertex takes the Z of the nearest mesh
 * point and keeps its own X and Y. The source objects are left in place, and each edited copy is
 * added with its source object's attributes.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using System;
using System.Collections.Generic;

namespace Corgi
{
    public class ProjectCornersToMesh : Command
    {
        public ProjectCornersToMesh()
        {
            Instance = this;
        }

        public static ProjectCornersToMesh Instance { get; private set; }

        public override string EnglishName => "ProjectCornersToMesh";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] refs;
            Result rc = RhinoGet.GetMultipleObjects("select surfaces to project", false, ObjectType.PolysrfFilter, out refs);

            if (rc == Result.Cancel) return Result.Cancel;

            ObjRef[] meshRefs;
            rc = RhinoGet.GetMultipleObjects("select reference mesh", false, ObjectType.Mesh, out meshRefs);
            if (rc == Result.Cancel) return Result.Cancel;

            // Redraw stays off while the new breps are added and is switched back on at the end.
            doc.Views.RedrawEnabled = false;
            List<Mesh> meshes = new List<Mesh>();
            for (int i = 0; i < meshRefs.Length; i++)
                meshes.Add(meshRefs[i].Mesh());

                Vector3d dir = new Vector3d(Vector3d.ZAxis);

            for (int i = 0; i < refs.Length; i++)
            {
                Brep brep = refs[i].Brep();
               
                for (int j = 0; j < brep.Vertices.Count; j++)
                {
                    List<Point3d> pts = new List<Point3d>();
                    // Vertices are projected one at a time, so each result array belongs to
                    // exactly one vertex.
                    pts.Add(brep.Vertices[j].Location);

                    Point3d[] projectedPts = Intersection.ProjectPointsToMeshes(meshes, pts, dir, doc.ModelAbsoluteTolerance);
                    if(projectedPts.Length !=0)
                    {
                        // Sorting by ascending Z makes the lowest hit win when several points come
                        // back; hits at Z 2.0 and 5.0 move the vertex to 2.0.
                        Array.Sort(projectedPts, (pt1, pt2) => pt1.Z.CompareTo(pt2.Z));
                        brep.Vertices[j].Location = projectedPts[0];
                    }
                    else
                    {
                        Point3d testPt = brep.Vertices[j].Location;
                        // Squared distances keep the same order as real distances without a square
                        // root, and starting at MaxValue lets the first finite distance replace
                        // it.
                        double prevDist = double.MaxValue;
                        // If no mesh gives a nearer point, the vertex keeps its own Z.
                        double prevZ = brep.Vertices[j].Location.Z;
                        for (int k = 0; k < meshes.Count; k++)
                        {
                            Point3d closestPt = meshes[k].ClosestPoint(brep.Vertices[j].Location);
                            double dist = closestPt.DistanceToSquared(testPt);
                            if(dist < prevDist)
                            {
                                prevDist = dist;
                                prevZ = closestPt.Z;
                            }
                        }
                        Point3d finalPt = brep.Vertices[j].Location;
                        // Only Z is taken from the nearest mesh point, so the corner moves
                        // straight up or down.
                        finalPt.Z = prevZ;
                        brep.Vertices[j].Location = finalPt;
                    }
                }

                // Called once per brep, after all of its vertices have been moved and before the
                // brep is added.
                brep.SetVertices();
                doc.Objects.AddBrep(brep, refs[i].Object().Attributes);
            }

            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
