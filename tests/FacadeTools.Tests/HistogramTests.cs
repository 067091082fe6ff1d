/*
 * Drives the histogram component and its model through xunit: each fact builds a document, feeds
 * persistent data to the inputs, solves, then reads back outputs, runtime messages, rendered
 * pixels, menu items and undo records. Solved is the usual entry point; it fills inputs 0, 1, 3, 4
 * and 5 and solves, and it must run before any output or attribute is read. Facts that open a
 * dialog start the Answer timer before clicking the menu item, because the click shows a modal
 * form and returns only after the timer's handler has filled it in and pressed a button. The later
 * theories call HistogramModel and ColourRamp directly, with no document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using FacadeTools.Components;
using FacadeTools.Core;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Xunit;

namespace FacadeTools.Tests
{
    public class HistogramTests
    {
        /// <summary>
        /// Ten samples, 1 to 10, boxed as doubles. With five bins their range of 9 splits into bins
        /// 1.8 wide, each holding exactly two values; the 2s, the 0.2s and the edge values in the
        /// assertions all come from this.
        /// </summary>
        static readonly object[] OneToTen = Enumerable.Range(1, 10).Select(i => (object)(double)i).ToArray();

        /// <summary>
        /// Adds a fresh component to the given document, fixes input 1 at 5, and fills inputs 0, 3,
        /// 4 and 5 from the arguments. It then runs a full solution, so outputs are ready on
        /// return. Input 2 is left alone, and a densest share of 0 keeps the plain percentile
        /// markers.
        /// </summary>
        static HistogramComponent Solved(GH_Document doc, object[] data, double lower = 5, double upper = 95, double densest = 0)
        {
            var c = new HistogramComponent();
            doc.AddObject(c, false);
            c.Params.Input[0].SetPersistentData(data);
            c.Params.Input[1].SetPersistentData(5);
            c.Params.Input[3].SetPersistentData(lower);
            c.Params.Input[4].SetPersistentData(upper);
            c.Params.Input[5].SetPersistentData(densest);
            doc.NewSolution(true);
            return c;
        }

        /// <summary>
        /// Flattens every branch of output i into plain values through ScriptVariable, so
        /// assertions compare doubles and ints rather than goo wrappers.
        /// </summary>
        static List<object> Out(HistogramComponent c, int i) =>
            c.Params.Output[i].VolatileData.AllData(true).Select(g => g.ScriptVariable()).ToList();

        /// <summary>
        /// For outputs that carry one number; Single throws if the output holds none or several.
        /// </summary>
        static double One(HistogramComponent c, int i) => (double)Out(c, i).Single();

        static ToolStripMenuItem Item(HistogramComponent c, string text) => Drive.MenuItem(c, text);

        /// <summary>
        /// Depth-first walk that yields each control before its descendants, so controls nested
        /// inside a dialog's panels are found too.
        /// </summary>
        static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Answers the first open form that matches, from a timer, as a user would.</summary>
        static Timer Answer(Func<Form, bool> which, Action<Form> fill)
        {
            // Polls every 200 ms because the dialog may not be open yet when the timer starts. A
            // WinForms timer ticks on the UI thread, so it still fires while the modal dialog's
            // own message loop runs.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Copies OpenForms to a list before searching, so the live collection is not
                // walked while forms open or close.
                var form = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(which);
                if (form == null) return;
                // Stopped before fill runs, so the handler cannot fire a second time while fill is
                // still working on the form.
                timer.Stop();
                fill(form);
            };
            timer.Start();
            // Returned so the caller can dispose of it in a using block, which also stops it if
            // the form never appeared.
            return timer;
        }

        static string Logged(Action action)
        {
            var before = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            // finally puts the previous writer back even if the action throws, so later facts
            // still write to the real console.
            try { action(); } finally { Console.SetOut(before); }
            return log.ToString();
        }

        [Fact]
        public void SolveBinsTheDataAndPlacesTheMarkers()
        {
            var c = Solved(new GH_Document(), OneToTen);

            // Edges are rounded to 9 places because 1 + k × 1.8 does not land exactly on 2.8, 4.6
            // and so on in binary floating point.
            Assert.Equal(new[] { 1, 2.8, 4.6, 6.4, 8.2, 10 }, Out(c, 0).Cast<double>().Select(v => Math.Round(v, 9)));
            // Output 1 holds the count for each bin, and output 2 holds each bin's share of the
            // ten samples: 2 / 10 = 0.2.
            Assert.Equal(new object[] { 2, 2, 2, 2, 2 }, Out(c, 1));
            Assert.Equal(new object[] { 0.2, 0.2, 0.2, 0.2, 0.2 }, Out(c, 2));
            // Markers interpolate between sorted ranks. 5% of the 9 gaps is rank 0.45, so the
            // lower marker is 1 + 0.45 = 1.45; 95% is rank 8.55, giving 9.55.
            Assert.Equal(1.45, One(c, 3), 9);
            Assert.Equal(9.55, One(c, 4), 9);
            // Output 5 is the share inside the markers: the values 2 to 9 lie between 1.45 and
            // 9.55, which is 8 of 10.
            Assert.Equal(0.8, One(c, 5), 9);
            Assert.Equal(GH_RuntimeMessageLevel.Blank, c.RuntimeMessageLevel);
        }

        /// <summary>
        /// In the densest row, 80% of ten values is eight; every run of eight neighbours spans 7,
        /// and the markers expected are those of the first run, 1 and 8. The swapped row reads
        /// ranks 0.9 and 8.1, giving 1.9 and 9.1.
        /// </summary>
        [Theory]
        [InlineData(5, 95, 80, "", 1, 8, GH_RuntimeMessageLevel.Remark, "Markers show the narrowest range holding 80% of the data")]
        [InlineData(90, 10, 0, "", 1.9, 9.1, GH_RuntimeMessageLevel.Remark, "Lower % is above Upper %; the two markers have been swapped.")]
        [InlineData(5, 95, 0, "NaN,Infinity", 1.45, 9.55, GH_RuntimeMessageLevel.Remark, "2 value(s) were not finite")]
        [InlineData(5, 95, 0, "only NaN", 0, 0, GH_RuntimeMessageLevel.Warning, "No usable numbers in Data.")]
        public void SolveExplainsWhatItDidWithTheInputs(double lower, double upper, double densest, string extra,
            double atLower, double atUpper, GH_RuntimeMessageLevel level, string message)
        {
            // Builds the data for the row: a lone NaN, the ten plain samples, or the samples plus
            // NaN and +Infinity, which are the two non-finite values the remark counts.
            var data = extra == "only NaN" ? new object[] { double.NaN }
                : extra == "" ? OneToTen : OneToTen.Concat(new object[] { double.NaN, double.PositiveInfinity }).ToArray();
            var c = Solved(new GH_Document(), data, lower, upper, densest);

            // StartsWith lets a message carry more detail after the expected opening.
            Assert.Contains(c.RuntimeMessages(level), m => m.StartsWith(message));
            // With no usable numbers, only the warning and the empty counts output are checked;
            // the markers and coverage are not read.
            if (level == GH_RuntimeMessageLevel.Warning)
            {
                Assert.Empty(Out(c, 1));
                return;
            }
            // Non-finite values drop out before binning, so in every row that is not a warning the
            // bins and the 0.8 share stay as they are for the plain samples.
            Assert.Equal(new object[] { 2, 2, 2, 2, 2 }, Out(c, 1));
            Assert.Equal(atLower, One(c, 3), 9);
            Assert.Equal(atUpper, One(c, 4), 9);
            Assert.Equal(0.8, One(c, 5), 9);
        }

        /// <summary>
        /// Returns true as soon as any pixel inside area passes test. It scans column by column and
        /// stops at the first hit.
        /// </summary>
        static bool Any(Bitmap bmp, Rectangle area, Func<Color, bool> test)
        {
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                    if (test(bmp.GetPixel(x, y))) return true;
            return false;
        }

        [Fact]
        public void TheChartIsDrawnUnderTheComponentAtItsSize()
        {
            var doc = new GH_Document();
            var c = Solved(doc, OneToTen);
            // Two colours on input 2 make the ramp run from green on the first bar to blue on the
            // last. A new solution is needed before the change reaches the chart.
            c.Params.Input[2].SetPersistentData(Color.FromArgb(0, 128, 0), Color.FromArgb(0, 0, 255));
            doc.NewSolution(true);
            var canvas = new GH_Canvas { Document = doc };
            // The viewport shows canvas units 0 to 400 at one pixel each, so bitmap pixels line up
            // with the attribute coordinates asserted below.
            canvas.Viewport.VisibleRegion = new RectangleF(0, 0, 400, 400);
            Color panel = Color.FromArgb(252, 252, 252), back = Color.FromArgb(212, 208, 200);

            using (var bmp = canvas.RenderToBitmap(400, 400))
            {
                // The chart: 340 x 200 from 3 px under the 160 px tall node; its plot from 46 to 330, 179 to 343.
                Assert.Equal(new RectangleF(0, 0, 340, 363), c.Attributes.Bounds);
                // panel is the chart background and back is the canvas beyond it. The first two
                // probes sit just inside the chart, and the last two sit just past its right edge
                // at 340 and its bottom edge at 363.
                Assert.Equal(new[] { panel, panel, back, back }, new[] { bmp.GetPixel(2, 165), bmp.GetPixel(100, 361), bmp.GetPixel(341, 300), bmp.GetPixel(100, 364) });
                // The ramp: the first bar green, the last blue.
                Assert.Equal(Color.FromArgb(0, 128, 0), bmp.GetPixel(50, 300));
                Assert.Equal(Color.FromArgb(0, 0, 255), bmp.GetPixel(325, 300));
                // The lower marker (x 60) in red, axis labels left of and under the plot, a count above bar 1.
                Assert.True(Any(bmp, new Rectangle(58, 200, 5, 100), p => p.R > 100));
                // Dark pixels to the left of the plot and under it stand for the axis labels.
                Assert.True(Any(bmp, new Rectangle(2, 179, 42, 164), p => p.R < 180));
                Assert.True(Any(bmp, new Rectangle(46, 345, 284, 16), p => p.R < 180));
                // A dark grey pixel above the plot, inside the first bar's column (284 / 5 ≈ 56 px
                // wide), stands for its count label. The rule that red and green are close rules
                // out the coloured bar and the red marker.
                Assert.True(Any(bmp, new Rectangle(46, 164, 56, 14), p => p.R < 150 && Math.Abs(p.R - p.G) < 20));
            }
        }

        /// <summary>
        /// Canvas that counts Refresh calls, so a fact can tell that a menu action asked for a
        /// redraw.
        /// </summary>
        class CountingCanvas : GH_Canvas
        {
            public int Refreshes;
            public override void Refresh() { Refreshes++; base.Refresh(); }
        }

        [Fact]
        public void MenuTogglesFlipWithAnUndoRecordAndRedraw()
        {
            var doc = new GH_Document();
            var c = Solved(doc, OneToTen);
            var canvas = new CountingCanvas { Document = doc };
            // Makes the counting canvas the active one, so any refresh the toggles make is
            // tallied. finally clears it again so later facts do not inherit it.
            Instances.ActiveCanvas = canvas;
            try
            {
                // Menu text paired with a getter for the option that item drives; all three start
                // on.
                var toggles = new (string Text, Func<bool> Value)[]
                {
                    ("Show bar counts", () => c.Options.ShowCounts),
                    ("Vertical axis as percentage", () => c.Options.PercentAxis),
                    ("Show percentile markers", () => c.Options.ShowBounds),
                };
                foreach (var (text, value) in toggles)
                {
                    Assert.True(Item(c, text).Checked);
                    // The undo count and refresh tally are taken before each click, showing that
                    // every toggle adds exactly one record and at least one redraw.
                    int undo = doc.UndoServer.UndoCount, refreshes = canvas.Refreshes;
                    Item(c, text).PerformClick();
                    Assert.False(value());
                    Assert.Equal(undo + 1, doc.UndoServer.UndoCount);
                    Assert.True(canvas.Refreshes > refreshes);
                }
                // One undo reverts only the last toggle: ShowBounds comes back on, while
                // PercentAxis, turned off by an earlier record, stays off.
                doc.UndoServer.Undo(doc);
                Assert.True(c.Options.ShowBounds);
                Assert.False(c.Options.PercentAxis);
            }
            finally { Instances.ActiveCanvas = null; }
        }

        [Fact]
        public void ExportWritesThePngAtTheScaleAndCopyReportsTheSameSize()
        {
            var c = Solved(new GH_Document(), OneToTen);
            // A unique file name in the temp folder, deleted in finally whether or not the
            // assertions pass.
            string path = Path.Combine(Path.GetTempPath(), "histogram-" + Guid.NewGuid().ToString("N") + ".png");
            // Entry 1 of the export submenu is the 2× scale: twice the default 340 × 200 chart,
            // hence 680 × 400.
            var item = Item(c, "Export PNG…").DropDownItems[1];
            Assert.Equal("2×   680 × 400 px", item.Text);

            string log;
            // The timer starts before the click, because PerformClick opens the modal save dialog.
            // It returns only after the handler has typed the path into the editable combo box and
            // pressed Save.
            using (Answer(f => f.Text == "Export chart as PNG", f =>
            {
                // The dialog's file-name box is the only ComboBox with DropDownStyle.DropDown.
                All(f).OfType<ComboBox>().Single(b => b.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                All(f).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            }))
                log = Logged(() => item.PerformClick());
            try
            {
                // The export reports to the console, so the log captured around the click shows
                // the path it wrote.
                Assert.Contains("Histogram: chart exported to \"" + path + "\".", log);
                using (var png = new Bitmap(path))
                {
                    Assert.Equal(new Size(680, 400), png.Size);
                    // Bar 1 in the default colour at twice its place on the chart.
                    Assert.Equal(ColourRamp.Default.ToArgb(), png.GetPixel(100, 300).ToArgb());
                }
            }
            finally { File.Delete(path); }

            // Entry 1 of the copy submenu gives the same 2× size, which is checked only through
            // its console report.
            log = Logged(() => Item(c, "Copy PNG to clipboard").DropDownItems[1].PerformClick());
            Assert.Contains("Histogram: chart copied to the clipboard at 680 x 400 px.", log);
        }

        [Fact]
        public void ChartSizeComesFromTheDialogTheResetAndTheGrip()
        {
            var doc = new GH_Document();
            var c = Solved(doc, OneToTen);
            // This canvas is only handed to the mouse handlers below; nothing is rendered with it.
            var canvas = new GH_Canvas { Document = doc };

            // The size dialog's first two NumericUpDown fields take the width and the height, and
            // OK applies them.
            using (Answer(f => f is ChartSizeForm, f =>
            {
                var fields = All(f).OfType<NumericUpDown>().ToList();
                fields[0].Value = 500;
                fields[1].Value = 300;
                All(f).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            }))
                Item(c, "Set chart size…").PerformClick();
            Assert.Equal(new Size(500, 300), c.ChartSize);
            // Layout is rerun by hand so Bounds reflects the new size: the 160 px node, a 3 px gap
            // and the 300 px chart make 463.
            c.Attributes.PerformLayout();
            Assert.Equal(new RectangleF(0, 0, 500, 463), c.Attributes.Bounds);

            Item(c, "Reset chart size").PerformClick();
            Assert.Equal(new Size(340, 200), c.ChartSize);

            c.Attributes.PerformLayout();
            // A point 6 px inside the bottom-right corner, where the resize grip is hit.
            var grip = new PointF(c.Attributes.Bounds.Right - 6, c.Attributes.Bounds.Bottom - 6);
            int undo = doc.UndoServer.UndoCount;
            // Capture keeps the following move and up events with this attribute until Release.
            Assert.Equal(GH_ObjectResponse.Capture, c.Attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, grip)));
            // Moving by (23, 7) would make 363 × 207; the size lands on 360 × 210, the nearest
            // multiples of 10.
            c.Attributes.RespondToMouseMove(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, new PointF(grip.X + 23, grip.Y + 7)));
            Assert.Equal(new Size(360, 210), c.ChartSize);
            // Dragging far up and to the left stops at 180 × 110 rather than shrinking further.
            c.Attributes.RespondToMouseMove(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, new PointF(grip.X - 500, grip.Y - 500)));
            Assert.Equal(new Size(180, 110), c.ChartSize);
            Assert.Equal(GH_ObjectResponse.Release, c.Attributes.RespondToMouseUp(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, grip)));
            // The whole drag, however many moves it takes, adds one undo record.
            Assert.Equal(undo + 1, doc.UndoServer.UndoCount);
        }

        [Fact]
        public void SizeAndTogglesAreSavedAndReadBack()
        {
            var c = Solved(new GH_Document(), OneToTen);
            // Set directly on the property, with no undo record, before the two clicks turn counts
            // and the percent axis off.
            c.ChartSize = new Size(420, 260);
            Item(c, "Show bar counts").PerformClick();
            Item(c, "Vertical axis as percentage").PerformClick();

            // Reopen sends the component through the file format into a second component that
            // starts with default settings.
            var c2 = Drive.Reopen(c, new HistogramComponent());

            Assert.Equal(new Size(420, 260), c2.ChartSize);
            Assert.False(c2.Options.ShowCounts);
            Assert.False(c2.Options.PercentAxis);
            // ShowBounds was never clicked, so it comes back on.
            Assert.True(c2.Options.ShowBounds);
        }

        /// <summary>
        /// Passing 0 bins lets the model choose the count. Either way every sample lands in a bin,
        /// so the counts sum to the sample count.
        /// </summary>
        [Theory]
        [InlineData(100, 0, 8)]      // Sturges: ceil(log2 100) + 1
        [InlineData(10, 1000, 500)]  // a request is capped at 500
        public void BinCountIsChosenFromTheDataOrCapped(int samples, int requested, int bins)
        {
            var model = HistogramModel.Build(Enumerable.Range(1, samples).Select(i => (double)i), requested, 5, 95);
            Assert.Equal(bins, model.BinCount);
            Assert.Equal(samples, model.Counts.Sum());
        }

        [Theory]
        [InlineData(7, 6.65, 7.35)]
        [InlineData(0, -0.5, 0.5)]
        public void IdenticalValuesGetOnePaddedBin(double value, double low, double high)
        {
            // Three equal values have no range, so the model makes one bin holding all three and
            // widens its edges: ±5% of 7 gives 6.65 and 7.35, and a value of 0 gets ±0.5 instead.
            var model = HistogramModel.Build(new[] { value, value, value }, 4, 5, 95);
            Assert.Equal(new[] { 3 }, model.Counts);
            Assert.Equal(low, model.Edges[0], 9);
            Assert.Equal(high, model.Edges[1], 9);
        }

        [Fact]
        public void PercentilesInterpolateBetweenRanksAndAreClampedAndOrdered()
        {
            // Unsorted on purpose: ranks are read from the sorted values 10, 20, 30, 40, 50.
            var data = new double[] { 50, 10, 40, 20, 30 };
            // Lower 150 and upper 30 are out of range and in the wrong order: 150 clamps to 100,
            // and the pair is swapped to 30 and 100.
            var model = HistogramModel.Build(data, 0, 150, 30);
            Assert.Equal(30, model.LowerPercent);
            Assert.Equal(100, model.UpperPercent);
            // 30% of the 4 gaps is rank 1.2, so the lower bound is 20 + 0.2 × 10 = 22.
            Assert.Equal(22, model.LowerBound, 9);
            Assert.Equal(50, model.UpperBound);
            // A lower percent of −10 clamps to 0, which is the smallest value.
            Assert.Equal(10, HistogramModel.Build(data, 0, -10, 50).LowerBound);
            // Three of the five values, 30, 40 and 50, lie between 22 and 50.
            Assert.Equal(0.6, model.Coverage, 9);
        }

        [Theory]
        [InlineData(100, 0, 100)]  // everything
        public void DensestRangeIsTheNarrowestWindowHoldingTheShare(double percent, double low, double high)
        {
            // With a share of 100 the narrowest window must hold every value, so it spans the
            // outliers 0 and 100 however tight the cluster near 50 is.
            var model = HistogramModel.Build(new double[] { 100, 0, 53, 50, 52, 51 }, 0, 5, 95, percent);
            Assert.True(model.UsesDensestInterval);
            Assert.Equal(low, model.LowerBound);
            Assert.Equal(high, model.UpperBound);
        }

        /// <summary>
        /// With three stops, t = 0 falls on black, 0.5 on (200, 100, 0) and 1 on (0, 0, 250).
        /// </summary>
        static readonly Color[] Stops = { Color.FromArgb(0, 0, 0), Color.FromArgb(200, 100, 0), Color.FromArgb(0, 0, 250) };

        /// <summary>
        /// t = 0.75 is position 1.5 along the two gaps, so it mixes half of (200, 100, 0) with half
        /// of (0, 0, 250) to give (100, 50, 125). NaN and negative t come out as the first stop.
        /// </summary>
        [Theory]
        [InlineData(0.75, 100, 50, 125)]   // halfway between the second and third stops
        [InlineData(1.0, 0, 0, 250)]       // the last stop exactly
        [InlineData(double.NaN, 0, 0, 0)]  // the first
        [InlineData(-3, 0, 0, 0)]
        public void RampSamplesBetweenStops(double t, int r, int g, int b)
        {
            Assert.Equal(Color.FromArgb(r, g, b).ToArgb(), ColourRamp.Sample(Stops, t).ToArgb());
        }

        [Fact]
        public void RampSpreadsEvenlyAndFallsBackToTheDefault()
        {
            // Spreading three stops over three colours gives back the stops. One colour gives the
            // first stop, no stops gives ColourRamp.Default for each colour, and a one-stop ramp
            // returns that stop at any t.
            Assert.Equal(Stops.Select(s => s.ToArgb()), ColourRamp.Spread(Stops, 3).Select(s => s.ToArgb()));
            Assert.Equal(new[] { Stops[0] }, ColourRamp.Spread(Stops, 1));
            Assert.Equal(new[] { ColourRamp.Default, ColourRamp.Default }, ColourRamp.Spread(new Color[0], 2));
            Assert.Equal(Color.Red, ColourRamp.Sample(new[] { Color.Red }, 0.5));
        }
    }
}
