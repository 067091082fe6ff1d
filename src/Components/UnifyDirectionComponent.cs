namespace FacadeTools.Components;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using FacadeTools.Core;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino;
using Rhino.Geometry;

/// <summary>
/// Gives every curve in a group the same way round.
///
/// What counts as a group is not our business here. It comes in as a value - a user text key, a level
/// name, a number, anything that can be put in a list alongside the curves - and curves with the same
/// value are unified together. The data tree comes back exactly as it went in, so nothing else has to
/// move.
/// </summary>
public sealed class UnifyDirectionComponent : GH_Component
{
    public override Guid ComponentGuid { get; } = new("e3c1f0a2-6d47-4b91-9f2e-5a8c7d10b403");

    /// <summary>
    /// Which of the two things "the same direction" can mean is being asked for.
    /// </summary>
    internal enum Rule
    {
        /// <summary>Every curve runs start to end the same way as the guide. For curves that lie
        /// alongside one another, like a run of mullions.</summary>
        Along,

        /// <summary>Every curve goes round the group the same way as the guide. For curves that form a
        /// boundary.</summary>
        Around,
    }

    private Rule _rule;
    private bool _showDirections = true;

    /// <summary>
    /// Short lines along the tangent at points on each curve, which is the way the curve actually runs
    /// there, with what happened to that curve alongside in <see cref="_kinds"/>.
    /// </summary>
    private readonly List<Line> _arrows = [];
    private readonly List<int> _kinds = [];

    public UnifyDirectionComponent()
        : base(
            "Unify Curve Directions",
            "Unify",
            "Turn every curve in a group to run the same way as the first curve of that group. The group is " +
            "a value you supply - a user text key, a name, anything. The data tree is handed back exactly as it arrived.",
            "Facade Tools",
            "1 Edit")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override Bitmap? Icon => Iconography.Unify;

    internal Rule Matching
    {
        get => _rule;
        set => _rule = value;
    }

    internal bool ShowDirections
    {
        get => _showDirections;
        set => _showDirections = value;
    }

    public override void CreateAttributes() => m_attributes = new UnifyAttributes(this);

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        if (pManager == null) throw new ArgumentNullException(nameof(pManager));

        pManager.AddCurveParameter(
            "Curve", "C",
            "The curves to unify. The tree is kept exactly as it is.",
            GH_ParamAccess.tree);

        pManager.AddGenericParameter(
            "Key", "K",
            "What says which group each curve belongs to - the Building value off your model objects, a " +
            "level name, a number, anything that compares as text.\n\n" +
            "It is matched to the curves by tree path where the paths line up, and by order otherwise, so a " +
            "key list that sits one branch deeper than the curves still pairs correctly.\n\n" +
            "Left empty, each branch of the curve tree is its own group.",
            GH_ParamAccess.tree);

        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        if (pManager == null) throw new ArgumentNullException(nameof(pManager));

        pManager.AddCurveParameter(
            "Curve", "C",
            "The curves, all running the same way within each group, on the paths they came in on.",
            GH_ParamAccess.tree);

        pManager.AddBooleanParameter(
            "Flipped", "F",
            "True where a curve was turned round. The guide of each group is always false, because it is " +
            "the one everything else was matched to.",
            GH_ParamAccess.tree);

        pManager.AddTextParameter(
            "Group", "G",
            "The group each curve was put in, as it was read. Worth a panel the first time: it is how you " +
            "check the keys landed on the curves you think they did.",
            GH_ParamAccess.tree);
    }

    /// <summary>Clears the last solve's arrows, even when the curve input then has nothing to solve.</summary>
    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();
        _arrows.Clear();
        _kinds.Clear();
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (DA == null) throw new ArgumentNullException(nameof(DA));

        // Nothing is output when the curve input yields no tree; the previous arrows were already
        // cleared in BeforeSolveInstance.
        if (!DA.GetDataTree(0, out GH_Structure<GH_Curve> curves))
        {
            return;
        }

        // The key input is optional, so a failed read is ignored; Keys treats a missing or empty
        // tree as no keys and falls back to each branch's path.
        DA.GetDataTree(1, out GH_Structure<IGH_Goo> keys);

        // position counts every curve slot across all branches, nulls included, so ordered keys
        // pair one to one with slots even where a curve is missing.
        Keys matched = new(keys, curves.DataCount, curves.Paths, this);

        GH_Structure<GH_Curve> curveOut = new();
        GH_Structure<GH_Boolean> flipOut = new();
        GH_Structure<GH_String> groupOut = new();

        // The first curve met in each group is its guide; the members are kept for the frame the
        // Around rule measures against.
        Dictionary<string, Curve> guides = new(StringComparer.Ordinal);
        Dictionary<string, List<Curve>> members = new(StringComparer.Ordinal);
        List<Entry> entries = new(curves.DataCount);

        int position = 0;

        // Grouping has to be complete before any curve is compared, since the Around frame needs
        // every member of a group, so the work takes two passes over the same entries.
        for (int branchIndex = 0; branchIndex < curves.Branches.Count; branchIndex++)
        {
            GH_Path branch = curves.Paths[branchIndex];
            List<GH_Curve> branchCurves = curves.Branches[branchIndex];

            for (int i = 0; i < branchCurves.Count; i++)
            {
                Curve? curve = branchCurves[i]?.Value;
                string group = matched.For(branch, i, position);
                position++;

                // Every slot is recorded, null or not, so the output trees keep the same paths and
                // the same item count as the input.
                entries.Add(new Entry(branch, curve, group));

                if (curve is null)
                {
                    continue;
                }

                // The first non-null curve met in a group becomes its guide. Reordering the
                // branches or the items therefore changes which curve the others are matched to.
                if (!members.TryGetValue(group, out List<Curve>? groupMembers))
                {
                    groupMembers = [];
                    members.Add(group, groupMembers);
                    guides.Add(group, curve);
                }

                groupMembers.Add(curve);
            }
        }

        Dictionary<string, Plane> frames = new(StringComparer.Ordinal);
        // Frames are built only for the Around rule, which is the only rule that looks them up;
        // under Along, frames stays empty.
        if (_rule == Rule.Around)
        {
            foreach (KeyValuePair<string, List<Curve>> pair in members)
            {
                frames.Add(pair.Key, Directions.Frame(pair.Value));
            }
        }

        double tolerance = DocumentTolerance();
        int flippedCount = 0;
        int curveCount = 0;

        foreach (Entry entry in entries)
        {
            // A null curve still gets a null item, a false flag and its group text, so the three
            // outputs line up with the input item for item.
            if (entry.Curve is null)
            {
                curveOut.Append(null, entry.Path);
                flipOut.Append(new GH_Boolean(false), entry.Path);
                groupOut.Append(new GH_String(entry.Group), entry.Path);
                continue;
            }

            curveCount++;
            // This lookup cannot miss, because every non-null curve added its group to guides in
            // the first pass.
            Curve guide = guides[entry.Group];

            // Reference identity is checked rather than geometric equality, so an identical copy
            // of the guide elsewhere in the group is still tested and may be flipped.
            if (ReferenceEquals(guide, entry.Curve))
            {
                curveOut.Append(new GH_Curve(entry.Curve), entry.Path);
                flipOut.Append(new GH_Boolean(false), entry.Path);
                groupOut.Append(new GH_String(entry.Group), entry.Path);

                Remember(entry.Curve, 0);
            }
            else
            {
                bool reverse = _rule == Rule.Around
                    ? Directions.ShouldReverseAround(guide, entry.Curve, frames[entry.Group], tolerance)
                    : Directions.ShouldReverse(guide, entry.Curve, tolerance);
                Curve result = entry.Curve;

                if (reverse)
                {
                    // The curve is duplicated before reversing, because Reverse works in place and
                    // would otherwise change geometry shared with the input.
                    result = entry.Curve.DuplicateCurve();
                    _ = result.Reverse();
                    flippedCount++;
                }

                curveOut.Append(new GH_Curve(result), entry.Path);
                flipOut.Append(new GH_Boolean(reverse), entry.Path);
                groupOut.Append(new GH_String(entry.Group), entry.Path);

                // The kind codes are 0 for the guide, 1 for a curve left as it was and 2 for one
                // that was turned; the draw colours are chosen by these values.
                Remember(result, reverse ? 2 : 1);
            }
        }

        DA.SetDataTree(0, curveOut);
        DA.SetDataTree(1, flipOut);
        DA.SetDataTree(2, groupOut);

        // With no curves at all there is no count worth showing, so the message under the
        // component is cleared.
        if (guides.Count == 0)
        {
            Message = null;
        }
        else
        {
            Message = $"{flippedCount} of {curveCount} turned, {guides.Count}" + (guides.Count == 1 ? " group" : " groups");
        }
    }

    /// <summary>
    /// Drops arrows at the inner division points of the curve, along its tangent there, for the viewport
    /// to draw. Kept for each run rather than redone from the curve at draw time.
    /// </summary>
    private void Remember(Curve? curve, int kind)
    {
        // Arrows are skipped entirely while they are hidden. Turning them back on therefore needs
        // a fresh solve, which is why the toggle expires the solution.
        if (!_showDirections || curve is null || !curve.IsValid)
        {
            return;
        }

        double length = curve.GetLength();
        if (length <= RhinoMath.ZeroTolerance)
        {
            return;
        }

        // Four segments give three inner points, for example at a quarter, half and three quarters
        // of the length, so each curve gets three arrows.
        double[]? at = curve.DivideByCount(4, includeEnds: false);
        if (at is null || at.Length == 0)
        {
            return;
        }

        // Arrow length scales with the curve, 6%, so a 10 m curve gets 0.6 m arrows.
        double size = length * 0.06;

        foreach (double parameter in at)
        {
            Vector3d tangent = curve.TangentAt(parameter);
            if (!tangent.IsValid || tangent.IsZero)
            {
                continue;
            }

            Point3d point = curve.PointAt(parameter);
            // TangentAt returns a unit vector, so the line is exactly size long.
            _arrows.Add(new Line(point, point + (tangent * size)));
            _kinds.Add(kind);
        }
    }

    public override BoundingBox ClippingBox
    {
        get
        {
            BoundingBox box = base.ClippingBox;
            // The arrows are added to the clipping box so the viewport does not clip their tips.
            foreach (Line line in _arrows)
            {
                box.Union(line.BoundingBox);
            }

            return box;
        }
    }

    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
        base.DrawViewportWires(args);

        if (args is null || _arrows.Count == 0)
        {
            return;
        }

        // the arrow colour carries what happened to each curve - the guide is a different colour again
        bool selected = Attributes.Selected;

        for (int i = 0; i < _arrows.Count; i++)
        {
            // When the component is selected, every arrow takes the selection colour and the
            // per-kind colours are not shown.
            Color colour = selected
                ? args.WireColour_Selected
                : _kinds[i] == 0 ? Guide : _kinds[i] == 2 ? Turned : Kept;

            args.Display.DrawArrow(_arrows[i], colour);
        }
    }

    // The guide of each group in teal, curves that already ran the right way in blue, and the ones
    // turned round in orange.
    private static readonly Color Guide = Color.FromArgb(255, 23, 162, 162);

    private static readonly Color Kept = Color.FromArgb(255, 52, 130, 214);

    private static readonly Color Turned = Color.FromArgb(255, 228, 118, 46);

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);

        ToolStripMenuItem along = Menu_AppendItem(menu, "Match the way the guide runs", OnAlongClicked, enabled: true, _rule == Rule.Along);
        along.ToolTipText = "Each curve turned to run the same way as the guide, start to end." + Environment.NewLine +
            "Right for curves that lie alongside each other, like a run of mullions.";

        ToolStripMenuItem around = Menu_AppendItem(menu, "Match the way the guide goes round", OnAroundClicked, enabled: true, _rule == Rule.Around);
        around.ToolTipText = "Each curve turned to go round the group the same way as the guide," + Environment.NewLine +
            "clockwise or anticlockwise. Right for anything that forms a boundary.";

        Menu_AppendSeparator(menu);

        ToolStripMenuItem show = Menu_AppendItem(menu, "Show the directions", OnShowClicked, enabled: true, _showDirections);
        show.ToolTipText =
            "Arrows along each curve: teal for the guide of a group," + Environment.NewLine +
            "blue for one that already ran the right way, orange for one that was turned round.";
    }

    private void OnShowClicked(object? sender, EventArgs e)
    {
        RecordUndoEvent("Show the directions");
        _showDirections = !_showDirections;
        ExpireSolution(true);
    }

    private void OnAlongClicked(object? sender, EventArgs e) => Choose(Rule.Along, "Match the way the guide runs");

    private void OnAroundClicked(object? sender, EventArgs e) => Choose(Rule.Around, "Match the way the guide goes round");

    internal void Choose(Rule rule, string what)
    {
        if (_rule == rule)
        {
            return;
        }

        RecordUndoEvent(what);
        _rule = rule;
        ExpireSolution(true);
    }

    /// <summary>
    /// The values are stored by name, so a file saved without them still reads through the defaults
    /// in Read.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (writer == null) throw new ArgumentNullException(nameof(writer));

        writer.SetBoolean("ShowDirections", _showDirections);
        writer.SetInt32("Rule", (int)_rule);

        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        if (reader == null) throw new ArgumentNullException(nameof(reader));

        // arrows default on, so only an explicitly saved preference turns them off
        bool show = true;
        _ = reader.TryGetBoolean("ShowDirections", ref show);
        _showDirections = show;

        int rule = 0;
        _ = reader.TryGetInt32("Rule", ref rule);
        // An unknown stored integer falls back to Along instead of producing an undefined enum
        // value.
        _rule = Enum.IsDefined(typeof(Rule), rule) ? (Rule)rule : Rule.Along;

        return base.Read(reader);
    }

    private readonly struct Entry(GH_Path path, Curve? curve, string group)
    {
        public GH_Path Path { get; } = path;
        public Curve? Curve { get; } = curve;
        public string Group { get; } = group;
    }

    /// <summary>
    /// The keys, read as text, matched to the curves.
    ///
    /// They are matched to the curves by path first: a key branch on the same path as a curve branch
    /// gives each curve the key at its index, and its last key to any curve past the end of it.
    ///
    /// Where no path lines up, the keys count against the curves in the order the two trees come out in,
    /// as long as there are exactly as many keys as curves. Otherwise - and when no keys are given at
    /// all - a curve's group is the path of its own branch.
    /// </summary>
    private sealed class Keys
    {
        private readonly bool _any;
        private readonly bool _ordered;
        private readonly Dictionary<string, List<IGH_Goo>> _byPath = new(StringComparer.Ordinal);
        private readonly List<IGH_Goo> _inOrder = [];

        public Keys(GH_Structure<IGH_Goo>? keys, int curveCount, IList<GH_Path> curvePaths, GH_Component owner)
        {
            // A key tree with no items counts as no keys at all, and each curve is grouped by its
            // own branch path.
            _any = keys is not null && !keys.IsEmpty;
            if (keys is null || !_any)
            {
                return;
            }

            for (int branchIndex = 0; branchIndex < keys.Branches.Count; branchIndex++)
            {
                // If the same path appears twice, the later branch replaces the earlier one in the
                // path lookup, but both branches still go into the order list.
                _byPath[keys.Paths[branchIndex].ToString()] = keys.Branches[branchIndex];
                _inOrder.AddRange(keys.Branches[branchIndex]);
            }

            // Pairing by order is used only when the total counts match exactly; a single extra or
            // missing key turns it off for every curve.
            _ordered = _inOrder.Count == curveCount;

            // The warning is raised when pairing by order does not apply and some key paths were
            // duplicated or some curve branch has no key branch of its own.
            if (!_ordered && _inOrder.Count != 0 &&
                (_byPath.Count != keys.Branches.Count || curvePaths.Any(path => !_byPath.ContainsKey(path.ToString()))))
            {
                owner.AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "The keys do not line up with the curves by path or by count, so some curves may be grouped wrongly. Check the Group output.");
            }
        }

        public string For(GH_Path path, int index, int position)
        {
            if (!_any)
            {
                return path.ToString();
            }

            if (_byPath.TryGetValue(path.ToString(), out List<IGH_Goo>? branch) && branch.Count > 0)
            {
                // An index beyond the branch end reuses the last key. For example, with 2 keys and
                // 5 curves, curves 2 to 4 all take key 1.
                return Text(branch[Math.Min(index, branch.Count - 1)]);
            }

            if (_ordered && position < _inOrder.Count)
            {
                return Text(_inOrder[position]);
            }

            return path.ToString();
        }

        private static string Text(IGH_Goo? goo)
        {
            if (goo is null)
            {
                // A null key groups under the empty string, so all curves with null keys share one
                // group.
                return string.Empty;
            }

            if (GH_Convert.ToString(goo, out string text, GH_Conversion.Secondary))
            {
                return text ?? string.Empty;
            }

            return goo.ToString() ?? string.Empty;
        }
    }
}
