/*
 * Finds the points where a curve's bend changes side and reports them with straight stretches and
 * a readable message. Find rules out straight lines and arcs, then splits the curve at its
 * curvature-continuity breaks (joints), samples a bend vector per piece and walks the samples to
 * catch sign changes. Joints and the seam of a closed curve are then checked on their own, and
 * Tidy merges duplicates before Describe writes the message. When the curve lies in a plane, the
 * bend is signed against that plane's normal; otherwise each sample is compared with the last one
 * that was not flat.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace FacadeTools.Core
{
    public static class Inflections
    {
        /// <summary>
        /// In radians, as Vector3d.VectorAngle returns; a tangent turning more than this across a
        /// point makes that point a corner.
        /// </summary>
        private const double KinkAngle = 0.0001;

        public static InflectionReport Find(Curve curve, int samples, double tolerance)
        {
            var report = new InflectionReport();
            if (curve is null || !curve.IsValid)
            {
                report.Message = "Not a valid curve.";
                return report;
            }

            var domain = curve.Domain;
            var span = domain.Length;
            if (span <= 0d || !domain.IsValid)
            {
                report.Message = "This curve has no length to walk along.";
                return report;
            }

            // A bend no longer than flat counts as straight. A tolerance of zero or less picks a
            // default from the curve's length.
            var flat = tolerance > 0d ? tolerance : DefaultTolerance(curve);
            if (curve.IsLinear(RhinoMath.SqrtEpsilon))
            {
                report.Message = "Straight, so it never bends either way.";
                return report;
            }
            if (curve is ArcCurve || curve.IsArc(RhinoMath.SqrtEpsilon))
            {
                report.Message = curve.IsClosed
                    ? "No inflection: a circle bends one way all the way round."
                    : "No inflection: an arc bends one way by definition.";
                return report;
            }

            // Joints are counted once here for the message; the same list splits the sampling and
            // is checked again after the walk.
            var joints = Joints(curve);
            var corners = 0;
            foreach (var at in joints)
            {
                if (IsCorner(curve, at, span)) corners++;
            }

            // The plane tolerance grows with the curve's size, so a large drawing is not rejected
            // for being slightly out of flat.
            var planar = curve.TryGetPlane(out var plane, Planarity(curve));
            // At least 24 samples are spread over the whole curve, whatever the caller asks for.
            var looks = Sample(curve, joints, System.Math.Max(24, samples), span);
            Walk(curve, looks, planar ? plane.Normal : Vector3d.Unset, flat, report);

            // A joint where the plane of bend reverses is an inflection on its own. A corner never is.
            foreach (var at in joints)
            {
                if (IsCorner(curve, at, span)) continue;
                // The bend is read a millionth of the span either side of the joint, because at
                // the joint itself it is undefined.
                if (Reverses(curve, at - span * 1e-6, at + span * 1e-6, flat))
                {
                    report.Points.Add(new Inflection(at, curve.PointAt(at), InflectionKind.Joint));
                }
            }

            CheckSeam(curve, span, flat, report);
            Tidy(report, span);
            report.Message = Describe(curve, report, joints.Count, corners, span, planar);
            return report;
        }

        // --- the reading ---------------------------------------------------------------------------------

        private readonly struct Look
        {
            /// <summary>
            /// At is the curve parameter, Bend is the tangent crossed with the curvature vector,
            /// and AfterCorner is set only on the first sample of a piece that follows a corner.
            /// </summary>
            public Look(double at, Vector3d bend, bool afterCorner)
            {
                At = at;
                Bend = bend;
                AfterCorner = afterCorner;
            }

            public double At { get; }
            public Vector3d Bend { get; }
            public bool AfterCorner { get; }
        }

        private static double Planarity(Curve curve)
        {
            // For example, a bounding box with a diagonal of 50 gives 5e-5.
            return System.Math.Max(curve.GetBoundingBox(false).Diagonal.Length * 1e-6, RhinoMath.ZeroTolerance);
        }

        private static List<Look> Sample(Curve curve, List<double> joints, int count, double span)
        {
            var looks = new List<Look>(count + joints.Count + 2);
            var domain = curve.Domain;
            var pieces = new List<double> { domain.T0 };
            pieces.AddRange(joints);
            pieces.Add(domain.T1);
            // Each piece's ends are pulled in by a billionth of the span so that no sample lands
            // on a joint, while the first and last ends stay on the curve's own ends.
            var nudge = span * 1e-9;
            for (var s = 0; s < pieces.Count - 1; s++)
            {
                var from = pieces[s] + (s > 0 ? nudge : 0d);
                var to = pieces[s + 1] - (s + 1 < pieces.Count - 1 ? nudge : 0d);
                if (to <= from) continue;
                var afterCorner = s > 0 && IsCorner(curve, pieces[s], span);
                // Samples are shared out by parameter length, with at least 9 per piece. For
                // example, with count 24 a piece covering a quarter of the span gets max(9, 6) = 9
                // samples, 1/8 of its length apart.
                var n = (int)System.Math.Max(9d, System.Math.Round(count * (to - from) / span));
                var step = (to - from) / (n - 1);
                for (var i = 0; i < n; i++)
                {
                    // The last sample is placed exactly on to, so rounding in step cannot leave
                    // the piece's end unsampled.
                    var at = i == n - 1 ? to : from + step * i;
                    looks.Add(new Look(at, Bend(curve, at), afterCorner && i == 0));
                }
            }
            return looks;
        }

        // Walks the samples one at a time, remembering the plane each verdict was taken in. A sample is
        // told apart only when it is not flat and it turns against the way the bend has been turning.
        private static void Walk(Curve curve, List<Look> looks, Vector3d normal, double flat, InflectionReport report)
        {
            var planar = normal.IsValid && !normal.IsZero;
            var held = -1;
            var sign = 0;
            var reference = Vector3d.Unset;
            var straightFrom = -1;
            for (var i = 0; i < looks.Count; i++)
            {
                var look = looks[i];
                if (look.AfterCorner)
                {
                    // A kink starts the curve afresh: the first sample after it is a new reference, not
                    // the other side of a turn.
                    CloseRun(looks, straightFrom, i - 1, report);
                    straightFrom = -1;
                    held = -1;
                    sign = 0;
                    reference = Vector3d.Unset;
                }

                var magnitude = look.Bend.Length;
                if (magnitude <= flat)
                {
                    // Only the first flat sample of a run is remembered; the run is settled when
                    // the next bent sample or a corner arrives.
                    if (straightFrom < 0) straightFrom = i;
                    continue;
                }

                var direction = look.Bend / magnitude;
                int turning;
                if (planar)
                {
                    // In a plane, the sign is the side of the normal the bend lies on, so each
                    // sample is judged independently of the others.
                    turning = look.Bend * normal >= 0d ? 1 : -1;
                }
                else if (held < 0)
                {
                    // With no plane, the first bent sample sets the reference as positive, and
                    // later ones flip sign only when they point against the previous bent sample.
                    turning = 1;
                }
                else
                {
                    turning = direction * reference >= 0d ? sign : -sign;
                }

                if (held >= 0 && turning != sign)
                {
                    // Where the plane of bend turns over, there is either a long stretch with no curvature
                    // worth having, or a single point where it crosses zero.
                    if (straightFrom < 0)
                    {
                        // Two bent samples of opposite sign sit next to each other, so the zero
                        // lies between them and is found by bisection.
                        var at = Bisect(curve, looks[held].At, look.At, reference);
                        report.Points.Add(new Inflection(at, curve.PointAt(at), InflectionKind.Crossing));
                    }
                    else
                    {
                        var stretch = new Interval(looks[straightFrom].At, looks[i - 1].At);
                        report.Straight.Add(stretch);
                        // A flip across a flat run is placed at the middle of the run, and the run
                        // is recorded as straight however short it is.
                        var at = stretch.Mid;
                        report.Points.Add(new Inflection(at, curve.PointAt(at), InflectionKind.Straight));
                    }
                }
                else if (straightFrom >= 0)
                {
                    // Straight out of the run the other way round, so the run is not where the turning is.
                    CloseRun(looks, straightFrom, i - 1, report);
                }

                straightFrom = -1;
                held = i;
                sign = turning;
                reference = direction;
            }

            CloseRun(looks, straightFrom, looks.Count - 1, report);
        }

        private static void CloseRun(List<Look> looks, int from, int to, InflectionReport report)
        {
            // A run has to span at least three samples to be reported, so a single flat reading
            // next to a bent one is ignored.
            if (from < 0 || to - from < 2) return;
            report.Straight.Add(new Interval(looks[from].At, looks[to].At));
        }

        private static double DefaultTolerance(Curve curve)
        {
            var length = curve.GetLength();
            // For example, a curve 100 long gets 1e-8; a curve with no measurable length falls
            // back to the square root of machine epsilon.
            return length > RhinoMath.ZeroTolerance ? 1e-6 / length : RhinoMath.SqrtEpsilon;
        }

        private static List<double> Joints(Curve curve)
        {
            var joints = new List<double>();
            var domain = curve.Domain;
            var from = domain.T0;
            // The cap of 10000 bounds the loop, and a break that does not move forward from the
            // last one also ends it.
            for (var i = 0; i < 10000; i++)
            {
                if (!curve.GetNextDiscontinuity(Continuity.G2_locus_continuous, from, domain.T1, out var at)) break;
                if (at <= from || at >= domain.T1) break;
                joints.Add(at);
                from = at;
            }
            return joints;
        }

        private static Vector3d Bend(Curve curve, double at)
        {
            var curvature = curve.CurvatureAt(at);
            if (!curvature.IsValid) return Vector3d.Zero;
            var tangent = curve.TangentAt(at);
            // The cross product is normal to the plane the curve bends in, and its length is the
            // curvature, since the tangent is a unit vector. An invalid reading gives zero and so
            // counts as flat.
            return tangent.IsValid ? Vector3d.CrossProduct(tangent, curvature) : Vector3d.Zero;
        }

        // Finds where the plane of bend changes hands, between two samples taken either side of it.
        private static double Bisect(Curve curve, double from, double to, Vector3d reference)
        {
            const int rounds = 80;
            var narrowest = (to - from) * 1e-12;
            for (var i = 0; i < rounds && to - from > narrowest; i++)
            {
                var middle = 0.5 * (from + to);
                // The sign of the dot product with the bend direction at the earlier sample shows
                // which side of the change middle lies on; an exact zero is returned at once.
                var side = Bend(curve, middle) * reference;
                if (side == 0d) return middle;
                if (side > 0d) from = middle;
                else to = middle;
            }
            return 0.5 * (from + to);
        }

        private static bool Reverses(Curve curve, double before, double after, double flat)
        {
            var a = Bend(curve, before);
            var b = Bend(curve, after);
            // A flat side on either end cannot show a reversal, so it is never counted as one.
            if (a.Length <= flat || b.Length <= flat) return false;
            a.Unitize();
            b.Unitize();
            // Both vectors are unit length, so a negative dot product means they are more than a
            // right angle apart.
            return a * b < 0d;
        }

        // A corner is where the two sides meet without sharing a direction: the tangent turns across it.
        private static bool IsCorner(Curve curve, double at, double span)
        {
            var eps = span * 1e-6;
            var before = curve.TangentAt(at - eps);
            var after = curve.TangentAt(at + eps);
            if (!before.IsValid || !after.IsValid) return false;
            var angle = Vector3d.VectorAngle(before, after);
            return angle > KinkAngle;
        }

        // A closed curve has no joint at its start, so the bend is compared across the seam as well.
        private static void CheckSeam(Curve curve, double span, double flat, InflectionReport report)
        {
            if (!curve.IsClosed) return;
            var start = curve.TangentAtStart;
            var end = curve.TangentAtEnd;
            if (!start.IsValid || !end.IsValid) return;
            // A closed curve with a corner at its seam has no inflection there, just as with a
            // corner anywhere else.
            if (Vector3d.VectorAngle(start, end) > KinkAngle) return;
            var full = curve.Domain;
            var eps = span * 1e-6;
            // The bend is compared from just before the end to just after the start, across the
            // seam.
            if (!Reverses(curve, full.T1 - eps, full.T0 + eps, flat)) return;
            report.Points.Add(new Inflection(full.T0, curve.PointAtStart, InflectionKind.Seam));
        }

        // Sorted, and points at the same parameter are one point, where a joint wins.
        private static void Tidy(InflectionReport report, double span)
        {
            report.Points.Sort((left, right) => left.Parameter.CompareTo(right.Parameter));
            // Points closer than a hundred-thousandth of the span are merged, so a joint found
            // both by the walk and by the joint check is reported once.
            var close = span * 1e-5;
            var kept = new List<Inflection>();
            foreach (var point in report.Points)
            {
                if (kept.Count > 0 && System.Math.Abs(point.Parameter - kept[kept.Count - 1].Parameter) < close)
                {
                    // The later point replaces the kept one only when it is a joint, so a joint's
                    // kind wins over a crossing at the same place.
                    if (point.Kind == InflectionKind.Joint) kept[kept.Count - 1] = point;
                    continue;
                }
                kept.Add(point);
            }
            report.Points.Clear();
            report.Points.AddRange(kept);
            report.Straight.Sort((left, right) => left.T0.CompareTo(right.T0));
        }

        private static string Describe(Curve curve, InflectionReport report, int joints, int corners, double span,
            bool planar)
        {
            var caveat = planar ? string.Empty : " This curve is not flat, so the reading is about the plane it turns in.";
            if (report.Points.Count == 0)
            {
                var straight = 0d;
                foreach (var interval in report.Straight) straight += interval.Length;
                // Straight runs covering more than 98% of the span mean any bend is negligible, so
                // no one-sided bend is claimed.
                if (straight > span * 0.98) return "Straight lines and corners only, so it never bends either way.";
                var kinked = corners > 0
                    ? " It changes direction at " + (corners == 1 ? "a corner" : corners + " corners") + ", which is not an inflection."
                    : string.Empty;
                if (report.Straight.Count > 0) return "No inflection: it bends one way only, with a straight stretch in it." + kinked + caveat;
                return (curve.IsClosed ? "No inflection: it bends one way all the way round." : "No inflection: it bends one way only.") + kinked + caveat;
            }

            var parts = new List<string>();
            var along = 0; var onJoint = 0; var inStretch = 0; var atSeam = 0;
            foreach (var point in report.Points)
            {
                switch (point.Kind)
                {
                    case InflectionKind.Joint: onJoint++; break;
                    case InflectionKind.Straight: inStretch++; break;
                    case InflectionKind.Seam: atSeam++; break;
                    default: along++; break;
                }
            }
            if (along > 0) parts.Add(along + " part way along");
            if (onJoint > 0) parts.Add(onJoint + " on a joint");
            if (inStretch > 0) parts.Add(inStretch + " across a straight run");
            if (atSeam > 0) parts.Add(atSeam + " at the seam");
            var head = report.Points.Count == 1 ? "1 inflection" : report.Points.Count + " inflections";
            // The breakdown in brackets is left out when every point is a plain crossing. For
            // example, 2 crossings and 1 joint give "3 inflections (2 part way along, 1 on a
            // joint), on a curve with 1 joint."
            var body = parts.Count <= 1 && onJoint + inStretch + atSeam == 0
                ? string.Empty
                : " (" + string.Join(", ", parts) + ")";
            var on = joints > 0 ? ", on a curve with " + joints + (joints == 1 ? " joint" : " joints") : string.Empty;
            return head + body + on + "." + caveat;
        }
    }
}
