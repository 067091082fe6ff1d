// Stand-in for Grasshopper's preview arguments: what a component draws its viewport preview into.
using System.Drawing;
using Rhino.Display;

namespace Grasshopper.Kernel
{
    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
        RhinoViewport Viewport { get; }
        Color WireColour { get; }
        Color WireColour_Selected { get; }
    }

    public sealed class GH_PreviewArgs : IGH_PreviewArgs
    {
        public GH_PreviewArgs(DisplayPipeline display, RhinoViewport viewport)
        {
            Display = display;
            Viewport = viewport;
        }

        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        /// <summary>
        /// These colours are fixed here, while Grasshopper takes them from the document's preview
        /// colour settings.
        /// </summary>
        public Color WireColour => Color.FromArgb(150, 0, 0);
        public Color WireColour_Selected => Color.FromArgb(0, 150, 0);
    }
}
