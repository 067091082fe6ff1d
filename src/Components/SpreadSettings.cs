/*
 * Holds the sheet options (a typeface, three text-size ratios, four cell pads, a label gap and
 * three colours) and moves them between a Grasshopper chunk and memory. Write and Read carry every
 * property under fixed keys. Remembered and Remember round-trip the same chunk as XML under one
 * key in Grasshopper's persistent settings, so a stored set can seed later instances. Read and
 * Remembered fall back to the property defaults for anything missing, rejected or unreadable.
 */
using System;
using System.Drawing;
using Grasshopper;
using GH_IO.Serialization;

namespace FacadeTools.Components
{
    internal sealed class SpreadSettings
    {
        /// <summary>
        /// The one settings key that Remembered reads and Remember writes; both must use it for a
        /// stored set to come back.
        /// </summary>
        private const string Key = "FacadeTools.PanelSpread.Settings";

        public static readonly Color DefaultText = Color.Black;
        public static readonly Color DefaultDimension = Color.FromArgb( 255, 128, 128, 128 );
        public static readonly Color DefaultGrid = Color.FromArgb( 255, 208, 208, 208 );

        public string Face { get; set; }
        public double HeadingSize { get; set; } = 2.0;
        public double LegendSize { get; set; } = 1.0;
        public double FigureSize { get; set; } = 1.0;
        public double PadTop { get; set; } = 0.30;
        public double PadBottom { get; set; } = 0.30;
        public double PadLeft { get; set; } = 0.30;
        public double PadRight { get; set; } = 0.30;
        public double LabelGap { get; set; } = 0.50;
        public Color Text { get; set; } = DefaultText;
        public Color Dimension { get; set; } = DefaultDimension;
        public Color Grid { get; set; } = DefaultGrid;

        /// <summary>
        /// Each grid channel is scaled by 0.82 and truncated, with alpha kept: the default grey 208
        /// gives (int)170.56 = 170.
        /// </summary>
        public Color Band => Color.FromArgb( Grid.A, (int)( Grid.R * 0.82 ), (int)( Grid.G * 0.82 ), (int)( Grid.B * 0.82 ) );

        /// <summary>
        /// A shallow clone is enough here, as every property is a string, a double or a Color
        /// value.
        /// </summary>
        public SpreadSettings Copy() => (SpreadSettings)MemberwiseClone();

        public static SpreadSettings Remembered()
        {
            try
            {
                // With no settings store the null-conditional yields null, which falls to the
                // defaults just as empty text does; a malformed string throws in Deserialize_Xml
                // and is caught below.
                string text = Instances.Settings?.GetValue( Key, string.Empty );
                if( string.IsNullOrWhiteSpace( text ) )
                    return new SpreadSettings();
                var chunk = new GH_LooseChunk( "SpreadSettings" );
                chunk.Deserialize_Xml( text );
                var settings = new SpreadSettings();
                settings.Read( chunk );
                return settings;
            }
            catch( Exception ) { return new SpreadSettings(); }
        }

        public void Remember()
        {
            try
            {
                var chunk = new GH_LooseChunk( "SpreadSettings" );
                Write( chunk );
                // Any exception from the store is swallowed, so a failed save is silent.
                Instances.Settings.SetValue( Key, chunk.Serialize_Xml() );
                Instances.Settings.WritePersistentSettings();
            }
            catch( Exception ) { }
        }

        public void Write( GH_IWriter writer )
        {
            // A null face is written as empty text, which Read turns back into null.
            writer.SetString( "Face", Face ?? string.Empty );
            writer.SetDouble( "HeadingSize", HeadingSize );
            writer.SetDouble( "LegendSize", LegendSize );
            writer.SetDouble( "FigureSize", FigureSize );
            writer.SetDouble( "PadTop", PadTop );
            writer.SetDouble( "PadBottom", PadBottom );
            writer.SetDouble( "PadLeft", PadLeft );
            writer.SetDouble( "PadRight", PadRight );
            writer.SetDouble( "LabelGap", LabelGap );
            writer.SetDrawingColor( "TextColour", Text );
            writer.SetDrawingColor( "DimensionColour", Dimension );
            writer.SetDrawingColor( "GridColour", Grid );
        }

        public void Read( GH_IReader reader )
        {
            string face = null;
            if( reader.TryGetString( "Face", ref face ) )
                Face = string.IsNullOrWhiteSpace( face ) ? null : face;

            // One variable serves every read. A size is taken only above zero, and a pad or gap
            // only at zero or more, so a missing or rejected key leaves the current value; a
            // stored HeadingSize of 0 keeps 2.0.
            double value = 0.0;
            if( reader.TryGetDouble( "HeadingSize", ref value ) && value > 0.0 ) HeadingSize = value;
            if( reader.TryGetDouble( "LegendSize", ref value ) && value > 0.0 ) LegendSize = value;
            if( reader.TryGetDouble( "FigureSize", ref value ) && value > 0.0 ) FigureSize = value;
            if( reader.TryGetDouble( "PadTop", ref value ) && value >= 0.0 ) PadTop = value;
            if( reader.TryGetDouble( "PadBottom", ref value ) && value >= 0.0 ) PadBottom = value;
            if( reader.TryGetDouble( "PadLeft", ref value ) && value >= 0.0 ) PadLeft = value;
            if( reader.TryGetDouble( "PadRight", ref value ) && value >= 0.0 ) PadRight = value;
            if( reader.TryGetDouble( "LabelGap", ref value ) && value >= 0.0 ) LabelGap = value;

            Color colour = Color.Empty;
            // Colours are taken as stored, with no range check.
            if( reader.TryGetDrawingColor( "TextColour", ref colour ) ) Text = colour;
            if( reader.TryGetDrawingColor( "DimensionColour", ref colour ) ) Dimension = colour;
            if( reader.TryGetDrawingColor( "GridColour", ref colour ) ) Grid = colour;
        }
    }
}
