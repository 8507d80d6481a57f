// Stand-in for RhinoCommon's Mesh (Rhino.Geometry): vertices, triangle and quad faces, vertex colours; meshes of
// planar Brep faces (MeshingParameters are taken and not used).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsQuad => C != D;
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        internal readonly List<Point3f> Items = new List<Point3f>();
        public int Count => Items.Count;
        public Point3f this[int index] { get { return Items[index]; } set { Items[index] = value; } }
        public int Add(double x, double y, double z) { Items.Add(new Point3f((float)x, (float)y, (float)z)); return Items.Count - 1; }
        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
        public Point3d[] ToPoint3dArray() => Items.Select(v => (Point3d)v).ToArray();
        public IEnumerator<Point3f> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        internal readonly List<MeshFace> Items = new List<MeshFace>();
        public int Count => Items.Count;
        public MeshFace this[int index] => Items[index];
        public int AddFace(int a, int b, int c) { Items.Add(new MeshFace(a, b, c)); return Items.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { Items.Add(new MeshFace(a, b, c, d)); return Items.Count - 1; }
        public int AddFace(MeshFace face) { Items.Add(face); return Items.Count - 1; }
        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        internal readonly List<Color> Items = new List<Color>();
        public int Count => Items.Count;
        public Color this[int index] { get { return Items[index]; } set { Items[index] = value; } }
        public int Add(Color color) { Items.Add(color); return Items.Count - 1; }
        public void Clear() => Items.Clear();
        internal Mesh Mesh;
        /// <summary>Every vertex gets the colour.</summary>
        public bool CreateMonotoneMesh(Color baseColor) { Items.Clear(); Items.AddRange(Enumerable.Repeat(baseColor, Mesh.Vertices.Count)); return true; }
        /// <summary>A colour a vertex; false (nothing set) when the counts differ.</summary>
        public bool SetColors(Color[] colors)
        {
            if (colors == null || colors.Length != Mesh.Vertices.Count) return false;
            Items.Clear(); Items.AddRange(colors); return true;
        }
        public IEnumerator<Color> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshingParameters
    {
        /// <summary>
        /// Holds no settings in this stub, unlike Rhino's fast render preset. CreateFromBrep never
        /// reads its argument.
        /// </summary>
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Mesh;
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexColorList VertexColors { get; } = new MeshVertexColorList();
        public Mesh() { VertexColors.Mesh = this; }
        public override bool IsValid => Vertices.Count > 0 && Faces.Count > 0 && Faces.All(f => new[] { f.A, f.B, f.C, f.D }.All(i => i >= 0 && i < Vertices.Count));

        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            foreach (var v in other.Vertices) Vertices.Items.Add(v);
            foreach (var f in other.Faces) Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
            if (VertexColors.Count == offset && other.VertexColors.Count == other.Vertices.Count) VertexColors.Items.AddRange(other.VertexColors);
            else VertexColors.Clear();
        }
        /// <summary>The faces as triangles (a quad splits on its A-C diagonal).</summary>
        internal IEnumerable<Point3d[]> Triangles()
        {
            foreach (var f in Faces)
            {
                yield return new Point3d[] { Vertices[f.A], Vertices[f.B], Vertices[f.C] };
                if (f.IsQuad) yield return new Point3d[] { Vertices[f.A], Vertices[f.C], Vertices[f.D] };
            }
        }
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = (Point3f)(xform * (Point3d)Vertices[i]);
            return true;
        }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.Select(v => (Point3d)v));
        /// <summary>The closest point on the faces: a point's foot on a triangle's plane when inside it, else on its nearest edge.</summary>
        public Point3d ClosestPoint(Point3d testPoint)
        {
            var best = Point3d.Unset;
            foreach (var t in Triangles())
            {
                var n = Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]);
                var q = n.IsTiny(0) ? Point3d.Unset : testPoint - n * (((testPoint - t[0]) * n) / n.SquareLength);
                bool inside = q.IsValid && Enumerable.Range(0, 3).All(i => Vector3d.CrossProduct(t[(i + 1) % 3] - t[i], q - t[i]) * n >= 0);
                var candidates = inside ? new[] { q } : Enumerable.Range(0, 3).Select(i => new Line(t[i], t[(i + 1) % 3]).ClosestPoint(testPoint, true));
                foreach (var c in candidates) if (!best.IsValid || c.DistanceTo(testPoint) < best.DistanceTo(testPoint)) best = c;
            }
            return best;
        }
        public override GeometryBase Duplicate()
        {
            var m = new Mesh();
            m.Append(this);
            return m;
        }

        /// <summary>A mesh a face, for Breps of planar faces: each face's loops (sampled as polygons) are triangulated
        /// by ear clipping, holes bridged to the outer loop. Null when a face is not planar, as when Rhino fails.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            var meshes = new List<Mesh>();
            foreach (var face in brep.Faces)
            {
                // One face whose surface is not a plane makes the whole result null here. Rhino
                // meshes free-form faces as well.
                if (!(face.UnderlyingSurface() is PlaneSurface) || !face.TryGetPlane(out var plane)) return null;
                var mesh = TriangulatePlanar(plane, face.LoopCurves.Select(Brep.SamplePoints).ToList());
                if (mesh == null) return null;
                meshes.Add(mesh);
            }
            return meshes.ToArray();
        }

        static Mesh TriangulatePlanar(Plane plane, List<List<Point3d>> loops)
        {
            var mesh = new Mesh();
            var uv = new List<Point3d>();
            List<int> Ring(List<Point3d> loop, bool counterClockwise)
            {
                var ring = new List<int>();
                foreach (var p in loop)
                {
                    plane.ClosestParameter(p, out var u, out var v);
                    uv.Add(new Point3d(u, v, 0)); mesh.Vertices.Add(p); ring.Add(uv.Count - 1);
                }
                double area = 0;
                for (int i = 0; i < ring.Count; i++) { var a = uv[ring[i]]; var b = uv[ring[(i + 1) % ring.Count]]; area += a.X * b.Y - b.X * a.Y; }
                if (area > 0 != counterClockwise) ring.Reverse();
                return ring;
            }
            double Cross(int a, int b, int c) => (uv[b].X - uv[a].X) * (uv[c].Y - uv[a].Y) - (uv[b].Y - uv[a].Y) * (uv[c].X - uv[a].X);
            bool Same(int a, int b) => uv[a].DistanceTo(uv[b]) < 1e-12;
            bool OnSegment(int p, int a, int b) => !Same(p, a) && !Same(p, b) && Math.Abs(Cross(a, b, p)) <= 1e-14
                && (uv[p].X - uv[a].X) * (uv[p].X - uv[b].X) + (uv[p].Y - uv[a].Y) * (uv[p].Y - uv[b].Y) <= 0;
            bool Crosses(int a, int b, int c, int d) => !Same(a, c) && !Same(a, d) && !Same(b, c) && !Same(b, d)
                && Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0;

            var outer = Ring(loops[0], true);
            var holes = loops.Skip(1).Select(l => Ring(l, false)).OrderByDescending(h => h.Max(i => uv[i].X)).ToList();
            for (int k = 0; k < holes.Count; k++)
            {
                var hole = holes[k];
                int hi = hole.IndexOf(hole.OrderByDescending(i => uv[i].X).First());
                bool Clear(int r) => outer.Select((_, i) => (outer[i], outer[(i + 1) % outer.Count]))
                    .Concat(holes.Skip(k).SelectMany(h => h.Select((_, i) => (h[i], h[(i + 1) % h.Count]))))
                    .All(e => !Crosses(hole[hi], r, e.Item1, e.Item2) && !OnSegment(e.Item1, hole[hi], r));
                var bridge = outer.Select((r, i) => i).OrderBy(i => uv[outer[i]].DistanceTo(uv[hole[hi]])).FirstOrDefault(i => Clear(outer[i]));
                var spliced = hole.Skip(hi).Concat(hole.Take(hi)).Concat(new[] { hole[hi], outer[bridge] });
                outer.InsertRange(bridge + 1, spliced);
            }

            // clip an ear (a convex corner with no other vertex in it), else drop a flat corner
            while (outer.Count >= 3)
            {
                int n = outer.Count, ear = -1, flat = -1;
                for (int i = 0; i < n && ear < 0; i++)
                {
                    int a = outer[(i + n - 1) % n], b = outer[i], c = outer[(i + 1) % n];
                    var turn = Cross(a, b, c);
                    if (Math.Abs(turn) <= 1e-14) { if (flat < 0) flat = i; continue; }
                    if (turn > 0 && outer.All(p => Same(p, a) || Same(p, b) || Same(p, c) || Cross(a, b, p) < 0 || Cross(b, c, p) < 0 || Cross(c, a, p) < 0)) ear = i;
                }
                if (ear < 0 && flat < 0) return null;
                if (ear >= 0) mesh.Faces.AddFace(outer[(ear + n - 1) % n], outer[ear], outer[(ear + 1) % n]);
                outer.RemoveAt(ear >= 0 ? ear : flat);
            }
            return mesh;
        }

        /// <summary>Text form: the vertex count, the vertices, the face count, the faces "a,b,c[,d]", then a colour "r,g,b" a vertex if any.</summary>
        internal override string TextKind => "mesh";
        internal override IEnumerable<string> TextArgs() =>
            new[] { Vertices.Count.ToString() }.Concat(Vertices.Select(v => ((Point3d)v).ToString()))
            .Concat(new[] { Faces.Count.ToString() }).Concat(Faces.Select(f => f.IsQuad ? $"{f.A},{f.B},{f.C},{f.D}" : $"{f.A},{f.B},{f.C}"))
            .Concat(VertexColors.Select(ModelText.ColorText));
        internal static Mesh Parse(RecordArgs a)
        {
            var m = new Mesh();
            int nv = a.Int();
            for (int i = 0; i < nv; i++) m.Vertices.Add(a.Point());
            int nf = a.Int();
            for (int i = 0; i < nf; i++)
            {
                var f = a.Next().Split(',').Select(int.Parse).ToArray();
                if (f.Length == 3) m.Faces.AddFace(f[0], f[1], f[2]); else m.Faces.AddFace(f[0], f[1], f[2], f[3]);
            }
            while (a.HasMore) m.VertexColors.Add(ModelText.ParseColor(a.Next()));
            return m;
        }
    }
}
