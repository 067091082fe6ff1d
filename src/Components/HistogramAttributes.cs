using System;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace FacadeTools.Components
{
    /// <summary>
    /// Renders the chart below the component and owns the resize grip.
    /// </summary>
    internal sealed class HistogramAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Gap between the chart and the component above it.
        /// </summary>
        private const int Gap = 3;

        /// <summary>
        /// Side of the square grip in the chart's lower right corner.
        /// </summary>
        private const int GripSize = 12;

        /// <summary>
        /// The node's own box from base.Layout, kept apart because Bounds is widened to cover the
        /// chart.
        /// </summary>
        private RectangleF _componentBox;
        private RectangleF _chart;
        private bool _resizing;
        private PointF _dragOrigin;
        private Size _sizeAtDragStart;

        public HistogramAttributes(HistogramComponent owner) : base(owner) { }

        private HistogramComponent Chart => (HistogramComponent)Owner;

        /// <summary>
        /// Where the grip sits, for both drawing and hit-testing.
        /// </summary>
        private RectangleF Grip => new RectangleF(
            _chart.Right - GripSize, _chart.Bottom - GripSize, GripSize, GripSize);

        /// <summary>
        /// The node's box must be captured after base.Layout and before Bounds is widened, or the
        /// chart would be stacked on the previous union.
        /// </summary>
        protected override void Layout()
        {
            base.Layout();
            _componentBox = Bounds;

            // The chart is as wide as the component or wider, never narrower.
            float width = Math.Max(Chart.ChartSize.Width, _componentBox.Width);

            _chart = new RectangleF(
                _componentBox.Left,
                _componentBox.Bottom + Gap,
                width,
                Chart.ChartSize.Height);

            // Taking the union makes selection, picking and canvas extents cover the chart too.
            Bounds = RectangleF.Union(_componentBox, _chart);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Render the component in its own box first. Bounds covers both now, so without this
            // the node would be drawn full of unrelated chart geometry.
            RectangleF full = Bounds;
            // The finally restores the union even if base rendering throws. Otherwise picking and
            // extents would shrink back to the node.
            try
            {
                Bounds = _componentBox;
                base.Render(canvas, graphics, channel);
            }
            finally
            {
                Bounds = full;
            }

            // The chart and its grip are drawn once, in the wires channel.
            if (channel != GH_CanvasChannel.Wires) return;

            // Skipped when the chart is off screen.
            if (!canvas.Viewport.IsVisible(ref _chart, 10.0f)) return;

            // The Wires channel runs once per paint, so drawing here keeps the chart from being
            // drawn in every channel.
            ChartRenderer.Draw(graphics, _chart, Chart.Model, Chart.Stops, Chart.Options);
            RenderGrip(graphics);
        }

        /// <summary>
        /// A little set of diagonal lines in the corner, the way resizable windows show their grip.
        /// </summary>
        private void RenderGrip(Graphics graphics)
        {
            RectangleF grip = Grip;
            using (var pen = new Pen(Color.FromArgb(150, 90, 90, 90)))
            {
                // Three strokes at 3, 6 and 9 px from the corner, each inset 2 px from the edges.
                for (int step = 1; step <= 3; step++)
                {
                    float o = step * 3;
                    graphics.DrawLine(pen, grip.Right - o, grip.Bottom - 2, grip.Right - 2, grip.Bottom - o);
                }
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // The grip is tested before base handling, so a left press on it resizes instead of
            // dragging the node.
            if (e.Button == System.Windows.Forms.MouseButtons.Left && Grip.Contains(e.CanvasLocation))
            {
                _resizing = true;
                _dragOrigin = e.CanvasLocation;
                _sizeAtDragStart = Chart.ChartSize;
                // One undo record at the start of the drag, so the whole drag undoes as a single
                // step.
                Chart.RecordUndoEvent("Resize histogram");
                // Capture keeps sending moves here even when the cursor leaves the grip.
                return GH_ObjectResponse.Capture;
            }
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (!_resizing) return base.RespondToMouseMove(sender, e);

            // The amount moved since the drag began, so the grip keeps tracking the cursor
            // rather than jumping to it when the chart hits a limit.
            int width = (int)Math.Round(_sizeAtDragStart.Width + (e.CanvasLocation.X - _dragOrigin.X));
            int height = (int)Math.Round(_sizeAtDragStart.Height + (e.CanvasLocation.Y - _dragOrigin.Y));

            // Alt switches snapping off for an exact size.
            bool fine = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Alt) == System.Windows.Forms.Keys.Alt;
            if (!fine)
            {
                width = Snapping.Snap(width, Snapping.Step);
                height = Snapping.Snap(height, Snapping.Step);
            }

            Chart.ChartSize = new Size(width, height);

            // The layout depends on the size, so it is redone before the next paint.
            ExpireLayout();
            sender.Refresh();
            return GH_ObjectResponse.Handled;
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (!_resizing) return base.RespondToMouseUp(sender, e);

            // Returning Release ends the capture taken on mouse down.
            _resizing = false;
            ExpireLayout();
            sender.Refresh();
            return GH_ObjectResponse.Release;
        }

        /// <summary>
        /// The whole union is pickable, so clicks on the chart select the component.
        /// </summary>
        public override bool IsPickRegion(PointF point)
        {
            return Bounds.Contains(point);
        }
    }
}
