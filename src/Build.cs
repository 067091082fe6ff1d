using System.Reflection;

namespace FacadeTools;

/// <summary>
/// What is actually loaded: the version, the build stamp and the folder the assembly was
/// loaded from, read from the assembly itself.
/// </summary>
internal static class Build
{
    static readonly Assembly Self = typeof(Build).Assembly;

    /// <summary>`MAJOR.MINOR.PATCH` from the csproj, without any SourceLink metadata tail.</summary>
    public static string Version
    {
        get
        {
            // Absent or empty informational version falls back to the assembly version, three
            // fields, or "0.0.0" when even that is missing.
            string raw = Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrEmpty(raw))
                return Self.GetName().Version?.ToString(3) ?? "0.0.0";
            int plus = raw.IndexOf('+');
            // A value such as "1.4.2+abc" yields "1.4.2"; with no '+' the whole string is the
            // version.
            return plus < 0 ? raw : raw.Substring(0, plus);
        }
    }

    /// <summary>
    /// The metadata after the '+' of the informational version, or null when there is none.
    /// </summary>
    public static string Stamp
    {
        get
        {
            string raw = Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // A missing attribute gives -1, so Stamp is null rather than throwing.
            int plus = raw?.IndexOf('+') ?? -1;
            return plus < 0 ? null : raw.Substring(plus + 1);
        }
    }

    public static string Full
    {
        get
        {
            string folder;
            // Location can be an empty string for an assembly loaded from bytes, which
            // GetDirectoryName rejects; the catch keeps Full from throwing.
            try { folder = System.IO.Path.GetDirectoryName(Self.Location); }
            catch (System.ArgumentException) { folder = "unknown"; }
            // The stamp segment appears only when one exists, so an unstamped build reads "version
            // · folder".
            return Stamp is null ? $"{Version} · {folder}" : $"{Version} · built {Stamp} UTC · {folder}";
        }
    }
}
