/*
 * Lists three kinds of segment: line, arc and elliptical arc.
 */
namespace FacadeTools.Core;

public enum SegmentKind
{
    Line,
    Arc,
    EllipticalArc,
}
