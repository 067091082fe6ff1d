/*
 * Adds a row of three buttons under the Unify component's usual block, and handles how they are
 * drawn, clicked and explained in tooltips. Layout makes the block taller and cuts out three equal
 * rectangles. Render, the mouse handler and the tooltip all test against those rectangles, so
 * Layout has to run before any of them. The first two buttons set the Along or Around rule through
 * the host's Choose, and they are lit from the host's current rule. The third turns the arrows on
 * or off, records an undo step and solves again.
 */
namespace FacadeTools.Components;

using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;

/// <summary>
/// Three buttons along the bottom of the block rather than a property toggle, so the choice sits where
/// everyone can see it without opening the component up: along the curves or round the group - and
/// whether to draw the arrows that say what it did.
/// </summary>
internal sealed class UnifyAttributes : GH_ComponentAttributes
{
    /// <summary>
    /// Button regions in canvas coordinates, rebuilt on every Layout; until then they are empty, so
    /// no click or tooltip can land on them.
    /// </summary>
    private RectangleF _along;
    private RectangleF _around;
    private RectangleF _show;

    public UnifyAttributes(UnifyDirectionComponent owner)
        : base(owner)
    {
    }

    private UnifyDirectionComponent Host => (UnifyDirectionComponent)Owner;

    protected override void Layout()
    {
        base.Layout();

        RectangleF bounds = Bounds;
        // Adds 22 units below the standard block to hold the button row.
        bounds.Height += 22f;
        Bounds = bounds;

        float left = bounds.X + 2f;
        // Three buttons share the width once a 2-unit margin on each side and two 2-unit gaps are
        // taken off: a 120-wide block gives (120 - 8) / 3 ≈ 37.3 each.
        float width = (bounds.Width - 4f - 4f) / 3f;
        // The row runs from 21 above the new bottom to 3 above it, inside the 22 that were added.
        float top = bounds.Bottom - 20f - 1f;
        float height = 18f;

        _along = new RectangleF(left, top, width, height);
        _around = new RectangleF(left + width + 2f, top, width, height);
        _show = new RectangleF(left + ((width + 2f) * 2f), top, width, height);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        // The buttons are drawn after the base so they sit on top of the block, and only on the
        // objects channel.
        base.Render(canvas, graphics, channel);

        if (channel != GH_CanvasChannel.Objects || graphics is null)
        {
            return;
        }

        DrawButtons(graphics);
    }

    /// <summary>
    /// Which rule the component is currently using is read straight off it, so a drawn state and its
    /// hit region always agree on which mode they belong to.
    /// </summary>
    internal void DrawButtons(Graphics graphics)
    {
        bool forGroup = Host.Matching == UnifyDirectionComponent.Rule.Around;

        // Exactly one of the two rule buttons is lit; the third shows the arrow setting.
        Buttons.Draw(graphics, _along, Buttons.Planes, !forGroup, Selected, Owner.Locked, Buttons.AlongMark);
        Buttons.Draw(graphics, _around, Buttons.Graph, forGroup, Selected, Owner.Locked, Buttons.AroundMark);
        Buttons.Draw(graphics, _show, Buttons.Arrows, Host.ShowDirections, Selected, Owner.Locked, Buttons.EyeMark);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (e is null || e.Button != MouseButtons.Left)
        {
            return base.RespondToMouseDown(sender, e);
        }

        PointF point = e.CanvasLocation;

        if (_along.Contains(point))
        {
            // Choose returns early when this rule is already set, so clicking it again adds no
            // undo step and no solve.
            Host.Choose(UnifyDirectionComponent.Rule.Along, "Match the way the guide runs");
            return GH_ObjectResponse.Handled;
        }

        if (_around.Contains(point))
        {
            Host.Choose(UnifyDirectionComponent.Rule.Around, "Match the way the guide goes round");
            return GH_ObjectResponse.Handled;
        }

        if (_show.Contains(point))
        {
            // The undo step is taken before the toggle so that undo brings back the old value; the
            // expire is needed because arrows are only gathered while solving.
            Owner.RecordUndoEvent("Show the directions");
            Host.ShowDirections = !Host.ShowDirections;
            Owner.ExpireSolution(true);
            return GH_ObjectResponse.Handled;
        }

        // Clicks outside the buttons go to the base, which keeps selecting and dragging working.
        return base.RespondToMouseDown(sender, e);
    }

    public override void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
    {
        // The base tooltip is set first and is then replaced over a button.
        base.SetupTooltip(point, e);

        if (e is null)
        {
            return;
        }

        if (_along.Contains(point))
        {
            e.Title = "Match the way the guide runs";
            e.Text =
                "Each curve turned to run the same way as the guide, start to end. Right for curves that lie " +
                "alongside each other, like a run of mullions.";
            return;
        }

        if (_around.Contains(point))
        {
            e.Title = "Match the way the guide goes round";
            e.Text =
                "Each curve turned to go round the group the same way as the guide, clockwise or anticlockwise " +
                "about its centre. Right for anything that forms a boundary, where running the same way stops " +
                "meaning anything.";
            return;
        }

        if (_show.Contains(point))
        {
            e.Title = "Show the directions";
            // The wording follows the current arrow setting.
            e.Text = Host.ShowDirections
                ? "On. Arrows along each curve: teal for the guide of a group, blue for one that already ran " +
                  "the right way, orange for one that was turned round."
                : "Off. Nothing is drawn but the curves themselves.";
        }
    }
}
