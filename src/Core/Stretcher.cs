/*
 * Moves or stretches Rhino geometry by a stretch field and explains in a note when it cannot.
 * Apply first asks the field for one translation over the geometry's bounding box. If none fits,
 * it dispatches on type, and each handler moves the points that define the shape by the field's
 * offset at each one. Extrusions try to stay extrusions and otherwise become breps. Lines,
 * polylines and unmoved arcs keep their type, while other curves become NURBS.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace FacadeTools.Core;

/// <summary>
/// Applies stretch fields to Rhino geometry.
///
/// Geometry that lies wholly past or wholly before every stretch plane moves rigidly. Anything else is
/// stretched by its own points: a brep by its vertices, a curve or surface by its control points, a mesh,
/// SubD or point cloud by its vertices.
/// </summary>
public static class Stretcher
{
    /// <summary>
    /// Null geometry gives null with no note, and a null field throws before any work is done.
    /// </summary>
    public static GeometryBase? Apply(GeometryBase geometry, StretchField field, out string? note)
    {
        note = null;
        if (geometry == null)
        {
            return null;
        }
        if (field == null)
        {
            throw new ArgumentNullException(nameof(field));
        }

        // Everything past, or none of it - the whole of the geometry moves, exactly.
        var box = geometry.GetBoundingBox(true);
        if (field.TryUniformOffset(box, out var rigid))
        {
            if (rigid.IsZero)
            {
                // Nothing moves, so the same instance is returned rather than a copy.
                return geometry;
            }
            var moved = geometry.Duplicate();
            moved.Transform(Transform.Translation(rigid));
            return moved;
        }

        // Case order matters: Extrusion derives from Surface in RhinoCommon, so its case must come
        // first or extrusions would be handled as plain surfaces.
        switch (geometry)
        {
            case Brep brep:
                return StretchBrep(brep, field, out note);
            case Extrusion extrusion:
                return StretchExtrusion(extrusion, field, out note);
            case Curve curve:
                return StretchCurve(curve, field, out note);
            case Mesh mesh:
                return StretchMesh(mesh, field);
            case Surface surface:
                return StretchSurface(surface, field, out note);
            case SubD subd:
                return StretchSubD(subd, field);
            case Point point:
                // A point's box can still be partly covered, for example when the point sits on a
                // limit box's face, so points also reach this switch.
                return new Point(point.Location + field.Offset(point.Location));
            case PointCloud cloud:
                return StretchCloud(cloud, field);
        }

        // Types with no handler give null. Block references get their own advice because they can
        // only move as a whole.
        note = geometry is InstanceReferenceGeometry
            ? "A block reference straddles a stretch plane. Blocks move as a whole or not at all — explode it first, or move the plane clear of it."
            : geometry.GetType().Name + " cannot be stretched, only moved as a whole.";
        return null;
    }

    /// <summary>
    /// Moves the vertices of a brep by the field, each group of vertices that take the same offset as one.
    /// When that would leave every vertex where the others are, the faces are split at their kinks first and
    /// the grouping is tried again.
    /// </summary>
    private static Brep? StretchBrep(Brep original, StretchField field, out string? note)
    {
        note = null;

        var brep = original.DuplicateBrep();
        var groups = GroupVertices(brep, field, out var anyStayed);
        // A sum of one or less means every vertex takes the same offset although the box is only
        // partly covered, as when a plane crosses a bent face between its vertices. Splitting
        // faces at kinks sharper than 1 degree may add vertices on both sides.
        if (groups.Count + (anyStayed ? 1 : 0) <= 1)
        {
            var split = brep.DuplicateBrep();
            if (split.Faces.SplitKinkyFaces(Rhino.RhinoMath.ToRadians(1), true))
            {
                var others = GroupVertices(split, field, out var othersStayed);
                // The split copy is kept only if it really yields more than one offset; otherwise
                // the unsplit duplicate carries on.
                if (others.Count + (othersStayed ? 1 : 0) > 1)
                {
                    brep = split;
                    groups = others;
                    note = "A face of this solid was folded round a crease with no edge on it, so it had to be split before it could stretch. The shape is right; the solid now has more faces than it did.";
                }
            }
        }

        if (groups.Count == 0)
        {
            return brep;
        }

        foreach (var group in groups)
        {
            // Each group is translated on its own. If Rhino rejects any one group, the whole brep
            // is dropped rather than returned half stretched.
            if (!brep.TransformComponent(group.Value, Transform.Translation(group.Key), field.Tolerance, 0, true))
            {
                note = "Rhino could not stretch this solid. Try a plane that does not cut through a fillet or a blend.";
                return null;
            }
        }

        // Even after every transform succeeds, topology, geometry and tolerances are checked
        // before the brep is returned.
        if (!Sound(brep))
        {
            note = "Stretching this solid produced invalid geometry, so it has been left alone.";
            return null;
        }
        return brep;
    }

    private static bool Sound(Brep brep)
    {
        return brep.IsValidTopology(out _)
            && brep.IsValidGeometry(out _)
            && brep.IsValidTolerancesAndFlags(out _);
    }

    /// <summary>
    /// The moving vertices of a brep, keyed by the offset they take, in the geometry's own order, and whether
    /// any vertex stays where it is.
    /// </summary>
    private static List<KeyValuePair<Vector3d, List<ComponentIndex>>> GroupVertices(Brep brep, StretchField field, out bool anyStayed)
    {
        // Example: vertex offsets (0,0,0), (5,0,0), (0,3,0), (5,0,0) give anyStayed true and the
        // groups (5,0,0) with vertices 1 and 3, then (0,3,0) with vertex 2.
        var groups = new List<KeyValuePair<Vector3d, List<ComponentIndex>>>();
        anyStayed = false;

        for (var i = 0; i < brep.Vertices.Count; i++)
        {
            var offset = field.Offset(brep.Vertices[i].Location);
            if (offset.IsZero)
            {
                anyStayed = true;
                continue;
            }

            List<ComponentIndex>? indices = null;
            foreach (var group in groups)
            {
                // Offsets match when they differ by no more than ZeroTolerance, and the first
                // offset seen stays the key. The search is linear, so the cost grows with vertices
                // times groups.
                if ((group.Key - offset).IsTiny(Rhino.RhinoMath.ZeroTolerance))
                {
                    indices = group.Value;
                    break;
                }
            }

            if (indices == null)
            {
                indices = new List<ComponentIndex>();
                groups.Add(new KeyValuePair<Vector3d, List<ComponentIndex>>(offset, indices));
            }
            indices.Add(brep.Vertices[i].ComponentIndex());
        }

        return groups;
    }

    private static GeometryBase? StretchSurface(Surface surface, StretchField field, out string? note)
    {
        note = null;
        // Any surface type becomes a NurbsSurface here, and its control points are moved in place
        // with their weights kept.
        var nurbs = surface.ToNurbsSurface();
        if (nurbs == null)
        {
            note = "This surface could not be read as a NURBS surface.";
            return null;
        }

        void MovePoints(NurbsSurface target)
        {
            for (var u = 0; u < target.Points.CountU; u++)
                for (var v = 0; v < target.Points.CountV; v++)
                {
                    target.Points.GetPoint(u, v, out Point3d point);
                    var offset = field.Offset(point);
                    if (!offset.IsZero)
                    {
                        target.Points.SetPoint(u, v, point + offset, target.Points.GetWeight(u, v));
                    }
                }
        }

        MovePoints(nurbs);
        return nurbs;
    }

    private static GeometryBase? StretchExtrusion(Extrusion extrusion, StretchField field, out string? note)
    {
        note = null;

        // Staying an extrusion is tried first. Only when that gives null is the extrusion turned
        // into a brep, split at kinks, and stretched.
        var kept = TryKeepExtrusion(extrusion, field);
        if (kept != null)
        {
            return kept;
        }

        var brep = extrusion.ToBrep(splitKinkyFaces: true);
        if (brep == null)
        {
            note = "This extrusion could not be converted for stretching.";
            return null;
        }

        var result = StretchBrep(brep, field, out note);
        // The conversion notice is added only when StretchBrep left no note, so its own note takes
        // priority.
        if (result != null && note == null)
        {
            note = "An extrusion became a brep. The shape is right and no isocurves were added, but the object is heavier than it was.";
        }
        return result;
    }

    /// <summary>
    /// Keeps the object an Extrusion when every stretch that cuts it either runs along its path (the path is
    /// lengthened) or lies across it (the profile is stretched).
    /// </summary>
    private static Extrusion? TryKeepExtrusion(Extrusion extrusion, StretchField field)
    {
        // Mitred ends and a single cap are not rebuilt here, so these extrusions take the brep
        // route.
        if (extrusion.IsMiteredAtStart || extrusion.IsMiteredAtEnd)
        {
            return null;
        }
        if (extrusion.CapCount == 1)
        {
            return null;
        }
        var tangent = extrusion.PathTangent;
        if (!tangent.Unitize())
        {
            return null;
        }

        var everything = extrusion.GetBoundingBox(true);
        var partial = field.Partial(everything, out var rigid);
        // With no partly covered step there is nothing to stretch in place, so the brep route is
        // used.
        if (partial.Count == 0)
        {
            return null;
        }

        var alongPath = true;
        var acrossPath = true;
        foreach (var step in partial)
        {
            // Any limited step among the cutting ones sends the extrusion to the brep route.
            if (step.HasLimit)
            {
                return null;
            }
            var normal = step.Plane.Normal;
            if (!normal.Unitize())
            {
                return null;
            }
            var motion = step.Motion;
            var across = Math.Abs(normal * tangent);
            // "Along" means the normal is parallel to the path and the motion has no sideways
            // part; "across" means both are perpendicular to the path. Example: with tangent
            // (0,0,1), normal (0,0,1) and motion (0,0,2) is along, while normal (1,0,0) and motion
            // (3,0,0) is across. A mix of the two clears both flags.
            alongPath = alongPath && across > 1 - 1e-9 && Vector3d.CrossProduct(motion, tangent).IsTiny(1e-9);
            acrossPath = acrossPath && across < 1e-9 && Math.Abs(motion * tangent) < 1e-9;
        }

        if (alongPath)
        {
            // The full field, rigid steps included, is passed because only the two path ends are
            // evaluated, and each takes its whole offset.
            return StretchAlongPath(extrusion, field);
        }
        if (acrossPath)
        {
            // Only the cutting steps stretch the profile; the rigid sum is applied afterwards as
            // one translation.
            return StretchAcrossPath(extrusion, partial, rigid, field.Tolerance);
        }
        return null;
    }

    private static Extrusion? StretchAlongPath(Extrusion extrusion, StretchField field)
    {
        var start = extrusion.PathStart;
        var end = extrusion.PathEnd;
        var path = end - start;

        var from = start + field.Offset(start);
        var to = end + field.Offset(end);
        var stretchedPath = to - from;
        // A path squeezed to within tolerance, or flipped against the original, is refused.
        // Example: for a path from (0,0,0) to (0,0,10) and a +z plane through z=5 moving (0,0,3),
        // the start stays and the end goes to (0,0,13).
        if (stretchedPath.Length <= field.Tolerance)
        {
            return null;
        }
        if (stretchedPath * path <= 0)
        {
            return null;
        }

        var stretched = (Extrusion)extrusion.Duplicate();
        // The original profile plane's Y axis is reused as the up direction for the new path.
        var up = extrusion.GetProfilePlane(0).YAxis;
        if (!stretched.SetPathAndUp(from, to, up) || !stretched.IsValid)
        {
            return null;
        }
        return stretched;
    }

    private static Extrusion? StretchAcrossPath(Extrusion extrusion, List<StretchStep> partial, Vector3d rigid, double tolerance)
    {
        // A field of only the cutting steps stretches the profiles, since the rigid part is added
        // once to the finished extrusion.
        var field = new StretchField(partial, tolerance);
        var profile = StretchProfile(extrusion, 0, field);
        if (profile == null)
        {
            return null;
        }

        var height = extrusion.PathEnd - extrusion.PathStart;
        var length = height.Length;
        var capped = extrusion.CapCount == 2;

        var extruded = Extrusion.Create(profile, length, capped);
        // The new path's direction comes from the profile, so if it opposes the original path the
        // extrusion is rebuilt with a negative length.
        if (extruded == null || extruded.PathTangent * height < 0)
        {
            extruded = Extrusion.Create(profile, -length, capped);
        }
        if (extruded == null)
        {
            return null;
        }

        // Profile 0 is the outer boundary and every later index is an inner profile. Losing any of
        // them abandons the rebuild.
        for (var i = 1; i < extrusion.ProfileCount; i++)
        {
            var hole = StretchProfile(extrusion, i, field);
            if (hole == null || !extruded.AddInnerProfile(hole))
            {
                return null;
            }
        }

        if (!rigid.IsZero)
        {
            extruded.Transform(Transform.Translation(rigid));
        }
        if (!extruded.IsValid)
        {
            return null;
        }

        // The result must span the stretched profile swept along the original path and moved by
        // the rigid sum; otherwise null sends the caller to the brep route. The slack is the
        // larger of the tolerance and a billionth of the expected box's diagonal.
        var before = profile.GetBoundingBox(true);
        var expected = before;
        expected.Union(new BoundingBox(before.Min + height, before.Max + height));
        expected.Transform(Transform.Translation(rigid));

        var result = extruded.GetBoundingBox(true);
        var slack = Math.Max(tolerance, expected.Diagonal.Length * 1e-9);
        if (!(result.Min.DistanceTo(expected.Min) <= slack && result.Max.DistanceTo(expected.Max) <= slack))
        {
            return null;
        }
        return extruded;
    }

    private static Curve? StretchProfile(Extrusion extrusion, int index, StretchField field)
    {
        // Profiles are taken at the path start, parameter 0, and stretched as ordinary curves with
        // their notes dropped.
        var profile = extrusion.Profile3d(index, 0);
        if (profile == null)
        {
            return null;
        }
        return StretchCurve(profile, field, out _);
    }

    private static Curve? StretchCurve(Curve curve, StretchField field, out string? note)
    {
        note = null;

        switch (curve)
        {
            case LineCurve line:
            {
                var moved = (LineCurve)line.Duplicate();
                moved.Line = new Line(
                    line.PointAtStart + field.Offset(line.PointAtStart),
                    line.PointAtEnd + field.Offset(line.PointAtEnd));
                return moved;
            }
            case PolylineCurve polyline:
            {
                var moved = (PolylineCurve)polyline.Duplicate();
                for (var i = 0; i < moved.PointCount; i++)
                {
                    var point = moved.Point(i);
                    moved.SetPoint(i, point + field.Offset(point));
                }
                return moved;
            }
            case PolyCurve poly:
            {
                var moved = new PolyCurve();
                for (var i = 0; i < poly.SegmentCount; i++)
                {
                    // A failed segment fails the whole polycurve with that segment's note.
                    // Otherwise the first note from any segment is kept.
                    var segment = StretchCurve(poly.SegmentCurve(i), field, out var segmentNote);
                    if (segment == null)
                    {
                        note = segmentNote;
                        return null;
                    }
                    if (note == null)
                    {
                        note = segmentNote;
                    }
                    if (!moved.AppendSegment(segment))
                    {
                        note = "A polycurve came apart while stretching.";
                        return null;
                    }
                }
                return moved;
            }
            // Arcs inside polycurves or extrusion profiles can be clear of every plane even when
            // their parent is not.
            case ArcCurve arc when field.TryUniformOffset(arc.GetBoundingBox(true), out var rigid):
            {
                // An arc wholly on one side of every stretch plane only moves, and stays an arc.
                var moved = (ArcCurve)arc.Duplicate();
                moved.Transform(Transform.Translation(rigid));
                return moved;
            }
            case ArcCurve arc:
                note = "An arc crossed a stretch plane, so it is now a NURBS curve. A stretched arc is not an arc.";
                return StretchControlPoints(arc.ToNurbsCurve(), field);
            default:
                return StretchControlPoints(curve.ToNurbsCurve(), field);
        }
    }

    /// <summary>
    /// A null curve from ToNurbsCurve is passed on as a failure. Otherwise the curve's control
    /// points are moved in place with their weights kept.
    /// </summary>
    private static NurbsCurve? StretchControlPoints(NurbsCurve curve, StretchField field)
    {
        if (curve == null)
        {
            return null;
        }
        for (var i = 0; i < curve.Points.Count; i++)
        {
            var point = curve.Points[i];
            var offset = field.Offset(point.Location);
            if (!offset.IsZero)
            {
                curve.Points.SetPoint(i, point.Location + offset, point.Weight);
            }
        }
        return curve;
    }

    private static Mesh StretchMesh(Mesh original, StretchField field)
    {
        var mesh = (Mesh)original.Duplicate();
        for (var i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = (Point3d)mesh.Vertices[i];
            var offset = field.Offset(point);
            if (!offset.IsZero)
            {
                mesh.Vertices.SetVertex(i, point + offset);
            }
        }
        // Moving vertices leaves the old face and vertex normals wrong, so both are recomputed.
        mesh.FaceNormals.ComputeFaceNormals();
        mesh.Normals.ComputeNormals();
        return mesh;
    }

    private static SubD StretchSubD(SubD original, StretchField field)
    {
        var subd = (SubD)original.Duplicate();
        // SubD vertices form a linked list, walked from First through Next.
        for (var vertex = subd.Vertices.First; vertex != null; vertex = vertex.Next)
        {
            var point = vertex.ControlNetPoint;
            var offset = field.Offset(point);
            if (!offset.IsZero)
            {
                // Neighbourhood caches are not cleared per vertex; the evaluation cache is cleared
                // once after all the moves.
                vertex.SetControlNetPoint(point + offset, false);
            }
        }
        subd.ClearEvaluationCache();
        return subd;
    }

    private static PointCloud StretchCloud(PointCloud original, StretchField field)
    {
        var cloud = (PointCloud)original.Duplicate();
        for (var i = 0; i < cloud.Count; i++)
        {
            var point = cloud[i].Location;
            var offset = field.Offset(point);
            if (!offset.IsZero)
            {
                cloud[i].Location = point + offset;
            }
        }
        return cloud;
    }
}
