using System;
using System.Collections.Generic;
using System.Drawing;

namespace FacadeTools.Core;

/// <summary>
/// An ordered list of colours sampled between the first and last stop.
/// </summary>
internal static class ColourRamp
{
    public static readonly Color Default = Color.FromArgb(255, 92, 126, 158);

    /// <summary>
    /// Position is clamped to [0, 1]. An empty list answers with <see cref="Default"/> rather
    /// than throwing.
    /// </summary>
    public static Color Sample(IList<Color> stops, double t)
    {
        if (stops == null || stops.Count == 0) return Default;
        // A single stop is returned as is, with no interpolation.
        if (stops.Count == 1) return stops[0];

        // A NaN position is treated as 0, giving the first stop.
        if (double.IsNaN(t)) t = 0;
        if (t < 0) t = 0;
        if (t > 1) t = 1;

        // With 3 stops and t = 0.75, scaled = 1.5, so the result is halfway between stops 1 and 2.
        double scaled = t * (stops.Count - 1);
        int lower = (int)Math.Floor(scaled);
        // Only t = 1 reaches here, and it returns the last stop exactly instead of indexing past
        // the end.
        if (lower >= stops.Count - 1) return stops[stops.Count - 1];

        return Lerp(stops[lower], stops[lower + 1], scaled - lower);
    }

    /// <summary>
    /// <paramref name="count"/> colours sampled evenly from the first stop to the last.
    /// </summary>
    public static Color[] Spread(IList<Color> stops, int count)
    {
        if (count < 0) count = 0;
        var colours = new Color[count];
        for (int i = 0; i < count; i++)
        {
            // A count of 1 samples only the first stop; a negative count gives an empty array.
            double t = count <= 1 ? 0 : (double)i / (count - 1);
            colours[i] = Sample(stops, t);
        }
        return colours;
    }

    static Color Lerp(Color a, Color b, double t) => Color.FromArgb(
        Round(a.A + (b.A - a.A) * t),
        Round(a.R + (b.R - a.R) * t),
        Round(a.G + (b.G - a.G) * t),
        Round(a.B + (b.B - a.B) * t));

    static int Round(double v)
    {
        int n = (int)Math.Round(v);
        // Results are clamped to the 0-255 range that Color.FromArgb accepts.
        return n < 0 ? 0 : (n > 255 ? 255 : n);
    }
}
