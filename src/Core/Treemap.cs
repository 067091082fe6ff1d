using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace FacadeTools.Core;

/// <summary>
/// Patches proportional to their areas, in visually squarish rows: a squarified treemap.
/// </summary>
public static class Treemap
{
    /// <summary>
    /// How many patches go in each shelf, given a span of <paramref name="width"/> over which the weights lay
    /// out. A shelf grows while its patches get squarer, or while it is still thinner than
    /// <paramref name="least"/>; the last shelf takes what would otherwise be left too thin behind it.
    /// </summary>
    public static List<int> Runs(IReadOnlyList<double> areas, double width, double shape, double least)
    {
        var runs = new List<int>();
        var count = areas?.Count ?? 0;
        if (count == 0)
        {
            return runs;
        }
        // With no span to lay out over, everything goes in one shelf.
        if (width <= 0)
        {
            runs.Add(count);
            return runs;
        }
        if (shape <= 0)
        {
            shape = 1;
        }

        var share = Shares(areas, count, out var total);
        return Squarest(share, total, width, shape, least);
    }

    private static List<int> Squarest(double[] share, double total, double span, double shape, double least)
    {
        var count = share.Length;
        var runs = new List<int>();
        var remaining = total;

        var at = 0;
        // remaining can reach zero before at reaches count once zero shares are at the end; the
        // loop after it gathers them into a final run.
        while (at < count && remaining > 0)
        {
            var taken = 1;
            var weight = share[at];
            var worst = Squareness(share, at, 1, weight, span, shape);

            for (; at + taken < count; taken++)
            {
                var widened = weight + share[at + taken];
                var widenedWorst = Squareness(share, at, taken + 1, widened, span, shape);

                // A shelf thinner than least keeps growing even if squareness worsens.
                if (!(weight / span < least) && widenedWorst > worst)
                {
                    break;
                }

                worst = widenedWorst;
                weight = widened;
            }

            var height = weight / span;
            var left = (remaining - weight) / span;
            // If what is left after this shelf would be thinner than least, or than half this
            // shelf when least is not positive, the rest is absorbed here. For example, with
            // height 4 and a span of 10 left for remaining weight 15, left is 1.5, which is below
            // 2.
            if (at + taken < count
                && (least > 0 ? left < least : left < height * 0.5))
            {
                // The last shelf is what is left of the span, so whatever would make a ragged edge goes into
                // it rather than into a run that cannot be fixed.
                taken = count - at;
                weight = remaining;
            }

            runs.Add(taken);
            remaining -= weight;
            at += taken;
        }

        if (at < count)
        {
            runs.Add(count - at);
        }
        return runs;
    }

    /// <summary>
    /// The weights with negative, infinite and NaN ones taken as zero.
    /// </summary>
    private static double[] Shares(IReadOnlyList<double> weights, int count, out double total)
    {
        var share = new double[count];
        total = 0;
        for (var i = 0; i < count; i++)
        {
            var weight = weights[i];
            // Negative, infinite and NaN weights count as zero; zero-share patches make any run
            // that holds them score MaxValue.
            share[i] = weight > 0 && !double.IsInfinity(weight) && !double.IsNaN(weight) ? weight : 0;
            total += share[i];
        }

        if (total > 0)
        {
            return share;
        }

        // All patches at zero: each gets an even share instead.
        for (var i = 0; i < count; i++)
        {
            share[i] = 1;
        }
        total = count;
        return share;
    }

    /// <summary>
    /// The mean aspect ratio of a run's patches against <paramref name="shape"/>; MaxValue when the run has no
    /// extent to measure.
    /// </summary>
    private static double Squareness(double[] share, int at, int count, double weight, double span, double shape)
    {
        if (span <= 0 || weight <= 0)
        {
            return double.MaxValue;
        }

        var height = weight / span;
        var total = 0d;
        for (var i = 0; i < count; i++)
        {
            var width = span * (share[at + i] / weight);
            if (width <= 0)
            {
                return double.MaxValue;
            }
            // The ratio is taken against the wanted shape and folded so 2 and 0.5 both score 2; 1
            // is perfect.
            var ratio = width / height / shape;
            total += Math.Max(ratio, 1 / ratio);
        }
        return total / count;
    }
}
