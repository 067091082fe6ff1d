using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace FacadeTools.Components
{
    // A ruler for text in a chosen typeface.  Character advances and line pitches are cached
    // per face, as ratios of the text height.
    internal static class Lettering
    {
        // Measurements are taken at this nominal height and divided back down to ratios.
        private const double Height = 100.0;
        private static readonly Dictionary<string, Dictionary<char, double>> Faces =
            new Dictionary<string, Dictionary<char, double>>( StringComparer.OrdinalIgnoreCase );
        private static readonly Dictionary<string, double> Pitches =
            new Dictionary<string, double>( StringComparer.OrdinalIgnoreCase );

        public static Func<string, double> Ruler( string face, DimensionStyle style )
        {
            if( style == null || string.IsNullOrWhiteSpace( face ) )
                return null;
            Dictionary<char, double> advances;
            // The cache is locked, so rulers for the same face can be made from several threads
            // and still share one advance table.
            lock( Faces )
            {
                if( !Faces.TryGetValue( face, out advances ) )
                {
                    advances = new Dictionary<char, double>();
                    Faces[face] = advances;
                }
            }
            // The returned ruler gives a line's width as a ratio of the text height, summed from
            // cached per-character advances. An empty or null line measures zero.
            return line =>
            {
                if( string.IsNullOrEmpty( line ) )
                    return 0.0;
                double total = 0.0;
                foreach( char character in line )
                    total += Advance( advances, character, face, style );
                return total;
            };
        }

        // The distance from one line to the next, as a ratio of the text height: three lines
        // less one, divided by the two paces between them.
        public static double Pitch( string face, DimensionStyle style )
        {
            if( style == null || string.IsNullOrWhiteSpace( face ) )
                return 1.6;
            lock( Pitches )
            {
                double known;
                if( Pitches.TryGetValue( face, out known ) )
                    return known;
            }
            double single = Box( "Hg", face, style ).Diagonal.Y;
            // The three-line box less the one-line box spans two line paces. Dividing by two and
            // by the height of 100 gives a ratio; for example 320 less 120 gives 200, and 200 over
            // 200 is a pitch of 1.0.
            double pace = ( Box( "Hg\nHg\nHg", face, style ).Diagonal.Y - single ) / 200.0;
            // A pitch outside 1 to 3, or one that could not be measured, falls back to 1.6.
            if( double.IsNaN( pace ) || pace < 1.0 || pace > 3.0 )
                pace = 1.6;
            lock( Pitches ) { Pitches[face] = pace; }
            return pace;
        }

        private static double Advance( Dictionary<char, double> advances, char character, string face, DimensionStyle style )
        {
            // The lock is released while measuring, so two threads may measure the same character.
            // Both store the same value.
            lock( advances )
            {
                double known;
                if( advances.TryGetValue( character, out known ) )
                    return known;
            }

            // A run of the character between two others, less the two others alone, leaves the
            // span of ten of them.
            double advance = ( Box( "x" + new string( character, 10 ) + "x", face, style ).Diagonal.X
                             - Box( "xx", face, style ).Diagonal.X ) / 1000.0;
            // A box that could not be measured gives NaN or zero here. Such advances, and any
            // above 3, fall back to 0.7.
            if( double.IsNaN( advance ) || advance <= 0.0 || advance > 3.0 )
                advance = 0.7;
            lock( advances ) { advances[character] = advance; }
            return advance;
        }

        // The box a block of text comes to in a typeface, or an empty box when it cannot be
        // built - measuring a legend must never throw.
        private static BoundingBox Box( string text, string face, DimensionStyle style )
        {
            try
            {
                var entity = TextEntity.Create( text, Plane.WorldXY, style, false, 0.0, 0.0 );
                if( entity == null )
                    return BoundingBox.Empty;
                entity.TextHeight = Height;
                entity.DimensionScale = 1.0;
                entity.Font = new Rhino.DocObjects.Font( face );
                BoundingBox box = entity.GetBoundingBox( true );
                entity.Dispose();
                return box.IsValid ? box : BoundingBox.Empty;
            }
            catch( Exception ) { return BoundingBox.Empty; }
        }
    }
}
