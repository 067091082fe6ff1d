using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FacadeTools.Components;
using FacadeTools.Core;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace FacadeTools.Tests
{
    public class TagTests
    {
        static readonly LineCurve Low = new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
        static readonly LineCurve High = new LineCurve(new Point3d(0, 10, 0), new Point3d(10, 10, 0));

        /// <summary>A tag component in a document, given points P, keys K, values V, range R and geometry G, solved.</summary>
        static TagComponent Solve(object[] points, string[] keys, string[] values, double range = 0, params object[] geometry)
        {
            var c = new TagComponent();
            new GH_Document().AddObject(c, false);
            // With no geometry passed, the two default lines are used; each SetPersistentData must
            // succeed or the test fails early.
            Assert.True(c.Params.Input[0].SetPersistentData(geometry.Length > 0 ? geometry : new object[] { Low, High }));
            Assert.True(c.Params.Input[1].SetPersistentData(points));
            Assert.True(c.Params.Input[2].SetPersistentData(keys));
            Assert.True(c.Params.Input[3].SetPersistentData(values));
            // A range of 0 lets the nearest tag match at any distance in these tests; a positive
            // range rejects tags farther than it.
            Assert.True(c.Params.Input[4].SetPersistentData(range));
            c.OnPingDocument().NewSolution(true);
            return c;
        }

        static List<object> Out(TagComponent c, int i) =>
            c.Params.Output[i].VolatileData.AllData(false).Select(g => g?.ScriptVariable()).ToList();

        /// <summary>
        /// PixelsPerUnit sets how many screen pixels one model unit covers, which decides whether
        /// labels collide.
        /// </summary>
        static List<DisplayPipeline.DrawCall> Drawn(TagComponent c, double zoom = 1) =>
            Drive.Preview(c, new RhinoViewport { PixelsPerUnit = zoom });

        /// <summary>
        /// One tag 1 unit above Low and one 1 unit below High, so each line's nearest tag is 1
        /// away.
        /// </summary>
        static readonly object[] TwoTags = { new Point3d(5, 1, 0), new Point3d(5, 9, 0) };

        [Fact]
        public void SolveGivesEachPieceTheTextOfItsNearestTag()
        {
            var c = Solve(TwoTags, new[] { "Door Type" }, new[] { "A", "B" });

            Assert.Equal(new object[] { "A", "B" }, Out(c, 2));
            // Output 3 gives the distance from each piece to its matched tag.
            Assert.Equal(new object[] { 1.0, 1.0 }, Out(c, 3));
            Assert.Equal("2 of 2 tagged", c.Message);
            Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            var shapes = Out(c, 0).Cast<GeometryBase>().ToList();
            // The value is written as user text on the geometry under the key.
            Assert.Equal(new[] { "A", "B" }, shapes.Select(s => s.GetUserString("Door Type")));
            var models = c.Params.Output[1].VolatileData.AllData(true).Cast<ModelObject>().ToList();
            Assert.Equal(new[] { "A", "B" }, models.Select(m => m.UserText.Single(p => p.Key == "Door Type").Value));

            // No key at all: the key is "Tag".
            var unkeyed = Solve(TwoTags, new string[0], new[] { "A", "B" });
            // With no key, the key "Tag" is used.
            Assert.Equal("B", ((GeometryBase)Out(unkeyed, 0)[1]).GetUserString("Tag"));

            // A null piece comes through empty and is not a miss.
            ((Grasshopper.Kernel.Parameters.Param_GenericObject)c.Params.Input[0]).PersistentData.Append(null);
            c.OnPingDocument().NewSolution(true);
            Assert.Equal(new object[] { "A", "B", "" }, Out(c, 2));
            Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void ATagOutOfRangeTagsNothingAndSaysHowFarTheNearestWas()
        {
            // Both nearest tags are 1 away, beyond the 0.5 range, so nothing is tagged but the
            // distances are still reported.
            var c = Solve(TwoTags, new[] { "Door Type" }, new[] { "A", "B" }, 0.5);

            Assert.Equal(new object[] { "", "" }, Out(c, 2));
            Assert.Equal(new object[] { 1.0, 1.0 }, Out(c, 3));
            Assert.Equal("0 of 2 tagged", c.Message);
            Assert.Equal(0, ((GeometryBase)Out(c, 0)[0]).UserStringCount);
            var error = Assert.Single(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.StartsWith("2 found no tag within 0.5. The closest of them had a tag 1 away", error);

            // With no tag points at all there is no distance to offer.
            var none = Solve(new object[0], new[] { "K" }, new[] { "A" });
            Assert.Equal("0 of 2 tagged", none.Message);
            // With no tag points there is no distance, so output 3 holds nulls.
            Assert.Equal(new object[] { null, null }, Out(none, 3));
            Assert.StartsWith("2 found no tag at all", Assert.Single(none.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        }

        [Fact]
        public void KeysAndValuesAreTakenPerTagTheLastStandingInForTheRest()
        {
            var tags = new object[] { new Point3d(5, 1, 0), new Point3d(5, 9, 0), new Point3d(5, 21, 0) };
            var far = new LineCurve(new Point3d(0, 20, 0), new Point3d(10, 20, 0));
            // Three tags, but only two keys and two values.
            var c = Solve(tags, new[] { "Door", "Window" }, new[] { "x", "y" }, 0, Low, High, far);

            var shapes = Out(c, 0).Cast<GeometryBase>().ToList();
            // The third tag reuses the last key and value, Window and y, and its piece carries
            // only that one user string.
            Assert.Equal(("x", "y", "y", 1), (shapes[0].GetUserString("Door"), shapes[1].GetUserString("Window"),
                shapes[2].GetUserString("Window"), shapes[2].UserStringCount));
        }

        [Fact]
        public void WithNoValuesTheTextOnReferencedPointsIsCarriedAcross()
        {
            var doc = RhinoDoc.ActiveDoc;
            var attributes = new ObjectAttributes();
            attributes.SetUserString("Door Type", "A");
            attributes.SetUserString("Fire", "30");
            var id = doc.Objects.Add(new Rhino.Geometry.Point(new Point3d(5, 1, 0)), attributes);
            try
            {
                var referenced = new GH_Point(new Point3d(5, 1, 0)) { ReferenceID = id };
                // No values are given, so the key "Ignored" plays no part and the referenced
                // point's own user text is copied instead.
                var c = Solve(new object[] { referenced }, new[] { "Ignored" }, new string[0]);

                var shape = (GeometryBase)Out(c, 0)[0];
                Assert.Equal(("A", "30", 2), (shape.GetUserString("Door Type"), shape.GetUserString("Fire"), shape.UserStringCount));
                // The text output joins the copied pairs as "key: value" separated by commas.
                Assert.Equal("Door Type: A, Fire: 30", Out(c, 2)[0]);
                Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            }
            finally { doc.Objects.Delete(id, true); }

            // Unreferenced tag points with no values have nothing to copy, which raises a warning
            // and leaves empty text.
            var bare = Solve(TwoTags, new string[0], new string[0]);
            Assert.StartsWith("No values were given and the tag points carry no user text",
                Assert.Single(bare.RuntimeMessages(GH_RuntimeMessageLevel.Warning)));
            Assert.Equal(new object[] { "", "" }, Out(bare, 2));
        }

        [Fact]
        public void ModelObjectsAndReferencedGeometryKeepWhatTheyCameWith()
        {
            var doc = RhinoDoc.ActiveDoc;
            var id = doc.Objects.Add(High, new ObjectAttributes { Name = "Wall 2" });
            try
            {
                var own = new ObjectAttributes { Name = "Wall 1" };
                own.SetUserString("Level", "2");
                // A model object with its own name and user text, to show the tag's text is added
                // to what it already had.
                var wall = new ModelObject(doc, own, Low.DuplicateCurve());
                var said = new ObjectAttributes();
                said.SetUserString("Door Type", "C");
                // The tag is itself a model object; its user text "Door Type=C" is what gets
                // copied.
                var tag = new ModelObject(doc, said, new Rhino.Geometry.Point(new Point3d(5, 1, 0)));

                var c = Solve(new object[] { tag }, new string[0], new string[0], 0, wall, new GH_Curve(High) { ReferenceID = id });

                var models = c.Params.Output[1].VolatileData.AllData(false).Cast<ModelObject>().ToList();
                // The model object keeps its own name, and the referenced curve takes the name of
                // its Rhino object.
                Assert.Equal(new[] { "Wall 1", "Wall 2" }, models.Select(m => m.Name.ToString()));
                Assert.Equal(new[] { "Level=2", "Door Type=C" }, models[0].UserText.Select(p => p.Key + "=" + p.Value));
                Assert.Equal("Door Type=C", string.Join(",", models[1].UserText.Select(p => p.Key + "=" + p.Value)));
                // The tag sits 1 from Low and 9 from High, and with range 0 both pieces still
                // match it.
                Assert.Equal(new object[] { 1.0, 9.0 }, Out(c, 3));
            }
            finally { doc.Objects.Delete(id, true); }
        }

        [Fact]
        public void AReferencedPieceKeepsItsObjectThroughUndoAndReopening()
        {
            var doc = RhinoDoc.ActiveDoc;
            var attributes = new ObjectAttributes { Name = "Arc D1", LayerIndex = doc.Layers.Add(new Layer { Name = "Doors" }) };
            attributes.SetUserString("Level", "3");
            var circle = new ArcCurve(new Circle(new Point3d(5, 1, 0), 1));
            var id = doc.Objects.Add(circle, attributes);
            try
            {
                var c = Solve(TwoTags, new[] { "K" }, new[] { "A" }, 0, new GH_Curve(circle) { ReferenceID = id });
                // Formats the single model output as name, layer path and user text, so each check
                // compares one string.
                string Model(TagComponent t)
                {
                    var model = (ModelObject)t.Params.Output[1].VolatileData.AllData(true).Single();
                    return $"{model.Name} {model.Layer?.Path} " + string.Join(",", model.UserText.Select(p => p.Key + "=" + p.Value));
                }
                Assert.Equal("Arc D1 Doors Level=3,K=A", Model(c));

                Drive.MenuItem(c, "Show the leaders").PerformClick();
                // Toggling leaders and undoing re-solves the component; the referenced piece must
                // still report its object's name, layer and text.
                c.OnPingDocument().UndoServer.Undo(c.OnPingDocument());
                Assert.Equal("Arc D1 Doors Level=3,K=A", Model(c));

                // The reopened component is checked in a new document to show the reference
                // survives saving.
                var reopened = Drive.Reopen(c, new TagComponent());
                new GH_Document().AddObject(reopened, true);
                Assert.Equal("Arc D1 Doors Level=3,K=A", Model(reopened));
            }
            finally { doc.Objects.Delete(id, true); }
        }

        [Fact]
        public void LeadersRunFromEachTagWithItsValueAndMissesAreOutlined()
        {
            // The tag sits below the lower line, so its leader reaches outside the geometry.
            var c = Solve(new object[] { new Point3d(5, -3, 0) }, new[] { "K" }, new[] { "A" }, 4);
            var drawn = Drawn(c);
            var leader = Assert.Single(drawn, d => d.Method == "DrawLine");
            // The leader runs from the tag to the nearest point on Low, straight up to (5, 0, 0).
            Assert.Equal(new Line(new Point3d(5, -3, 0), new Point3d(5, 0, 0)), (Line)leader.Geometry);
            Assert.Equal(Color.FromArgb(0x17, 0xa2, 0xa2).ToArgb(), leader.Color.ToArgb());
            var label = Assert.Single(drawn, d => d.Method == "Draw2dText");
            // The value label is drawn at the tag point.
            Assert.Equal(("A", new Point3d(5, -3, 0)), (label.Text, (Point3d)label.Geometry));
            var missed = Assert.Single(drawn, d => d.Method == "DrawCurve" && d.Size == 2);
            // The missed piece is outlined with thickness 2; its start at y = 10 shows it is High.
            Assert.Equal(10, ((Curve)missed.Geometry).PointAtStart.Y);
            Assert.Equal(Color.FromArgb(0xe4, 0x76, 0x2e).ToArgb(), missed.Color.ToArgb());

            // The clipping box stretches from the tag at y = −3 to High's far end.
            Assert.Equal((new Point3d(0, -3, 0), new Point3d(10, 10, 0)), (c.ClippingBox.Min, c.ClippingBox.Max));
        }

        [Fact]
        public void ALabelThatWouldRunAcrossAnotherOnScreenIsLeftOut()
        {
            var c = Solve(TwoTags, new[] { "K" }, new[] { "A", "B" });
            // Labels are filtered to the text calls at the given zoom.
            IEnumerable<string> Labels(double zoom) => Drawn(c, zoom).Where(d => d.Method == "Draw2dText").Select(d => d.Text);
            // At one pixel a unit both tags fall on the same 17-pixel row; at ten they do not.
            Assert.Equal(new[] { "A" }, Labels(1));
            // The tags are 8 units apart: 8 pixels at zoom 1, inside a 17-pixel row, but 80 pixels
            // at zoom 10.
            Assert.Equal(new[] { "A", "B" }, Labels(10));
        }

        [Fact]
        public void TheMenuItemAndTheButtonFlipTheLeadersWithAnUndoRecord()
        {
            var c = Solve(TwoTags, new[] { "K" }, new[] { "A", "B" });
            var doc = c.OnPingDocument();
            int Leaders() => Drawn(c).Count(d => d.Method == "DrawLine");
            Assert.Equal(2, Leaders());

            var item = Drive.MenuItem(c, "Show the leaders");
            Assert.True(item.Checked);
            var solutions = doc.SolutionCount;
            // Each click must add exactly one undo record and trigger exactly one new solution.
            item.PerformClick();
            Assert.False(c.ShowLeaders);
            Assert.Equal(0, Leaders());
            Assert.Equal(1, doc.UndoServer.UndoCount);
            Assert.Equal(solutions + 1, doc.SolutionCount);

            c.Attributes.PerformLayout();
            var b = c.Attributes.Bounds;
            // The button strip fills the width less 4 pixels each side, split into three; the
            // leaders button is the middle one.
            var w = (b.Width - 8) / 3;
            // The press lands at the middle button's centre, 12 pixels above the bottom of the
            // bounds.
            var button = new PointF(b.X + 4 + w * 1.5F, b.Bottom - 12);
            Assert.Equal(GH_ObjectResponse.Handled,
                c.Attributes.RespondToMouseDown(new GH_Canvas { Document = doc }, new GH_CanvasMouseEvent(MouseButtons.Left, button)));
            Assert.True(c.ShowLeaders);
            Assert.Equal(2, Leaders());
            Assert.Equal(2, doc.UndoServer.UndoCount);
            // The button is drawn teal while the leaders show.
            var canvas = new GH_Canvas { Document = doc };
            canvas.Viewport.VisibleRegion = new RectangleF(0, 0, 200, 200);
            // The pixel 3 in from the middle button's left edge shows its fill colour.
            var edge = canvas.RenderToBitmap(200, 200).GetPixel((int)(b.X + 4 + w + 3), (int)button.Y);
            Assert.Equal(Color.FromArgb(23, 162, 162).ToArgb(), edge.ToArgb());

            // Undoing the button press hides the leaders again.
            doc.UndoServer.Undo(doc);
            Assert.False(c.ShowLeaders);
            Assert.Equal(0, Leaders());
        }

        [Fact]
        public void BakeAddsEachTaggedCopyWithItsText()
        {
            var c = Solve(TwoTags, new[] { "Door Type" }, new[] { "A", "B" });
            var ids = new List<Guid>();
            c.BakeGeometry(RhinoDoc.ActiveDoc, null, ids);
            try
            {
                Assert.Equal(2, ids.Count);
                var baked = ids.Select(RhinoDoc.ActiveDoc.Objects.FindId).ToList();
                Assert.Equal(new[] { "A", "B" }, baked.Select(o => o.Attributes.GetUserString("Door Type")));
                // The value is on both the baked object's attributes and its geometry.
                Assert.Equal(new[] { "A", "B" }, baked.Select(o => o.Geometry.GetUserString("Door Type")));
                // Bake keeps input order: the second object is High, at y = 10.
                Assert.Equal(10, ((Curve)baked[1].Geometry).PointAtStart.Y);
            }
            finally { foreach (var id in ids) RhinoDoc.ActiveDoc.Objects.Delete(id, true); }
        }

        [Fact]
        public void ShowLeadersIsSavedAndReadBack()
        {
            // ShowLeaders set to false must still be false after saving and reading back.
            var reopened = Drive.Reopen(new TagComponent { ShowLeaders = false }, new TagComponent());
            Assert.False(reopened.ShowLeaders);
        }

        // ---------------------------------------------------------------- Tagging's rules

        // A triangle at z = 1 with a tag off its corner, or a tube with a tag over its axis: each distance
        // differs from the bounding box's (2), and the capped extrusion's from its walls'.
        static readonly Point3d[] Triangle = { new Point3d(0, 0, 1), new Point3d(1, 0, 1), new Point3d(0, 1, 1) };
        /// <summary>
        /// A tube of radius 0.5 and height 1 centred over (0.5, 0.5); from (0.5, 0.5, 3) its open
        /// wall is nearest at the top rim, √(0.25 + 4).
        /// </summary>
        static readonly Cylinder Tube = new Cylinder(new Circle(new Point3d(0.5, 0.5, 0), 0.5), 1);

        /// <summary>
        /// A single-face mesh over the triangle at z = 1.
        /// </summary>
        static Mesh TriangleMesh()
        {
            var mesh = new Mesh();
            mesh.Vertices.AddVertices(Triangle);
            mesh.Faces.AddFace(0, 1, 2);
            return mesh;
        }

        [Theory]
        [InlineData("point", 4.5)]
        [InlineData("curve", 4.5)]
        [InlineData("mesh", 4.5)]
        [InlineData("cloud", 5.0)]
        [InlineData("other", 4.5)]
        [InlineData("brep", 4.25)]
        [InlineData("surface", 4.25)]
        [InlineData("extrusion", 4.0)]
        public void EachKindOfGeometryIsMeasuredToItsNearestPoint(string kind, double squared)
        {
            GeometryBase thing = kind switch
            {
                "point" => new Rhino.Geometry.Point(new Point3d(0.5, 0.5, 1)),
                "curve" => new PolylineCurve(Triangle.Concat(Triangle.Take(1))),
                "mesh" => TriangleMesh(),
                "cloud" => new PointCloud(Triangle),
                "other" => new TextDot("x", new Point3d(0.5, 0.5, 1)),
                "brep" => Tube.ToBrep(false, false),
                "surface" => Tube.ToNurbsSurface(),
                _ => Extrusion.Create(Tube.CircleAt(0).ToNurbsCurve(), 1, true),
            };
            // Kinds measured from (1, 1, 3) reach (0.5, 0.5, 1), 0.25 + 0.25 + 4 = 4.5, or for the
            // cloud a vertex such as (1, 0, 1), 0 + 1 + 4 = 5; the others are measured from over
            // the tube's axis.
            var tag = squared == 4.5 || squared == 5.0 ? new Point3d(1, 1, 3) : new Point3d(0.5, 0.5, 3);

            // The first tag at (9, 9, 9) is far away, so the match must pick index 1.
            var match = Tagging.Nearest(new[] { thing }, new[] { new Point3d(9, 9, 9), tag }, 0).Single();

            Assert.Equal(1, match.Tag);
            Assert.Equal(Math.Sqrt(squared), match.Distance, 4);
            Assert.Equal(tag, match.From);
            // Every nearest point lies at z = 1, the triangle's height or the tube's top.
            Assert.Equal(1, match.To.Z, 4);
        }

        [Fact]
        public void ATagAtExactlyTheRangeIsMatched()
        {
            // From Low the tags are 4, 3 and 5 away; only the one exactly at the range of 3 is in
            // reach.
            var tags = new[] { new Point3d(5, 4, 0), new Point3d(5, 3, 0), new Point3d(5, 5, 0) };

            var reached = Tagging.Nearest(new[] { Low }, tags, 3).Single();
            Assert.Equal(1, reached.Tag);
        }

        [Fact]
        public void ATagThatIsNotValidIsPassedOver()
        {
            // An unset tag gives no match and a NaN reach, since there is no distance to report.
            var only = Tagging.Nearest(new[] { Low }, new[] { Point3d.Unset }, 0).Single();
            Assert.False(only.Found);
            Assert.True(double.IsNaN(only.Reach));

            // An unset tag ahead of a valid one is skipped, and the valid one at index 1 is
            // matched.
            var next = Tagging.Nearest(new[] { Low }, new[] { Point3d.Unset, new Point3d(2, 2, 0) }, 0).Single();
            Assert.Equal(1, next.Tag);
        }
    }
}
