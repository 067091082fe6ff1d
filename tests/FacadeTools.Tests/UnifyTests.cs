/*
 * Exercises the curve-direction component end to end. Each test builds a fresh Grasshopper
 * document, places the component, appends curves and optional group keys to its persistent input
 * data, solves, and reads the outputs branch by branch. Output 0 holds the curves, output 1 a
 * turned flag per curve, and output 2 a group label per curve. The helpers fix which parameter
 * index each one means, so reordering the component's parameters breaks every test. Other tests
 * drive the menu, the canvas buttons and the preview draw calls, count undo records, read back
 * saved settings, and call the Directions helpers directly.
 */
using System;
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
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;
using Rule = FacadeTools.Components.UnifyDirectionComponent.Rule;

namespace FacadeTools.Tests
{
    public class UnifyTests
    {
        /// <summary>
        /// Builds a straight curve on z = 0 whose direction is from (x0, y0) to (x1, y1), so a test
        /// can choose which way each curve runs by the order of its points.
        /// </summary>
        static Curve L(double x0, double y0, double x1, double y1) => new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));

        // Four sides of a 10 square drawn head to tail, anticlockwise, with the third one reversed.
        static Curve[] Square() => new[] { L(0, 0, 10, 0), L(10, 0, 10, 10), L(0, 10, 10, 10), L(0, 10, 0, 0) };

        /// <summary>
        /// Adding the component to a document lets doc.NewSolution compute it and gives menu and
        /// button actions an undo server to record into.
        /// </summary>
        static UnifyDirectionComponent Place(GH_Document doc)
        {
            var c = new UnifyDirectionComponent();
            doc.AddObject(c, false);
            return c;
        }

        /// <summary>
        /// A null curve is appended as a null item, so it still takes up a slot in the branch and
        /// shifts the index of the keys that follow it.
        /// </summary>
        static void Curves(UnifyDirectionComponent c, GH_Path path, params Curve[] curves)
        {
            var param = (Param_Curve)c.Params.Input[0];
            foreach (var curve in curves) param.PersistentData.Append(curve == null ? null : new GH_Curve(curve), path);
        }

        static void Keys(UnifyDirectionComponent c, GH_Path path, params string[] keys)
        {
            var param = (Param_GenericObject)c.Params.Input[1];
            foreach (var key in keys) param.PersistentData.Append(new GH_String(key), path);
        }

        /// <summary>
        /// Unwraps each item of one output branch through ScriptVariable into a plain Curve, bool
        /// or string; null items stay null through the ?. operator.
        /// </summary>
        static List<object> Out(UnifyDirectionComponent c, int output, params int[] path) =>
            c.Params.Output[output].VolatileData.get_Branch(new GH_Path(path)).Cast<IGH_Goo>().Select(g => g?.ScriptVariable()).ToList();

        static List<DisplayPipeline.DrawCall> Arrows(UnifyDirectionComponent c) =>
            Drive.Preview(c).Where(d => d.Method == "DrawArrow").ToList();

        /// <summary>
        /// Finds a context-menu item by its text and clicks it, so it goes through the same path as
        /// a user choosing it.
        /// </summary>
        static void Click(UnifyDirectionComponent c, string text) => Drive.MenuItem(c, text).PerformClick();

        [Fact]
        public void AlongTurnsTheCurvesThatRunAgainstTheGuide()
        {
            var doc = new GH_Document();
            var c = Place(doc);
            // The middle line runs from x 10 to x 0, against the first line, which guides the
            // group. With no keys given, all three curves share the group named after their
            // branch, {3}.
            Curves(c, new GH_Path(3), L(0, 0, 10, 0), L(10, 5, 0, 5), L(0, 10, 10, 10));
            doc.NewSolution(true);

            var curves = Out(c, 0, 3).Cast<Curve>().ToList();
            Assert.Equal(new[] { 0.0, 0.0, 0.0 }, curves.Select(k => k.PointAtStart.X));
            Assert.Equal(new Point3d(0, 5, 0), curves[1].PointAtStart);
            Assert.Equal(new object[] { false, true, false }, Out(c, 1, 3));
            Assert.Equal(new object[] { "{3}", "{3}", "{3}" }, Out(c, 2, 3));
            Assert.Equal("1 of 3 turned, 1 group", c.Message);
        }

        [Fact]
        public void AroundMakesTheSidesOfASquareWindTheSameWay()
        {
            var doc = new GH_Document();
            var c = Place(doc);
            c.Matching = Rule.Around;
            // The third side runs from (0,10) to (10,10), against the anticlockwise run of the
            // other three. Only that side is flagged, and afterwards every side winds with the
            // same positive sign about the frame taken from the sides.
            Curves(c, new GH_Path(0), Square());
            doc.NewSolution(true);

            Assert.Equal(new object[] { false, false, true, false }, Out(c, 1, 0));
            var sides = Out(c, 0, 0).Cast<Curve>().ToList();
            var frame = Directions.Frame(sides);
            Assert.All(sides, s => Assert.True(Directions.Winding(s, frame) > 0));
            Assert.Equal("1 of 4 turned, 1 group", c.Message);
        }

        [Fact]
        public void AroundTurnsOnlyTheWindowWoundAgainstTheGuide()
        {
            var doc = new GH_Document();
            var c = Place(doc);
            c.Matching = Rule.Around;
            PolylineCurve Window(params double[] xy) =>
                new PolylineCurve(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));
            // All three are 1.2 by 1.5 rectangles. The second goes up its left side first, so it
            // winds clockwise. The third starts halfway up its right side and goes up, so it winds
            // anticlockwise like the first, whatever its start tangent.
            Curves(c, new GH_Path(0),
                Window(0, 0, 1.2, 0, 1.2, 1.5, 0, 1.5, 0, 0),
                Window(30, 0, 30, 1.5, 31.2, 1.5, 31.2, 0, 30, 0),
                Window(61.2, 0.75, 61.2, 1.5, 60, 1.5, 60, 0, 61.2, 0, 61.2, 0.75));
            doc.NewSolution(true);

            Assert.Equal(new object[] { false, true, false }, Out(c, 1, 0));
        }

        [Fact]
        public void KeysOnMatchingPathsGroupAcrossBranches()
        {
            var doc = new GH_Document();
            var c = Place(doc);
            // {0}[1] runs the same way as {0}[0], so it is kept. {1}[0] runs 10 to 0 against the X
            // guide in the other branch, so it is the only curve turned.
            Curves(c, new GH_Path(0), L(0, 0, 10, 0), L(0, 1, 10, 1));
            Curves(c, new GH_Path(1), L(10, 2, 0, 2), L(10, 3, 0, 3));
            Keys(c, new GH_Path(0), "X");          // one key for two curves: the second takes the last key
            Keys(c, new GH_Path(1), "X", "Y");
            doc.NewSolution(true);

            Assert.Equal(new object[] { "X", "X" }, Out(c, 2, 0));
            Assert.Equal(new object[] { "X", "Y" }, Out(c, 2, 1));
            // {1}[0] is matched to the guide of X in {0}; {1}[1] is the guide of Y.
            Assert.Equal(new object[] { true, false }, Out(c, 1, 1));
            Assert.Equal("1 of 4 turned, 2 groups", c.Message);
        }

        /// <summary>
        /// In the order case the key paths {0;0} and {0;1} match no curve path, but the four keys
        /// equal the four curve slots, so A, B, B go to {0} and A goes to {1}. In the count case,
        /// three keys against four slots fall back to branch groups and raise a warning.
        /// </summary>
        [Theory]
        [InlineData("order", "A,B,B|A")]      // keys one branch deeper, as many as the curve slots (null counted)
        [InlineData("count", "{0},{0},{0}|{1}")] // paths do not line up and the count differs
        [InlineData("none", "{0},{0},{0}|{1}")]
        public void KeysThatDoNotLineUpByPathGoByOrderOrByBranch(string keys, string groups)
        {
            var doc = new GH_Document();
            var c = Place(doc);
            Curves(c, new GH_Path(0), L(0, 0, 10, 0), null, L(0, 5, 10, 5));
            Curves(c, new GH_Path(1), L(10, 9, 0, 9));
            if (keys == "order") { Keys(c, new GH_Path(0, 0), "A", "B"); Keys(c, new GH_Path(0, 1), "B", "A"); }
            if (keys == "count") Keys(c, new GH_Path(7), "A", "B", "A");
            doc.NewSolution(true);

            var expected = groups.Split('|').Select(b => b.Split(',')).ToArray();
            Assert.Equal(expected[0], Out(c, 2, 0).Cast<string>());
            Assert.Equal(expected[1], Out(c, 2, 1).Cast<string>());
            // The null slot gives a null curve and a false flag, but still takes a group label.
            Assert.Null(Out(c, 0, 0)[1]);
            Assert.Equal(false, Out(c, 1, 0)[1]);
            // By order the last curve joins the first one's group and is turned; by branch it is a guide.
            Assert.Equal(keys == "order", Out(c, 1, 1)[0]);
            // A warning appears only when keys are given but can be lined up neither by path nor
            // by order; with no keys the branch grouping is silent.
            Assert.Equal(keys == "count", c.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Any());
        }

        [Fact]
        public void ArrowsShowGuideKeptAndTurnedAndTheClippingBoxHoldsThem()
        {
            var doc = new GH_Document();
            var c = Place(doc);
            Curves(c, new GH_Path(0), L(0, 0, 10, 0), L(10, 5, 0, 5), L(0, 10, 10, 10));
            Curves(c, new GH_Path(1), new PolylineCurve(new[] { new Point3d(50, 50, 0), new Point3d(53.2, 50, 0), new Point3d(53.2, 58.8, 0) }));
            doc.NewSolution(true);

            var arrows = Arrows(c);
            // Four curves at three arrows each. Teal marks the two guides (the first line and the
            // lone polyline), blue the one kept line and orange the one turned line.
            Assert.Equal(12, arrows.Count);
            var teal = Color.FromArgb(255, 23, 162, 162).ToArgb();
            var blue = Color.FromArgb(255, 52, 130, 214).ToArgb();
            var orange = Color.FromArgb(255, 228, 118, 46).ToArgb();
            Assert.Equal(6, arrows.Count(a => a.Color.ToArgb() == teal));
            Assert.Equal(3, arrows.Count(a => a.Color.ToArgb() == blue));
            var turned = arrows.Where(a => a.Color.ToArgb() == orange).Select(a => (Line)a.Geometry).ToList();
            Assert.Equal(3, turned.Count);
            // After turning, the middle line runs from x 0 toward x 10, so each of its arrows lies
            // on y 5 and points along +X.
            Assert.All(turned, l => { Assert.Equal(5.0, l.From.Y, 9); Assert.Equal(0.6, l.Direction.X, 9); });

            // The polyline's first arrow, a quarter along it, runs on past its corner (x 53.72 > 53.2).
            var box = c.ClippingBox;
            // The polyline is 3.2 + 8.8 = 12 long, so a quarter along is x 53. A tip at 53.72 lies
            // outside the polyline's own bounds, so the clipping box has to grow to hold arrow
            // tips, not just curves.
            Assert.Contains(arrows, a => ((Line)a.Geometry).To.X > 53.7);
            Assert.All(arrows, a => Assert.True(box.Contains(((Line)a.Geometry).To)));

            c.Attributes.Selected = true;
            // When the component is selected, every arrow is drawn in the one selection green,
            // whatever its role.
            Assert.All(Arrows(c), a => Assert.Equal(Color.FromArgb(0, 150, 0).ToArgb(), a.Color.ToArgb()));

            // With the curves gone, so are their arrows.
            ((Param_Curve)c.Params.Input[0]).PersistentData.Clear();
            doc.NewSolution(true);
            // Arrows come from the last solution's data, so clearing the input and solving again
            // must leave none behind.
            Assert.Empty(Arrows(c));
        }

        [Fact]
        public void MenuAndButtonsSwitchTheRuleAndTheArrowsWithUndo()
        {
            var doc = new GH_Document();
            var c = Place(doc);
            Curves(c, new GH_Path(0), Square());
            doc.NewSolution(true);
            // Under the default Along rule no side of the square is turned.
            Assert.DoesNotContain(true, Out(c, 1, 0));

            Click(c, "Match the way the guide goes round");
            Assert.Equal(Rule.Around, c.Matching);
            Assert.Contains(true, Out(c, 1, 0));
            Click(c, "Match the way the guide goes round");   // already chosen: nothing to undo
            // Choosing the rule that is already set records no undo, so only the first click
            // counts.
            Assert.Equal(1, doc.UndoServer.UndoCount);

            var canvas = new GH_Canvas { Document = doc };
            canvas.Viewport.VisibleRegion = new RectangleF(0, 0, 200, 120);
            c.Attributes.PerformLayout();
            var b = c.Attributes.Bounds;
            // The buttons sit as three equal tiles along a strip 21 px high at the bottom of the
            // bounds, with 2 px margins and gaps. y is 9 px into the strip, and each point is a
            // tile's centre: Along, Around, then the arrows toggle.
            float w = (b.Width - 8f) / 3f, y = b.Bottom - 21f + 9f;
            PointF along = new PointF(b.X + 2f + w / 2f, y), around = new PointF(along.X + w + 2f, y), show = new PointF(around.X + w + 2f, y);
            // The Around tile is the chosen one, so it is filled with Buttons.Graph.
            using (var bmp = canvas.RenderToBitmap(200, 120))   // lit tile fill, above the mark
                Assert.Equal(Buttons.Graph.ToArgb(), bmp.GetPixel((int)around.X, (int)(y - 7f)).ToArgb());
            var tip = new GH_TooltipDisplayEventArgs();
            c.Attributes.SetupTooltip(along, tip);
            Assert.Equal("Match the way the guide runs", tip.Title);

            // A click on the Along tile is handled, sets the rule and solves again, so the square
            // again has no turned side.
            Assert.Equal(GH_ObjectResponse.Handled, c.Attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, along)));
            Assert.Equal(Rule.Along, c.Matching);
            Assert.DoesNotContain(true, Out(c, 1, 0));
            using (var bmp = canvas.RenderToBitmap(200, 120))
                Assert.Equal(Buttons.Planes.ToArgb(), bmp.GetPixel((int)along.X, (int)(y - 7f)).ToArgb());

            Assert.NotEmpty(Arrows(c));
            // The third tile toggles the arrows and removes them from the preview at once.
            c.Attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, show));
            Assert.False(c.ShowDirections);
            Assert.Empty(Arrows(c));
            Click(c, "Show the directions");
            Assert.True(c.ShowDirections);
            Assert.NotEmpty(Arrows(c));
            // Four records: the Around menu pick, the Along button, the arrows button and the
            // arrows menu pick.
            Assert.Equal(4, doc.UndoServer.UndoCount);

            // Undo goes last change first: first the arrows come back off, then the next two undos
            // put back the arrows and the Around rule, and the outputs are solved again.
            doc.UndoServer.Undo(doc);
            Assert.False(c.ShowDirections);
            doc.UndoServer.Undo(doc);
            doc.UndoServer.Undo(doc);
            Assert.Equal(Rule.Around, c.Matching);
            Assert.Contains(true, Out(c, 1, 0));
        }

        [Fact]
        public void RuleAndArrowsAreSavedAndReadBack()
        {
            var c = new UnifyDirectionComponent { ShowDirections = false, Matching = Rule.Around };
            // The fresh component starts with arrows shown and the Along rule, so reading back the
            // opposite values shows they came from the saved file.
            var c2 = Drive.Reopen(c, new UnifyDirectionComponent());
            Assert.False(c2.ShowDirections);
            Assert.Equal(Rule.Around, c2.Matching);
        }

        [Fact]
        public void AFileWithoutTheValuesOrWithAnUnknownRuleReadsAsTheDefaults()
        {
            // The chunk has no arrows value, and 9 is not a Rule member. Read sets both back to
            // their defaults instead of keeping the values set just before.
            var w = new GH_LooseChunk("c");
            w.SetInt32("Rule", 9);
            var c = new UnifyDirectionComponent { ShowDirections = false, Matching = Rule.Around };
            c.Read(w);
            Assert.True(c.ShowDirections);
            Assert.Equal(Rule.Along, c.Matching);
        }

        [Fact]
        public void ClosedCurvesAreComparedByOrientationNotByTheirStartTangent()
        {
            // The second plane's normal is (-X) × Y = -Z, so the circle winds clockwise seen from
            // +Z. Both circles start heading +Y, yet ShouldReverse still says turn.
            var guide = new ArcCurve(new Circle(Plane.WorldXY, 5));                    // anticlockwise, starts at (5,0) heading +Y
            var clockwise = new ArcCurve(new Circle(new Plane(new Point3d(20, 0, 0), -Vector3d.XAxis, Vector3d.YAxis), 5));
            Assert.Equal(CurveOrientation.Clockwise, clockwise.ClosedCurveOrientation(Vector3d.ZAxis));
            Assert.True(clockwise.TangentAtStart * guide.TangentAtStart > 0);        // the start tangents agree
            Assert.True(Directions.ShouldReverse(guide, clockwise, 0.001));
        }

        /// <summary>
        /// In each case one line passes through the plane's origin at (0,0), so its winding about
        /// it is too small to use. Both lines run toward +Y.
        /// </summary>
        [Theory]
        [InlineData(5, 0, 5, 5, 0, -5, 0, 5)]   // the curve runs through the frame's centre: no winding
        [InlineData(0, -5, 0, 5, 5, 0, 5, 5)]   // the guide runs through it
        public void AWindingTooSmallToTellFallsBackToStartToEnd(double gx0, double gy0, double gx1, double gy1, double x0, double y0, double x1, double y1)
        {
            // Start to end the two run the same way; comparing the signs of the windings would say turn.
            Assert.False(Directions.ShouldReverseAround(L(gx0, gy0, gx1, gy1), L(x0, y0, x1, y1), Plane.WorldXY, 0.001));
        }
    }
}
