using System;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;

namespace FacadeTools.Components
{
    /// <summary>
    /// The component's body, with a button strip across the bottom that switches the curvature
    /// graph off and on.
    ///
    /// Needed because the graph is drawn in the viewport, where it can never be hit-tested - so
    /// without a control on the component there would be no way to get rid of it except to
    /// delete the component. A tooltip explains the button on hover.
    /// </summary>
    internal sealed class InflectionAttributes : GH_ComponentAttributes
    {
        /// <summary>Canvas-space button bounds, rebuilt by Layout every time the box moves.</summary>
        private RectangleF _graph;

        public InflectionAttributes(InflectionComponent owner)
            : base(owner)
        {
        }

        private InflectionComponent Host
        {
            get { return (InflectionComponent)Owner; }
        }

        protected override void Layout()
        {
            base.Layout();

            RectangleF bounds = Bounds;
            // A strip of its own below the standard box, tall enough for the button and a
            // little room around it.
            bounds.Height += 20f + 2f;
            // Bounds are grown after base.Layout so the standard box keeps its own layout and the
            // strip sits beneath it.
            Bounds = bounds;

            float cell = (bounds.Width - (2 * 2f) - (2 * 2f)) / 3f;
            // The strip is split into three cells with 2-unit margins and gaps; only the middle
            // cell is used for this button, 18 high and 1 above the bottom.
            _graph = new RectangleF(bounds.X + 2f + cell + 2f, bounds.Bottom - 20f - 1f, cell, 18f);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);

            // Drawn only on the Objects channel so the button is not painted again on wire and
            // group passes.
            if (channel != GH_CanvasChannel.Objects || graphics == null)
            {
                return;
            }

            DrawButtons(graphics);
        }

        // ------------------------------------------------------------------------------------
        // Drawing
        // ------------------------------------------------------------------------------------

        internal void DrawButtons(Graphics graphics)
        {
            Buttons.Draw(
                graphics, _graph, Buttons.Graph, Host.ShowGraph, Selected, Owner.Locked,
                Buttons.CombMark);
        }

        // ------------------------------------------------------------------------------------
        // Mouse
        // ------------------------------------------------------------------------------------

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Clicks outside the button, or with any other mouse button, fall through to the
            // standard behaviour such as dragging.
            if (e == null || e.Button != System.Windows.Forms.MouseButtons.Left || !_graph.Contains(e.CanvasLocation))
            {
                return base.RespondToMouseDown(sender, e);
            }

            Owner.RecordUndoEvent("Show the curvature graph");
            Host.ShowGraph = !Host.ShowGraph;
            // The solution is expired rather than just the preview, because the graph is only
            // rebuilt during a solve.
            Owner.ExpireSolution(true);
            return GH_ObjectResponse.Handled;
        }

        public override void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
        {
            base.SetupTooltip(point, e);

            // Outside the button the standard tooltip is left unchanged.
            if (e == null || !_graph.Contains(point))
            {
                return;
            }
            e.Title = "Show the curvature graph";
            e.Text = Host.ShowGraph
                ? "On. Hairs perpendicular to the curve, as long as the curve is bent at that point, "
                  + "teal on one side and orange on the other. Where the colour changes, the curve inflects."
                : "Off. Nothing is drawn but the points themselves.";
        }
    }
}
