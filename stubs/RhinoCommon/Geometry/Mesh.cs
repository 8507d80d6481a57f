// Stand-in for RhinoCommon's Mesh (Rhino.Geometry): vertices, triangle and quad faces, vertex colours.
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
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        internal readonly List<Point3f> Items = new List<Point3f>();
        public int Count => Items.Count;
        public Point3f this[int index] { get { return Items[index]; } set { Items[index] = value; } }
        public int Add(double x, double y, double z) { Items.Add(new Point3f((float)x, (float)y, (float)z)); return Items.Count - 1; }
        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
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
        public IEnumerator<Color> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Mesh : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Mesh;
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexColorList VertexColors { get; } = new MeshVertexColorList();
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
        public override GeometryBase Duplicate()
        {
            var m = new Mesh();
            m.Append(this);
            return m;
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
