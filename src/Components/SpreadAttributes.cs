using System;
using System.Drawing;
using System.Windows.Forms;

using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

using FacadeTools.Core;

namespace FacadeTools.Components {
    /// <summary>The attributes of <see cref="SpreadComponent"/> - a button below the body that switches the sheet preview on and off.</summary>
    internal sealed class SpreadAttributes:GH_ComponentAttributes {
        private RectangleF _labels;

        /// <summary>Built by <see cref="SpreadComponent"/>.</summary>
        public SpreadAttributes(SpreadComponent owner) : base(owner) { }

        private SpreadComponent Host { get { return (SpreadComponent)Owner; } }

        /// <summary>Adds a row below the component body and places the button in its middle third.</summary>
        protected override void Layout() {
            base.Layout();

            RectangleF box = Bounds;
            // The 22 extra pixels hold an 18-pixel button with room above and below it.
            box.Height += 22;
            Bounds = box;

            // Split into thirds, with two pixels of room at either border and between them.
            float third = (box.Width - 4 - 4) / 3;
            // The button sits one pixel above the new bottom edge and spans the middle third only.
            _labels = new RectangleF(box.X + 2 + third + 2, box.Bottom - 20 - 1, third, 18);
        }

        // --------------------------------------------------------------------- drawing

        /// <summary>Paints the arrows button with its eye mark.</summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) {
            base.Render(canvas, graphics, channel);

            // The button is painted once, on the objects channel over the component body, and not
            // on every channel the base draws.
            if (channel != GH_CanvasChannel.Objects || graphics == null)
                return;
            var disabled = Owner.Locked;

            Buttons.Draw(graphics, _labels, Buttons.Arrows, Host.ShowLabels, Selected, disabled, Buttons.EyeMark);
        }

        // --------------------------------------------------------------------- mouse

        /// <summary>Switches the sheet preview on or off when the click lands on the button.</summary>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) {
            // Clicks elsewhere, or with another button, go to the base so normal selection and
            // dragging still work.
            if (e == null || e.Button != MouseButtons.Left || !_labels.Contains(e.CanvasLocation))
                return base.RespondToMouseDown(sender, e);

            // The undo event is recorded before the flag changes so undo restores the earlier
            // state.
            Owner.RecordUndoEvent("Draw the sheet in the viewport");
            Host.ShowLabels = !Host.ShowLabels;
            // The solution is expired so the preview redraws with the new setting.
            Owner.ExpireSolution(true);
            return GH_ObjectResponse.Handled;
        }

        /// <summary>The hover is what says what a button does.</summary>
        public override void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e) {
            base.SetupTooltip(point, e);
            // The base tooltip stays everywhere outside the button.
            if (e == null || !_labels.Contains(point))
                return;

            e.Title = "Draw the sheet in the viewport";
            e.Text  = Host.ShowLabels
                ? "On. The sheet as it will look: the grid in light grey, the panels in their key colours, the lettering in black."
                : "Off. Only the geometry itself, in Grasshopper's own preview colours.";
        }
    }
}
