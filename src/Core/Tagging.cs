using System.Collections.Generic;
using Rhino.Geometry;

namespace FacadeTools.Core;

/// <summary>
/// Geometry against tags: the nearest tagged point to each item.
/// </summary>
public static class Tagging
{
    /// <summary>
    /// The nearest tagged point to each item with the distance to it, measured from the item itself.
    /// </summary>
    public static List<Match> Nearest(
        IReadOnlyList<GeometryBase> geometry,
        IReadOnlyList<Point3d> tags,
        double range)
    {
        var matches = new List<Match>(geometry?.Count ?? 0);
        if (geometry == null)
        {
            return matches;
        }

        // A range of zero or less means no limit.
        var reach = range > 0 ? range : double.MaxValue;
        foreach (var thing in geometry)
        {
            var index = -1;
            var distance = double.MaxValue;
            var from = Point3d.Unset;
            var on = Point3d.Unset;

            if (thing != null && tags != null)
            {
                var box = thing.GetBoundingBox(false);
                for (var i = 0; i < tags.Count; i++)
                {
                    var tag = tags[i];
                    if (!tag.IsValid)
                    {
                        continue;
                    }
                    // No point of the item is nearer to the tag than its bounding box is.
                    if (box.IsValid && box.ClosestPoint(tag).DistanceTo(tag) >= distance)
                    {
                        continue;
                    }
                    if (!Closest(thing, tag, out var point))
                    {
                        continue;
                    }
                    var d = point.DistanceTo(tag);
                    if (d >= distance)
                    {
                        continue;
                    }
                    // The nearest distance is tracked even beyond the range, so Reach can report
                    // it while Tag stays -1.
                    distance = d;
                    if (d <= reach)
                    {
                        index = i;
                        from = tag;
                        on = point;
                    }
                }
            }

            var found = distance < double.MaxValue;
            // Distance is NaN when no tag was within range; Reach is NaN only when nothing was
            // measured at all, including when the item or tags were null.
            matches.Add(new Match(index, index < 0 ? double.NaN : distance, from, on, found ? distance : double.NaN));
        }
        return matches;
    }

    /// <summary>
    /// The nearest point on whatever the item is, falling back to its bounding box for what is not measured
    /// directly.
    /// </summary>
    public static bool Closest(GeometryBase thing, Point3d to, out Point3d on)
    {
        on = Point3d.Unset;
        if (thing == null)
        {
            return false;
        }
        switch (thing)
        {
            case Point point:
                on = point.Location;
                return true;
            case Curve curve:
                if (!curve.ClosestPoint(to, out var t))
                {
                    return false;
                }
                on = curve.PointAt(t);
                return true;
            case Brep brep:
                on = brep.ClosestPoint(to);
                return on.IsValid;
            case Mesh mesh:
                on = mesh.ClosestPoint(to);
                return on.IsValid;
            case Extrusion extrusion:
                // An extrusion is measured to the brep it would become.
                var brepped = extrusion.ToBrep(splitKinkyFaces: false);
                if (brepped == null)
                {
                    return false;
                }
                on = brepped.ClosestPoint(to);
                return on.IsValid;
            case Surface surface:
                if (!surface.ClosestPoint(to, out var u, out var v))
                {
                    return false;
                }
                on = surface.PointAt(u, v);
                return true;
            case PointCloud cloud:
                var nearest = cloud.ClosestPoint(to);
                if (nearest < 0)
                {
                    return false;
                }
                on = cloud[nearest].Location;
                return true;
        }

        // SubD, InstanceReferenceGeometry and anything else: measured to the bounding box.
        var box = thing.GetBoundingBox(false);
        if (!box.IsValid)
        {
            return false;
        }
        on = box.ClosestPoint(to);
        return true;
    }
}

/// <summary>
/// One item's nearest tag.
/// </summary>
public sealed class Match
{
    public Match(int tag, double distance, Point3d from, Point3d to, double reach)
    {
        Tag = tag;
        Distance = distance;
        From = from;
        To = to;
        Reach = reach;
    }

    public int Tag { get; }

    /// <summary>The distance to the nearest tag, NaN when no tag was within range.</summary>
    public double Distance { get; }

    /// <summary>The tag point itself, or Unset.</summary>
    public Point3d From { get; }

    /// <summary>The point on the item that is Distance from From, or Unset.</summary>
    public Point3d To { get; }

    /// <summary>
    /// The distance to the nearest tag whatever the range, or NaN when none could be measured.
    /// </summary>
    public double Reach { get; }

    public bool Found => Tag >= 0;
}
