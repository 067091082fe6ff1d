using System;
using System.Drawing;
using static Grasshopper.Instances;
using Grasshopper.Kernel;

namespace FacadeTools;

/// <summary>
/// The assembly-list entry: the name, the description with the build stamp, and an icon.
/// </summary>
public sealed class FacadeToolsAssemblyInfo : GH_AssemblyInfo
{
    public override string Name => "Facade Tools";

    public override string Description =>
        "Editing tools for facade models in Grasshopper. Stretch moves part of a model and leaves the rest, " +
        "the way a sub-object gumball drag does, without refining a single surface." +
        Environment.NewLine + Environment.NewLine + Build.Full;

    public override Bitmap Icon => Iconography.Brand;

    public override string AuthorName => "Sam Example";
    public override string AuthorContact => "author@facadetools.example";
    public override string Version => Build.Version;

    /// <summary>
    /// This identifies the plug-in to Grasshopper and must stay the same across builds.
    /// </summary>
    public override Guid Id { get; } = new Guid("e3c1f0a2-6d47-4b91-9f2e-5a8c7d10b400");
}

/// <summary>
/// Brands the ribbon tab with its icon, short name and symbol, and logs the build, before
/// the components load.
/// </summary>
public sealed class FacadeToolsPriority : GH_AssemblyPriority
{
    /// <summary>
    /// Runs before the components load, so the category icon and names are in place when their tab
    /// is built.
    /// </summary>
    public override GH_LoadingInstruction PriorityLoad()
    {
        BrandTheRibbon();
        AnnounceBuild();
        return GH_LoadingInstruction.Proceed;
    }

    static void BrandTheRibbon()
    {
        try
        {
            // All three calls key on the category name exactly as the components declare it; a
            // different spelling would brand a separate tab.
            ComponentServer.AddCategoryIcon("Facade Tools", Iconography.Brand);
            ComponentServer.AddCategoryShortName("Facade Tools", "Facade");
            ComponentServer.AddCategorySymbolName("Facade Tools", 'F');
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A branding pass that throws must not take the assembly load with it.
            Rhino.RhinoApp.WriteLine($"Facade Tools: could not brand the ribbon tab ({e.Message}).");
        }
    }

    /// <summary>
    /// One line on the load log, so the stamp above is answerable without opening a panel.
    /// </summary>
    static void AnnounceBuild()
    {
        // Logging must not fail the load, so every exception except running out of memory is
        // swallowed.
        try
        {
            Rhino.RhinoApp.WriteLine($"Facade Tools · {Build.Full}");
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }
}
