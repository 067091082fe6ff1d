/*
 * Paints a histogram chart into a rectangle. Draw fills and frames the panel, insets a plot area
 * by fixed margins and lets ComputeAxis pick the count-axis scale. It then calls DrawGrid,
 * DrawBars, DrawXAxis and, if enabled, DrawBounds in that order, so bars cover the gridlines and
 * the bound marks and band lie over the bars. The grid and the bars both scale by the same
 * axisMax, so bar tops line up with the labelled gridlines. No state is kept between calls, and
 * every font, pen and brush is created and disposed within the call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using FacadeTools.Core;

namespace FacadeTools.Components
{
    /// <summary>
    /// Paints a distribution histogram and its default bounds into a screen-space rectangle.
    /// It takes the canvas's graphics and its own rectangle, so it can
    /// be drawn at any zoom level without loading any bitmaps.
    /// </summary>
    internal static class ChartRenderer
    {
        /// <summary>
        /// The left margin holds the count labels, the top margin the bound labels and the bottom
        /// margin the horizontal axis labels.
        /// </summary>
        private const int MarginLeft = 46;
        private const int MarginRight = 10;
        private const int MarginTop = 16;
        private const int MarginBottom = 20;

        private static readonly Color PanelColour = Color.FromArgb(255, 252, 252, 252);
        private static readonly Color FrameColour = Color.FromArgb(255, 148, 148, 148);
        private static readonly Color GridColour = Color.FromArgb(255, 214, 214, 214);
        private static readonly Color TextColour = Color.FromArgb(255, 60, 60, 60);
        private static readonly Color MutedColour = Color.FromArgb(255, 122, 122, 122);
        private static readonly Color BoundColour = Color.FromArgb(255, 196, 64, 48);
        /// <summary>
        /// Alpha 15 makes the band between the bounds a faint tint that leaves the bars visible
        /// through it.
        /// </summary>
        private static readonly Color BandColour = Color.FromArgb(15, 196, 64, 48);

        /// <summary>Draws within bounds, the bars coloured from the stops.</summary>
        public static void Draw(Graphics graphics, RectangleF bounds, HistogramModel model, IList<Color> stops, ChartOptions options)
        {
            if (graphics == null || model == null) { return; }
            if (bounds.Width < 8f || bounds.Height < 8f) { return; }
            // A null options object draws with the defaults: 6 horizontal labels, 5 count labels,
            // counts shown, percent axis and bounds.
            options = options ?? new ChartOptions();

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            using (SolidBrush panel = new SolidBrush(PanelColour))
            using (Pen frame = new Pen(FrameColour))
            {
                // The panel is drawn one pixel smaller so the 1 px frame stays inside bounds.
                graphics.FillRectangle(panel, bounds.X, bounds.Y, bounds.Width - 1f, bounds.Height - 1f);
                graphics.DrawRectangle(frame, bounds.X, bounds.Y, bounds.Width - 1f, bounds.Height - 1f);
            }

            RectangleF plot = new RectangleF(
                bounds.X + MarginLeft,
                bounds.Y + MarginTop,
                bounds.Width - MarginLeft - MarginRight,
                bounds.Height - MarginTop - MarginBottom);
            // Margins take 56 px of width and 36 px of height, so bounds narrower than 60 or lower
            // than 40 leave only the empty framed panel.
            if (plot.Width < 4f || plot.Height < 4f) { return; }

            using (Font smaller = new Font("Segoe UI", 6.75f, FontStyle.Regular, GraphicsUnit.Point))
            using (Font smallest = new Font("Segoe UI", 6.25f, FontStyle.Regular, GraphicsUnit.Point))
            {
                // With no samples there is nothing to scale, so only the message is drawn: no axes
                // and no labels.
                if (model.SampleCount == 0)
                {
                    DrawCentredText(graphics, plot, "no data", smaller, MutedColour);
                    return;
                }

                double axisMax;
                double step;
                int ticks;
                ComputeAxis(model, options, out axisMax, out step, out ticks);

                // The order matters: the grid goes first so bars paint over its dashed lines.
                DrawGrid(graphics, plot, options, axisMax, step, ticks, smaller);
                DrawBars(graphics, plot, model, stops, options, axisMax, smallest);
                DrawXAxis(graphics, plot, model, options, smaller);
                if (options.ShowBounds) { DrawBounds(graphics, plot, model, smallest); }
            }
        }

        /// <summary>Chooses a count-axis scale from the tallest bar and how many labels are wanted: a round step, and a top at or just above the peak, its base included.</summary>
        internal static void ComputeAxis(HistogramModel model, ChartOptions options, out double axisMax, out double step, out int ticks)
        {
            // The label count is clamped to 2..30, so desired - 1 is never zero in the divisions
            // below.
            int desired = ChartOptions.ClampLabels(options.YLabels);
            double peak = options.PercentAxis ? model.PeakFraction : model.PeakCount;
            // A zero or unusable peak falls back to an axis from 0 to 1 with the wanted number of
            // labels.
            if (peak <= 0 || double.IsNaN(peak) || double.IsInfinity(peak))
            {
                axisMax = 1d;
                ticks = desired;
                step = axisMax / (desired - 1);
                return;
            }

            // Example on the percent axis: peak 0.37 with 5 labels gives raw 0.0925. NiceStep
            // rounds that to 0.1, the loop below gives ticks = 5, and axisMax is 0.4.
            step = NiceStep(peak / (desired - 1));
            // Example on the count axis: peak 2 with 5 labels gives step 0.5, which is raised to
            // 1. Then ticks = 3 and axisMax = 2.
            if (!options.PercentAxis && step < 1d) { step = 1d; } // counts never go below one
            // The small tolerance stops a peak that is an exact multiple of the step from gaining
            // an extra tick through floating-point error in the division.
            ticks = (int)Math.Ceiling(peak / step - 1e-9) + 1;
            if (ticks < 2) { ticks = 2; }
            // Past the cap, the step moves up to the next round value until the ticks fit, so the
            // top stays at or above the peak.
            while (ticks > ChartOptions.MaxAxisLabels) { step = NiceStep(step * 2d); ticks = (int)Math.Ceiling(peak / step - 1e-9) + 1; }
            // The top gridline sits at a whole number of steps, at or just above the peak.
            axisMax = step * (ticks - 1);
        }

        /// <summary>The round step nearest a wanted size: one, two, two and a half, five or ten times a power of ten.</summary>
        private static double NiceStep(double raw)
        {
            // A non-positive size returns 1, so the logarithm below is never taken of zero or a
            // negative number.
            if (raw <= 0) { return 1d; }
            double magnitude = Math.Floor(Math.Log10(raw));
            double power = Math.Pow(10d, magnitude);
            // scaled falls in [1, 10), the leading part of raw, and power carries its magnitude.
            double scaled = raw / power;
            double nice;
            // Examples: raw 0.0925 scales to 9.25, which gives 10 and so 0.1. Raw 30 scales to 3,
            // which gives 2.5 and so 25. Raw 1.6 gives 2.
            if (scaled < 1.5) { nice = 1d; }
            else if (scaled < 2.25) { nice = 2d; }
            else if (scaled < 3.5) { nice = 2.5; }
            else if (scaled < 7.5) { nice = 5d; }
            else { nice = 10d; }
            return nice * power;
        }

        private static void DrawGrid(Graphics graphics, RectangleF plot, ChartOptions options, double axisMax, double step, int ticks, Font font)
        {
            using (Pen grid = new Pen(GridColour))
            using (SolidBrush text = new SolidBrush(MutedColour))
            {
                grid.DashStyle = DashStyle.Dash;
                // Dashes of 3 px on and 3 px off.
                grid.DashPattern = new float[] { 3f, 3f };

                for (int i = 0; i < ticks; i++)
                {
                    double value = step * i;
                    double amount = axisMax <= 0 ? 0d : value / axisMax;
                    // The value maps linearly from the plot bottom up: half of axisMax lands
                    // halfway up the plot.
                    float y = plot.Bottom - (float)(amount * plot.Height);
                    // The base needs no dashed line, since the solid axis drawn after the loop
                    // covers it. Its label is still drawn.
                    if (i > 0) { graphics.DrawLine(grid, plot.Left, y, plot.Right, y); }

                    string label;
                    if (options.PercentAxis)
                    {
                        double percent = value * 100d;
                        // Percent labels drop the decimals from 10% up. Below that up to two are
                        // kept, so a 2.5% step reads "2.5%" and not "3%", and 0.25% reads "0.25%".
                        label = percent.ToString(percent >= 10 ? "0" : "0.##", CultureInfo.InvariantCulture) + "%";
                    }
                    else
                    {
                        // A step of 2.5 keeps its half, so the line at 7.5 is not labelled 8.
                        label = value.ToString("#,0.#", CultureInfo.InvariantCulture);
                    }
                    SizeF size = graphics.MeasureString(label, font);
                    // Labels are right-aligned 4 px left of the plot and vertically centred on
                    // their gridline.
                    graphics.DrawString(label, font, text, plot.Left - 4f - size.Width, y - size.Height / 2f);
                }

                using (Pen axis = new Pen(FrameColour))
                {
                    // The solid axes are drawn after the loop so they lie over the ends of the
                    // dashed lines.
                    graphics.DrawLine(axis, plot.Left, plot.Top, plot.Left, plot.Bottom);
                    graphics.DrawLine(axis, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
                }
            }
        }

        private static void DrawBars(Graphics graphics, RectangleF plot, HistogramModel model, IList<Color> stops, ChartOptions options, double axisMax, Font smallest)
        {
            // One colour per bin, spread along the given colour stops.
            Color[] colours = ColourRamp.Spread(stops, model.BinCount);
            float width = plot.Width / model.BinCount;
            using (SolidBrush number = new SolidBrush(TextColour))
            {
                for (int i = 0; i < model.BinCount; i++)
                {
                    // The amount uses the same unit as axisMax. Example: fraction 0.3 on an axis
                    // topping at 0.4 in a 100 px plot gives a 75 px bar.
                    double amount = options.PercentAxis ? model.Fraction(i) : model.Counts[i];
                    float barHeight = axisMax <= 0 ? 0f : (float)(amount / axisMax * plot.Height);
                    if (barHeight < 0f) { barHeight = 0f; }

                    float x = plot.Left + width * i;
                    // Bins wider than 6 px get a 1 px gap on each side so neighbouring bars stay
                    // apart. Narrower bins touch.
                    float gap = width > 6f ? 1f : 0f;
                    // Every bar is at least 1 px wide, however many bins share the plot.
                    RectangleF bar = new RectangleF(x + gap, plot.Bottom - barHeight, Math.Max(1f, width - gap * 2f), barHeight);

                    // Bars under half a pixel tall, such as empty bins, are not filled or
                    // outlined.
                    if (bar.Height >= 0.5f)
                    {
                        using (SolidBrush fill = new SolidBrush(colours[i])) { graphics.FillRectangle(fill, bar); }
                        // The outline is the bar colour at 72 percent brightness, with its alpha
                        // kept.
                        using (Pen outline = new Pen(Darken(colours[i], 0.72))) { graphics.DrawRectangle(outline, bar.X, bar.Y, bar.Width, bar.Height); }
                    }

                    if (options.ShowCounts && model.Counts[i] > 0)
                    {
                        string label = model.Counts[i].ToString("#,0", CultureInfo.InvariantCulture);
                        SizeF size = graphics.MeasureString(label, smallest);
                        // A count is drawn only when its text fits within one bin's width;
                        // otherwise it is dropped and not squeezed.
                        if (size.Width <= width)
                        {
                            // Above its bar; where that would reach too far into the top margin,
                            // just inside the bar's top instead.
                            float top = bar.Top - size.Height;
                            // plot.Top - MarginTop is the panel's top edge, so a label starting
                            // within 2 px of it moves inside the bar.
                            if (top < plot.Top - MarginTop + 2f) { top = bar.Top + 1f; }
                            graphics.DrawString(label, smallest, number, x + (width - size.Width) / 2f, top);
                        }
                    }
                }
            }
        }

        private static void DrawXAxis(Graphics graphics, RectangleF plot, HistogramModel model, ChartOptions options, Font font)
        {
            int desired = ChartOptions.ClampLabels(options.XLabels);
            double min = model.Edges[0];
            double span = model.Edges[model.Edges.Length - 1] - min;

            using (SolidBrush text = new SolidBrush(MutedColour))
            using (Pen tick = new Pen(FrameColour))
            {
                for (int i = 0; i < desired; i++)
                {
                    // Labels are spaced evenly and include both ends. With 6 labels the fractions
                    // are 0, 0.2, 0.4, 0.6, 0.8 and 1 of the edge range.
                    double fraction = (double)i / (desired - 1);
                    float x = plot.Left + (float)(fraction * plot.Width);
                    graphics.DrawLine(tick, x, plot.Bottom, x, plot.Bottom + 3f);

                    // Each label's value is interpolated between the first and last bin edges,
                    // with decimals chosen from the whole span.
                    string label = FormatValue(min + fraction * span, span);
                    SizeF size = graphics.MeasureString(label, font);
                    float left = x - size.Width / 2f;
                    // End labels are shifted inward so they stay 2 px inside the panel's left and
                    // right edges and do not spill past the frame.
                    if (left < plot.Left - MarginLeft + 2f) { left = plot.Left - MarginLeft + 2f; }
                    if (left + size.Width > plot.Right + MarginRight - 2f) { left = plot.Right + MarginRight - 2f - size.Width; }
                    graphics.DrawString(label, font, text, left, plot.Bottom + 3f);
                }
            }
        }

        private static void DrawBounds(Graphics graphics, RectangleF plot, HistogramModel model, Font font)
        {
            double min = model.Edges[0];
            double span = model.Edges[model.Edges.Length - 1] - min;
            // A zero or negative value range has no position for the bounds, so nothing is marked.
            if (span <= 0) { return; }

            // Bound values map linearly onto the plot width. Example: edges 0..50, a lower bound
            // of 10 and a 200 px plot put the mark 40 px right of plot.Left.
            float lower = plot.Left + (float)((model.LowerBound - min) / span * plot.Width);
            float upper = plot.Left + (float)((model.UpperBound - min) / span * plot.Width);
            // Bounds outside the data range are pinned to the plot's edges.
            lower = Clamp(lower, plot.Left, plot.Right);
            upper = Clamp(upper, plot.Left, plot.Right);

            // The band is filled only when the upper mark lies right of the lower one.
            if (upper > lower)
            {
                using (SolidBrush band = new SolidBrush(BandColour)) { graphics.FillRectangle(band, lower, plot.Top, upper - lower, plot.Height); }
            }

            using (Pen marker = new Pen(BoundColour, 1.2f))
            using (SolidBrush labelBrush = new SolidBrush(BoundColour))
            {
                marker.DashStyle = DashStyle.Dot;
                graphics.DrawLine(marker, lower, plot.Top, lower, plot.Bottom);
                graphics.DrawLine(marker, upper, plot.Top, upper, plot.Bottom);

                // The densest-interval case gets one combined label and returns early, so the
                // per-mark labels below never run for it.
                if (model.UsesDensestInterval)
                {
                    // One label for the densest interval, centred between the marks.
                    string densest = "densest " + Percent(model.DensestPercent)
                        + "   " + FormatValue(model.LowerBound, span) + " - " + FormatValue(model.UpperBound, span);
                    float densestWidth = graphics.MeasureString(densest, font).Width;
                    float densestX = (lower + upper) / 2f - densestWidth / 2f;
                    // The upper limit is kept at or above plot.Left, so a label wider than the
                    // plot starts at the plot's left edge.
                    densestX = Clamp(densestX, plot.Left, Math.Max(plot.Left, plot.Right - densestWidth));
                    graphics.DrawString(densest, font, labelBrush, densestX, plot.Top - graphics.MeasureString(densest, font).Height + 1f);
                    return;
                }

                // The mark's own cell: its percent and its value at that edge. With less room
                // than it needs either side of itself, the pair sits centred between the marks
                // on one shared baseline, so the two never land on top of each other.
                string leftCell = Percent(model.LowerPercent) + "  " + FormatValue(model.LowerBound, span);
                string rightCell = Percent(model.UpperPercent) + "  " + FormatValue(model.UpperBound, span);
                float leftWidth = graphics.MeasureString(leftCell, font).Width;
                float rightWidth = graphics.MeasureString(rightCell, font).Width;
                float lineHeight = graphics.MeasureString(leftCell, font).Height;
                // Both cells share this baseline, which puts their text in the top margin just
                // above the plot.
                float baseline = plot.Top - lineHeight + 1f;   // just above the plot

                // The left cell ends 2 px left of the lower mark and the right cell starts 2 px
                // right of the upper mark.
                float leftX = lower - leftWidth - 2f;
                float rightX = upper + 2f;
                // Falls back to the joint label when either cell would cross the plot's side or
                // the two cells would come within 6 px of each other.
                if (leftX < plot.Left || rightX + rightWidth > plot.Right || leftX + leftWidth + 6f > rightX)
                {
                    string joint = Percent(model.LowerPercent) + " - " + Percent(model.UpperPercent)
                        + "   " + FormatValue(model.LowerBound, span) + " - " + FormatValue(model.UpperBound, span);
                    float jointWidth = graphics.MeasureString(joint, font).Width;
                    float jointX = (lower + upper) / 2f - jointWidth / 2f;
                    // Clamped like the densest label, so a joint label stays within the plot
                    // horizontally where it fits.
                    jointX = Clamp(jointX, plot.Left, Math.Max(plot.Left, plot.Right - jointWidth));
                    graphics.DrawString(joint, font, labelBrush, jointX, baseline);
                }
                else
                {
                    // Each value just beyond its own mark, left value leftwards, right rightwards,
                    // sitting above the plot rectangle.
                    graphics.DrawString(leftCell, font, labelBrush, leftX, baseline);
                    graphics.DrawString(rightCell, font, labelBrush, rightX, baseline);
                }
            }
        }

        private static string Percent(double value)
        {
            // The value arrives already in percent and keeps at most one decimal: 2.5 gives
            // "2.5%", 95 gives "95%".
            return value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        private static void DrawCentredText(Graphics graphics, RectangleF area, string message, Font font, Color colour)
        {
            using (SolidBrush brush = new SolidBrush(colour))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.DrawString(message, font, brush, area, format);
            }
        }

        /// <summary>A value's representation, its decimals chosen from the magnitude of the range.</summary>
        internal static string FormatValue(double value, double range)
        {
            double size = Math.Abs(range);
            int decimals;
            // Decimals grow as the range shrinks. A range of 250 gives one decimal, so 12.34 reads
            // "12.3". A range of 0.5 gives four.
            if (size >= 1000) { decimals = 0; }
            else if (size >= 100) { decimals = 1; }
            else if (size >= 10) { decimals = 2; }
            else if (size >= 1) { decimals = 3; }
            else if (size >= 0.1) { decimals = 4; }
            else { decimals = 5; }
            // The '#' placeholders drop trailing zeros, so 12.0 reads "12", and the comma adds
            // thousands grouping.
            return value.ToString("#,0." + new string('#', decimals), CultureInfo.InvariantCulture);
        }

        private static Color Darken(Color colour, double factor)
        {
            // Scales each channel and clamps it to 0..255, keeping the colour's alpha.
            return Color.FromArgb(colour.A,
                (int)Math.Max(0, Math.Min(255, colour.R * factor)),
                (int)Math.Max(0, Math.Min(255, colour.G * factor)),
                (int)Math.Max(0, Math.Min(255, colour.B * factor)));
        }

        private static float Clamp(float v, float min, float max)
        {
            // The lower limit is tested first, so if max were below min the result would be min.
            // DrawBounds guards against that with Math.Max.
            if (v < min) { return min; }
            if (v > max) { return max; }
            return v;
        }
    }
}
