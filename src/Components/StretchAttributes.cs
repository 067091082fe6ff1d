/*
 * Extends a component's canvas attributes with a strip of clickable capsules under the body. Three
 * toggles are always shown, and three axis buttons appear on a second row while the host's
 * AutomaticPlanes is on. Layout grows Bounds and stores one rectangle per button in canvas
 * coordinates; drawing, the mouse handler and the tooltip all test against those same rectangles.
 * Every click goes through Do, which records undo, changes the host, re-lays out when the row
 * count can change, and expires the solution.
 */
using System;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;

namespace FacadeTools.Components
{
    internal sealed class StretchAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Set by Layout and read by drawing, hit testing and tooltips.
        /// </summary>
        private RectangleF _auto;
        private RectangleF _length;
        private RectangleF _show;
        private RectangleF _x, _y, _z;

        public StretchAttributes( StretchComponent owner ) : base( owner ) { }

        private StretchComponent Host => (StretchComponent)Owner;

        /// <summary>
        /// Because the row count follows AutomaticPlanes, toggling it changes the component's
        /// height.
        /// </summary>
        private int Rows => Host.AutomaticPlanes ? 2 : 1;

        protected override void Layout()
        {
            base.Layout();
            RectangleF box = Bounds;
            // Each row takes 20 units (18 of button and 2 of space), plus 2 more overall, so two
            // rows add 42.
            box.Height += 20 * Rows + 2;
            Bounds = box;
            float left = box.X + 2;
            float width = box.Width - 4;
            float top = box.Bottom - 20 * Rows - 1;
            // Three equal buttons with 2-unit gaps: for a 120-wide body the usable width is 116,
            // each button is 37.33 wide, and they start at left, left + 39.33 and left + 78.67.
            float third = ( width - 4 ) / 3f;
            const float height = 18f;

            _auto = new RectangleF( left, top, third, height );
            _length = new RectangleF( left + third + 2, top, third, height );
            _show = new RectangleF( left + ( third + 2 ) * 2, top, third, height );
            if( Rows < 2 )
            {
                // Empty rectangles contain no point, so the tooltip's axis test misses them
                // without a row check.
                _x = _y = _z = RectangleF.Empty;
                return;
            }
            float lower = top + 20;
            _x = new RectangleF( left, lower, third, height );
            _y = new RectangleF( left + third + 2, lower, third, height );
            _z = new RectangleF( left + ( third + 2 ) * 2, lower, third, height );
        }

        protected override void Render( GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel )
        {
            base.Render( canvas, graphics, channel );
            // The strip is drawn only on the objects channel, over the component body, so it is
            // painted once per redraw.
            if( channel != GH_CanvasChannel.Objects || graphics == null )
                return;
            DrawButtons( graphics );
        }

        // The strip of options below the component.
        internal void DrawButtons( Graphics graphics )
        {
            if( graphics == null )
                return;
            // Selection and lock state are passed to every capsule along with the on or off value
            // of its option.
            bool selected = Selected;
            bool locked = Owner.Locked;
            Buttons.Draw( graphics, _auto, Buttons.Planes, Host.AutomaticPlanes, selected, locked, Buttons.PlanesMark );
            Buttons.Draw( graphics, _length, Buttons.Dimension, Host.StretchToLength, selected, locked, Buttons.LengthMark );
            Buttons.Draw( graphics, _show, Buttons.Arrows, Host.ShowPlanes, selected, locked, Buttons.EyeMark );
            if( Rows < 2 )
                return;
            // A button the component has given away, in a pale version of its own colour - so what
            // is going to happen is steady and can be seen before it is asked for.
            DrawAxis( graphics, _x, Buttons.AxisX, "X", StretchComponent.DivideAxis.X );
            DrawAxis( graphics, _y, Buttons.AxisY, "Y", StretchComponent.DivideAxis.Y );
            DrawAxis( graphics, _z, Buttons.AxisZ, "Z", StretchComponent.DivideAxis.Z );
        }

        private void DrawAxis( Graphics graphics, RectangleF where, Color colour, string letter, StretchComponent.DivideAxis axis )
        {
            // An axis button has three looks: full colour when the host's Axis is that axis, a
            // blend of its colour with Off when Axis is Longest and ResolvedAxis lands on it, and
            // otherwise Off with OffInk.
            bool chosen = Host.Axis == axis;
            bool decided = Host.Axis == StretchComponent.DivideAxis.Longest && Host.ResolvedAxis == axis;
            bool selected = Selected;
            bool locked = Owner.Locked;
            Color fill = chosen ? colour : decided ? Buttons.Blend( colour, Buttons.Off, 0.68 ) : Buttons.Off;
            Color ink = chosen ? Color.White : decided ? Buttons.Shade( colour, 0.55 ) : Buttons.OffInk;
            Color edge = chosen || decided ? Buttons.Shade( colour, 0.7 ) : Buttons.OffInk;
            Buttons.Capsule( graphics, where, fill, edge, selected, locked );
            Buttons.Letter( graphics, where, letter, ink );
        }

        public override GH_ObjectResponse RespondToMouseDown( GH_Canvas sender, GH_CanvasMouseEvent e )
        {
            // Only left clicks are handled here; others go to the base attributes.
            if( e == null || e.Button != System.Windows.Forms.MouseButtons.Left )
                return base.RespondToMouseDown( sender, e );
            PointF point = e.CanvasLocation;
            if( _auto.Contains( point ) )
                return Do( "Make the planes automatically", () => Host.AutomaticPlanes = !Host.AutomaticPlanes, resize: true );
            if( _length.Contains( point ) )
                return Do( "Stretch to a total length", () => Host.StretchToLength = !Host.StretchToLength, resize: false );
            if( _show.Contains( point ) )
                return Do( "Show the planes", () => Host.ShowPlanes = !Host.ShowPlanes, resize: false );
            // The axis row is tested only while it is laid out.
            if( Rows > 1 )
            {
                // These use Do's default of no resize.
                if( _x.Contains( point ) ) return Do( "Divide along X", () => Host.Choose( StretchComponent.DivideAxis.X ) );
                if( _y.Contains( point ) ) return Do( "Divide along Y", () => Host.Choose( StretchComponent.DivideAxis.Y ) );
                if( _z.Contains( point ) ) return Do( "Divide along Z", () => Host.Choose( StretchComponent.DivideAxis.Z ) );
            }
            // A click outside every button falls through to the base attributes.
            return base.RespondToMouseDown( sender, e );
        }

        // The hover text for the strip: the title is the button's own name, and what it says is
        // what the option being on or off means.
        public override void SetupTooltip( PointF point, GH_TooltipDisplayEventArgs e )
        {
            // The base tooltip is filled first and is overwritten only when the point is over the
            // strip.
            base.SetupTooltip( point, e );
            if( e == null )
                return;
            if( _auto.Contains( point ) )
            {
                e.Title = "Make the planes automatically";
                // Each text depends on the option's current state.
                e.Text = Host.AutomaticPlanes
                    ? "On. The Count input says how many planes to space equally across the geometry, with none on the ends."
                    : "Off. The planes come from the Plane input. Switch this on and that input becomes a Count.";
                return;
            }
            if( _length.Contains( point ) )
            {
                e.Title = "Stretch to a total length";
                e.Text = Host.StretchToLength
                    ? "On. The Length input is how long the result should end up, and the move is worked out from what it is now."
                    : "Off. The Distance input is how far to move. Switch this on and that input becomes a Length.";
                return;
            }
            if( _show.Contains( point ) )
            {
                e.Title = "Show the planes";
                e.Text = Host.ShowPlanes
                    ? "On. The planes, the arrows and the overall dimension are drawn in the viewport."
                    : "Off. Nothing is drawn but the geometry itself.";
                return;
            }
            if( _x.Contains( point ) || _y.Contains( point ) || _z.Contains( point ) )
            {
                string letter = _x.Contains( point ) ? "X" : _y.Contains( point ) ? "Y" : "Z";
                e.Title = "Divide along " + letter;
                e.Text = "Which way the automatic planes face. Click the lit one to go back to choosing the longest side of the geometry, which is shown as a pale button.";
            }
        }

        // Record an undo event, make the change, expire the layout when the size changes, and
        // expire the solution.
        private GH_ObjectResponse Do( string what, Action change, bool resize = false )
        {
            // The undo event is recorded before the change, so undoing restores the state from
            // before the click.
            Owner.RecordUndoEvent( what );
            change();
            // ExpireLayout makes Layout run again, resizing Bounds and rebuilding the rectangles.
            if( resize )
                ExpireLayout();
            Owner.ExpireSolution( true );
            // Returning Handled marks the click as used by the strip.
            return GH_ObjectResponse.Handled;
        }
    }
}
