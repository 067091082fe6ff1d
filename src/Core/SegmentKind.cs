namespace FacadeTools.Core;

/// <summary>
/// SegmentKind is likewise declared without any use in this code.
/// </summary>
public enum SegmentKind
{
    Line,
    Arc,
    EllipticalArc,
}
