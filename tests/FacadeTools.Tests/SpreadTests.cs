/*
 * Covers the panel spread: the component that lays measured panels out in length bands on one or
 * more sheet pages, together with Spread.Arrange, Panels.Measure and Treemap.Runs from Core. The
 * Spread helper puts a page rectangle and panels on inputs 0 and 1 and an optional height on input
 * 3, then solves; outputs are read by index, and Preview records the viewport draw calls. Keyed
 * adds an object to the active Rhino document, so it and the bake fact depend on that document.
 * The settings fact writes remembered sheet settings into Grasshopper's settings and restores the
 * earlier value in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FacadeTools.Components;
using FacadeTools.Core;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using Panel = FacadeTools.Core.Panel;

namespace FacadeTools.Tests;

public class SpreadTests
{
    static Rectangle3d Page(double w, double h) => new Rectangle3d(Plane.WorldXY, w, h);
    /// <summary>
    /// A 40000 × 30000 page, far larger than any panel set used with it.
    /// </summary>
    static Rectangle3d Big => Page(40000, 30000);
    static Curve Line(double length) => new LineCurve(Point3d.Origin, new Point3d(length, 0, 0));
    /// <summary>
    /// An arc of the given radius whose sweep angle is length / radius, so its length is exactly
    /// length; Bent(2500, 2000), for example, sweeps 0.8 rad.
    /// </summary>
    static Curve Bent(double radius, double length) => new ArcCurve(new Arc(Plane.WorldXY, radius, length / radius));
    static object[] Lines => new object[] { Line(1000), Line(1200), Line(800) };
    /// <summary>
    /// Three arcs of radius 2500, 2600 and 5000, each 2000 long, plus one straight 1500 long; the
    /// first two share a band in the captions below.
    /// </summary>
    static object[] Mixed => new object[] { Bent(2500, 2000), Bent(2600, 2000), Bent(5000, 2000), Line(1500) };

    /// <summary>
    /// An existing component can be passed in, such as one whose key input is already set. A height
    /// of 0 leaves input 3 empty.
    /// </summary>
    static SpreadComponent Spread(GH_Document doc, Rectangle3d page, object[] panels, double height = 0, SpreadComponent c = null)
    {
        c ??= new SpreadComponent();
        doc.AddObject(c, false);
        c.Params.Input[0].SetPersistentData(page);
        c.Params.Input[1].SetPersistentData(panels);
        if (height > 0) c.Params.Input[3].SetPersistentData(height);
        doc.NewSolution(true);
        return c;
    }

    /// <summary>
    /// Reduces dimension types to their kinds; AngularDimension becomes Angular, for example.
    /// </summary>
    static string Kinds(IEnumerable<object> made) => string.Join(" ", made.Select(m => m.GetType().Name.Replace("Dimension", "")));

    static List<T> Out<T>(GH_Component c, int i) => c.Params.Output[i].VolatileData.AllData(true).Select(g => (T)g.ScriptVariable()).ToList();

    static IEnumerable<DisplayPipeline.DrawCall> Of(IEnumerable<DisplayPipeline.DrawCall> drawn, string method) => drawn.Where(d => d.Method == method);

    static List<DisplayPipeline.DrawCall> Preview(GH_Component c) => Drive.Preview(c);

    static void Click(GH_Component c, string text) => Drive.MenuItem(c, text).PerformClick();

    [Fact]
    public void SolveSetsLengthBandsOutOnThePageAndRunsOnToAnother()
    {
        var c = Spread(new GH_Document(), Page(4000, 3000), Lines, 2400);

        // On a 4000 × 3000 page at height 2400, each length gets its own 100 mm band, listed
        // shortest first, while output 0 keeps the input order.
        Assert.Equal(new[] { "1 (800–900 mm)", "1 (1000–1100 mm)", "1 (1200–1300 mm)" }, Out<string>(c, 6));
        Assert.Equal(new[] { "H 2400", "H 2400", "H 2400" }, Out<string>(c, 3));
        Assert.Equal(new[] { 1000.0, 1200.0, 800.0 }, Out<Curve>(c, 0).Select(p => Math.Round(p.GetLength())));
        // Output 8, 50 here, is the base text height: the settings fact expects caption heights of
        // this value times the heading factor.
        Assert.Equal(50.0, Out<double>(c, 8).Single());
        Assert.Equal("3 panels, 3 bands", c.Message);
        var page = new BoundingBox(0, 0, 0, 4000, 3000, 0);
        // Every cell rectangle stays inside the page.
        Assert.All(Out<Rectangle3d>(c, 1), cell => Assert.True(page.Contains(cell.BoundingBox, false)));

        // A 1500 × 1000 page cannot hold the three bands, so a second page is added. Output 9
        // places its corner at x 1650, which is 150 past the first page's width.
        c = Spread(new GH_Document(), Page(1500, 1000), Lines, 2400);
        Assert.Equal("3 panels, 3 bands, 2 pages", c.Message);
        Assert.Equal(new[] { 0.0, 1650.0 }, Out<Rectangle3d>(c, 9).Select(p => Math.Round(p.Corner(0).X, 6)));
    }

    /// <summary>A referenced arc whose object says North, a line whose geometry says East, and a line that says nothing.</summary>
    static SpreadComponent Keyed()
    {
        // The name and the Location user string sit on the Rhino object's attributes, not on the
        // curve.
        var north = new ObjectAttributes { Name = "P1" };
        north.SetUserString("Location", "North");
        var id = RhinoDoc.ActiveDoc.Objects.Add(Bent(2500, 2000), north);
        var east = Line(1500);
        // Here the user string sits on the geometry itself, with a lowercase key.
        east.SetUserString("location", "East");
        var c = new SpreadComponent();
        // The key is padded with spaces and capitalised differently from the East string, yet the
        // facts below expect both panels to be matched.
        c.Params.Input[2].SetPersistentData(" Location ");
        // The arc goes in as a GH_Curve whose ReferenceID points at the added object, and the
        // North value read from that object shows up in the colours, legend and bake.
        return Spread(new GH_Document(), Big, new object[] { new GH_Curve(Bent(2500, 2000)) { ReferenceID = id }, east, Line(900) }, 0, c);
    }

    [Fact]
    public void ColourByKeyIsAlphabeticalWithGreyForPanelsWithoutIt()
    {
        var c = Keyed();
        // Colours follow the sorted keys: East takes teal, North orange, and the unkeyed panel
        // grey. Output 2 lists them in input order, so North comes first.
        var (teal, orange, grey) = (Color.FromArgb(23, 162, 162), Color.FromArgb(228, 118, 46), Color.FromArgb(138, 142, 148));
        Assert.Equal(new[] { orange, teal, grey }.Select(k => k.ToArgb()), Out<Color>(c, 2).Select(k => k.ToArgb()));

        // The legend is told apart from the captions by lying below the lowest cell.
        var floor = Out<Rectangle3d>(c, 5).Min(b => b.BoundingBox.Min.Y);
        var legend = Of(Preview(c), "Draw3dText").Where(d => ((Text3d)d.Geometry).TextPlane.OriginY < floor);
        Assert.Equal(new[] { "East", "North", "no value" }, legend.Select(d => d.Text));
    }

    [Fact]
    public void PreviewDrawsTheSheetAndTheButtonSwitchesItOff()
    {
        var doc = new GH_Document();
        var c = Spread(doc, Big, Mixed);
        var drawn = Preview(c);

        Assert.Single(Of(drawn, "DrawDottedPolyline"));
        Assert.Equal(4 + 3, Of(drawn, "DrawPolyline").Count());
        // Each arc gets an angular and a radial dimension, and the straight panel a linear one, in
        // panel order.
        Assert.Equal("Angular Radial Angular Radial Angular Radial Linear", Kinds(Of(drawn, "DrawAnnotation").Select(d => d.Geometry)));
        // Four curves are drawn at size 2, one for each panel.
        Assert.Equal(4, drawn.Count(d => d.Method == "DrawCurve" && d.Size == 2));
        // The 3D text is exactly the band captions, in order.
        Assert.Equal(Out<string>(c, 6), Of(drawn, "Draw3dText").Select(d => d.Text));
        var clip = c.ClippingBox;
        // ClippingBox must take in the whole page and every dimension's bounding box, or the
        // viewport could cut them off.
        Assert.True(clip.Contains(new BoundingBox(0, 0, 0, 40000, 30000, 0), false));
        Assert.All(Of(drawn, "DrawAnnotation"), d => Assert.True(clip.Contains(((Dimension)d.Geometry).GetBoundingBox(true), false)));

        var canvas = new GH_Canvas { Document = doc };
        c.Attributes.PerformLayout();
        var box = c.Attributes.Bounds;
        // The switch runs along the bottom of the node, 4 px in from each side and 12 px above the
        // bottom edge, and the click lands at its centre.
        var button = new PointF(box.X + 4 + (box.Width - 8) / 2, box.Bottom - 12);
        canvas.Viewport.VisibleRegion = box;
        // With the viewport on the node's bounds, the probe sits about a third of the way along
        // the switch, in the click's row, and shows the Arrows colour while the sheet is drawn.
        Assert.Equal(Buttons.Arrows.ToArgb(), canvas.RenderToBitmap(100, 240).GetPixel((int)((box.Width - 8) / 3 + 7), (int)(button.Y - box.Y)).ToArgb());

        // Clicking the button switches the sheet off with one undo record; afterwards only the
        // four panel curves are drawn.
        c.Attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, button));
        Assert.Equal(1, doc.UndoServer.UndoCount);
        drawn = Preview(c);
        Assert.DoesNotContain(drawn, d => d.Method == "Draw3dText" || d.Method == "DrawAnnotation");
        Assert.Equal(4, Of(drawn, "DrawCurve").Count());

        // The menu item turns the sheet back on.
        Click(c, "Draw the sheet in the viewport");
        Assert.NotEmpty(Of(Preview(c), "Draw3dText"));
    }

    [Fact]
    public void FlattestFirstRunsTheBandsFromTheFlattest()
    {
        var doc = new GH_Document();
        var c = Spread(doc, Big, Mixed);
        // By default bands run from the most bent panels, radii 2.5–3 m, to the straight one; the
        // arcs of radius 2500 and 2600 share the first band.
        Assert.Equal(new[] { "2 (2.5–3 m)", "1 (5–5.5 m)", "1 (flat)" }, Out<string>(c, 6));

        // Flattest first reverses that order and adds one undo record.
        Click(c, "Flattest first");
        Assert.Equal(new[] { "1 (flat)", "1 (5–5.5 m)", "2 (2.5–3 m)" }, Out<string>(c, 6));
        Assert.Equal(1, doc.UndoServer.UndoCount);
    }
    /// <summary>
    /// Grasshopper settings key that holds the remembered sheet settings.
    /// </summary>
    const string Remembered = "FacadeTools.PanelSpread.Settings";

    /// <summary>Answers the sheet settings dialog once it is up, as its user would.</summary>
    static void Answer(Action<Func<string, Control>> answer, string button)
    {
        // Polls every 50 ms on the UI thread, so it can answer the modal dialog opened by the
        // click that follows.
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            var form = Application.OpenForms.Cast<Form>().ToList().OfType<SpreadSettingsForm>().FirstOrDefault();
            if (form == null) return;
            timer.Stop();
            // The fields sit in the dialog's single TableLayoutPanel and the buttons in the
            // FlowLayoutPanel inside it; both sets of controls are searched.
            var table = form.Controls.OfType<TableLayoutPanel>().Single();
            var all = table.Controls.Cast<Control>().Concat(table.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>()).ToList();
            // A field is either a check box whose text starts with name, or else the control in
            // column 1 of the row whose label reads exactly name.
            answer(name => all.OfType<CheckBox>().FirstOrDefault(b => b.Text.StartsWith(name))
                ?? table.GetControlFromPosition(1, table.GetRow(all.OfType<Label>().First(l => l.Text == name))));
            all.OfType<Button>().Single(b => b.Text == button).PerformClick();
        };
        timer.Start();
    }

    /// <summary>
    /// Writes the component's state into a loose chunk, the same data a file save would hold.
    /// </summary>
    static GH_LooseChunk Chunk(GH_Component c)
    {
        var chunk = new GH_LooseChunk("c");
        c.Write(chunk);
        return chunk;
    }

    /// <summary>
    /// The chunk's XML, so two states can be compared as plain strings.
    /// </summary>
    static string Saved(GH_Component c) => Chunk(c).Serialize_Xml();

    [Fact]
    public void SheetSettingsCancelOrApplyToEverySpreadWithOneUndoAndAreRemembered()
    {
        // The earlier remembered value is kept so finally can restore it and write it out, leaving
        // the settings as they were.
        string before = Instances.Settings.GetValue(Remembered, string.Empty);
        try
        {
            var doc = new GH_Document();
            var c = Spread(doc, Big, Mixed);
            var other = Spread(doc, Big, Lines, 2400);
            string saved = Saved(c);
            // Answer is set up before the click. Cancel must add no undo record and leave the
            // saved state unchanged.
            Answer(field => ((NumericUpDown)field("Headings, times the text height")).Value = 3, "Cancel");
            Click(c, "Sheet settings...");
            Assert.Equal((0, saved), (doc.UndoServer.UndoCount, Saved(c)));

            // This time the heading factor becomes 3 and the grid red, and both Apply to every and
            // Start new are ticked.
            Answer(field =>
            {
                ((NumericUpDown)field("Headings, times the text height")).Value = 3;
                field("Grid").BackColor = Color.Red;
                ((CheckBox)field("Apply to every")).Checked = true;
                ((CheckBox)field("Start new")).Checked = true;
            }, "OK");
            Click(c, "Sheet settings...");

            // Applying the settings to both spreads makes a single undo record.
            Assert.Equal(1, doc.UndoServer.UndoCount);
            foreach (var spread in new[] { c, other })
            {
                var captions = Preview(spread).Where(d => Out<string>(spread, 6).Contains(d.Text)).ToList();
                // Caption heights equal the output 8 text height times 3.
                Assert.Equal(Out<double>(spread, 8).Single() * 3, captions.Select(d => ((Text3d)d.Geometry).Height).Distinct().Single());
                Assert.Contains(Of(Preview(spread), "DrawPolyline"), d => d.Color.ToArgb() == Color.Red.ToArgb());
            }
            // A brand-new component writes HeadingSize 3 and a red GridColour, so the ticked
            // settings are what new spreads start from.
            var fresh = Chunk(new SpreadComponent());
            Assert.Equal(3, fresh.GetDouble("HeadingSize"));
            Assert.Equal(Color.Red.ToArgb(), fresh.GetDrawingColor("GridColour").ToArgb());

            // One undo takes the red grid off both spreads.
            doc.UndoServer.Undo(doc);
            Assert.All(new[] { c, other }, spread => Assert.DoesNotContain(Preview(spread), d => d.Color.ToArgb() == Color.Red.ToArgb()));
        }
        finally
        {
            Instances.Settings.SetValue(Remembered, before);
            Instances.Settings.WritePersistentSettings();
        }
    }

    [Fact]
    public void BakePutsTheSheetIntoTheDocument()
    {
        var (rhino, c) = (RhinoDoc.ActiveDoc, Keyed());
        var ids = new List<Guid>();
        // Bake adds the sheet to the Rhino document and appends each new object's id to the list.
        c.BakeGeometry(rhino, ids);
        var baked = ids.Select(i => rhino.Objects.FindId(i)).ToList();

        Assert.Equal(2 + 3, baked.Count(o => o.Geometry is PolylineCurve));
        Assert.Equal("Angular Radial Linear Linear", Kinds(baked.Select(o => o.Geometry).OfType<Dimension>()));
        // The baked arc keeps the referenced object's name and user string, and takes its object
        // colour from the first entry of output 2.
        var arc = baked.Single(o => o.Geometry is ArcCurve);
        Assert.Equal("P1", arc.Attributes.Name);
        Assert.Equal("North", arc.Attributes.GetUserString("Location"));
        Assert.Equal(Out<Color>(c, 2)[0].ToArgb(), arc.Attributes.ObjectColor.ToArgb());
        Assert.Equal(2 + 3, baked.Count(o => o.Geometry is LineCurve));
        // The user string held on the line's geometry survives baking.
        Assert.Contains(baked, o => o.Geometry is LineCurve && o.Attributes.GetUserString("location") == "East");
        // The text objects are the band captions followed by the legend entries.
        Assert.Equal(Out<string>(c, 6).Concat(new[] { "East", "North", "no value" }), baked.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText));
    }

    [Fact]
    public void SavingKeepsBothSwitchesAndTheSheetSettings()
    {
        var c = Spread(new GH_Document(), Big, Mixed);
        Click(c, "Flattest first");
        Click(c, "Draw the sheet in the viewport");
        // Sheet settings applied in code to this component before it is saved.
        c.Apply(new SpreadSettings { Face = "Courier", HeadingSize = 2.5, PadLeft = 0, Grid = Color.Blue }, false, false);

        var opened = Drive.Reopen(c, new SpreadComponent());

        // After reopening, both components must write identical XML.
        Assert.Equal(Saved(c), Saved(opened));
        // After reopening, the sheet stays off and Flattest first stays on.
        Assert.Equal(new[] { false, true }, new[] { "Draw the sheet in the viewport", "Flattest first" }.Select(t => Drive.MenuItem(opened, t).Checked));
        Assert.Equal((2.5, "Courier"), (Chunk(opened).GetDouble("HeadingSize"), Chunk(opened).GetString("Face")));
    }

    /// <summary>
    /// With no range, bands are 250 wide and captions carry no unit. A range of 1000 with mm groups
    /// 1730 and 1800 into 1000–2000, and a length of 1000, on a band's lower edge, falls in the
    /// band that starts there.
    /// </summary>
    [Theory]
    [InlineData(new[] { 1730.0, 1800, 3030 }, 0, null, new[] { "1 (1500–1750)", "1 (1750–2000)", "1 (3000–3250)" })]
    [InlineData(new[] { 1730.0, 1800, 3030 }, 1000, "mm", new[] { "2 (1000–2000 mm)", "1 (3000–4000 mm)" })]
    [InlineData(new[] { 1000.0, 1000 }, 0, null, new[] { "2 (1000–2000)" })]
    public void BandsAreWholeMultiplesOfTheRange(double[] lengths, double range, string unit, string[] captions)
    {
        // Panels are built directly, flat and with lengths only, so Arrange runs without any
        // measuring.
        var panels = lengths.Select((length, i) => new Panel { Index = i, Flat = true, Length = length }).ToList();
        var sheet = FacadeTools.Core.Spread.Arrange(Page(20000, 20000), panels, new SpreadOptions { Range = range, Unit = unit });
        Assert.Equal(captions, sheet.Bands.Select(b => b.Caption));
    }

    [Fact]
    public void ABandTooDeepForItsPageIsContinuedOnTheNextAndPagesRunOnPastTheList()
    {
        // A second 3000 × 1000 page, with its corner 2000 below the first page's corner.
        var second = new Rectangle3d(new Plane(new Point3d(0, -2000, 0), Vector3d.ZAxis), 3000, 1000);
        // Eighteen panels of one length, each 100 tall, form a single band too deep for one page.
        var panels = Enumerable.Range(0, 18).Select(i => new Panel { Index = i, Flat = true, Length = 1000, Height = 100 }).ToList();
        var sheet = FacadeTools.Core.Spread.Arrange(new[] { Page(3000, 1000), second }, panels, new SpreadOptions { Text = 50 });

        Assert.Equal("18 (1000–2000)", sheet.Bands[0].Caption);
        Assert.All(sheet.Bands.Skip(1), b => Assert.StartsWith("18 (1000–2000), continued", b.Caption));
        Assert.Equal(18, sheet.Bands.Sum(b => b.Cells.Count));
        // Pages run on past the two given: the third sits at x 3300, the second page's 3000 width
        // plus 300.
        Assert.Equal(new[] { "0,0", "0,-2000", "3300,-2000" }, sheet.Pages.Select(p => $"{Math.Round(p.Box.Corner(0).X, 6)},{p.Box.Corner(0).Y}"));
        // Each of the first three band pieces lies on its own page.
        for (int i = 0; i < 3; i++)
            Assert.True(sheet.Pages[i].Box.BoundingBox.Contains(sheet.Bands[i].Box.BoundingBox, false));
    }

    [Fact]
    public void MeasureReadsTheFootOfEachKindOfPanel()
    {
        var arc = Bent(2500, 2000);
        // An extrusion of the arc and the NURBS surface made from it must measure the same.
        foreach (GeometryBase shape in new GeometryBase[] { Extrusion.Create(arc, 2400, false), Extrusion.Create(arc, 2400, false).ToNurbsSurface() })
        {
            var panel = Panels.Measure(shape, 0.001);
            // Radius 2500, length 2000 and height 2400 for both; neither is flat, and neither is
            // fitted, since the foot is a true arc.
            Assert.Equal((false, 2500.0, 2000.0, 2400.0, false), (panel.Flat, Math.Round(panel.Radius, 6), Math.Round(panel.Length, 6), Math.Round(panel.Height, 6), panel.Fitted));
        }

        //  Glass 20 thick: the two long sides lie apart, so the foot is read half way through.
        var outer = new ArcCurve(new Arc(Plane.WorldXY, 2510, 0.8));
        var inner = new ArcCurve(new Arc(Plane.WorldXY, 2490, 0.8));
        // The two arc ends are closed by short lines into a profile 20 thick.
        var loop = Curve.JoinCurves(new Curve[] { outer, new LineCurve(outer.PointAtEnd, inner.PointAtEnd), inner, new LineCurve(inner.PointAtStart, outer.PointAtStart) }, 0.01)[0];
        var glass = Panels.Measure(Extrusion.Create(loop, 2400, true).ToBrep(), 0.001);
        // The middle radius, 2500, swept through 0.8 rad gives a length of 2000.
        Assert.Equal((2500.0, 2000.0), (Math.Round(glass.Radius, 6), Math.Round(glass.Length, 6)));

        //  A parabola through (±1000, 200) and the origin has the arc through those three fitted.
        var fitted = Panels.Measure(Parabola(), 0.001);
        // The circle through (±1000, 200) and the origin has its centre at (0, R) with 1000² + (R
        // − 200)² = R², so R = 2600.
        Assert.Equal((true, 2600.0), (fitted.Fitted, Math.Round(fitted.Radius, 6)));
        //  A closed rail 0.2 off round is held against its whole circle, and is not fitted.
        Assert.False(Panels.Measure(NurbsCurve.CreateFromEllipse(new Ellipse(Plane.WorldXY, 1000, 999.8)), 0.001).Fitted);

        // A sphere has no foot to read, and Measure returns null.
        Assert.Null(Panels.Measure(Brep.CreateFromSphere(new Sphere(Point3d.Origin, 1000)), 0.001));
    }

    /// <summary>
    /// A degree-2 curve from (−1000, 200) to (1000, 200). At its midpoint 0.25·200 + 0.5·(−200) +
    /// 0.25·200 = 0, so it passes through the origin.
    /// </summary>
    static Curve Parabola() => NurbsCurve.Create(false, 2, new[] { new Point3d(-1000, 200, 0), new Point3d(0, -200, 0), new Point3d(1000, 200, 0) });

    [Fact]
    public void SolveSaysWhatItCouldNotMeasureOrFit()
    {
        var point = new Rhino.Geometry.Point(Point3d.Origin);
        var c = Spread(new GH_Document(), Page(0, 3000), Lines);
        // A page of zero width has no area and gives this single warning.
        Assert.Equal("The boundary is not a rectangle with any area in it.", c.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());

        c = Spread(new GH_Document(), Big, new object[] { point });
        Assert.StartsWith("Nothing here could be measured", c.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());

        // The point cannot be measured and the parabola gets a fitted arc, so there is one warning
        // and one remark; its 2600 radius puts it in the 2.6–5.2 m band.
        c = Spread(new GH_Document(), Big, new object[] { point, Parabola() });
        Assert.StartsWith("1 of 2 could not be measured", c.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
        Assert.StartsWith("1 panel is neither an arc nor straight", c.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
        Assert.Equal(new[] { "1 (2.6–5.2 m)" }, Out<string>(c, 6));
    }

    /// <summary>
    /// Equal areas on width 3 form shelves of three. A least of 1.2 takes the thin remainder into
    /// longer runs, 4 then 5. Width 0 keeps all nine in one run. Zero, negative and NaN areas run
    /// as nine equal ones would, and 40, 10 and 5 on width 10 make one run.
    /// </summary>
    [Theory]
    [InlineData(new[] { 1.0, 1, 1, 1, 1, 1, 1, 1, 1 }, 3, 0, new[] { 3, 3, 3 })]
    [InlineData(new[] { 1.0, 1, 1, 1, 1, 1, 1, 1, 1 }, 3, 1.2, new[] { 4, 5 })]
    [InlineData(new[] { 1.0, 1, 1, 1, 1, 1, 1, 1, 1 }, 0, 0, new[] { 9 })]
    [InlineData(new[] { 0.0, 0, 0, -1, double.NaN, 0, 0, 0, 0 }, 3, 0, new[] { 3, 3, 3 })]
    [InlineData(new[] { 40.0, 10, 5 }, 10, 0, new[] { 3 })]
    public void TreemapShelvesGrowWhileSquarerAndTakeInAThinRemainder(double[] areas, double width, double least, int[] runs)
    {
        Assert.Equal(runs, Treemap.Runs(areas, width, 1, least));
    }
}
