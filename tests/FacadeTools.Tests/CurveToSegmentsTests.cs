/*
 * Tests of CurveToSegmentsComponent and ConicFitting that drive the component as a host would.
 * Solve places a new component in a new GH_Document, sets persistent data on inputs chosen by
 * index, and runs one solution. Out then reads one output's volatile data, either flattened or
 * from a single branch, as plain values. The Segments and AssertEndToEnd helpers check the curves
 * on output 0. The remaining tests call the circle and ellipse fitters directly on planar points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FacadeTools.Components;
using FacadeTools.Core;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;

namespace FacadeTools.Tests
{
    public class CurveToSegmentsTests
    {
        // Inputs: 0 C, 1 T, 2 L, 3 R, 4 Ln, 5 Ar, 6 El, 7 F, 8 It. Outputs: 0 S, 1 T, 2 D, 3 R, 4 M, 5 Sh, 6 N.
        static CurveToSegmentsComponent Solve(params (int Index, object[] Values)[] inputs)
        {
            var c = new CurveToSegmentsComponent();
            var doc = new GH_Document();
            doc.AddObject(c, false);
            // A value the input refuses fails the test here, before the solution runs.
            foreach (var (i, v) in inputs) Assert.True(c.Params.Input[i].SetPersistentData(v));
            // Passing true expires everything, so each call gives one fresh solution built only
            // from the data set above.
            doc.NewSolution(true);
            return c;
        }

        static List<object> Out(CurveToSegmentsComponent c, int index, GH_Path path = null)
        {
            var data = c.Params.Output[index].VolatileData;
            // With no path, AllData(true) flattens every branch and skips nulls; with a path, only
            // that branch is read, which matters when several curves give several branches.
            var items = path == null ? data.AllData(true) : data.get_Branch(path).Cast<IGH_Goo>();
            return items.Select(g => g.ScriptVariable()).ToList();
        }

        [Fact]
        public void HoveringOverAnInputShowsWhatItTakes()
        {
            var c = new CurveToSegmentsComponent();
            c.Attributes.PerformLayout();
            // The point tested lies 3 units to the right of the grip of input 2, the one the
            // tooltip below names as the minimum length.
            var grip = ((GH_ComponentAttributes)c.Attributes).InputGrip(2);
            var tip = new GH_TooltipDisplayEventArgs();
            c.Attributes.SetupTooltip(new System.Drawing.PointF(grip.X + 3, grip.Y), tip);

            Assert.Equal("Min length (L)", tip.Title);
            Assert.StartsWith("The shortest segment worth building. Zero allows any length.", tip.Text);
        }

        static List<Curve> Segments(CurveToSegmentsComponent c, GH_Path path = null) => Out(c, 0, path).Cast<Curve>().ToList();

        static void AssertEndToEnd(Curve original, List<Curve> segments)
        {
            // Segments must begin where the curve begins, meet each other within 1e-9, and end
            // where it ends, so no gap or overlap goes unnoticed.
            Assert.True(original.PointAtStart.DistanceTo(segments[0].PointAtStart) < 1e-9);
            for (int i = 1; i < segments.Count; i++)
                Assert.True(segments[i - 1].PointAtEnd.DistanceTo(segments[i].PointAtStart) < 1e-9);
            Assert.True(original.PointAtEnd.DistanceTo(segments.Last().PointAtEnd) < 1e-9);
        }

        /// <summary>
        /// An arc of radius 5 about the origin, passing over (0,5), so its length is 5π.
        /// </summary>
        static Curve Semicircle() => new ArcCurve(new Arc(new Point3d(-5, 0, 0), new Point3d(0, 5, 0), new Point3d(5, 0, 0)));
        /// <summary>
        /// A degree-3 curve that swings up and then down between (0,0,0) and (30,0,0), so a single
        /// line or arc cannot follow it.
        /// </summary>
        static Curve SCurve() => Curve.CreateControlPointCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 10, 0), new Point3d(20, -10, 0), new Point3d(30, 0, 0) }, 3);
        /// <summary>
        /// The 10 by 4 ellipse trimmed to parameters 0 to π, the half from (10,0) through (0,4) to
        /// (-10,0).
        /// </summary>
        static Curve HalfEllipse() => NurbsCurve.CreateFromEllipse(new Ellipse(Plane.WorldXY, 10, 4)).Trim(0, Math.PI);

        [Fact]
        public void SolveGivesLinesArcsAndJoinedSegmentsWithinTolerance()
        {
            // A straight curve with tolerance 1 gives one line with zero deviation, 0 on output 3,
            // a shortest length of 10 and a count of 1.
            var line = Solve((0, new object[] { new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)) }), (1, new object[] { 1.0 }));
            Assert.Equal(new object[] { "Line" }, Out(line, 1));
            Assert.Equal(0.0, (double)Out(line, 2).Single(), 9);
            Assert.Equal(new object[] { 0.0 }, Out(line, 3));
            Assert.Equal(10.0, (double)Out(line, 5).Single(), 9);
            Assert.Equal(new object[] { 1 }, Out(line, 6));

            var semi = Solve((0, new object[] { Semicircle() }));
            Assert.Equal(new object[] { "Arc" }, Out(semi, 1));
            Assert.Equal(5.0, (double)Out(semi, 3).Single(), 9);
            Assert.Equal(0.0, (double)Out(semi, 4).Single(), 9);
            Assert.Equal(5 * Math.PI, (double)Out(semi, 5).Single(), 6);

            var s = SCurve();
            // At tolerance 0.5 the S curve must be split; output 4 is then the largest per-segment
            // deviation on output 2, and output 5 is the shortest segment length.
            var fitted = Solve((0, new object[] { s }), (1, new object[] { 0.5 }));
            var segments = Segments(fitted);
            Assert.True(segments.Count > 1);
            Assert.Equal(segments.Count, Out(fitted, 6).Single());
            AssertEndToEnd(s, segments);
            var deviations = Out(fitted, 2).Cast<double>().ToList();
            Assert.Equal(segments.Count, deviations.Count);
            Assert.All(deviations, d => Assert.True(d <= 0.5));
            Assert.Equal(deviations.Max(), (double)Out(fitted, 4).Single(), 12);
            Assert.Equal(segments.Min(x => x.GetLength()), (double)Out(fitted, 5).Single(), 6);
            Assert.Empty(fitted.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void ForceArcRebuildsEllipticalSegmentsOnlyWhereTrue()
        {
            var he = HalfEllipse();
            // Two copies of the curve give branches (0,0) and (0,1); input 7 pairs false with the
            // first and true with the second.
            var c = Solve((0, new object[] { he, he }), (1, new object[] { 0.1 }), (7, new object[] { false, true }));

            Assert.Equal(new object[] { "Elliptical arc" }, Out(c, 1, new GH_Path(0, 0)));
            Assert.Equal(new object[] { "Arc" }, Out(c, 1, new GH_Path(0, 1)));
            // Its tightest radius, 4² / 10 = 1.6, is below a minimum radius of 5, so no ellipse is kept.
            Assert.DoesNotContain("Elliptical arc", Out(Solve((0, new object[] { he }), (1, new object[] { 0.1 }), (3, new object[] { 5.0 })), 1));

            // The arc through (10,0), (0,4) and (-10,0) has radius 14.5; its error is measured anew.
            var arc = Assert.IsType<ArcCurve>(Segments(c, new GH_Path(0, 1)).Single());
            // For a centre (0,k): 100 + k² = (4 − k)² gives k = −10.5, so the radius is √(100 +
            // 110.25) = 14.5.
            Assert.Equal(14.5, arc.Arc.Radius, 6);
            Assert.Equal(14.5, (double)Out(c, 3, new GH_Path(0, 1)).Single(), 6);
            Assert.True(arc.Arc.ClosestPoint(new Point3d(0, 4, 0)).DistanceTo(new Point3d(0, 4, 0)) < 1e-6);
            AssertEndToEnd(he, new List<Curve> { arc });
            var maxima = Out(c, 4).Cast<double>().ToList();
            // The kept elliptical arc matches the curve, while the forced arc's error of about 0.7
            // is far above the 0.1 tolerance yet is still reported.
            Assert.True(maxima[0] < 1e-6);
            Assert.InRange(maxima[1], 0.70, 0.71);
        }

        [Theory]
        [InlineData("invalid curve", GH_RuntimeMessageLevel.Warning, "The curve is not valid.")]
        [InlineData("zero tolerance", GH_RuntimeMessageLevel.Error, "The tolerance must be greater than zero.")]
        [InlineData("long minimum", GH_RuntimeMessageLevel.Warning, "The minimum length is longer than the whole curve, so it cannot apply.")]
        [InlineData("no types", GH_RuntimeMessageLevel.Warning, "No segment types are allowed, so there is nothing to fit with.")]
        [InlineData("missed tolerance", GH_RuntimeMessageLevel.Warning, "The tolerance was not met everywhere. The worst segment is off by 2.88. Loosen the tolerance, or allow shorter segments.")]
        public void ErrorsAndWarningsReachTheComponent(string name, GH_RuntimeMessageLevel level, string message)
        {
            var s = new object[] { SCurve() };
            var c = name switch
            {
                "invalid curve" => Solve((0, new object[] { new LineCurve(new Point3d(1, 1, 0), new Point3d(1, 1, 0)) })),
                "zero tolerance" => Solve((0, s), (1, new object[] { 0.0 })),
                "long minimum" => Solve((0, s), (2, new object[] { 100.0 })),
                "no types" => Solve((0, s), (4, new object[] { false }), (5, new object[] { false }), (6, new object[] { false })),
                // Only lines and a minimum as long as the curve: the one chord is kept, 2.88 off.
                _ => Solve((0, s), (2, new object[] { 30.0 }), (5, new object[] { false }), (6, new object[] { false })),
            };
            Assert.Contains(message, c.RuntimeMessages(level));
            // Only these two warnings still leave a result; an error or the other warnings leave
            // output 0 empty.
            bool output = name == "long minimum" || name == "missed tolerance";
            Assert.Equal(output ? 1 : 0, Segments(c).Count);
        }

        [Fact]
        public void ConicFittingFindsCircleEllipseAndDistance()
        {
            // Four points at 0 to 3 radians on the circle of centre (3,−2) and radius 4.
            var circle = ConicFitting.FitCircle(new[] { 0.0, 1, 2, 3 }.Select(a => new Planar(3 + 4 * Math.Cos(a), -2 + 4 * Math.Sin(a))).ToList());
            Assert.Equal(3.0, circle.CentreX, 9);
            Assert.Equal(-2.0, circle.CentreY, 9);
            Assert.Equal(4.0, circle.Radius, 9);
            // Two points, and three points in a line, both give no circle.
            Assert.Null(ConicFitting.FitCircle(new[] { new Planar(0, 0), new Planar(1, 1) }));
            Assert.Null(ConicFitting.FitCircle(new[] { new Planar(0, 0), new Planar(1, 1), new Planar(2, 2) }));

            double rotation = 0.6, cos = Math.Cos(rotation), sin = Math.Sin(rotation);
            // Twenty-four points 15° apart on an ellipse centred at (1,2) with semi-axes 6 and 2,
            // turned by 0.6 radians.
            var points = Enumerable.Range(0, 24).Select(i => i * Math.PI / 12)
                .Select(a => new Planar(1 + 6 * Math.Cos(a) * cos - 2 * Math.Sin(a) * sin, 2 + 6 * Math.Cos(a) * sin + 2 * Math.Sin(a) * cos)).ToList();
            var ellipse = ConicFitting.FitEllipse(points);
            Assert.Equal(1.0, ellipse.CentreX, 6);
            Assert.Equal(2.0, ellipse.CentreY, 6);
            Assert.Equal(6.0, ellipse.Major, 6);
            Assert.Equal(2.0, ellipse.Minor, 6);
            Assert.Equal(rotation, ellipse.Rotation, 6);
            // Five points of the same ellipse are refused.
            Assert.Null(ConicFitting.FitEllipse(points.Take(5).ToList()));

            // 3 beyond the end of the major axis, and 1 outside the end of the minor one.
            Assert.Equal(3.0, ConicFitting.DistanceToEllipse(ellipse, new Planar(1 + 9 * cos, 2 + 9 * sin)), 6);
            // Three units from the centre along the minor axis direction (−sin, cos), beyond the
            // semi-minor axis of 2.
            Assert.Equal(1.0, ConicFitting.DistanceToEllipse(ellipse, new Planar(1 - 3 * sin, 2 + 3 * cos)), 6);
        }

        [Fact]
        public void EllipseFitRejectsAHyperbola()
        {
            // Eleven points on the branch x² − y² = 1, with t from −1 to 1 in steps of 0.2.
            var hyperbola = Enumerable.Range(-5, 11).Select(i => new Planar(Math.Cosh(i * 0.2), Math.Sinh(i * 0.2))).ToList();
            Assert.Null(ConicFitting.FitEllipse(hyperbola));
        }

        [Fact]
        public void SpansNoAllowedTypeFitsFallBackToLinesAndKeepTheMinimumLength()
        {
            // Lines off and ellipses off leave only arcs, which a straight curve never gives: each
            // span steps on by L (4), the 2 left over joins the last, and both become lines.
            var line = new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var c = Solve((0, new object[] { line }), (2, new object[] { 4.0 }), (4, new object[] { false }), (6, new object[] { false }));
            Assert.Equal(new object[] { "Line", "Line" }, Out(c, 1));
            var segments = Segments(c);
            // Lengths are compared within 1e-6 through the Tolerance comparer.
            Assert.Equal(new[] { 4.0, 6.0 }, segments.Select(x => x.GetLength()), new Tolerance(1e-6));
            AssertEndToEnd(line, segments);
        }

        [Fact]
        public void ClosedCurveIsCoveredToItsEnd()
        {
            // Fails if a closed span's last sample is not its end: one arc would stop short of the seam.
            var circle = new ArcCurve(new Circle(5));
            // Default inputs on a circle of radius 5, whose length is 10π.
            var c = Solve((0, new object[] { circle }));
            var segments = Segments(c);
            AssertEndToEnd(circle, segments);
            Assert.Equal(10 * Math.PI, segments.Sum(x => x.GetLength()), 6);
        }

        sealed class Tolerance : IEqualityComparer<double>
        {
            readonly double _within;
            public Tolerance(double within) { _within = within; }
            public bool Equals(double a, double b) => Math.Abs(a - b) <= _within;
            /// <summary>
            /// A constant hash puts every value in one bucket, so only Equals decides, and values
            /// within the tolerance count as equal.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }
    }
}
