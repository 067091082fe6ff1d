/*
 * Fits circles and ellipses to 2-D points by least squares, and measures how far a point lies from
 * a fitted ellipse. Either fit returns null instead of throwing when the data does not support the
 * shape. FitCircle solves a centred 2x2 linear system directly. FitEllipse builds a 6x6 scatter
 * matrix and takes its eigenvectors from Jacobi. The centre, semi-axes and rotation it returns are
 * what DistanceToEllipse walks along to find the nearest boundary point.
 */
using System;
using System.Collections.Generic;

namespace FacadeTools.Core;

/// <summary>
/// A plain 2-D point, so the fitting code does not depend on Rhino geometry types.
/// </summary>
public struct Planar
{
    public Planar(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
}

/// <summary>
/// Given in the caller's original coordinates; FitCircle only builds one with a finite, positive
/// radius.
/// </summary>
public sealed class FittedCircle
{
    public FittedCircle(double centreX, double centreY, double radius)
    {
        CentreX = centreX;
        CentreY = centreY;
        Radius = radius;
    }
    public double CentreX { get; }
    public double CentreY { get; }
    public double Radius { get; }
}

public sealed class FittedEllipse
{
    public FittedEllipse(double centreX, double centreY, double major, double minor, double rotation)
    {
        CentreX = centreX;
        CentreY = centreY;
        Major = major;
        Minor = minor;
        Rotation = rotation;
    }
    public double CentreX { get; }
    public double CentreY { get; }
    /// <summary>
    /// Semi-axis lengths, which DistanceToEllipse uses as the cos and sin multipliers.
    /// </summary>
    public double Major { get; }
    public double Minor { get; }
    // Radians, the angle between the major axis and the X axis.
    public double Rotation { get; }
}

/// <summary>
/// Least-squares conic fitting: circles and ellipses through planar points.
/// </summary>
public static class ConicFitting
{
    /// <summary>
    /// Kasa linear system, centroid-centred so the 2x2 matrix is well conditioned. The radius
    /// is the mean distance from the fitted centre. Null for fewer than three points or a
    /// degenerate set.
    /// </summary>
    public static FittedCircle FitCircle(IReadOnlyList<Planar> points)
    {
        if (points == null || points.Count < 3) return null;

        // Working in offsets from the centroid makes sum u and sum v zero, which removes the
        // constant term from the normal equations and leaves the 2x2 system below.
        double mx = 0, my = 0;
        foreach (var point in points) { mx += point.X; my += point.Y; }
        mx /= points.Count;
        my /= points.Count;

        // w is the squared distance to the centroid; the system is suu a + suv b = suw/2 and suv a
        // + svv b = svw/2, solved by Cramer's rule with the factor 2 folded into det.
        double suu = 0, suv = 0, svv = 0, suw = 0, svw = 0;
        foreach (var point in points)
        {
            double u = point.X - mx;
            double v = point.Y - my;
            double w = u * u + v * v;
            suu += u * u;
            svv += v * v;
            suv += u * v;
            suw += u * w;
            svw += v * w;
        }
        // det vanishes when the centred u and v are proportional, that is when all points lie on
        // one line, so collinear input returns null.
        double det = 2 * (suu * svv - suv * suv);
        if (Math.Abs(det) < 1e-14) return null;

        // Worked case: (1,0), (0,1), (-1,0), (0,-1) give suu = svv = 2, suv = 0 and suw = svw = 0,
        // so det = 8, a = b = 0, and the radius averages four distances of 1.
        double a = (svv * suw - suv * svw) / det;
        double b = (suu * svw - suv * suw) / det;

        double sum = 0;
        foreach (var point in points)
        {
            double u = point.X - mx - a;
            double v = point.Y - my - b;
            sum += Math.Sqrt(u * u + v * v);
        }
        double radius = sum / points.Count;

        if (!IsFinite(radius) || radius <= 0) return null;
        // a and b are relative to the centroid, so the centroid is added back to return the centre
        // in the input frame.
        return new FittedCircle(a + mx, b + my, radius);
    }

    /// <summary>
    /// Least-squares conic fit (A u^2 + B uv + C v^2 + D u + E v + F = 0) over a centred and
    /// scaled copy of the points, taking the eigenvector of the smallest eigenvalue of the
    /// scatter matrix, and mapped back to the original frame. Null when the points do not
    /// describe an ellipse.
    /// </summary>
    public static FittedEllipse FitEllipse(IReadOnlyList<Planar> points)
    {
        // A general conic has six coefficients, so six points are the fewest that constrain it up
        // to scale.
        if (points == null || points.Count < 6) return null;

        double ox = 0, oy = 0;
        foreach (var point in points) { ox += point.X; oy += point.Y; }
        ox /= points.Count;
        oy /= points.Count;

        // scale is the largest absolute x or y offset from the mean, so every u and v below lies
        // in [-1, 1]; it falls under 1e-12 only when the points all but coincide.
        double scale = 0;
        foreach (var point in points)
            scale = Math.Max(scale, Math.Max(Math.Abs(point.X - ox), Math.Abs(point.Y - oy)));
        if (scale < 1e-12) return null;

        // The scatter matrix is the sum of basis times basis transposed, so it is symmetric and
        // positive semi-definite, and the unit coefficient vector with the least summed squared
        // residual is its eigenvector for the smallest eigenvalue.
        var scatter = new double[6, 6];
        foreach (var point in points)
        {
            double u = (point.X - ox) / scale;
            double v = (point.Y - oy) / scale;
            double[] basis = { u * u, u * v, v * v, u, v, 1 };
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 6; j++)
                    scatter[i, j] += basis[i] * basis[j];
        }

        if (!Jacobi(scatter, out double[] values, out double[,] vectors)) return null;

        // Jacobi leaves eigenvalues unsorted, so the smallest is found by a scan; its column in
        // vectors holds the coefficients a to f.
        int best = 0;
        for (int k = 1; k < 6; k++)
            if (values[k] < values[best]) best = k;

        double a = vectors[0, best];
        double b = vectors[1, best];
        double c = vectors[2, best];
        double d = vectors[3, best];
        double e = vectors[4, best];
        double f = vectors[5, best];

        // Only a clearly negative discriminant (an ellipse-type conic) passes; parabolas,
        // hyperbolas and values within 1e-12 of zero are rejected.
        double discriminant = b * b - 4 * a * c;
        if (discriminant >= -1e-12) return null;

        // The centre is where the gradient vanishes: 2a x + b y + d = 0 and b x + 2c y + e = 0,
        // whose determinant is minus the discriminant.
        double x0 = (2 * c * d - b * e) / discriminant;
        double y0 = (2 * a * e - b * d) / discriminant;
        // constant is the conic's value at its centre; with the origin moved there the equation is
        // a x^2 + b xy + c y^2 + constant = 0, and a zero constant would leave only a point.
        double constant = a * x0 * x0 + b * x0 * y0 + c * y0 * y0 + d * x0 + e * y0 + f;
        if (Math.Abs(constant) < 1e-18) return null;

        // l1 and l2 are the eigenvalues of [[a, b/2], [b/2, c]]; in those principal axes the
        // equation reads l1 X^2 + l2 Y^2 = -constant.
        double halfB = b / 2;
        double mean = (a + c) / 2;
        double root = Math.Sqrt((a - c) * (a - c) / 4 + halfB * halfB);
        double l1 = mean + root;
        double l2 = mean - root;
        // Each semi-axis is sqrt(-constant / l), so both eigenvalues must have the opposite sign
        // to constant; otherwise the set has no real points.
        if (l1 * constant >= 0 || l2 * constant >= 0) return null;

        double axis1 = Math.Sqrt(-constant / l1);
        double axis2 = Math.Sqrt(-constant / l2);
        // Along this angle the quadratic form equals mean + root, so axis1 lies along it and axis2
        // across it; for a = c and b = 0, Atan2(0, 0) gives 0.
        double angle = 0.5 * Math.Atan2(b, a - c);

        double major, minor, rotation;
        // Negating all six coefficients, as the eigenvector's sign allows, swaps l1 and l2 and
        // turns angle a quarter turn; picking the longer axis here restores the same rotation up
        // to the half turn Normalise removes.
        if (axis1 >= axis2)
        {
            major = axis1;
            minor = axis2;
            rotation = angle;
        }
        else
        {
            major = axis2;
            minor = axis1;
            rotation = angle + Math.PI / 2;
        }
        // Lengths and centre were found in the unit-scaled frame, so they are multiplied by scale
        // and the centre is shifted back by the mean.
        major *= scale;
        minor *= scale;

        if (!IsFinite(major) || !IsFinite(minor) || minor <= 0) return null;
        return new FittedEllipse(x0 * scale + ox, y0 * scale + oy, major, minor, Normalise(rotation));
    }

    /// <summary>
    /// Cyclic Jacobi eigendecomposition for a symmetric matrix of any order.
    /// </summary>
    internal static bool Jacobi(double[,] matrix, out double[] values, out double[,] vectors)
    {
        // The clone leaves the caller's matrix unchanged; vectors starts as the identity and
        // accumulates every rotation, so its columns end as the eigenvectors, matched to values by
        // index.
        int n = matrix.GetLength(0);
        var a = (double[,])matrix.Clone();
        vectors = new double[n, n];
        for (int i = 0; i < n; i++) vectors[i, i] = 1;

        // Sweeps stop once the summed squared upper off-diagonal entries fall below 1e-24, or
        // after 100 sweeps, when the current diagonal is returned as it stands.
        for (int sweep = 0; sweep < 100; sweep++)
        {
            double off = 0;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    off += a[i, j] * a[i, j];
            if (off < 1e-24) break;

            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    // Skipping entries that are already zero also keeps theta from dividing by
                    // zero.
                    if (Math.Abs(a[i, j]) < 1e-300) continue;
                    double theta = (a[j, j] - a[i, i]) / (2 * a[i, j]);
                    double sign = theta >= 0 ? 1 : -1;
                    // t is the tangent of the rotation, the smaller root of t^2 + 2 theta t - 1 =
                    // 0, so the turn is at most 45 degrees and zeroes a[i, j].
                    double t = sign / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    double cos = 1 / Math.Sqrt(t * t + 1);
                    double sin = t * cos;

                    // Rotating columns and then rows forms J^T A J, which keeps a symmetric and
                    // with the same eigenvalues.
                    for (int k = 0; k < n; k++)
                    {
                        double ki = a[k, i];
                        double kj = a[k, j];
                        a[k, i] = cos * ki - sin * kj;
                        a[k, j] = sin * ki + cos * kj;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        double ik = a[i, k];
                        double jk = a[j, k];
                        a[i, k] = cos * ik - sin * jk;
                        a[j, k] = sin * ik + cos * jk;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        double ki = vectors[k, i];
                        double kj = vectors[k, j];
                        vectors[k, i] = cos * ki - sin * kj;
                        vectors[k, j] = sin * ki + cos * kj;
                    }
                }
        }

        values = new double[n];
        for (int i = 0; i < n; i++)
        {
            values[i] = a[i, i];
            // Any non-finite diagonal fails the whole decomposition, and FitEllipse then returns
            // null.
            if (!IsFinite(values[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Distance from a point to an ellipse boundary: a coarse scan of the parameter, then a
    /// bisecting refinement around the best sample.
    /// </summary>
    public static double DistanceToEllipse(FittedEllipse ellipse, Planar point)
    {
        // A null ellipse is reported as the largest possible distance, not as an error.
        if (ellipse == null) return double.MaxValue;

        // Maps parameter u to the centre plus Major cos u along the rotated major axis plus Minor
        // sin u along the minor axis.
        double DistanceAt(double u)
        {
            double cu = Math.Cos(u);
            double cv = Math.Sin(u);
            double cx = ellipse.CentreX + ellipse.Major * cu * Math.Cos(ellipse.Rotation)
                                         - ellipse.Minor * cv * Math.Sin(ellipse.Rotation);
            double cy = ellipse.CentreY + ellipse.Major * cu * Math.Sin(ellipse.Rotation)
                                         + ellipse.Minor * cv * Math.Cos(ellipse.Rotation);
            double dx = cx - point.X;
            double dy = cy - point.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // The refinement only moves downhill from the best of these samples, so the result is
        // always the distance to a real boundary point, never less than the true distance.
        const int coarse = 50;
        double bestParameter = 0;
        double best = double.MaxValue;
        for (int i = 0; i < coarse; i++)
        {
            double parameter = i * 2 * Math.PI / coarse;
            double distance = DistanceAt(parameter);
            if (distance < best)
            {
                best = distance;
                bestParameter = parameter;
            }
        }

        double step = 2 * Math.PI / coarse;
        // Each pass halves the step before trying both neighbours, so it starts at pi/50 and ends
        // near 1e-13 radians; the parameter may leave [0, 2pi), which periodic cos and sin allow.
        for (int i = 0; i < 40; i++)
        {
            step /= 2;
            double low = DistanceAt(bestParameter - step);
            double high = DistanceAt(bestParameter + step);
            if (low < best)
            {
                best = low;
                bestParameter -= step;
            }
            else if (high < best)
            {
                best = high;
                bestParameter += step;
            }
        }
        return best;
    }

    /// <summary>
    /// Axis directions repeat every half turn, so angles are folded into [0, pi); -pi/4 becomes
    /// 3pi/4.
    /// </summary>
    static double Normalise(double angle)
    {
        while (angle < 0) angle += Math.PI;
        while (angle >= Math.PI) angle -= Math.PI;
        return angle;
    }

    static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
