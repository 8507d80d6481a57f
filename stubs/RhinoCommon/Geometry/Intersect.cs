// Stand-in for RhinoCommon's intersections (Rhino.Geometry.Intersect): real math for lines and planes, and for
// planes, lines and rays against Breps of planar faces and mesh triangles; a free-form face in the way answers
// as Rhino does on failure.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>The parameter on the (unbounded) line where it meets the plane; false when they are parallel.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            lineParameter = 0;
            var along = line.Direction * plane.ZAxis;
            if (Math.Abs(along) <= RhinoMath.ZeroTolerance) return false;
            lineParameter = ((plane.Origin - line.From) * plane.ZAxis) / along;
            return true;
        }

        /// <summary>Section of a Brep by a plane: per planar face, its loops' crossings paired along the face's line in the plane
        /// (a point on the plane counts as above it, so faces lying in the plane add nothing); false when a free-form face crosses it.</summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            var segments = new List<Curve>();
            foreach (var face in brep.Faces)
            {
                var corners = face.GetBoundingBox(true).GetCorners().Select(plane.DistanceTo).ToArray();
                if (corners.All(d => d >= 0) || corners.All(d => d < 0)) continue;
                if (!face.TryGetPlane(out var fp)) return false;
                var dir = Vector3d.CrossProduct(fp.ZAxis, plane.ZAxis);
                if (!dir.Unitize()) continue;
                var hits = face.Loops.SelectMany(l => Crossings(l.To3dCurve(), plane)).OrderBy(p => (p - Point3d.Origin) * dir).ToList();
                for (int i = 0; i + 1 < hits.Count; i += 2)
                    if (hits[i].DistanceTo(hits[i + 1]) > tolerance) segments.Add(new LineCurve(hits[i], hits[i + 1]));
            }
            intersectionCurves = Curve.JoinCurves(segments, tolerance);
            return true;
        }

        /// <summary>The line's meetings with Breps of planar faces (extrusions and surfaces as Breps) and mesh triangles,
        /// as (t, normal) with the point p + t d; null when a free-form face lies across the line.</summary>
        internal static List<Tuple<double, Vector3d>> LineHits(GeometryBase geometry, Point3d p, Vector3d d)
        {
            var hits = new List<Tuple<double, Vector3d>>();
            if (geometry is Mesh mesh)
            {
                foreach (var t in mesh.Triangles())
                {
                    Vector3d e1 = t[1] - t[0], e2 = t[2] - t[0], h = Vector3d.CrossProduct(d, e2), s = p - t[0];
                    var a = e1 * h;
                    if (Math.Abs(a) <= 1e-14 * e1.Length * h.Length) continue;
                    double u = (s * h) / a, v = (d * Vector3d.CrossProduct(s, e1)) / a, eps = 1e-12;
                    if (u >= -eps && v >= -eps && u + v <= 1 + eps) hits.Add(Tuple.Create((e2 * Vector3d.CrossProduct(s, e1)) / a, Vector3d.CrossProduct(e1, e2)));
                }
                return hits;
            }
            var brep = geometry as Brep ?? (geometry as Surface)?.ToBrep();
            if (brep == null) return hits;
            foreach (var face in brep.Faces)
            {
                if (!face.TryGetPlane(out var plane))
                {
                    if (Crosses(face.GetBoundingBox(true), p, d)) return null;
                    continue;
                }
                var den = d * plane.ZAxis;
                if (Math.Abs(den) <= 1e-12 * d.Length) continue;
                var t = ((plane.Origin - p) * plane.ZAxis) / den;
                if (Brep.Contains(face.LoopCurves.Select(Brep.LoopPolygon), plane, p + d * t)) hits.Add(Tuple.Create(t, plane.ZAxis));
            }
            return hits;
        }
        static bool Crosses(BoundingBox box, Point3d p, Vector3d d)
        {
            double lo = double.NegativeInfinity, hi = double.PositiveInfinity;
            double[] o = { p.X, p.Y, p.Z }, v = { d.X, d.Y, d.Z }, min = { box.Min.X, box.Min.Y, box.Min.Z }, max = { box.Max.X, box.Max.Y, box.Max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(v[i]) < 1e-300) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                double a = (min[i] - o[i]) / v[i], b = (max[i] - o[i]) / v[i];
                lo = Math.Max(lo, Math.Min(a, b)); hi = Math.Min(hi, Math.Max(a, b));
            }
            return lo <= hi;
        }

        /// <summary>The ray's first hit, then, reflected off each face it hits, the next, up to the count; the start point itself is no hit.</summary>
        public static Point3d[] RayShoot(Ray3d ray, IEnumerable<GeometryBase> geometry, int maxReflections)
        {
            var points = new List<Point3d>();
            Point3d p = ray.Position; Vector3d d = ray.Direction;
            var targets = geometry.ToList();
            for (int k = 0; k < maxReflections; k++)
            {
                Tuple<double, Vector3d> first = null;
                foreach (var g in targets)
                {
                    var hits = LineHits(g, p, d);
                    if (hits == null) return new Point3d[0];
                    foreach (var h in hits) if (h.Item1 > RhinoMath.SqrtEpsilon && (first == null || h.Item1 < first.Item1)) first = h;
                }
                if (first == null) break;
                p += d * first.Item1;
                points.Add(p);
                var n = first.Item2; n.Unitize();
                d -= n * (2 * (d * n));
            }
            return points.ToArray();
        }

        /// <summary>The segment's meetings with the mesh's faces, in order along it, with the face of each.</summary>
        public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
        {
            var hits = new List<Tuple<double, int>>();
            int f = 0;
            foreach (var face in mesh.Faces)
            {
                var part = new Mesh();
                foreach (var i in new[] { face.A, face.B, face.C, face.D }) part.Vertices.Items.Add(mesh.Vertices[i]);
                part.Faces.AddFace(0, 1, 2, face.IsQuad ? 3 : 2);
                foreach (var h in LineHits(part, line.From, line.Direction)) if (h.Item1 >= -1e-12 && h.Item1 <= 1 + 1e-12) hits.Add(Tuple.Create(h.Item1, f));
                f++;
            }
            hits.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            faceIds = hits.Select(h => h.Item2).ToArray();
            return hits.Select(h => line.PointAt(h.Item1)).ToArray();
        }

        public static Point3d[] ProjectPointsToBreps(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance) =>
            ProjectPointsToBrepsEx(breps, points, direction, tolerance, out _);
        /// <summary>Each point moved along the direction (either way) onto each Brep; the index of its point for each result.</summary>
        public static Point3d[] ProjectPointsToBrepsEx(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance, out int[] indices) =>
            Project(breps, points, direction, tolerance, out indices);
        public static Point3d[] ProjectPointsToMeshes(IEnumerable<Mesh> meshes, IEnumerable<Point3d> points, Vector3d direction, double tolerance) =>
            Project(meshes, points, direction, tolerance, out _);
        static Point3d[] Project(IEnumerable<GeometryBase> targets, IEnumerable<Point3d> points, Vector3d direction, double tolerance, out int[] indices)
        {
            var result = new List<Point3d>(); var index = new List<int>();
            indices = new int[0];
            int i = 0;
            foreach (var p in points)
            {
                int first = result.Count;
                foreach (var g in targets)
                {
                    var hits = LineHits(g, p, direction);
                    if (hits == null) return new Point3d[0];
                    foreach (var q in hits.Select(h => p + direction * h.Item1))
                        if (!result.Skip(first).Any(r => r.DistanceTo(q) <= tolerance)) { result.Add(q); index.Add(i); }
                }
                i++;
            }
            indices = index.ToArray();
            return result.ToArray();
        }

        /// <summary>Where a closed curve passes from below the plane to on-or-above it, and back.</summary>
        static IEnumerable<Point3d> Crossings(Curve c, Plane plane)
        {
            var corners = c.StraightPoints();
            if (corners != null)
            {
                for (int i = 0; i + 1 < corners.Length; i++)
                {
                    double a = plane.DistanceTo(corners[i]), b = plane.DistanceTo(corners[i + 1]);
                    if ((a >= 0) != (b >= 0)) yield return corners[i] + (corners[i + 1] - corners[i]) * (a / (a - b));
                }
                yield break;
            }
            var breaks = c.SpanBreaks();
            var ts = breaks.Zip(breaks.Skip(1), (s, e) => Enumerable.Range(0, 64).Select(k => s + (e - s) * k / 64)).SelectMany(x => x).Concat(new[] { c.Domain.T1 }).ToArray();
            for (int i = 0; i + 1 < ts.Length; i++)
            {
                double lo = ts[i], hi = ts[i + 1];
                bool above = plane.DistanceTo(c.PointAt(lo)) >= 0;
                if (above == (plane.DistanceTo(c.PointAt(hi)) >= 0)) continue;
                for (int k = 0; k < 60; k++) { var mid = 0.5 * (lo + hi); if ((plane.DistanceTo(c.PointAt(mid)) >= 0) == above) lo = mid; else hi = mid; }
                yield return c.PointAt(0.5 * (lo + hi));
            }
        }

        /// <summary>The parameters of the closest points of two lines (limited to the segments when asked); with a
        /// tolerance above zero, true only when those points are within it. False for parallel lines.</summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            a = b = 0;
            Vector3d u = lineA.Direction, v = lineB.Direction, w = lineA.From - lineB.From;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w, d = uu * vv - uv * uv;
            if (uu == 0 || vv == 0 || d <= 1e-12 * uu * vv) return false;
            a = (uv * vw - vv * uw) / d;
            b = (uu * vw - uv * uw) / d;
            if (finiteSegments)
            {
                a = Math.Max(0, Math.Min(1, a));
                b = Math.Max(0, Math.Min(1, lineB.ClosestParameter(lineA.PointAt(a))));
                a = Math.Max(0, Math.Min(1, lineA.ClosestParameter(lineB.PointAt(b))));
            }
            return tolerance <= 0 || lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= tolerance;
        }
    }
}
