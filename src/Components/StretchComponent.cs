using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FacadeTools.Core;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Grasshopper.Rhinoceros.Model.Params;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace FacadeTools.Components;

/// <summary>
/// Moves everything beyond a plane and leaves the rest where it was — the same thing a gumball
/// drag on a sub-object selection does.
/// </summary>
public sealed class StretchComponent : GH_Component, IGH_VariableParameterComponent
{
    public override Guid ComponentGuid { get; } = new("e3c1f0a2-6d47-4b91-9f2e-5a8c7d10b401");

    static readonly Color PlaneColour = Color.FromArgb(255, 196, 62, 186);
    static readonly Color ArrowColour = Color.FromArgb(255, 52, 130, 214);
    static readonly Color DimensionColour = Color.FromArgb(255, 62, 62, 72);

    const int Inputs = 5;
    const int Outputs = 5;

    bool _divideBetweenPlanes;
    bool _automaticPlanes;
    DivideAxis _axis = DivideAxis.Longest;
    bool _stretchToLength;
    bool _showPlanes = true;

    // What the planes will be drawn as, worked out during the solve.
    readonly List<Rectangle3d> _preview = new();
    readonly List<Line> _arrows = new();
    readonly List<Readout> _readouts = new();
    Line _dimension = Line.Unset;

    // Geometry that came out of the solve, staged for BakeGeometry together with the
    // attributes of the object it was referenced from, if any.
    readonly List<Bakeable> _bakeables = new();

    // The axis actually divided along: under Longest, the one the geometry's bounding box picked.
    DivideAxis _resolved = DivideAxis.X;

    internal enum DivideAxis
    {
        Longest,
        X,
        Y,
        Z,
    }

    public StretchComponent()
        : base(
            "Stretch Geometry",
            "Stretch",
            "Move everything beyond a plane and leave the rest where it is, the way a sub-object gumball drag does. "
                + "The geometry keeps the faces, edges and control points it had — no isocurves are added.",
            "Facade Tools",
            "1 Edit") { }

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override Bitmap Icon => Iconography.Stretch;

    public override void CreateAttributes() => m_attributes = new StretchAttributes(this);

    /// <summary>
    /// On: Count comes in place of the planes, and the component spaces that many across the
    /// geometry itself rather than trusting anything to place them.
    /// </summary>
    internal bool AutomaticPlanes
    {
        get => _automaticPlanes;
        set
        {
            if (_automaticPlanes == value)
                return;
            _automaticPlanes = value;
            // Only the parameter swap happens here. The menu handler expires the layout and the
            // solution itself, so the expire argument is false.
            SyncInputs(expire: false);
        }
    }

    /// <summary>
    /// On: what comes in is the total length the geometry should end up, along whatever axis it
    /// is being stretched along, and the component measures what that is and moves the difference.
    /// </summary>
    internal bool StretchToLength
    {
        get => _stretchToLength;
        set
        {
            if (_stretchToLength == value)
                return;
            _stretchToLength = value;
            SyncInputs(expire: false);
        }
    }

    internal bool ShowPlanes
    {
        get => _showPlanes;
        set => _showPlanes = value;
    }

    internal DivideAxis Axis => _axis;

    /// <summary>
    /// The axis the width was last divided along when the chosen axis is Longest: the longest
    /// side of the geometry's bounding box.
    /// </summary>
    internal DivideAxis ResolvedAxis => _resolved;

    internal void Choose(DivideAxis axis)
        => _axis = _axis == axis ? DivideAxis.Longest : axis;

    // 0 Geometry, 1 Plane/Count, 2 Distance/Length, 3 Direction, 4 Limit.
    IGH_Param InputAt(int index) => index switch
    {
        0 => GeometryInput(),
        1 => _automaticPlanes ? (IGH_Param)CountInput() : PlaneInput(),
        2 => _stretchToLength ? (IGH_Param)LengthInput() : DistanceInput(),
        3 => DirectionInput(),
        _ => LimitInput(),
    };

    // 0 Geometry, 1 Model Object, 2 Plane, 3 Motion, 4 Size.
    IGH_Param OutputAt(int index) => index switch
    {
        0 => GeometryOutput(),
        1 => ModelObjectOutput(),
        2 => PlaneOutput(),
        3 => MotionOutput(),
        _ => SizeOutput(),
    };

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        if (pManager is null)
            throw new ArgumentNullException(nameof(pManager));

        for (int i = 0; i < Inputs; i++)
            pManager.AddParameter(InputAt(i));
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        if (pManager is null)
            throw new ArgumentNullException(nameof(pManager));

        for (int i = 0; i < Outputs; i++)
            pManager.AddParameter(OutputAt(i));
    }

    static Param_Geometry GeometryInput() =>
        new()
        {
            Name = "Geometry",
            NickName = "G",
            Description =
                "The geometry to stretch. Solids, surfaces, curves, meshes and extrusions are stretched; "
                    + "anything else, blocks included, can only move as a whole.",
            Access = GH_ParamAccess.list,
        };

    static Param_Vector DirectionInput() =>
        new()
        {
            Name = "Direction",
            NickName = "V",
            Description =
                "Which way to move, if not along the plane normal. The length of the vector is ignored - "
                    + "Distance is still the distance moved.",
            Access = GH_ParamAccess.list,
            Optional = true,
        };

    static Param_Box LimitInput() =>
        new()
        {
            Name = "Limit",
            NickName = "B",
            Description =
                "Optional box that moving geometry also has to fall inside: the crossing window from doing this by hand. "
                    + "Left empty, everything beyond the plane moves.",
            Access = GH_ParamAccess.item,
            Optional = true,
        };

    static Param_Geometry GeometryOutput() =>
        new()
        {
            Name = "Geometry",
            NickName = "G",
            Description =
                "The stretched geometry. Anything that could not be stretched comes through untouched "
                    + "rather than disappearing, so the list still lines up with the one that went in.",
            Access = GH_ParamAccess.list,
        };

    static Param_ModelObject ModelObjectOutput() =>
        new()
        {
            Name = "Model Object",
            NickName = "M",
            Description =
                "The same result carrying the properties of the object it came from: layer, name, display "
                    + "colour, material, and every user text key on it. Bake this rather than the geometry and the "
                    + "stretched model lands back where it belongs.\n\n"
                    + "Only for geometry referenced from the open Rhino model - geometry built in Grasshopper has "
                    + "no properties to carry, and comes out null.",
            Access = GH_ParamAccess.list,
        };

    static Param_Plane PlaneOutput() =>
        new()
        {
            Name = "Plane",
            NickName = "P",
            Description =
                "The planes the stretch was measured from. An echo of what went in when you supply them yourself, "
                    + "and the way to get hold of the automatic ones - to draw the section lines on a sheet, or to "
                    + "feed a second stretch across the other axis.",
            Access = GH_ParamAccess.list,
        };

    static Param_Vector MotionOutput() =>
        new()
        {
            Name = "Motion",
            NickName = "V",
            Description =
                "What each plane actually moves the geometry beyond it by: the plane normal turned the way the stretch "
                    + "runs and scaled by the distance. One per plane, zero for a plane that moves nothing.\n\n"
                    + "This is the plane's own direction, so flipping a plane flips this with it - and flips which half "
                    + "of the model stays put.",
            Access = GH_ParamAccess.list,
        };

    static Param_Vector SizeOutput() =>
        new()
        {
            Name = "Size",
            NickName = "S",
            Description =
                "How big the result is: the X, Y and Z lengths of its bounding box. Deconstruct it for the one "
                    + "you are working to.\n\nMeasured on the geometry that comes out, so it is the answer rather than "
                    + "the question - set a Length and this is what confirms it landed.",
            Access = GH_ParamAccess.item,
        };

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (DA is null)
            throw new ArgumentNullException(nameof(DA));

        var geometry = new List<IGH_GeometricGoo>();
        var planes = new List<Plane>();
        var distances = new List<double>();
        var directions = new List<Vector3d>();
        var limit = Box.Unset;

        if (!DA.GetDataList(0, geometry))
            return;

        BoundingBox bounds = Bounds(geometry);

        // This set holds every message already shown during this solve, so a warning raised once
        // per item or per plane reaches the panel only once.
        var said = new HashSet<string>();

        if (_automaticPlanes)
        {
            int count = 0;
            if (!DA.GetData(1, ref count))
                return;
            planes = MakePlanes(bounds, count, said);
        }
        else if (!DA.GetDataList(1, planes))
        {
            return;
        }

        // Directions and the limit are optional, so a failed read leaves them empty rather than
        // stopping the solve.
        DA.GetDataList(3, directions);
        // The limit stays Box.Unset when nothing is supplied, and BuildSteps then attaches no
        // limit to any step.
        DA.GetData(4, ref limit);

        if (_stretchToLength)
        {
            double target = 0;
            if (!DA.GetData(2, ref target))
                return;
            distances = ToDistance(target, planes, directions, bounds, said);
        }
        else if (!DA.GetDataList(2, distances))
        {
            return;
        }

        List<StretchStep> steps = BuildSteps(
            planes,
            distances,
            directions,
            limit,
            // Under Length the distance is already shared between the planes.
            share: _divideBetweenPlanes && !_stretchToLength,
            said,
            out var motions
        );

        if (_showPlanes)
            Remember(planes, motions, bounds);

        Message = Describe(planes.Count, steps.Count, bounds);

        // The output shapes here match the normal path: the same geometry, model objects where a
        // source exists, the planes and the zero motions, and Size measured off the unchanged
        // bounds.
        if (steps.Count == 0)
        {
            // Nothing to stretch: same geometry back out, and staged for baking.
            foreach (IGH_GeometricGoo goo in geometry)
            {
                GeometryBase raw = GH_Convert.ToGeometryBase(goo);
                if (raw is not null)
                    _bakeables.Add(new Bakeable(raw, Source(goo)?.Attributes));
            }
            DA.SetDataList(0, geometry);
            DA.SetDataList(1, geometry.ConvertAll(WithProperties));
            DA.SetDataList(2, planes);
            DA.SetDataList(3, motions);
            DA.SetData(4, Size(bounds));
            return;
        }

        // The field is built from all the steps at once, matching the Plane description: every
        // plane is read against the incoming geometry rather than against the result of the
        // previous step.
        var field = new StretchField(steps, DocumentTolerance());

        var pushed = new List<IGH_GeometricGoo>(geometry.Count);
        var carried = new List<ModelObject>(geometry.Count);

        foreach (IGH_GeometricGoo goo in geometry)
        {
            GeometryBase raw = GH_Convert.ToGeometryBase(goo);
            if (raw is null)
            {
                Say(
                    said,
                    GH_RuntimeMessageLevel.Warning,
                    "Something in the geometry list is not geometry, and has come through untouched."
                );
                pushed.Add(goo);
                carried.Add(null);
                continue;
            }

            GeometryBase moved = Stretcher.Apply(raw, field, out string reason);

            if (reason is not null)
                Say(said, moved is null ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Remark, reason);

            // Stretcher.Apply returns the same instance when nothing changed. In that case the
            // incoming goo passes through as it is, which keeps its reference to the Rhino object.
            bool changed = moved is not null && !ReferenceEquals(moved, raw);
            pushed.Add(changed ? GH_Convert.ToGeometricGoo(moved) : goo);
            // A failed stretch, returned as null, falls back to the unchanged geometry, so both
            // the outputs and the bake list keep one entry per input.
            GeometryBase result = moved ?? raw;

            // Carries the source object's properties alongside, so the result can be baked
            // back onto the layer and with the attributes it came from.
            RhinoObject source = Source(goo);
            // The model object carries the source's document and attributes together with the
            // stretched geometry.
            carried.Add(source is null ? null : new ModelObject(source.Document, source.Attributes, result));

            _bakeables.Add(new Bakeable(result, source?.Attributes));
        }

        // Said once when the Model Object output is wired and nothing in it could be filled:
        // the geometry was supplied as geometry, not as a reference to a Rhino object.
        if (Params.Output[1].Recipients.Count > 0)
            if (carried.TrueForAll(p => p is null) && carried.Count > 0)
                Say(
                    said,
                    GH_RuntimeMessageLevel.Remark,
                    "None of this geometry is referenced from the open model, so there are no properties to carry. "
                        + "Reference the Rhino objects into the Geometry input — right-click it, Set multiple Breps — "
                        + "rather than passing geometry that was built here or converted on the way in."
                );

        // What the model has become, measured off the geometry that came out.
        BoundingBox built = Bounds(pushed);
        if (_showPlanes)
            Measure(built, motions);

        DA.SetDataList(0, pushed);
        DA.SetDataList(1, carried);
        DA.SetDataList(2, planes);
        DA.SetDataList(3, motions);
        DA.SetData(4, Size(built));
    }

    static Vector3d Size(BoundingBox bounds) => bounds.IsValid ? bounds.Max - bounds.Min : Vector3d.Zero;

    /// <summary>
    /// How far the box spans along a unit direction, measured by projecting its corners.
    /// </summary>
    static double Extent(BoundingBox bounds, Vector3d direction)
    {
        double first = double.MaxValue, last = double.MinValue;
        foreach (Point3d corner in bounds.GetCorners())
        {
            // This dot product is the position along the direction, which must already be unit
            // length. An invalid box gives an extent of zero or less, but ToDistance only calls
            // this with valid bounds.
            double along = corner.X * direction.X + corner.Y * direction.Y + corner.Z * direction.Z;
            first = Math.Min(first, along);
            last = Math.Max(last, along);
        }
        return last - first;
    }

    /// <summary>
    /// Turns a total length into the planes' share of it.
    ///
    /// The current size of the geometry is measured along the first direction given, or the
    /// first plane's normal when there is none, and the difference to the target is shared
    /// equally between the planes.
    /// </summary>
    List<double> ToDistance(
        double target,
        List<Plane> planes,
        List<Vector3d> directions,
        BoundingBox bounds,
        HashSet<string> said
    )
    {
        // The fallback is a single zero distance, so every plane gets zero and no step is built.
        var result = new List<double> { 0 };

        if (planes.Count == 0 || !bounds.IsValid)
            return result;

        // One length, so one measuring direction. Where the planes do not all face the same
        // way, the measurement is approximate, and that is stated once rather than per plane.
        Vector3d along = directions.Count > 0 ? directions[0] : planes[0].Normal;
        if (!along.Unitize())
            return result;

        for (int i = 1; i < planes.Count; i++)
        {
            Vector3d n = planes[i].Normal;
            // Directions that are parallel or opposite count as the same axis; only a tilt beyond
            // 1e-6 in the dot product raises the warning.
            if (n.Unitize() && Math.Abs(Math.Abs(n * along) - 1) > 1e-6)
            {
                Say(
                    said,
                    GH_RuntimeMessageLevel.Warning,
                    "These planes do not all face the same way, so there is no one length to stretch to. "
                        + "The length has been measured along the first plane, which may not be what you meant."
                );
                break;
            }
        }

        double current = Extent(bounds, along);

        // The check comes after the measurement, but a non-positive target still returns the
        // all-zero result, so nothing moves.
        if (target <= 0)
        {
            Say(said, GH_RuntimeMessageLevel.Warning, "A length has to be a positive number.");
            return result;
        }

        // One figure, shared equally by every plane.
        return new List<double> { (target - current) / planes.Count };
    }

    static BoundingBox Bounds(List<IGH_GeometricGoo> geometry)
    {
        var box = BoundingBox.Empty;
        foreach (IGH_GeometricGoo goo in geometry)
        {
            if (goo is null)
                continue;
            BoundingBox one = goo.Boundingbox;
            if (one.IsValid)
                box.Union(one);
        }
        return box;
    }

    /// <summary>
    /// <c>count</c> planes spaced equally along the divide axis, none on the ends — so three
    /// planes divide the geometry into four equal bays.
    ///
    /// The planes are perpendicular to the axis and run through the middle of the geometry
    /// along the other two directions. Their normal points the way positions increase, so what
    /// came before is unchanged and everything after slides along.
    /// </summary>
    List<Plane> MakePlanes(BoundingBox bounds, int count, HashSet<string> said)
    {
        var planes = new List<Plane>();
        if (!bounds.IsValid || count < 1)
            return planes;

        // The cap applies before spacing, so at most 500 planes are drawn, measured and stepped.
        if (count > 500)
        {
            Say(said, GH_RuntimeMessageLevel.Warning, "That is more planes than this can usefully make, so it has stopped at 500.");
            count = 500;
        }

        Vector3d direction = Direction(bounds);
        Point3d lo = bounds.Min;
        Point3d hi = bounds.Max;

        double start = lo.X * direction.X + lo.Y * direction.Y + lo.Z * direction.Z;
        double end = hi.X * direction.X + hi.Y * direction.Y + hi.Z * direction.Z;

        // A zero span would stack every plane on one position, so none are made.
        if (Math.Abs(end - start) <= RhinoMath.ZeroTolerance)
        {
            Say(
                said,
                GH_RuntimeMessageLevel.Warning,
                "The geometry is flat along the axis being divided, so there is nowhere to put a plane. "
                    + "Pick another axis from the right-click menu."
            );
            return planes;
        }

        Point3d middle = bounds.Center;
        for (int i = 1; i <= count; i++)
        {
            // The planes sit at i/(count+1) of the span for i = 1..count, so neither end is used.
            // With a span of 0 to 4000 and a count of 3, they fall at 1000, 2000 and 3000.
            double at = start + (end - start) * i / (count + 1.0);

            // The divide axis's own coordinate is the plane's position; the other two stay at
            // the middle of the geometry.
            var origin = new Point3d(
                direction.X > 0.5 ? at : middle.X,
                direction.Y > 0.5 ? at : middle.Y,
                direction.Z > 0.5 ? at : middle.Z
            );

            planes.Add(new Plane(origin, direction));
        }

        return planes;
    }

    Vector3d Direction(BoundingBox bounds)
    {
        switch (_axis)
        {
            case DivideAxis.X:
                return Vector3d.XAxis;
            case DivideAxis.Y:
                return Vector3d.YAxis;
            case DivideAxis.Z:
                return Vector3d.ZAxis;
            default:
                // The longest bounding-box dimension, measured off the geometry that came in.
                Vector3d size = bounds.Max - bounds.Min;
                // Ties go to X first and then to Y, so a cube divides along X.
                if (size.X >= size.Y && size.X >= size.Z)
                {
                    _resolved = DivideAxis.X;
                    return Vector3d.XAxis;
                }
                if (size.Y >= size.Z)
                {
                    _resolved = DivideAxis.Y;
                    return Vector3d.YAxis;
                }
                _resolved = DivideAxis.Z;
                return Vector3d.ZAxis;
        }
    }

    /// <summary>
    /// The message shown under the component: how many planes, along which axis when they are
    /// made automatically, and whether the distance is divided between them — or null.
    /// </summary>
    string Describe(int planeCount, int stepCount, BoundingBox bounds)
    {
        string message = null;
        if (_automaticPlanes)
        {
            // Direction is called again here, so under Longest _resolved is set even when no
            // planes were made.
            Vector3d direction = Direction(bounds);
            string across = direction.X > 0.5 ? "X" : direction.Y > 0.5 ? "Y" : "Z";
            message = planeCount + (planeCount == 1 ? " plane along " : " planes along ") + across;
        }
        else if (stepCount > 1)
        {
            message = stepCount + " planes";
        }

        if (_divideBetweenPlanes && stepCount > 1)
            message = message is null ? "divided" : message + ", divided";

        return message;
    }

    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();
        _preview.Clear();
        _arrows.Clear();
        _readouts.Clear();
        _dimension = Line.Unset;
        // Re-gathered every solve, so nothing from the last one is staged for the next bake.
        _bakeables.Clear();
    }

    /// <summary>
    /// Stages the planes for drawing: each one as a rectangle spanning the geometry's bounding
    /// box with a margin past each end, and an arrow with its length for how far it moves what
    /// is beyond it.
    /// </summary>
    void Remember(List<Plane> planes, List<Vector3d> motions, BoundingBox bounds)
    {
        if (!bounds.IsValid)
            return;

        // Motions shorter than a ten-thousandth of the bounding-box diagonal get a sheet but no
        // arrow or readout.
        double shortest = bounds.Diagonal.Length * 0.0001;

        for (int i = 0; i < planes.Count; i++)
        {
            Plane plane = planes[i];
            if (!plane.IsValid)
                continue;

            // Spread over the span of the geometry across the plane.
            double uMin = double.MaxValue,
                uMax = double.MinValue,
                vMin = double.MaxValue,
                vMax = double.MinValue;

            foreach (Point3d corner in bounds.GetCorners())
            {
                plane.RemapToPlaneSpace(corner, out Point3d p);
                uMin = Math.Min(uMin, p.X);
                uMax = Math.Max(uMax, p.X);
                vMin = Math.Min(vMin, p.Y);
                vMax = Math.Max(vMax, p.Y);
            }

            // How far past the geometry's silhouette the sheet is drawn, as a fraction of its span.
            const double Pad = 0.08;

            // The floor keeps a plane that spans no width, such as one parallel to flat geometry,
            // drawn as a sliver instead of a degenerate rectangle.
            double du = Math.Max((uMax - uMin) * Pad, RhinoMath.ZeroTolerance);
            double dv = Math.Max((vMax - vMin) * Pad, RhinoMath.ZeroTolerance);

            Rectangle3d shown = new(plane, new Interval(uMin - du, uMax + du), new Interval(vMin - dv, vMax + dv));
            _preview.Add(shown);

            // The motions list is built to the same length as the planes, so this guard only
            // matters if that pairing changes.
            Vector3d motion = i < motions.Count ? motions[i] : Vector3d.Zero;
            if (motion.Length <= shortest)
                continue;

            Line arrow = new(shown.Center, shown.Center + motion);
            _arrows.Add(arrow);
            _readouts.Add(new Readout(arrow.PointAt(0.5), Number(motion.Length), false));
        }
    }

    /// <summary>
    /// How big the model has become, drawn like a dimension: a line beneath the geometry along
    /// the direction of the stretch, with the number beside it.
    /// </summary>
    void Measure(BoundingBox bounds, List<Vector3d> motions)
    {
        _dimension = Line.Unset;

        if (!bounds.IsValid)
            return;

        // The direction of the first plane that moved anything.
        Vector3d along = Vector3d.Unset;
        foreach (Vector3d motion in motions)
            if (!motion.IsZero)
            {
                along = motion;
                break;
            }

        // The first non-zero motion sets the measuring direction. If every motion is zero, no
        // dimension is drawn.
        if (!along.IsValid || along.IsZero || !along.Unitize())
            return;

        // Measured by projecting the box's corners onto the direction.
        double first = double.MaxValue, last = double.MinValue;
        foreach (Point3d corner in bounds.GetCorners())
        {
            double position = corner.X * along.X + corner.Y * along.Y + corner.Z * along.Z;
            first = Math.Min(first, position);
            last = Math.Max(last, position);
        }

        // Low, under the middle of the model rather than beside it.
        var middle = bounds.Center;
        var beneath = new Point3d(middle.X, middle.Y, bounds.Min.Z);
        // The line's endpoints are the extent's ends, offset from the point beneath the middle, so
        // the dimension sits at the model's lowest Z and spans its whole extent along the stretch.
        double datum = beneath.X * along.X + beneath.Y * along.Y + beneath.Z * along.Z;

        _dimension = new Line(beneath + along * (first - datum), beneath + along * (last - datum));
        _readouts.Add(new Readout(_dimension.PointAt(0.5), Number(last - first), true));
    }

    static string Number(double value) => Math.Round(value, 2).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    public override BoundingBox ClippingBox
    {
        get
        {
            BoundingBox box = base.ClippingBox;
            foreach (Rectangle3d preview in _preview)
                box.Union(preview.BoundingBox);
            foreach (Line arrow in _arrows)
                box.Union(arrow.BoundingBox);
            if (_dimension.IsValid)
                box.Union(_dimension.BoundingBox);
            return box;
        }
    }

    /// <summary>
    /// Drawn in its own colours, switching to the selection colour while the component is
    /// selected.
    /// </summary>
    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
        base.DrawViewportWires(args);
        if (args is null)
            return;

        bool selected = Attributes.Selected;

        Color plane = selected ? args.WireColour_Selected : PlaneColour;
        foreach (Rectangle3d rectangle in _preview)
            args.Display.DrawPatternedPolyline(rectangle.ToPolyline(), plane, 0x3333, 2, true);

        Color arrow = selected ? args.WireColour_Selected : ArrowColour;
        foreach (Line line in _arrows)
            args.Display.DrawArrow(line, arrow);

        if (_dimension.IsValid)
        {
            args.Display.DrawLine(_dimension, DimensionColour, 1);
            args.Display.DrawPoint(_dimension.From, PointStyle.ActivePoint, 4, DimensionColour);
            args.Display.DrawPoint(_dimension.To, PointStyle.ActivePoint, 4, DimensionColour);
        }

        foreach (Readout readout in _readouts)
        {
            Color ink = readout.Large ? DimensionColour : arrow;
            args.Display.Draw2dText(readout.Text, ink, readout.At, true, readout.Large ? 15 : 12);
        }
    }

    readonly struct Readout
    {
        public Readout(Point3d at, string text, bool large)
        {
            At = at;
            Text = text;
            Large = large;
        }

        public Point3d At { get; }
        public string Text { get; }
        public bool Large { get; }
    }

    readonly struct Bakeable
    {
        public Bakeable(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    static ModelObject WithProperties(IGH_GeometricGoo goo)
    {
        RhinoObject source = Source(goo);
        if (source is null)
            return null;
        GeometryBase geometry = GH_Convert.ToGeometryBase(goo);
        return geometry is null ? null : new ModelObject(source.Document, source.Attributes, geometry);
    }

    public override bool IsBakeCapable => _bakeables.Count > 0;

    public override void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids) => BakeGeometry(doc, null, obj_ids);

    public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
    {
        if (doc is null || obj_ids is null)
            return;

        foreach (Bakeable item in _bakeables)
        {
            if (item.Geometry is null)
                continue;

            // The source object's own attributes when there was one, so a stretched curve lands
            // on its own layer rather than wherever the bake was aimed, and the shared bake
            // attributes only for geometry that was not referenced at all.
            ObjectAttributes attributes =
                item.Attributes?.Duplicate() ?? att?.Duplicate() ?? doc.CreateDefaultAttributes();
            // Clearing the id gives the baked object a new id, so it is added next to the
            // referenced one rather than colliding with it.
            attributes.ObjectId = Guid.Empty;

            Guid id = doc.Objects.Add(item.Geometry, attributes);
            if (id != Guid.Empty)
                obj_ids.Add(id);
        }
    }

    static RhinoObject Source(IGH_GeometricGoo goo)
    {
        if (goo is null || !goo.IsReferencedGeometry || goo.ReferenceID == Guid.Empty)
            return null;
        // The lookup uses the active document. A reference whose object is gone, or that belongs
        // to another document, yields null, and the result then carries no properties.
        return RhinoDoc.ActiveDoc?.Objects.FindId(goo.ReferenceID);
    }

    /// <summary>
    /// One <see cref="StretchStep"/> per usable plane, in the order given.
    ///
    /// The motion is the plane normal — or the direction given beside the plane, if any,
    /// with its length ignored — scaled by the distance. An invalid plane or a zero-length
    /// direction is skipped, and that is said once in the Messages panel.
    /// </summary>
    List<StretchStep> BuildSteps(
        List<Plane> planes,
        List<double> distances,
        List<Vector3d> directions,
        Box limit,
        bool share,
        HashSet<string> said,
        out List<Vector3d> motions
    )
    {
        var steps = new List<StretchStep>();

        motions = new List<Vector3d>(planes.Count);
        for (int i = 0; i < planes.Count; i++)
            motions.Add(Vector3d.Zero);

        for (int i = 0; i < planes.Count; i++)
        {
            Plane plane = planes[i];

            if (!plane.IsValid)
            {
                Say(
                    said,
                    GH_RuntimeMessageLevel.Warning,
                    "One of the planes is not a valid plane, and has been skipped."
                );
                continue;
            }

            // A short Distance list repeats its last value for the remaining planes, so a single
            // value applies to all of them. An empty list fails the read earlier, so the index is
            // never negative.
            double distance = distances[Math.Min(i, distances.Count - 1)];
            Vector3d direction =
                directions.Count == 0 ? plane.Normal : directions[Math.Min(i, directions.Count - 1)];

            if (!direction.Unitize())
            {
                Say(
                    said,
                    GH_RuntimeMessageLevel.Warning,
                    "One of the directions has no length, so its plane has been skipped."
                );
                continue;
            }

            // A zero distance moves nothing, so it makes no step.
            if (Math.Abs(distance) <= RhinoMath.ZeroTolerance)
                continue;

            var step = new StretchStep(plane, direction * distance);
            if (limit.IsValid)
                step.Limit = limit;
            steps.Add(step);

            motions[i] = step.Motion;
        }

        // A divided distance is spent once, shared between the planes, rather than paid in
        // full by each.
        if (share && steps.Count > 1)
        {
            var divided = new List<StretchStep>(steps.Count);
            foreach (StretchStep step in steps)
            {
                // The divisor counts only the planes that made a step, so skipped or zero-distance
                // planes do not thin the share. With a Distance of 300 and three usable planes,
                // each moves 100.
                divided.Add(new StretchStep(step.Plane, step.Motion / steps.Count) { Limit = step.Limit });
            }

            // Motions for skipped planes are zero and stay zero when divided, so every plane's
            // entry can be divided without a check.
            for (int i = 0; i < motions.Count; i++)
                motions[i] /= steps.Count;

            return divided;
        }

        return steps;
    }

    /// <summary>
    /// Either <i>Distance</i> is how far each plane moves the geometry beyond it, or it is how
    /// far the far end travels in total, shared between the planes.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);

        // With a target length, what each plane moves is already worked out, so there is
        // nothing left to share out between them and the option is disabled.
        Menu_AppendItem(
                menu,
                "Stretch to a total length",
                OnLengthClicked,
                enabled: true,
                _stretchToLength
            )
            .ToolTipText =
                "Swaps the Distance input for a Length, and moves whatever it takes to make the"
                + Environment.NewLine
                + "geometry that long along the way it is being stretched.";

        Menu_AppendItem(
                menu,
                "Divide distance between planes",
                OnDivideClicked,
                !_stretchToLength,
                _divideBetweenPlanes
            )
            .ToolTipText =
                "Off: Distance is how far each plane moves, so the far end travels the sum of them."
                + Environment.NewLine
                + "On: Distance is how far the far end travels in total, split evenly between the planes.";

        Menu_AppendSeparator(menu);

        Menu_AppendItem(
                menu,
                "Make the planes automatically",
                OnAutomaticClicked,
                enabled: true,
                _automaticPlanes
            )
            .ToolTipText =
                "Swaps the Plane input for a Count, and spaces that many planes equally across the"
                + Environment.NewLine
                + "geometry with none on the ends — three planes make four equal bays.";

        var axis = Menu_AppendItem(menu, "Divide along");
        axis.Enabled = _automaticPlanes;
        Menu_AppendItem(axis.DropDown, "Longest side", OnAxisClicked, true, _axis == DivideAxis.Longest).Tag =
            DivideAxis.Longest;
        Menu_AppendItem(axis.DropDown, "X", OnAxisClicked, true, _axis == DivideAxis.X).Tag = DivideAxis.X;
        Menu_AppendItem(axis.DropDown, "Y", OnAxisClicked, true, _axis == DivideAxis.Y).Tag = DivideAxis.Y;
        Menu_AppendItem(axis.DropDown, "Z", OnAxisClicked, true, _axis == DivideAxis.Z).Tag = DivideAxis.Z;

        Menu_AppendItem(menu, "Show the planes", OnShowPlanesClicked, true, _showPlanes)
            .ToolTipText = "Draw the stretch planes in the viewport, so you can see what is being cut where.";
    }

    void OnDivideClicked(object sender, EventArgs e)
    {
        RecordUndoEvent("Divide distance between planes");
        _divideBetweenPlanes = !_divideBetweenPlanes;
        ExpireSolution(true);
    }

    void OnAutomaticClicked(object sender, EventArgs e)
    {
        RecordUndoEvent("Make the planes automatically");
        AutomaticPlanes = !AutomaticPlanes;
        Attributes.ExpireLayout();
        ExpireSolution(true);
    }

    void OnLengthClicked(object sender, EventArgs e)
    {
        RecordUndoEvent("Stretch to a total length");
        StretchToLength = !StretchToLength;
        ExpireSolution(true);
    }

    void OnAxisClicked(object sender, EventArgs e)
    {
        if (sender is not ToolStripMenuItem { Tag: DivideAxis chosen })
            return;
        if (_axis == chosen)
            return;
        RecordUndoEvent($"Divide along {chosen}");
        _axis = chosen;
        ExpireSolution(true);
    }

    void OnShowPlanesClicked(object sender, EventArgs e)
    {
        RecordUndoEvent("Show the planes");
        ShowPlanes = !ShowPlanes;
        ExpireSolution(true);
    }

    // =====================================================================
    // Input type follows the two options: there is no parameter that is the
    // right shape for every combination, so the user cannot add or remove any.
    // =====================================================================

    public bool CanInsertParameter(GH_ParameterSide side, int index) => false;

    public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;

    public IGH_Param CreateParameter(GH_ParameterSide side, int index)
    {
        int at = Math.Max(0, index);
        // The index is clamped into range, so any request gets the parameter that belongs in that
        // slot, or the last one.
        return side == GH_ParameterSide.Input ? InputAt(Math.Min(at, Inputs - 1)) : OutputAt(Math.Min(at, Outputs - 1));
    }

    public bool DestroyParameter(GH_ParameterSide side, int index) => false;

    public void VariableParameterMaintenance() { }

    void RepairParameters()
    {
        // This tops up files that saved fewer parameters than the component now has, adding them
        // in slot order so each index gets its own kind.
        if (Params.Input.Count >= Inputs && Params.Output.Count >= Outputs)
            return;

        while (Params.Input.Count < Inputs)
            Params.RegisterInputParam(InputAt(Params.Input.Count));

        while (Params.Output.Count < Outputs)
            Params.RegisterOutputParam(OutputAt(Params.Output.Count));

        Params.OnParametersChanged();
    }

    /// <summary>
    /// Brings the inputs in line with the options.
    ///
    /// Skipped when nothing actually changed, so an identical parameter is not swapped in
    /// for no reason.
    /// </summary>
    void SyncInputs(bool expire)
    {
        bool changed = false;

        // Input 1 is a Param_Integer exactly when automatic planes are on, so a mismatch between
        // the two means the wrong parameter is in place.
        if (Params.Input[1] is Param_Integer != _automaticPlanes)
        {
            // Unregistering drops the old parameter's wires and data; the replacement arrives
            // unconnected.
            Params.UnregisterInputParameter(Params.Input[1]);
            Params.RegisterInputParam(_automaticPlanes ? (IGH_Param)CountInput() : PlaneInput(), 1);
            changed = true;
        }

        // Distance is a list input and Length an item input, so the access mode tells which of the
        // two is currently in slot 2.
        if ((Params.Input[2].Access == GH_ParamAccess.item) != _stretchToLength)
        {
            Params.UnregisterInputParameter(Params.Input[2]);
            Params.RegisterInputParam(
                _stretchToLength ? (IGH_Param)LengthInput() : DistanceInput(),
                2
            );
            changed = true;
        }

        if (changed)
            Params.OnParametersChanged();

        if (expire)
            ExpireSolution(true);
    }

    static Param_Plane PlaneInput() =>
        new()
        {
            Name = "Plane",
            NickName = "P",
            Description =
                "Where to stretch from. Everything on the side the normal points to moves, everything behind it " +
                "stays.\n\n" +
                "Every plane is read against the geometry as it arrives, and the results are added up, so the planes " +
                "can all be drawn on the model in front of you and none of them shifts under the others. " +
                "Three planes a metre apart, each pushed 100, widen three bays by 100 each.",
            Access = GH_ParamAccess.list,
        };

    static Param_Integer CountInput()
    {
        var param = new Param_Integer
        {
            Name = "Count",
            NickName = "N",
            Description =
                "How many planes to make. They are spaced equally across the geometry with none on the ends, "
                    + "so three planes make four equal bays — which is where the mullions of a four-bay screen "
                    + "already are.\n\n"
                    + "Right-click the component to choose the axis they face along.",
            Access = GH_ParamAccess.item,
        };
        // Count starts at 3 when the input is first swapped in, giving four bays.
        param.PersistentData.Append(new GH_Integer(3));
        return param;
    }

    static Param_Number DistanceInput() =>
        new()
        {
            Name = "Distance",
            NickName = "D",
            Description =
                "How far each plane moves what is beyond it, measured along the plane normal. "
                    + "Negative pulls the far side back in.\n\n"
                    + "One value per plane, or a single value for all of them.\n\n"
                    + "Right-click the component for \"Divide distance between planes\", which makes this the "
                    + "distance the far end travels in total rather than the distance each plane moves.",
            Access = GH_ParamAccess.list,
        };

    static Param_Number LengthInput() =>
        new()
        {
            Name = "Length",
            NickName = "L",
            Description =
                "How long the geometry should end up, measured along the way it is being stretched. "
                    + "The component measures what it has now and moves the difference, shared between the planes.\n\n"
                    + "Wire the Size output through a Deconstruct Vector to see what it is at the moment.",
            Access = GH_ParamAccess.item,
        };

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (writer is null)
            throw new ArgumentNullException(nameof(writer));
        writer.SetBoolean("DivideBetweenPlanes", _divideBetweenPlanes);
        writer.SetBoolean("AutomaticPlanes", _automaticPlanes);
        writer.SetBoolean("StretchToLength", _stretchToLength);
        writer.SetBoolean("ShowPlanes", _showPlanes);
        writer.SetInt32("DivideAxis", (int)_axis);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        if (reader is null)
            throw new ArgumentNullException(nameof(reader));
        bool divide = false;
        bool automatic = false;
        bool length = false;
        bool showPlanes = true;
        int axis = 0;

        reader.TryGetBoolean("DivideBetweenPlanes", ref divide);
        reader.TryGetBoolean("AutomaticPlanes", ref automatic);
        reader.TryGetBoolean("StretchToLength", ref length);
        reader.TryGetBoolean("ShowPlanes", ref showPlanes);
        reader.TryGetInt32("DivideAxis", ref axis);

        _divideBetweenPlanes = divide;
        _automaticPlanes = automatic;
        // The fields are set directly rather than through the properties, so no parameter is
        // swapped here; RepairParameters then only tops up missing parameters, and the restored
        // ones keep whatever shape the file saved them in.
        _stretchToLength = length;
        _showPlanes = showPlanes;
        // An unknown stored axis value falls back to Longest rather than being cast into an
        // undefined enum member.
        _axis = Enum.IsDefined(typeof(DivideAxis), axis) ? (DivideAxis)axis : DivideAxis.Longest;

        bool read = base.Read(reader);
        RepairParameters();
        return read;
    }

    void Say(HashSet<string> said, GH_RuntimeMessageLevel level, string message)
    {
        // A message is posted only the first time its text appears in this solve.
        if (said.Add(message))
            AddRuntimeMessage(level, message);
    }
}
