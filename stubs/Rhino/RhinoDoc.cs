// Stand-in for RhinoCommon's RhinoDoc: one document that exists from the start (ActiveDoc), with
// its object, layer and dimension style tables, its model units (millimetres by default) and its
// absolute tolerance (0.001 by default), all settable by a host.
using System;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        public RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable();
            DimStyles = new DimStyleTable();
        }

        /// <summary>The document commands work on; there is one from the start. A host may swap it or set it to null.</summary>
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public DimStyleTable DimStyles { get; }

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        /// <summary>Fresh attributes on the current layer, as Rhino gives a new object.</summary>
        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        /// <summary>
        /// The name of the model (or page) unit system, as RhinoCommon's
        /// GetUnitSystemName(modelUnits, capitalize, singular, abbreviate): "millimeters", "millimeter" or "mm".
        /// Abbreviations keep their case, since capitals change their meaning (mm, Mm).
        /// </summary>
        public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
            => GetUnitSystemName(modelUnits ? ModelUnitSystem : PageUnitSystem, capitalize, singular, abbreviate);

        public static string GetUnitSystemName(UnitSystem units, bool capitalize, bool singular, bool abbreviate)
        {
            var (one, many, shortName) = Names(units);
            if (abbreviate) return shortName;
            var name = singular ? one : many;
            return capitalize && name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
        }

        private static (string, string, string) Names(UnitSystem units) => units switch
        {
            UnitSystem.None => ("none", "none", ""),
            UnitSystem.Angstroms => ("angstrom", "angstroms", "A"),
            UnitSystem.Nanometers => ("nanometer", "nanometers", "nm"),
            UnitSystem.Microns => ("micron", "microns", "um"),
            UnitSystem.Millimeters => ("millimeter", "millimeters", "mm"),
            UnitSystem.Centimeters => ("centimeter", "centimeters", "cm"),
            UnitSystem.Decimeters => ("decimeter", "decimeters", "dm"),
            UnitSystem.Meters => ("meter", "meters", "m"),
            UnitSystem.Dekameters => ("dekameter", "dekameters", "dam"),
            UnitSystem.Hectometers => ("hectometer", "hectometers", "hm"),
            UnitSystem.Kilometers => ("kilometer", "kilometers", "km"),
            UnitSystem.Megameters => ("megameter", "megameters", "Mm"),
            UnitSystem.Gigameters => ("gigameter", "gigameters", "Gm"),
            UnitSystem.Microinches => ("microinch", "microinches", "uin"),
            UnitSystem.Mils => ("mil", "mils", "mil"),
            UnitSystem.Inches => ("inch", "inches", "in"),
            UnitSystem.Feet => ("foot", "feet", "ft"),
            UnitSystem.Yards => ("yard", "yards", "yd"),
            UnitSystem.Miles => ("mile", "miles", "mi"),
            UnitSystem.PrinterPoints => ("point", "points", "pt"),
            UnitSystem.PrinterPicas => ("pica", "picas", "pc"),
            UnitSystem.NauticalMiles => ("nautical mile", "nautical miles", "nmi"),
            UnitSystem.AstronomicalUnits => ("astronomical unit", "astronomical units", "AU"),
            UnitSystem.LightYears => ("light year", "light years", "ly"),
            UnitSystem.Parsecs => ("parsec", "parsecs", "pc"),
            UnitSystem.CustomUnits => ("custom unit", "custom units", "cu"),
            _ => ("", "", ""),
        };
    }
}
