namespace FacadeTools.Components {

    /// <summary>
    /// Rounding a value onto a lattice of whole multiples of a step.
    /// </summary>
    internal static class Snapping {

        /// <summary>The default step to snap to, in pixels.</summary>
        public const int Step = 10;
    
        /// <summary><paramref name="value"/> taken to the nearest multiple of <paramref name="step"/>, halves away from zero. A step below 2 passes it through untouched - there is nothing to round to.</summary>
        public static int Snap(int value, int step) {
            // For example value 25 with step 10 gives 30, and -25 gives -30; the quotient is taken
            // as double so the halves are seen.
            return step <= 1 ? value : (int)System.Math.Round((double)value / step, System.MidpointRounding.AwayFromZero) * step;
        }

    }
}
