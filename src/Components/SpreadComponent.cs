using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;

using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

using System;
using System.Collections.Generic;
using System.Drawing;

using FacadeTools.Core;

using Panel = FacadeTools.Core.Panel;

namespace FacadeTools.Components
{
  /// <summary>
    /// Arranges the panels on a sheet - one page, or as many as it takes - in bands of a
    /// range of radius each, side by side in order. Each panel is drawn full size, at its own
    /// radius and length, with its dimensions and its label on it, coloured by its key's value,
    /// and each band carries a heading. Where the sheet will not go on one page, it runs on to
    /// the next.
    ///
    /// Copies go out, not the curves themselves: the caller's curves are left where they
    /// are. The same copy goes into Panel, so the output and the drawing show the same panel.
    /// </summary>
    public sealed class SpreadComponent : GH_Component
    {
        public override Guid ComponentGuid { get; } = new Guid( "e3c1f0a2-6d47-4b91-9f2e-5a8c7d10b405" );

        /// <summary>
        /// The colours the key's values are drawn in when Colour is left empty.
        /// Chosen to be told apart at a glance. Supplying your own Colours overrides these.
        /// </summary>
        static readonly Color[] Palette = new Color[]
        {
            Color.FromArgb( 23, 162, 162 ),
            Color.FromArgb( 228, 118, 46 ),
            Color.FromArgb( 139, 92, 246 ),
            Color.FromArgb( 52, 130, 214 ),
            Color.FromArgb( 196, 62, 186 ),
            Color.FromArgb( 61, 166, 61 )
        };

        /// <summary>
        /// Panels with no value to colour by. Distinct from the palette, which starts again at its
        /// first colour and so could otherwise leave these looking exactly like the first group.
        /// </summary>
        static readonly Color Unsaid = Color.FromArgb( 138, 142, 148 );

    /// <summary>
    /// Whether the sheet runs from the largest radius down rather than up from the smallest.
    /// </summary>
    bool _largestFirst;

        bool _showLabels = true;

        //  Running totals for what the component reports
        //  against the whole run rather than against the latest one.
        //
        int _panels;
        int _bands;
        int _sheets;

        /// <summary>
        /// Every sheet already laid out in this run, kept so the next lot can be moved clear of them
        /// rather than laid over one already there.
        /// </summary>
        readonly List<BoundingBox> _taken = new List<BoundingBox>();

        //
        //  What was drawn, which DrawViewportWires redraws every redraw. The geometry is kept here,
        //  not regenerated. Disposed wherever members are cleared.

    SpreadSettings _settings = SpreadSettings.Remembered();

    string _face = "Arial";

    readonly List<Curve> _arcs = new List<Curve>();
    readonly List<Color> _inks = new List<Color>();
    readonly List<Text3d> _labels = new List<Text3d>();
    readonly List<Polyline> _cellLines = new List<Polyline>();
    readonly List<Polyline> _bandLines = new List<Polyline>();
    readonly List<Polyline> _edges = new List<Polyline>();
    readonly List<Dimension> _dims = new List<Dimension>();
    readonly List<(Curve Shape, Color Ink)> _keys = new List<(Curve Shape, Color Ink)>();

    /// <summary>
    /// What each page's grid, arcs and lettering went out as the last time this solved: the geometry,
    /// and for each line of text what it says and where, its height and its alignment. Baking puts these
    /// into the document, so nothing of the drawing is recomputed when the user chooses Bake.
    /// </summary>
    readonly List<(Curve Shape, bool Band)> _gridBakes = new List<(Curve Shape, bool Band)>();
    readonly List<(Curve Shape, Color Ink, ObjectAttributes Source, Dictionary<string, string> Speech)> _arcBakes = new List<(Curve Shape, Color Ink, ObjectAttributes Source, Dictionary<string, string> Speech)>();
    readonly List<(string Text, Plane Location, double Height, TextHorizontalAlignment Across)> _textBakes = new List<(string Text, Plane Location, double Height, TextHorizontalAlignment Across)>();

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override Bitmap Icon => Iconography.Spread;

    internal bool ShowLabels { get => _showLabels; set => _showLabels = value; }

    public override void CreateAttributes() => m_attributes = new SpreadAttributes( this );

    public SpreadComponent()
  : base(
    "Panel Spread",
    "Spread",
    "Arranges glass panels on a sheet in bands of radius - or of length, where none of them are curved - side by side in order. Every panel is drawn full size, as an arc laid flat, with its length and radius dimensioned on it and your own label under it. Bake the component for the whole sheet; right-click for the sheet settings.",
    "Facade Tools",
    "3 Present"
  )
    { }

                  protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
      if ( pManager == null )
        throw new ArgumentNullException( nameof( pManager ) );

      pManager.AddRectangleParameter(
        "Boundary", "B",
        "The page, or the pages. The panels are drawn full size, so they decide how much paper they take.\n\n" +
        "One rectangle: where everything fits on it, it is set out in the rectangle's proportions from its top left corner; where it does not, it runs on to more pages the same size, side by side to the right, as many as it needs.\n\n" +
        "Several rectangles: your own pages - sheets already placed with their title blocks, say - filled in order, and more like the last if they run out.",
        GH_ParamAccess.list );

      pManager.AddGenericParameter(
        "Panel", "P",
        "The panels. Curves, surfaces, solid glass, extrusions or model objects - the radius and the length are measured along the foot, half way through the glass where it has a thickness, and the height off how far it is extruded in z.\n\n" +
        "A panel that is not an arc and not straight has an arc fitted through it, and you are told how many needed it.",
        GH_ParamAccess.list );

      pManager.AddTextParameter(
        "Key", "K",
        "The user text key that colours the arcs, such as \"Location\": one colour per distinct value, explained once in a legend under the sheet. The value is not written on the cells as well - the colour already says it.\n\n" +
        "Both attribute user text and geometry user text are read, so panels tagged in Rhino and panels tagged upstream both work. Only the first key is used.",
        GH_ParamAccess.list );

      pManager.AddNumberParameter(
        "Height", "H",
        "How tall each panel is, where it should not be measured from the geometry. One per panel, or one for all.\n\n" +
        "Worth setting when the panels come in as plain curves, which have no height to measure.",
        GH_ParamAccess.list );

    pManager.AddNumberParameter(
      "Range", "R",
      "How wide each band is, in radius - or in length on a sheet with nothing curved on it - in model units.\n\n" +
      "Left at zero, it is worked out from the spread of the panels and rounded to a round number, aiming for about six bands.",
      GH_ParamAccess.item, 0 );

    pManager.AddNumberParameter(
      "Text", "T",
      "How tall the labels are, in model units. The sheet is full size, so this is a real height: pick it for the scale the sheet will be printed at. Headings, dimension figures and the legend are sized from it under \"Sheet settings\".\n\n" +
      "Left at zero, it is worked out from the panels and rounded to a round number.",
      GH_ParamAccess.item, 0 );

    pManager.AddNumberParameter(
      "Gap", "G",
      "The gap between one band and the next, in model units; the panels inside a band are half this apart. This is the knob for how tight the drawing is.\n\n" +
      "Left at zero, it is set off the lettering, so the space between things stays in proportion to the things.",
      GH_ParamAccess.item, 0 );

        pManager.AddTextParameter(
          "Label", "L",
          "Your own text for each cell, one per panel: a mark, a type, a location - as much as you like, a line to a paragraph. It is wrapped to fit, and a cell is widened rather than let it run to a dozen lines.\n\n" +
          "Left empty, each cell says its height. The length and the radius are dimensions on the arc and the key is its colour, so none of those need writing.",
          GH_ParamAccess.list );

      pManager.AddColourParameter(
        "Colour", "C",
        "The colours for the key's values, in the legend's order - which is alphabetical, so the first colour goes to the value that comes first in the alphabet. Values beyond the colours given take the add-on's own.\n\n" +
        "With no key, the first colour is used for every panel.",
        GH_ParamAccess.list );

      //  Everything after the panels is optional, so the component can be wired with little more than the pages and the panels.
      //
      pManager[ 2  ].Optional = true;
      pManager[ 3  ].Optional = true;
      pManager[ 4  ].Optional = true;
      pManager[ 5  ].Optional = true;
      pManager[ 6  ].Optional = true;
      pManager[ 7  ].Optional = true;
      pManager[ 8  ].Optional = true;
    }

            protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            if (pManager == null)
                throw new ArgumentNullException(nameof(pManager));

            pManager.AddCurveParameter(
              "Panel", "P",
              "Each panel, rebuilt flat in the sheet at its own radius and length, full size, in its place. This is the drawing.\n\n" +
              "In the order the panels went in, so anything else you hold about them still lines up.",
              GH_ParamAccess.list );
            pManager.AddRectangleParameter(
              "Cell", "C",
              "The cell each panel was given: as wide as the panel, or as its label and its dimensions where those are wider, so nothing is ever cut short; and as deep as the deepest arc in its row. Background - draw it light, or not at all.",
              GH_ParamAccess.list );
            pManager.AddColourParameter(
              "Colour", "K",
              "The colour each panel was drawn in, from its key's value.",
              GH_ParamAccess.list );
            pManager.AddTextParameter(
              "Tag", "T",
              "What each cell says: the label you gave it, or else its height, wrapped to fit.",
              GH_ParamAccess.list );
            pManager.AddPlaneParameter(
              "Anchor", "A",
              "Where each tag goes, centred on the plane origin - which is where Text Tag 3D puts it.",
              GH_ParamAccess.list );
            pManager.AddRectangleParameter(
              "Band", "B",
              "One rectangle per band of radius. These are the grouping lines.",
              GH_ParamAccess.list );
            pManager.AddTextParameter(
              "Note", "N",
              "The heading for each band: how many panels, and what range of radius - in metres, like the radius dimensions - or of length they cover.",
              GH_ParamAccess.list );
            pManager.AddPlaneParameter(
              "Mark", "M",
              "Where each heading goes, centred on the plane origin.",
              GH_ParamAccess.list );
            pManager.AddNumberParameter(
              "Size", "S",
              "The label text height used, so Text Tag 3D can be given the same one the viewport is drawing at.",
              GH_ParamAccess.item );
            pManager.AddRectangleParameter(
              "Page", "Pg",
              "The pages the sheet went on, in order: the ones given, and any it had to add. Put a layout viewport on each.",
              GH_ParamAccess.list );
        }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      if (DA == null)
        throw new ArgumentNullException(nameof(DA));

      var pages = new List<Rectangle3d>();
      var goo = new List<IGH_Goo>();
      var keys = new List<string>();
      var heights = new List<double>();
      var written = new List<string>();
      var chosen = new List<Color>();

      double range = 0.0, text = 0.0, gap = 0.0;

      if (!Pages(DA, pages))
        return;

      if (!DA.GetDataList<IGH_Goo>( 1, goo ))
        return;

      DA.GetDataList( 2, keys );
      DA.GetDataList( 3, heights );
      DA.GetData( 4, ref range );
      DA.GetData( 5, ref text );
      DA.GetData( 6, ref gap );
      DA.GetDataList( 7, written );
      DA.GetDataList( 8, chosen );

      //  Only pages with some area in them can take a sheet.
      //
      pages.RemoveAll( page => !page.IsValid || page.Width <= 0 || page.Height <= 0 );
      // This also catches the case where every rectangle given was invalid or flat. Stopping here
      // means pages[0] is never read from an empty list further down.
      if ( pages.Count == 0 )
        {
          AddRuntimeMessage( GH_RuntimeMessageLevel.Warning, "The boundary is not a rectangle with any area in it." );
          return;
        }

      //  A second lot in the same run would otherwise be laid on the same pages as the first, so the pages
      //  are moved clear of every sheet already laid out.
      //
      pages = Clear( pages );


      //
      //  Tidied before anything uses them.
    Trim( keys );

      double tolerance = DocumentTolerance();

      // This array is indexed by input slot and holds null where a panel could not be measured.
      // Inks skips those nulls, so the colours stay in line with the input.
      var measured = new Panel[ goo.Count ];
      var said = new string[ goo.Count ][];

      //  What each panel came from, where it carried any, and the user text it carried,
      //  held for the bake.
      //
      var sources = new ObjectAttributes[ goo.Count ];
      var speeches = new Dictionary<string, string>[ goo.Count ];
      var measurable = new List<Panel>( goo.Count );
      int missed = 0, straightened = 0;

      for ( int i = 0; i < goo.Count; i++ )
      {
        // Index, Said, Height and Written are set after Measure, so any value Measure gives them
        // is overwritten here.
        Panel item = Panels.Measure( Open( goo[ i ], out ObjectAttributes source, out Dictionary<string, string> spoke ), tolerance );
        if ( item == null )
        {
          missed++;
          continue;
        }

        // The index is the panel's slot in the input, not in the measurable list. Publish and
        // Remember use it to put each result back in input order, so it must be set before Arrange
        // runs.
        item.Index = i;
        item.Said = Values( spoke, keys );
        // One height applies to every panel, and a short list repeats its last value. With three
        // heights and five panels, panels 3 and 4 both take heights[2].
        if ( heights.Count > 0 )
          item.Height = heights[ Math.Min( i, heights.Count - 1 ) ];
        // Labels follow the same rule as heights: the last label given is repeated for any panels
        // beyond the end of the list.
        if ( written.Count > 0 )
          item.Written = written[ Math.Min( i, written.Count - 1 ) ];
        if ( item.Fitted )
          straightened++;

        measured[ i ] = item;
        said[ i ] = item.Said;
        sources[ i ] = source;
        speeches[ i ] = spoke;
        measurable.Add( item );
      }

      if ( measurable.Count == 0 )
      {
        AddRuntimeMessage( GH_RuntimeMessageLevel.Warning,
          "Nothing here could be measured as a panel. Curves, surfaces, solids and extrusions can be; meshes and points cannot." );
        return;
      }

      // This must run over every input slot, not only the measured panels, because Publish and
      // Remember index the result by Panel.Index.
      Color[] inks = Inks( measured, said, chosen, out var legend );

      string unit = Unit();
      double metres = Metres();

      //  The dimensions are styled from the document's current dimension style.
      //
      DimensionStyle dimStyle = RhinoDoc.ActiveDoc?.DimStyles.Current;

      //  The lettering's face, by name: the one chosen under the sheet settings, or else the dimension style's.
      _face = string.IsNullOrWhiteSpace( _settings.Face ) ? ( dimStyle?.Font?.FamilyName ?? "Arial" ) : _settings.Face;

      //  Measures lettering at the face it is drawn in, so every width below is worked out as it is drawn.
      Func<string, double> ruler = Lettering.Ruler( _face, dimStyle );

      var options = new SpreadOptions
      {
        Range = range,
        Text = text,
        Gap = gap,
        LargestFirst = _largestFirst,
        Unit = unit,
        ToMetres = metres,

        HeadingSize = _settings.HeadingSize,
        FigureSize = _settings.FigureSize,
        LineSpacing = Lettering.Pitch( _face, dimStyle ),
        Measure = ruler,

        PadTop = _settings.PadTop,
        PadBottom = _settings.PadBottom,
        PadLeft = _settings.PadLeft,
        PadRight = _settings.PadRight,
        LabelGap = _settings.LabelGap,

        Footer = (double height) => Room(legend, pages[0].Width, height, ruler),
      };

      //  Laid out as a whole before anything is drawn.
      //
      Sheet sheet = Spread.Arrange( pages, measurable, options );
      if ( sheet.Bands.Count == 0 )
        return;

      Report(missed, straightened, sheet, goo.Count, pages[0], unit);

      //  What is drawn in the viewport and baked, kept aside from what the output wires carry.
      Remember(sheet, inks, sources, speeches, metres, dimStyle);

      Legend(legend, sheet, ruler);

      Publish( DA, sheet, inks, goo.Count );

      // These totals build up over every solve in one run. BeforeSolveInstance resets them, and
      // AfterSolveInstance writes them out.
      _panels += measurable.Count;
      _bands += sheet.Bands.Count;
      _sheets += sheet.Pages.Count;

      foreach ( Page page in sheet.Pages )
        _taken.Add( page.Box.BoundingBox );
    }

    /// <summary>
    /// Moves pages that would be laid over a sheet already laid out in this run down, by a little more
    /// than the first page's height at a time, until they are clear of all of them.
    /// </summary>
    List<Rectangle3d> Clear( List<Rectangle3d> pages )
    {
      if ( _taken.Count == 0 )
        return pages;

      Rectangle3d first = pages[ 0 ];
      // Each step moves the whole lot together, so the pages keep their places relative to one
      // another. With a page 500 tall, each step is 600 down the page's own y axis.
      var move = Transform.Translation( -first.Plane.YAxis * ( first.Height * 1.2 ) );

      //  Repeated until clear, since several sheets may already be on the paper; bounded, and taken
      //  at where it got to.
      //
      var safe = new List<Rectangle3d>( pages );
      // This stops after 1000 steps even if the pages are still over something, and whatever
      // position they reached is used.
      for ( int attempt = 0; attempt < 1000 && Landed( safe ); attempt++ )
      {
        for ( int i = 0; i < safe.Count; i++ )
        {
          Rectangle3d moved = safe[ i ];
          moved.Transform( move );
          safe[ i ] = moved;
        }
      }

      return safe;
    }

    /// <summary>
    /// Whether any of the pages overlaps a sheet already laid out - in every direction, not just horizontally.
    /// </summary>
    bool Landed( List<Rectangle3d> pages )
    {
      // Pages that only touch along an edge in x or y do not count as overlapping, since both of
      // those tests need a positive overlap. In z even a touch counts, because flat sheets on one
      // plane have zero depth and would otherwise never land.
      const double Apart = 2.3283064365386963e-10;

      foreach ( Rectangle3d page in pages )
      {
        BoundingBox b = page.BoundingBox;
        foreach ( BoundingBox taken in _taken )
        {
          bool across = ( Math.Min( b.Max.X, taken.Max.X ) - Math.Max( b.Min.X, taken.Min.X ) ) > Apart;
          bool along = ( Math.Min( b.Max.Y, taken.Max.Y ) - Math.Max( b.Min.Y, taken.Min.Y ) ) > Apart;
          bool upWards = ( Math.Min( b.Max.Z, taken.Max.Z ) - Math.Max( b.Min.Z, taken.Min.Z ) ) >= -Apart;

          if ( across && along && upWards )
            return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Reads whatever was wired in as pages: a list of rectangles where the input takes a list,
    /// otherwise a single rectangle, which is a page list of one.
    /// </summary>
    bool Pages( IGH_DataAccess DA, List<Rectangle3d> pages )
    {
      // An item-access boundary is read as a single rectangle, giving a list of one page.
      if ( Params.Input[ 0 ].Access == GH_ParamAccess.list )
        return DA.GetDataList( 0, pages );

      var single = Rectangle3d.Unset;
      if ( !DA.GetData( 0, ref single ) )
        return false;

      pages.Add( single );
      return true;
    }

    /// <summary>
    /// Sets the outputs: each panel's arc, cell, colour, tag and anchor in the order the panels went in,
    /// then the bands with their headings, the text size and the pages.
    /// </summary>
    static void Publish( IGH_DataAccess DA, Sheet sheet, Color[] inks, int count )
    {
      var shape = new Curve[ count ];
      var cell = new GH_Rectangle[ count ];
      var tag = new string[ count ];
      var anchor = new GH_Plane[ count ];

      for ( int i = 0; i < count; i++ )
        tag[ i ] = string.Empty;

      foreach ( Band band in sheet.Bands )
      {
        foreach ( Cell c in band.Cells )
        {
          int slot = c.Panel.Index;
          // Indices outside the input range are skipped rather than thrown on. Their slots keep
          // null outputs and an empty tag.
          if ( slot < 0 || slot >= count )
            continue;

          shape[ slot ] = c.Shape;
          cell[ slot ] = new GH_Rectangle( c.Box );
          tag[ slot ] = c.Label;
          if ( c.Anchor.IsValid )
            anchor[ slot ] = new GH_Plane( c.Anchor );
        }
      }

      //  Unset rather than white where nothing was drawn.
      //
      var ink = new GH_Colour[ count ];
      for ( int i = 0; i < count; i++ )
        if ( shape[ i ] != null )
          ink[ i ] = new GH_Colour( inks[ i ] );

      var bands = new List<GH_Rectangle>( sheet.Bands.Count );
      var caption = new List<string>( sheet.Bands.Count );
      var mark = new List<GH_Plane>( sheet.Bands.Count );
      foreach ( Band band in sheet.Bands )
      {
        bands.Add( new GH_Rectangle( band.Box ) );
        caption.Add( band.Caption );
        mark.Add( band.Mark.IsValid ? new GH_Plane( band.Mark ) : null );
      }

      DA.SetDataList( 0, shape );
      DA.SetDataList( 1, cell );
      DA.SetDataList( 2, ink );
      DA.SetDataList( 3, tag );
      DA.SetDataList( 4, anchor );
      DA.SetDataList( 5, bands );
      DA.SetDataList( 6, caption );
      DA.SetDataList( 7, mark );
      DA.SetData( 8, sheet.Text );

      var placed = new List<GH_Rectangle>( sheet.Pages.Count );
      foreach ( Page page in sheet.Pages )
        placed.Add( new GH_Rectangle( page.Box ) );

      DA.SetDataList( 9, placed );
    }

    /// <summary>
    /// Says what fell out of the arrangement, that some panels had an arc fitted through them, and where
    /// the sheet came out wider or taller than the boundary.
    /// </summary>
    void Report( int missed, int fitted, Sheet sheet, int given, Rectangle3d boundary, string unit )
    {
      if ( missed > 0 )
      {
        AddRuntimeMessage( GH_RuntimeMessageLevel.Warning,
          missed + " of " + given + " could not be measured as a panel and were left out. " +
          "Meshes and points have no foot to measure; nor does a brep with nothing level along its bottom." );
      }

      if ( fitted > 0 )
      {
        AddRuntimeMessage( GH_RuntimeMessageLevel.Remark,
          fitted + ( fitted == 1 ? " panel is" : " panels are" ) +
          " neither an arc nor straight, so the radius shown for them is that of an arc fitted through them." +
          " Worth a look if the number is larger than you expected." );
      }

      // The tolerance scales with the text height. With text 10, the sheet may overrun by up to
      // 0.01 before the report warns.
      double tolerance = sheet.Text * 0.001;

      string suffix = string.IsNullOrEmpty( unit ) ? string.Empty : " " + unit;

      if ( sheet.Width > boundary.Width + tolerance )
      {
        AddRuntimeMessage( GH_RuntimeMessageLevel.Warning,
          "At full size the sheet is " + Spread.Say( sheet.Width ) + suffix + " wide and the boundary " +
          Spread.Say( boundary.Width ) + suffix + ": a band will not go any narrower than its longest panel or its " +
          "heading. It runs past the right-hand edge - widen the boundary." );
      }

      if ( sheet.Height > boundary.Height + tolerance )
      {
        AddRuntimeMessage( GH_RuntimeMessageLevel.Remark,
          "A row of panels is deeper than a whole page, so it runs past the bottom of its page: " +
          Spread.Say( sheet.Height ) + suffix + " against a page " + Spread.Say( boundary.Height ) + suffix + " " +
          "tall. A taller page brings it back inside." );
      }
    }

    /// <summary>
    /// The geometry a panel came as, the attributes of the object it came from where it came from one,
    /// and the user text it carried.
    /// </summary>
    static GeometryBase Open( IGH_Goo goo, out ObjectAttributes attributes, out Dictionary<string, string> said )
    {
      GeometryBase item = Provenance.Open( goo, out attributes, out _ );

      //  Attributes and geometry carry their own user text, and both are read - a panel tagged
      //  in Rhino and one tagged upstream both mean what they say. Where both say something, the
      //  attributes' own takes the lead.
      //
      said = Speech( attributes?.GetUserStrings() );
      if ( item == null )
        return null;

      Dictionary<string, string> onGeometry = Speech( item.GetUserStrings() );

      if ( onGeometry == null )
        return item;
      if ( said == null )
      {
        said = onGeometry;
        return item;
      }

      // The attribute text was copied in first, so it wins: a key is taken from the geometry only
      // when the attributes do not have it. The dictionary ignores case, so "Location" and
      // "location" count as one key.
      foreach ( var pair in onGeometry )
        if ( !said.ContainsKey( pair.Key ) )
          said[ pair.Key ] = pair.Value;

      return item;
    }

    /// <summary>
    /// What a set of user strings has to say, as a dictionary - or nothing worth asking of it.
    /// </summary>
    static Dictionary<string, string> Speech( System.Collections.Specialized.NameValueCollection strings )
    {
      if ( strings == null || strings.Count == 0 )
        return null;

      // Keys are compared ignoring case, so a panel key match does not depend on how the user
      // typed it.
      var found = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
      foreach ( string name in strings.AllKeys )
      {
        if ( !string.IsNullOrEmpty( name ) )
          found[ name ] = strings[ name ];
      }

      return found.Count > 0 ? found : null;
    }

          /// <summary>
    /// What a panel says about itself - the value of every key asked about, in the order asked.
    /// Empty where it says nothing: a panel is not given a value it does not have.
    /// </summary>
    static string[] Values( Dictionary<string, string> said, List<string> keys )
    {
      if ( keys.Count == 0 )
        return Array.Empty<string>();

      var values = new string[ keys.Count ];
      for ( int i = 0; i < keys.Count; i++ )
        values[i] = said != null && said.TryGetValue( keys[ i ], out string value )
          ? value ?? string.Empty
          : string.Empty;
      return values;
    }

    /// <summary>
    /// Keys can arrive with spaces around them, so they are trimmed. A blank key says nothing
    /// about the panels and is dropped.
    /// </summary>
    static void Trim( List<string> keys )
    {
      for ( int i = keys.Count - 1 ; i >= 0 ; i-- )
      {
        if ( string.IsNullOrWhiteSpace( keys[ i ] ))
          keys.RemoveAt( i );

        else
          keys[ i ] = keys[ i ].Trim();
      }
    }

    /// <summary>
    /// One colour for each value any panel said, in the order the values are sorted - which is the
    /// order the legend is written in, so the legend reads in step with the arcs. Panels that said
    /// nothing get a colour of their own rather than being lumped with a real value.
    /// </summary>
    static Color[] Inks( Panel[] panels, string[][] said, List<Color> chosen, out List<(string value, Color ink)> legend )
    {
      var inks = new Color[ panels.Length ];
      legend = new List<(string, Color)>();

      //  Sorted in the current culture, ignoring case.
      var values = new SortedSet<string>( StringComparer.CurrentCultureIgnoreCase );

      bool keyed = false;
      bool unsaid = false;

      for ( int i = 0 ; i < panels.Length ; i++ )
      {
        if ( panels[ i ] == null )
          continue;

        // With no key at all, Said is empty, keyed stays false, and every panel gets the fallback
        // colour.
        if ( said[ i ] == null || said[ i ].Length == 0 )
          continue;

        keyed = true;
        string value = said[ i ][ 0 ];

        if ( string.IsNullOrWhiteSpace( value ))
          unsaid = true;
        else
          values.Add( value.Trim() );
      }

      var inkByValue = new Dictionary<string, Color>( StringComparer.CurrentCultureIgnoreCase );
      int slot = 0;
      foreach( string value in values)
      {
        // Chosen colours go first. Past the end of those, the palette starts counting at the
        // current slot, not at zero. With 2 chosen colours, value 2 takes Palette[2], and value 6
        // wraps round to Palette[0].
        Color colour = slot < chosen.Count ? chosen[ slot ] : Palette[ slot % Palette.Length ];
        inkByValue[ value ] = colour;

        legend.Add(( value, colour ));
        slot++;
      }

      // "no value" goes last in the legend, after the sorted values, and it is never given a
      // palette colour.
      if ( unsaid )
        legend.Add(( "no value", Unsaid ));

      Color fallback = chosen.Count > 0 ? chosen[ 0 ] : Palette[ 0 ];

      for ( int i = 0 ; i < panels.Length ; i++ )
      {
        if ( panels[ i ] == null )
          continue;

        if ( !keyed || said[ i ] == null || said[ i ].Length == 0 )
          inks[ i ] = fallback;

        else
        {
          string value = said[ i ][ 0 ];
          // The value is trimmed here the same way it was when added, so this lookup always finds
          // a value that was collected in the first pass.
          inks[ i ] = string.IsNullOrWhiteSpace( value ) ? Unsaid : inkByValue[ value.Trim() ];
        }
      }

      return inks;
    }

    /// <summary>
    /// The name of the document's model unit, or nothing where there is no document or no name.
    /// </summary>
          static string Unit()
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if ( doc == null )
        return null;

      // This can return null, and the report then leaves out the unit suffix.
      string name = doc.GetUnitSystemName( true, false, true, true );
      return !string.IsNullOrWhiteSpace( name ) ? name : null;
    }

          /// <summary>
    /// How many metres one model unit is; millimetres are assumed where there is no document to ask.
    /// </summary>
    static double Metres()
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      if ( doc == null )
        return 0.001;

      double scale = RhinoMath.UnitScale( doc.ModelUnitSystem, UnitSystem.Meters );
      // A scale that is zero, negative or NaN falls back to millimetres, the same as having no
      // document.
      return scale > 0 && !double.IsNaN( scale ) ? scale : 0.001;
    }

    /// <summary>
    /// Keeps what was drawn: the page edges, the bands and cells for the grids, the arcs in their colours,
    /// the dimensions and the lettering - both for drawing and for baking.
    /// </summary>
    void Remember(Sheet sheet, Color[] inks, ObjectAttributes[] sources, Dictionary<string, string>[] speeches, double metres, DimensionStyle parent)
    {
      foreach ( Page page in sheet.Pages )
        _edges.Add( page.Box.ToPolyline() );

      //  Every sheet gets its dimensions from the same two styles, derived from the document's current one.
      //
      DimensionStyle dim = null;
      DimensionStyle text = null;

      // Without a current dimension style, dim and text stay null and no dimensions are made at
      // all.
      if ( parent != null )
        Drafting.Styles( parent, sheet.Figure, metres, _face, out dim, out text );

      foreach ( Band band in sheet.Bands )
      {
        Polyline bandLine = band.Box.ToPolyline();
        _bandLines.Add( bandLine );
        _gridBakes.Add( ( new PolylineCurve( bandLine ), Band: true ) );

        if ( band.Mark.IsValid && !string.IsNullOrEmpty( band.Caption ) )
        {
          _labels.Add( Written( band.Caption, band.Mark, sheet.Heading, TextHorizontalAlignment.Center ) );
          _textBakes.Add( ( band.Caption, band.Mark, sheet.Heading, TextHorizontalAlignment.Center ) );
        }

        foreach ( Cell cell in band.Cells )
        {
          Polyline outline = cell.Box.ToPolyline();
          _cellLines.Add( outline );
          _gridBakes.Add( ( new PolylineCurve( outline ), Band: false ) );

          int slot = cell.Panel.Index;
          // If a panel index falls outside the ink array, the arc is still drawn, in the first
          // palette colour and with nothing carried from its source.
          bool known = slot >= 0 && slot < inks.Length;

          if ( cell.Shape != null )
          {
            // _arcs and _inks are added to in step, so DrawViewportWires can match them up by
            // position.
            Color ink = known ? inks[ slot ] : Palette[ 0 ];
            _arcs.Add( cell.Shape );
            _inks.Add( ink );

            //  What the panel came from and what else it said, held so the
            //  bake carries them without recomputing anything.
            //
            _arcBakes.Add( (cell.Shape, ink, known ? sources[ slot ] : null, known ? speeches[ slot ] : null) );

            //  The dimensions go with the panel; without a parent style there are none.
            //
            if ( parent != null )
              _dims.AddRange( Drafting.For( cell, band.Mark, parent, dim, text ) );
          }

          if ( !string.IsNullOrEmpty( cell.Label ) && cell.Anchor.IsValid )
          {
            _labels.Add( Written( cell.Label, cell.Anchor, sheet.Text, TextHorizontalAlignment.Center ) );
            _textBakes.Add( ( cell.Label, cell.Anchor, sheet.Text, TextHorizontalAlignment.Center ) );
          }
        }
      }
    }

    /// <summary>
    /// The key, under the drawing on each page: what each colour means, as a swatch and its value,
    /// wrapped to the page's width.
    /// </summary>
    void Legend(List<(string value, Color ink)> legend, Sheet sheet, Func<string, double> ruler)
    {
      if ( legend == null || legend.Count == 0 )
        return;

      double height = sheet.Text * LegendSize;
      double swatch = height * 3;

      foreach ( Page page in sheet.Pages )
      {
        Plane plane = page.Box.Plane;
        double left = page.Box.X.Min;
        double right = page.Box.X.Max;

        double along = left;
        // Legend rows start one and a half label heights below the page floor, then drop by 1.8
        // legend heights for each wrap. This must stay in step with Room.
        double down = page.Floor - (sheet.Text * 1.5) - height;

        foreach (( string value, Color ink ) in legend )
        {
          double reach = swatch + height * 0.6 + Words( value, height, ruler );

          // The first entry in a row is never wrapped, even when it is wider than the page, so one
          // overlong value cannot loop endlessly.
          if ( along > left && along + reach > right )
          {
            along = left;
            down -= height * 1.8;
          }

          _keys.Add( (new LineCurve(plane.PointAt(along, down), plane.PointAt(along + swatch, down)), ink) );
          Plane where = new Plane( plane.PointAt(along + swatch + (height * 0.6), down), plane.XAxis, plane.YAxis );

          _labels.Add(Written( value, where, height, TextHorizontalAlignment.Left));
          _textBakes.Add( ( value, where, height, TextHorizontalAlignment.Left ));

          along += reach + (height * 2);
        }
      }
    }

    /// <summary>
    /// How much sheet below the drawing the legend needs, measured the same way it is drawn, so long
    /// legends that wrap to more rows get the room for them.
    /// </summary>
    double Room( List<(string value, Color ink)> legend, double width, double height, Func<string, double> ruler )
    {
      if ( legend == null || legend.Count == 0 )
        return 0;

      double size = height * LegendSize;
      double swatch = size * 3;

      double along = 0;
      int rows = 1;

      foreach ( (string value, Color _) in legend )
      {
        double reach = swatch + size * 0.6 + Words( value, size, ruler );

        // Starting at 0 here corresponds to starting at the left edge in Legend.
        if ( along > 0 && along + reach > width )
        {
          along = 0;
          rows++;
        }

        along += reach + (size * 2);
      }

      // This must use the same wrapping rule and constants as Legend. With a label height of 10, a
      // size of 10 and two rows, it reserves 15 + 15 + 18 = 48.
      return height * 1.5 + (size * 1.5) + ((rows - 1) * size * 1.8);
    }

    double LegendSize
    {
      // A size that is zero or negative falls back to 1, so the legend is the same height as the
      // labels.
      get { return _settings.LegendSize > 0 ? _settings.LegendSize : 1; }
    }

    /// <summary>
    /// How wide a value is written at a given text height: measured with the ruler where there is one,
    /// or estimated from its characters where there is not.
    /// </summary>
    static double Words(string value, double text, Func<string, double> ruler)
    {
      // With no ruler, the width is estimated as 0.7 of the text height per character.
      return ruler == null ? Spread.Across( value, text, Spread.Wide ) : ruler( value ) * text;
    }

    /// <summary>
    /// One line of lettering on the sheet, in the component's own face, on the plane
    /// its caller gave - which is the Mark, the Anchor, and the run of the legend.
    /// </summary>
    Text3d Written(string text, Plane where, double height,
      TextHorizontalAlignment across)
    {
      return new Text3d( text, where, height )
      {
        //  Middle, so the lettering sits centred on the plane it is given.
        FontFace = _face,
        HorizontalAlignment = across,
        VerticalAlignment = TextVerticalAlignment.Middle
      };
    }

    /// <summary>
    /// Drops what the last run drew and starts the totals afresh.
    /// </summary>
    protected override void BeforeSolveInstance()
    {
      base.BeforeSolveInstance();

      // Forget disposes the lettering and dimensions left from the last run before the lists are
      // cleared, so nothing leaks from one run to the next.
      Forget();

      _panels = 0;
      _bands = 0;
      _sheets = 0;

      // Clearing this at the start of each run means the first solve in a run never moves its
      // pages.
      _taken.Clear();
    }

    /// <summary>
    /// Writes the run's totals under the component.
    /// </summary>
    protected override void AfterSolveInstance()
    {
      base.AfterSolveInstance();

      string panels = _panels + ( _panels == 1 ? " panel" : " panels" );

      string band = _bands == 0
        ? string.Empty
        : ", " + _bands + ( _bands == 1 ? " band" : " bands" );

      // The page count is shown only when there is more than one page.
      string pages = _sheets > 1 ? ", " + _sheets + " pages" : string.Empty;

      Message = panels + band + pages;
    }

    /// <summary>
    /// Drops what was drawn, disposing the lettering and the dimensions.
    /// </summary>
    void Forget()
    {
      foreach ( Text3d text in _labels )
        text?.Dispose();
      foreach ( Dimension dimension in _dims )
        dimension?.Dispose();

      _labels.Clear();
      _arcs.Clear();
      _inks.Clear();
      _cellLines.Clear();
      _bandLines.Clear();
      _edges.Clear();
      _dims.Clear();
      _keys.Clear();
      _gridBakes.Clear();
      _arcBakes.Clear();
      _textBakes.Clear();
    }

    /// <summary>
    /// Lets go of what was drawn when the component leaves the document.
    /// </summary>
    public override void RemovedFromDocument( GH_Document document )
    {
      Forget();
      base.RemovedFromDocument( document );
    }

    /// <summary>
    /// What was drawn, brought into the clip: the pages, the legend and the dimensions, so none of it
    /// is cut off by the viewport.
    /// </summary>
    public override BoundingBox ClippingBox
    {
      get
      {
        BoundingBox clip = base.ClippingBox;

        foreach ( Polyline edge in _edges )
          clip.Union( edge.BoundingBox );

        foreach (( Curve shape, Color _ ) in _keys )
        {
          //  Three times its own size, because what was drawn for it goes beyond its ends: a swatch to one
          //  side and the lettering after it. The curve's own length falls short of that.
          //
          BoundingBox box = shape.GetBoundingBox( accurate: true );
          // Inflating by three times the diagonal covers the swatch's lettering, which the curve's
          // own box does not reach.
          box.Inflate( box.Diagonal.Length * 3 );

          clip.Union( box );
        }

        foreach ( Dimension dimension in _dims )
          clip.Union( dimension.GetBoundingBox( accurate: true ) );

        return clip;
      }
    }

    /// <summary>
    /// What was drawn: the pages, the grids, the dimensions, the arcs in their colours, the legend and the
    /// lettering. Switched off, it falls back to the component's own preview.
    /// </summary>
    public override void DrawViewportWires( IGH_PreviewArgs args )
    {
      if ( args == null )
        return;

      if ( !ShowLabels )
      {
        base.DrawViewportWires( args );
        return;
      }

      bool lit = Attributes.Selected;
      Color highlighted = args.WireColour_Selected;

      foreach ( Polyline page in _edges )
        args.Display.DrawDottedPolyline( page, lit ? highlighted : _settings.Grid, false );

      foreach ( Polyline outline in _cellLines )
        args.Display.DrawPolyline( outline, lit ? highlighted : _settings.Grid );

      foreach ( Polyline band in _bandLines )
        args.Display.DrawPolyline( band, lit ? highlighted : _settings.Band );

      foreach ( Dimension dimension in _dims )
        args.Display.DrawAnnotation( dimension, lit ? highlighted : _settings.Dimension );

      for ( int i = 0; i < _arcs.Count; i++ )
      {
        //  Each arc in its own colour; while the component is selected it all goes
        //  the selection colour.
        args.Display.DrawCurve( _arcs[ i ], lit ? highlighted : _inks[ i ], thickness: 2 );
      }

      foreach (( Curve shape, Color ink ) in _keys )
        args.Display.DrawCurve( shape, lit ? highlighted : ink, thickness: 3 );

      Color colour = lit ? highlighted : _settings.Text;
      foreach ( Text3d text in _labels )
        args.Display.Draw3dText( text, colour );
    }

    /// <summary>
    /// Bakeable once there are arcs to bake.
    /// </summary>
    public override bool IsBakeCapable => _arcBakes.Count > 0;

    /// <summary>
    /// Hands over to the attribute overload with no attributes, which creates default attributes.
    /// </summary>
    public override void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids)
    {
      BakeGeometry(doc, null, obj_ids);
    }

    /// <summary>
    /// Puts the sheet into the document: the grids, the dimensions, the arcs with their source objects'
    /// attributes and user text where they carried any, the legend's swatches and the lettering, each in its colour.
    ///
    /// Read off what the last solve held rather than recomputed, so what is baked cannot differ from what was drawn.
    /// </summary>
    public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
    {
      if (doc == null || obj_ids == null)
        return;

      //  Every object copies the attributes handed in, then takes its own identity and colour.
      ObjectAttributes Fresh()
      {
        // The handed-in attributes are duplicated, so each baked object gets its own copy rather
        // than sharing the caller's instance. Clearing ObjectId lets the document assign a new
        // one.
        ObjectAttributes next = att?.Duplicate() ?? doc.CreateDefaultAttributes();
        next.ObjectId = Guid.Empty;

        return next;
      }

      foreach (( Curve curve, bool band ) in _gridBakes)
      {
        Keep( obj_ids, doc.Objects.AddCurve( curve, Painted( Fresh(), band ? _settings.Band : _settings.Grid ) ) );
      }

      foreach (Dimension dimension in _dims)
      {
        var attributes = Painted( Fresh(), _settings.Dimension );

        Guid id;
        // Each dimension type goes to its own Add overload, and any other type falls to the
        // general Add.
        switch (dimension)
        {
          case RadialDimension radial:
            id = doc.Objects.AddRadialDimension( radial, attributes );
            break;
          case AngularDimension angular:
            id = doc.Objects.AddAngularDimension( angular, attributes );
            break;
          case LinearDimension linear:
            id = doc.Objects.AddLinearDimension( linear, attributes );
            break;
          default:
            id = doc.Objects.Add( dimension, attributes );
            break;
        }

        Keep( obj_ids, id );
      }

      foreach (( Curve shape, Color ink, ObjectAttributes source, Dictionary<string, string> speech ) in _arcBakes)
      {
        ObjectAttributes attrs = Fresh();
        if (source != null)
        {
          // Where a source object is known, its attributes replace the handed-in ones entirely, so
          // layer and other settings come from the source. It is removed from its groups so the
          // bake does not join the source's groups.
          attrs = source.Duplicate();
          attrs.ObjectId = Guid.Empty;
          attrs.RemoveFromAllGroups();
        }

        if (speech != null)
        {
          // The merged user text is written back on top, so the baked arc carries both the
          // attribute text and the geometry text.
          foreach (var pair in speech)
            attrs.SetUserString( pair.Key, pair.Value );
        }

        Keep( obj_ids, doc.Objects.AddCurve( shape, Painted( attrs, ink ) ) );

      }

      foreach (( Curve shape, Color ink ) in _keys)
        Keep( obj_ids, doc.Objects.AddCurve( shape, Painted( Fresh(), ink ) ));

      //  The component's own face, height and alignment, over the document's current dimension style.
      //
      DimensionStyle current = doc.DimStyles.Current;
      foreach ((string text, Plane location, double height, TextHorizontalAlignment across) in _textBakes)
      {
        TextEntity label = TextEntity.Create( text, location, current, false, 0, 0 );
        if (label == null)
          continue;

        label.TextHeight = height;
        // Scale 1 keeps the height as given in model units, since the sheet is drawn full size.
        label.DimensionScale = 1.0;
        label.Font = new Rhino.DocObjects.Font( _face );
        label.TextHorizontalAlignment = across;

        //  Middle, for the same reason Written gives.
        label.TextVerticalAlignment = TextVerticalAlignment.Middle;

        Keep( obj_ids, doc.Objects.AddText( label, Painted( Fresh(), _settings.Text ) ) );
      }
    }

    static ObjectAttributes Painted( ObjectAttributes attributes, Color ink )
    {
      attributes.ColorSource = ObjectColorSource.ColorFromObject;
      attributes.ObjectColor = ink;
      return attributes;
    }

    /// <summary>
    /// An empty id means the add failed, and it is left out of the list reported back.
    /// </summary>
    static void Keep( List<Guid> ids, Guid id ) { if ( id != Guid.Empty ) ids.Add( id ); }

    #region Menu

    protected override void AppendAdditionalComponentMenuItems( ToolStripDropDown menu )
    {
      base.AppendAdditionalComponentMenuItems( menu );

      Menu_AppendItem( menu, "Sheet settings...", OnSettingsClicked ).ToolTipText =
        "Typeface, the sizes of the headings, dimensions and legend, the room inside each cell, and the colours.";

      Menu_AppendItem( menu, "Draw the sheet in the viewport", OnLabelsClicked, true, _showLabels ).ToolTipText =
        "The sheet as it will look, in the colours chosen under Sheet settings.";

      Menu_AppendItem( menu, "Flattest first", OnOrderClicked, true, _largestFirst ).ToolTipText =
        "Runs the sheet from the largest radius down to the smallest instead of up from it.";
    }

    /// <summary>
    /// Offers the sheet settings to the user, with the document's current dimension style's face
    /// to hand, and applies what was chosen on OK.
    /// </summary>
    void OnSettingsClicked( object sender, EventArgs e )
    {
      string documentFace = RhinoDoc.ActiveDoc?.DimStyles.Current?.Font?.FamilyName;

      using var form = new SpreadSettingsForm( _settings, documentFace );
      if ( form.ShowDialog( Grasshopper.Instances.DocumentEditor ) != DialogResult.OK )
        return;

      Apply( form.Settings, form.Everyone, form.Keep );
    }

    /// <summary>
    /// Applies the chosen sheet settings to this component - or to every one in the document - as one
    /// undo record and one new solution, and remembers them for new components when asked.
    /// </summary>
    internal void Apply( SpreadSettings chosen, bool everyone, bool keep )
    {
      if ( chosen == null )
        return;

      GH_Document document = OnPingDocument();

      //  This component first, then every other one in the document when asked.
      var others = new List<SpreadComponent>{ this };
      // This component goes first in the list, so it is always included, even with no document.
      if ( everyone && document != null )
      {
        foreach ( IGH_DocumentObject found in document.Objects )
        {
          if ( found is SpreadComponent other && !ReferenceEquals( other, this ) )
            others.Add( other );
        }
      }

      if ( document != null )
      {
        var before = new List<IGH_UndoAction>( others.Count );
        foreach ( SpreadComponent other in others )
          before.Add( new GH_GenericObjectAction( other ) );

        // One undo record covers every component changed, so a single undo reverts them all.
        document.UndoServer.PushUndoRecord( new GH_UndoRecord( "Sheet settings", before ) );
      }

      foreach ( SpreadComponent other in others )
      {
        // Each component gets its own copy, so changing one afterwards does not change the others.
        other._settings = chosen.Copy();
        // Expiring without recompute, then one NewSolution, gives a single solve for the lot
        // instead of one per component.
        other.ExpireSolution( recompute: false );
      }

      if ( keep )
        chosen.Remember();

      if ( document != null )
        document.NewSolution( expireAllObjects: false );
      else
        ExpireSolution( true );

    }

    void OnLabelsClicked( object sender, EventArgs e )
    {
      RecordUndoEvent("Draw the sheet in the viewport");
      _showLabels = !_showLabels;
      ExpireSolution( true );
    }

    void OnOrderClicked( object sender, EventArgs e )
    {
      RecordUndoEvent("Flattest first");
      _largestFirst = !_largestFirst;
      ExpireSolution( true );
    }
    #endregion

    #region Serialisation

    /// <summary>
    /// Writes the two switches and the sheet settings to the file, then the component's own state.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
      if (writer == null)
        throw new ArgumentNullException(nameof(writer));

      writer.SetBoolean( "ShowLabels", _showLabels);
      writer.SetBoolean( "LargestFirst", _largestFirst );
      _settings.Write( writer );

      return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
      if (reader == null)
        throw new ArgumentNullException(nameof(reader));

      bool label = true, largest = false;

      reader.TryGetBoolean( "ShowLabels", ref label );
      reader.TryGetBoolean( "LargestFirst", ref largest );

      _showLabels = label;
      _largestFirst = largest;

      // Settings missing from the file keep the remembered defaults rather than the type's own
      // defaults.
      _settings = SpreadSettings.Remembered();
      _settings.Read( reader );

      // The base reads the parameters here, which may restore an item-access boundary; that is
      // reset to list right after.
      bool read = base.Read( reader);

      //  The boundary always takes a list of pages, whatever the file said.
      //
      if ( Params.Input.Count > 0 )
        Params.Input[ 0 ].Access = GH_ParamAccess.list;

      return read;
    }
  #endregion

}
}
