using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace FacadeTools.Core
{
    /// <summary>
    /// Works out whether curves have to be flipped so that they run the same
    /// way round as a guide curve.
    /// </summary>
    public static class Directions
    {
        /// <summary>
        /// Decides whether curve has to be flipped so that it runs the same way
        /// round as guide. Closed planar curves are compared by orientation,
        /// everything else by the direction from start to end.
        /// </summary>
        public static bool ShouldReverse(Curve guide, Curve curve, double tolerance)
        {
            // Invalid or missing input is reported as no flip rather than thrown.
            if (guide == null || curve == null || !guide.IsValid || !curve.IsValid) return false;
            if (ReferenceEquals(guide, curve)) return false;

            bool opposed;
            // When the closed-curve test cannot decide, the start-to-end comparison below is used
            // instead.
            if (guide.IsClosed && curve.IsClosed && Handedness(guide, curve, tolerance, out opposed))
                return opposed;

            var a = Run(guide);
            var b = Run(curve);
            // A closed curve whose start tangent is zero, or a zero span, gives no direction, so
            // nothing is flipped.
            if (!a.IsValid || !b.IsValid || a.IsZero || b.IsZero) return false;

            // Negative dot product means the runs point more than 90 degrees apart.
            return a * b < 0.0;
        }

        private static bool Handedness(Curve guide, Curve curve, double tolerance, out bool opposed)
        {
            opposed = false;

            Plane plane;
            // Orientation is read in the guide's plane for both, so the two answers share one
            // frame.
            if (!guide.TryGetPlane(out plane, tolerance)) return false;
            if (!curve.IsPlanar(tolerance)) return false;

            var a = guide.ClosedCurveOrientation(plane);
            var b = curve.ClosedCurveOrientation(plane);
            if (a == CurveOrientation.Undefined || b == CurveOrientation.Undefined) return false;

            opposed = a != b;
            return true;
        }

        /// <summary>
        /// Decides on the winding about a shared frame of reference: a curve
        /// wrapping round in the same sense as the guide about the frame's Z axis
        /// runs with it. Falls back to <see cref="ShouldReverse"/> when the frame
        /// is invalid or a winding is too small to tell.
        /// </summary>
        public static bool ShouldReverseAround(Curve guide, Curve curve, Plane frame, double tolerance)
        {
            if (guide == null || curve == null || !guide.IsValid || !curve.IsValid) return false;
            if (ReferenceEquals(guide, curve)) return false;
            if (!frame.IsValid) return ShouldReverse(guide, curve, tolerance);

            double a = Winding(guide, frame);
            double b = Winding(curve, frame);

            // The threshold is relative to the guide's winding, with an absolute floor for tiny
            // guides.
            double scale = Math.Max(RhinoMath.ZeroTolerance, Math.Abs(a) * 1e-06);
            if (Math.Abs(b) <= scale || Math.Abs(a) <= scale)
                return ShouldReverse(guide, curve, tolerance);

            return (a > 0.0) != (b > 0.0);
        }

        /// <summary>
        /// The signed swing of curve about a frame: positive when it follows the
        /// frame's right-hand rotation, negative against it.
        /// </summary>
        public static double Winding(Curve curve, Plane frame)
        {
            if (curve == null || !curve.IsValid || !frame.IsValid) return 0.0;

            var steps = curve.DivideByCount(32, true);
            if (steps == null || steps.Length < 2) return 0.0;

            double total = 0.0;
            var previous = curve.PointAt(steps[0]);
            // A closed curve's samples stop short of its seam, so one more step, back to the first, closes it.
            int count = curve.IsClosed ? steps.Length + 1 : steps.Length;
            for (int i = 1; i < count; i++)
            {
                var current = curve.PointAt(steps[i % steps.Length]);
                // Each term is twice the signed area swept between two samples as seen from the
                // origin along Z.
                total += Vector3d.CrossProduct(previous - frame.Origin, current - frame.Origin) * frame.ZAxis;
                previous = current;
            }
            return total;
        }

        /// <summary>
        /// A reference frame for a set of curves: a plane fitted through their
        /// points with its origin at their centroid, or, when no plane can be
        /// fitted, a plane at the centroid facing the world Z axis.
        /// </summary>
        public static Plane Frame(IReadOnlyList<Curve> curves)
        {
            // Plane.Unset is invalid, so ShouldReverseAround then falls back to ShouldReverse.
            if (curves == null || curves.Count == 0) return Plane.Unset;

            var points = new List<Point3d>();
            foreach (var curve in curves)
            {
                if (curve == null || !curve.IsValid) continue;
                var parameters = curve.DivideByCount(6, true);
                if (parameters == null) continue;
                foreach (var t in parameters) points.Add(curve.PointAt(t));
            }

            if (points.Count < 3) return Plane.Unset;

            var centroid = new Point3d(0, 0, 0);
            foreach (var p in points) centroid += p;
            centroid /= points.Count;

            Plane fitted;
            if (Plane.FitPlaneToPoints(points, out fitted) == PlaneFitResult.Success)
            {
                // The fitted plane keeps its orientation but is moved to the centroid, so windings
                // are measured about the middle of the set.
                fitted.Origin = centroid;
                return fitted;
            }

            return new Plane(centroid, Vector3d.ZAxis);
        }

        private static Vector3d Run(Curve curve)
        {
            var span = new Vector3d(curve.PointAtEnd - curve.PointAtStart);
            // For a closed curve the ends meet, so the start tangent stands in for the run.
            return span.Length > RhinoMath.ZeroTolerance ? span : curve.TangentAtStart;
        }
    }
}
