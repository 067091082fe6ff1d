// Stand-in for RhinoCommon's Brep.TransformComponent and BrepFaceList.SplitKinkyFaces, which
// Rhino3dm lacks, as C# 14 extension members. Only Rhino's kernel can do either in general; this
// plain version handles the breps the jobs meet and returns false for the rest:
// - TransformComponent moves the listed vertices (edges and faces listed move their vertices).
//   Edges and faces whose vertices all move, or all stay, are transformed whole or kept. An edge
//   with one end moved must be straight and stays straight. A face whose vertices move apart must
//   be either an untrimmed ruled face (two control points across, as extruded sides, box faces
//   and cylinder walls are) whose two ends each move whole or stay, which takes the move into
//   its control points, or planar, which is rebuilt as a plane through its moved edges (false
//   when they no longer lie in one plane within the tolerance). The brep is rebuilt in place with
//   Rhino3dm's low-level builder, keeping its vertices, edges, faces and loops in their order.
// - SplitKinkyFaces looks for creases sharper than the angle on every face's surface (its G1
//   discontinuities in u and v). With none it returns false. Untrimmed faces are cut at their
//   creases into one face per piece, neighbouring edges split where the new vertices land on them,
//   and the whole brep is joined again by matching edges; a crease on a trimmed face gives false.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public static class BrepEditExtensions
    {
        extension(Brep brep)
        {
            /// <summary>Moves brep vertices, their edges and faces following; false when this brep cannot be edited so.</summary>
            public bool TransformComponent(IEnumerable<ComponentIndex> components, Transform xform, double tolerance, double timeLimit, bool useMultipleThreads)
            {
                if (brep == null || components == null || !xform.IsValid) return false;
                var moving = new HashSet<int>();
                foreach (var component in components)
                {
                    var i = component.Index;
                    switch (component.ComponentIndexType)
                    {
                        case ComponentIndexType.BrepVertex when i >= 0 && i < brep.Vertices.Count:
                            moving.Add(i);
                            break;
                        case ComponentIndexType.BrepEdge when i >= 0 && i < brep.Edges.Count:
                            moving.Add(brep.Edges[i].StartVertex.VertexIndex);
                            moving.Add(brep.Edges[i].EndVertex.VertexIndex);
                            break;
                        case ComponentIndexType.BrepFace when i >= 0 && i < brep.Faces.Count:
                            moving.UnionWith(Shell.FaceVertices(brep.Faces[i]));
                            break;
                        default:
                            return false;
                    }
                }
                if (moving.Count == 0) return false;
                var shell = Shell.Moved(brep, moving, xform, tolerance > 0 ? tolerance : 0.001);
                var rebuilt = shell?.Build();
                return rebuilt != null && Shell.Replace(brep, rebuilt);
            }
        }

        extension(BrepFaceList faces)
        {
            /// <summary>Splits faces at creases sharper than kinkTolerance (radians); false when there are none.</summary>
            public bool SplitKinkyFaces(double kinkTolerance, bool compact)
            {
                if (faces == null || faces.Count == 0) return false;
                var brep = faces[0].Brep;
                var cosine = Math.Cos(Math.Max(kinkTolerance, RhinoMath.DefaultAngleTolerance * 1e-3));
                var kinks = new List<double>[faces.Count, 2];
                var any = false;
                for (var f = 0; f < faces.Count; f++)
                {
                    var surface = faces[f].UnderlyingSurface();
                    for (var direction = 0; direction < 2; direction++)
                    {
                        kinks[f, direction] = Creases(surface, direction, cosine);
                        any |= kinks[f, direction].Count > 0;
                    }
                }
                if (!any) return false;

                var pieces = new List<Shell.Piece>();
                for (var f = 0; f < faces.Count; f++)
                {
                    var face = faces[f];
                    if (kinks[f, 0].Count == 0 && kinks[f, 1].Count == 0) pieces.Add(Shell.Piece.Of(face));
                    else if (!face.IsSurface) return false;
                    else pieces.AddRange(Shell.Piece.Cut(face, kinks[f, 0], kinks[f, 1]));
                }
                var size = brep.GetBoundingBox(false).Diagonal.Length;
                var tolerance = Math.Max(1e-9, Math.Max(1e-7 * size, brep.Edges.Cast<BrepEdge>().Select(e => e.Tolerance).Where(t => t > 0 && t < 1e10).DefaultIfEmpty(0).Max()));
                var rebuilt = Shell.Joined(pieces, tolerance)?.Build();
                return rebuilt != null && Shell.Replace(brep, rebuilt);
            }
        }

        /// <summary>The parameters inside the surface's domain where it turns by more than the angle across a line of constant parameter.</summary>
        private static List<double> Creases(Surface surface, int direction, double cosine)
        {
            var found = new List<double>();
            var domain = surface.Domain(direction);
            var from = domain.Min;
            while (surface.GetNextDiscontinuity(direction, Continuity.G1_continuous, from, domain.Max, cosine, 0.0, out var t) && t > from && t < domain.Max)
            {
                found.Add(t);
                from = t;
            }
            return found;
        }
    }

    /// <summary>
    /// A brep taken apart: vertex points, edge curves between vertices, and faces with loops of
    /// trims that use the edges. Built again with Rhino3dm's Brep builder.
    /// </summary>
    internal sealed class Shell
    {
        internal sealed class Edge
        {
            public Curve Curve;
            public int Start, End;
        }

        internal sealed class Trim
        {
            public int Edge = -1, Vertex = -1;   // an edge, or the vertex of a singular trim
            public bool Reversed;
            public Curve Curve2d;
        }

        internal sealed class Loop
        {
            public BrepLoopType Type;
            public List<Trim> Trims = new List<Trim>();
        }

        internal sealed class Face
        {
            public Surface Surface;
            public bool Reversed;
            public List<Loop> Loops = new List<Loop>();
        }

        public readonly List<Point3d> Vertices = new List<Point3d>();
        public readonly List<Edge> Edges = new List<Edge>();
        public readonly List<Face> Faces = new List<Face>();

        public static IEnumerable<int> FaceVertices(BrepFace face)
            => face.Loops.SelectMany(loop => loop.Trims).Select(trim => trim.StartVertex?.VertexIndex ?? -1).Where(i => i >= 0).Distinct();

        /// <summary>The brep with some vertices moved, or null when a face or edge cannot follow them.</summary>
        public static Shell Moved(Brep brep, HashSet<int> moving, Transform xform, double tolerance)
        {
            var shell = new Shell();
            foreach (BrepVertex vertex in brep.Vertices)
            {
                var point = vertex.Location;
                if (moving.Contains(vertex.VertexIndex)) point.Transform(xform);
                shell.Vertices.Add(point);
            }
            foreach (BrepEdge edge in brep.Edges)
            {
                int start = edge.StartVertex.VertexIndex, end = edge.EndVertex.VertexIndex;
                var curve = edge.DuplicateCurve();
                bool startMoves = moving.Contains(start), endMoves = moving.Contains(end);
                if (startMoves && endMoves) curve.Transform(xform);
                else if (startMoves || endMoves)
                {
                    if (!curve.IsLinear(tolerance)) return null;
                    var domain = curve.Domain;
                    curve = new LineCurve(shell.Vertices[start], shell.Vertices[end]) { Domain = domain };
                }
                shell.Edges.Add(new Edge { Curve = curve, Start = start, End = end });
            }
            foreach (BrepFace face in brep.Faces)
            {
                var corners = FaceVertices(face).ToList();
                var moved = corners.Count(moving.Contains);
                var made = moved == 0 || moved == corners.Count
                    ? Kept(face, moved == 0 ? Transform.Identity : xform)
                    : Ruled(face, moving, xform) ?? Flattened(face, shell, tolerance);
                if (made == null) return null;
                shell.Faces.Add(made);
            }
            return shell;
        }

        /// <summary>A face moved whole (or not at all): its surface transformed, its trims as they were.</summary>
        private static Face Kept(BrepFace face, Transform xform)
        {
            var surface = (Surface)face.UnderlyingSurface().Duplicate();
            if (!xform.IsIdentity) surface.Transform(xform);
            return WithLoops(face, surface);
        }

        private static Face WithLoops(BrepFace face, Surface surface)
        {
            var made = new Face { Surface = surface, Reversed = face.OrientationIsReversed };
            foreach (BrepLoop loop in face.Loops)
            {
                var copy = new Loop { Type = loop.LoopType };
                foreach (BrepTrim trim in loop.Trims)
                    copy.Trims.Add(new Trim
                    {
                        Edge = trim.Edge?.EdgeIndex ?? -1,
                        Vertex = trim.Edge == null ? trim.StartVertex?.VertexIndex ?? -1 : -1,
                        Reversed = trim.IsReversed(),
                        Curve2d = trim.DuplicateCurve(),
                    });
                made.Loops.Add(copy);
            }
            return made;
        }

        /// <summary>
        /// An untrimmed ruled face (straight, two control points across: extruded sides, quads,
        /// cylinders) whose two ends each move whole or stay: the moving end's control points move.
        /// </summary>
        private static Face Ruled(BrepFace face, HashSet<int> moving, Transform xform)
        {
            if (!face.IsSurface) return null;
            var surface = face.UnderlyingSurface();
            var nurbs = surface.ToNurbsSurface();
            if (nurbs == null || nurbs.Domain(0) != surface.Domain(0) || nurbs.Domain(1) != surface.Domain(1)) return null;
            var trims = face.Loops.SelectMany(loop => loop.Trims).ToList();
            for (var direction = 0; direction < 2; direction++)
            {
                var count = direction == 0 ? nurbs.Points.CountU : nurbs.Points.CountV;
                if (nurbs.Degree(direction) != 1 || count != 2) continue;
                var ends = direction == 0 ? new[] { IsoStatus.West, IsoStatus.East } : new[] { IsoStatus.South, IsoStatus.North };
                var moves = new bool[2];
                var fits = true;
                for (var k = 0; k < 2 && fits; k++)
                {
                    var corners = trims.Where(trim => trim.IsoStatus == ends[k])
                        .SelectMany(trim => new[] { trim.StartVertex.VertexIndex, trim.EndVertex.VertexIndex }).Distinct().ToList();
                    moves[k] = corners.Count > 0 && corners.All(moving.Contains);
                    fits = corners.Count > 0 && (moves[k] || !corners.Any(moving.Contains));
                }
                if (!fits || moves[0] == moves[1]) continue;

                var row = moves[0] ? 0 : 1;
                var across = direction == 0 ? nurbs.Points.CountV : nurbs.Points.CountU;
                for (var i = 0; i < across; i++)
                {
                    int u = direction == 0 ? row : i, v = direction == 0 ? i : row;
                    var point = nurbs.Points.GetControlPoint(u, v);
                    var location = point.Location;
                    location.Transform(xform);
                    nurbs.Points.SetControlPoint(u, v, new ControlPoint(location, point.Weight));
                }
                return WithLoops(face, nurbs);
            }
            return null;
        }

        /// <summary>A planar face whose corners moved apart: a new plane through its new edges, trims projected onto it.</summary>
        private static Face Flattened(BrepFace face, Shell shell, double tolerance)
        {
            var old = face.UnderlyingSurface();
            if (!old.IsPlanar(tolerance)) return null;
            var trims = face.Loops.SelectMany(loop => loop.Trims).ToList();
            if (trims.Any(trim => trim.Edge == null)) return null;

            var points = new List<Point3d>();
            foreach (var trim in trims)
            {
                var curve = shell.Edges[trim.Edge.EdgeIndex].Curve;
                var steps = curve.IsLinear(RhinoMath.ZeroTolerance) ? 1 : 16;
                for (var i = 0; i <= steps; i++) points.Add(curve.PointAt(curve.Domain.ParameterAt((double)i / steps)));
            }
            if (Plane.FitPlaneToPoints(points, out var plane, out var deviation) != PlaneFitResult.Success || deviation > tolerance)
                return null;
            // Facing as the old surface did, and lined up with the first straight edge, so a
            // rectangle gets a surface that fits it exactly.
            var normal = old.NormalAt(old.Domain(0).Mid, old.Domain(1).Mid);
            if (plane.ZAxis * normal < 0) plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
            var straight = trims.Select(trim => shell.Edges[trim.Edge.EdgeIndex].Curve).FirstOrDefault(curve => curve.IsLinear(tolerance));
            if (straight != null)
            {
                var along = straight.PointAtEnd - straight.PointAtStart;
                along -= (along * plane.ZAxis) * plane.ZAxis;
                if (along.Unitize()) plane = new Plane(plane.Origin, along, Vector3d.CrossProduct(plane.ZAxis, along));
            }

            var toPlane = Transform.PlaneToPlane(plane, Plane.WorldXY);
            var flatten = Transform.PlanarProjection(Plane.WorldXY) * toPlane;
            var made = new Face { Reversed = face.OrientationIsReversed };
            var box = BoundingBox.Empty;
            foreach (BrepLoop loop in face.Loops)
            {
                var copy = new Loop { Type = loop.LoopType };
                foreach (BrepTrim trim in loop.Trims)
                {
                    var reversed = trim.IsReversed();
                    var flat = shell.Edges[trim.Edge.EdgeIndex].Curve.DuplicateCurve();
                    if (reversed) flat.Reverse();
                    flat.Transform(flatten);
                    if (!flat.ChangeDimension(2)) flat = flat.ToNurbsCurve();
                    if (flat == null || !flat.ChangeDimension(2)) return null;
                    box.Union(flat.GetBoundingBox(false));
                    copy.Trims.Add(new Trim { Edge = trim.Edge.EdgeIndex, Reversed = reversed, Curve2d = flat });
                }
                made.Loops.Add(copy);
            }
            made.Surface = new PlaneSurface(plane, new Interval(box.Min.X, box.Max.X), new Interval(box.Min.Y, box.Max.Y));
            return made;
        }

        /// <summary>The brep this shell describes, or null when Rhino3dm finds it invalid.</summary>
        public Brep Build()
        {
            // Tolerances are worked out here: Rhino3dm leaves computed edge tolerances unset, and
            // its edge tolerance setter does not take.
            var vertexGaps = new double[Vertices.Count];
            var edgeGaps = new double[Edges.Count];
            foreach (var edge in Edges)
            {
                vertexGaps[edge.Start] = Math.Max(vertexGaps[edge.Start], Vertices[edge.Start].DistanceTo(edge.Curve.PointAtStart));
                vertexGaps[edge.End] = Math.Max(vertexGaps[edge.End], Vertices[edge.End].DistanceTo(edge.Curve.PointAtEnd));
            }
            foreach (var face in Faces)
                foreach (var trim in face.Loops.SelectMany(loop => loop.Trims).Where(trim => trim.Edge >= 0))
                    edgeGaps[trim.Edge] = Math.Max(edgeGaps[trim.Edge], Gap(face.Surface, trim.Curve2d, Edges[trim.Edge].Curve));

            var brep = new Brep();
            for (var i = 0; i < Vertices.Count; i++) brep.Vertices.Add(Vertices[i], Loose(vertexGaps[i]));
            for (var i = 0; i < Edges.Count; i++)
                brep.Edges.Add(Edges[i].Start, Edges[i].End, brep.AddEdgeCurve(Edges[i].Curve), Loose(edgeGaps[i]));
            foreach (var face in Faces)
            {
                var made = brep.Faces.Add(brep.AddSurface(face.Surface));
                made.OrientationIsReversed = face.Reversed;
                foreach (var loop in face.Loops)
                {
                    var builtLoop = brep.Loops.Add(loop.Type, made);
                    foreach (var trim in loop.Trims)
                    {
                        var curve = brep.AddTrimCurve(trim.Curve2d);
                        var iso = face.Surface.IsIsoparametric(trim.Curve2d);
                        var built = trim.Edge >= 0
                            ? brep.Trims.Add(brep.Edges[trim.Edge], trim.Reversed, builtLoop, curve)
                            : brep.Trims.AddSingularTrim(brep.Vertices[trim.Vertex], builtLoop, iso, curve);
                        built.IsoStatus = iso;
                        built.SetTolerances(0.0, 0.0);
                    }
                }
            }
            brep.SetTolerancesBoxesAndFlags(false, false, false, false, true, true, true, true);
            return brep.IsValid ? brep : null;
        }

        private static double Loose(double gap) => gap <= 1e-12 ? 0.0 : 1.01 * gap;

        /// <summary>How far the edge strays from the surface along the trim's 2d curve.</summary>
        private static double Gap(Surface surface, Curve flat, Curve edge)
        {
            var gap = 0.0;
            for (var i = 0; i <= 8; i++)
            {
                var uv = flat.PointAt(flat.Domain.ParameterAt(i / 8.0));
                var onFace = surface.PointAt(uv.X, uv.Y);
                if (edge.ClosestPoint(onFace, out var t)) gap = Math.Max(gap, edge.PointAt(t).DistanceTo(onFace));
            }
            return gap;
        }

        /// <summary>Puts the rebuilt brep's parts in place of the old brep's, so the caller's instance holds the result.</summary>
        public static bool Replace(Brep brep, Brep rebuilt)
        {
            for (var i = brep.Faces.Count - 1; i >= 0; i--) brep.Faces.RemoveAt(i);
            brep.Compact();
            if (brep.Faces.Count != 0 || brep.Edges.Count != 0 || brep.Vertices.Count != 0) return false;
            brep.Append(rebuilt);
            brep.SetTolerancesBoxesAndFlags(true, false, false, false, false, false, false, true);
            return brep.Vertices.Count == rebuilt.Vertices.Count && brep.Faces.Count == rebuilt.Faces.Count;
        }

        /// <summary>A face as a surface with loops of trims, each trim with its 3d curve (null where singular) running along the loop.</summary>
        internal sealed class Piece
        {
            public Surface Surface;
            public bool Reversed;
            public List<(BrepLoopType Type, List<(Curve Curve3d, Curve Curve2d, Point3d At)> Trims)> Loops = new List<(BrepLoopType, List<(Curve, Curve, Point3d)>)>();

            public static Piece Of(BrepFace face)
            {
                var piece = new Piece { Surface = (Surface)face.UnderlyingSurface().Duplicate(), Reversed = face.OrientationIsReversed };
                foreach (BrepLoop loop in face.Loops)
                {
                    var trims = new List<(Curve, Curve, Point3d)>();
                    foreach (BrepTrim trim in loop.Trims)
                    {
                        var curve = trim.Edge?.DuplicateCurve();
                        if (curve != null && trim.IsReversed()) curve.Reverse();
                        trims.Add((curve, trim.DuplicateCurve(), trim.StartVertex.Location));
                    }
                    piece.Loops.Add((loop.LoopType, trims));
                }
                return piece;
            }

            /// <summary>An untrimmed face cut at parameters in u and v into its grid of sub-surfaces, each a face of its own.</summary>
            public static IEnumerable<Piece> Cut(BrepFace face, List<double> us, List<double> vs)
            {
                var surface = face.UnderlyingSurface();
                var u = new[] { surface.Domain(0).Min }.Concat(us).Concat(new[] { surface.Domain(0).Max }).ToList();
                var v = new[] { surface.Domain(1).Min }.Concat(vs).Concat(new[] { surface.Domain(1).Max }).ToList();
                for (var i = 1; i < u.Count; i++)
                    for (var j = 1; j < v.Count; j++)
                    {
                        var part = surface.Trim(new Interval(u[i - 1], u[i]), new Interval(v[j - 1], v[j]));
                        if (part == null) yield break;
                        yield return Whole(part, face.OrientationIsReversed);
                    }
            }

            private static Piece Whole(Surface surface, bool reversed)
            {
                Interval du = surface.Domain(0), dv = surface.Domain(1);
                var corners = new[] { new Point2d(du.Min, dv.Min), new Point2d(du.Max, dv.Min), new Point2d(du.Max, dv.Max), new Point2d(du.Min, dv.Max) };
                var sides = new[] { surface.IsoCurve(0, dv.Min), surface.IsoCurve(1, du.Max), surface.IsoCurve(0, dv.Max), surface.IsoCurve(1, du.Min) };
                var trims = new List<(Curve, Curve, Point3d)>();
                for (var k = 0; k < 4; k++)
                {
                    Point2d a = corners[k], b = corners[(k + 1) % 4];
                    var flat = new LineCurve(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0));
                    flat.ChangeDimension(2);
                    var side = sides[k];
                    if (k >= 2) side?.Reverse();
                    var degenerate = side == null || side.GetLength() <= RhinoMath.ZeroTolerance;
                    trims.Add((degenerate ? null : side, flat, surface.PointAt(a.X, a.Y)));
                }
                var piece = new Piece { Surface = surface, Reversed = reversed };
                piece.Loops.Add((BrepLoopType.Outer, trims));
                return piece;
            }
        }

        /// <summary>Pieces joined where their vertices and edges meet, edges split where another piece's vertex lies on them.</summary>
        public static Shell Joined(List<Piece> pieces, double tolerance)
        {
            var shell = new Shell();
            int VertexAt(Point3d point)
            {
                for (var i = 0; i < shell.Vertices.Count; i++)
                    if (shell.Vertices[i].DistanceTo(point) <= tolerance) return i;
                shell.Vertices.Add(point);
                return shell.Vertices.Count - 1;
            }
            foreach (var piece in pieces)
                foreach (var loop in piece.Loops)
                    foreach (var (curve, _, at) in loop.Trims)
                    {
                        VertexAt(at);
                        if (curve != null) { VertexAt(curve.PointAtStart); VertexAt(curve.PointAtEnd); }
                    }

            foreach (var piece in pieces)
            {
                var face = new Face { Surface = piece.Surface, Reversed = piece.Reversed };
                foreach (var (type, trims) in piece.Loops)
                {
                    var loop = new Loop { Type = type };
                    foreach (var (curve, flat, at) in trims)
                    {
                        if (curve == null)
                        {
                            loop.Trims.Add(new Trim { Vertex = VertexAt(at), Curve2d = flat });
                            continue;
                        }
                        foreach (var (part, partFlat) in SplitAtVertices(curve, flat, piece.Surface, shell.Vertices, tolerance))
                        {
                            int start = VertexAt(part.PointAtStart), end = VertexAt(part.PointAtEnd);
                            var (edge, reversed) = shell.EdgeFor(part, start, end, tolerance);
                            loop.Trims.Add(new Trim { Edge = edge, Reversed = reversed, Curve2d = partFlat });
                        }
                    }
                    face.Loops.Add(loop);
                }
                shell.Faces.Add(face);
            }
            return shell;
        }

        private static IEnumerable<(Curve, Curve)> SplitAtVertices(Curve curve, Curve flat, Surface surface, List<Point3d> vertices, double tolerance)
        {
            var cuts = new List<(double T, Point3d At)>();
            foreach (var vertex in vertices)
            {
                if (vertex.DistanceTo(curve.PointAtStart) <= tolerance || vertex.DistanceTo(curve.PointAtEnd) <= tolerance) continue;
                if (curve.ClosestPoint(vertex, out var t) && curve.PointAt(t).DistanceTo(vertex) <= tolerance) cuts.Add((t, vertex));
            }
            if (cuts.Count == 0)
            {
                yield return (curve, flat);
                yield break;
            }
            cuts.Sort((a, b) => a.T.CompareTo(b.T));
            // Cut by trimming between the cuts, which also works on closed curves (Split would wrap).
            var ts = new List<double> { curve.Domain.Min };
            var ss = new List<double> { flat.Domain.Min };
            foreach (var (t, at) in cuts)
            {
                surface.ClosestPoint(at, out var u, out var v);
                flat.ClosestPoint(new Point3d(u, v, 0), out var s);
                ts.Add(t);
                ss.Add(s);
            }
            ts.Add(curve.Domain.Max);
            ss.Add(flat.Domain.Max);
            var parts = new List<(Curve, Curve)>();
            for (var i = 1; i < ts.Count; i++)
            {
                var part = ts[i] > ts[i - 1] ? curve.Trim(ts[i - 1], ts[i]) : null;
                var partFlat = ss[i] > ss[i - 1] ? flat.Trim(ss[i - 1], ss[i]) : null;
                if (part == null || partFlat == null)
                {
                    parts = new List<(Curve, Curve)> { (curve, flat) };
                    break;
                }
                parts.Add((part, partFlat));
            }
            foreach (var part in parts) yield return part;
        }

        /// <summary>The edge this trim's curve runs along, made when there is none yet, and whether the trim runs against it.</summary>
        private (int, bool) EdgeFor(Curve curve, int start, int end, double tolerance)
        {
            var middle = curve.PointAt(curve.Domain.Mid);
            for (var i = 0; i < Edges.Count; i++)
            {
                var edge = Edges[i];
                if (!(edge.Start == start && edge.End == end || edge.Start == end && edge.End == start)) continue;
                if (!edge.Curve.ClosestPoint(middle, out var t) || edge.Curve.PointAt(t).DistanceTo(middle) > tolerance) continue;
                var reversed = start != end ? edge.Start != start : curve.TangentAt(curve.Domain.Mid) * edge.Curve.TangentAt(t) < 0;
                return (i, reversed);
            }
            Edges.Add(new Edge { Curve = curve, Start = start, End = end });
            return (Edges.Count - 1, false);
        }
    }
}
