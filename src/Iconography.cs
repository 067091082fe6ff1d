/*
 * Paints the assembly's 24-pixel icons with System.Drawing. Each drawn icon property hands a
 * painting lambda to Draw, which makes a new transparent, anti-aliased bitmap on every read. The
 * helpers Rect, Dot and Runner give one shared look: a solid fill outlined in a darker shade from
 * Edge, or a round-capped line ending in a chevron. Brand alone keeps its bitmap in a field,
 * holding an embedded image once one has loaded and otherwise handing back a newly drawn Assembly
 * icon.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FacadeTools;

/// <summary>
/// The 24 px icons, drawn in code as System.Drawing bitmaps.
/// </summary>
internal static class Iconography
{
    /// <summary>
    /// Every coordinate below is in pixels on this square canvas.
    /// </summary>
    const int Size = 24;
    static readonly Color Glass = Color.FromArgb(255, 23, 162, 162);
    static readonly Color Frame = Color.FromArgb(255, 139, 92, 246);
    static readonly Color Cut = Color.FromArgb(255, 228, 87, 46);
    static readonly Color Arrow = Color.FromArgb(255, 52, 130, 214);

    /// <summary>
    /// Holds only an image loaded from the resource; the drawn fallback is never stored here, so a
    /// failed load is tried again on the next read.
    /// </summary>
    static Bitmap _brand;

    /// <summary>
    /// Scales each channel to 62 percent and keeps alpha opaque; Glass (23, 162, 162) gives (14,
    /// 100, 100).
    /// </summary>
    static Color Edge(Color fill) => Color.FromArgb(255, (int)(fill.R * 0.62), (int)(fill.G * 0.62), (int)(fill.B * 0.62));

    /// <summary>
    /// The caller owns the returned bitmap; only the Graphics is disposed here.
    /// </summary>
    static Bitmap Draw(System.Action<Graphics> paint)
    {
        var bitmap = new Bitmap(Size, Size);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            paint(g);
        }
        return bitmap;
    }

    static void Rect(Graphics g, float x, float y, float w, float h, Color fill)
    {
        // Empty or negative sizes are skipped rather than drawn.
        if (w <= 0 || h <= 0) return;
        using var brush = new SolidBrush(fill);
        g.FillRectangle(brush, x, y, w, h);
        using var pen = new Pen(Edge(fill), 1f) { LineJoin = LineJoin.Round };
        // The outline is drawn after the fill so the darker edge sits on top of it.
        g.DrawRectangle(pen, x, y, w, h);
    }

    public static Bitmap Stretch => Draw(g =>
    {
        // The anchor stays; the part beyond the dashed seam takes the move.
        Rect(g, 2.5f, 6f, 8f, 12f, Glass);
        using (var pen = new Pen(Frame, 1.4f) { DashStyle = DashStyle.Dash })
            g.DrawRectangle(pen, 13.5f, 6f, 7.5f, 12f);
        // The dash-dot seam at x = 11.8 falls in the 3 px gap between the solid block ending at
        // 10.5 and the dashed outline starting at 13.5.
        using (var pen = new Pen(Cut, 1.6f) { DashStyle = DashStyle.DashDot, StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(pen, 11.8f, 1.5f, 11.8f, 22.5f);
        using (var pen = new Pen(Arrow, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            g.DrawLine(pen, 14.5f, 12f, 20.5f, 12f);
            // These three points form the arrowhead around the shaft's end at (20.5, 12).
            g.DrawLines(pen, new[] { new PointF(18f, 9.5f), new PointF(20.7f, 12f), new PointF(18f, 14.5f) });
        }
    });

    public static Bitmap Inflection => Draw(g =>
    {
        // DrawBeziers takes a start point then three points per segment, so these seven points
        // make two cubic segments joined at (12, 12), where the dot is placed.
        using (var pen = new Pen(Frame, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawBeziers(pen, new[] { new PointF(4f, 20.5f), new PointF(4f, 13f), new PointF(12f, 17f), new PointF(12f, 12f), new PointF(12f, 7f), new PointF(20f, 11f), new PointF(20f, 3.5f) });
        Dot(g, 12f, 12f, 3f, Cut);
    });

    /// <summary>
    /// Fills a circle of radius r centred on (cx, cy) and outlines it with Edge, as Rect does for
    /// rectangles.
    /// </summary>
    static void Dot(Graphics g, float cx, float cy, float r, Color fill)
    {
        using var brush = new SolidBrush(fill);
        g.FillEllipse(brush, cx - r, cy - r, r * 2, r * 2);
        using var pen = new Pen(Edge(fill), 1f);
        g.DrawEllipse(pen, cx - r, cy - r, r * 2, r * 2);
    }

    public static Bitmap Unify => Draw(g =>
    {
        Runner(g, 3f, 6f, 21f, 6f, Frame);
        Runner(g, 3f, 12f, 21f, 12f, Frame);
        Runner(g, 21f, 18f, 3f, 18f, Cut);
    });

    static void Runner(Graphics g, float x0, float y0, float x1, float y1, Color colour)
    {
        using var pen = new Pen(colour, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLine(pen, x0, y0, x1, y1);
        // tip points the chevron back along the line, -4 when the runner heads right and +4
        // otherwise, so the runner drawn from 21 to 3 gets its head at the left end.
        float tip = x1 > x0 ? -4f : 4f;
        g.DrawLines(pen, new[] { new PointF(x1 + tip, y1 - 3f), new PointF(x1, y1), new PointF(x1 + tip, y1 + 3f) });
    }

    public static Bitmap Tag => Draw(g =>
    {
        using (var pen = new Pen(Glass, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(pen, 2.5f, 19.5f, 21.5f, 19.5f);
        // The leader joins the dot at (8.5, 9.5) to the baseline at y = 19.5.
        using (var pen = new Pen(Edge(Glass), 1.2f))
            g.DrawLine(pen, 8.5f, 9.5f, 13.5f, 19.5f);
        Dot(g, 8.5f, 9.5f, 2f, Cut);
        Rect(g, 9f, 2.5f, 12f, 6f, Frame);
    });

    public static Bitmap Spread => Draw(g =>
    {
        // These six rectangles tile the square from 2.5 to 21.5 on both axes, sharing edges
        // without overlap.
        Rect(g, 2.5f, 2.5f, 10f, 10f, Glass);
        Rect(g, 12.5f, 2.5f, 9f, 5.5f, Frame);
        Rect(g, 12.5f, 8f, 9f, 4.5f, Cut);
        Rect(g, 2.5f, 12.5f, 6.5f, 9f, Cut);
        Rect(g, 9f, 12.5f, 6.5f, 9f, Frame);
        Rect(g, 15.5f, 12.5f, 6f, 9f, Glass);
    });

    public static Bitmap Histogram => Draw(g =>
    {
        float[] bars = { 4f, 9f, 15f, 12f, 7f, 4f };
        for (int i = 0; i < bars.Length; i++)
            Rect(g, 3f + i * 3f, 21.5f - bars[i], 3f, bars[i], Glass);
        using (var pen = new Pen(Cut, 1.4f) { DashStyle = DashStyle.Dot })
        {
            g.DrawLine(pen, 6f, 1.5f, 6f, 22.5f);
            g.DrawLine(pen, 18f, 1.5f, 18f, 22.5f);
        }
    });

    public static Bitmap ArcFit => Draw(g =>
    {
        var curve = new[] { new PointF(2f, 17f), new PointF(6f, 5f), new PointF(10f, 5f), new PointF(12f, 12f), new PointF(14f, 19f), new PointF(19f, 19f), new PointF(22f, 7f) };
        // The dashed grey Bezier is the source curve; the upper half-ellipse over x 2 to 12 and
        // the lower one over 12 to 22 trace it, meeting at y = 12 where the dots sit.
        using (var pen = new Pen(Color.FromArgb(255, 160, 164, 170), 1f) { DashStyle = DashStyle.Dash })
            g.DrawBeziers(pen, curve);
        using (var pen = new Pen(Glass, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawArc(pen, 2f, 3.5f, 10f, 17f, 180f, 180f);
            g.DrawArc(pen, 12f, 3.5f, 10f, 17f, 0f, 180f);
        }
        Dot(g, 2.5f, 12f, 1.8f, Cut);
        Dot(g, 12f, 12f, 1.8f, Cut);
        Dot(g, 21.5f, 12f, 1.8f, Cut);
    });

    /// <summary>
    /// The assembly's own mark: the embedded 24 px bitmap, or the drawn
    /// <see cref="Assembly"/> icon when the resource cannot be read.
    /// </summary>
    public static Bitmap Brand
    {
        get
        {
            // Only a loaded image is served from the cache; otherwise the resources are searched
            // again.
            if (_brand is not null) return _brand;
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string name = null;
                // Names are matched by ending, ignoring case, because manifest resource names
                // usually carry a prefix; the first match wins.
                foreach (var candidate in assembly.GetManifestResourceNames())
                    if (candidate.EndsWith("eumada-24.png", System.StringComparison.OrdinalIgnoreCase))
                    { name = candidate; break; }
                if (name is not null)
                    using (var stream = assembly.GetManifestResourceStream(name))
                    if (stream is not null)
                    {
                        // The bytes are copied out first because a Bitmap made from a stream needs
                        // that stream alive for its whole life, and the resource stream is
                        // disposed here; the copy is left open for the cached bitmap.
                        var buffer = new System.IO.MemoryStream();
                        stream.CopyTo(buffer);
                        buffer.Position = 0;
                        _brand = new Bitmap(buffer);
                    }
            }
            catch (System.Exception e) when (e is not System.OutOfMemoryException) { }
            // Any exception other than OutOfMemoryException, like a missing resource, leaves
            // _brand null and yields a freshly drawn Assembly icon.
            return _brand ?? Assembly;
        }
    }

    /// <summary>
    /// Two glass panes split by a vertical frame line at x = 12.
    /// </summary>
    public static Bitmap Assembly => Draw(g =>
    {
        Rect(g, 2.5f, 3.5f, 8f, 17f, Glass);
        Rect(g, 13.5f, 3.5f, 8f, 17f, Glass);
        using var pen = new Pen(Frame, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, 12f, 2.5f, 12f, 21.5f);
    });
}
