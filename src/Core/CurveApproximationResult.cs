/*
 * Carries an approximation's output: each segment's Rhino curve with its kind, deviation, domain
 * and radius, plus result-wide maximum deviation, shortest segment and a warning that starts
 * empty.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace FacadeTools.Core;

public sealed class ApproximatedSegment
{
    public ApproximatedSegment(Curve curve, SegmentKind kind, double deviation, Interval domain, double radius)
    {
        Curve = curve;
        Kind = kind;
        Deviation = deviation;
        Domain = domain;
        Radius = radius;
    }

    public Curve Curve { get; }
    public SegmentKind Kind { get; }
    public double Deviation { get; }
    public Interval Domain { get; }
    public double Radius { get; }

    /// <summary>
    /// Measured from the curve on every read; a null curve counts as length zero.
    /// </summary>
    public double Length => Curve?.GetLength() ?? 0;
}

public sealed class ApproximationResult
{
    public List<ApproximatedSegment> Segments { get; } = new List<ApproximatedSegment>();
    public double MaxDeviation { get; set; }
    public double ShortestSegment { get; set; }
    public string Warning { get; set; } = string.Empty;
}
