/*
 * Loads the plug-in assembly into Grasshopper's component server and checks its tab branding, its
 * seven components and its library info. The expected version is read from src/FacadeTools.csproj
 * through Paths.Source, so the project file and the reported version cannot drift apart unnoticed.
 */
using System.Linq;
using System.Xml.Linq;
using FacadeTools;
using Grasshopper;
using Xunit;

namespace FacadeTools.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PriorityLoadBrandsTheTabAndTheInfoCarriesTheVersion()
        {
            var loaded = Instances.ComponentServer.LoadAssembly(typeof(FacadeToolsPriority).Assembly);

            Assert.NotNull(Instances.ComponentServer.GetCategoryIcon("Facade Tools"));
            Assert.Equal("Facade", Instances.ComponentServer.GetCategoryShortName("Facade Tools"));
            Assert.Equal('F', Instances.ComponentServer.GetCategorySymbolName("Facade Tools"));
            Assert.Equal(7, loaded.Components.Count);
            Assert.All(loaded.Components, c => Assert.Equal("Facade Tools", c.Category));
            Assert.All(loaded.Components, c => Assert.Equal(new System.Drawing.Size(24, 24), c.Icon_24x24.Size));

            var project = XDocument.Load(Paths.Source("FacadeTools.csproj"));
            Assert.Equal(project.Descendants("Version").Single().Value, loaded.Info.Version);
            // The description must carry a UTC build stamp of the form yyyy-MM-dd HH:mm.
            Assert.Matches(@"built \d{4}-\d\d-\d\d \d\d:\d\d UTC", loaded.Info.Description);
        }
    }
}
