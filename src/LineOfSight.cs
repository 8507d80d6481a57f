/*
 * Colors analysis surfaces by how many viewpoints are blocked from seeing each of their vertices.
 * Points, opaque objects and analysis objects are gathered in three prompts. Opaque breps and
 * meshes are merged into one mesh, and each analysis object becomes a single mesh. For each vertex
 * a segment to every viewpoint is tested against the opaque mesh, and the number of hits sets the
 * vertex color between a blue base and white. The colored mesh then replaces the analysis object
 * in the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Corgi
{
    public class LineOfSight : Command
    {
        public LineOfSight()
        {
            Instance = this;
        }

        public static LineOfSight Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "LineOfSight"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject viewpointsget = new GetObject();
            viewpointsget.SetCommandPrompt("Select View Points");
            viewpointsget.ReferenceObjectSelect = true;
            viewpointsget.SubObjectSelect = true;
            viewpointsget.GroupSelect = true;
            viewpointsget.GeometryFilter = ObjectType.Point;
            viewpointsget.GetMultiple(1, 0);

            if (viewpointsget.CommandResult() != Result.Success)
                return viewpointsget.CommandResult();

            ObjRef[] viewpointsobjects = viewpointsget.Objects();
            doc.Objects.UnselectAll();

            GetObject opaqueget = new GetObject();
            opaqueget.SetCommandPrompt("Select Opaque Objects");
            opaqueget.ReferenceObjectSelect = true;
            opaqueget.SubObjectSelect = true;
            opaqueget.GroupSelect = true;
            opaqueget.GeometryFilter = ObjectType.AnyObject;
            // Zero opaque objects are accepted, and in that case no sight line is ever counted as
            // blocked.
            opaqueget.GetMultiple(0, 0);

            if (opaqueget.CommandResult() != Result.Success)
                return opaqueget.CommandResult();

            ObjRef[] opaqueobjects = opaqueget.Objects();
            doc.Objects.UnselectAll();

            GetObject evalobjects = new GetObject();
            evalobjects.SetCommandPrompt("Select Surfaces to Analyze with Color");
            evalobjects.ReferenceObjectSelect = true;
            evalobjects.SubObjectSelect = true;
            evalobjects.GroupSelect = true;
            evalobjects.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion;
            evalobjects.GetMultiple(1, 0);

            if (evalobjects.CommandResult() != Result.Success)
                return evalobjects.CommandResult();

            ObjRef[] analysisobjects = evalobjects.Objects();
            doc.Objects.UnselectAll();

            Point3d[] viewpointlocations = new Point3d[viewpointsobjects.Length];
            Mesh[] analysisobjectmeshes = new Mesh[analysisobjects.Length];
            Mesh[] opaqueobjectmeshes = new Mesh[opaqueobjects.Length];
            // All opaque geometry is appended into this one mesh, so each sight line needs only
            // one intersection test.
            Mesh opaqueMesh = new Mesh();

            for (int dd = 0; dd < viewpointlocations.Length; dd++)
            {
                Point3d location = viewpointsobjects[dd].Point().Location;
                viewpointlocations[dd] = location;
            }

            for (int z = 0; z < analysisobjectmeshes.Length; z++)
            {
                Mesh h = analysisobjects[z].Mesh();
                // When the pick is not a mesh, its Brep is meshed with fast render settings and
                // the resulting per-face meshes are joined into one.
                Mesh[] faces = h == null ? Mesh.CreateFromBrep(analysisobjects[z].Brep(), MeshingParameters.FastRenderMesh) : null;
                if (faces != null)
                {
                    h = new Mesh();
                    foreach (Mesh face in faces)
                        h.Append(face);
                }
                // An object that yields no mesh leaves a null slot, which is skipped during
                // analysis.
                if (h != null)
                    analysisobjectmeshes[z] = h;
            }

            for (int tt = 0; tt < opaqueobjectmeshes.Length; tt++)
            {
                if (opaqueobjects[tt].Geometry().ObjectType == ObjectType.Mesh)
                {
                    Mesh mesh = opaqueobjects[tt].Mesh();
                    if (mesh != null)
                        opaqueMesh.Append(mesh);
                }

                else
                {
                    Brep brep = opaqueobjects[tt].Brep();
                    if (brep == null)
                    {
                        RhinoApp.WriteLine("skipped opaque object that is not a brep or mesh");
                    }
                    else
                    {
                        Mesh[] subobjs = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                        for (int hh = 0; subobjs != null && hh < subobjs.Length; hh++)
                        {
                            opaqueMesh.Append(subobjs[hh]);
                        }
                    } 
                }
            }

            List<Mesh> shadowpruneded = new List<Mesh>();
            List<Point3d> pointpruneded = new List<Point3d>();
            List<LineCurve> lineout = new List<LineCurve>();
            List<Point3d> rayout = new List<Point3d>();

            // Base color for vertices seen from every viewpoint. Each blocked view blends every
            // channel further toward 255.
            Color coloring = Color.FromArgb(0, 131, 197);
            double rr, diffsum;
            // Progress state: diffsum starts at 100, and each vertex subtracts its share. That
            // share is rr per object divided among the object's vertices.
            int percentfactor = 10;
            diffsum = 100;
            rr = diffsum / analysisobjectmeshes.Length;

            for (int i = 0; i < analysisobjectmeshes.Length; i++)
            {
                if (analysisobjectmeshes[i] == null)
                    continue;
                Point3d[] analysisob = analysisobjectmeshes[i].Vertices.ToPoint3dArray();
                Color[] vertexColors = new Color[analysisob.Length];
                double rrr = rr / analysisob.Length;

                for (int j = 0; j < analysisob.Length; j++)
                {
                    diffsum = diffsum - rrr;
                    // Each time diffsum drops below the next multiple of ten, one fewer dot is
                    // printed. The first vertex prints nine dots, and the count falls toward zero
                    // as work proceeds, by at most one step per vertex.
                    if (diffsum / 10 < percentfactor)
                    {
                        percentfactor--;
                        string progressDots = "";
                        for (int wwww = 0; wwww < percentfactor; wwww++)
                        {
                            progressDots = progressDots + ".";
                        }
                        RhinoApp.WriteLine(progressDots);
                    }

                    int overlays = 0;

                    for (int k = 0; k < viewpointlocations.Length; k++)
                    {
                        // Sight line from the viewpoint to the vertex. Any opaque face hit by the
                        // line counts as one blocked view.
                        LineCurve lc = new LineCurve(viewpointlocations[k], analysisob[j]);
                        int[] faceids = null;
                        try
                        {
                            Line line = new Line(lc.PointAtStart, lc.PointAtEnd);
                            // An exception thrown by the intersection is swallowed by the catch,
                            // which leaves that viewpoint uncounted.
                            Intersection.MeshLine(opaqueMesh, line, out faceids);
                            if (faceids.Length != 0)
                            {
                                overlays++;
                            }
                        }
                        catch { }
                    }

                    // Maps the hit count 0..viewpoints onto base channel..255. With 3 viewpoints
                    // and 1 blocked, red goes from 0 to 85, green from 131 to 172 and blue from
                    // 197 to 216 after truncation.
                    double rrat = map(overlays, 0, viewpointlocations.Length, coloring.R, 255);
                    double grat = map(overlays, 0, viewpointlocations.Length, coloring.G, 255);
                    double brat = map(overlays, 0, viewpointlocations.Length, coloring.B, 255);
                    // Clamping keeps each channel within 0..255 before the conversion to int.
                    rrat = Math.Max(0, Math.Min(255, rrat));
                    grat = Math.Max(0, Math.Min(255, grat));
                    brat = Math.Max(0, Math.Min(255, brat));

                    vertexColors[j] = Color.FromArgb((int)rrat, (int)grat, (int)brat);
                }

                // Sets one color on every vertex before the computed per-vertex colors are
                // applied.
                analysisobjectmeshes[i].VertexColors.CreateMonotoneMesh(Color.FromArgb(0));
                analysisobjectmeshes[i].VertexColors.SetColors(vertexColors);
                // Replacing with the mesh means a Brep or extrusion picked for analysis becomes a
                // mesh object.
                doc.Objects.Replace(analysisobjects[i], analysisobjectmeshes[i]);
            }

            return Result.Success;
        }

        /// <summary>
        /// Linear remap of number from low1..high1 to low2..high2. Callers pass a viewpoint count
        /// of at least one, so high1 is always greater than low1.
        /// </summary>
        public double map(double number, double low1, double high1, double low2, double high2)
        {
            return low2 + (high2 - low2) * (number - low1) / (high1 - low1);
        }
    }
}
