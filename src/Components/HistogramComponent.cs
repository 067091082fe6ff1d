/*
 * Bins a list of numbers into a histogram, outputs its edges, counts, per-bar shares and two
 * marker values, and draws the chart on the canvas through HistogramAttributes. Each solve reads
 * the eight inputs, refreshes the shared Options and Stops, and replaces Model with the result of
 * HistogramModel.Build. The canvas drawing, the PNG export and the clipboard copy then read those
 * members plus ChartSize instead of the inputs. Menu changes go through Toggle so each is undoable
 * and redrawn, and Write and Read carry the chart size and three display flags across saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FacadeTools.Core;
using Grasshopper.Kernel;
using GH_IO.Serialization;

namespace FacadeTools.Components
{
    /// <summary>
    /// Grasshopper component that builds a histogram from a list of numbers.
    ///
    /// Inputs are plain data (numbers and colours) so it can feed on anything; outputs carry
    /// both the raw geometry of the bins (edges) and the aggregated counts, since the drawing
    /// and the statistics are rarely wanted separately.
    /// </summary>
    public class HistogramComponent : GH_Component
    {
        /// <summary>Default size of the drawing, in pixels at the canvas's current zoom.</summary>
        internal static readonly Size DefaultChartSize = new Size(340, 200);

        /// <summary>Below this the axis labels collide and the chart stops reading.</summary>
        internal static readonly Size MinimumChartSize = new Size(180, 110);

        /// <summary>
        /// Backing field for ChartSize; it starts at the default and only changes through the
        /// clamping setter.
        /// </summary>
        private Size _chartSize = DefaultChartSize;

        /// <summary>Colour stops of the most recent solve, kept so the export uses the same colours.</summary>
        internal List<Color> Stops { get; } = new List<Color>();

        /// <summary>Options of the most recent solve, kept so the export uses the same options.</summary>
        internal ChartOptions Options { get; } = new ChartOptions();

        /// <summary>
        /// Model of the most recent solve, kept so the export needs no documents and no inputs.
        /// </summary>
        internal HistogramModel? Model { get; private set; }

        /// <summary>Size the chart is drawn at the moment it is exported or shown.</summary>
        internal Size ChartSize
        {
            get { return _chartSize; }
            set
            {
                // Each dimension is raised to its minimum on its own: (100, 300) becomes (180,
                // 300), and (400, 50) becomes (400, 110).
                int width = Math.Max(MinimumChartSize.Width, value.Width);
                int height = Math.Max(MinimumChartSize.Height, value.Height);
                _chartSize = new Size(width, height);
            }
        }

        public HistogramComponent()
            : base("Histogram", "Hist",
                "Bins a list of numbers and draws the distribution as a bar chart on the canvas. "
                + "Two dotted markers show where a chosen percentile range falls, so the typical "
                + "spread of the data is easy to read off.",
                "Facade Tools", "3 Present")
        {
        }

        public override Guid ComponentGuid
        {
            // Grasshopper finds saved instances of the component by this GUID, so a different
            // value would leave existing files unable to locate it.
            get { return new Guid("b5771431-c68f-4c46-ad63-c9eb46e43574"); }
        }

        protected override Bitmap Icon
        {
            get { return Iconography.Histogram; }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        /// <summary>
        /// Uses custom attributes, which draw the chart on the canvas.
        /// </summary>
        public override void CreateAttributes()
        {
            // Replaces the standard attributes so the chart is laid out and drawn on the canvas;
            // Toggle relies on Attributes.ExpireLayout to pick up a new ChartSize.
            m_attributes = new HistogramAttributes(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The order of registration fixes the indices 0 to 7 that SolveInstance reads with
            // GetData, so inserting an input shifts every later index.
            pManager.AddNumberParameter("Data", "D", "Numbers to bin and plot.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Bins", "B",
                "Number of bars. Leave at 0 to choose a sensible count from the "
                + "size of the data set.", GH_ParamAccess.item, 0);
            pManager.AddColourParameter("Colours", "C",
                "Gradient stops spread across the bars, left to right. Feed it a Gradient sampled "
                + "over a few values, or any list of colours. One colour fills every bar; none uses "
                + "the default.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Lower %", "L",
                "Percentile for the left dotted marker. 5 with an upper of 95 brackets the middle "
                + "90% of the data; 0 and 10 would show the bottom 10%.",
                GH_ParamAccess.item, 5.0);
            pManager.AddNumberParameter("Upper %", "U",
                "Percentile for the right dotted marker.", GH_ParamAccess.item, 95.0);
            // Index 5; any value above 0 moves the markers from percentiles to the densest range,
            // and SolveInstance reports that with a remark.
            pManager.AddNumberParameter("Densest %", "S",
                "Set this above 0 to move the markers to the NARROWEST range holding that share of "
                + "the data - the range most of the values actually sit in. 80 answers \"which band "
                + "covers 80% of my numbers\". Percentiles trim an equal count off each end instead, "
                + "which stretches out along a long tail. When this is above 0 the Lower % and Upper % "
                + "inputs are ignored.",
                GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("X Labels", "X",
                "How many value labels to print along the horizontal axis.",
                GH_ParamAccess.item, 6);
            pManager.AddIntegerParameter("Y Labels", "Y",
                "How many gridlines and labels to print up the vertical axis.",
                GH_ParamAccess.item, 5);

            // Optional, so the chart falls back to the default colours when nothing is connected.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs 0 to 5 are filled in this order by the SetData calls at the end of
            // SolveInstance.
            pManager.AddNumberParameter("Edges", "E",
                "Bin boundaries; one more than the number of bars.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Counts", "N",
                "How many samples fell into each bar.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Frequency", "F",
                "Each bar's share of the data, from 0 to 1.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Lower", "L",
                "Data value at the lower marker.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Upper", "U",
                "Data value at the upper marker.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Coverage", "S",
                "Share of the data actually falling between the two markers, 0 to 1.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var data = new List<double>();
            // Without readable Data the solve stops here, before Options, Stops or Model are
            // replaced, and every output stays empty.
            if (!DA.GetDataList(0, data))
            {
                return;
            }

            int requestedBins = 0;
            DA.GetData(1, ref requestedBins);

            var supplied = new List<Color>();
            DA.GetDataList(2, supplied);

            // Start values match the registered defaults, so an input left unread still gives the
            // same result as its default.
            double lowerPercentile = 5.0;
            double upperPercentile = 95.0;
            double coverage = 0.0;
            DA.GetData(3, ref lowerPercentile);
            DA.GetData(4, ref upperPercentile);
            DA.GetData(5, ref coverage);

            int xLabels = 6;
            int yLabels = 5;
            DA.GetData(6, ref xLabels);
            DA.GetData(7, ref yLabels);

            // Coverage is checked first, so when it is above 0 no swap remark appears even if
            // Lower % exceeds Upper %, because the percentiles are not used.
            if (coverage > 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Markers show the narrowest range holding " + coverage.ToString("0.#")
                    + "% of the data; Lower % and Upper % are ignored.");
            }
            else if (lowerPercentile > upperPercentile)
            {
                // The model swaps them rather than failing; saying so beats a silent swap,
                // which would otherwise just look like the marker is on the wrong side.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Lower % is above Upper %; the two markers have been swapped.");
            }

            // Label counts pass through ChartOptions.ClampLabels before they reach the chart.
            Options.XLabels = ChartOptions.ClampLabels(xLabels);
            Options.YLabels = ChartOptions.ClampLabels(yLabels);

            // Cleared and refilled rather than replaced, because Stops is a get-only list read by
            // the drawing and export; an empty Colours input leaves it empty.
            Stops.Clear();
            Stops.AddRange(supplied);

            var model = HistogramModel.Build(data, requestedBins,
                lowerPercentile, upperPercentile, coverage);
            // Stored before the empty check, so the canvas and export see this solve's model even
            // when it holds no samples.
            Model = model;

            if (model.SampleCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No usable numbers in Data.");
                return;
            }

            // The gap between inputs and kept samples is what gets reported: 10 inputs with a
            // SampleCount of 8 give "2 value(s) were not finite…".
            if (model.SampleCount < data.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    (data.Count - model.SampleCount) + " value(s) were not finite and have been ignored.");
            }

            // One share per bar from the model, so Frequency lines up with Counts index for index.
            var fractions = new double[model.BinCount];
            for (int bar = 0; bar < model.BinCount; bar++)
            {
                fractions[bar] = model.Fraction(bar);
            }

            DA.SetDataList(0, model.Edges);
            DA.SetDataList(1, model.Counts);
            DA.SetDataList(2, fractions);
            DA.SetData(3, model.LowerBound);
            DA.SetData(4, model.UpperBound);
            DA.SetData(5, model.Coverage);
        }

        // -- Canvas menu options ------------------------------------------------------------

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Each check mark reads Options at the moment the menu is built; the click flips the
            // flag through Toggle.
            Menu_AppendItem(menu, "Show bar counts", (s, e) => Toggle(() =>
                Options.ShowCounts = !Options.ShowCounts), true, Options.ShowCounts);

            Menu_AppendItem(menu, "Vertical axis as percentage", (s, e) => Toggle(() =>
                Options.PercentAxis = !Options.PercentAxis), true, Options.PercentAxis);

            Menu_AppendItem(menu, "Show percentile markers", (s, e) => Toggle(() =>
                Options.ShowBounds = !Options.ShowBounds), true, Options.ShowBounds);

            Menu_AppendSeparator(menu);

            var export = Menu_AppendItem(menu, "Export PNG…");
            AddScaleItems(export, scale => ExportPng(scale));

            var copy = Menu_AppendItem(menu, "Copy PNG to clipboard");
            AddScaleItems(copy, scale => CopyPng(scale));

            Menu_AppendSeparator(menu);

            Menu_AppendItem(menu, "Set chart size…", (s, e) => SetChartSize());
            // Goes through Toggle so resetting the size is undoable and relays out the component.
            Menu_AppendItem(menu, "Reset chart size", (s, e) => Toggle(() =>
                ChartSize = DefaultChartSize));
        }

        private void AddScaleItems(ToolStripMenuItem parent, Action<int> action)
        {
            // At the default 340 × 200 size the labels read 340 × 200, 680 × 400, 1020 × 600 and
            // 1360 × 800 px, and each click hands its own factor to action.
            foreach (int factor in new[] { 1, 2, 3, 4 })
            {
                var item = new ToolStripMenuItem(
                    factor + "×   " + (ChartSize.Width * factor) + " × "
                    + (ChartSize.Height * factor) + " px");
                item.Click += (s, e) => action(factor);
                parent.DropDownItems.Add(item);
            }
        }

        private void SetChartSize()
        {
            try
            {
                // The dialog is given the current size and the minimum, and the using block
                // disposes it whether or not the user confirms.
                using (var dialog = new ChartSizeForm(ChartSize, MinimumChartSize))
                {
                    // A cancelled dialog returns without recording an undo step or changing
                    // anything.
                    if (dialog.ShowDialog(Grasshopper.Instances.DocumentEditor) != DialogResult.OK)
                    {
                        return;
                    }
                    // The chosen size still passes through the ChartSize setter, so it is clamped
                    // to the minimum.
                    Toggle(() => ChartSize = dialog.ChosenSize);
                }
            }
            catch (Exception ex)
            {
                // Failures go to Rhino's command history through Log instead of propagating out of
                // the menu handler.
                Log.Error("setting the chart size", ex);
            }
        }

        private void Toggle(Action change)
        {
            // The undo record is taken before change runs, so undo restores the settings as they
            // were.
            RecordUndoEvent("Histogram settings");
            change();
            // Layout is expired because a new ChartSize changes the component's bounds; the
            // preview expiry and canvas refresh redraw the chart with new options without a new
            // solve.
            Attributes.ExpireLayout();
            ExpirePreview(true);
            Grasshopper.Instances.ActiveCanvas?.Refresh();
        }

        private void ExportPng(int scale)
        {
            try
            {
                // Uses the stored Model, Stops and Options, so the file matches the last solve and
                // the chart on screen; NickName is passed along with the size and scale.
                PngExporter.Export(Model, Stops, Options, ChartSize, scale, NickName);
            }
            catch (Exception ex)
            {
                Log.Error("exporting the chart", ex);
            }
        }

        private void CopyPng(int scale)
        {
            try
            {
                PngExporter.CopyToClipboard(Model, Stops, Options, ChartSize, scale);
            }
            catch (Exception ex)
            {
                Log.Error("copying the chart", ex);
            }
        }

        // -- Serialization ------------------------------------------------------------------

        // Without these the chart forgot its user's size and toggles every time the file was
        // reopened.
        public override bool Write(GH_IWriter writer)
        {
            // Key names must match those read in Read; the component's own entries are written
            // before base.Write adds the standard ones.
            writer.SetInt32("ChartWidth", ChartSize.Width);
            writer.SetInt32("ChartHeight", ChartSize.Height);
            writer.SetBoolean("ShowCounts", Options.ShowCounts);
            writer.SetBoolean("PercentAxis", Options.PercentAxis);
            writer.SetBoolean("ShowBounds", Options.ShowBounds);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // Defaults stand in for any key missing from the file, so a file without these entries
            // opens at the default size.
            int width = DefaultChartSize.Width;
            int height = DefaultChartSize.Height;
            if (reader.ItemExists("ChartWidth")) width = reader.GetInt32("ChartWidth");
            if (reader.ItemExists("ChartHeight")) height = reader.GetInt32("ChartHeight");
            // Assigned through the setter, so a stored size below the minimum is raised on load.
            ChartSize = new Size(width, height);

            if (reader.ItemExists("ShowCounts")) Options.ShowCounts = reader.GetBoolean("ShowCounts");
            if (reader.ItemExists("PercentAxis")) Options.PercentAxis = reader.GetBoolean("PercentAxis");
            if (reader.ItemExists("ShowBounds")) Options.ShowBounds = reader.GetBoolean("ShowBounds");

            return base.Read(reader);
        }
    }
}
