namespace FacadeTools.Core;

/// <summary>
/// InflectionKind is declared here but not referenced by the code above.
/// </summary>
public enum InflectionKind
{
    Crossing,
    Joint,
    Straight,
    Seam,
}
