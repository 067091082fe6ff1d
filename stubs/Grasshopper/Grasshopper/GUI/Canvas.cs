// Stand-in for Grasshopper's canvas (Grasshopper.GUI, Grasshopper.GUI.Canvas) and component
// attributes (Grasshopper.Kernel.Attributes): a canvas draws a document's components into a
// Graphics channel by channel, and the attributes lay out each component's box, draw it, and
// answer the mouse and tooltips.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation)
        {
            Button = button;
            CanvasLocation = canvasLocation;
        }

        public MouseButtons Button { get; }
        public PointF CanvasLocation { get; }
    }

    public class GH_TooltipDisplayEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Text { get; set; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Wires, Objects, Overlay }

    public enum GH_ObjectResponse { Ignore, Capture, Release, Handled }

    /// <summary>The part of the canvas in view, in canvas units (one pixel at zoom 1).</summary>
    public class GH_Viewport
    {
        public RectangleF VisibleRegion { get; set; } = new RectangleF(-2000, -2000, 6000, 6000);

        public bool IsVisible(ref RectangleF rec, float pad)
        {
            var padded = RectangleF.Inflate(rec, pad, pad);
            return VisibleRegion.IntersectsWith(padded);
        }
    }

    public class GH_Canvas : UserControl
    {
        public GH_Document Document { get; set; }
        public GH_Viewport Viewport { get; } = new GH_Viewport();

        /// <summary>The Graphics being drawn into while the canvas renders.</summary>
        public Graphics Graphics { get; private set; }

        /// <summary>Draws the document's components, wires first and objects on top, into the Graphics.</summary>
        public void Render(Graphics graphics)
        {
            if (Document == null) return;
            Graphics = graphics;
            try
            {
                foreach (GH_CanvasChannel channel in new[] { GH_CanvasChannel.Wires, GH_CanvasChannel.Objects, GH_CanvasChannel.Overlay })
                    foreach (var one in Document.Objects)
                        one.Attributes?.RenderToCanvas(this, channel);
            }
            finally { Graphics = null; }
        }

        /// <summary>The whole document drawn onto a bitmap of the given size.</summary>
        public Bitmap RenderToBitmap(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromArgb(212, 208, 200));
                graphics.TranslateTransform(-Viewport.VisibleRegion.X, -Viewport.VisibleRegion.Y);
                Render(graphics);
            }
            return bitmap;
        }
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        bool IsPickRegion(PointF point);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e);
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : IGH_Attributes
    {
        const float Row = 20f, Body = 28f, Letter = 6f;
        bool _layoutExpired = true;

        public GH_ComponentAttributes(IGH_Component component) { Owner = component; }

        public IGH_Component Owner { get; }
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }

        public void ExpireLayout() => _layoutExpired = true;

        public void PerformLayout()
        {
            _layoutExpired = false;
            Layout();
        }

        float Column(System.Collections.Generic.IEnumerable<IGH_Param> list) =>
            list.Select(p => (p.NickName ?? string.Empty).Length * Letter + 8f).DefaultIfEmpty(0f).Max();

        /// <summary>The box: inputs on the left, the name in the middle, outputs on the right, a row each.</summary>
        protected virtual void Layout()
        {
            var inputs = Owner.Params.Input;
            var outputs = Owner.Params.Output;
            float height = Math.Max(2, Math.Max(inputs.Count, outputs.Count)) * Row;
            float width = Column(inputs) + Body + Column(outputs);
            Bounds = new RectangleF(Pivot.X, Pivot.Y, width, height);
        }

        public PointF InputGrip(int index) => Grip(Owner.Params.Input.Count, index, Bounds.Left);
        public PointF OutputGrip(int index) => Grip(Owner.Params.Output.Count, index, Bounds.Right);

        PointF Grip(int count, int index, float x) => new PointF(x, Pivot.Y + RowHeight(count) * (index + 0.5f));

        /// <summary>The height of each row of a side with this many parameters: the box's rows shared out.</summary>
        float RowHeight(int count) => Math.Max(2, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count)) * Row / Math.Max(1, count);

        /// <summary>The input or output whose row is under the point, or null.</summary>
        IGH_Param ParamAt(PointF point)
        {
            var inputs = Owner.Params.Input;
            var outputs = Owner.Params.Output;
            var side = point.X < Bounds.Left + Column(inputs) ? inputs : point.X > Bounds.Right - Column(outputs) ? outputs : null;
            if (side == null || !Bounds.Contains(point)) return null;
            int index = (int)Math.Floor((point.Y - Pivot.Y) / RowHeight(side.Count));
            return index >= 0 && index < side.Count ? side[index] : null;
        }

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            if (_layoutExpired) PerformLayout();
            if (canvas?.Graphics != null) Render(canvas, canvas.Graphics, channel);
        }

        /// <summary>Wires into each input on the wire channel, the box over the whole bounds with its names on the object channel.</summary>
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            var inputs = Owner.Params.Input;
            var outputs = Owner.Params.Output;
            if (channel == GH_CanvasChannel.Wires)
            {
                using var wire = new Pen(Color.FromArgb(150, 40, 40, 40), 2f);
                for (int i = 0; i < inputs.Count; i++)
                    foreach (var source in inputs[i].Sources)
                        if (source.Owner is IGH_Component upstream && upstream.Attributes is GH_ComponentAttributes from)
                        {
                            var start = from.OutputGrip(upstream.Params.Output.IndexOf(source));
                            var end = InputGrip(i);
                            graphics.DrawBezier(wire, start, new PointF((start.X + end.X) / 2, start.Y), new PointF((start.X + end.X) / 2, end.Y), end);
                        }
                return;
            }
            if (channel != GH_CanvasChannel.Objects) return;

            // This stub fills a plain rectangle, unlike Grasshopper, which draws each component as
            // a rounded capsule.
            var box = Bounds;
            using (var fill = new SolidBrush(Selected ? Color.FromArgb(140, 200, 140) : Owner.Locked ? Color.Gray : Color.FromArgb(200, 200, 200)))
                graphics.FillRectangle(fill, box);
            graphics.DrawRectangle(Pens.Black, box.X, box.Y, box.Width, box.Height);

            using var font = new Font(FontFamily.GenericSansSerif, 7f);
            float left = Column(inputs), right = Column(outputs);
            var body = new RectangleF(box.X + left, box.Y, box.Width - left - right, box.Height);
            using (var dark = new SolidBrush(Color.FromArgb(60, 60, 60))) graphics.FillRectangle(dark, body);
            using (var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                var state = graphics.Save();
                graphics.TranslateTransform(body.X + body.Width / 2, body.Y + body.Height / 2);
                graphics.RotateTransform(-90);
                graphics.DrawString(Owner.NickName, font, Brushes.White, PointF.Empty, centred);
                graphics.Restore(state);
                for (int i = 0; i < inputs.Count; i++)
                    graphics.DrawString(inputs[i].NickName, font, Brushes.Black, new PointF(box.X + left / 2, InputGrip(i).Y), centred);
                for (int i = 0; i < outputs.Count; i++)
                    graphics.DrawString(outputs[i].NickName, font, Brushes.Black, new PointF(box.Right - right / 2, OutputGrip(i).Y), centred);
            }
        }

        public virtual bool IsPickRegion(PointF point) => Bounds.Contains(point);

        /// <summary>A click on the box selects it; anything else is not this object's business.</summary>
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e == null || !IsPickRegion(e.CanvasLocation)) return GH_ObjectResponse.Ignore;
            Selected = true;
            return GH_ObjectResponse.Ignore;
        }

        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;

        /// <summary>The component's name and description; the input or output under the point where there is one.</summary>
        public virtual void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
        {
            if (e == null) return;
            var param = ParamAt(point);
            e.Title = param == null ? $"{Owner.Name} ({Owner.NickName})" : $"{param.Name} ({param.NickName})";
            e.Text = param == null ? Owner.Description : param.Description;
        }
    }
}
