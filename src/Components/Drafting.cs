/*
 * Builds annotation for a Cell on a plane. Styles derives two dimension styles from a parent, one
 * for lengths shown as whole numbers and one for radii scaled and suffixed as metres. For uses
 * those two styles as overrides on the dimensions it creates: an angular dimension labelled with
 * the arc length, plus a radial one when the knee point is valid, for arc cells, and an aligned
 * dimension between the end points for any other shape.
 */
using System.Collections.Generic;
using FacadeTools.Core;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace FacadeTools.Components
{
    /// <summary>
    /// Dimensions for a cell's reach and turn, with one dimension style for lengths and one
    /// for radii in metres.
    /// </summary>
    internal static class Drafting
    {
        /// <summary>
        /// text is the text height, and the other sizes are scaled from it; with text 2.5 the gap
        /// is 0.75, the arrows are 2.0, the extension offset is 0.375 and the extension is 0.5.
        /// </summary>
        public static void Styles(DimensionStyle parent, double text, double metres, string face,
            out DimensionStyle lengths, out DimensionStyle radii)
        {
            lengths = Styled(parent, text, face);
            // Resolution 0 shows lengths as whole numbers.
            lengths.LengthResolution = 0;

            radii = Styled(parent, text, face);
            // Measured radii are multiplied by this factor, so with metres 0.001 a radius of 2500
            // model units reads "2.50 m"; zero or a negative value falls back to 1.0.
            radii.LengthFactor = metres > 0 ? metres : 1.0;
            radii.LengthResolution = 2;
            radii.Suffix = " m";
        }

        private static DimensionStyle Styled(DimensionStyle parent, double text, string face)
        {
            // Each style is a duplicate, so the parent style itself is never modified.
            var style = parent.Duplicate();
            // A blank face name keeps the parent's font.
            if (!string.IsNullOrWhiteSpace(face))
                style.Font = new Font(face);
            style.TextHeight = text;
            style.TextGap = text * 0.3;
            style.ArrowLength = text * 0.8;
            style.LeaderArrowLength = text * 0.8;
            style.ExtensionLineOffset = text * 0.15;
            style.ExtensionLineExtension = text * 0.2;
            style.DimensionScale = 1.0;
            style.CenterMarkType = DimensionStyle.CenterMarkStyle.None;
            return style;
        }

        /// <summary>
        /// The reach dimension plus, where a cell is an arc, a radial one on the turn.
        /// Dimensions that fail to be created are left out.
        /// </summary>
        public static List<Dimension> For(Cell cell, Plane plane, DimensionStyle parent,
            DimensionStyle lengths, DimensionStyle radii)
        {
            var made = new List<Dimension>(2);
            // Returns an empty list, never null, when the cell, its shape or the parent style is
            // missing, or when Reach is not a valid point.
            if (cell?.Shape == null || !cell.Reach.IsValid || parent == null) return made;

            if (cell.Shape is ArcCurve turned)
            {
                Arc arc = turned.Arc;
                // Reach is the point that sets where the dimension line and its text sit.
                var angular = AngularDimension.Create(parent, plane, plane.XAxis,
                    arc.Center, arc.StartPoint, arc.EndPoint, cell.Reach);
                if (angular != null)
                {
                    angular.SetOverrideDimStyle(lengths);
                    // The displayed text is replaced by Spread.Say of the arc's length, in place
                    // of the measured angle.
                    angular.PlainText = Spread.Say(turned.GetLength());
                    made.Add(angular);
                }

                // The radial dimension is added only when Knee is valid, and it runs from the
                // centre to the point at half the arc's length.
                if (cell.Knee.IsValid)
                {
                    Point3d onTheTurn = turned.PointAtNormalizedLength(0.5);
                    var radial = RadialDimension.Create(parent, AnnotationType.Radius, plane, arc.Center, onTheTurn, cell.Knee);
                    if (radial != null)
                    {
                        radial.SetOverrideDimStyle(radii);
                        made.Add(radial);
                    }
                }
            }
            else
            {
                // Any shape that is not an ArcCurve, curved or not, gets the straight distance
                // between its start and end points, placed at Reach.
                var linear = LinearDimension.Create(AnnotationType.Aligned, parent, plane, plane.XAxis,
                    cell.Shape.PointAtStart, cell.Shape.PointAtEnd, cell.Reach, 0);
                if (linear != null)
                {
                    linear.SetOverrideDimStyle(lengths);
                    made.Add(linear);
                }
            }
            return made;
        }
    }
}
