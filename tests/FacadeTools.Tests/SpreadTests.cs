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

namespace FacadeTools.Tests
{
    public class SpreadTests
    {
        static Rectangle3d Page(double w, double h) => new Rectangle3d(Plane.WorldXY, w, h);
        static Curve Line(double length) => new LineCurve(Point3d.Origin, new Point3d(length, 0, 0));
        static Curve Bent(double radius, double length) => new ArcCurve(new Arc(Plane.WorldXY, radius, length / radius));
        static object[] Lines => new object[] { Line(1000), Line(1200), Line(800) };
        static object[] Mixed => new object[] { Bent(2500, 2000), Bent(2600, 2000), Bent(5000, 2000), Line(1500) };

        static SpreadComponent Spread(GH_Document doc, Rectangle3d page, object[] panels, double height = 0)
        {
            var c = new SpreadComponent();
            doc.AddObject(c, false);
            c.Params.Input[0].SetPersistentData(page);
            c.Params.Input[1].SetPersistentData(panels);
            if (height > 0) c.Params.Input[3].SetPersistentData(height);
            doc.NewSolution(true);
            return c;
        }

        static List<T> Out<T>(GH_Component c, int i) => c.Params.Output[i].VolatileData.AllData(true).Select(g => (T)g.ScriptVariable()).ToList();

        static List<DisplayPipeline.DrawCall> Preview(GH_Component c)
        {
            var display = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(display, new RhinoViewport()));
            return display.Drawn;
        }

        static void Click(GH_Component c, string text)
        {
            var menu = new ContextMenuStrip();
            c.AppendMenuItems(menu);
            menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();
        }

        [Fact]
        public void SolveSetsLengthBandsOutOnThePageAndRunsOnToAnother()
        {
            var c = Spread(new GH_Document(), Page(4000, 3000), Lines, 2400);

            Assert.Equal(new[] { "1 (800–900 mm)", "1 (1000–1100 mm)", "1 (1200–1300 mm)" }, Out<string>(c, 6));
            Assert.Equal(new[] { "H 2400", "H 2400", "H 2400" }, Out<string>(c, 3));
            Assert.Equal(new[] { 1000.0, 1200.0, 800.0 }, Out<Curve>(c, 0).Select(p => Math.Round(p.GetLength())));
            Assert.Equal(50.0, Out<double>(c, 8).Single());
            Assert.Equal("3 panels, 3 bands", c.Message);
            var page = new BoundingBox(0, 0, 0, 4000, 3000, 0);
            Assert.All(Out<Rectangle3d>(c, 1), cell => Assert.True(page.Contains(cell.BoundingBox, false)));

            c = Spread(new GH_Document(), Page(1500, 1000), Lines, 2400);
            Assert.Equal("3 panels, 3 bands, 2 pages", c.Message);
            Assert.Equal(new[] { 0.0, 1650.0 }, Out<Rectangle3d>(c, 9).Select(p => Math.Round(p.Corner(0).X, 6)));
        }

        [Fact]
        public void ColourByKeyIsAlphabeticalWithGreyForPanelsWithoutIt()
        {
            var north = new ObjectAttributes();
            north.SetUserString("Location", "North");
            var id = RhinoDoc.ActiveDoc.Objects.Add(Bent(2500, 2000), north);
            var tagged = Line(1500);
            tagged.SetUserString("location", "East");
            var c = new SpreadComponent();
            var doc = new GH_Document();
            doc.AddObject(c, false);
            c.Params.Input[0].SetPersistentData(Page(40000, 30000));
            c.Params.Input[1].SetPersistentData(new GH_Curve(Bent(2500, 2000)) { ReferenceID = id }, tagged, Line(900));
            c.Params.Input[2].SetPersistentData(" Location ");
            doc.NewSolution(true);

            var teal = Color.FromArgb(23, 162, 162);
            var orange = Color.FromArgb(228, 118, 46);
            var grey = Color.FromArgb(138, 142, 148);
            Assert.Equal(new[] { orange, teal, grey }.Select(k => k.ToArgb()), Out<Color>(c, 2).Select(k => k.ToArgb()));

            var floor = Out<Rectangle3d>(c, 5).Min(b => b.BoundingBox.Min.Y);
            var legend = Preview(c).Where(d => d.Method == "Draw3dText" && ((Text3d)d.Geometry).TextPlane.OriginY < floor).ToList();
            Assert.Equal(new[] { "East", "North", "no value" }, legend.Select(d => d.Text));
        }

        [Fact]
        public void PreviewDrawsTheSheetAndTheButtonSwitchesItOff()
        {
            var doc = new GH_Document();
            var c = Spread(doc, Page(40000, 30000), Mixed);
            var drawn = Preview(c);

            Assert.Single(drawn, d => d.Method == "DrawDottedPolyline");
            Assert.Equal(4 + 3, drawn.Count(d => d.Method == "DrawPolyline"));
            Assert.Equal(new[] { "AngularDimension", "RadialDimension", "AngularDimension", "RadialDimension", "AngularDimension", "RadialDimension", "LinearDimension" },
                drawn.Where(d => d.Method == "DrawAnnotation").Select(d => d.Geometry.GetType().Name));
            Assert.Equal(4, drawn.Count(d => d.Method == "DrawCurve" && d.Size == 2));
            Assert.Equal(Out<string>(c, 6), drawn.Where(d => d.Method == "Draw3dText").Select(d => d.Text));
            var clip = c.ClippingBox;
            Assert.True(clip.Contains(new BoundingBox(0, 0, 0, 40000, 30000, 0), false));
            foreach (var d in drawn.Where(d => d.Method == "DrawAnnotation"))
                Assert.True(clip.Contains(((Dimension)d.Geometry).GetBoundingBox(true), false));

            var canvas = new GH_Canvas { Document = doc };
            c.Attributes.PerformLayout();
            var box = c.Attributes.Bounds;
            var button = new PointF(box.X + 4 + (box.Width - 8) / 2, box.Bottom - 12);
            Assert.NotNull(canvas.RenderToBitmap(400, 300));
            var tip = new GH_TooltipDisplayEventArgs();
            c.Attributes.SetupTooltip(button, tip);
            Assert.StartsWith("On.", tip.Text);

            c.Attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, button));
            Assert.Equal(1, doc.UndoServer.UndoCount);
            drawn = Preview(c);
            Assert.DoesNotContain(drawn, d => d.Method == "Draw3dText" || d.Method == "DrawAnnotation");
            Assert.Equal(4, drawn.Count(d => d.Method == "DrawCurve"));

            Click(c, "Draw the sheet in the viewport");
            Assert.Contains(Preview(c), d => d.Method == "Draw3dText");
        }

        [Fact]
        public void FlattestFirstRunsTheBandsFromTheFlattest()
        {
            var doc = new GH_Document();
            var c = Spread(doc, Page(40000, 30000), Mixed);
            Assert.Equal(new[] { "2 (2.5–3 m)", "1 (5–5.5 m)", "1 (flat)" }, Out<string>(c, 6));

            Click(c, "Flattest first");
            Assert.Equal(new[] { "1 (flat)", "1 (5–5.5 m)", "2 (2.5–3 m)" }, Out<string>(c, 6));
            Assert.Equal(1, doc.UndoServer.UndoCount);
        }
    
        const string Remembered = "FacadeTools.PanelSpread.Settings";

        /// <summary>Answers the sheet settings dialog once it is up, as its user would.</summary>
        static void Answer(Action<Func<string, Control>> answer, string button)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().ToList().OfType<SpreadSettingsForm>().FirstOrDefault();
                if (form == null) return;
                timer.Stop();
                var all = new List<Control>();
                void Walk(Control at) { foreach (Control child in at.Controls) { all.Add(child); Walk(child); } }
                Walk(form);
                var table = all.OfType<TableLayoutPanel>().Single();
                answer(name => all.OfType<CheckBox>().FirstOrDefault(b => b.Text.StartsWith(name))
                    ?? table.GetControlFromPosition(1, table.GetRow(all.OfType<Label>().First(l => l.Text == name))));
                all.OfType<Button>().Single(b => b.Text == button).PerformClick();
            };
            timer.Start();
        }

        static string Saved(GH_Component c)
        {
            var chunk = new GH_LooseChunk("c");
            c.Write(chunk);
            return chunk.Serialize_Xml();
        }

        [Fact]
        public void SheetSettingsApplyToEverySpreadWithOneUndoAndAreRemembered()
        {
            string before = Instances.Settings.GetValue(Remembered, string.Empty);
            try
            {
                var doc = new GH_Document();
                var c = Spread(doc, Page(40000, 30000), Mixed);
                var other = Spread(doc, Page(40000, 30000), Lines, 2400);
                Answer(field =>
                {
                    ((NumericUpDown)field("Headings, times the text height")).Value = 3;
                    field("Grid").BackColor = Color.Red;
                    ((CheckBox)field("Apply to every")).Checked = true;
                    ((CheckBox)field("Start new")).Checked = true;
                }, "OK");
                Click(c, "Sheet settings...");

                Assert.Equal(1, doc.UndoServer.UndoCount);
                foreach (var spread in new[] { c, other })
                {
                    var drawn = Preview(spread);
                    var size = Out<double>(spread, 8).Single() * 3;
                    Assert.All(drawn.Where(d => Out<string>(spread, 6).Contains(d.Text)), d => Assert.Equal(size, ((Text3d)d.Geometry).Height));
                    Assert.Contains(drawn, d => d.Method == "DrawPolyline" && d.Color.ToArgb() == Color.Red.ToArgb());
                }
                var fresh = new GH_LooseChunk("c");
                new SpreadComponent().Write(fresh);
                Assert.Equal(3, fresh.GetDouble("HeadingSize"));
                Assert.Equal(Color.Red.ToArgb(), fresh.GetDrawingColor("GridColour").ToArgb());

                doc.UndoServer.Undo(doc);
                Assert.DoesNotContain(Preview(other), d => d.Color.ToArgb() == Color.Red.ToArgb());
                Assert.DoesNotContain(Preview(c), d => d.Color.ToArgb() == Color.Red.ToArgb());
            }
            finally
            {
                Instances.Settings.SetValue(Remembered, before);
                Instances.Settings.WritePersistentSettings();
            }
        }

        [Fact]
        public void SheetSettingsCancelChangesNothing()
        {
            var doc = new GH_Document();
            var c = Spread(doc, Page(40000, 30000), Mixed);
            string saved = Saved(c);
            Answer(field => ((NumericUpDown)field("Headings, times the text height")).Value = 3, "Cancel");
            Click(c, "Sheet settings...");

            Assert.Equal(0, doc.UndoServer.UndoCount);
            Assert.Equal(saved, Saved(c));
        }

        [Fact]
        public void BakePutsTheSheetIntoTheDocument()
        {
            var rhino = RhinoDoc.ActiveDoc;
            var source = new ObjectAttributes { Name = "P1" };
            source.SetUserString("Location", "North");
            var id = rhino.Objects.Add(Bent(2500, 2000), source);
            var c = new SpreadComponent();
            var doc = new GH_Document();
            doc.AddObject(c, false);
            c.Params.Input[0].SetPersistentData(Page(40000, 30000));
            c.Params.Input[1].SetPersistentData(new GH_Curve(Bent(2500, 2000)) { ReferenceID = id }, Line(1500));
            c.Params.Input[2].SetPersistentData("Location");
            doc.NewSolution(true);

            var ids = new List<Guid>();
            c.BakeGeometry(rhino, ids);
            var baked = ids.Select(i => rhino.Objects.FindId(i)).ToList();

            Assert.All(baked, Assert.NotNull);
            Assert.Equal(2 + 2, baked.Count(o => o.Geometry is PolylineCurve));
            Assert.Equal(new[] { "AngularDimension", "RadialDimension", "LinearDimension" }, baked.Where(o => o.Geometry is Dimension).Select(o => o.Geometry.GetType().Name));
            var arc = baked.Single(o => o.Geometry is ArcCurve);
            Assert.Equal("P1", arc.Attributes.Name);
            Assert.Equal("North", arc.Attributes.GetUserString("Location"));
            Assert.Equal(Out<Color>(c, 2)[0].ToArgb(), arc.Attributes.ObjectColor.ToArgb());
            Assert.Equal(1 + 2, baked.Count(o => o.Geometry is LineCurve));
            Assert.Equal(Out<string>(c, 6).Concat(new[] { "North", "no value" }), baked.Select(o => o.Geometry).OfType<TextEntity>().Select(t => t.PlainText));
        }

        [Fact]
        public void SavingKeepsBothSwitchesAndTheSheetSettings()
        {
            var c = Spread(new GH_Document(), Page(40000, 30000), Mixed);
            Click(c, "Flattest first");
            Click(c, "Draw the sheet in the viewport");
            c.Apply(new SpreadSettings { Face = "Courier", HeadingSize = 2.5, PadLeft = 0, Grid = Color.Blue }, false, false);

            var reader = new GH_LooseChunk("c");
            reader.Deserialize_Xml(Saved(c));
            var opened = new SpreadComponent();
            opened.Read(reader);

            Assert.Equal(Saved(c), Saved(opened));
            var menu = new ContextMenuStrip();
            opened.AppendMenuItems(menu);
            var items = menu.Items.OfType<ToolStripMenuItem>().ToDictionary(i => i.Text, i => i.Checked);
            Assert.True(items["Flattest first"]);
            Assert.False(items["Draw the sheet in the viewport"]);
        }
}
}
