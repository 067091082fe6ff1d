using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Display;

namespace FacadeTools.Tests
{
    /// <summary>What a host does with a component: its menu, its preview, and saving and reopening it.</summary>
    internal static class Drive
    {
        /// <summary>The item of the component's context menu with this text.</summary>
        public static ToolStripMenuItem MenuItem(GH_Component c, string text)
        {
            var menu = new ContextMenuStrip();
            c.AppendMenuItems(menu);
            return menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        }

        /// <summary>What the component draws into a viewport.</summary>
        public static List<DisplayPipeline.DrawCall> Preview(GH_Component c, RhinoViewport viewport = null)
        {
            var display = new DisplayPipeline();
            c.DrawViewportWires(new GH_PreviewArgs(display, viewport ?? new RhinoViewport()));
            return display.Drawn;
        }

        /// <summary>Saves the component to a file's XML and reads that into another, which is returned.</summary>
        public static T Reopen<T>(GH_DocumentObject saved, T into) where T : GH_DocumentObject
        {
            var writer = new GH_LooseChunk("c");
            saved.Write(writer);
            var reader = new GH_LooseChunk("c");
            reader.Deserialize_Xml(writer.Serialize_Xml());
            into.Read(reader);
            return into;
        }
    }
}
