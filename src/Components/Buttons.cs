/*
 * Draws small switch tiles for the show controls with System.Drawing. Draw chooses the fill and
 * edge colours from the on state and passes them to Capsule, which fills and outlines a rounded
 * path built by Rounded. Draw then calls the supplied mark delegate on top, with white ink when on
 * and OffInk when off. The *Mark methods all match that delegate's signature, so any of them can
 * be passed as mark. Blend and Shade derive the locked and edge tones from the base colours.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FacadeTools.Components
{
    /// <summary>
    /// Draws the shared switch glyph for the show controls: a tile carrying an iconic mark,
    /// greyed when off. Plain System.Drawing, no asset files. Each component
    /// supplies its own mark drawn into the box.
    /// </summary>
    internal static class Buttons
    {
        /// <summary>Tile height.</summary>
        public const int Height = 20;
        public const int Gap = 2;

        /// <summary>
        /// The show-button colour for each kind of geometry a component draws.
        /// </summary>
        public static readonly Color Planes = Color.FromArgb(255, 196, 62, 186);
        public static readonly Color Dimension = Color.FromArgb(255, 228, 118, 46);
        public static readonly Color Arrows = Color.FromArgb(255, 52, 130, 214);
        public static readonly Color Graph = Color.FromArgb(255, 23, 162, 162);

        /// <summary>
        /// The axis colours: red, green and blue for X, Y and Z.
        /// </summary>
        public static readonly Color AxisX = Color.FromArgb(255, 219, 61, 61);
        public static readonly Color AxisY = Color.FromArgb(255, 61, 166, 61);
        public static readonly Color AxisZ = Color.FromArgb(255, 61, 116, 219);
        /// <summary>
        /// Fill of a tile that is off; OffInk serves as both the edge and the mark colour in that
        /// state.
        /// </summary>
        public static readonly Color Off = Color.FromArgb(255, 233, 233, 231);
        public static readonly Color OffInk = Color.FromArgb(255, 110, 110, 112);

        /// <summary>Draws a switch: graphics is the target, where the tile rectangle, colour/on the
        /// switch, selected/locked the canvas state, mark null for a component with no mark to draw.</summary>
        public static void Draw(Graphics graphics, RectangleF where, Color colour, bool on, bool selected, bool locked, Action<Graphics, RectangleF, Color> mark)
        {
            // Nothing is drawn for a missing target or an empty tile rectangle, and the mark is
            // not called either.
            if (graphics == null || where.IsEmpty) { return; }
            // When on, the edge is the fill shaded to 70 percent. For Planes (196, 62, 186) that
            // gives (137, 43, 130), because each channel is truncated.
            Capsule(graphics, where, on ? colour : Off, on ? Shade(colour, 0.7) : OffInk, selected, locked);
            if (mark != null)
            {
                // The mark gets the whole tile rectangle, not an inset one, so each mark centres
                // itself and keeps its own padding.
                mark(graphics, where, on ? Color.White : OffInk);
            }
        }

        /// <summary>
        /// A locked tile has its fill washed halfway to white, so Planes becomes (225, 158, 220). A
        /// selected tile gets a white outline at 1.4 px in place of the edge colour.
        /// </summary>
        public static void Capsule(Graphics graphics, RectangleF where, Color fill, Color edge, bool selected, bool locked)
        {
            if (where.IsEmpty) { return; }
            // The path from Rounded, the brush and the pen are all disposed here, since Rounded
            // hands ownership of its new path to the caller.
            using (GraphicsPath path = Rounded(where, 3f))
            using (SolidBrush brush = new SolidBrush(locked ? Blend(fill, Color.White, 0.5) : fill))
            {
                graphics.FillPath(brush, path);
                using (Pen pen = new Pen(selected ? Color.White : edge, selected ? 1.4f : 1f))
                {
                    graphics.DrawPath(pen, path);
                }
            }
        }

        public static GraphicsPath Rounded(RectangleF r, float radius)
        {
            // d is the corner diameter. The radius is capped at half the shorter side so opposite
            // arcs never overlap: a 20 px high tile with radius 3 gives d = 6, and a 4 px high one
            // gives d = 4.
            float d = Math.Min(radius, Math.Min(r.Width, r.Height) / 2f) * 2f;
            GraphicsPath path = new GraphicsPath();
            // Corners under half a pixel across are not worth arcs, so a plain rectangle is
            // returned.
            if (d <= 0.5f) { path.AddRectangle(r); return path; }
            // The four quarter arcs run clockwise from the top-left corner. GraphicsPath joins
            // consecutive arcs with straight edges, and CloseFigure adds the last left side.
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Centres text in box in a 7 pt bold generic sans-serif, creating and disposing the font,
        /// brush and format on each call.
        /// </summary>
        public static void Letter(Graphics graphics, RectangleF box, string text, Color ink)
        {
            using (Font font = new Font(FontFamily.GenericSansSerif, 7f, FontStyle.Bold, GraphicsUnit.Point))
            using (SolidBrush brush = new SolidBrush(ink))
            using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.DrawString(text, font, brush, box, centre);
            }
        }

        /// <summary>
        /// Mixes each channel linearly, so towardsB 0 returns a's channels and 1 returns b's. Alpha
        /// is always set opaque and fractions are truncated.
        /// </summary>
        public static Color Blend(Color a, Color b, double towardsB)
        {
            return Color.FromArgb(255,
                (int)(a.R * (1 - towardsB) + b.R * towardsB),
                (int)(a.G * (1 - towardsB) + b.G * towardsB),
                (int)(a.B * (1 - towardsB) + b.B * towardsB));
        }

        public static Color Shade(Color colour, double by)
        {
            // Scales each channel by the factor and truncates, with alpha forced opaque. Below 1
            // this darkens.
            return Color.FromArgb(255, (int)(colour.R * by), (int)(colour.G * by), (int)(colour.B * by));
        }

        /// <summary>Three dashed vertical lines — planes.</summary>
        public static void PlanesMark(Graphics graphics, RectangleF box, Color ink)
        {
            float cy = box.Y + box.Height / 2f;
            // Half the dash height, at most 5 and shorter in low boxes: a 20 px box gives 5, a 12
            // px box gives 3.
            float h = Math.Min(5f, box.Height / 2f - 3f);
            using (Pen pen = new Pen(ink, 1.4f) { DashStyle = DashStyle.Dash })
            {
                for (int k = -1; k <= 1; k++)
                {
                    // k runs -1, 0, 1, so there are three lines: one on the centre and one 4 px to
                    // each side.
                    float x = box.X + box.Width / 2f + k * 4f;
                    graphics.DrawLine(pen, x, cy - h, x, cy + h);
                }
            }
        }

        /// <summary>A horizontal line with perpendicular end ticks and arrowheads — linear dimensions.</summary>
        public static void LengthMark(Graphics graphics, RectangleF box, Color ink)
        {
            float cy = box.Y + box.Height / 2f;
            // The line is inset 4 px from each side, leaving room inside the tile's rounded
            // corners.
            float left = box.X + 4f;
            float right = box.Right - 4f;
            using (Pen pen = new Pen(ink, 1.3f))
            using (Pen arrow = new Pen(ink, 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                graphics.DrawLine(pen, left, cy, right, cy);
                // End ticks stand 3 px above and below the line.
                graphics.DrawLine(pen, left, cy - 3f, left, cy + 3f);
                graphics.DrawLine(pen, right, cy - 3f, right, cy + 3f);
                // Each arrowhead is a chevron whose point sits on the line end and whose arms go 3
                // px back inward, so the two heads point outward.
                graphics.DrawLines(arrow, new PointF[] { new PointF(left + 3f, cy - 2.4f), new PointF(left, cy), new PointF(left + 3f, cy + 2.4f) });
                graphics.DrawLines(arrow, new PointF[] { new PointF(right - 3f, cy - 2.4f), new PointF(right, cy), new PointF(right - 3f, cy + 2.4f) });
            }
        }

        /// <summary>An eye with a pupil.</summary>
        public static void EyeMark(Graphics graphics, RectangleF box, Color ink)
        {
            float cx = box.X + box.Width / 2f;
            float cy = box.Y + box.Height / 2f;
            // Half the eye's width, capped at 7 px and narrowed in tight boxes: a 20 px wide box
            // gives 7.
            float w = Math.Min(7f, box.Width / 2f - 2f);
            using (Pen pen = new Pen(ink, 1.3f))
            using (GraphicsPath lids = new GraphicsPath())
            {
                // Two cubic curves run corner to corner, the upper lid bulging up through control
                // points 4.4 px above and the lower returning below.
                lids.AddBezier(cx - w, cy, cx - w * 0.4f, cy - 4.4f, cx + w * 0.4f, cy - 4.4f, cx + w, cy);
                lids.AddBezier(cx + w, cy, cx + w * 0.4f, cy + 4.4f, cx - w * 0.4f, cy + 4.4f, cx - w, cy);
                graphics.DrawPath(pen, lids);
                using (SolidBrush brush = new SolidBrush(ink))
                {
                    // The pupil is a filled 3.4 px disc centred in the box.
                    graphics.FillEllipse(brush, cx - 1.7f, cy - 1.7f, 3.4f, 3.4f);
                }
            }
        }

        /// <summary>Two parallel lines with arrowheads.</summary>
        public static void AlongMark(Graphics graphics, RectangleF box, Color ink)
        {
            float cx = box.X + box.Width / 2f;
            float cy = box.Y + box.Height / 2f;
            float w = Math.Min(7f, box.Width / 2f - 2f);
            using (Pen pen = new Pen(ink, 1.3f) { StartCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                for (int k = -1; k <= 1; k += 2)
                {
                    float y = cy + k * 3f;
                    graphics.DrawLine(pen, cx - w, y, cx + w, y);
                    // The arrowhead sits on each line's right end, so both arrows point right.
                    graphics.DrawLines(pen, new PointF[] { new PointF(cx + w - 3f, y - 2.4f), new PointF(cx + w, y), new PointF(cx + w - 3f, y + 2.4f) });
                }
            }
        }

        /// <summary>A ring with a break and a head.</summary>
        public static void AroundMark(Graphics graphics, RectangleF box, Color ink)
        {
            float cx = box.X + box.Width / 2f;
            float cy = box.Y + box.Height / 2f;
            // The ring radius is capped at 5.5 px and shrinks in small boxes, keeping 2 px clear
            // of the edge.
            float r = Math.Min(5.5f, Math.Min(box.Width, box.Height) / 2f - 2f);
            using (Pen pen = new Pen(ink, 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                // GDI+ angles run clockwise from the positive x axis. Starting at 40 degrees and
                // sweeping 280 therefore leaves an 80 degree break on the right.
                graphics.DrawArc(pen, cx - r, cy - r, r * 2f, r * 2f, 40f, 280f);
                double a = Math.PI * 40.0 / 180.0;
                // The head goes on the arc's start point at 40 degrees, below and to the right of
                // the centre, in screen coordinates.
                PointF tip = new PointF(cx + (float)(r * Math.Cos(a)), cy + (float)(r * Math.Sin(a)));
                graphics.DrawLines(pen, new PointF[] { new PointF(tip.X - 3.6f, tip.Y - 1.2f), tip, new PointF(tip.X + 0.6f, tip.Y - 3.8f) });
            }
        }

        /// <summary>A rising curve with upright ticks along it, tallest in the middle.</summary>
        public static void CombMark(Graphics graphics, RectangleF box, Color ink)
        {
            float cx = box.X + box.Width / 2f;
            float cy = box.Y + box.Height / 2f;
            float w = Math.Min(7f, box.Width / 2f - 2f);
            using (Pen pen = new Pen(ink, 1.3f))
            using (GraphicsPath strand = new GraphicsPath())
            {
                // The curve runs from 3 px below the centre on the left to 1 px above it on the
                // right, so it rises 4 px across the mark.
                strand.AddBezier(cx - w, cy + 3f, cx - w * 0.3f, cy + 3f, cx - w * 0.3f, cy - 1f, cx + w, cy - 1f);
                graphics.DrawPath(pen, strand);
                using (Pen inner = new Pen(ink, 1f))
                {
                    for (int k = 0; k <= 4; k++)
                    {
                        // Five ticks at t = 0, 0.25, 0.5, 0.75 and 1. x and y step evenly along
                        // the line between the curve's two end points.
                        float t = k / 4f;
                        float x = cx - w + t * 2f * w;
                        float y = cy + 3f - t * 4f;
                        // s = 4 sin(pi t) gives 0, 2.83, 4, 2.83, 0. With the extra pixel, the end
                        // ticks are 1 px tall and the middle one 5 px.
                        float s = 4f * (float)Math.Sin(t * Math.PI);
                        graphics.DrawLine(inner, x, y, x, y - s - 1f);
                    }
                }
            }
        }
    }
}
