using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using FacadeTools.Core;

namespace FacadeTools.Components {

    /// <summary>
    /// Puts a chart onto a PNG - either written to a file the designer chooses, or onto
    /// the clipboard, at a resolution of the designer's own choosing.
    ///
    /// <para>
    /// It renders through <see cref="ChartRenderer"/>.
    /// </para>
    /// <para>
    /// It needs the host desktop - it opens a save dialog, and it puts a picture on the
    /// clipboard - so it lives here, apart from Core.
    /// </para>
    /// </summary>
    internal static class PngExporter {

        /// <summary>
        /// Asks where to write the chart, then writes it out at the given resolution -
        /// <paramref name="size"/> after being multiplied up by <paramref name="scale"/>.
        /// A chart with nothing in it is refused with a note rather than written as an
        /// empty picture.
        /// </summary>
        public static void Export(HistogramModel model, IList<Color> stops, ChartOptions options, Size size, int scale, string suggestedName) {
            // The empty check comes before the dialog, so the designer is never asked for a path
            // that would go unused.
            if (!HasSomethingToDraw(model))
                return;

            string path;
            // The dialog is disposed before rendering; only the chosen path is kept past this
            // block.
            using (var dialog = new SaveFileDialog()) {
                dialog.Title = "Export chart as PNG";
                dialog.Filter = "PNG image (*.png)|*.png";
                dialog.DefaultExt = "png";
                dialog.AddExtension = true;
                // A name made only of spaces or left empty still gives "histogram.png" rather than
                // ".png".
                dialog.FileName = MakeSafeFileName(suggestedName) + ".png";
                if (dialog.ShowDialog() != DialogResult.OK)
                    return;
                path = dialog.FileName;
            }

            // The bitmap is disposed as soon as the file is written; Save throws on a path it
            // cannot write, and nothing here catches that.
            using (Bitmap bitmap = Render(model, stops, options, size, scale))
                bitmap.Save(path, ImageFormat.Png);

            Log.Info("chart exported to \"" + path + "\".");
        }

        /// <summary>
        /// Puts the chart, at the given resolution, onto the clipboard - the same picture
        /// <see cref="Export"/> writes to a file. The bitmap is disposed either way.
        /// </summary>
        public static void CopyToClipboard(HistogramModel model, IList<Color> stops, ChartOptions options, Size size, int scale) {
            if (!HasSomethingToDraw(model))
                return;

            Bitmap bitmap = Render(model, stops, options, size, scale);
            try {
                // The second argument asks for the data to stay on the clipboard after this
                // process exits, so the clipboard holds its own copy.
                Clipboard.SetDataObject(bitmap, true);
                Log.Info("chart copied to the clipboard at "
                    + bitmap.Width.ToString() + " x " + bitmap.Height.ToString() + " px.");
            } catch (System.Exception e) {
                Log.Error("copying the chart to the clipboard", e);
            } finally {
                bitmap.Dispose();
            }
        }

        /// <summary>Draws the chart onto a bitmap the requested number of times the size.</summary>
        private static Bitmap Render(HistogramModel model, IList<Color> stops, ChartOptions options, Size size, int scale) {
            // A scale of zero or below would make an empty or invalid bitmap, so it is lifted to
            // 1.
            if (scale < 1)
                scale = 1;

            // For example a 400 x 300 size at scale 3 gives a 1200 x 900 bitmap.
            var bitmap = new Bitmap(size.Width * scale, size.Height * scale);
            using (Graphics graphics = Graphics.FromImage(bitmap)) {
                graphics.Clear(Color.White);
                // The chart is drawn in the unscaled size, and the transform multiplies it up, so
                // layout stays the same at every resolution.
                graphics.ScaleTransform(scale, scale);
                ChartRenderer.Draw(graphics, new RectangleF(0, 0, size.Width, size.Height),
                    model, stops, options);
            }
            return bitmap;
        }

        private static bool HasSomethingToDraw(HistogramModel model) {
            if (model != null && model.SampleCount > 0)
                return true;

            // Being called from both export routes, this shows the note once whichever route is
            // taken.
            MessageBox.Show("There is nothing to export yet - give the component some data first.",
                "Histogram", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>The layer name as a file name - characters a file system will not take replaced, and a default if nothing is left.</summary>
        private static string MakeSafeFileName(string name) {
            if (string.IsNullOrEmpty(name))
                return "histogram";

            // Each character a file name cannot hold becomes an underscore, so the name keeps its
            // length.
            foreach (char bad in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(bad, '_');

            name = name.Trim();
            return name.Length == 0 ? "histogram" : name;
        }
    }
}
