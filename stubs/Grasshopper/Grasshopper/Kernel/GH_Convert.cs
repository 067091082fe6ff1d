// Stand-in for Grasshopper's GH_Convert: turns loose values into goo and goo back into the
// geometry, points and text that the components ask for.
using System;
using System.Drawing;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_Conversion { Primary, Secondary, Both }

    public static class GH_Convert
    {
        /// <summary>The goo that carries a value: itself when it is goo already.</summary>
        public static IGH_Goo ToGoo(object data) => data switch
        {
            null => null,
            IGH_Goo goo => goo,
            double d => new GH_Number(d),
            float f => new GH_Number(f),
            int i => new GH_Integer(i),
            bool b => new GH_Boolean(b),
            string s => new GH_String(s),
            Color c => new GH_Colour(c),
            Vector3d v => new GH_Vector(v),
            Plane p => new GH_Plane(p),
            Rectangle3d r => new GH_Rectangle(r),
            Box b => new GH_Box(b),
            BoundingBox b => new GH_Box(b),
            _ => (IGH_Goo)ToGeometricGoo(data) ?? new GH_ObjectWrapper(data),
        };

        /// <summary>Geometry of any kind as geometric goo, or null when the data is no geometry.</summary>
        public static IGH_GeometricGoo ToGeometricGoo(object data) => data switch
        {
            null => null,
            IGH_GeometricGoo goo => goo,
            IGH_Goo goo => ToGeometricGoo(goo.ScriptVariable()),
            Point3d p => new GH_Point(p),
            Rhino.Geometry.Point p => new GH_Point(p.Location),
            Line l => new GH_Curve(new LineCurve(l)),
            Arc a => new GH_Curve(new ArcCurve(a)),
            Circle c => new GH_Curve(new ArcCurve(c)),
            Polyline p => new GH_Curve(new PolylineCurve(p)),
            Curve c => new GH_Curve(c),
            Brep b => new GH_Brep(b),
            Extrusion e => new GH_Geometry(e),
            Surface s => new GH_Surface(s),
            Mesh m => new GH_Mesh(m),
            GeometryBase g => new GH_Geometry(g),
            _ => null,
        };

        /// <summary>The geometry inside goo or a loose value; null when there is none.</summary>
        public static GeometryBase ToGeometryBase(object data)
        {
            if (data is ModelObject model) return model.CastTo(out GeometryBase inside) ? inside : null;
            var goo = ToGeometricGoo(data);
            return goo?.ScriptVariable() switch
            {
                GeometryBase g => g,
                Point3d p => new Rhino.Geometry.Point(p),
                _ => null,
            };
        }

        public static bool ToPoint3d(object data, ref Point3d target, GH_Conversion conversion_level)
        {
            switch (data is IGH_Goo goo && data is not ModelObject ? goo.ScriptVariable() : data)
            {
                case Point3d p: target = p; return true;
                case Rhino.Geometry.Point p: target = p.Location; return true;
                case ModelObject model when model.CastTo(out Point3d inside): target = inside; return true;
                case Plane p when conversion_level != GH_Conversion.Primary: target = p.Origin; return true;
                case string s when conversion_level != GH_Conversion.Primary: return TryParsePoint(s, ref target);
                default: return false;
            }
        }

        static bool TryParsePoint(string text, ref Point3d target)
        {
            var parts = text.Trim('{', '}', ' ').Split(',');
            if (parts.Length != 3) return false;
            var values = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[i]))
                    return false;
            target = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        public static bool ToString(object data, out string target, GH_Conversion conversion_level)
        {
            var value = data is IGH_Goo goo ? goo.ScriptVariable() : data;
            switch (value)
            {
                case null: target = null; return false;
                case string s: target = s; return true;
                case IFormattable f when conversion_level != GH_Conversion.Primary:
                    target = f.ToString(null, System.Globalization.CultureInfo.CurrentCulture); return true;
                case bool b when conversion_level != GH_Conversion.Primary: target = b ? "True" : "False"; return true;
                default: target = null; return false;
            }
        }

        /// <summary>
        /// The value goo carries, as T: the goo itself, what it wraps, or what it casts to.
        /// </summary>
        public static bool ToType<T>(object data, out T target)
        {
            if (data is T same) { target = same; return true; }
            if (data is IGH_Goo goo)
            {
                if (goo.ScriptVariable() is T inner) { target = inner; return true; }
                if (goo.CastTo(out target)) return true;
                if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !(goo is ModelObject))
                {
                    var wrapped = typeof(IGH_GeometricGoo).IsAssignableFrom(typeof(T)) ? ToGeometricGoo(goo) : ToGoo(goo.ScriptVariable());
                    if (wrapped is T made) { target = made; return true; }
                    if (Construct(goo, out target)) return true;
                }
            }
            else if (data != null && ToGoo(data) is IGH_Goo loose && !(loose is GH_ObjectWrapper))
                return ToType(loose, out target);
            target = default;
            return false;
        }

        /// <summary>Goo of type T made from what the given goo casts to, through T's one-value constructor.</summary>
        static bool Construct<T>(IGH_Goo goo, out T target)
        {
            target = default;
            if (typeof(T).IsAbstract || typeof(T).IsInterface) return false;
            foreach (var constructor in typeof(T).GetConstructors())
            {
                var parameters = constructor.GetParameters();
                if (parameters.Length != 1) continue;
                var wanted = parameters[0].ParameterType;
                object inner = goo.ScriptVariable();
                if (!wanted.IsInstanceOfType(inner))
                {
                    var arguments = new object[1];
                    var cast = typeof(IGH_Goo).GetMethod(nameof(IGH_Goo.CastTo)).MakeGenericMethod(wanted);
                    if (!(bool)cast.Invoke(goo, arguments)) continue;
                    inner = arguments[0];
                }
                target = (T)constructor.Invoke(new[] { inner });
                return true;
            }
            return false;
        }
    }
}
