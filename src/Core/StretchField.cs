/*
 * Sums the motions of stretch planes at a point and grades a bounding box against each plane. A
 * point moves by a step when it lies in front of that step's plane by more than the tolerance and,
 * for a limited step, strictly inside its box. A box is graded per step as untouched, wholly moved
 * or partly moved. TryUniformOffset turns those grades into one rigid translation or fails, while
 * Partial separates the partly moving steps from the rigid sum of the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace FacadeTools.Core;

/// <summary>
/// One stretch plane, optionally limited to a box.
/// </summary>
public sealed class StretchStep
{
    public StretchStep(Plane plane, Vector3d motion)
    {
        Plane = plane;
        Motion = motion;
    }

    public Plane Plane { get; }
    public Vector3d Motion { get; }

    /// <summary>Unset means the plane is infinite.</summary>
    public Box Limit { get; set; } = Box.Unset;

    /// <summary>
    /// A default Limit of Box.Unset is not valid, so a new step has no limit until one is set.
    /// </summary>
    public bool HasLimit => Limit.IsValid;
}

/// <summary>
/// The displacement every stretch has declared at a point, in order.
/// </summary>
public sealed class StretchField
{
    private readonly IReadOnlyList<StretchStep> _steps;
    private readonly double _tolerance;

    /// <summary>
    /// The list is stored as given, not copied, so later edits to it change the field.
    /// </summary>
    public StretchField(IReadOnlyList<StretchStep> steps, double tolerance)
    {
        _steps = steps ?? throw new ArgumentNullException(nameof(steps));
        _tolerance = tolerance;
    }

    public int Count => _steps.Count;
    public double Tolerance => _tolerance;

    /// <summary>
    /// Example: unlimited steps at signed distances 5 and -2 from the point, with tolerance 0.01,
    /// add only the first step's motion.
    /// </summary>
    public Vector3d Offset(Point3d point)
    {
        var offset = Vector3d.Zero;
        for (var i = 0; i < _steps.Count; i++)
        {
            if (Reaches(_steps[i], point))
            {
                offset += _steps[i].Motion;
            }
        }
        return offset;
    }

    /// <summary>
    /// True when every stretch past <paramref name="box"/> is past all of it, so the whole of it can move
    /// rigidly.
    /// </summary>
    public bool TryUniformOffset(BoundingBox box, out Vector3d offset)
    {
        offset = Vector3d.Zero;
        if (!box.IsValid)
        {
            return false;
        }

        // Steps that touch none of the box add nothing, but one that moves only part of it means
        // no single translation fits.
        foreach (var step in _steps)
        {
            var coverage = Covers(step, box);
            if (coverage == Coverage.All)
            {
                offset += step.Motion;
            }
            else if (coverage == Coverage.Some)
            {
                offset = Vector3d.Zero;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The stretches that leave some of it behind, and the rigid sum of the ones that go past all of it.
    /// </summary>
    public List<StretchStep> Partial(BoundingBox box, out Vector3d rigid)
    {
        var partial = new List<StretchStep>();
        rigid = Vector3d.Zero;
        foreach (var step in _steps)
        {
            var coverage = Covers(step, box);
            if (coverage == Coverage.Some)
            {
                partial.Add(step);
            }
            else if (coverage == Coverage.All)
            {
                rigid += step.Motion;
            }
        }
        return partial;
    }

    /// <summary>
    /// Plane.DistanceTo is signed, so "in front" means the side the plane's normal points to.
    /// Strict containment leaves points on the limit box's faces unmoved.
    /// </summary>
    private bool Reaches(StretchStep step, Point3d point)
    {
        // A point on the plane, or behind it, does not move.
        if (step.Plane.DistanceTo(point) <= _tolerance)
        {
            return false;
        }
        if (!step.HasLimit)
        {
            return true;
        }
        return step.Limit.Contains(point, true);
    }

    private Coverage Covers(StretchStep step, BoundingBox box)
    {
        var near = double.MaxValue;
        var far = double.MinValue;
        // Distance to a plane is linear, so a box's nearest and farthest points from the plane are
        // among its eight corners.
        foreach (var point in box.GetCorners())
        {
            var d = step.Plane.DistanceTo(point);
            if (d < near)
            {
                near = d;
            }
            if (d > far)
            {
                far = d;
            }
        }

        if (far <= _tolerance)
        {
            return Coverage.None;
        }

        if (!step.HasLimit)
        {
            // Example with tolerance 0.01: near 0.5 and far 3 gives All, while near -1 and far 3
            // gives Some.
            return near > _tolerance ? Coverage.All : Coverage.Some;
        }

        var frame = step.Limit.Plane;
        var minX = double.MaxValue;
        var maxX = double.MinValue;
        var minY = double.MaxValue;
        var maxY = double.MinValue;
        var minZ = double.MaxValue;
        var maxZ = double.MinValue;
        var allInside = true;
        foreach (var point in box.GetCorners())
        {
            // Each corner is measured in the limit box's own frame, so the corners' extents can be
            // compared with the box's intervals axis by axis.
            frame.RemapToPlaneSpace(point, out var local);
            minX = Math.Min(minX, local.X);
            maxX = Math.Max(maxX, local.X);
            minY = Math.Min(minY, local.Y);
            maxY = Math.Max(maxY, local.Y);
            minZ = Math.Min(minZ, local.Z);
            maxZ = Math.Max(maxZ, local.Z);
            allInside = allInside && step.Limit.Contains(point, true);
        }

        var disjoint = maxX < step.Limit.X.Min || minX > step.Limit.X.Max
            || maxY < step.Limit.Y.Min || minY > step.Limit.Y.Max
            || maxZ < step.Limit.Z.Min || minZ > step.Limit.Z.Max;
        if (disjoint)
        {
            return Coverage.None;
        }

        // A box that overlaps the limit without lying strictly inside it counts as only partly
        // moved.
        return allInside && near > _tolerance ? Coverage.All : Coverage.Some;
    }

    private enum Coverage
    {
        None,
        All,
        Some,
    }
}
