/*
 * A fixed modal dialog that edits a copy of the given sheet settings. The constructor builds a
 * two-column table row by row. Fill pushes a settings object into the controls, and Take pulls the
 * controls back into Settings only when the form closes with OK. After the dialog closes, the
 * caller reads Settings for the chosen values and Everyone and Keep for the two checkboxes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FacadeTools.Components
{
    internal sealed class SpreadSettingsForm : Form
    {
        private readonly ComboBox _face = new ComboBox();
        /// <summary>
        /// Sizes can go no lower than 0.2, and pads or the gap no lower than 0; all stop at 10, in
        /// steps of 0.1.
        /// </summary>
        private readonly NumericUpDown _heading = Number( 0.2M ), _legend = Number( 0.2M ), _figure = Number( 0.2M );
        private readonly NumericUpDown _top = Number( 0M ), _bottom = Number( 0M ), _left = Number( 0M ), _right = Number( 0M );
        private readonly NumericUpDown _gap = Number( 0M );
        /// <summary>
        /// Colour buttons whose BackColor is the colour itself, built in the constructor because
        /// their click handler needs this form as the owner of the colour dialog.
        /// </summary>
        private readonly Button _text, _dimension, _grid;
        private readonly string _documentFace;
        private readonly CheckBox _everyone = new CheckBox { Text = "Apply to every Panel Spread in this definition", Checked = true, AutoSize = true };
        private readonly CheckBox _keep = new CheckBox { Text = "Start new Panel Spread components with these", Checked = true, AutoSize = true };

        public SpreadSettingsForm( SpreadSettings current, string documentFace )
        {
            // Working on a copy leaves the caller's object untouched if the dialog is cancelled.
            Settings = ( current ?? new SpreadSettings() ).Copy();
            // A blank document face shows as Arial in the first list entry.
            _documentFace = string.IsNullOrWhiteSpace( documentFace ) ? "Arial" : documentFace;
            Text = "Panel Spread - sheet settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Font = SystemFonts.MessageBoxFont;
            Padding = new Padding( 12 );
            _text = Swatch();
            _dimension = Swatch();
            _grid = Swatch();

            _face.DropDownStyle = ComboBoxStyle.DropDown;
            _face.Width = 240;
            _face.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _face.AutoCompleteSource = AutoCompleteSource.ListItems;
            // The first entry stands for no face of its own; Take maps its exact text back to a
            // null Face.
            _face.Items.Add( DocumentChoice );
            foreach( FontFamily family in FontFamily.Families )
                _face.Items.Add( family.Name );

            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table.Location = new Point( Padding.Left, Padding.Top );

            Heading( table, "Lettering" );
            Row( table, "Typeface", _face );
            Row( table, "Headings, times the text height", _heading );
            Row( table, "Dimension figures, times the text height", _figure );
            Row( table, "Legend, times the text height", _legend );
            Heading( table, "Room inside each cell, times the text height" );
            Row( table, "Top", _top );
            Row( table, "Bottom", _bottom );
            Row( table, "Left", _left );
            Row( table, "Right", _right );
            Row( table, "Above the label - more brings it down", _gap );
            Heading( table, "Colours" );
            Row( table, "Lettering", _text );
            Row( table, "Dimensions", _dimension );
            Row( table, "Grid", _grid );
            Heading( table, "Where they apply" );
            Whole( table, _everyone );
            Whole( table, _keep );

            var accept = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var defaults = new Button { Text = "Defaults", AutoSize = true };
            // Defaults only refills the controls; Settings changes only if the dialog then closes
            // with OK.
            defaults.Click += ( sender, e ) => Fill( new SpreadSettings() );
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttons.Dock = DockStyle.Fill;
            buttons.Margin = new Padding( 0, 14, 0, 0 );
            // With right-to-left flow the first control added sits furthest right, so the row
            // reads Defaults, OK, Cancel.
            buttons.Controls.Add( cancel );
            buttons.Controls.Add( accept );
            buttons.Controls.Add( defaults );
            // The buttons go on a new last row spanning both columns, claimed the same way
            // Heading, Row and Whole claim theirs.
            int row = table.RowCount;
            table.RowCount = row + 1;
            table.Controls.Add( buttons, 0, row );
            table.SetColumnSpan( buttons, 2 );

            Controls.Add( table );
            AcceptButton = accept;
            CancelButton = cancel;
            Fill( Settings );
            // Committing on FormClosing catches OK whether it comes from the button or from Enter
            // through AcceptButton; any other close leaves Settings as the copy made above.
            FormClosing += ( sender, e ) =>
            {
                if( DialogResult == DialogResult.OK )
                    Take();
            };
        }

        public SpreadSettings Settings { get; }
        public bool Everyone => _everyone.Checked;
        public bool Keep => _keep.Checked;

        private static void Whole( TableLayoutPanel table, Control control )
        {
            // Each layout helper claims the next row by reading RowCount and raising it by one
            // before adding, so rows stack in call order.
            int row = table.RowCount;
            table.RowCount = row + 1;
            control.Margin = new Padding( 12, 4, 0, 2 );
            table.Controls.Add( control, 0, row );
            table.SetColumnSpan( control, 2 );
        }

        /// <summary>
        /// Built from _documentFace, so its text differs between documents; a face typed as exactly
        /// this text is also read as no face.
        /// </summary>
        private string DocumentChoice => "The document's own (" + _documentFace + ")";

        private void Fill( SpreadSettings settings )
        {
            // A null or blank face selects the document entry.
            _face.Text = string.IsNullOrWhiteSpace( settings.Face ) ? DocumentChoice : settings.Face;
            // Each value is clamped into its control's range first, because NumericUpDown.Value
            // throws outside Minimum and Maximum; a LegendSize of 0.1 shows as 0.2, and one of 12
            // shows as 10.
            _heading.Value = Clamp( _heading, settings.HeadingSize );
            _legend.Value = Clamp( _legend, settings.LegendSize );
            _figure.Value = Clamp( _figure, settings.FigureSize );
            _top.Value = Clamp( _top, settings.PadTop );
            _bottom.Value = Clamp( _bottom, settings.PadBottom );
            _left.Value = Clamp( _left, settings.PadLeft );
            _right.Value = Clamp( _right, settings.PadRight );
            _gap.Value = Clamp( _gap, settings.LabelGap );
            _text.BackColor = settings.Text;
            _dimension.BackColor = settings.Dimension;
            _grid.BackColor = settings.Grid;
        }

        private void Take()
        {
            // Typed text is kept as it stands once trimmed, whether or not it names an installed
            // family; empty text becomes null.
            string face = _face.Text?.Trim();
            Settings.Face = string.IsNullOrEmpty( face ) || face == DocumentChoice ? null : face;
            Settings.HeadingSize = (double)_heading.Value;
            Settings.LegendSize = (double)_legend.Value;
            Settings.FigureSize = (double)_figure.Value;
            Settings.PadTop = (double)_top.Value;
            Settings.PadBottom = (double)_bottom.Value;
            Settings.PadLeft = (double)_left.Value;
            Settings.PadRight = (double)_right.Value;
            Settings.LabelGap = (double)_gap.Value;
            Settings.Text = _text.BackColor;
            Settings.Dimension = _dimension.BackColor;
            Settings.Grid = _grid.BackColor;
        }

        private static void Heading( TableLayoutPanel table, string text )
        {
            int row = table.RowCount;
            table.RowCount = row + 1;
            // The first heading gets no top margin and later ones get 12, to set the groups apart.
            var label = new Label { Text = text, AutoSize = true, Font = new Font( SystemFonts.MessageBoxFont, FontStyle.Bold ), Margin = new Padding( 0, row == 0 ? 0 : 12, 0, 2 ) };
            table.Controls.Add( label, 0, row );
            table.SetColumnSpan( label, 2 );
        }

        private static void Row( TableLayoutPanel table, string label, Control control )
        {
            int row = table.RowCount;
            table.RowCount = row + 1;
            table.Controls.Add( new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding( 12, 5, 12, 5 ) }, 0, row );
            control.Anchor = AnchorStyles.Left;
            table.Controls.Add( control, 1, row );
        }

        private static NumericUpDown Number( decimal least ) =>
            new NumericUpDown { DecimalPlaces = 2, Increment = 0.1M, Minimum = least, Maximum = 10M, Width = 80 };

        /// <summary>
        /// On a pad control (0 to 10), -1 comes back as 0 and 3.25 stays 3.25.
        /// </summary>
        private static decimal Clamp( NumericUpDown control, double value ) =>
            Math.Min( control.Maximum, Math.Max( control.Minimum, (decimal)value ) );

        private Button Swatch()
        {
            var swatch = new Button { Width = 80, Height = 24, FlatStyle = FlatStyle.Flat, Text = string.Empty };
            // Only OK in the colour dialog changes the swatch, and the dialog opens on the current
            // colour.
            swatch.Click += ( sender, e ) =>
            {
                using( var dialog = new ColorDialog() )
                {
                    dialog.Color = swatch.BackColor;
                    dialog.FullOpen = true;
                    if( dialog.ShowDialog( this ) == DialogResult.OK )
                        swatch.BackColor = dialog.Color;
                }
            };
            return swatch;
        }
    }
}
