using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using FacadeTools.Core;

namespace FacadeTools.Components
{
    /// <summary>
    /// Gives each piece of geometry the user text of its nearest tag point. The
    /// arithmetic is in <see cref="Tagging"/>.
    /// </summary>
    public sealed class TagComponent : GH_Component
    {
        public override Guid ComponentGuid { get; } =
            new Guid("e3c1f0a2-6d47-4b91-9f2e-5a8c7d10b404");

        private int _hits;
        private int _total;
        private double _range;

        public TagComponent()
            : base("Tag by Proximity",
                   "Tag",
                   "Give each piece of geometry the user text of the nearest tag point. " +
                   "Drop a point roughly beside each thing you want tagged - it does not " +
                   "have to be on it - and type the values here, or let them be read off " +
                   "the points themselves.",
                   "Facade Tools", "1 Edit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => Iconography.Tag;

        internal bool ShowLeaders
        {
            get => _showLeaders;
            set => _showLeaders = value;
        }

        public override void CreateAttributes()
        {
            m_attributes = new TagAttributes(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            if (pManager == null) throw new ArgumentNullException(nameof(pManager));
            pManager.AddGenericParameter("Geometry", "G",
                "What to tag. Curves, breps, meshes, surfaces, points - anything that can " +
                "say how far away something is - or model objects, which bring their " +
                "properties with them.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("Point", "P",
                "Where the tags are. One roughly beside each thing you want tagged; it " +
                "does not have to be on it, or even especially close, only closer to " +
                "its own than to anything else.\n\n" +
                "Points, referenced points or model objects.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Key", "K",
                "The user text key to write, such as \"Door Type\". One key for all the " +
                "values, or one per tag.\n\n" +
                "Ignored when the values are being read off the tag points, because then " +
                "the keys come off them too.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("Value", "V",
                "What to write, one per tag point.\n\n" +
                "Left empty, the user text already on the tag points is read and carried " +
                "across instead - every key on them. That is the way to tag in Rhino, " +
                "where the model is, and bring it over without retyping anything.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Range", "R",
                "How far a tag may be from a piece of geometry and still count. Left at " +
                "zero, distance is no object and everything takes its nearest tag.\n\n" +
                "Worth setting once the drawing is dense: it is what stops a stray point " +
                "tagging something on the other side of the model.",
                GH_ParamAccess.item, 0.0);

            // Only Geometry is required. With no points every piece misses, and with no values the
            // text is read off the points.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            if (pManager == null) throw new ArgumentNullException(nameof(pManager));
            pManager.AddGeometryParameter("Geometry", "G",
                "The geometry, carrying the tag as geometry user text. The same objects " +
                "in the same order, so anything downstream still lines up.",
                GH_ParamAccess.list);
            pManager.AddParameter(
                new Grasshopper.Rhinoceros.Model.Params.Param_ModelObject(),
                "Model Object", "M",
                "The same, carrying the tag as attribute user text - which is the user " +
                "text Rhino shows in Properties, and what a schedule reads. Bake this, or " +
                "bake the component.\n\n" +
                "One for every piece of geometry, tagged or not, so the list never has " +
                "holes in it.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Value", "V",
                "What each piece of geometry ended up with, so it can be read at a " +
                "glance. Empty where nothing was near enough.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Distance", "D",
                "How far away the tag that won was. The number to watch: a distance much " +
                "larger than the rest is a tag that landed on the wrong thing.\n\n" +
                "Where nothing was near enough this is how far the closest tag was " +
                "anyway, so the range has a number to be set against.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (DA == null) throw new ArgumentNullException(nameof(DA));

            var shapes = new List<IGH_Goo>();
            var points = new List<IGH_Goo>();
            var keys = new List<string>();
            var values = new List<IGH_Goo>();
            var range = 0.0;

            if (!DA.GetDataList(0, shapes)) return;
            DA.GetDataList(1, points);
            DA.GetDataList(2, keys);
            DA.GetDataList(3, values);
            DA.GetData(4, ref range);
            // Only the range from the last SolveInstance run survives to AfterSolveInstance's
            // message.
            _range = range;

            var pieces = new List<Piece>(shapes.Count);
            foreach (var goo in shapes) pieces.Add(Piece.Open(goo));

            // Each tag point gives its position and whatever user text it carries.
            var tags = new List<Point3d>(points.Count);
            var carried = new List<Dictionary<string, string>>(points.Count);
            foreach (var goo in points)
            {
                Dictionary<string, string> speech;
                tags.Add(Place(goo, out speech));
                carried.Add(speech);
            }
            var said = ReadTags(carried, keys, values);

            var shapesOut = new List<GeometryBase>(pieces.Count);
            foreach (var piece in pieces) shapesOut.Add(piece.Shape);

            var matches = Tagging.Nearest(shapesOut, tags, range);

            var geometry = new List<IGH_GeometricGoo>(pieces.Count);
            var models = new List<ModelObject>(pieces.Count);
            var words = new List<string>(pieces.Count);
            var reach = new List<double?>(pieces.Count);

            for (var i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                var match = matches[i];

                if (piece.Shape == null)
                {
                    // A null goo has to come out as null, not be skipped: everything
                    // downstream indexes these by the object they belong to.
                    geometry.Add(null);
                    models.Add(null);
                    words.Add(string.Empty);
                    reach.Add(null);
                    continue;
                }

                // _total and _hits are cleared only in BeforeSolveInstance. If SolveInstance runs
                // several times in one solution, they add up across all of those runs.
                _total++;

                // match.Tag indexes the tag list, which lines up one-to-one with the dictionaries
                // from ReadTags.
                var tagged = match.Found ? said[match.Tag] : null;
                var shape = piece.Shape;
                var attributes = piece.Attributes.Duplicate();

                // An empty dictionary counts as tagged here. It produces a duplicate with no user
                // text added.
                if (tagged != null)
                {
                    _hits++;

                    // Duplicated rather than handed through. The tag belongs on the
                    // answer's copy, not on the object in the viewport.
                    shape = piece.Shape.Duplicate();
                    foreach (var pair in tagged)
                    {
                        shape.SetUserString(pair.Key, pair.Value);
                        attributes.SetUserString(pair.Key, pair.Value);
                    }
                }
                else if (!double.IsNaN(match.Reach))
                {
                    // Only a miss has anything to say about the range - a point that
                    // simply carried nothing is not a miss, and putting its distance
                    // here would say the range was the problem when it is not.
                    if (double.IsNaN(_closest) || match.Reach < _closest) _closest = match.Reach;
                }

                geometry.Add(GH_Convert.ToGeometricGoo(shape));
                // Geometry that came from no document still gets tagged, but its model object slot
                // is null so the list keeps its length.
                models.Add(piece.Document == null
                    ? null
                    : new ModelObject(piece.Document, attributes, shape));
                words.Add(tagged == null ? string.Empty : Describe(tagged));
                // A NaN reach, meaning no tag could be measured, becomes null rather than NaN in
                // the output.
                reach.Add(double.IsNaN(match.Reach) ? (double?)null : match.Reach);
                // Every non-null piece is kept for baking, tagged or not, in input order.
                _bakeables.Add(new KeyValuePair<GeometryBase, ObjectAttributes>(shape, attributes));
                // Leaders, labels and outlines are only collected while showing is on. Switching
                // it on expires the solution so that they get filled in.
                if (_showLeaders)
                {
                    if (tagged != null)
                    {
                        _leaders.Add(new Line(match.From, match.To));
                        // A label is added exactly when a leader is, so _labels[i] belongs to
                        // _leaders[i].
                        _labels.Add(words[words.Count - 1]);
                    }
                    else _missed.Add(shape);
                }
            }

            DA.SetDataList(0, geometry);
            DA.SetDataList(1, models);
            DA.SetDataList(2, words);
            DA.SetDataList(3, reach);
        }

        /// <summary>
        /// Where the words come from. The given values win outright. Left empty,
        /// every point's user text is read instead.
        /// </summary>
        private List<Dictionary<string, string>> ReadTags(
            List<Dictionary<string, string>> carried,
            List<string> keys,
            List<IGH_Goo> values)
        {
            var said = new List<Dictionary<string, string>>(carried.Count);
            var warned = false;
            for (var i = 0; i < carried.Count; i++)
            {
                var pair = new Dictionary<string, string>(StringComparer.Ordinal);
                // Typed values win outright. Once V has anything in it, the text carried on the
                // points is never read.
                if (values.Count > 0)
                {
                    // The key and the value are each taken at the tag's index, clamped to the last
                    // entry. One key serves every tag, and a short value list repeats its last
                    // value. With keys [A] and values [x, y], a third tag gets A = y.
                    var key = keys.Count > 0 ? keys[Math.Min(i, keys.Count - 1)] : "Tag";
                    var value = values[Math.Min(i, values.Count - 1)];
                    // A blank or whitespace key leaves this tag's dictionary empty. It still
                    // counts as a match but writes nothing.
                    if (!string.IsNullOrWhiteSpace(key)) pair[key] = Text(value);
                }
                else if (carried[i] != null)
                {
                    foreach (var entry in carried[i]) pair[entry.Key] = entry.Value;
                }

                // The warning is raised at most once per call, and only when reading off the
                // points. An empty pair built from typed values does not trigger it.
                if (pair.Count == 0 && values.Count == 0 && !warned)
                {
                    warned = true;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "No values were given and the tag points carry no user text to read. " +
                        "Either type the values into V, or reference points from the model " +
                        "that already have user text on them.");
                }
                // There is exactly one entry per tag point, in point order, so a tag index from
                // Tagging.Nearest can index this list directly.
                said.Add(pair);
            }
            return said;
        }

        /// <summary>
        /// Where a tag point is, and the words it walked in with. A model object
        /// carries both; where it cannot be cast to a point, the centre of its
        /// bounding box stands in.
        /// </summary>
        private static Point3d Place(IGH_Goo goo, out Dictionary<string, string> carried)
        {
            carried = null;
            // Point3d.Unset is returned for a null goo or one that will not convert. What Tagging
            // does with it decides whether such a tag can win.
            if (goo == null) return Point3d.Unset;

            // ModelObject first, because it is an IGH_GeometricGoo and would otherwise
            // be taken for what it is made of rather than what it is.
            if (goo is ModelObject model)
            {
                carried = Speech(model);
                Point3d point;
                // A model object that will not cast to a point is placed at the centre of its
                // bounding box.
                return model.CastTo(out point) ? point : model.BoundingBox.Center;
            }
            if (goo is IGH_GeometricGoo referenced)
            {
                var reference = Referenced(referenced);
                // Referenced geometry only carries text while its object can still be found in the
                // active document. Otherwise it is treated as a bare point.
                if (reference != null) carried = Speech(reference.Attributes?.GetUserStrings());
            }

            var converted = Point3d.Unset;
            return GH_Convert.ToPoint3d(goo, ref converted, GH_Conversion.Both)
                ? converted
                : Point3d.Unset;
        }

        /// <summary>
        /// The words a model object carries, or null if it carries none.
        /// </summary>
        private static Dictionary<string, string> Speech(ModelObject model)
        {
            var strings = model.UserText;
            // A model with empty user text gives null rather than an empty dictionary.
            if (strings.IsDefaultOrEmpty) return null;

            var pair = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var one in strings)
                if (!string.IsNullOrEmpty(one.Key)) pair[one.Key] = one.Value;
            return pair.Count > 0 ? pair : null;
        }

        private static Dictionary<string, string> Speech(NameValueCollection strings)
        {
            if (strings == null || strings.Count == 0) return null;
            var pair = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var key in strings.AllKeys)
                if (!string.IsNullOrEmpty(key)) pair[key] = strings[key];
            return pair.Count > 0 ? pair : null;
        }

        /// <summary>
        /// The object a referenced point or line comes from, if it still exists.
        /// </summary>
        private static RhinoObject Referenced(IGH_GeometricGoo goo)
        {
            // Only referenced geometry with a real id is looked up, and only in the active
            // document.
            if (goo == null || !goo.IsReferencedGeometry || goo.ReferenceID == Guid.Empty)
                return null;
            return RhinoDoc.ActiveDoc?.Objects.FindId(goo.ReferenceID);
        }

        /// <summary>
        /// A value as text. What cannot be converted falls back on its own
        /// <c>ToString</c>; <c>null</c> comes out empty.
        /// </summary>
        private static string Text(IGH_Goo goo)
        {
            if (goo == null) return string.Empty;

            string text;
            // A goo that converts to null text comes out as an empty string, never as null.
            return GH_Convert.ToString(goo, out text, GH_Conversion.Both)
                ? text ?? string.Empty
                : goo.ToString() ?? string.Empty;
        }

        private static string Describe(Dictionary<string, string> tag)
        {
            // One key is the common case and wants no key in front of it.
            if (tag.Count == 1)
                foreach (var pair in tag) return pair.Value;

            var words = new List<string>(tag.Count);
            foreach (var pair in tag) words.Add(pair.Key + ": " + pair.Value);
            return string.Join(", ", words);
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // This reads as, for example, "7 of 9 tagged". Null inputs count toward neither, so
            // they are never reported as misses.
            Message = _hits + " of " + _total + " tagged";

            // A miss is reported the way a component that cannot carry on is:
            // geometry came through unmarked, and nothing downstream will say so.
            var missed = _total - _hits;
            if (missed <= 0) return;

            // The range figure is only offered when a positive range was set and some miss had a
            // measurable tag. Otherwise the misses had nothing in reach at all.
            if (_range > 0 && !double.IsNaN(_closest))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    missed + " found no tag within " + Number(_range) +
                    ". The closest of them had a tag " + Number(_closest) +
                    " away, so that is roughly the range it would take to reach " +
                    "any of them. They are outlined in the viewport and come " +
                    "through untagged.");
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    missed + " found no tag at all - there were no tag points " +
                    "in reach of them. They are outlined in the viewport and " +
                    "come through untagged.");
        }

        /// <summary>
        /// Values of 100 or more lose their decimals and smaller ones keep up to two, in the
        /// current culture. 123.4 shows as "123" and 2.456 as "2.46".
        /// </summary>
        private static string Number(double value) =>
            value.ToString(Math.Abs(value) >= 100 ? "0" : "0.##", CultureInfo.CurrentCulture);

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            _leaders.Clear();
            _labels.Clear();
            _missed.Clear();
            _bakeables.Clear();
            _hits = 0;
            _total = 0;
            // NaN marks that no miss has been measured yet. The first miss with a reach always
            // replaces it.
            _closest = double.NaN;
        }

        /// <summary>
        /// A piece of geometry with the attributes and document it came from.
        /// </summary>
        private readonly struct Piece
        {
            private Piece(GeometryBase shape, ObjectAttributes attributes, RhinoDoc document)
            {
                Shape = shape;
                Attributes = attributes;
                Document = document;
            }

            public GeometryBase Shape { get; }
            public ObjectAttributes Attributes { get; }
            public RhinoDoc Document { get; }

            public static Piece Open(IGH_Goo goo)
            {
                ObjectAttributes attributes;
                RhinoDoc document;
                var shape = Provenance.Open(goo, out attributes, out document);

                // Never null to write into: a piece that walked in without a
                // document still takes the tag, it just gives no model object.
                return new Piece(shape, attributes ?? new ObjectAttributes(), document);
            }
        }

        // Teal for the leaders, copper for what nothing reached.
        private static readonly Color Leader = Color.FromArgb(0xff, 0x17, 0xa2, 0xa2);
        private static readonly Color Missed = Color.FromArgb(0xff, 0xe4, 0x76, 0x2e);

        private bool _showLeaders = true;
        private double _closest = double.NaN;

        private readonly List<Line> _leaders = new List<Line>();
        private readonly List<string> _labels = new List<string>();
        private readonly List<GeometryBase> _missed = new List<GeometryBase>();
        private readonly List<KeyValuePair<GeometryBase, ObjectAttributes>> _bakeables =
            new List<KeyValuePair<GeometryBase, ObjectAttributes>>();

        // Label text size, and the column width and row height of the grid the
        // labels claim their room on, in pixels.
        private const int Type = 11, Cell = 8, Row = 17;

        /// <inheritdoc />
        public override BoundingBox ClippingBox
        {
            get
            {
                // Leaders reach from a tag out to a piece of geometry, so the box
                // has to cover both ends.
                var box = base.ClippingBox;
                // Missed geometry is drawn too, so its box joins the box as well. Otherwise an
                // outline could be clipped away.
                foreach (var leader in _leaders) box.Union(leader.BoundingBox);
                foreach (var missed in _missed) box.Union(missed.GetBoundingBox(false));
                return box;
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // A null args or leaders switched off draws nothing beyond the base preview.
            if (args == null || !_showLeaders) return;

            var selected = Attributes.Selected;
            // When the component is selected, both leaders and outlines take the selection colour.
            var leader = selected ? args.WireColour_Selected : Leader;
            var missed = selected ? args.WireColour_Selected : Missed;

            foreach (var geometry in _missed) Outline(args, geometry, missed);
            foreach (var line in _leaders) args.Display.DrawLine(line, leader, 1);

            Label(args, leader);
        }

        /// <summary>
        /// Outlines a piece of geometry that no tag reached, by its wires where it
        /// has them and by its bounding box otherwise.
        /// </summary>
        private static void Outline(IGH_PreviewArgs args, GeometryBase thing, Color colour)
        {
            switch (thing)
            {
                case Curve curve:
                    args.Display.DrawCurve(curve, colour, 2);
                    return;
                case Rhino.Geometry.Point point:
                    // Round, so it stands apart from the ordinary point preview.
                    args.Display.DrawPoint(point.Location, PointStyle.RoundActivePoint, 4, colour);
                    return;
                case Brep brep:
                    args.Display.DrawBrepWires(brep, colour, 1);
                    return;
                case Mesh mesh:
                    args.Display.DrawMeshWires(mesh, colour);
                    return;
                case Extrusion extrusion:
                    args.Display.DrawExtrusionWires(extrusion, colour);
                    return;
                case Surface surface:
                    args.Display.DrawSurface(surface, colour, 1);
                    return;
            }

            // Any other geometry type is outlined by its bounding box, and not at all when that
            // box is invalid.
            var box = thing.GetBoundingBox(false);
            if (box.IsValid) args.Display.DrawBox(box, colour, 1);
        }

        // --- The values, drawn at the tags --------------------------------------
        //
        // Each label is drawn at the tag end of its leader, as long as that end is
        // on screen and the label does not run across one already placed.

        private void Label(IGH_PreviewArgs args, Color colour)
        {
            if (_labels.Count == 0) return;
            var viewport = args.Viewport;
            if (viewport == null) return;

            var width = viewport.Size.Width;
            var height = viewport.Size.Height;
            var taken = new HashSet<long>();

            // The loop stops at whichever list is shorter, so a label never reads past its leader.
            for (var i = 0; i < _labels.Count && i < _leaders.Count; i++)
            {
                var words = _labels[i];
                if (string.IsNullOrEmpty(words)) continue;

                // The label sits at the leader's From end, which is the end the labels are drawn
                // at.
                var at = _leaders[i].From;
                var screen = viewport.WorldToClient(at);
                // Anchors behind the camera or outside the viewport are skipped and claim no room.
                if (!screen.IsValid || screen.X < 0 || screen.Y < 0 ||
                    screen.X > width || screen.Y > height)
                    continue;

                if (Claim(taken, screen.X, screen.Y, words.Length))
                    args.Display.Draw2dText(words, colour, at, true, Type);
            }
        }

        /// <summary>
        /// Marks the cells a label would draw into on the anchor's row, and says
        /// whether it still fits.
        /// </summary>
        private static bool Claim(HashSet<long> taken, double x, double y, int letters)
        {
            // A rough width per letter, capped at twenty-eight letters so one long
            // string does not claim the whole row.
            var half = Math.Min(letters, 28) * Type * 0.29;

            // Claim reserves grid cells from x - half to x + half on the anchor's row. For
            // example, 10 letters give half = 10 × 11 × 0.29 = 31.9, so at x = 200 that is columns
            // 21 to 28.
            int first = (int)Math.Floor((x - half) / Cell), last = (int)Math.Floor((x + half) / Cell);
            // Each cell's key is row × stride + column. Rows cannot collide as long as a row has
            // fewer than a million columns. Row 2, column 21 becomes 2000021.
            const long stride = 1000000;
            // Every cell is checked before any is claimed. A label that is turned away therefore
            // leaves none of its cells taken, and later labels can still use them.
            for (var column = first; column <= last; column++)
                if (taken.Contains((long)Math.Floor(y / Row) * stride + column)) return false;

            // The label is only claimed once it is known to fit, so the labels that come first in
            // the list win any overlap.
            for (var column = first; column <= last; column++)
                taken.Add((long)Math.Floor(y / Row) * stride + column);
            return true;
        }

        // --- Bake ---------------------------------------------------------------
        //
        // Bakes what the component returned - the copies that carry the tag - and
        // not the referenced objects themselves: a bake should leave behind what
        // this component made, not change geometry the user already had.

        /// <inheritdoc />
        public override bool IsBakeCapable => _bakeables.Count > 0;

        /// <inheritdoc />
        public override void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids)
        {
            BakeGeometry(doc, null, obj_ids);
        }

        /// <inheritdoc />
        /// <remarks>
        /// Each copy keeps its own attributes, tag and all; the given ones are only
        /// used where a copy has none.
        /// </remarks>
        public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            if (doc == null || obj_ids == null) return;

            foreach (var pair in _bakeables)
            {
                // The copy's own attributes come first, then the given ones, then the document
                // defaults.
                var attributes = pair.Value?.Duplicate() ?? att?.Duplicate() ?? doc.CreateDefaultAttributes();
                // The id is cleared so the document assigns each copy a new one, rather than the
                // id that came with the copied attributes.
                attributes.ObjectId = Guid.Empty;

                var id = doc.Objects.Add(pair.Key, attributes);
                // Only objects the document actually added are reported back.
                if (id != Guid.Empty) obj_ids.Add(id);
            }
        }

        // --- Right-click menu ---------------------------------------------------

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            var item = Menu_AppendItem(menu, "Show the leaders", OnShowClicked, true, _showLeaders);
            item.ToolTipText =
                "A line from each tag to the thing it tagged, with the value on it," +
                Environment.NewLine +
                "and anything nothing reached outlined in orange.";
        }

        private void OnShowClicked(object sender, EventArgs e)
        {
            RecordUndoEvent("Show the leaders");
            _showLeaders = !_showLeaders;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.SetBoolean("ShowLeaders", _showLeaders);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            var show = true;
            // Files without the key keep the default of showing the leaders.
            reader.TryGetBoolean("ShowLeaders", ref show);
            _showLeaders = show;
            return base.Read(reader);
        }
    }

    // ------------------------------------------------------------------ attributes
    //
    // The button under the component that switches the leaders on and off.

    internal sealed class TagAttributes : GH_ComponentAttributes
    {
        private RectangleF _show;

        public TagAttributes(TagComponent owner) : base(owner) { }

        private TagComponent Host => (TagComponent)Owner;

        protected override void Layout()
        {
            base.Layout();

            var bounds = Bounds;
            // The extra 22 pixels make room for the 18-pixel button with a margin.
            bounds.Height += 22F;
            Bounds = bounds;

            // The width less two 4-pixel margins is split into three slots, and the button takes
            // the middle one. A width of 100 gives buttons about 30.67 wide.
            var button = (bounds.Width - 4F - 4F) / 3F;
            _show = new RectangleF(bounds.X + 2F + button + 2F,
                                   bounds.Bottom - 20F - 1F,
                                   button, 18F);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects || graphics == null) return;

            DrawButtons(graphics);
        }

        internal void DrawButtons(Graphics graphics)
        {
            Buttons.Draw(graphics, _show, Buttons.Graph, Host.ShowLeaders,
                         Selected, Owner.Locked, Buttons.EyeMark);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Anything other than a left click on the button falls through to the normal canvas
            // handling.
            if (e == null || e.Button != MouseButtons.Left || !_show.Contains(e.CanvasLocation))
                return base.RespondToMouseDown(sender, e);

            // Recording undo before the flip lets undo restore the previous state. Expiring then
            // rebuilds the preview lists.
            Owner.RecordUndoEvent("Show the leaders");
            Host.ShowLeaders = !Host.ShowLeaders;
            Owner.ExpireSolution(true);
            return GH_ObjectResponse.Handled;
        }

        public override void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
        {
            base.SetupTooltip(point, e);
            if (e == null || !_show.Contains(point)) return;

            e.Title = "Show the leaders";
            e.Text = Host.ShowLeaders
                ? "On. A line from each tag to the thing it tagged with the value on it, " +
                  "and an orange cross on anything nothing reached."
                : "Off. Nothing is drawn but the geometry itself.";
        }
    }
}
