/*
 * Grasshopper component that reads a curve and its fitting settings, checks them, packs them into
 * ApproximationOptions and hands them to CurveApproximator.Run. The result's segments are then
 * spread into four parallel output lists, giving the curve, type name, deviation and radius of
 * each segment, along with three summary values. Failures from the approximator, and warnings it
 * returns, become runtime messages on the component instead of escaping the solve. The input and
 * output indices used in SolveInstance must match the order in which the parameters are
 * registered.
 */
using System;
using System.Drawing;
using System.Linq;
using FacadeTools.Core;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace FacadeTools.Components
{
    /// <summary>
    /// Approximates a curve with lines, arcs and elliptical arcs and outputs the segments
    /// together with their types, deviations and radii.
    /// </summary>
    public sealed class CurveToSegmentsComponent : GH_Component
    {
        /// <summary>
        /// Gives the display name, nickname, description, tab "Facade Tools" and panel "1 Edit".
        /// </summary>
        public CurveToSegmentsComponent()
            : base("Curve to Segments", "ArcFit", "Approximates a curve with lines, arcs and elliptical arcs, using the fewest and longest segments that stay within a tolerance.", "Facade Tools", "1 Edit")
        {
        }

        /// <summary>
        /// Grasshopper uses this GUID to find the component type when a saved definition is loaded,
        /// so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4C8E1D72-9A35-4B60-8E17-2F6D9C0A5B34");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => Iconography.ArcFit;

        protected override void RegisterInputParams(GH_InputParamManager manager)
        {
            manager.AddCurveParameter("Curve", "C", "The curve to approximate.", GH_ParamAccess.item);
            manager.AddNumberParameter("Tolerance", "T", "The most a segment may stray from the curve, in model units.", GH_ParamAccess.item, 1.0);
            manager.AddNumberParameter("Min length", "L", "The shortest segment worth building. Zero allows any length.\nThis is the control that stops the result being a rash of tiny arcs.", GH_ParamAccess.item, 0.0);
            manager.AddNumberParameter("Min radius", "R", "Arcs and ellipses tighter than this are rejected. Zero allows any radius.", GH_ParamAccess.item, 0.0);
            manager.AddBooleanParameter("Lines", "Ln", "Allow straight segments.", GH_ParamAccess.item, true);
            manager.AddBooleanParameter("Arcs", "Ar", "Allow circular arcs.", GH_ParamAccess.item, true);
            manager.AddBooleanParameter("Ellipses", "El", "Allow elliptical arcs. These usually span much further than a circular arc through a blend, and Revit accepts them.", GH_ParamAccess.item, true);
            manager.AddBooleanParameter("Force arc", "F", "Rebuild every elliptical segment as the arc through its own start, middle and end, for runs that have to be a single radius. This is not the same as turning Ellipses off: that fits circular arcs from the start and subdivides to hold the tolerance, while this keeps the segments as they are and accepts the error. Deviation says what it cost, segment by segment. Feed a list of curves and a matching list of booleans to force it only where it matters.", GH_ParamAccess.item, false);
            // Defaults to 12 sweeps, and SolveInstance raises a negative value to zero.
            manager.AddIntegerParameter("Refine", "It", "Refinement sweeps after the first pass. Each one slides the joints to even out the error. Zero skips refinement.", GH_ParamAccess.item, 12);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager manager)
        {
            // Outputs 0 to 3 hold one entry per segment, in the same order, while outputs 4 to 6
            // are single summary values.
            manager.AddCurveParameter("Segments", "S", "The approximation, end to end.", GH_ParamAccess.list);
            manager.AddTextParameter("Types", "T", "What each segment is.", GH_ParamAccess.list);
            manager.AddNumberParameter("Deviation", "D", "Worst distance from the original, per segment.", GH_ParamAccess.list);
            manager.AddNumberParameter("Radius", "R", "Radius per segment; zero for a line.", GH_ParamAccess.list);
            manager.AddNumberParameter("Max deviation", "M", "The worst of them.", GH_ParamAccess.item);
            manager.AddNumberParameter("Shortest", "Sh", "Length of the shortest segment.", GH_ParamAccess.item);
            manager.AddIntegerParameter("Count", "N", "How many segments.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess access)
        {
            // These locals start at the registered defaults, and GetData leaves a local unchanged
            // when it fails, so an optional input that cannot be read keeps its default.
            Curve curve = null;
            double tolerance = 1.0;
            double minimumLength = 0.0;
            double minimumRadius = 0.0;
            bool lines = true, arcs = true, ellipses = true, forceArcs = false;
            int iterations = 12;

            // Only the curve and the tolerance are required; if either cannot be read, the solve
            // ends with no outputs set.
            if (!access.GetData(0, ref curve)) return;
            if (!access.GetData(1, ref tolerance)) return;
            access.GetData(2, ref minimumLength);
            access.GetData(3, ref minimumRadius);
            access.GetData(4, ref lines);
            access.GetData(5, ref arcs);
            access.GetData(6, ref ellipses);
            access.GetData(7, ref forceArcs);
            access.GetData(8, ref iterations);

            if (curve == null || !curve.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The curve is not valid.");
                return;
            }
            // A tolerance of zero or less is an error and stops the solve, whereas an invalid
            // curve only raises a warning.
            if (tolerance <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The tolerance must be greater than zero.");
                return;
            }

            double length = curve.GetLength();
            // Only a warning, and the solve carries on; a minimum length of 50 on a curve 30 long
            // produces it.
            if (minimumLength > 0 && minimumLength > length)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The minimum length is longer than the whole curve, so it cannot apply.");

            var options = new ApproximationOptions
            {
                Tolerance = tolerance,
                MinimumSegmentLength = Math.Max(0, minimumLength),
                MinimumRadius = Math.Max(0, minimumRadius),
                AllowLines = lines,
                AllowArcs = arcs,
                AllowEllipses = ellipses,
                ForceArcs = forceArcs,
                RefineIterations = Math.Max(0, iterations),
            };

            ApproximationResult result;
            // Any exception thrown by the approximator is turned into an error message here, and
            // no outputs are set.
            try
            {
                result = CurveApproximator.Run(curve, options);
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not approximate the curve: " + e.Message);
                return;
            }

            // A warning from the result is shown, but all outputs are still filled below.
            if (!string.IsNullOrEmpty(result.Warning))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, result.Warning);

            // Every list is projected from the same Segments sequence, so item i in outputs 0 to 3
            // describes the same segment.
            access.SetDataList(0, result.Segments.Select(s => s.Curve));
            access.SetDataList(1, result.Segments.Select(s => Describe(s.Kind)));
            access.SetDataList(2, result.Segments.Select(s => s.Deviation));
            access.SetDataList(3, result.Segments.Select(s => s.Radius));
            access.SetData(4, result.MaxDeviation);
            access.SetData(5, result.ShortestSegment);
            access.SetData(6, result.Segments.Count);
        }

        /// <summary>
        /// Turns a segment kind into its display text, falling back to the enum name for any kind
        /// not listed.
        /// </summary>
        private static string Describe(SegmentKind kind)
        {
            switch (kind)
            {
                case SegmentKind.Line: return "Line";
                case SegmentKind.Arc: return "Arc";
                case SegmentKind.EllipticalArc: return "Elliptical arc";
                default: return kind.ToString();
            }
        }
    }
}
