/*
 * Holds an immutable (u,v) rectangle with its size, centre and a check for non-zero extent.
 */
using System;
using Rhino.Geometry;

namespace FacadeTools.Core;

/// <summary>
/// A rectangle in a surface's own (u,v) domain.
/// </summary>
public readonly struct Patch
{
    /// <summary>
    /// Corners may come in either order: (3,0,1,2) gives U0=1 and U1=3, so Width and Height are
    /// never negative.
    /// </summary>
    public Patch(double u0, double v0, double u1, double v1)
    {
        U0 = Math.Min(u0, u1);
        U1 = Math.Max(u0, u1);
        V0 = Math.Min(v0, v1);
        V1 = Math.Max(v0, v1);
    }

    public double U0 { get; }
    public double V0 { get; }
    public double U1 { get; }
    public double V1 { get; }

    public double Width => U1 - U0;
    public double Height => V1 - V0;
    public double MiddleU => (U0 + U1) / 2;
    public double MiddleV => (V0 + V1) / 2;
    public bool IsValid => Width > 0 && Height > 0;
}
