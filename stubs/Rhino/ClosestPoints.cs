// Stand-in for the RhinoCommon closest-point members Rhino3dm lacks: Surface.ClosestPoint,
// Brep.ClosestPoint and Mesh.ClosestPoint, as C# 14 extension members (Curve.ClosestPoint is in
// CurveExtensions and shares the search here). Curves and surfaces are searched on a sample grid
// over every span and the best candidates refined by Newton steps on Rhino3dm's derivatives, kept
// inside the domain. A brep face takes its surface's nearest point that lies inside the face's
// trim loops, else the nearest point of its edges; on a curved trimmed face this finds the
// nearest local minimum the grid saw, where Rhino's kernel would search the trimmed region itself.
// A mesh is measured exactly, triangle by triangle (quads as two triangles).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public static class ClosestPointExtensions
    {
        extension(Surface surface)
        {
            /// <summary>The parameters of the point on the surface nearest the test point; false only for invalid input.</summary>
            public bool ClosestPoint(Point3d testPoint, out double u, out double v)
            {
                u = v = RhinoMath.UnsetValue;
                if (surface == null || !surface.IsValid || !testPoint.IsValid) return false;
                var best = Nearest.OnSurface(surface, testPoint).FirstOrDefault();
                if (best == null) return false;
                u = best.U;
                v = best.V;
                return true;
            }
        }

        extension(Brep brep)
        {
            /// <summary>The point on the brep's faces (inside their trims) or edges nearest the test point; Unset for invalid input.</summary>
            public Point3d ClosestPoint(Point3d testPoint)
            {
                if (brep == null || !testPoint.IsValid) return Point3d.Unset;
                var best = Point3d.Unset;
                var distance = double.MaxValue;
                void Offer(Point3d point)
                {
                    var d = point.DistanceTo(testPoint);
                    if (point.IsValid && d < distance) { distance = d; best = point; }
                }

                foreach (BrepVertex vertex in brep.Vertices) Offer(vertex.Location);
                foreach (BrepEdge edge in brep.Edges)
                {
                    if (edge.GetBoundingBox(false).ClosestPoint(testPoint).DistanceTo(testPoint) > distance) continue;
                    if (Nearest.OnCurve(edge, testPoint, out var t)) Offer(edge.PointAt(t));
                }
                foreach (BrepFace face in brep.Faces)
                {
                    if (face.GetBoundingBox(false).ClosestPoint(testPoint).DistanceTo(testPoint) > distance) continue;
                    var loops = face.Loops.Select(Nearest.Outline).ToList();
                    foreach (var candidate in Nearest.OnSurface(face, testPoint))
                    {
                        if (!Nearest.Inside(loops, candidate.U, candidate.V)) continue;
                        Offer(face.PointAt(candidate.U, candidate.V));
                        break;
                    }
                }
                return best;
            }
        }

        extension(Mesh mesh)
        {
            /// <summary>The point on the mesh's faces nearest the test point; Unset for a mesh without faces.</summary>
            public Point3d ClosestPoint(Point3d testPoint)
            {
                if (mesh == null || !testPoint.IsValid) return Point3d.Unset;
                var best = Point3d.Unset;
                var distance = double.MaxValue;
                for (var i = 0; i < mesh.Faces.Count; i++)
                {
                    var face = mesh.Faces[i];
                    Point3d a = mesh.Vertices[face.A], b = mesh.Vertices[face.B], c = mesh.Vertices[face.C];
                    Offer(Nearest.OnTriangle(testPoint, a, b, c));
                    if (face.IsQuad) Offer(Nearest.OnTriangle(testPoint, a, c, mesh.Vertices[face.D]));
                }
                return best;

                void Offer(Point3d point)
                {
                    var d = point.DistanceTo(testPoint);
                    if (d < distance) { distance = d; best = point; }
                }
            }
        }
    }

    /// <summary>The searches behind the closest-point members.</summary>
    internal static class Nearest
    {
        internal sealed class Hit
        {
            public double U, V, Distance;
        }

        /// <summary>Curve: every span sampled, each local minimum of the samples refined by Newton inside its span.</summary>
        public static bool OnCurve(Curve curve, Point3d point, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (curve == null || !curve.IsValid || !point.IsValid) return false;
            var domain = curve.Domain;
            if (curve is LineCurve line)
            {
                var s = Math.Max(0.0, Math.Min(1.0, line.Line.ClosestParameter(point)));
                t = domain.ParameterAt(s);
                return true;
            }

            if (curve is ArcCurve arcCurve)
            {
                // Rhino3dm's own arc projection, its angle mapped onto the curve's domain.
                var arc = arcCurve.Arc;
                var angle = arc.ClosestParameter(point);
                t = domain.ParameterAt(Math.Max(0.0, Math.Min(1.0, arc.AngleDomain.NormalizedParameterAt(angle))));
                return true;
            }

            var breaks = CurveExtensions.Breaks(curve, domain);
            var samples = curve.Degree <= 1 ? 2 : Math.Max(8, 2 * curve.Degree + 2);

            var best = double.MaxValue;
            for (var i = 1; i < breaks.Count; i++)
            {
                double a = breaks[i - 1], b = breaks[i];
                if (b <= a) continue;
                var ts = new double[samples + 1];
                var ds = new double[samples + 1];
                for (var j = 0; j <= samples; j++)
                {
                    ts[j] = a + (b - a) * j / samples;
                    ds[j] = curve.PointAt(ts[j]).DistanceTo(point);
                }
                for (var j = 0; j <= samples; j++)
                {
                    if (j > 0 && ds[j - 1] < ds[j] || j < samples && ds[j + 1] < ds[j]) continue;
                    var refined = Refine(curve, point, ts[j], a, b);
                    var d = curve.PointAt(refined).DistanceTo(point);
                    if (d < best) { best = d; t = refined; }
                }
            }
            return best < double.MaxValue;
        }

        private static double Refine(Curve curve, Point3d point, double t, double lo, double hi)
        {
            var distance = curve.PointAt(t).DistanceTo(point);
            for (var k = 0; k < 40; k++)
            {
                var d = curve.DerivativeAt(t, 2);
                if (d == null || d.Length < 3) break;
                var offset = new Point3d(d[0]) - point;
                var f = d[1] * offset;
                var slope = d[2] * offset + d[1] * d[1];
                if (slope <= 0) slope = d[1] * d[1];
                if (slope <= 0) break;
                var step = -f / slope;
                // Halve the step until it gets closer, staying inside the span.
                var improved = false;
                for (var h = 0; h < 30 && !improved; h++, step *= 0.5)
                {
                    var next = Math.Max(lo, Math.Min(hi, t + step));
                    var nd = curve.PointAt(next).DistanceTo(point);
                    if (nd <= distance)
                    {
                        improved = next != t;
                        var moved = Math.Abs(next - t);
                        t = next;
                        distance = nd;
                        if (moved <= 1e-13 * (hi - lo)) return t;
                    }
                }
                if (!improved) break;
            }
            return t;
        }

        /// <summary>Surface: a grid over the spans, its local minima refined by Newton in (u, v); nearest first.</summary>
        public static List<Hit> OnSurface(Surface surface, Point3d point)
        {
            var hits = new List<Hit>();
            if (surface == null || !point.IsValid) return hits;
            var us = Grid(surface, 0);
            var vs = Grid(surface, 1);
            var d = new double[us.Length, vs.Length];
            for (var i = 0; i < us.Length; i++)
                for (var j = 0; j < vs.Length; j++)
                    d[i, j] = surface.PointAt(us[i], vs[j]).DistanceTo(point);

            var starts = new List<(int, int)>();
            for (var i = 0; i < us.Length; i++)
                for (var j = 0; j < vs.Length; j++)
                {
                    var lowest = true;
                    for (var di = -1; di <= 1 && lowest; di++)
                        for (var dj = -1; dj <= 1 && lowest; dj++)
                        {
                            int ni = i + di, nj = j + dj;
                            if ((di != 0 || dj != 0) && ni >= 0 && nj >= 0 && ni < us.Length && nj < vs.Length && d[ni, nj] < d[i, j])
                                lowest = false;
                        }
                    if (lowest) starts.Add((i, j));
                }
            foreach (var (i, j) in starts.OrderBy(s => d[s.Item1, s.Item2]).Take(16))
                hits.Add(Refine(surface, point, us[i], vs[j]));
            return hits.OrderBy(h => h.Distance).ToList();
        }

        private static double[] Grid(Surface surface, int direction)
        {
            var domain = surface.Domain(direction);
            var breaks = new List<double> { domain.Min };
            foreach (var k in surface.GetSpanVector(direction) ?? new double[0])
                if (k > domain.Min && k < domain.Max) breaks.Add(k);
            breaks.Add(domain.Max);
            var per = Math.Max(2, Math.Min(8, 48 / breaks.Count)) * (surface.Degree(direction) <= 1 ? 1 : 2);
            var grid = new List<double>();
            for (var i = 1; i < breaks.Count; i++)
                for (var j = 0; j < per; j++)
                    grid.Add(breaks[i - 1] + (breaks[i] - breaks[i - 1]) * j / per);
            grid.Add(domain.Max);
            return grid.ToArray();
        }

        private static Hit Refine(Surface surface, Point3d point, double u, double v)
        {
            Interval du = surface.Domain(0), dv = surface.Domain(1);
            var distance = surface.PointAt(u, v).DistanceTo(point);
            for (var k = 0; k < 50; k++)
            {
                if (!surface.Evaluate(u, v, 2, out var at, out var d) || d == null || d.Length < 5) break;
                var offset = at - point;
                double gu = d[0] * offset, gv = d[1] * offset;
                double huu = d[0] * d[0] + d[2] * offset, huv = d[0] * d[1] + d[3] * offset, hvv = d[1] * d[1] + d[4] * offset;
                // Variables held at a bound the gradient pushes against are frozen.
                var freeU = !(u <= du.Min && gu > 0 || u >= du.Max && gu < 0);
                var freeV = !(v <= dv.Min && gv > 0 || v >= dv.Max && gv < 0);
                double su = 0, sv = 0;
                var det = huu * hvv - huv * huv;
                if (freeU && freeV && huu > 0 && det > 0) { su = (-gu * hvv + gv * huv) / det; sv = (-gv * huu + gu * huv) / det; }
                else
                {
                    // Gauss-Newton where the Hessian is not positive, one variable where the other is frozen.
                    double guu = d[0] * d[0], gvv = d[1] * d[1], cross = d[0] * d[1], gdet = guu * gvv - cross * cross;
                    if (freeU && freeV && gdet > 0) { su = (-gu * gvv + gv * cross) / gdet; sv = (-gv * guu + gu * cross) / gdet; }
                    else if (freeU && guu > 0) su = -gu / (huu > 0 ? huu : guu);
                    else if (freeV && gvv > 0) sv = -gv / (hvv > 0 ? hvv : gvv);
                }
                if (su == 0 && sv == 0) break;

                var improved = false;
                for (var h = 0; h < 30 && !improved; h++, su *= 0.5, sv *= 0.5)
                {
                    double nu = Math.Max(du.Min, Math.Min(du.Max, u + su)), nv = Math.Max(dv.Min, Math.Min(dv.Max, v + sv));
                    var nd = surface.PointAt(nu, nv).DistanceTo(point);
                    if (nd <= distance)
                    {
                        improved = nu != u || nv != v;
                        var moved = Math.Abs(nu - u) + Math.Abs(nv - v);
                        u = nu; v = nv; distance = nd;
                        if (moved <= 1e-15 * Math.Max(1.0, Math.Abs(u) + Math.Abs(v))) return new Hit { U = u, V = v, Distance = distance };
                    }
                }
                if (!improved) break;
            }
            return new Hit { U = u, V = v, Distance = distance };
        }

        /// <summary>A face loop as a polygon in the face's (u, v), its trims sampled densely where curved.</summary>
        public static List<Point2d> Outline(BrepLoop loop)
        {
            var polygon = new List<Point2d>();
            foreach (BrepTrim trim in loop.Trims)
            {
                var domain = trim.Domain;
                var steps = trim.IsLinear(RhinoMath.ZeroTolerance) ? 1 : 16 * Math.Max(1, trim.SpanCount);
                for (var i = 0; i < steps; i++)
                {
                    var p = trim.PointAt(domain.ParameterAt((double)i / steps));
                    polygon.Add(new Point2d(p.X, p.Y));
                }
            }
            return polygon;
        }

        /// <summary>Even-odd test over all the loops of a face (the outer one and its holes).</summary>
        public static bool Inside(List<List<Point2d>> loops, double u, double v)
        {
            var inside = false;
            foreach (var polygon in loops)
            {
                for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
                {
                    Point2d a = polygon[i], b = polygon[j];
                    if (a.Y > v != b.Y > v && u < (b.X - a.X) * (v - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                }
            }
            // A point on the boundary itself, within a hair, counts as inside.
            return inside || loops.Any(polygon => OnOutline(polygon, u, v));
        }

        private static bool OnOutline(List<Point2d> polygon, double u, double v)
        {
            var p = new Point2d(u, v);
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var line = new Line(new Point3d(polygon[j].X, polygon[j].Y, 0), new Point3d(polygon[i].X, polygon[i].Y, 0));
                var q = line.ClosestPoint(new Point3d(u, v, 0), true);
                if (q.DistanceTo(new Point3d(u, v, 0)) <= 1e-9 * Math.Max(1.0, line.Length)) return true;
            }
            return false;
        }

        /// <summary>The point of triangle abc nearest p (Ericson, Real-Time Collision Detection, 5.1.5).</summary>
        public static Point3d OnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            var vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            var vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            var va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            var denominator = va + vb + vc;
            if (Math.Abs(denominator) < 1e-300) return a;
            return a + ab * (vb / denominator) + ac * (vc / denominator);
        }
    }
}
