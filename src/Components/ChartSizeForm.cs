/*
 * Opens a small dialog, placed at the mouse pointer, where the user types a chart width and height
 * in pixels or picks one from a short preset list. Each field is limited to the caller's minimum
 * at the low end and to 4000 at the high end, and any preset is clamped to the same limits. The OK
 * and Cancel buttons set the dialog result, and the caller reads ChosenSize afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FacadeTools.Components
{
    /// <summary>
    /// A two-field dialog for typing the chart's size, with a few presets.
    /// </summary>
    internal sealed class ChartSizeForm : Form
    {
        private readonly NumericUpDown _width;
        private readonly NumericUpDown _height;

        public ChartSizeForm(Size current, Size minimum)
        {
            Text = "Chart size";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // With a manual start position, the Location below is used as it stands, so the
            // dialog's top-left corner opens at the pointer's screen position.
            StartPosition = FormStartPosition.Manual;
            Location = Cursor.Position;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 168);
            Font = SystemFonts.MessageBoxFont;

            var widthLabel = new Label { Text = "Width", Bounds = new Rectangle(12, 16, 60, 20) };
            Controls.Add(widthLabel);

            _width = new NumericUpDown();
            _width.SetBounds(78, 13, 90, 22);
            _width.Minimum = minimum.Width;
            _width.Maximum = 4000;
            _width.Increment = 10;
            // Value must already lie inside Minimum and Maximum when it is assigned, so the
            // current size is clamped first; a current width of 200 with a minimum of 340 opens at
            // 340, and 5000 opens at 4000.
            _width.Value = Clamp(current.Width, minimum.Width, 4000);
            Controls.Add(_width);

            var widthUnit = new Label { Text = "px", Bounds = new Rectangle(174, 16, 30, 20) };
            Controls.Add(widthUnit);

            var heightLabel = new Label { Text = "Height", Bounds = new Rectangle(12, 48, 60, 20) };
            Controls.Add(heightLabel);

            _height = new NumericUpDown();
            _height.SetBounds(78, 45, 90, 22);
            _height.Minimum = minimum.Height;
            _height.Maximum = 4000;
            _height.Increment = 10;
            _height.Value = Clamp(current.Height, minimum.Height, 4000);
            Controls.Add(_height);

            var heightUnit = new Label { Text = "px", Bounds = new Rectangle(174, 48, 30, 20) };
            Controls.Add(heightUnit);

            var presetLabel = new Label { Text = "Presets", Bounds = new Rectangle(12, 80, 60, 20) };
            Controls.Add(presetLabel);

            var presets = new ComboBox();
            presets.SetBounds(78, 77, 126, 22);
            presets.DropDownStyle = ComboBoxStyle.DropDownList;
            // The placeholder sits at index 0, so list entry i + 1 corresponds to Presets[i].
            presets.Items.Add("Choose…");
            foreach (var size in Presets)
                presets.Items.Add(size.Width + " × " + size.Height);
            // The placeholder is selected before the handler is attached, so this first selection
            // does not change either field.
            presets.SelectedIndex = 0;
            presets.SelectedIndexChanged += (s, e) =>
            {
                // Picking "640 × 360", which is entry 3, gives index 2 and so Presets[2]; picking
                // the placeholder gives -1 and the handler returns without changing anything.
                int index = presets.SelectedIndex - 1;
                if (index < 0 || index >= Presets.Length) return;
                // A preset below the field's minimum is raised to it; with a minimum width of 400,
                // the 340 × 200 preset sets the width to 400.
                _width.Value = Clamp(Presets[index].Width, (int)_width.Minimum, (int)_width.Maximum);
                _height.Value = Clamp(Presets[index].Height, (int)_height.Minimum, (int)_height.Maximum);
            };
            Controls.Add(presets);

            var note = new Label
            {
                Text = "Dragging the grip snaps to " + Snapping.Step + " px; hold Alt for fine control.",
                ForeColor = SystemColors.GrayText,
                Bounds = new Rectangle(12, 106, 276, 18),
            };
            Controls.Add(note);

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(116, 132, 80, 26) };
            Controls.Add(ok);

            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(204, 132, 80, 26) };
            Controls.Add(cancel);

            // Enter presses OK and Esc presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Reads both fields each time it is called, so it reflects whatever they hold at that
        /// moment.
        /// </summary>
        public Size ChosenSize => new Size((int)_width.Value, (int)_height.Value);

        /// <summary>
        /// The order here is the order shown in the preset list, so the index mapping in the
        /// selection handler depends on it.
        /// </summary>
        private static readonly Size[] Presets =
        {
            new Size(340, 200),
            new Size(480, 270),
            new Size(640, 360),
            new Size(800, 450),
            new Size(1000, 400),
        };

        private static int Clamp(int value, int min, int max)
        {
            // Returns min below the range, max above it, and the value itself otherwise;
            // Clamp(4100, 340, 4000) gives 4000.
            return value < min ? min : value > max ? max : value;
        }
    }
}
