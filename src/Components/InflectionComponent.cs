using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FacadeTools.Core;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino.Collections;
using Rhino.Display;
using Rhino;
using Rhino.Geometry;
using GH_IO.Serialization;

namespace FacadeTools.Components
{
    /// <summary>
    /// Whether a curve inflects, and where.
    ///
    /// The point of it is not the point - a polyline's kinks are points too - it is the length
    /// around it, where the curve stops bending one way and starts bending the other. That is what
    /// decides if something can be made in one piece, bent with ordinary rollers.
    /// </summary>
    public sealed class InflectionComponent : GH_Component
    {
        /// <summary>GUID of the component - part of the public interface and must not change.</summary>
        public override Guid ComponentGuid { get; } = new Guid("e3c1f0a2-6d47-4b91-9f2e-5a8c7d10b402");

        // -- State ---------------------------------------------------------------------------

        private bool _showGraph = true;

        // Number of divisions along the curve at which the graph is drawn.
        private const int Hairs = 200;

        // The graph of the current solve, drawn in the viewport.
        private readonly List<Line> _hairs = new List<Line>();
        private readonly List<bool> _sides = new List<bool>();
        private readonly List<Polyline> _envelope = new List<Polyline>();
        private readonly List<Point3d> _marks = new List<Point3d>();

        // Tally over the most recent solve, for the component's status line - reset in
        // BeforeSolveInstance.
        private int _found;
        private int _curves;

        // -- Construction --------------------------------------------------------------------

        public InflectionComponent()
            : base("Curve Inflections", "Inflect",
                "Whether a curve has an inflection - a point where it stops bending one way and "
                + "starts bending the other - and where. Handles polycurves, joints, corners, "
                + "straight runs and closed curves.",
                "Facade Tools", "2 Analyse")
        {
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        protected override Bitmap? Icon
        {
            get { return Iconography.Inflection; }
        }

        /// <summary>Whether the curvature graph is drawn on the viewport. Per component instance.</summary>
        internal bool ShowGraph
        {
            get { return _showGraph; }
            set { _showGraph = value; }
        }

        public override void CreateAttributes()
        {
            m_attributes = new InflectionAttributes(this);
        }

        /// <inheritdoc />
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            if (pManager == null)
                throw new ArgumentNullException(nameof(pManager));
            pManager.AddCurveParameter("Curve", "C",
                "The curve to look at.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Samples", "N",
                "Roughly how many places along the curve to look. More finds inflections that sit "
                + "close together; fewer is quicker on a long list of curves.\n\nThe default of "
                + "1000 finds inflections a thousandth of the curve apart, which is finer than "
                + "anything a facade is drawn to.",
                GH_ParamAccess.item, 1000);
            pManager.AddNumberParameter("Tolerance", "T",
                "Curvature at or below this counts as straight.\n\nLeft at zero, it is worked out "
                + "from the curve, which is what you want: curvature is one over a radius, so a "
                + "fixed number means one thing in a model drawn in millimetres and something "
                + "else entirely in one drawn in metres.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Graph", "G",
                "How long the hairs of the curvature graph are drawn, as a multiple of a length "
                + "worked out from the curve. 1 is a graph sized to the curve, 2 is twice as tall, "
                + "0.5 half.\n\nOnly the drawing changes. Nothing about the answer depends on it.",
                GH_ParamAccess.item, 1.0);

            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        /// <inheritdoc />
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            if (pManager == null)
                throw new ArgumentNullException(nameof(pManager));
            pManager.AddBooleanParameter("Found", "F",
                "True if the curve inflects anywhere at all. This is the one to test when all you "
                + "need to know is whether it can be made in one piece.", GH_ParamAccess.item);
            pManager.AddPointParameter("Point", "P",
                "Where each inflection is. An inflection that spans a straight run is given as the "
                + "middle of that run, since there is no single point where it happens.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Parameter", "t",
                "The curve parameter at each inflection. Feed it to Shatter to split the curve into "
                + "pieces that each bend one way.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Straight", "S",
                "Stretches of the curve that are straight within tolerance. Where one of these "
                + "separates two opposite bends it is the inflection, spread over a length rather "
                + "than at a point.", GH_ParamAccess.list);
            pManager.AddTextParameter("Message", "M",
                "What was found, in words, including the cases that are easy to misread: an "
                + "inflection sitting exactly on a joint, a corner that is not an inflection, or a "
                + "curve that is not flat.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (DA == null)
                throw new ArgumentNullException(nameof(DA));
            Curve? curve = null;
            int samples = 1000;
            double tolerance = 0.0;
            double scale = 1.0;
            if (!DA.GetData(0, ref curve))
                return;
            DA.GetData(1, ref samples);
            DA.GetData(2, ref tolerance);
            DA.GetData(3, ref scale);

            // Below 24 the sampling is raised rather than rejected, with a remark so the change is
            // visible.
            if (samples < 24)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Fewer than 24 samples is too coarse to trust, so 24 have been used.");
                samples = 24;
            }

            InflectionReport report = Inflections.Find(curve!, samples, tolerance);

            var points = new List<Point3d>(report.Points.Count);
            var parameters = new List<double>(report.Points.Count);
            foreach (Inflection found in report.Points)
            {
                points.Add(found.Point);
                parameters.Add(found.Parameter);
            }

            var straight = new List<Curve>(report.Straight.Count);
            foreach (Interval run in report.Straight)
            {
                // Trim can return null for a run it cannot cut, such as one too short; such runs
                // are left out of Straight.
                Curve? piece = curve!.Trim(run);
                if (piece != null)
                    straight.Add(piece);
            }

            // Graph data accumulates across solves of a list of curves, so every curve in the list
            // is drawn together until BeforeSolveInstance clears it.
            if (_showGraph)
            {
                Comb(curve, scale);
                _marks.AddRange(points);
            }

            DA.SetData(0, report.Found);
            DA.SetDataList(1, points);
            DA.SetDataList(2, parameters);
            DA.SetDataList(3, straight);
            DA.SetData(4, report.Message);

            // Counts add up over every curve solved in this pass, so the status line shows the
            // total.
            _found += report.Points.Count;
            _curves++;
        }

        /// <summary>
        /// Puts the inflection count on the component's status line, in Grasshopper's own
        /// style for a count, so across a list of curves it is the total.
        /// </summary>
        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();

            string count = _found == 0 ? "no inflections" : _found + (_found == 1 ? " inflection" : " inflections");
            // The curve count is shown only when more than one curve was solved, e.g. "3
            // inflections, 4 curves".
            Message = _curves > 1 ? count + ", " + _curves + " curves" : count;
        }

        // -- Multi-instance drawing ------------------------------------------------------------

        /// <summary>Teal and orange for the two sides, grey for the envelope, magenta for the inflections.</summary>
        private static readonly Color Rising = Color.FromArgb(23, 162, 162);
        private static readonly Color Falling = Color.FromArgb(228, 118, 46);
        private static readonly Color Outline = Color.FromArgb(88, 96, 104);
        private static readonly Color Found = Color.FromArgb(214, 40, 120);

        /// <summary>
        /// Builds the curvature graph: hairs perpendicular to the curve, as long as the curve is
        /// bent at that point.
        ///
        /// Only where it actually bends - on a straight run there is nothing to show.
        ///
        /// Drawn rather than added as geometry because it is a reading, not a result: connecting
        /// it would hand the drawing on as though it were part of the answer.
        /// </summary>
        private void Comb(Curve? curve, double scale)
        {
            // Curvature at or below this counts as zero for drawing, independent of the Tolerance
            // input.
            const double straightAt = 2.3283064365386963e-10;

            if (curve == null || !curve.IsValid || scale <= 0)
                return;
            // Hairs + 1 parameters are returned because the ends are included.
            double[]? samples = curve.DivideByCount(Hairs, true);
            if (samples == null || samples.Length < 2)
                return;

            double size = curve.GetBoundingBox(false).Diagonal.Length;
            // Plane fitting uses a tolerance of a millionth of the curve's diagonal, so the test
            // scales with model units.
            bool planar = curve.TryGetPlane(out Plane plane, size * 1e-6);

            var points = new Point3d[samples.Length];
            var normals = new Vector3d[samples.Length];
            var bend = new double[samples.Length];
            var turns = new bool[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                points[i] = curve.PointAt(samples[i]);
                Vector3d kappa = curve.CurvatureAt(samples[i]);
                // An invalid curvature vector is treated as zero, so that point is skipped as
                // straight.
                double curvature = kappa.IsValid ? kappa.Length : 0;
                bend[i] = curvature;
                if (curvature <= straightAt)
                    continue;

                // The curvature vector divided by its length gives a unit direction; negated, the
                // hairs point away from the centre of bending.
                normals[i] = -kappa / curvature;
                // For a flat curve the side that bends is fixed, and it is the honest thing to
                // colour by. For a space curve there is no fixed side, so the split is arbitrary.
                turns[i] = !planar || Vector3d.CrossProduct(curve.TangentAt(samples[i]), kappa) * plane.Normal >= 0;
            }

            // Normalised against typical curvature rather than the tightest point on the curve:
            // one place where the radius goes to nearly zero must not make every hair elsewhere
            // vanishingly short.
            double scaled = Scale(size, bend) * scale;
            // A curve with nothing to show at its drawn scale is simply not drawn.
            if (scaled <= 0)
                return;
            // And a hair is never longer than this: where a curve switches back sharply the
            // envelope must stay near the curve, not run off the page.
            double ceiling = size * 0.36;

            // Hairs are only drawn where the curve really bends.
            var run = new Polyline();
            bool bending = false;
            for (int i = 0; i < samples.Length; i++)
            {
                if (bend[i] <= straightAt)
                {
                    // Breaks the envelope rather than drawing a chord across an interruption
                    // where the curvature is gone.
                    if (run.Count > 1)
                        _envelope.Add(new Polyline(run));
                    // The run is restarted after each straight stretch so the next bent stretch
                    // begins a new envelope.
                    run.Clear();
                    bending = false;
                    continue;
                }

                // A hair is curvature times the scale, cut at the ceiling.
                Point3d tip = points[i] + normals[i] * Math.Min(bend[i] * scaled, ceiling);
                _hairs.Add(new Line(points[i], tip));
                // _sides is filled in step with _hairs, so index i of one always matches index i
                // of the other when drawing.
                _sides.Add(turns[i]);
                run.Add(tip);
                bending = true;
            }
            // The final run is added here because the loop only adds a run when it hits a straight
            // point.
            if (bending && run.Count > 1)
                _envelope.Add(run);
        }

        /// <summary>
        /// Length of hair per unit of curvature.
        ///
        /// A hair's length is tied to the curve's size by one constant and to the 95th
        /// percentile of curvature by another, and a hair is then never longer than 0.36 of
        /// the curve's size.
        /// </summary>
        private static double Scale(double size, double[] bend)
        {
            const double straightAt = 2.3283064365386963e-10;

            var found = new List<double>(bend.Length);
            foreach (double value in bend)
            {
                if (value > straightAt)
                    found.Add(value);
            }
            // A curve that is nowhere bent - all points, or straight within tolerance - has no
            // curvature to show, so no scale.
            if (found.Count == 0)
                return 0;

            found.Sort();
            // The 95th-percentile index is clamped to the last entry; with 20 values, 20 × 0.95 =
            // 19 is the last index, and with 1 value index 0.
            int index = Math.Min((int)(found.Count * 0.95), found.Count - 1);
            double typical = found[index];
            // A curve that is nowhere bent has no curvature to show, so no scale.
            if (typical <= straightAt)
                return 0;

            // 0.12 of the diagonal at the 95th percentile of curvature - and, because the hairs
            // are capped at 0.36 of the diagonal rather than at this percentile, tighter places
            // still show proportionally longer hairs rather than all saturating at the same cap.
            return size > straightAt ? size * 0.12 / typical : 0;
        }

        /// <summary>
        /// Clears the last solve's graph and tally.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // The graph lists are cleared once per full solve, not per curve, so every curve in a
            // list stays drawn.
            _hairs.Clear();
            _sides.Clear();
            _envelope.Clear();
            _marks.Clear();
            _found = 0;
            _curves = 0;
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                var box = base.ClippingBox;
                // Hairs are unioned into the box so their tips are not clipped by the viewport.
                foreach (Line hair in _hairs)
                    box.Union(hair.BoundingBox);
                return box;
            }
        }

        /// <summary>
        /// Draws the graph. Nothing is hit-tested, so it needs no part in selection or snapping.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (args == null)
                return;

            bool selected = Attributes.Selected;
            for (int i = 0; i < _hairs.Count; i++)
            {
                // A selected component draws everything in the selection colour, hiding the side
                // colours.
                Color colour = selected
                    ? args.WireColour_Selected
                    : (_sides[i] ? Rising : Falling);
                args.Display.DrawLine(_hairs[i], colour, 1);
            }
            foreach (Polyline outline in _envelope)
            {
                args.Display.DrawPolyline(outline, selected
                    ? args.WireColour_Selected
                    : Outline, 2);
            }
            foreach (Point3d mark in _marks)
                args.Display.DrawPoint(mark, PointStyle.RoundActivePoint, 7, Found);
        }

        // -- Menu setting --------------------------------------------------------------------

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            var show = Menu_AppendItem(menu, "Show the curvature graph", OnGraphClicked, true, _showGraph);
            show.ToolTipText =
                "Hairs perpendicular to the curve, as long as the curve is bent at that point."
                + Environment.NewLine + "Teal on one side, orange on the other. Where the colour "
                + "changes, the curve inflects.";
        }

        /// <summary>
        /// Toggles the graph and solves again, since the graph is built during the solve.
        /// </summary>
        private void OnGraphClicked(object sender, EventArgs e)
        {
            RecordUndoEvent("Show the curvature graph");
            _showGraph = !_showGraph;
            ExpireSolution(true);
        }

        // -- Serialization ---------------------------------------------------------------------

        public override bool Write(GH_IWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.SetBoolean("ShowGraph", _showGraph);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));
            bool show = true;
            // A file without the key keeps the default of showing the graph.
            reader.TryGetBoolean("ShowGraph", ref show);
            _showGraph = show;
            return base.Read(reader);
        }
    }
}
