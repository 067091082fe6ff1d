/*
 * Lists four kinds of inflection, with no behaviour of their own.
 */
namespace FacadeTools.Core;

public enum InflectionKind
{
    Crossing,
    Joint,
    Straight,
    Seam,
}
