namespace FacadeTools.Components
{
    /// <summary>
    /// How a distribution chart is drawn — the editable look of a report chart.
    /// </summary>
    internal sealed class ChartOptions
    {
        /// <summary>
        /// Both counts are kept to at least two labels, because spacing divides by count - 1.
        /// </summary>
        public const int MinAxisLabels = 2;
        public const int MaxAxisLabels = 30;

        /// <summary>How many labels sit on the horizontal axis, its two ends included.</summary>
        public int XLabels { get; set; } = 6;

        /// <summary>How many gridlines and labels the count axis has, its base included.</summary>
        public int YLabels { get; set; } = 5;

        /// <summary>Whether each bar is topped with its sample count.</summary>
        public bool ShowCounts { get; set; } = true;

        /// <summary>The count axis in percent; off, it is counts.</summary>
        public bool PercentAxis { get; set; } = true;

        /// <summary>Whether the lower and upper default bounds are marked.</summary>
        public bool ShowBounds { get; set; } = true;

        /// <summary>Holds an axis label count to its legal range.</summary>
        public static int ClampLabels(int value)
        {
            if (value < MinAxisLabels) { return MinAxisLabels; }
            if (value > MaxAxisLabels) { return MaxAxisLabels; }
            return value;
        }
    }
}
