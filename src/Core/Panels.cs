using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace FacadeTools.Core
{
    /// <summary>
    /// A reading of a panel: its length, its height, whether it is flat, and its radius where it bends.
    /// </summary>
    public sealed class Panel
    {
        public int Index { get; set; }
        public bool Flat { get; set; }
        public double Radius { get; set; }
        public double Length { get; set; }
        public double Height { get; set; }
        public bool Fitted { get; set; }
        public string[] Said { get; set; } = System.Array.Empty<string>();

        public string Written { get; set; }

        public bool IsValid => Length > RhinoMath.ZeroTolerance;
    }

    public static class Panels
    {
        /// <summary>
        /// Reads a curve, or the lower edge of a surface, extrusion or brep, as a panel.
        ///
        /// A panel is flat when none of its rails bends. Otherwise its radius is the mean radius of the
        /// rails that do.
        /// </summary>
        public static Panel? Measure(GeometryBase? shape, double tolerance)
        {
            // Rise is the height of the whole shape's bounding box, not of its rails.
            var rails = Rails(shape, tolerance, out var rise);
            var pieces = 0;
            var curved = 0;
            var length = 0d;
            var radius = 0d;
            var fitted = false;
            foreach (var rail in rails)
            {
                // Invalid and zero-length rails are skipped and count toward neither length nor
                // radius.
                if (rail is null || !rail.IsValid) continue;
                var along = rail.GetLength();
                if (along <= RhinoMath.ZeroTolerance) continue;
                var reading = Read(rail, along, tolerance);
                pieces++;
                length += along;
                fitted |= reading.Fitted;
                if (!reading.Flat)
                {
                    curved++;
                    radius += reading.Radius;
                }
            }
            // Length is the mean rail length; a panel with no usable rail, or one too short, gives
            // null.
            if (pieces == 0) return null;
            var panel = new Panel
            {
                Height = rise,
                Length = length / pieces,
                Flat = curved == 0,
                Radius = curved == 0 ? 0d : radius / curved,
                Fitted = fitted,
            };
            return panel.IsValid ? panel : null;
        }

        private readonly struct Reading
        {
            public Reading(bool flat, double radius, bool fitted)
            {
                Flat = flat;
                Radius = radius;
                Fitted = fitted;
            }

            public bool Flat { get; }
            public double Radius { get; }
            public bool Fitted { get; }
        }

        // The lower edge is where each panel rests, and it is the rail that decides. A curve has no
        // cross-section, so it is taken as the rail itself.
        private static List<Curve> Rails(GeometryBase? shape, double tolerance, out double rise)
        {
            rise = 0d;
            var rails = new List<Curve>();
            if (shape is null) return rails;
            var box = shape.GetBoundingBox(true);
            if (box.IsValid) rise = box.Max.Z - box.Min.Z;

            if (shape is Curve curve)
            {
                rails.Add(curve);
                return rails;
            }

            var brep = shape as Brep;
            // An extrusion or surface is turned into a brep so all shapes take the same
            // bottom-edge path.
            if (brep is null && shape is Extrusion extrusion) brep = extrusion.ToBrep(true);
            if (brep is null && shape is Surface surface) brep = surface.ToBrep();
            if (brep is null) return rails;

            return Sides(Bottom(brep, tolerance), tolerance);
        }

        private static List<Curve> Bottom(Brep brep, double tolerance)
        {
            var edges = new List<Curve>();
            var box = brep.GetBoundingBox(true);
            if (!box.IsValid) return edges;

            // An edge belongs to the bottom when it is level and sits at the foot of the bounding box, to a
            // tolerance taken from the height of the whole.
            var flat = System.Math.Max(tolerance, (box.Max.Z - box.Min.Z) * 0.001);
            foreach (var edge in brep.Edges)
            {
                var edgeBox = edge.GetBoundingBox(true);
                if (!edgeBox.IsValid) continue;
                if (edgeBox.Max.Z - edgeBox.Min.Z > flat) continue;
                if (edgeBox.Min.Z > box.Min.Z + flat) continue;
                var duplicate = edge.DuplicateCurve();
                if (duplicate is not null) edges.Add(duplicate);
            }

            if (edges.Count <= 1) return edges;
            var joined = Curve.JoinCurves(edges, System.Math.Max(tolerance, flat));
            // If joining fails, the unjoined edges are used as separate rails.
            if (joined is null || joined.Length == 0) return edges;
            return new List<Curve>(joined);
        }

        // Of the runs, the longest is kept; a second nearly as long is kept beside it when the two lie
        // apart, and joined onto it when they meet.
        private static List<Curve> Sides(List<Curve> joined, double tolerance)
        {
            var runs = new List<Curve>();
            foreach (var curve in joined) runs.AddRange(Runs(curve, tolerance));
            if (runs.Count <= 1) return runs;

            runs.Sort((left, right) => right.GetLength().CompareTo(left.GetLength()));
            var longest = runs[0];
            var second = runs[1];
            // The second run counts as nearly as long at 80% of the longest or more.
            var nearlyAsLong = second.GetLength() >= longest.GetLength() * 0.8;
            var apart = Gap(longest, second) > System.Math.Max(tolerance * 10, RhinoMath.ZeroTolerance);
            if (nearlyAsLong && apart) return new List<Curve> { longest, second };
            if (nearlyAsLong)
            {
                var joinedPair = Curve.JoinCurves(new[] { longest, second }, tolerance);
                if (joinedPair is not null && joinedPair.Length == 1) return new List<Curve> { joinedPair[0] };
            }
            return new List<Curve> { longest };
        }

        // A rail can change its mind halfway along. Each run either side of a kink is judged on its own,
        // while segments that meet at a tangent stay in one run.
        private static List<Curve> Runs(Curve curve, double tolerance)
        {
            var result = new List<Curve>();
            var segments = curve.DuplicateSegments();
            // A curve with no segments is treated as one segment of itself.
            if (segments is null || segments.Length == 0) segments = new[] { curve.DuplicateCurve() };
            var run = new List<Curve> { segments[0] };
            for (var i = 1; i < segments.Length; i++)
            {
                if (Smooth(segments[i - 1], segments[i])) { run.Add(segments[i]); continue; }
                result.Add(Join(run, tolerance));
                run = new List<Curve> { segments[i] };
            }
            result.Add(Join(run, tolerance));

            // On a closed rail the last run and the first are one run when they meet smoothly
            // across the seam.
            if (curve.IsClosed && result.Count > 1 && Smooth(segments[segments.Length - 1], segments[0]))
            {
                result[0] = Join(new List<Curve> { result[result.Count - 1], result[0] }, tolerance);
                result.RemoveAt(result.Count - 1);
            }
            return result;
        }

        private static bool Smooth(Curve before, Curve after)
        {
            // Segments within 3 degrees of each other at their meeting point count as one run.
            return before.TangentAtEnd.IsParallelTo(after.TangentAtStart, RhinoMath.ToRadians(3.0)) == 1;
        }

        private static Curve Join(List<Curve> run, double tolerance)
        {
            if (run.Count == 1) return run[0];
            var joined = Curve.JoinCurves(run, tolerance);
            return joined is null || joined.Length == 0 ? run[0] : joined[0];
        }

        private static double Gap(Curve one, Curve two)
        {
            var oneEnds = new[] { one.PointAtStart, one.PointAtEnd };
            var twoEnds = new[] { two.PointAtStart, two.PointAtEnd };
            var apart = double.MaxValue;
            foreach (var a in oneEnds)
            {
                foreach (var b in twoEnds) apart = System.Math.Min(apart, a.DistanceTo(b));
            }
            return apart;
        }

        private static Reading Read(Curve rail, double length, double tolerance)
        {
            // Exact circles, arcs and lines are read first; only a curve that is none of these is
            // fitted.
            if (rail.IsClosed && rail.TryGetCircle(out var circle, tolerance))
                return new Reading(false, circle.Radius, false);
            if (rail.TryGetArc(out var arc, tolerance))
                return new Reading(false, arc.Radius, false);
            if (rail.IsLinear(tolerance))
                return new Reading(true, 0d, false);

            // A closed rail is fitted through three points a third apart; an open one through its ends
            // and its middle.
            var a = rail.IsClosed ? At(rail, 0d) : rail.PointAtStart;
            var b = rail.IsClosed ? At(rail, length / 3d) : At(rail, length / 2d);
            var c = rail.IsClosed ? At(rail, length * 2.0 / 3.0) : rail.PointAtEnd;
            var fit = new Arc(a, b, c);
            // Three points in a line give no valid arc, so the rail reads as flat but fitted.
            if (!fit.IsValid || fit.Radius <= RhinoMath.ZeroTolerance) return new Reading(true, 0d, true);

            // Three points always have an arc through them, so a rail that strays off that circle is
            // marked as fitted.
            if (Strays(rail, fit, System.Math.Max(tolerance, length * 0.0001)))
                return new Reading(false, fit.Radius, true);
            return new Reading(false, fit.Radius, false);
        }

        private static Point3d At(Curve curve, double along)
        {
            return curve.LengthParameter(along, out var t)
                ? curve.PointAt(t)
                : curve.PointAtNormalizedLength(along / System.Math.Max(curve.GetLength(), RhinoMath.ZeroTolerance));
        }

        private static bool Strays(Curve curve, Arc fit, double allowed)
        {
            // A closed rail goes all the way round, so it is held against the whole circle.
            using var circle = curve.IsClosed ? new ArcCurve(new Circle(fit)) : new ArcCurve(fit);
            // Fifteen inner points at sixteenths of the length are checked; the ends are not.
            for (var i = 1; i < 16; i++)
            {
                var point = curve.PointAtNormalizedLength(i / 16.0);
                // A failed closest-point search counts as straying.
                if (!circle.ClosestPoint(point, out var t)) return true;
                if (point.DistanceTo(circle.PointAt(t)) > allowed) return true;
            }
            return false;
        }
    }
}
