/*
 * A settable bag of approximation settings: two minimums and a tolerance, flags that allow or
 * force segment kinds, and iteration and sample counts, with defaults.
 */
namespace FacadeTools.Core;

public sealed class ApproximationOptions
{
    public double MinimumSegmentLength { get; set; }
    public double MinimumRadius { get; set; }
    public bool ForceArcs { get; set; }
    public double Tolerance { get; set; } = 1;
    public bool AllowLines { get; set; } = true;
    public bool AllowArcs { get; set; } = true;
    public bool AllowEllipses { get; set; } = true;
    public int RefineIterations { get; set; } = 12;
    public int Samples { get; set; } = 48;
}
