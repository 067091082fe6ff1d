using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace FacadeTools.Core
{
    /// <summary>
    /// Breaks one curve into circular and elliptical arcs and straight lines, and
    /// tries to keep every segment at or above a minimum length.
    ///
    /// Each segment is grown from the end of the one before. The furthest point a
    /// single candidate still fits up to is found by a binary search, and the
    /// next segment starts there.
    /// </summary>
    public static class CurveApproximator
    {
        private const int MaximumSamples = 400;

        private sealed class Fit
        {
            public Curve Curve;
            public SegmentKind Kind;
            public double Deviation;
            public double Radius;
        }

        public static ApproximationResult Run(Curve curve, ApproximationOptions options)
        {
            if (curve == null) throw new ArgumentNullException("curve");
            if (options == null) throw new ArgumentNullException("options");

            var result = new ApproximationResult();

            if (!options.AllowLines && !options.AllowArcs && !options.AllowEllipses)
            {
                result.Warning = "No segment types are allowed, so there is nothing to fit with.";
                return result;
            }

            var domain = curve.Domain;
            var breaks = new List<double> { domain.Min };

            // A cap on the number of segments, so a pathological tolerance cannot
            // run away with the session.
            const int maximumSegments = 5000;
            int guard = 0;

            // The 1e-12 slack stops a break that lands a rounding error short of the end from
            // starting one more empty segment.
            while (breaks[breaks.Count - 1] < domain.Max - 1e-12 && guard++ < maximumSegments)
            {
                double start = breaks[breaks.Count - 1];

                Fit best;
                double next = LongestFit(curve, start, domain.Max, options, out best);

                // A rest shorter than the minimum segment length is taken into
                // this segment rather than left as a segment of its own.
                double remaining = curve.GetLength(new Interval(next, domain.Max));
                // Example: with a minimum of 0.5 and 0.3 left over, next becomes the domain end
                // and the 0.3 joins this segment.
                if (remaining > 0.0 && remaining < options.MinimumSegmentLength)
                    next = domain.Max;

                breaks.Add(next);
            }

            // Refining needs at least one interior break, so two or more segments.
            if (options.RefineIterations > 0 && breaks.Count > 2)
                Refine(curve, breaks, options);

            Build(curve, breaks, options, result);
            return result;
        }

        /// <summary>
        /// The furthest point a single segment can get to from the one start.
        ///
        /// The limit is found by a binary search, keeping the best fit that
        /// worked at the longest point it found.
        /// </summary>
        private static double LongestFit(Curve curve, double start, double limit,
            ApproximationOptions options, out Fit best)
        {
            best = TryFit(curve, start, limit, options);
            // When the whole remaining span fits at once, the search is skipped and the segment
            // runs to the end.
            if (best != null) return limit;

            double low = start;
            double high = limit;
            // Twenty halvings at most; the loop also stops once the bracket is under a millionth
            // of the domain length.
            for (int i = 0; i < 20; i++)
            {
                double middle = (low + high) * 0.5;
                var fit = TryFit(curve, start, middle, options);
                if (fit != null)
                {
                    // A fit at the middle moves the low end up, so low is always the furthest
                    // parameter known to fit.
                    best = fit;
                    low = middle;
                }
                else
                {
                    high = middle;
                }

                if (high - low < curve.Domain.Length * 1e-06) break;
            }

            if (best == null)
            {
                // The very start will not take even a straight line. Step on by
                // the minimum segment length instead.
                return Math.Min(AtLength(curve, start, Math.Max(options.MinimumSegmentLength, 1e-09)), limit);
            }

            // Returns low, the furthest point that fitted, not high, the nearest point known to
            // fail.
            return low;
        }

        private static Fit TryFit(Curve curve, double t0, double t1, ApproximationOptions options)
        {
            if (t1 <= t0) return null;

            if (options.MinimumSegmentLength > 0.0)
            {
                // A candidate shorter than the minimum is only OK when it is the
                // end of the whole curve.
                if (t1 < curve.Domain.Max - 1e-12 &&
                    curve.GetLength(new Interval(t0, t1)) < options.MinimumSegmentLength)
                    return null;
            }

            var samples = Sample(curve, t0, t1, options);
            // Fewer than three samples give no midpoint, so no arc can be built.
            if (samples.Count < 3) return null;

            var start = samples[0];
            var end = samples[samples.Count - 1];

            // Lines are tried first, so a span a line can cover is never returned as an arc.
            if (options.AllowLines)
            {
                var line = new LineCurve(start, end);
                var distance = Deviation(samples, line, options.Tolerance);
                if (distance <= options.Tolerance)
                    return new Fit { Curve = line, Kind = SegmentKind.Line, Deviation = distance };
            }

            Plane plane;
            // Arcs and ellipses both need every sample within tolerance of one plane; a span that
            // is not flat enough fails here even when arcs are allowed.
            if (!TryPlane(samples, options.Tolerance, out plane)) return null;

            // Circular first: a perfect arc has to stay an arc, never merely an ellipse.
            Fit circular = null;
            if (options.AllowArcs)
            {
                // Three-point arc through the first, middle and last samples; a collinear triple
                // gives an invalid arc and is skipped.
                var test = new Arc(start, samples[samples.Count / 2], end);
                if (test.IsValid && test.Radius >= options.MinimumRadius)
                {
                    var curveArc = new ArcCurve(test);
                    var distance = Deviation(samples, curveArc, options.Tolerance);
                    if (distance <= options.Tolerance)
                        circular = new Fit { Curve = curveArc, Kind = SegmentKind.Arc, Deviation = distance, Radius = test.Radius };
                }
            }
            // Returning here means an ellipse is only tried when the circle failed or arcs are
            // off.
            if (circular != null) return circular;

            if (options.AllowEllipses)
            {
                double distance;
                var ellipse = FitEllipse(samples, plane, start, end, options, out distance);
                if (ellipse != null && distance <= options.Tolerance)
                    return new Fit { Curve = ellipse, Kind = SegmentKind.EllipticalArc, Deviation = distance, Radius = 0.0 };
            }

            return null;
        }

        private static Curve FitEllipse(IReadOnlyList<Point3d> samples, Plane plane,
            Point3d startPoint, Point3d endPoint, ApproximationOptions options, out double deviation)
        {
            deviation = double.MaxValue;

            // The conic fit works in 2D, so samples are mapped into the fitted plane's coordinates
            // first.
            var points = new List<Planar>(samples.Count);
            foreach (var p in samples)
            {
                Point3d local;
                plane.RemapToPlaneSpace(p, out local);
                points.Add(new Planar(local.X, local.Y));
            }

            var fit = ConicFitting.FitEllipse(points);
            if (fit == null) return null;
            // An ellipse is tightest at the ends of its major axis, where the radius of curvature
            // is minor squared over major; that is what the minimum radius is held against.
            if (fit.Minor * fit.Minor / fit.Major < options.MinimumRadius) return null;

            var centre = plane.PointAt(fit.CentreX, fit.CentreY);
            var axis = plane.XAxis * Math.Cos(fit.Rotation) + plane.YAxis * Math.Sin(fit.Rotation);
            // The ellipse frame is rotated by the fitted angle inside the original plane, keeping
            // its normal.
            var frame = new Plane(centre, axis, Vector3d.CrossProduct(plane.ZAxis, axis));
            var ellipse = new Ellipse(frame, fit.Major, fit.Minor);
            var curve = ellipse.ToNurbsCurve();
            if (curve == null) return null;

            double t0, t1;
            if (!curve.ClosestPoint(startPoint, out t0) ||
                !curve.ClosestPoint(endPoint, out t1)) return null;

            // Keep the way round that actually contains the real middle of the
            // chain, not the other side.
            var a = Trim(curve, t0, t1);
            var b = Trim(curve, t1, t0);
            var middle = samples[samples.Count / 2];
            var chosen = Nearest(a, middle) <= Nearest(b, middle) ? a : b;
            if (chosen == null) return null;

            // How far the ends of the arc are from the real ends counts towards
            // the deviation.
            double endpointError = Math.Max(
                Math.Min(chosen.PointAtStart.DistanceTo(startPoint), chosen.PointAtEnd.DistanceTo(startPoint)),
                Math.Min(chosen.PointAtStart.DistanceTo(endPoint), chosen.PointAtEnd.DistanceTo(endPoint)));

            deviation = Math.Max(Deviation(samples, chosen, options.Tolerance), endpointError);
            return chosen;
        }

        private static Curve Trim(NurbsCurve curve, double a, double b)
        {
            // Equal parameters would trim nothing; null makes Nearest return MaxValue so the other
            // side wins.
            if (Math.Abs(a - b) < 1e-12) return null;
            return curve.Trim(a, b);
        }

        private static double Nearest(Curve curve, Point3d point)
        {
            if (curve == null) return double.MaxValue;

            double t;
            if (!curve.ClosestPoint(point, out t)) return double.MaxValue;
            return curve.PointAt(t).DistanceTo(point);
        }

        /// <summary>
        /// Measures how well a curve has been approximated: the largest distance
        /// from a sample to the candidate. It stops as soon as that distance has
        /// gone over limit; pass double.MaxValue to measure the worst point.
        /// </summary>
        private static double Deviation(IReadOnlyList<Point3d> samples, Curve candidate, double limit)
        {
            double worst = 0.0;
            foreach (var sample in samples)
            {
                double t;
                // A failed projection counts as the worst possible deviation, so the candidate is
                // rejected.
                if (!candidate.ClosestPoint(sample, out t)) return double.MaxValue;

                worst = Math.Max(worst, candidate.PointAt(t).DistanceTo(sample));
                // Early exit means the returned value is only exact when it is within limit.
                if (worst > limit) return worst;
            }
            return worst;
        }

        private static bool TryPlane(IReadOnlyList<Point3d> samples, double tolerance, out Plane plane)
        {
            if (Plane.FitPlaneToPoints(samples, out plane) != PlaneFitResult.Success) return false;

            foreach (var p in samples)
            {
                // The fitted plane is accepted only when every sample, not just the average, lies
                // within tolerance.
                if (Math.Abs(plane.DistanceTo(p)) > tolerance) return false;
            }
            return true;
        }

        /// <summary>
        /// Samples the curve to be fitted.
        ///
        /// The count follows the length of the span, between the configured
        /// number of samples and a fixed maximum.
        /// </summary>
        private static List<Point3d> Sample(Curve curve, double t0, double t1, ApproximationOptions options)
        {
            int count = options.Samples;

            // One sample about every four tolerances along the curve.
            double target = Math.Max(options.Tolerance, 1e-09) * 4.0;

            var trimmed = curve.Trim(t0, t1);
            // If trimming fails, the configured count is spread evenly in parameter rather than by
            // length.
            if (trimmed == null)
            {
                var fallback = new List<Point3d>(count + 1);
                for (int j = 0; j <= count; j++)
                    fallback.Add(curve.PointAt(t0 + (t1 - t0) * j / count));
                return fallback;
            }

            try
            {
                double length = trimmed.GetLength();
                // A longer span asks for more samples, then the clamp below bounds it.
                if (length > 0.0) count = (int)Math.Ceiling(length / target);
            }
            catch (Exception)
            {
                // A length can fail on a curve that is no longer valid. The
                // configured number of samples is used then.
            }

            // The count lies between options.Samples and 400, unless Samples is itself above 400,
            // when Samples wins.
            count = Math.Max(options.Samples, Math.Min(count, MaximumSamples));

            var parameters = trimmed.DivideByCount(count, true);
            // DivideByCount failing falls back to even parameter steps over the trimmed curve.
            if (parameters == null || parameters.Length < 2)
            {
                var flat = new List<Point3d>(count + 1);
                for (int j = 0; j <= count; j++)
                    flat.Add(trimmed.PointAt(trimmed.Domain.ParameterAt(j / (double)count)));
                return flat;
            }

            var points = new List<Point3d>(parameters.Length);
            foreach (var t in parameters) points.Add(trimmed.PointAt(t));
            // DivideByCount leaves out a closed curve's end, yet the last sample must be the span's end.
            if (trimmed.IsClosed) points.Add(trimmed.PointAtEnd);
            return points;
        }

        private static void Refine(Curve curve, List<double> breaks, ApproximationOptions options)
        {
            // Nudge each interior node by shrinking steps and keep a move that
            // makes the pair of segments it divides fit better. This is a
            // coordinate search, which is crude, but needs no derivative.
            double step = curve.Domain.Length / Math.Max(breaks.Count, 4) / 4.0;

            for (int pass = 0; pass < options.RefineIterations; pass++)
            {
                bool changed = false;

                for (int i = 1; i < breaks.Count - 1; i++)
                {
                    double score = Pair(curve, breaks[i - 1], breaks[i], breaks[i + 1], options);

                    foreach (double move in new[] { step, -step })
                    {
                        double candidate = breaks[i] + move;
                        // A move must keep the node strictly between its neighbours, so breaks
                        // stay increasing.
                        if (candidate <= breaks[i - 1] + 1e-12 ||
                            candidate >= breaks[i + 1] - 1e-12) continue;

                        double trial = Pair(curve, breaks[i - 1], candidate, breaks[i + 1], options);
                        if (trial < score)
                        {
                            breaks[i] = candidate;
                            score = trial;
                            changed = true;
                        }
                    }
                }

                step *= 0.5;
                // Stops early only once nothing moved and the step has shrunk below a
                // ten-millionth of the domain.
                if (!changed && step < curve.Domain.Length * 1e-07) break;
            }
        }

        private static double Pair(Curve curve, double a, double b, double c, ApproximationOptions options)
        {
            var first = TryFit(curve, a, b, options);
            var second = TryFit(curve, b, c, options);
            // A pair that no longer fits scores MaxValue, so a move can never make a segment
            // unfittable.
            if (first == null || second == null) return double.MaxValue;

            // The score is the worse of the two deviations, so a move that only helps one side is
            // kept only if it lowers that maximum.
            return Math.Max(first.Deviation, second.Deviation);
        }

        private static void Build(Curve curve, IReadOnlyList<double> breaks,
            ApproximationOptions options, ApproximationResult result)
        {
            result.ShortestSegment = double.MaxValue;

            for (int i = 0; i < breaks.Count - 1; i++)
            {
                double t0 = breaks[i];
                double t1 = breaks[i + 1];

                // Every span gets a segment; if no allowed type fits, a straight line is used
                // regardless of tolerance.
                var fit = TryFit(curve, t0, t1, options) ?? Fallback(curve, t0, t1, options);
                if (fit == null) continue;

                // When arcs are forced, an elliptical arc is replaced by a true
                // arc; its deviation is measured again below.
                if (options.ForceArcs) fit = AsArc(fit);

                // Deviation is measured against fresh samples with no limit, so the reported error
                // is the true worst point.
                double error = Deviation(Sample(curve, t0, t1, options), fit.Curve, double.MaxValue);

                var segment = new ApproximatedSegment(fit.Curve, fit.Kind, error, new Interval(t0, t1), fit.Radius);
                result.Segments.Add(segment);
                result.MaxDeviation = Math.Max(result.MaxDeviation, error);
                result.ShortestSegment = Math.Min(result.ShortestSegment, segment.Length);
            }

            // ShortestSegment is reset so an empty result never reports MaxValue.
            if (result.Segments.Count == 0) result.ShortestSegment = 0.0;

            if (result.MaxDeviation > options.Tolerance)
            {
                result.Warning = "The tolerance was not met everywhere. The worst segment is off by " +
                    result.MaxDeviation.ToString("0.###") +
                    ". Loosen the tolerance, or allow shorter segments.";
            }
        }

        /// <summary>
        /// Turns an elliptical arc into an arc that passes through it at both ends
        /// and at its midpoint, taken along the ellipse's own parameter.
        /// </summary>
        private static Fit AsArc(Fit fit)
        {
            if (fit.Kind != SegmentKind.EllipticalArc || fit.Curve == null) return fit;

            try
            {
                var domain = fit.Curve.Domain;
                var through = new Arc(fit.Curve.PointAtStart, fit.Curve.PointAt(domain.ParameterAt(0.5)), fit.Curve.PointAtEnd);
                // Any failure leaves the elliptical arc in place instead of losing the segment.
                if (!through.IsValid) return fit;

                var arc = new ArcCurve(through);
                if (!arc.IsValid) return fit;

                return new Fit { Curve = arc, Kind = SegmentKind.Arc, Deviation = fit.Deviation, Radius = through.Radius };
            }
            catch (Exception)
            {
                return fit;
            }
        }

        /// <summary>
        /// A span that cannot be recreated with the types being allowed falls
        /// back to a straight line between its ends, rather than being dropped.
        /// </summary>
        private static Fit Fallback(Curve curve, double t0, double t1, ApproximationOptions options)
        {
            var samples = Sample(curve, t0, t1, options);
            // Two samples are enough for a line, unlike TryFit which needs three.
            if (samples.Count < 2) return null;

            var line = new LineCurve(samples[0], samples[samples.Count - 1]);
            return new Fit { Curve = line, Kind = SegmentKind.Line, Deviation = Deviation(samples, line, double.MaxValue) };
        }

        /// <summary>
        /// The parameter at the given length along the curve from start, or the
        /// end of the curve when that cannot be found.
        /// </summary>
        private static double AtLength(Curve curve, double start, double length)
        {
            double t;
            // LengthParameter measures from the start of the given sub-interval, so the length
            // counts from start.
            return curve.LengthParameter(length, out t, new Interval(start, curve.Domain.Max)) ? t : curve.Domain.Max;
        }
    }
}
