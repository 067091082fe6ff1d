// Stand-in for the RhinoCommon Curve members Rhino3dm lacks (GetLength, ClosestPoint, DivideByCount,
// LengthParameter, PointAtNormalizedLength, DuplicateSegments), as C# 14 extension members. They
// compute on Rhino3dm's own evaluators: lengths by adaptive Gauss-Legendre integration of |C'(t)|
// over each span (split at knots, polycurve segments and polyline vertices), to about 1e-10
// relative; closest points by sampling every span and refining with Newton steps on the first and
// second derivatives.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public static class CurveExtensions
    {
        extension(Curve curve)
        {
            /// <summary>The arc length of the whole curve; 0 for an invalid curve.</summary>
            public double GetLength() => curve.GetLength(curve.Domain);

            /// <summary>The arc length over a part of the domain (clipped to it; either order of ends).</summary>
            public double GetLength(Interval subdomain)
            {
                if (curve == null || !curve.IsValid || !subdomain.IsValid) return 0.0;
                var part = Clip(curve.Domain, subdomain);
                return part.Length > 0.0 ? Measure.Of(curve, part).Total : 0.0;
            }

            /// <summary>The parameter of the point on the curve nearest the test point; false only for invalid input.</summary>
            public bool ClosestPoint(Point3d testPoint, out double t) => Nearest.OnCurve(curve, testPoint, out t);

            /// <summary>
            /// Parameters that cut the curve into segments of equal length. With ends, an open curve gives
            /// count + 1 parameters and a closed one count (its end is its start); without, count - 1.
            /// Null where the curve is invalid, has no length or the count is below 1.
            /// </summary>
            public double[] DivideByCount(int segmentCount, bool includeEnds)
            {
                if (curve == null || !curve.IsValid || segmentCount < 1) return null;
                long s0 = Measure.Stats.Speed, p0 = Measure.Stats.Spans;
                var measure = Measure.Of(curve, curve.Domain);
                Console.Error.WriteLine($"measure: speed {Measure.Stats.Speed - s0} spans {Measure.Stats.Spans - p0}"); s0 = Measure.Stats.Speed; p0 = Measure.Stats.Spans;
                try {
                if (!(measure.Total > RhinoMath.ZeroTolerance)) return null;
                var result = new List<double>();
                if (includeEnds) result.Add(curve.Domain.Min);
                for (var i = 1; i < segmentCount; i++)
                    result.Add(measure.ParameterAt(measure.Total * i / segmentCount));
                if (includeEnds && !curve.IsClosed) result.Add(curve.Domain.Max);
                return result.ToArray();
                } finally { Console.Error.WriteLine($"divide {segmentCount}: speed {Measure.Stats.Speed - s0} spans {Measure.Stats.Spans - p0}"); }
            }

            /// <summary>The parameter at this length from the start; false when the length is outside the curve.</summary>
            public bool LengthParameter(double segmentLength, out double t) => curve.LengthParameter(segmentLength, out t, curve.Domain);

            /// <summary>The parameter at this length from the start of the subdomain; false when outside it.</summary>
            public bool LengthParameter(double segmentLength, out double t, Interval subdomain)
            {
                t = RhinoMath.UnsetValue;
                if (curve == null || !curve.IsValid || !subdomain.IsValid || double.IsNaN(segmentLength)) return false;
                var part = Clip(curve.Domain, subdomain);
                var measure = Measure.Of(curve, part);
                var slack = 1e-8 * Math.Max(measure.Total, 1.0);
                if (segmentLength < -slack || segmentLength > measure.Total + slack) return false;
                t = measure.ParameterAt(Math.Max(0.0, Math.Min(measure.Total, segmentLength)));
                return true;
            }

            /// <summary>The point at a fraction (clamped to 0..1) of the curve's length; Unset for an invalid curve.</summary>
            public Point3d PointAtNormalizedLength(double length)
            {
                if (curve == null || !curve.IsValid || double.IsNaN(length)) return Point3d.Unset;
                var measure = Measure.Of(curve, curve.Domain);
                return curve.PointAt(measure.ParameterAt(measure.Total * Math.Max(0.0, Math.Min(1.0, length))));
            }

            /// <summary>
            /// The curve's segments, each keeping its parameters: a polycurve's segments (nested ones
            /// exploded too), a polyline's lines, and any other curve cut at its kinks, or a copy of itself.
            /// </summary>
            public Curve[] DuplicateSegments()
            {
                var segments = new List<Curve>();
                Segments(curve, segments);
                return segments.ToArray();
            }
        }

        private static void Segments(Curve curve, List<Curve> into)
        {
            switch (curve)
            {
                case null:
                    return;
                case PolyCurve poly:
                    for (var i = 0; i < poly.SegmentCount; i++)
                    {
                        var segment = poly.SegmentCurve(i)?.DuplicateCurve();
                        if (segment == null) continue;
                        segment.Domain = poly.SegmentDomain(i);
                        Segments(segment, into);
                    }
                    return;
                case PolylineCurve polyline:
                    for (var i = 0; i + 1 < polyline.PointCount; i++)
                    {
                        if (polyline.Point(i).DistanceTo(polyline.Point(i + 1)) <= RhinoMath.ZeroTolerance) continue;
                        into.Add(new LineCurve(polyline.Point(i), polyline.Point(i + 1))
                        {
                            Domain = new Interval(polyline.Parameter(i), polyline.Parameter(i + 1)),
                        });
                    }
                    return;
                case LineCurve _:
                case ArcCurve _:
                    into.Add(curve.DuplicateCurve());
                    return;
            }

            var kinks = new List<double>();
            var domain = curve.Domain;
            var from = domain.Min;
            while (curve.GetNextDiscontinuity(Continuity.G1_locus_continuous, from, domain.Max, out var t) && t > from && t < domain.Max)
            {
                kinks.Add(t);
                from = t;
            }
            var pieces = kinks.Count > 0 ? curve.Split(kinks) : null;
            if (pieces != null && pieces.Length > 0) into.AddRange(pieces);
            else into.Add(curve.DuplicateCurve());
        }

        /// <summary>The ends of the part and the span ends (knots, segment and vertex parameters) inside it, increasing.</summary>
        internal static List<double> Breaks(Curve curve, Interval part)
        {
            var breaks = new List<double> { part.Min };
            for (var i = 0; i < curve.SpanCount; i++)
            {
                var t = curve.SpanDomain(i).Min;
                if (t > part.Min && t < part.Max && t > breaks[breaks.Count - 1]) breaks.Add(t);
            }
            breaks.Add(part.Max);
            return breaks;
        }

        private static Interval Clip(Interval domain, Interval subdomain)
        {
            var min = Math.Max(domain.Min, subdomain.Min);
            var max = Math.Min(domain.Max, subdomain.Max);
            return new Interval(min, Math.Max(min, max));
        }

        /// <summary>Arc length over a part of a curve: the spans, their lengths, and the inverse.</summary>
        private sealed class Measure
        {
            // Gauss-Legendre, 7 points on [-1, 1]: exact for polynomials up to degree 13.
            private static readonly double[] Nodes = { 0.0, 0.4058451513773972, -0.4058451513773972, 0.7415311855993945, -0.7415311855993945, 0.9491079123427585, -0.9491079123427585 };
            private static readonly double[] Weights = { 0.4179591836734694, 0.3818300505051189, 0.3818300505051189, 0.2797053914892766, 0.2797053914892766, 0.1294849661688697, 0.1294849661688697 };

            private readonly Curve _curve;
            private readonly double[] _breaks;   // span ends within the part, increasing
            private readonly double[] _running;  // length from the part's start to each break

            private Measure(Curve curve, double[] breaks, double[] running)
            {
                _curve = curve;
                _breaks = breaks;
                _running = running;
            }

            public double Total => _running[_running.Length - 1];

            public static Measure Of(Curve curve, Interval part)
            {
                var breaks = Breaks(curve, part);
                var running = new double[breaks.Count];
                for (var i = 1; i < breaks.Count; i++)
                    running[i] = running[i - 1] + Span(curve, breaks[i - 1], breaks[i]);
                return new Measure(curve, breaks.ToArray(), running);
            }

            // The last answer, so that increasing lengths carry on from it rather than from the span start.
            private double _lastT = double.NaN, _lastLength;

            /// <summary>The parameter at this length from the part's start (0 &lt;= length &lt;= Total).</summary>
            public double ParameterAt(double length)
            {
                if (length <= 0.0) return _breaks[0];
                if (length >= Total) return _breaks[_breaks.Length - 1];
                var i = 1;
                while (i < _running.Length - 1 && _running[i] < length) i++;
                double lo = _breaks[i - 1], hi = _breaks[i], t0 = lo, s0 = _running[i - 1];
                if (_running[i] - s0 <= 0.0) return lo;
                if (_lastT > lo && _lastT < hi && _lastLength <= length) { t0 = _lastT; s0 = _lastLength; }

                // Newton on s(t) - length, where s' = |C'|, inside a shrinking bracket, each step
                // integrating only from the previous guess.
                var t = t0 + (hi - t0) * (length - s0) / (_running[i] - s0);
                var s = s0 + Span(_curve, t0, t);
                for (var k = 0; k < 60; k++)
                {
                    var error = s - length;
                    if (Math.Abs(error) <= 1e-12 * Math.Max(1.0, Total)) break;
                    if (error > 0) hi = t; else lo = t;
                    var speed = Speed(_curve, t);
                    var next = speed > 0 ? t - error / speed : double.NaN;
                    if (!(next > lo && next < hi)) next = 0.5 * (lo + hi);
                    s += next >= t ? Span(_curve, t, next) : -Span(_curve, next, t);
                    t = next;
                    if (hi - lo <= 1e-15 * Math.Max(1.0, Math.Abs(t))) break;
                }
                _lastT = t;
                _lastLength = s;
                Stats.Iter += 1;
                return t;
            }

            internal static class Stats { public static long Iter, Speed, Spans; }
            private static double Speed(Curve curve, double t)
            {
                Stats.Speed++;
                var d = curve.DerivativeAt(t, 1);
                return d != null && d.Length > 1 ? d[1].Length : 0.0;
            }

            /// <summary>The length from a to b within one span.</summary>
            private static double Span(Curve curve, double a, double b)
            {
                if (b <= a) return 0.0;
                if (curve is LineCurve line)
                    return line.Line.Length * (b - a) / curve.Domain.Length;
                if (curve is ArcCurve arc)
                    return arc.Arc.Length * (b - a) / curve.Domain.Length;
                Stats.Spans++; var whole = Rule(curve, a, b);
                return Adapt(curve, a, b, whole, 1e-11 * Math.Max(whole, 1e-300), 0);
            }

            private static double Rule(Curve curve, double a, double b)
            {
                double half = 0.5 * (b - a), mid = 0.5 * (a + b), sum = 0.0;
                for (var i = 0; i < Nodes.Length; i++)
                    sum += Weights[i] * Speed(curve, mid + half * Nodes[i]);
                return sum * half;
            }

            private static double Adapt(Curve curve, double a, double b, double whole, double tolerance, int depth)
            {
                var mid = 0.5 * (a + b);
                double left = Rule(curve, a, mid), right = Rule(curve, mid, b);
                if (depth >= 30 || Math.Abs(left + right - whole) <= tolerance)
                    return left + right;
                return Adapt(curve, a, mid, left, 0.5 * tolerance, depth + 1) + Adapt(curve, mid, b, right, 0.5 * tolerance, depth + 1);
            }
        }
    }
}
