/*
 * Holds the options and results of a layout: Spread.Arrange reads a SpreadOptions and fills a
 * Sheet with Bands of placed Cells, plus one Page per rectangle it uses.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace FacadeTools.Core
{
    /// <summary>
    /// How the sheet is laid out: text sizes, spacing, padding and units.
    /// </summary>
    public sealed class SpreadOptions
    {
        /// <summary>
        /// When positive, the fixed width of each band's bin; otherwise a tidy sixth of the values'
        /// span is used.
        /// </summary>
        public double Range { get; set; }
        /// <summary>
        /// When positive, the text height; otherwise it comes from the lower-quartile panel length
        /// divided by twelve.
        /// </summary>
        public double Text { get; set; }
        public double ToMetres { get; set; } = 0.001;
        public double HeadingSize { get; set; } = 2.0;
        public double FigureSize { get; set; } = 1.0;
        /// <summary>
        /// Gutter between bands, with cells using half of it; zero or less falls back to text
        /// height times 0.8.
        /// </summary>
        public double Gap { get; set; }
        public double CharacterWidth { get; set; } = 0.7;
        public double LineSpacing { get; set; } = 1.6;
        public double PadTop { get; set; } = 0.3;
        public double PadBottom { get; set; } = 0.3;
        public double PadLeft { get; set; } = 0.3;
        public double PadRight { get; set; } = 0.3;
        public double LabelGap { get; set; } = 0.5;
        public bool LargestFirst { get; set; }
        public string? Unit { get; set; }
        /// <summary>
        /// Width of a string per unit of text height; when null, each character counts as
        /// CharacterWidth.
        /// </summary>
        public System.Func<string, double>? Measure { get; set; }

        /// <summary>
        /// Given the text height, the room kept free at each page foot; negative, NaN or infinite
        /// results become zero.
        /// </summary>
        public System.Func<double, double>? Footer { get; set; }
    }

    /// <summary>
    /// A panel with a place on the sheet.
    /// </summary>
    public sealed class Cell
    {
        public Panel? Panel { get; set; }

        public Rectangle3d Box { get; set; }
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// The plane is unset for an empty slot.
        /// </summary>
        public Plane Anchor { get; set; } = Plane.Unset;
        public Curve? Shape { get; set; }

        /// <summary>
        /// Set only for curved figures, below the arc.
        /// </summary>
        public Point3d Knee { get; set; } = Point3d.Unset;

        public Point3d Reach { get; set; } = Point3d.Unset;
    }

    public sealed class Band
    {
        /// <summary>
        /// Bin bounds in radius or length; left at zero for the flat group.
        /// </summary>
        public double Low { get; set; }
        public double High { get; set; }
        public bool Flat { get; set; }
        public Rectangle3d Box { get; set; }
        public List<Cell> Cells { get; } = new List<Cell>();
        internal List<Panel> Members { get; } = new List<Panel>();

        public string Caption { get; set; } = string.Empty;

        public Plane Mark { get; set; } = Plane.Unset;
    }

    public sealed class Sheet
    {
        public double Text { get; set; }

        public double Heading { get; set; }

        public double Figure { get; set; }
        public double Range { get; set; }
        /// <summary>
        /// True when any panel is curved, so bands bin by radius.
        /// </summary>
        public bool ByRadius { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public List<Band> Bands { get; } = new List<Band>();
        public List<Page> Pages { get; } = new List<Page>();
    }

    public sealed class Page
    {
        public Rectangle3d Box { get; set; }

        /// <summary>
        /// Where laid content ends in the page plane.
        /// </summary>
        public double Floor { get; set; }
    }
}
