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
                var measure = Measure.Of(curve, curve.Domain);
                if (!(measure.Total > RhinoMath.ZeroTolerance)) return null;
                var result = new List<double>();
                if (includeEnds) result.Add(curve.Domain.Min);
                for (var i = 1; i < segmentCount; i++)
                    result.Add(measure.ParameterAt(measure.Total * i / segmentCount));
                if (includeEnds && !curve.IsClosed) result.Add(curve.Domain.Max);
                return result.ToArray();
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
            /// exploded too), a polyline's lines, and any other curve as a copy of itself.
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
            }

            // Any other curve is one segment of itself.
            into.Add(curve.DuplicateCurve());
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

        /// <summary>
        /// Arc length over a part of a curve: each span integrated adaptively, and the pieces the
        /// integration settled on kept with their running lengths, so that a length can be turned
        /// back into a parameter by a few Newton steps inside one small piece.
        /// </summary>
        private sealed class Measure
        {
            // Gauss-Legendre, 7 points on [-1, 1]: exact for polynomials up to degree 13.
            private static readonly double[] Nodes = { 0.0, 0.4058451513773972, -0.4058451513773972, 0.7415311855993945, -0.7415311855993945, 0.9491079123427585, -0.9491079123427585 };
            private static readonly double[] Weights = { 0.4179591836734694, 0.3818300505051189, 0.3818300505051189, 0.2797053914892766, 0.2797053914892766, 0.1294849661688697, 0.1294849661688697 };

            private readonly Curve _curve;
            private readonly List<double> _starts = new List<double>();   // piece starts, increasing
            private readonly List<double> _running = new List<double>();  // length up to each piece start
            private double _end;

            private Measure(Curve curve) => _curve = curve;

            public double Total { get; private set; }

            public static Measure Of(Curve curve, Interval part)
            {
                var measure = new Measure(curve) { _end = part.Max };
                var breaks = Breaks(curve, part);
                for (var i = 1; i < breaks.Count; i++)
                {
                    double a = breaks[i - 1], b = breaks[i];
                    if (b <= a) continue;
                    if (curve is LineCurve || curve is ArcCurve)
                        measure.Piece(a, Exact(curve, a, b));
                    else
                    {
                        var whole = Rule(curve, a, b);
                        measure.Adapt(a, b, whole, 1e-11 * Math.Max(whole, 1e-300), 0);
                    }
                }
                return measure;
            }

            /// <summary>Lines and arcs run at constant speed.</summary>
            private static double Exact(Curve curve, double a, double b)
                => (curve is LineCurve line ? line.Line.Length : ((ArcCurve)curve).Arc.Length) * (b - a) / curve.Domain.Length;

            private void Piece(double start, double length)
            {
                _starts.Add(start);
                _running.Add(Total);
                Total += length;
            }

            private void Adapt(double a, double b, double whole, double tolerance, int depth)
            {
                var mid = 0.5 * (a + b);
                double left = Rule(_curve, a, mid), right = Rule(_curve, mid, b);
                if (depth >= 30 || Math.Abs(left + right - whole) <= tolerance)
                {
                    Piece(a, left);
                    Piece(mid, right);
                    return;
                }
                Adapt(a, mid, left, 0.5 * tolerance, depth + 1);
                Adapt(mid, b, right, 0.5 * tolerance, depth + 1);
            }

            /// <summary>The parameter at this length from the part's start (0 &lt;= length &lt;= Total).</summary>
            public double ParameterAt(double length)
            {
                if (_starts.Count == 0) return _end;
                if (length <= 0.0) return _starts[0];
                if (length >= Total) return _end;
                var i = _running.BinarySearch(length);
                if (i < 0) i = ~i - 1;
                double lo = _starts[i], hi = i + 1 < _starts.Count ? _starts[i + 1] : _end;
                double start = lo, before = _running[i], size = (i + 1 < _running.Count ? _running[i + 1] : Total) - before;
                if (size <= 0.0) return lo;
                if (_curve is LineCurve || _curve is ArcCurve) return lo + (hi - lo) * (length - before) / size;

                // Newton on s(t) - length inside the piece, where s' = |C'|, kept in a shrinking bracket.
                var t = lo + (hi - lo) * (length - before) / size;
                for (var k = 0; k < 50; k++)
                {
                    var error = before + Rule(_curve, start, t) - length;
                    if (Math.Abs(error) <= 1e-10 * Math.Max(1.0, Total)) break;
                    if (error > 0) hi = t; else lo = t;
                    var speed = Speed(_curve, t);
                    var next = speed > 0 ? t - error / speed : double.NaN;
                    t = next > lo && next < hi ? next : 0.5 * (lo + hi);
                    if (hi - lo <= 1e-15 * Math.Max(1.0, Math.Abs(t))) break;
                }
                return t;
            }

            private static double Speed(Curve curve, double t)
            {
                var d = curve.DerivativeAt(t, 1);
                return d != null && d.Length > 1 ? d[1].Length : 0.0;
            }

            private static double Rule(Curve curve, double a, double b)
            {
                if (b <= a) return 0.0;
                double half = 0.5 * (b - a), mid = 0.5 * (a + b), sum = 0.0;
                for (var i = 0; i < Nodes.Length; i++)
                    sum += Weights[i] * Speed(curve, mid + half * Nodes[i]);
                return sum * half;
            }
        }
    }
}
