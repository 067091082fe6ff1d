/*
 * Checks inflection finding through the component and through Inflections.Find called directly.
 * Solved puts curves on input 0 of a new component in a new document and solves; later steps
 * change other inputs and call NewSolution or ExpireSolution again before reading. Out reads one
 * branch of an output by its path, Draw collects the preview draw calls, and Comb tells whether
 * any graph geometry was drawn: hairs, envelope or the mark. A cubic with one inflection at
 * parameter 0.5, the point (1.5, 0, 0), is the common subject, and the polycurve theory covers
 * joints, corners, straight runs and seams.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FacadeTools.Components;
using FacadeTools.Core;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace FacadeTools.Tests
{
    public class InflectionTests
    {
        /// <summary>
        /// A cubic with control points (0,0), (1,1), (2,−1) and (3,0). Its two halves mirror each
        /// other through (1.5, 0), where the bend changes side; z lifts the last point off the
        /// plane.
        /// </summary>
        static Curve Bezier(double z = 0) => NurbsCurve.Create(false, 3, new[]
            { new Point3d(0, 0, 0), new Point3d(1, 1, 0), new Point3d(2, -1, 0), new Point3d(3, 0, z) });

        /// <summary>
        /// Appends arcs and lines, in order, into a PolyCurve. Any part that is not an Arc is cast
        /// to Line, so other part types throw.
        /// </summary>
        static Curve Joined(params object[] parts)
        {
            var curve = new PolyCurve();
            foreach (var part in parts)
                if (part is Arc arc) curve.Append(arc); else curve.Append((Line)part);
            return curve;
        }

        /// <summary>
        /// An arc through three points: the start, a point on the way, and the end.
        /// </summary>
        static Arc Arc(double x0, double y0, double x1, double y1, double x2, double y2) =>
            new Arc(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));

        static (GH_Document Doc, InflectionComponent C) Solved(params object[] curves)
        {
            var c = new InflectionComponent();
            var doc = new GH_Document();
            doc.AddObject(c, false);
            c.Params.Input[0].SetPersistentData(curves);
            doc.NewSolution(true);
            return (doc, c);
        }

        /// <summary>
        /// Reads only the branch at the given path; for example, Out(c, 3, 0, 4) reads output 3 at
        /// path {0;4}, the fifth input curve's branch.
        /// </summary>
        static List<object> Out(IGH_Component c, int index, params int[] path) =>
            c.Params.Output[index].VolatileData.get_Branch(new GH_Path(path)).Cast<object>()
                .Select(g => ((Grasshopper.Kernel.Types.IGH_Goo)g).ScriptVariable()).ToList();

        static List<DisplayPipeline.DrawCall> Draw(GH_Component c) => Drive.Preview(c);

        /// <summary>
        /// A draw call whose Text is RoundActivePoint is taken to be the mark; any line, polyline
        /// or mark counts as graph drawing.
        /// </summary>
        static bool Comb(List<DisplayPipeline.DrawCall> drawn) =>
            drawn.Any(d => d.Method == "DrawLine" || d.Method == "DrawPolyline" || d.Text == "RoundActivePoint");

        [Fact]
        public void SolveReadsEachCurveOfAListAndCountsThemAll()
        {
            // A polyline of three 45° steps, each √2 long: straight pieces and corners, with no
            // bend.
            var zigzag = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 1, 0), new Point3d(2, 0, 0), new Point3d(3, 1, 0) });
            var (doc, c) = Solved(Bezier(), new LineCurve(new Point3d(0, 0, 0), new Point3d(5, 1, 0)),
                new ArcCurve(Arc(0, 0, 1, 1, 2, 0)), new ArcCurve(new Circle(3)), zigzag);
            c.Params.Input[1].SetPersistentData(10);
            doc.NewSolution(true);

            // After input 1 is set to 10, exactly one remark is expected, and it says that 24 have
            // been used.
            Assert.Contains("24 have been used", Assert.Single(c.RuntimeMessages(GH_RuntimeMessageLevel.Remark)));
            // Output 0 flags, for each curve, whether an inflection was found; only the cubic has
            // one.
            Assert.Equal(new object[] { true, false, false, false, false }, c.Params.Output[0].VolatileData.AllData(true).Select(g => g.ScriptVariable()));
            var point = (Point3d)Out(c, 1, 0, 0).Single();
            Assert.True(point.DistanceTo(new Point3d(1.5, 0, 0)) < 1e-9, point.ToString());
            // Output 2 gives the inflection's curve parameter, halfway along the cubic.
            Assert.Equal(0.5, (double)Out(c, 2, 0, 0).Single(), 9);
            Assert.Equal(new[] { "1 inflection.", "Straight, so it never bends either way.",
                "No inflection: an arc bends one way by definition.",
                "No inflection: a circle bends one way all the way round.",
                "Straight lines and corners only, so it never bends either way." },
                c.Params.Output[4].VolatileData.AllData(true).Select(g => (string)g.ScriptVariable()));
            // Output 3 at the zigzag's branch holds its straight runs, one for each polyline
            // piece.
            var runs = Out(c, 3, 0, 4).Cast<Curve>().ToList();
            Assert.Equal(3, runs.Count);
            Assert.All(runs, r => Assert.True(r.IsLinear(1e-9) && System.Math.Abs(r.GetLength() - System.Math.Sqrt(2)) < 1e-6));
            Assert.Equal("1 inflection, 5 curves", c.Message);

            // A tolerance above every curvature on the Bezier makes it all straight.
            c.Params.Input[0].SetPersistentData(Bezier());
            c.Params.Input[2].SetPersistentData(1000.0);
            doc.NewSolution(true);
            // The text falls back to the straight-lines wording, and the component message becomes
            // "no inflections".
            Assert.Equal("Straight lines and corners only, so it never bends either way.", Out(c, 4, 0).Single());
            Assert.Equal("no inflections", c.Message);
        }

        [Fact]
        public void GraphDrawsHairsBothSidesTheEnvelopeAndTheMarkWhileOn()
        {
            var curve = Bezier();
            var (doc, c) = Solved(curve);
            // Draw runs the preview pass and returns the calls it recorded.
            var drawn = Draw(c);

            var hairs = drawn.Where(d => d.Method == "DrawLine").ToList();
            // About 200 hairs are expected along the curve; only a range is pinned.
            Assert.InRange(hairs.Count, 195, 201);
            var box = c.ClippingBox;
            foreach (var hair in hairs)
            {
                var line = (Line)hair.Geometry;
                // ClosestPoint both checks that each hair starts on the curve and gives the
                // parameter t used in the tangent check.
                Assert.True(curve.ClosestPoint(line.From, out var t) && curve.PointAt(t).DistanceTo(line.From) < 1e-6);
                var along = line.Direction; along.Unitize();
                // A dot product near 0 with the unit tangent means the hair stands square to the
                // curve.
                Assert.True(System.Math.Abs(along * curve.TangentAt(t)) < 1e-6, "a hair leaves the curve at a slant");
                // Hair tips must lie inside ClippingBox, or the viewport could clip them away.
                Assert.True(box.Contains(line.To, false), "the clipping box cuts a hair tip " + line.To);
            }
            // One colour before the inflection at x 1.5, the other after it.
            var before = hairs.Where(h => ((Line)h.Geometry).From.X < 1.49).Select(h => h.Color).Distinct().ToList();
            // Hairs within 0.01 of x 1.5 are left out of both groups, so the sampling right at the
            // inflection does not matter.
            var after = hairs.Where(h => ((Line)h.Geometry).From.X > 1.51).Select(h => h.Color).Distinct().ToList();
            Assert.Single(before);
            Assert.Single(after);
            Assert.NotEqual(before[0], after[0]);
            var tips = hairs.Select(h => ((Line)h.Geometry).To).ToList();
            var envelope = drawn.Where(d => d.Method == "DrawPolyline").SelectMany(d => (Point3d[])d.Geometry).ToList();
            // The envelope polylines pass through exactly the hair tips, in the same order.
            Assert.Equal(tips, envelope);
            var mark = drawn.Single(d => d.Text == "RoundActivePoint");
            Assert.True(((Point3d)mark.Geometry).DistanceTo(new Point3d(1.5, 0, 0)) < 1e-9);
            // A graph of zero draws no hairs, but the mark still shows.
            c.Params.Input[3].SetPersistentData(0.0);
            // Input 3 scales the hairs, and the solution must be expired before drawing again.
            c.ExpireSolution(true);
            var marked = Draw(c);
            Assert.DoesNotContain(marked, d => d.Method == "DrawLine");
            Assert.Single(marked, d => d.Text == "RoundActivePoint");

            // ShowGraph is set in code rather than from the menu, so it adds no undo record; after
            // expiring, no hairs, envelope or mark are drawn.
            c.ShowGraph = false;
            c.ExpireSolution(true);
            Assert.False(Comb(Draw(c)));
        }

        [Fact]
        public void MenuItemAndButtonEachFlipTheGraphWithAnUndoRecord()
        {
            var (doc, c) = Solved(Bezier());
            // The menu item is checked while the graph is on, and its click adds the first undo
            // record.
            var item = Drive.MenuItem(c, "Show the curvature graph");
            Assert.True(item.Checked);
            item.PerformClick();
            Assert.False(c.ShowGraph);
            Assert.Equal(1, doc.UndoServer.UndoCount);
            Assert.False(Comb(Draw(c)));

            var canvas = new GH_Canvas { Document = doc };
            // Layout computes Bounds. The button's centre is taken halfway across the node and 10
            // px above its bottom edge.
            c.Attributes.PerformLayout();
            var bounds = c.Attributes.Bounds;
            var button = new PointF(bounds.X + bounds.Width / 2, bounds.Bottom - 10);
            // The viewport starts 10 px above and to the left of the node, so bitmap coordinates
            // are node-relative plus 10; the probe x and y below use this offset.
            canvas.Viewport.VisibleRegion = new RectangleF(bounds.X - 10, bounds.Y - 10, 100, 200);
            var off = canvas.RenderToBitmap(100, 200);
            // A press near the top-left corner, away from the button, leaves the graph off.
            c.Attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, new PointF(bounds.X + 2, bounds.Y + 5)));
            Assert.False(c.ShowGraph);
            // A press on the button returns Handled, turns the graph back on and adds the second
            // undo record.
            Assert.Equal(GH_ObjectResponse.Handled, c.Attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, button)));
            Assert.True(c.ShowGraph);
            Assert.Equal(2, doc.UndoServer.UndoCount);
            Assert.True(Comb(Draw(c)));
            var on = canvas.RenderToBitmap(100, 200);
            // The tile above the mark: grey while off, teal while on.
            int x = (int)(button.X - bounds.X + 10), y = (int)(bounds.Height - 19 + 10);
            // After the 10 px offset, the probe sits 9 px above the click point, inside the button
            // tile, so its colour tells the two states apart.
            Assert.Equal(Buttons.Off.ToArgb(), off.GetPixel(x, y).ToArgb());
            Assert.Equal(Buttons.Graph.ToArgb(), on.GetPixel(x, y).ToArgb());
            var tip = new GH_TooltipDisplayEventArgs();
            // The tooltip over the button takes the menu item's wording as its title.
            c.Attributes.SetupTooltip(button, tip);
            Assert.Equal("Show the curvature graph", tip.Title);

            // Undo reverts only the button's change, so the graph is off again.
            doc.UndoServer.Undo(doc);
            Assert.False(c.ShowGraph);
        }

        [Fact]
        public void ShowGraphIsSavedAndAFileWithoutItKeepsTheGraphOn()
        {
            var c = new InflectionComponent { ShowGraph = false };
            // A component saved with the graph off reads back off, even into one constructed with
            // it on.
            var reopened = Drive.Reopen(c, new InflectionComponent { ShowGraph = true });
            Assert.False(reopened.ShowGraph);

            // An empty chunk carries no graph flag, and reading it sets ShowGraph to true.
            reopened.Read(new GH_LooseChunk("c"));
            Assert.True(reopened.ShowGraph);
        }

        /// <summary>
        /// Each row holds a polycurve, the expected report message, the kinds of its inflection
        /// points in order, and its number of straight runs.
        /// </summary>
        public static IEnumerable<object[]> Polycurves() => new[]
        {
            // Two arcs meeting tangent, bending opposite ways: the joint is the inflection.
            new object[] { Joined(Arc(0, 0, 1, 1, 2, 0), Arc(2, 0, 3, -1, 4, 0)),
                "1 inflection (1 on a joint), on a curve with 1 joint.", "Joint", 0 },
            // The same meeting at a corner: a kink is not an inflection, and the walk starts afresh.
            new object[] { Joined(Arc(0, 0, 1, 1, 2, 0), Arc(2, 0, 2.5, -1, 4, 0)),
                "No inflection: it bends one way only. It changes direction at a corner, which is not an inflection.", "", 0 },
            // Opposite bends either side of a straight: the run is the inflection, given at its middle.
            new object[] { Joined(Arc(0, 0, 1, 1, 2, 0), new Line(2, 0, 0, 2, -2, 0), Arc(2, -2, 3, -3, 4, -2)),
                "1 inflection (1 across a straight run), on a curve with 2 joints.", "Straight", 1 },
            // The same bend either side of a straight: a straight stretch, no inflection.
            new object[] { Joined(Arc(0, 0, 1, 1, 2, 0), new Line(2, 0, 0, 2, -2, 0), Arc(2, -2, 1, -3, 0, -2)),
                "No inflection: it bends one way only, with a straight stretch in it.", "", 1 },
            // A closed peanut of four tangent arcs, its seam where the waist meets an end.
            new object[] { Joined(Arc(1.8, 1.6, 5, 0, 1.8, -1.6), Arc(1.8, -1.6, 0, -1, -1.8, -1.6), Arc(-1.8, -1.6, -5, 0, -1.8, 1.6), Arc(-1.8, 1.6, 0, 1, 1.8, 1.6)),
                "4 inflections (3 on a joint, 1 at the seam), on a curve with 3 joints.",
                "Seam,Joint,Joint,Joint", 0 },
            // A closed crescent: the bend reverses across its seam, but the seam is a corner.
            new object[] { Joined(Arc(0, 2, -2, 0, 0, -2), Arc(0, -2, -1, 0, 0, 2)),
                "No inflection: it bends one way all the way round. It changes direction at a corner, which is not an inflection.", "", 0 },
        };

        [Theory]
        [MemberData(nameof(Polycurves))]
        public void JointsCornersStraightRunsAndTheSeamOfAPolycurve(Curve curve, string message, string kinds, int straights)
        {
            // Find is called on the bare curve, with no component or document.
            var report = Inflections.Find(curve, 1000, 0);
            Assert.Equal(message, report.Message);
            Assert.Equal(kinds, string.Join(",", report.Points.Select(p => p.Kind)));
            Assert.Equal(straights, report.Straight.Count);
            var joints = new List<double>();
            // Joint parameters are the starts of every segment after the first, and each Joint
            // point must sit exactly on one of them.
            for (var i = 1; i < ((PolyCurve)curve).SegmentCount; i++) joints.Add(((PolyCurve)curve).SegmentDomain(i).T0);
            foreach (var p in report.Points.Where(p => p.Kind == InflectionKind.Joint))
                Assert.Contains(p.Parameter, joints);
            // A seam point comes first and sits at the start of the domain.
            if (kinds.Contains("Seam")) Assert.Equal(curve.Domain.T0, report.Points[0].Parameter);
            if (kinds.Contains("Straight"))
            {
                var run = report.Straight.Single();
                Assert.Equal(run.Mid, report.Points.Single().Parameter, 12);
                Assert.True(System.Math.Abs(run.T0 - System.Math.PI) < 1e-6 && System.Math.Abs(run.T1 - System.Math.PI - 2) < 1e-6, run.ToString());
            }
        }

        [Fact]
        public void ACurveSlightlyOutOfItsPlaneIsReadAgainstItsOwnBend()
        {
            // Lifting the end 0.001 off the plane makes the curve non-planar. The inflection
            // parameter is then checked only to 4 places.
            var report = Inflections.Find(Bezier(1e-3), 1000, 0);
            Assert.Equal("1 inflection. This curve is not flat, so the reading is about the plane it turns in.", report.Message);
            Assert.Equal(0.5, report.Points.Single().Parameter, 4);
        }
    }
}
