/*
 * Exercises the stretch component end to end and its core types directly. Each component test
 * builds a StretchComponent in a fresh GH_Document and sets persistent data on inputs 0 to 4
 * (geometry, planes, distances, direction, limit). It solves, then reads outputs 0 to 4 (geometry,
 * model objects, planes, motions, overall size). Menu entries are clicked through Drive, and strip
 * buttons are pressed at the centre of private rectangles read from the attributes by reflection.
 * The later tests call StretchField and Stretcher without Grasshopper, checking how plane steps
 * add up, how a limit box confines them, and how each kind of geometry comes out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FacadeTools.Components;
using FacadeTools.Core;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace FacadeTools.Tests;

public class StretchTests
{
    /// <summary>
    /// Axis-aligned solid box from x0..x1, y0..y1 and 0..z, so results can be checked by their
    /// bounding boxes.
    /// </summary>
    static Brep Box(double x0, double x1, double y0 = 0, double y1 = 10, double z = 10) =>
        new BoundingBox(new Point3d(x0, y0, 0), new Point3d(x1, y1, z)).ToBrep();

    /// <summary>
    /// Plane through (x, 0, 0) whose normal is the X axis, so everything with a larger x lies past
    /// it.
    /// </summary>
    static Plane AtX(double x) => new Plane(new Point3d(x, 0, 0), Vector3d.XAxis);

    static StretchComponent Make(object[] geometry, object[] planes, params object[] distances)
    {
        var c = new StretchComponent();
        // The component goes into a document first, because Solve reaches the document through
        // OnPingDocument.
        new GH_Document().AddObject(c, false);
        c.Params.Input[0].SetPersistentData(geometry);
        c.Params.Input[1].SetPersistentData(planes);
        c.Params.Input[2].SetPersistentData(distances);
        Solve(c);
        return c;
    }

    /// <summary>
    /// A 4000-long box cut by three planes at 1000, 2000 and 3000; with 100 per plane the far end
    /// moves 3 × 100, to 4300.
    /// </summary>
    static StretchComponent Bays(params object[] distances) =>
        Make(new object[] { Box(0, 4000, 0, 1000, 1000) }, new object[] { AtX(1000), AtX(2000), AtX(3000) }, distances);

    /// <summary>
    /// Flattens output i and unwraps each goo to its plain value; a null item stays null, so counts
    /// still match the inputs.
    /// </summary>
    static List<object> Out(StretchComponent c, int i) =>
        c.Params.Output[i].VolatileData.AllData(false).Select(g => g?.ScriptVariable()).ToList();

    static BoundingBox BoxOf(object g) => ((GeometryBase)g).GetBoundingBox(true);

    /// <summary>
    /// NewSolution(true) expires every object, so the component recomputes even when no input
    /// changed.
    /// </summary>
    static void Solve(StretchComponent c) => c.OnPingDocument().NewSolution(true);

    static ToolStripMenuItem Item(StretchComponent c, string text, string sub = null)
    {
        var item = Drive.MenuItem(c, text);
        // With a sub text, the entry is looked up in the item's drop-down, as with the axis
        // choices under "Divide along".
        return sub == null ? item : item.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == sub);
    }

    static void Click(StretchComponent c, string text, string sub = null) => Item(c, text, sub).PerformClick();

    // One of the strip's buttons (_auto, _length, _show, _x, _y, _z); Press clicks its middle.
    static RectangleF Button(StretchComponent c, string button)
    {
        // Layout runs first so the rectangle read next matches the current size of the component.
        c.Attributes.PerformLayout();
        return (RectangleF)c.Attributes.GetType().GetField(button, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c.Attributes);
    }

    static void Press(StretchComponent c, string button)
    {
        var r = Button(c, button);
        // The press goes to the rectangle's centre, with no canvas, straight into the attributes'
        // mouse handler.
        c.Attributes.RespondToMouseDown(null, new GH_CanvasMouseEvent(MouseButtons.Left, new PointF(r.X + r.Width / 2, r.Y + r.Height / 2)));
    }

    [Fact]
    public void SolveStretchesAReferencedBoxAndCarriesItsAttributes()
    {
        var source = Box(0, 10);
        var id = RhinoDoc.ActiveDoc.Objects.Add(source, new ObjectAttributes { Name = "Panel" });
        // The ReferenceID ties the goo to the Rhino object just added, which is where the "Panel"
        // name on output 1 comes from.
        var c = Make(new object[] { new GH_Brep(source) { ReferenceID = id } }, new object[] { AtX(5) }, 3.0);

        var brep = Assert.IsType<Brep>(Assert.Single(Out(c, 0)));
        Assert.True(brep.IsValid && brep.IsSolid);
        Assert.Equal(6, brep.Faces.Count);
        // The box 0..10 is cut at x = 5 and the far side is pushed 3, so max x goes from 10 to 13
        // while min x stays 0.
        Assert.Equal(new BoundingBox(0, 0, 0, 13, 10, 10), brep.GetBoundingBox(true));
        var model = Assert.IsType<ModelObject>(Assert.Single(c.Params.Output[1].VolatileData.AllData(true)));
        Assert.Equal("Panel", model.Name.ToString());
        Assert.Equal(brep.GetBoundingBox(true), BoxOf(model.ScriptVariable()));
        Assert.Equal(new object[] { AtX(5) }, Out(c, 2));
        Assert.Equal(new object[] { new Vector3d(3, 0, 0) }, Out(c, 3));
        // Output 4 is the size of the result here: 13 × 10 × 10.
        Assert.Equal(new object[] { new Vector3d(13, 10, 10) }, Out(c, 4));
    }

    [Fact]
    public void AnExtrusionIsStretchedAsAnExtrusion()
    {
        var box = Extrusion.Create(new Rectangle3d(Plane.WorldXY, 10, 10).ToNurbsCurve(), 10, true);
        var c = Make(new object[] { box }, new object[] { AtX(5) }, 3.0);

        var stretched = Assert.IsType<Extrusion>(Assert.Single(Out(c, 0)));
        // The result keeps the Extrusion type rather than becoming a Brep, and its far end still
        // reaches 13.
        Assert.Equal(13, BoxOf(stretched).Max.X, 9);
    }

    [Fact]
    public void EmptyingTheGeometryLeavesNothingToBakeOrDraw()
    {
        var c = Make(new object[] { Box(0, 10) }, new object[] { AtX(5) }, 3.0);
        Assert.True(c.IsBakeCapable);

        // Calling SetPersistentData with no values empties the input; the next solve leaves
        // nothing to bake and no preview calls.
        Assert.True(c.Params.Input[0].SetPersistentData());
        Solve(c);
        Assert.False(c.IsBakeCapable);
        Assert.Empty(Drive.Preview(c));
    }

    [Fact]
    public void PlanesAddUpAndDirectionsAndTheLimitSteerThem()
    {
        var c = Bays(100.0);
        // The three planes each add 100, so the motions add up along the box: 4000 + 3 × 100 =
        // 4300.
        Assert.Equal(4300, BoxOf(Out(c, 0)[0]).Max.X, 9);
        Assert.All(Out(c, 3), m => Assert.Equal(new Vector3d(100, 0, 0), m));

        // A direction on input 3 turns every motion to +Z; the box grows by 300 in z while x stays
        // 4000, so the vector's length of 5 plays no part in the distance.
        c.Params.Input[3].SetPersistentData(Vector3d.ZAxis * 5);
        Solve(c);
        Assert.Equal(new BoundingBox(0, 0, 0, 4000, 1000, 1300), BoxOf(Out(c, 0)[0]));

        ((Param_Vector)c.Params.Input[3]).PersistentData.Clear();
        c.Params.Input[0].SetPersistentData(Box(0, 4000, 0, 1000, 1000), Box(0, 4000, 2000, 3000, 1000));
        // The limit box encloses only the first box (y 0..1000); the second box at y 2000..3000
        // lies outside it and keeps its 4000 length.
        c.Params.Input[4].SetPersistentData(new Box(new BoundingBox(-1, -1, -1, 5000, 1001, 1001)));
        Solve(c);
        Assert.Equal(new[] { 4300.0, 4000.0 }, Out(c, 0).Select(g => Math.Round(BoxOf(g).Max.X, 9)));
    }

    [Fact]
    public void DivideSharesTheDistanceBetweenThePlanes()
    {
        var c = Bays(300.0);
        // Without dividing, each of the three planes moves 300, so 4000 + 900 = 4900.
        Assert.Equal(4900, BoxOf(Out(c, 0)[0]).Max.X, 9);
        Click(c, "Divide distance between planes");
        // Dividing shares the 300 among the three planes, 100 each, giving 4300.
        Assert.Equal(4300, BoxOf(Out(c, 0)[0]).Max.X, 9);
        Assert.All(Out(c, 3), m => Assert.Equal(100, ((Vector3d)m).X, 9));
        Assert.Equal("3 planes, divided", c.Message);
    }

    [Fact]
    public void AutomaticPlanesSpaceACountAcrossTheChosenAxis()
    {
        var c = Bays(100.0);
        Click(c, "Make the planes automatically");
        // Automatic mode swaps input 1 for an integer parameter named Count.
        Assert.Equal("Count", Assert.IsType<Param_Integer>(c.Params.Input[1]).Name);
        // Three planes split the 4000 box into four equal bays, at 1000, 2000 and 3000.
        Assert.Equal(new[] { 1000.0, 2000.0, 3000.0 }, Out(c, 2).Select(p => ((Plane)p).OriginX));
        Assert.Equal("3 planes along X", c.Message);
        Assert.Equal(4300, BoxOf(Out(c, 0)[0]).Max.X, 9);

        var canvas = new GH_Canvas { Document = c.OnPingDocument() };
        canvas.Viewport.VisibleRegion = new RectangleF(0, 0, 300, 300);
        var auto = Button(c, "_auto");
        // The canvas is rendered and the pixel just inside the auto button's left edge must have
        // the Planes button colour, showing the button is drawn as on.
        Assert.Equal(Buttons.Planes.ToArgb(), canvas.RenderToBitmap(300, 300).GetPixel((int)auto.X + 5, (int)(auto.Y + auto.Height / 2)).ToArgb());

        Press(c, "_y");
        // Along Y the 1000-deep box gets planes at quarters, 250, 500 and 750, and grows by 3 ×
        // 100 to 1300.
        Assert.Equal(new[] { 250.0, 500.0, 750.0 }, Out(c, 2).Select(p => ((Plane)p).OriginY));
        Assert.Equal(1300, BoxOf(Out(c, 0)[0]).Max.Y, 9);
        Click(c, "Divide along", "Z");
        Assert.Equal("3 planes along Z", c.Message);

        Press(c, "_auto");
        Assert.IsType<Param_Plane>(c.Params.Input[1]);
        // Undoing the button press must bring back both the flag and the integer Count input.
        c.OnPingDocument().UndoServer.Undo(c.OnPingDocument());
        Assert.True(c.AutomaticPlanes);
        Assert.IsType<Param_Integer>(c.Params.Input[1]);
    }

    [Fact]
    public void StretchToLengthSharesTheDifferenceBetweenThePlanes()
    {
        var c = Bays(100.0);
        Press(c, "_length");
        // Length mode turns input 2 into a single item named Length, so the divide option no
        // longer applies and is disabled.
        Assert.Equal(("Length", GH_ParamAccess.item), (c.Params.Input[2].Name, c.Params.Input[2].Access));
        Assert.False(Item(c, "Divide distance between planes").Enabled);
        c.Params.Input[2].SetPersistentData(5000.0);
        Solve(c);
        Assert.Equal(5000, BoxOf(Out(c, 0)[0]).Max.X, 9);
        // A length of 5000 from 4000 leaves 1000 to share over three planes: 1000 / 3 ≈ 333.33
        // each.
        Assert.All(Out(c, 3), m => Assert.Equal(1000 / 3.0, ((Vector3d)m).X, 9));
        Assert.Equal(5000, ((Vector3d)Out(c, 4)[0]).X, 9);
    }

    [Fact]
    public void ShowThePlanesDrawsSheetsArrowsAndTheDimension()
    {
        var c = Bays(100.0);
        var drawn = Drive.Preview(c);
        // One patterned sheet and one arrow per plane.
        Assert.Equal(3, drawn.Count(d => d.Method == "DrawPatternedPolyline"));
        Assert.Equal(3, drawn.Count(d => d.Method == "DrawArrow"));
        // One label per plane with its distance, then the total length of 4300 on the dimension.
        Assert.Equal(new[] { "100", "100", "100", "4300" }, drawn.Where(d => d.Method == "Draw2dText").Select(d => d.Text));
        var dimension = (Line)drawn.Single(d => d.Method == "DrawLine").Geometry;
        Assert.Equal(4300, dimension.Length, 9);
        var clip = c.ClippingBox;
        // The clipping box must reach the sheets drawn out to −80 as well as the stretched box at
        // 4300.
        Assert.True(clip.Contains(new Point3d(1000, -80, -80)) && clip.Contains(new Point3d(4300, 1000, 1000)));

        Press(c, "_show");
        Assert.False(c.ShowPlanes);
        // With the planes hidden, only the brep wires are drawn and the clipping box shrinks to
        // the result itself.
        Assert.DoesNotContain(Drive.Preview(c), d => d.Method != "DrawBrepWires");
        Assert.Equal(new BoundingBox(0, 0, 0, 4300, 1000, 1000), c.ClippingBox);
    }

    [Fact]
    public void BakeAddsTheResultsWithTheSourceAttributes()
    {
        var doc = RhinoDoc.ActiveDoc;
        var id = doc.Objects.Add(Box(0, 10), new ObjectAttributes { Name = "Fin" });
        // One referenced box and one plain box; only the referenced one has source attributes to
        // copy.
        var c = Make(new object[] { new GH_Brep(Box(0, 10)) { ReferenceID = id }, Box(0, 10) }, new object[] { AtX(5) }, 3.0);
        var ids = new List<Guid>();
        c.BakeGeometry(doc, null, ids);

        Assert.Equal(2, ids.Count);
        var baked = ids.Select(doc.Objects.FindId).ToList();
        // The referenced result takes the name "Fin"; the plain one is baked with an empty name.
        Assert.Equal(new[] { "Fin", "" }, baked.Select(o => o.Attributes.Name));
        Assert.All(baked, o => Assert.Equal(13, BoxOf(o.Geometry).Max.X, 9));
        // The source object is not among the baked ids, so baking adds new objects rather than
        // changing the source.
        Assert.DoesNotContain(id, ids);
    }

    [Fact]
    public void SavedSettingsAndSwappedInputsComeBack()
    {
        var c = Bays(100.0);
        Click(c, "Divide distance between planes");
        Click(c, "Make the planes automatically");
        Click(c, "Divide along", "Y");
        Click(c, "Stretch to a total length");
        Click(c, "Show the planes");
        // Input 2 is now Length, and 1500 is the target depth along Y of the 1000-deep box.
        c.Params.Input[2].SetPersistentData(1500.0);

        var back = new StretchComponent();
        new GH_Document().AddObject(back, false);
        // Drive.Reopen carries the component's saved state into a fresh one, which is then solved
        // in its own document.
        Drive.Reopen(c, back);
        Solve(back);

        Assert.True(back.AutomaticPlanes && back.StretchToLength && !back.ShowPlanes);
        Assert.Equal(StretchComponent.DivideAxis.Y, back.Axis);
        Assert.True(Item(back, "Divide distance between planes").Checked);
        Assert.Equal("Count", back.Params.Input[1].Name);
        Assert.Equal(("Length", GH_ParamAccess.item), (back.Params.Input[2].Name, back.Params.Input[2].Access));
        // Along Y with a length of 1500, the size output reports a depth of exactly 1500.
        Assert.Equal(1500, ((Vector3d)Out(back, 4)[0]).Y, 9);
    }

    /// <summary>
    /// Tolerance of 0.001 for every field built in these tests.
    /// </summary>
    static StretchField Field(params StretchStep[] steps) => new StretchField(steps, 0.001);

    [Fact]
    public void FieldSumsMotionsAndMovesWholeBoxesRigidly()
    {
        var field = Field(new StretchStep(AtX(1), new Vector3d(1, 0, 0)), new StretchStep(AtX(2), new Vector3d(0, 2, 0)));
        // A point at x = 3 is past both planes, so both motions add: (1, 0, 0) + (0, 2, 0).
        Assert.Equal(new Vector3d(1, 2, 0), field.Offset(new Point3d(3, 0, 0)));
        Assert.Equal(new Vector3d(1, 0, 0), field.Offset(new Point3d(1.5, 0, 0)));
        // A point lying exactly on a plane does not move.
        Assert.Equal(Vector3d.Zero, field.Offset(new Point3d(1, 0, 0)));

        Assert.True(field.TryUniformOffset(new BoundingBox(3, 0, 0, 4, 1, 1), out var beyond));
        Assert.Equal(new Vector3d(1, 2, 0), beyond);
        Assert.True(field.TryUniformOffset(new BoundingBox(-1, 0, 0, 1, 1, 1), out var behind) && behind.IsZero);
        // A box straddling the plane at x = 2 has no single offset, and the out value is left at
        // zero.
        Assert.False(field.TryUniformOffset(new BoundingBox(1.5, 0, 0, 3, 1, 1), out var straddles) || !straddles.IsZero);
        // Partial reports the one straddled step; the step the box clears entirely is returned as
        // the rigid part, (1, 0, 0).
        Assert.Single(field.Partial(new BoundingBox(1.5, 0, 0, 3, 1, 1), out var rigid));
        Assert.Equal(new Vector3d(1, 0, 0), rigid);

        var behindBox = Box(-2, 0);
        // Geometry that nothing moves comes back as the very same instance.
        Assert.Same(behindBox, Stretcher.Apply(behindBox, field, out _));
        // The box 3..4 lies past both planes, so it moves rigidly by (1, 2, 0) to x 4..5 and y
        // 2..12.
        Assert.Equal(new BoundingBox(4, 2, 0, 5, 12, 10), Stretcher.Apply(Box(3, 4), field, out _).GetBoundingBox(true));
    }

    [Fact]
    public void TheLimitMovesOnlyWhatIsStrictlyInside()
    {
        var field = Field(new StretchStep(AtX(0), new Vector3d(1, 0, 0)) { Limit = new Box(new BoundingBox(0, 0, 0, 10, 10, 10)) });
        Assert.Equal(new Vector3d(1, 0, 0), field.Offset(new Point3d(5, 5, 5)));
        // A point on the limit's face at y = 10 counts as outside, so only strictly interior
        // points move.
        Assert.Equal(Vector3d.Zero, field.Offset(new Point3d(5, 10, 5)));
        Assert.Equal(Vector3d.Zero, field.Offset(new Point3d(5, 20, 5)));

        Assert.True(field.TryUniformOffset(new BoundingBox(1, 1, 1, 2, 2, 2), out var inside));
        Assert.Equal(new Vector3d(1, 0, 0), inside);
        Assert.True(field.TryUniformOffset(new BoundingBox(1, 20, 1, 2, 30, 2), out var outside) && outside.IsZero);
        // A box crossing the limit's face at y = 10 has no single offset.
        Assert.False(field.TryUniformOffset(new BoundingBox(1, 5, 1, 2, 15, 2), out _));
    }

    /// <summary>
    /// A 10 × 10 plane surface in the world XY plane.
    /// </summary>
    static Surface Square() => new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10));

    /// <summary>
    /// A V-shaped polyline at height z pointing toward x = 10; a ruled surface between two of these
    /// has a crease at the tip.
    /// </summary>
    static Curve Vee(double z) => new PolylineCurve(new[] { new Point3d(0, 0, z), new Point3d(10, 5, z), new Point3d(0, 10, z) });

    // Every kind spans x 0..10 (the along extrusion z 0..10) and is cut at 5, pushed 3.
    static GeometryBase Sample(string kind) => kind switch
    {
        "line" => new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
        "polyline" => new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(6, 2, 0), new Point3d(10, 0, 0) }),
        "arc" => new ArcCurve(new Arc(new Point3d(0, 0, 0), new Point3d(5, 3, 0), new Point3d(10, 0, 0))),
        "nurbs" => NurbsCurve.Create(false, 3, new[] { new Point3d(0, 0, 0), new Point3d(3, 2, 0), new Point3d(7, -2, 0), new Point3d(10, 0, 0) }),
        "surface" => Square(),
        "mesh" => Mesh.CreateFromSurfaceControlNet(Square()),
        "cloud" => new PointCloud(new[] { new Point3d(0, 0, 0), new Point3d(4, 1, 0), new Point3d(10, 2, 0) }),
        "across" or "along" or "oblique" => Extrusion.Create(new Rectangle3d(Plane.WorldXY, 10, 10).ToNurbsCurve(), 10, true),
        "crease" => Brep.CreateFromSurface(NurbsSurface.CreateRuledSurface(Vee(0), Vee(5))),
        _ => new InstanceReferenceGeometry(Guid.NewGuid(), Transform.Translation(5, 0, 0)),
    };

    [Theory]
    [InlineData("line", typeof(LineCurve), null)]
    [InlineData("polyline", typeof(PolylineCurve), null)]
    [InlineData("arc", typeof(NurbsCurve), "arc")]
    [InlineData("nurbs", typeof(NurbsCurve), null)]
    [InlineData("surface", typeof(NurbsSurface), null)]
    [InlineData("mesh", typeof(Mesh), null)]
    [InlineData("cloud", typeof(PointCloud), null)]
    [InlineData("across", typeof(Extrusion), null)]
    [InlineData("along", typeof(Extrusion), null)]
    [InlineData("oblique", typeof(Brep), "extrusion became a brep")]
    [InlineData("crease", typeof(Brep), "split")]
    [InlineData("block", null, "block reference straddles")]
    public void StretcherStretchesEachKindByItsOwnPoints(string kind, Type type, string note)
    {
        // "along" cuts the 10-high extrusion at z = 5 across its height; "oblique" cuts it with a
        // plane tilted 45° between X and Z.
        var plane = kind switch
        {
            "along" => new Plane(new Point3d(0, 0, 5), Vector3d.ZAxis),
            "oblique" => new Plane(new Point3d(5, 0, 5), new Vector3d(1, 0, 1)),
            _ => AtX(5),
        };
        // The motion is 3 along the plane's normal; said receives any note about how the kind was
        // handled.
        var result = Stretcher.Apply(Sample(kind), Field(new StretchStep(plane, plane.Normal * 3)), out var said);

        // Any string contains "", so when no note is expected, said must be null.
        Assert.Equal(note != null, said?.Contains(note ?? "") ?? false);
        // A null expected type means the stretcher returns no geometry at all.
        if (type == null) { Assert.Null(result); return; }
        Assert.IsType(type, result);
        Assert.True(result.IsValid);
        var box = result.GetBoundingBox(true);
        // The "along" case grows in z to 13, and the oblique case is not checked on its far end;
        // every case keeps min x at 0.
        if (kind == "along") Assert.Equal(13, box.Max.Z, 6);
        else if (kind != "oblique") Assert.Equal(13, box.Max.X, 6);
        Assert.Equal(0, box.Min.X, 6);
    }
}
