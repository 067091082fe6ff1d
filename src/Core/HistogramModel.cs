using System;
using System.Collections.Generic;

namespace FacadeTools.Core
{
    /// <summary>
    /// Builds and interrogates the numbers behind the histogram widget: how many
    /// values fell in each bin, the percentile markers that set the band of valid
    /// values, and the fraction of values that sit inside that band.
    /// </summary>
    internal sealed class HistogramModel
    {
        private readonly double[] _sorted;

        private HistogramModel(double[] sorted, double[] edges, int[] counts,
            double lowerPercent, double upperPercent, double densestPercent)
        {
            _sorted = sorted;
            Edges = edges;
            Counts = counts;
            LowerPercent = lowerPercent;
            UpperPercent = upperPercent;
            DensestPercent = densestPercent;
            // A positive densest percent overrides the lower and upper percents for the bounds.
            UsesDensestInterval = densestPercent > 0.0;

            if (UsesDensestInterval)
            {
                double low, high;
                NarrowestInterval(sorted, densestPercent, out low, out high);
                LowerBound = low;
                UpperBound = high;
            }
            else
            {
                LowerBound = Percentile(lowerPercent);
                UpperBound = Percentile(upperPercent);
            }

            int peak = 0;
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] > peak) { peak = counts[i]; }
            }
            PeakCount = peak;
        }

        /// <summary>Bin boundaries, Length = Counts.Length + 1, strictly increasing.</summary>
        public double[] Edges { get; }

        public int[] Counts { get; }
        public int BinCount => Counts.Length;
        public int SampleCount => _sorted.Length;
        public int PeakCount { get; }
        public double Minimum => _sorted.Length == 0 ? 0.0 : _sorted[0];
        public double Maximum => _sorted.Length == 0 ? 0.0 : _sorted[_sorted.Length - 1];

        public double LowerPercent { get; }

        public double UpperPercent { get; }

        /// <summary>
        /// The coverage the optimal placement was asked for, or 0 when the band
        /// is set by hand through <see cref="LowerPercent"/>/<see cref="UpperPercent"/>.
        /// </summary>
        public double DensestPercent { get; }

        public bool UsesDensestInterval { get; }
        public double LowerBound { get; }
        public double UpperBound { get; }

        /// <summary>The share of the data the two markers currently leave in, 0–1.</summary>
        public double Coverage => SampleCount == 0
            ? 0.0
            : (double)CountWithinBounds() / SampleCount;

        /// <summary>The tallest bin, as a share of every sample.</summary>
        public double PeakFraction => SampleCount == 0 ? 0.0 : (double)PeakCount / SampleCount;

        public double Fraction(int bin) => SampleCount == 0
            ? 0.0
            : (double)Counts[bin] / SampleCount;

        /// <summary>How many samples fall inside the two markers, inclusive either end.</summary>
        public int CountWithinBounds()
        {
            int inside = 0;
            for (int i = 0; i < _sorted.Length; i++)
            {
                if (_sorted[i] >= LowerBound && _sorted[i] <= UpperBound)
                {
                    inside++;
                }
            }
            return inside;
        }

        /// <summary>
        /// The value that percent of the data sits at or below, by linear
        /// interpolation between ranks.
        /// </summary>
        /// <param name="percent">0–100.</param>
        public double Percentile(double percent)
        {
            if (_sorted.Length == 0)
            {
                return 0.0;
            }
            if (percent <= 0.0)
            {
                return _sorted[0];
            }
            if (percent >= 100.0)
            {
                return _sorted[_sorted.Length - 1];
            }

            // Example: five values at 30 percent gives rank 1.2, so the result is 20 percent of
            // the way from the second to the third value.
            double rank = (percent / 100.0) * (_sorted.Length - 1);
            int lo = (int)Math.Floor(rank);
            int hi = (int)Math.Ceiling(rank);

            if (lo == hi)
            {
                return _sorted[lo];
            }

            double t = rank - lo;
            return _sorted[lo] + ((_sorted[hi] - _sorted[lo]) * t);
        }

        /// <summary>
        /// The narrowest window holding at least coveragePercent of a sorted
        /// list.
        /// </summary>
        internal static void NarrowestInterval(double[] sorted, double coveragePercent,
            out double low, out double high)
        {
            low = 0.0;
            high = 0.0;
            if (sorted == null || sorted.Length == 0)
            {
                return;
            }

            low = sorted[0];
            high = sorted[sorted.Length - 1];

            coveragePercent = Clamp(coveragePercent, 0.0, 100.0);
            if (coveragePercent >= 100.0)
            {
                return;
            }

            // The number of values the window has to hold, at least one.
            int need = (int)Math.Ceiling((coveragePercent / 100.0) * sorted.Length);
            if (need < 1) { need = 1; }
            // A window needing every value is the full range already set above.
            if (need >= sorted.Length)
            {
                return;
            }

            double best = double.PositiveInfinity;
            int start = 0;
            for (int i = 0; i + need - 1 < sorted.Length; i++)
            {
                double width = sorted[i + need - 1] - sorted[i];
                // Strict less-than keeps the leftmost of equally narrow windows.
                if (width < best)
                {
                    best = width;
                    start = i;
                }
            }

            low = sorted[start];
            high = sorted[start + need - 1];
        }

        /// <summary>
        /// Distributes data into bins. binCount 0 picks a bin count by Sturges'
        /// rule, capped at 60 so the control never draws an unreadable comb.
        /// </summary>
        /// <param name="data">Finite and non-finite values; NaN and infinities are dropped.</param>
        /// <param name="requestedBins">0 for automatic.</param>
        /// <param name="lowerPercent">0–100.</param>
        /// <param name="upperPercent">0–100, normalised against lowerPercent.</param>
        /// <param name="densestPercent">
        /// The coverage to place the interval over (see <see cref="NarrowestInterval"/>),
        /// or 0 to use lowerPercent/upperPercent.
        /// </param>
        public static HistogramModel Build(IEnumerable<double> data, int requestedBins,
            double lowerPercent, double upperPercent, double densestPercent = 0.0)
        {
            var list = new List<double>();
            if (data != null)
            {
                foreach (double v in data)
                {
                    if (double.IsNaN(v) || double.IsInfinity(v))
                    {
                        continue;
                    }
                    list.Add(v);
                }
            }

            double[] sorted = list.ToArray();
            Array.Sort(sorted);

            lowerPercent = Clamp(lowerPercent, 0.0, 100.0);
            upperPercent = Clamp(upperPercent, 0.0, 100.0);
            densestPercent = Clamp(densestPercent, 0.0, 100.0);
            // Swapping keeps the lower marker at or below the upper one whatever order the caller
            // gave.
            if (upperPercent < lowerPercent)
            {
                double swap = lowerPercent;
                lowerPercent = upperPercent;
                upperPercent = swap;
            }

            if (sorted.Length == 0)
            {
                // With no data, one empty bin from 0 to 1 keeps Edges and Counts well formed.
                return new HistogramModel(sorted, new[] { 0.0, 1.0 }, new[] { 0 }, lowerPercent, upperPercent, densestPercent);
            }

            int binCount = requestedBins > 0 ? requestedBins : AutoBinCount(sorted.Length);
            if (binCount < 1) { binCount = 1; }
            // An explicit request is capped at 500 bins; the automatic count is capped lower, at
            // 60.
            if (binCount > 500) { binCount = 500; }

            double min = sorted[0];
            double max = sorted[sorted.Length - 1];

            if (max - min <= double.Epsilon)
            {
                // A flat run of identical values still needs a visible bar
                // width; nudge the range out by a relative margin.
                double pad = Math.Abs(min) > 1e-9 ? Math.Abs(min) * 0.05 : 0.5;
                min -= pad;
                max += pad;
                binCount = 1;
            }

            double width = (max - min) / binCount;

            var edges = new double[binCount + 1];
            for (int i = 0; i <= binCount; i++)
            {
                edges[i] = min + (width * i);
            }
            // The last edge is set to max exactly, so rounding in width times count cannot leave
            // it short.
            edges[binCount] = max;

            var counts = new int[binCount];
            for (int i = 0; i < sorted.Length; i++)
            {
                double v = sorted[i];

                int bin = (int)((v - min) / width);
                // The maximum value lands exactly on the top edge and is folded into the last bin.
                if (bin >= binCount)
                {
                    bin = binCount - 1;
                }
                if (bin < 0)
                {
                    bin = 0;
                }

                counts[bin]++;
            }

            return new HistogramModel(sorted, edges, counts, lowerPercent, upperPercent, densestPercent);
        }

        private static int AutoBinCount(int sampleCount)
        {
            if (sampleCount <= 1)
            {
                return 1;
            }
            // Example: 100 samples give ceil(log2 100) + 1 = 8 bins.
            int suggested = (int)Math.Ceiling(Math.Log(sampleCount, 2.0)) + 1;
            if (suggested < 1) { suggested = 1; }
            if (suggested > 60) { suggested = 60; }
            return suggested;
        }

        private static double Clamp(double v, double min, double max)
        {
            // NaN clamps to the minimum, since comparisons with NaN are always false.
            if (double.IsNaN(v)) { return min; }
            if (v < min) { return min; }
            if (v > max) { return max; }
            return v;
        }
    }
}
