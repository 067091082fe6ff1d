// Stand-in for RhinoCommon's Plane.FitPlaneToPoints, which Rhino3dm lacks, as a C# 14 static
// extension member: the least-squares plane, from the eigenvectors of the points' 3x3 covariance
// (Jacobi rotations). The origin is the centroid, the X axis the direction of most spread and the
// normal the direction of least, turned to face +Z where it can.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public static class PlaneExtensions
    {
        extension(Plane)
        {
            /// <summary>
            /// Success with the fitted plane; Inconclusive (with a plane through the line) for collinear
            /// points; Failure, with Plane.Unset, for fewer than three points or all at one place.
            /// </summary>
            public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
                => Plane.FitPlaneToPoints(points, out plane, out _);

            /// <summary>As above, with the largest distance of a point from the plane.</summary>
            public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
            {
                plane = Plane.Unset;
                maximumDeviation = 0.0;
                var list = points?.Where(p => p.IsValid).ToList() ?? new List<Point3d>();
                if (list.Count < 3) return PlaneFitResult.Failure;

                var centroid = new Point3d(list.Average(p => p.X), list.Average(p => p.Y), list.Average(p => p.Z));
                var m = new double[3, 3];
                foreach (var p in list)
                {
                    var d = new[] { p.X - centroid.X, p.Y - centroid.Y, p.Z - centroid.Z };
                    for (var i = 0; i < 3; i++)
                        for (var j = 0; j < 3; j++)
                            m[i, j] += d[i] * d[j];
                }
                Eigen(m, out var values, out var vectors);
                var order = new[] { 0, 1, 2 }.OrderByDescending(i => values[i]).ToArray();
                var largest = values[order[0]];
                var scale = list.Max(p => p.DistanceTo(centroid));
                if (!(largest > 0) || scale <= RhinoMath.ZeroTolerance) return PlaneFitResult.Failure;

                var x = new Vector3d(vectors[0, order[0]], vectors[1, order[0]], vectors[2, order[0]]);
                var z = new Vector3d(vectors[0, order[2]], vectors[1, order[2]], vectors[2, order[2]]);
                if (z.Z < 0 || z.Z == 0 && (z.Y < 0 || z.Y == 0 && z.X < 0)) z = -z;
                x.Unitize();
                z.Unitize();
                plane = new Plane(centroid, x, Vector3d.CrossProduct(z, x));
                var fitted = plane;
                maximumDeviation = list.Max(p => Math.Abs(fitted.DistanceTo(p)));

                // Collinear: every point within a hair of the line along the X axis.
                var axis = new Line(centroid, centroid + x);
                return list.All(p => axis.DistanceTo(p, false) <= 1e-10 * scale)
                    ? PlaneFitResult.Inconclusive
                    : PlaneFitResult.Success;
            }
        }

        /// <summary>Eigenvalues and eigenvectors (columns) of a symmetric 3x3 matrix, by Jacobi rotations.</summary>
        private static void Eigen(double[,] a, out double[] values, out double[,] vectors)
        {
            a = (double[,])a.Clone();
            vectors = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (var sweep = 0; sweep < 50; sweep++)
            {
                var off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
                var size = Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2]);
                if (off <= 1e-30 * Math.Max(size, 1e-300)) break;
                for (var p = 0; p < 2; p++)
                    for (var q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0) continue;
                        var theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        var t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        var c = 1 / Math.Sqrt(t * t + 1);
                        var s = t * c;
                        for (var k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (var k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        for (var k = 0; k < 3; k++)
                        {
                            double vkp = vectors[k, p], vkq = vectors[k, q];
                            vectors[k, p] = c * vkp - s * vkq;
                            vectors[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
        }
    }
}
