using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;

namespace FacadeTools.Core
{
    /// <summary>
    /// Draws a grouping onto panel elevations. Every cell is the panel's own outline at a legible
    /// scale, joined to the words that name it and to a dimension of its length.
    ///
    /// Division keeps every rule of the figures above. The sizes are those of <see cref="Figure"/>,
    /// larger where the sheet is shared with words than where each panel has a page of its own, and
    /// measured in real units rather than a ratio of the sheet: a correct figure must be legible
    /// when printed, and printing decides how big the edge of the paper is.
    /// </summary>
    public static class Spread
    {
        private const double Leading = 1.6;
        internal const double Wide = 0.7;
        private const double BandShape = 1.6;
        private const double HeadingSize = 2.0;
        internal const double ArrowSize = 0.8;
        internal const double FigureGap = 0.3;
        internal const double DimensionOffset = 0.4;
        private const double Stretch = 0.3;
        private const int MostPages = 200;
        private const string Between = "   ";
        private const double MostLines = 3;

        /// <summary>Lays bands onto a rectangle, with no floor below it.</summary>
        public static Sheet Arrange(Rectangle3d boundary, IReadOnlyList<Panel> panels, SpreadOptions options)
        {
            return Arrange(new[] { boundary }, panels, options);
        }

        /// <summary>
        /// Lays bands onto the given pages, which read from left to right. The whole set is
        /// optimised as one arrangement, so its gutters are equal; a set too large for its pages is
        /// carried onwards in additional step-and-repeat copies of the last one.
        /// </summary>
        public static Sheet Arrange(IReadOnlyList<Rectangle3d> pages, IReadOnlyList<Panel> panels, SpreadOptions options)
        {
            Sheet sheet = new Sheet();
            // A null panel or page list gives an empty sheet rather than an exception. A null
            // options object is replaced just below.
            if (panels == null || panels.Count == 0 || pages == null) { return sheet; }
            options = options ?? new SpreadOptions();

            List<Panel> items = new List<Panel>(panels.Count);
            // Null and invalid panels are dropped here, so everything after this point may read a
            // panel's members without checking.
            foreach (Panel panel in panels) { if (panel != null && panel.IsValid) { items.Add(panel); } }
            if (items.Count == 0) { return sheet; }

            List<Rectangle3d> area = new List<Rectangle3d>(pages.Count);
            foreach (Rectangle3d page in pages)
            {
                // Degenerate pages are skipped, so every page that is kept has a positive area to
                // pack into.
                if (page.IsValid && page.Width > 0 && page.Height > 0) { area.Add(page); }
            }
            if (area.Count == 0) { return sheet; }

            // An explicit text height wins. Otherwise one is derived from the panels, and every
            // other measure below is scaled from it.
            sheet.Text = options.Text > 0 ? options.Text : Advise(items);
            sheet.Heading = sheet.Text * (options.HeadingSize > 0 ? options.HeadingSize : HeadingSize);
            sheet.Figure = sheet.Text * (options.FigureSize > 0 ? options.FigureSize : 1);
            Sort(items, options, sheet);
            if (sheet.Bands.Count == 0) { return sheet; }

            // The default gap is tied to the text height, so gutters grow with the lettering.
            double gap = options.Gap > 0 ? options.Gap : sheet.Text * ArrowSize;
            // The footer callback is given the chosen text height. A negative result is clamped to
            // zero, and NaN or infinity is treated as no footer.
            double footer = options.Footer != null ? Math.Max(0, options.Footer(sheet.Text)) : 0;
            if (double.IsNaN(footer) || double.IsInfinity(footer)) { footer = 0; }
            Place(sheet, area, new Rule(sheet.Text, sheet.Heading, sheet.Figure, gap, options), footer);
            return sheet;
        }

        /// <summary>
        /// A text height taken from the lower quartile of the panels' lengths, rounded to a tidy step.
        /// </summary>
        private static double Advise(List<Panel> panels)
        {
            List<double> lengths = new List<double>(panels.Count);
            foreach (Panel panel in panels) { lengths.Add(panel.Length); }
            lengths.Sort();
            // Takes the lower quartile so that a few long panels do not make the text too big for
            // the short ones. With 8 panels this is index 2 of the sorted lengths; a quartile
            // length of 900 gives 75, which rounds down to 50.
            return Round(lengths[lengths.Count / 4] / 12.0);
        }

        private static double Round(double value)
        {
            // A zero, negative or non-finite value falls back to a text height of 1, so the layout
            // always has a positive unit to scale by.
            if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value)) { return 1; }
            double place = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double rest = value / place;
            // Rounds down to a step of 1, 2, 2.5 or 5 in its decade. For example, 0.037 has place
            // 0.01 and rest 3.7, so it becomes 0.025.
            return (rest >= 5 ? 5 : rest >= 2.5 ? 2.5 : rest >= 2 ? 2 : 1) * place;
        }

        /// <summary>
        /// Cuts the panels into bands by their length and sizes every figure to its own band, so
        /// elements that read together are drawn together. Panels already flat are taken as groups
        /// in their own right rather than cut again, and only when the rest are curved: cutting a
        /// handful of flat panels by their scatter yields several groups that say nothing about one
        /// another, which is what a surface with one panel between two radii produces in full.
        /// </summary>
        private static void Sort(List<Panel> panels, SpreadOptions options, Sheet sheet)
        {
            // The proven rule judges a panel flat by its meaning, not by its length: a curved
            // facade cut at a small chord carries arcs that are as short as a flat group's panels.
            bool byRadius = false;
            // A single curved panel is enough to switch the whole grouping to radius, with any
            // flat panels set apart in a band of their own.
            foreach (Panel panel in panels) { if (!panel.Flat) { byRadius = true; break; } }
            sheet.ByRadius = byRadius;

            List<Panel> kept = new List<Panel>(panels.Count);
            List<Panel> flat = new List<Panel>();
            foreach (Panel panel in panels) { if (byRadius && panel.Flat) { flat.Add(panel); } else { kept.Add(panel); } }

            // These start at the extremes so that the first kept panel sets both bounds. If every
            // panel is flat, all of them are kept and grouped by length.
            double low = double.MaxValue;
            double high = double.MinValue;
            foreach (Panel panel in kept)
            {
                double value = byRadius ? panel.Radius : panel.Length;
                if (value < low) { low = value; }
                if (value > high) { high = value; }
            }
            double width = options.Range > 0 ? options.Range : Nice(high - low);
            // When every value is the same the span is zero, and the width becomes the value
            // itself (or 1), so all panels fall into a single band.
            if (width <= 2.3283064365386963e-10) { width = Math.Max(Math.Abs(high), 1.0); }
            sheet.Range = width;

            // Bins are aligned to whole multiples of the width rather than to the lowest value.
            // For example, with a low of 1730 and a width of 250 the origin is 1500, and 1730
            // falls in [1500, 1750).
            double origin = Math.Floor(low / width) * width;
            // The sorted keys make the bands come out in ascending order of value. Empty bins
            // never get a band.
            SortedDictionary<int, Band> bins = new SortedDictionary<int, Band>();
            foreach (Panel panel in kept)
            {
                double value = byRadius ? panel.Radius : panel.Length;
                int bin = (int)Math.Floor((value - origin) / width);
                // Guards against a value rounding to just below the origin.
                if (bin < 0) { bin = 0; }
                Band band;
                if (!bins.TryGetValue(bin, out band))
                {
                    band = new Band { Low = origin + bin * width, High = origin + (bin + 1) * width };
                    bins.Add(bin, band);
                }
                band.Members.Add(panel);
            }

            foreach (KeyValuePair<int, Band> item in bins) { sheet.Bands.Add(item.Value); }
            if (flat.Count > 0)
            {
                // The flat band is added after every binned band, so it comes last, or first once
                // LargestFirst reverses the list.
                Band group = new Band { Flat = true };
                group.Members.AddRange(flat);
                sheet.Bands.Add(group);
            }

            // Bands sorted by radius fall back to length, so panels of equal radius still have a
            // stable order.
            Comparison<Panel> order = byRadius ? ByRadius : ByLength;
            foreach (Band band in sheet.Bands)
            {
                band.Members.Sort(band.Flat ? ByLength : order);
                // Reversing after an ascending sort gives descending order with the same tie
                // breaks.
                if (options.LargestFirst) { band.Members.Reverse(); }
                band.Caption = Caption(band, options, byRadius);
            }
            if (options.LargestFirst) { sheet.Bands.Reverse(); }
        }

        /// <summary>A tidy band width: a sixth of the span, rounded up to a step of 1, 2, 2.5, 5 or 10.</summary>
        private static double Nice(double span)
        {
            // Below the 2^-32 threshold the span counts as zero, and the caller then substitutes
            // its own width.
            if (span <= 2.3283064365386963e-10) { return 0; }
            double raw = span / 6.0;
            // For example, a span of 1300 gives a raw 216.7, place 100 and rest 2.17, which rounds
            // up to 2.5. The band width is then 250.
            double place = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double rest = raw / place;
            double pick = rest <= 1 ? 1 : rest <= 2 ? 2 : rest <= 2.5 ? 2.5 : rest <= 5 ? 5 : 10;
            return pick * place;
        }

        /// <summary>Smallest radius first, like lengths, so small curves do not compete with large ones for the limited measure.</summary>
        private static int ByRadius(Panel one, Panel two)
        {
            int by = one.Radius.CompareTo(two.Radius);
            return by != 0 ? by : ByLength(one, two);
        }

        private static int ByLength(Panel one, Panel two)
        {
            int by = one.Length.CompareTo(two.Length);
            if (by != 0) { return by; }
            by = one.Height.CompareTo(two.Height);
            // Index is the last resort, so equal panels always sort the same way.
            return by != 0 ? by : one.Index.CompareTo(two.Index);
        }

        private static string Caption(Band band, SpreadOptions options, bool byRadius)
        {
            string count = band.Members.Count.ToString(CultureInfo.InvariantCulture);
            if (band.Flat) { return count + " (flat)"; }
            if (byRadius)
            {
                // Radius bands are printed in metres. Length bands keep the drawing unit, whose
                // name is optional.
                double scale = options.ToMetres > 0 ? options.ToMetres : 1;
                return count + " (" + Say(band.Low * scale) + "–" + Say(band.High * scale) + " m)";
            }
            string unit = string.IsNullOrEmpty(options.Unit) ? string.Empty : " " + options.Unit;
            return count + " (" + Say(band.Low) + "–" + Say(band.High) + unit + ")";
        }

        /// <summary>
        /// Records what a band needs with every element: the narrowest it may be without a word
        /// splitting, the narrowest at which it is still the narrowest of its lines, and how deep
        /// it grows by.
        /// </summary>
        private static Setting Prepare(Band band, Rule rule)
        {
            Setting setting = new Setting { Band = band };
            foreach (Panel panel in band.Members)
            {
                Curve shape = Draw(panel);
                BoundingBox box = shape.GetBoundingBox(true);
                // The outline is centred horizontally on its own middle and set with its lowest
                // point at y = 0. Lay relies on this to place it by its centre and baseline alone.
                shape.Translate(new Vector3d(-box.Center.X, -box.Min.Y, 0));
                // Rise is the full height of the outline's bounding box. It is zero for a flat
                // panel, which is drawn as a horizontal line.
                Item item = new Item { Panel = panel, Shape = shape, Rise = box.Max.Y - box.Min.Y, Curved = shape is ArcCurve, Runs = Runs(panel) };

                double most = 0;
                double least = 0;
                foreach (Run run in item.Runs)
                {
                    // The longest single word is the least width any line of the label can have.
                    foreach (string word in run.Words) { most = Math.Max(most, rule.Across(word, rule.Text)); }
                    // The full label width of each run is summed. Dividing it by MostLines below
                    // caps a label at roughly three lines at the natural width.
                    least += rule.Across(string.Join(run.Join, run.Words), rule.Text);
                }
                // A dimension too wide to sit between its arrows is set outside them, so the cell
                // then has to hold the panel, both arrows and the figure on each side.
                double figure = rule.Across(Say(panel.Length), rule.Figure);
                double bearing = figure + 2 * rule.Clear;
                // For example, with a figure height of 2.5 the clearance is 0.75 and the arrow is
                // 2. The text "8" is 1.75 wide, so an 8-long panel is too short for arrows inside
                // it. Its cell then needs 8 + 2 × (2 + 0.75 + 1.75 + 0.75) = 18.5.
                if (panel.Length < figure + 2 * (rule.Arrow + rule.Clear)) { bearing = panel.Length + 2 * (rule.Arrow + rule.Clear + figure + rule.Clear); }
                // A radius text must reach on both sides of the curve's centre, so half the cell
                // must hold it plus its clearance.
                if (item.Curved) { double reach = rule.Across(Radius(panel.Radius, rule.Metres), rule.Figure); bearing = Math.Max(bearing, 2 * (reach + rule.Clear)); }

                // Natural is the widest of the panel, its longest word, its label spread over
                // three lines and its dimension, plus the side pads.
                item.Natural = Math.Max(Math.Max(Math.Max(panel.Length, most), least / MostLines), bearing) + rule.Left + rule.Right;
                // Lines is counted at the natural width, so it is the most lines the item can take
                // before it is widened.
                item.Lines = Label(item, item.Natural, rule).Count;
                setting.Items.Add(item);
            }
            Tally(setting, rule);
            return setting;
        }

        /// <summary>Works out the set's width floor, width cap and area, for which it is given <see cref="Setting.Items"/>.</summary>
        private static void Tally(Setting setting, Rule rule)
        {
            double longest = 0;
            double beside = 0;
            double depth = 0;
            foreach (Item item in setting.Items)
            {
                longest = Math.Max(longest, item.Natural);
                beside += item.Natural;
                // Area is the sum of the padded cell footprints, a rough figure used only to
                // propose how many bands share a strip.
                depth += (item.Natural + rule.Cell) * (rule.Deep(item.Lines, item.Rise, item.Curved) + rule.Cell);
            }
            beside += Math.Max(0, setting.Items.Count - 1) * rule.Cell;
            // The least width also has to hold the caption at heading size, not just the widest
            // cell.
            setting.Least = Math.Max(longest, rule.Across(setting.Band.Caption, rule.Heading)) + 2 * rule.Cell;
            // Most is every item in one row. It is never allowed below Least, even for a band with
            // a single item.
            setting.Most = Math.Max(setting.Least, beside + 2 * rule.Cell);
            // The caption allowance grows with the side of a band of the 1.6 shape, not with its
            // area.
            setting.Area = depth + rule.Caption * Math.Sqrt(depth * BandShape);
        }

        /// <summary>
        /// Prepares each band, then decides how the page is used: whole when the sheet is to be no
        /// taller than it is wide and the sizes allow it, carried onwards otherwise.
        /// </summary>
        private static void Place(Sheet sheet, List<Rectangle3d> pages, Rule rule, double footer)
        {
            List<Setting> settings = new List<Setting>(sheet.Bands.Count);
            foreach (Band band in sheet.Bands) { settings.Add(Prepare(band, rule)); }
            // The bands are cleared here because Put and Split add them back in the order they are
            // laid. A band split across pages then appears once for each piece.
            sheet.Bands.Clear();

            // Only a single page is ever tried as one whole arrangement. Several pages always go
            // through pagination.
            if (pages.Count == 1 && Whole(sheet, settings, pages[0], rule, footer)) { return; }
            Paginate(sheet, settings, pages, rule, footer);
        }

        /// <summary>
        /// Arranges the whole set on one page, at a width chosen so the sheet comes out in the
        /// page's proportions; the full width of the page is tried when that is too tall. Declines
        /// when neither fits the page's height.
        /// </summary>
        private static bool Whole(Sheet sheet, List<Setting> settings, Rectangle3d page, Rule rule, double footer)
        {
            Patch area = Area(page);
            // A tolerance of a thousandth of the text height keeps a layout that meets the page
            // height exactly from being refused.
            double room = area.Height - footer + rule.Text * 0.001;
            double[] areas = Areas(settings);
            double least = Least(settings, rule);
            double width = Choose(settings, areas, least, area, rule);

            double wide;
            double tall;
            List<Strip> strips = Plan(settings, areas, least, width, rule, out wide, out tall);
            // The proportioned width came out too tall, so the page's full width is tried before
            // giving up.
            if (tall > room && width < area.Width)
            {
                strips = Plan(settings, areas, least, area.Width, rule, out wide, out tall);
            }
            if (tall > room) { return false; }

            double top = area.V1;
            double widest = 0;
            foreach (Strip strip in strips) { top = Put(sheet, strip.Bands, page.Plane, area.U0, top, strip.Depth, rule, ref widest); }
            sheet.Width = wide;
            sheet.Height = tall;
            // The floor is measured down from the top of the page by the height actually used.
            sheet.Pages.Add(new Page { Box = page, Floor = area.V1 - tall });
            return true;
        }

        /// <summary>
        /// Carries the bands onto the pages one at a time, repeating the last page when they run out.
        /// Each page is filled from its top by the same packing that fills the whole page: the
        /// largest number of bands that fits the page's width at a height within what remains. A
        /// band that does not fit what remains is divided into rows instead of waiting for one
        /// that would.
        /// </summary>
        private static void Paginate(Sheet sheet, List<Setting> queue, List<Rectangle3d> pages, Rule rule, double footer)
        {
            double tolerance = rule.Text * 0.001;
            double widest = 0;
            double deepest = 0;

            // Pagination stops after MostPages pages even if bands remain in the queue.
            for (int place = 0; queue.Count > 0 && place < MostPages; place++)
            {
                Rectangle3d page = PageAt(pages, place);
                Patch area = Area(page);
                Plane plane = page.Plane;
                // Bottom is the lowest height content may reach: the bottom of the page raised by
                // the footer. Room is top minus bottom.
                double bottom = area.V0 + footer;
                double top = area.V1;
                bool fresh = true;
                while (queue.Count > 0)
                {
                    double depth;
                    // Strips are taken while they fit the height that remains. Each one is removed
                    // from the queue only after it has been laid.
                    List<Setting> strip = Fill(queue, area.Width, top - bottom + tolerance, rule, out depth);
                    if (strip != null)
                    {
                        top = Put(sheet, strip, plane, area.U0, top, depth, rule, ref widest);
                        queue.RemoveRange(0, strip.Count);
                        fresh = false;
                        continue;
                    }

                    // A band that would fit a page on its own goes to the next page instead of
                    // being split under what this page already holds.
                    if (!fresh && Fits(queue[0], area, footer, rule)) { break; }

                    // On a fresh page the first row is forced, so a band deeper than any page
                    // still makes progress instead of looping.
                    double? next = Split(sheet, queue, plane, area, top, top - bottom + tolerance, fresh, rule, ref widest);
                    if (!next.HasValue) { break; }
                    top = next.Value;
                    // After a split, whatever remains starts the next page.
                    break;
                }
                // Put and Split leave top one gutter below their last content, so adding the
                // gutter back gives that content's lower edge.
                double floor = top + rule.Gutter;
                sheet.Pages.Add(new Page { Box = page, Floor = floor });
                deepest = Math.Max(deepest, area.V1 - floor);
            }
            sheet.Width = widest;
            sheet.Height = deepest;
        }

        /// <summary>
        /// The largest opening run of bands, in queue order, that fits inside the given width with
        /// the tallest figure at most <paramref name="room"/> deep. The run is proposed by the
        /// shared treemap packing at a width floor that is the narrowest any band may take, with the
        /// same depth allowance the whole-sheet arrangement uses; rows may grow the remainder, so
        /// the proposal is only a starting point: the largest number of those that does fit is
        /// taken, and null when even one does not.
        /// </summary>
        private static List<Setting> Fill(List<Setting> queue, double width, double room, Rule rule, out double depth)
        {
            double[] areas = Areas(queue);
            double least = Least(queue, rule);
            List<int> proposed = Treemap.Runs(areas, width, BandShape, least);
            // The treemap proposes how many bands go in the first strip. The count is clamped to
            // between 1 and the queue length, and when there is no proposal the whole queue is
            // tried.
            int most = proposed.Count > 0 ? Math.Max(1, Math.Min(proposed[0], queue.Count)) : queue.Count;
            // Counts are tried from most to fewest, so the first one that fits is the largest.
            for (int fit = most; fit >= 1; fit--)
            {
                List<Setting> strip = queue.GetRange(0, fit);
                double height;
                if (Solve(strip, width, rule, out height) && height <= room)
                {
                    depth = height;
                    return strip;
                }
            }
            depth = 0;
            return null;
        }

        /// <summary>Lays a strip's bands side by side and returns the next strip's top.</summary>
        private static double Put(Sheet sheet, List<Setting> strip, Plane plane, double left, double top, double depth, Rule rule, ref double widest)
        {
            double edge = left;
            foreach (Setting setting in strip)
            {
                // Every band is hung from the strip's top. The strip's depth is that of its
                // tallest band.
                Lay(setting, plane, new Patch(left, top - setting.Height, left + setting.Width, top), rule);
                sheet.Bands.Add(setting.Band);
                left += setting.Width + rule.Gutter;
            }
            // The trailing gutter added after the last band is taken back off before the width is
            // recorded.
            widest = Math.Max(widest, left - rule.Gutter - edge);
            return top - depth - rule.Gutter;
        }

        /// <summary>
        /// Whether a band laid alone, at its least width, would be fully laid within the page. A band
        /// that does is carried onwards when the page already holds something, so no page begins
        /// with a band so wide it divides into more rows than one below it; a band that does not is
        /// taken whole at the head of a fresh page, where whatever fits of it takes the page and any
        /// remainder carries onwards.
        /// </summary>
        private static bool Fits(Setting setting, Patch area, double footer, Rule rule)
        {
            List<Setting> alone = new List<Setting>();
            alone.Add(setting);
            double height;
            return Solve(alone, area.Width, rule, out height) && height <= area.Height - footer + rule.Text * 0.001;
        }

        /// <summary>
        /// Takes the rows of the head band that fit the given width within the given room, up to and
        /// including the first, and carries the rest onwards as a band of its own. Rows are taken
        /// whole and never divided: they are a band's own division by its width. A first row too
        /// deep for the room is laid while nothing else has taken the page, since the page then has
        /// nothing to share with.
        /// </summary>
        private static double? Split(Sheet sheet, List<Setting> queue, Plane plane, Patch area, double top, double room, bool force, Rule rule, ref double widest)
        {
            Setting whole = queue[0];
            // The width is clamped between the band's least and most, and to the page width when
            // the page lies between them.
            whole.Width = Math.Max(whole.Least, Math.Min(whole.Most, area.Width));
            Settle(whole, rule);

            double depth = rule.Caption;
            int rows = 0;
            foreach (Row row in whole.Rows)
            {
                // The first row is taken regardless of the room only when force is set, that is,
                // on a page nothing else has used.
                if (depth + row.Deep + rule.Cell > room && (rows > 0 || !force)) { break; }
                depth += row.Deep + rule.Cell;
                rows++;
            }
            // Null tells the caller that nothing was laid, so it moves on to the next page.
            if (rows == 0) { return null; }

            Setting taken = new Setting { Band = whole.Band, Width = whole.Width, Height = depth, Rows = whole.Rows.GetRange(0, rows) };
            foreach (Row row in taken.Rows) { taken.Items.AddRange(row.Items); }
            Lay(taken, plane, new Patch(area.U0, top - depth, area.U0 + taken.Width, top), rule);
            sheet.Bands.Add(taken.Band);
            widest = Math.Max(widest, taken.Width);

            // Rows keep the item order, so the untaken items are exactly the tail after the taken
            // count.
            int remaining = whole.Items.Count - taken.Items.Count;
            if (remaining <= 0) { queue.RemoveAt(0); }
            else { queue[0] = Carry(whole.Band, whole.Items.GetRange(taken.Items.Count, remaining), rule); }
            return top - depth - rule.Gutter;
        }

        /// <summary>Begins the rest of a band on the next page, keeping its definition and caption.</summary>
        private static Setting Carry(Band band, List<Item> items, Rule rule)
        {
            Band rest = new Band { Low = band.Low, High = band.High, Flat = band.Flat, Caption = band.Caption.EndsWith(", continued") ? band.Caption : band.Caption + ", continued" };
            foreach (Item item in items) { rest.Members.Add(item.Panel); }
            Setting setting = new Setting { Band = rest };
            setting.Items.AddRange(items);
            // The remainder is tallied again because its least width, most width and area change
            // with fewer items.
            Tally(setting, rule);
            return setting;
        }

        /// <summary>
        /// The page for the given index: the next one in the list if there is one, otherwise a copy
        /// of the last stepped along its own x axis by a tenth more than its width for each page
        /// past the list.
        /// </summary>
        private static Rectangle3d PageAt(List<Rectangle3d> pages, int index)
        {
            if (index < pages.Count) { return pages[index]; }
            Rectangle3d last = pages[pages.Count - 1];
            Plane plane = last.Plane;
            // Each extra page is offset by 1.1 page widths times how far past the list it is. For
            // example, with a width of 420, two given pages and index 3, the offset is 420 × 1.1 ×
            // 2 = 924.
            plane.Origin = plane.Origin + plane.XAxis * (last.Width * 1.1 * (index - pages.Count + 1));
            return new Rectangle3d(plane, last.X, last.Y);
        }

        private static Patch Area(Rectangle3d page)
        {
            return new Patch(page.X.Min, page.Y.Min, page.X.Max, page.Y.Max);
        }

        private static double[] Areas(List<Setting> settings)
        {
            double[] areas = new double[settings.Count];
            for (int i = 0; i < settings.Count; i++) { areas[i] = settings[i].Area; }
            return areas;
        }

        /// <summary>The shallowest any set lies when laid at its widest.</summary>
        private static double Least(List<Setting> settings, Rule rule)
        {
            double least = double.MaxValue;
            foreach (Setting setting in settings) { least = Math.Min(least, Tall(setting, setting.Most, rule)); }
            // An empty list gives 0 rather than MaxValue.
            return settings.Count > 0 ? least : 0;
        }

        /// <summary>
        /// A width for the proposed load, searching between the floor that fits any of the bands and
        /// the width of the page, and at measure when the sets are few.
        /// </summary>
        private static double Choose(List<Setting> settings, double[] areas, double least, Patch area, Rule rule)
        {
            double width = area.Width;
            double wanted = area.Width / area.Height;
            double wide;
            double tall;
            Plan(settings, areas, least, width, rule, out wide, out tall);
            // If the full-width layout is already no wider in proportion than the page, the full
            // width is kept. A zero height counts the same way.
            if (tall <= 0 || wide / tall <= wanted) { return width; }

            double floor = 0;
            foreach (Setting setting in settings) { floor = Math.Max(floor, setting.Least); }
            double low = floor;
            double high = width;
            // The search stops at the coarser of one text height or half a percent of the page
            // width.
            double grain = Math.Max(rule.Text, width * 0.005);
            while (high - low > grain)
            {
                double trial = (low + high) / 2;
                Plan(settings, areas, least, trial, rule, out wide, out tall);
                // A layout that is too wide for the page's proportion narrows the trial width.
                // Otherwise the width grows.
                if (tall > 0 && wide / tall > wanted) { high = trial; } else { low = trial; }
            }
            // The upper end of the bracket is returned, within one grain of the proportion being
            // met.
            return high;
        }

        /// <summary>The strips the sets work themselves into at the given width, with the width and height they come to.</summary>
        private static List<Strip> Plan(List<Setting> settings, double[] areas, double least, double width, Rule rule, out double wide, out double tall)
        {
            List<Strip> strips = new List<Strip>();
            wide = 0;
            tall = 0;
            int setAt = 0;
            while (setAt < settings.Count)
            {
                double[] remaining = new double[settings.Count - setAt];
                Array.Copy(areas, setAt, remaining, 0, remaining.Length);
                List<int> proposed = Treemap.Runs(remaining, width, BandShape, least);
                // The proposed count is at least 1.
                int number = proposed.Count > 0 ? Math.Max(1, proposed[0]) : remaining.Length;
                List<Setting> strip = settings.GetRange(setAt, number);
                double depth;
                // Solve never refuses a single band, so this loop always ends with at least one
                // band in the strip.
                while (!Solve(strip, width, rule, out depth)) { number--; strip = settings.GetRange(setAt, number); }

                double sized = (strip.Count - 1) * rule.Gutter;
                foreach (Setting setting in strip) { sized += setting.Width; }
                // The gutter only goes between strips, not above the first one.
                if (strips.Count > 0) { tall += rule.Gutter; }
                strips.Add(new Strip { Bands = strip, Depth = depth });
                wide = Math.Max(wide, sized);
                tall += depth;
                setAt += number;
            }
            return strips;
        }

        /// <summary>
        /// Sizes a row of band settings side by side within the given width, then fixes their
        /// heights. Every band is reduced to its least width when that fits, and otherwise to a
        /// single width that brings them all within one height; never beyond its own widest.
        /// A row that cannot fit the width at its least measure is refused,
        /// which is what the strip search answers by taking one band fewer.
        /// </summary>
        private static bool Solve(List<Setting> strip, double width, Rule rule, out double tall)
        {
            tall = 0;
            double gutters = (strip.Count - 1) * rule.Gutter;
            double inner = width - gutters;
            double least = 0;
            foreach (Setting setting in strip) { least += setting.Least; }
            // A single band is accepted even when its least width exceeds the page width. It is
            // then laid wider than the page.
            if (strip.Count > 1 && least > inner) { return false; }

            double loose = 0;
            double tight = 0;
            foreach (Setting setting in strip)
            {
                loose = Math.Max(loose, Tall(setting, setting.Most, rule));
                tight = Math.Max(tight, Tall(setting, setting.Least, rule));
            }
            double tolerance = rule.Text * 0.001;
            double depth;
            // If every band fits the width at the depth its widest form needs, that depth stands.
            // If even the least widths overflow, the depth of the least widths is taken. Otherwise
            // the depth is searched between the two.
            if (Across(strip, loose, rule) <= inner) { depth = loose; }
            else if (least > inner) { depth = tight; }
            else
            {
                double low = loose;
                double high = tight;
                // The width needed shrinks as the allowed depth grows, so the smallest depth whose
                // widths fit is found by bisection, in at most 64 passes.
                for (int pass = 0; pass < 64 && high - low > tolerance; pass++)
                {
                    double middle = (low + high) / 2;
                    if (Across(strip, middle, rule) <= inner) { high = middle; }
                    else { low = middle; }
                }
                depth = high;
            }

            // Each band takes the narrowest width that keeps it within the common depth. Any width
            // left over is shared out afterwards.
            foreach (Setting setting in strip) { setting.Width = Narrowest(setting, depth, rule); }
            double spare = inner;
            foreach (Setting setting in strip) { spare -= setting.Width; }
            Share(strip, spare, rule);

            foreach (Setting setting in strip)
            {
                Settle(setting, rule);
                tall = Math.Max(tall, setting.Height);
            }
            return true;
        }

        private static double Across(List<Setting> strip, double depth, Rule rule)
        {
            double total = 0;
            foreach (Setting setting in strip) { total += Narrowest(setting, depth, rule); }
            return total;
        }

        /// <summary>
        /// The smallest width at which a setting is no deeper than the given depth: its least width
        /// when that is shallow enough already, and the largest value when even its widest is too deep.
        /// </summary>
        private static double Narrowest(Setting setting, double depth, Rule rule)
        {
            if (Tall(setting, setting.Least, rule) <= depth) { return setting.Least; }
            // MaxValue makes any sum through Across exceed every width, so no depth that a band
            // cannot reach is ever accepted.
            if (Tall(setting, setting.Most, rule) > depth) { return double.MaxValue; }

            double low = setting.Least;
            double high = setting.Most;
            double grain = rule.Text * 0.001;
            for (int pass = 0; pass < 64 && high - low > grain; pass++)
            {
                double middle = (low + high) / 2;
                if (Tall(setting, middle, rule) <= depth) { high = middle; } else { low = middle; }
            }
            return high;
        }

        /// <summary>
        /// The height a band needs at a width: its caption, and each row to its deepest figure,
        /// which is likewise a comparison against a figure at the same height wherever it falls.
        /// </summary>
        private static double Tall(Setting setting, double width, Rule rule)
        {
            double measure = width - 2 * rule.Cell;
            double depth = rule.Caption;
            double row = 0;
            int lines = 0;
            double rise = 0;
            bool curved = false;
            bool open = false;
            foreach (Item item in setting.Items)
            {
                // This uses the same greedy fill as Greedy, so the estimate breaks rows where
                // Settle's greedy pass would.
                if (open && !Fits(row, item.Natural, measure, rule.Cell))
                {
                    depth += rule.Deep(lines, rise, curved) + rule.Cell;
                    open = false;
                }
                if (!open) { row = item.Natural; lines = item.Lines; rise = item.Rise; curved = item.Curved; open = true; }
                else { row += rule.Cell + item.Natural; lines = Math.Max(lines, item.Lines); rise = Math.Max(rise, item.Rise); curved |= item.Curved; }
            }
            if (open) { depth += rule.Deep(lines, rise, curved) + rule.Cell; }
            return depth;
        }

        private static bool Fits(double used, double next, double inner, double gap)
        {
            // A relative tolerance of 1e-9 keeps a row that fills the measure exactly from
            // breaking because of rounding.
            return used + gap + next <= inner + Math.Abs(inner) * 1e-09;
        }

        /// <summary>
        /// Grants what remains to the bands with room to go, in proportion to their widths and
        /// never past a band's widest. More than three tenths of their widths is refused, which
        /// leaves a lone band at its measure instead of stretched across the sheet.
        /// </summary>
        private static void Share(List<Setting> strip, double spare, Rule rule)
        {
            double grain = rule.Text * 0.001;
            double room = 0;
            foreach (Setting setting in strip)
            {
                if (setting.Width >= setting.Most - grain) { continue; }
                room += setting.Width;
            }
            // Spare above Stretch times the growable width is left unused. For example, with 100
            // of growable width, 40 spare is refused, since it is more than 30.
            if (spare <= grain || room <= 0 || spare > room * Stretch) { return; }
            // The spare is redistributed for up to four passes, because bands capped at their most
            // width hand their share on to the others.
            for (int pass = 0; pass < 4 && spare > grain; pass++)
            {
                room = 0;
                foreach (Setting setting in strip) { if (setting.Width < setting.Most - grain) { room += setting.Width; } }
                if (room <= 0) { break; }
                double scale = spare / room;
                double given = 0;
                foreach (Setting setting in strip)
                {
                    if (setting.Width >= setting.Most - grain) { continue; }
                    double grant = Math.Min(setting.Width * scale, setting.Most - setting.Width);
                    setting.Width += grant;
                    given += grant;
                }
                spare -= given;
            }
        }

        /// <summary>Divides a band's elements into rows and fixes its height, each row justified to the measure.</summary>
        private static void Settle(Setting setting, Rule rule)
        {
            double measure = setting.Width - 2 * rule.Cell;
            setting.Rows = new List<Row>();

            double depth = rule.Caption;
            foreach (List<Item> rowItems in Balance(setting.Items, measure, rule.Cell))
            {
                Justify(rowItems, measure, rule.Cell);
                Row row = new Row { Items = rowItems };
                foreach (Item item in rowItems)
                {
                    item.Label = Label(item, item.Width, rule);
                    row.Lines = Math.Max(row.Lines, item.Label.Count);
                    row.Rise = Math.Max(row.Rise, item.Rise);
                    row.Curved |= item.Curved;
                }
                row.Deep = rule.Deep(row.Lines, row.Rise, row.Curved);
                setting.Rows.Add(row);
                depth += row.Deep + rule.Cell;
            }
            setting.Height = depth;
        }

        /// <summary>
        /// Keeps the number of rows the greedy pass comes to, but chooses where they break so that
        /// the total of squared space left over in the rows is least, found by dynamic programme
        /// over the starts of rows; the greedy rows stand when no such division fits.
        /// </summary>
        private static List<List<Item>> Balance(List<Item> items, double inner, double gap)
        {
            List<List<Item>> greedy = Greedy(items, inner, gap);
            int rows = greedy.Count;
            int count = items.Count;
            // With one row, or no more items than rows, there is no choice of where to break.
            if (rows <= 1 || count <= rows) { return greedy; }

            double[] cumulative = new double[count + 1];
            for (int i = 0; i < count; i++) { cumulative[i + 1] = cumulative[i] + items[i].Natural; }

            // over[rows][k]: least total squared left-over space for the first k labels in <= rows
            // rows; from[rows][k]: where the last of those rows begins.
            double[,] over = new double[rows + 1, count + 1];
            int[,] from = new int[rows + 1, count + 1];
            for (int used = 0; used <= rows; used++)
            {
                for (int k = 0; k <= count; k++) { over[used, k] = double.PositiveInfinity; }
            }
            over[0, 0] = 0;
            for (int used = 1; used <= rows; used++)
            {
                // The upper bound of k leaves at least one item for each row still to come.
                for (int k = used; k <= count - (rows - used); k++)
                {
                    for (int j = k - 1; j >= used - 1; j--)
                    {
                        double occupied = cumulative[k] - cumulative[j] + (k - j - 1) * gap;
                        double left = inner - occupied;
                        // Going back through j only adds items to the row, so once it overflows,
                        // every earlier start overflows as well.
                        if (left < -(Math.Abs(inner) * 1e-09)) { break; }
                        if (double.IsPositiveInfinity(over[used - 1, j])) { continue; }
                        double total = over[used - 1, j] + left * left;
                        if (total < over[used, k]) { over[used, k] = total; from[used, k] = j; }
                    }
                }
            }
            // No division into exactly this many rows fits, so the greedy rows are used.
            if (double.IsPositiveInfinity(over[rows, count])) { return greedy; }

            List<List<Item>> taken = new List<List<Item>>(rows);
            int end = count;
            for (int used = rows; used >= 1; used--)
            {
                int start = from[used, end];
                taken.Insert(0, items.GetRange(start, end - start));
                end = start;
            }
            return taken;
        }

        private static List<List<Item>> Greedy(List<Item> items, double inner, double gap)
        {
            List<List<Item>> rows = new List<List<Item>>();
            List<Item> open = null;
            double used = 0;
            foreach (Item item in items)
            {
                if (open != null && Fits(used, item.Natural, inner, gap))
                {
                    open.Add(item);
                    used += gap + item.Natural;
                }
                else
                {
                    open = new List<Item> { item };
                    rows.Add(open);
                    used = item.Natural;
                }
            }
            return rows;
        }

        private static void Justify(List<Item> row, double inner, double gap)
        {
            double natural = 0;
            foreach (Item item in row) { natural += item.Natural; }
            double remainder = inner - (row.Count - 1) * gap;
            // Items are only ever widened to fill the row, never shrunk below their natural width.
            double scale = natural > 0 && remainder > natural ? remainder / natural : 1;
            foreach (Item item in row) { item.Width = item.Natural * scale; }
        }

        /// <summary>Places a setting's cells within the frame and records the band's box, caption mark and cells.</summary>
        private static void Lay(Setting setting, Plane plane, Patch frame, Rule rule)
        {
            Band band = setting.Band;
            band.Box = Frame(plane, frame);
            // The caption mark sits in the middle of the caption strip at the top of the frame.
            band.Mark = new Plane(plane.PointAt(frame.MiddleU, frame.V1 - rule.Caption / 2), plane.XAxis, plane.YAxis);

            Transform toWorld = Transform.PlaneToPlane(Plane.WorldXY, plane);
            double top = frame.V1 - rule.Caption;
            foreach (Row row in setting.Rows)
            {
                double rowTop = top - row.Deep;
                double below = row.Curved ? rule.Below : 0;
                // Centre is the outline's baseline, above the bottom pad, the label lines, the
                // label gap and, for curved rows, the room for the radius text.
                double centre = rowTop + rule.Bottom + row.Lines * rule.Line + rule.Drop + below;
                double left = frame.U0 + rule.Cell;
                foreach (Item item in row.Items)
                {
                    Patch cell = new Patch(left, rowTop, left + item.Width, top);
                    double middle = cell.U0 + rule.Left + (cell.Width - rule.Left - rule.Right) / 2;

                    Curve outline = item.Shape;
                    // Curve.Transform moves the item's shape itself, so the cell holds the same
                    // curve object the item does.
                    outline.Transform(toWorld * Transform.Translation(middle, centre, 0));

                    Cell mark = new Cell { Panel = item.Panel, Box = Frame(plane, cell), Shape = outline, Reach = plane.PointAt(middle, centre + item.Rise + rule.Offset) };
                    // The knee is set only for curved items, below the baseline, at the height of
                    // the radius text.
                    if (item.Curved) { mark.Knee = plane.PointAt(middle, centre - rule.Lift - rule.Figure / 2); }
                    if (item.Label.Count > 0)
                    {
                        double deep = item.Label.Count * rule.Line;
                        mark.Label = string.Join("\n", item.Label);
                        mark.Anchor = new Plane(plane.PointAt(middle, centre - below - rule.Drop - deep / 2), plane.XAxis, plane.YAxis);
                    }
                    band.Cells.Add(mark);
                    left += item.Width + rule.Cell;
                }
                top = rowTop - rule.Cell;
            }
        }

        /// <summary>
        /// The lines of an item's label at a width: wrapped into the measure, or one word a line
        /// when a word alone does not fit.
        /// </summary>
        private static List<string> Label(Item item, double width, Rule rule)
        {
            // When a word is too long for the measure, every word goes on a line of its own.
            return Wrap(item.Runs, width - rule.Left - rule.Right, rule) ?? Loose(item.Runs);
        }

        /// <summary>
        /// Each run's words wrapped into lines no wider than the room, or nothing when a word is
        /// too long for the measure.
        /// </summary>
        private static List<string> Wrap(List<Run> runs, double room, Rule rule)
        {
            if (runs.Count == 0 || room <= 0) { return null; }
            List<string> lines = new List<string>();
            foreach (Run run in runs)
            {
                string open = null;
                foreach (string word in run.Words)
                {
                    // A single word wider than the room makes the whole wrap fail, rather than
                    // split the word.
                    if (rule.Across(word, rule.Text) > room) { return null; }
                    string joined = open == null ? word : open + run.Join + word;
                    if (open != null && rule.Across(joined, rule.Text) > room)
                    {
                        lines.Add(open);
                        open = word;
                    }
                    else { open = joined; }
                }
                if (open != null) { lines.Add(open); }
            }
            return lines;
        }

        /// <summary>Each word on a line of its own, for a group the measure cannot hold in words.</summary>
        private static List<string> Loose(List<Run> runs)
        {
            List<string> lines = new List<string>();
            foreach (Run run in runs) { lines.AddRange(run.Words); }
            return lines;
        }

        /// <summary>The width a line of text takes at a text height, treating each character as the given width in text heights.</summary>
        internal static double Across(string line, double text, double wide)
        {
            // For example, "1200" at a text height of 2.5 with a width of 0.7 takes 4 × 2.5 × 0.7
            // = 7.
            return line.Length * text * wide;
        }

        /// <summary>The measure a radius is written in, by its value in metres.</summary>
        private static string Radius(double radius, double metres)
        {
            return "R" + (radius * metres).ToString("0.00", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// How a panel is written within its cell: each line of its own words, with a word
        /// continuing the line the one before it ends on without separating them. Failing that its
        /// height, and failing that nothing at all, which leaves the panel to be found by its order
        /// in the elevation.
        /// </summary>
        private static List<Run> Runs(Panel panel)
        {
            List<Run> runs = new List<Run>();
            if (!string.IsNullOrWhiteSpace(panel.Written))
            {
                // Each line of the written text becomes a run. Blank lines are dropped, and spaces
                // and tabs separate the words.
                foreach (string line in panel.Written.Replace("\r\n", "\n").Split('\n'))
                {
                    string[] split = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (split.Length > 0) { runs.Add(new Run(split, " ")); }
                }
                if (runs.Count > 0) { return runs; }
            }
            // With no written text the height is used as the label. The height label is a single
            // word, so it is never wrapped.
            if (panel.Height > 2.3283064365386963e-10) { runs.Add(new Run(new[] { "H " + Say(panel.Height) }, Between)); }
            return runs;
        }

        private static Curve Draw(Panel panel)
        {
            // Flat panels, and radii of 2^-32 or less, are drawn as a straight line of the panel's
            // length.
            if (panel.Flat || panel.Radius <= 2.3283064365386963e-10)
            {
                return new LineCurve(new Point3d(-panel.Length / 2, 0, 0), new Point3d(panel.Length / 2, 0, 0));
            }
            // Angle is in radians. An arc of a full turn or more is drawn as a whole circle.
            double angle = panel.Length / panel.Radius;
            if (angle >= 6.283185306946756) { return new ArcCurve(new Circle(Plane.WorldXY, panel.Radius)); }
            Plane plane = Plane.WorldXY;
            // The start is rotated so that the arc spans equally either side of +Y around the
            // origin. Prepare then re-centres it on its bounding box.
            plane.Rotate(Math.PI / 2 - angle / 2, Vector3d.ZAxis);
            return new ArcCurve(new Arc(plane, panel.Radius, angle));
        }

        private static Rectangle3d Frame(Plane plane, Patch patch)
        {
            return new Rectangle3d(plane, new Interval(patch.U0, patch.U1), new Interval(patch.V0, patch.V1));
        }

        /// <summary>A number in proportional terms, for figures which carry no unit with them.</summary>
        internal static string Say(double value)
        {
            double size = Math.Abs(value);
            // Fewer decimals as the value grows: 1234.5 gives "1235", 12.345 gives "12.3" and
            // 0.12345 gives "0.123".
            string format = size >= 100 ? "0" : size >= 10 ? "0.#" : size >= 1 ? "0.##" : "0.###";
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every measure the packing and the drawing agree on, defaulted where not asked for. The
        /// metric ones are carried in text heights so that the whole arrangement grows where the
        /// text does.
        /// </summary>
        private sealed class Rule
        {
            public Rule(double text, double heading, double figure, double gap, SpreadOptions options)
            {
                Text = text;
                Heading = heading;
                // A figure height of zero or less falls back to the text height.
                Figure = figure > 0 ? figure : text;
                Gutter = gap;
                // The cell margin is half the gutter between bands.
                Cell = gap * 0.5;
                Top = text * Padding(options.PadTop);
                Bottom = text * Padding(options.PadBottom);
                Left = text * Padding(options.PadLeft);
                Right = text * Padding(options.PadRight);
                Lift = text * 0.5;
                Drop = text * Padding(options.LabelGap, 0.5);
                // The caption strip is one and a half heading heights deep.
                Caption = heading * 1.5;
                Metres = options.ToMetres > 0 ? options.ToMetres : 1;
                Wide = options.CharacterWidth > 0 ? options.CharacterWidth : Spread.Wide;
                Spacing = options.LineSpacing > 0 ? options.LineSpacing : Leading;
                Ruler = options.Measure;
            }

            /// <summary>The same measurement the drawing prints by, asked of a font rather than of an average; null when none was given.</summary>
            private Func<string, double> Ruler { get; }

            /// <summary>
            /// Negative, NaN and infinite padding falls back to a default, which is 0.3 unless
            /// another fallback is given.
            /// </summary>
            private static double Padding(double value, double fallback = Stretch)
            {
                return value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value) ? value : fallback;
            }

            /// <summary>The gap between lines of a label, in text heights.</summary>
            public double Spacing { get; }

            /// <summary>The factor that turns drawing units into metres.</summary>
            public double Metres { get; }

            /// <summary>The figure height, in drawing units.</summary>
            public double Figure { get; }

            /// <summary>The mean width of a character in units of its height.</summary>
            public double Wide { get; }

            /// <summary>How far the dimension line stands out from the outline.</summary>
            public double Offset { get { return Figure * DimensionOffset; } }

            /// <summary>How far the outline is cleared, so that it is set off from the dimension line.</summary>
            public double Clear { get { return Figure * FigureGap; } }

            /// <summary>The length of an arrowhead.</summary>
            public double Arrow { get { return Figure * ArrowSize; } }

            /// <summary>The height a straight figure stands, above its baseline.</summary>
            public double Above { get { return Offset + Clear + Figure; } }

            /// <summary>The height a curved figure stands below its chord.</summary>
            public double Below { get { return Figure + Lift; } }

            /// <summary>A measurement over a line, by the same table the drawing prints by where there is one; otherwise a wide taken with the height.</summary>
            public double Across(string line, double height)
            {
                if (Ruler == null) { return Spread.Across(line, height, Wide); }
                // The ruler gives a width per unit of height, so it is scaled by the height asked
                // for.
                return Ruler(line) * height;
            }

            public double Text { get; }
            public double Heading { get; }
            public double Gutter { get; }
            public double Cell { get; }
            public double Top { get; }
            public double Bottom { get; }
            public double Left { get; }
            public double Right { get; }
            public double Lift { get; }
            public double Drop { get; }
            public double Caption { get; }

            /// <summary>The distance between lines of a label.</summary>
            public double Line { get { return Text * Spacing; } }

            /// <summary>The depth a row of cells takes, with its labels and its figure.</summary>
            public double Deep(int lines, double rise, bool curved)
            {
                // The order of this sum follows Lay, from the bottom up: the bottom pad, the label
                // lines, the label gap, the radius text, the outline's rise, the dimension, and
                // the top pad.
                return Top + Bottom + lines * Line + Drop + (curved ? Below : 0) + rise + Above;
            }
        }

        private sealed class Setting
        {
            public Band Band { get; set; }

            /// <summary>The smallest width no word of the band is divided at.</summary>
            public double Least { get; set; }

            /// <summary>The width at which every element of the band lies in one row.</summary>
            public double Most { get; set; }

            /// <summary>The work the band comes to, used to propose how many bands share a strip.</summary>
            public double Area { get; set; }

            /// <summary>The measure the band takes up, from proposing its shelves to its own rows: the strip solver refines this within it.</summary>
            public double Width { get; set; }

            /// <summary>The band's rows at its width, in the order they lie in.</summary>
            public List<Row> Rows { get; set; }

            /// <summary>The height the band comes to over its rows.</summary>
            public double Height { get; set; }

            /// <summary>Every element of the band, with its measurements and, once settled, its position.</summary>
            public List<Item> Items { get; } = new List<Item>();
        }

        /// <summary>Bands proposed side by side over one strip, with the tallest of them.</summary>
        private sealed class Strip
        {
            public List<Setting> Bands { get; set; }

            public double Depth { get; set; }
        }

        /// <summary>One element of a band's geometry, before it is placed.</summary>
        private sealed class Item
        {
            public Panel Panel { get; set; }

            public Curve Shape { get; set; }

            /// <summary>The height the figure comes to above its lowest point.</summary>
            public double Rise { get; set; }

            public bool Curved { get; set; }

            /// <summary>The least width at which its label stays in words.</summary>
            public double Natural { get; set; }

            /// <summary>How many lines its label takes at its natural width.</summary>
            public int Lines { get; set; }

            /// <summary>The words comprising the element's label</summary>
            public List<Run> Runs { get; set; }

            /// <summary>The width it gets in its row, which the strip solver allows to grow.</summary>
            public double Width { get; set; }

            /// <summary>The words once settled, one per line from the top.</summary>
            public List<string> Label { get; set; }
        }

        /// <summary>One row of a band's cells, sharing out the band's measure between them.</summary>
        private sealed class Row
        {
            public List<Item> Items { get; set; }

            /// <summary>The most lines any element of the row comes to, so that the row lays to a single depth.</summary>
            public int Lines { get; set; }

            /// <summary>How far above its snap line the row's figure reaches.</summary>
            public double Rise { get; set; }

            public bool Curved { get; set; }

            /// <summary>The depth the row comes to below the band's snap line.</summary>
            public double Deep { get; set; }
        }

        /// <summary>Words belonging together, joined by a separator.</summary>
        private sealed class Run
        {
            public Run(IReadOnlyList<string> words, string join)
            {
                Words = words;
                Join = join;
            }

            public IReadOnlyList<string> Words { get; }

            public string Join { get; }
        }
    }
}
