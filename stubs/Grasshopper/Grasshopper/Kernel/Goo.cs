// Stand-in for Grasshopper's data types (Grasshopper.Kernel.Types): the "goo" that wraps each
// value travelling along a wire, with the casts between kinds that Grasshopper performs.
using System;
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        object ScriptVariable();
        bool CastTo<Q>(out Q target);
        IGH_Goo Duplicate();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        bool IsReferencedGeometry { get; }
        Guid ReferenceID { get; set; }
    }

    /// <summary>A value of type T; casts to T and to whatever the value itself converts to.</summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }

        public T Value { get; set; }
        public virtual bool IsValid => Value != null;
        public virtual string TypeName => GetType().Name.Replace("GH_", string.Empty);
        public virtual object ScriptVariable() => Value;
        public virtual IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);

        public virtual bool CastTo<Q>(out Q target)
        {
            object value = Value;
            if (value is Q same) { target = same; return true; }
            if (typeof(Q) == typeof(string)) { target = (Q)(object)ToString(); return true; }
            target = default;
            return false;
        }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("Value", Text.Write(Value));
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            string text = null;
            if (!reader.TryGetString("Value", ref text)) return false;
            Value = (T)Text.Read(typeof(T), text);
            return true;
        }
    }

    /// <summary>Geometry, with the id of the document object it was referenced from, if any.</summary>
    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo where T : class
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }

        public Guid ReferenceID { get; set; }
        public bool IsReferencedGeometry => ReferenceID != Guid.Empty;
        public virtual BoundingBox Boundingbox => (Value as GeometryBase)?.GetBoundingBox(true) ?? BoundingBox.Empty;

        public override bool IsValid => (Value as GeometryBase)?.IsValid ?? Value != null;

        public override IGH_Goo Duplicate()
        {
            var copy = (GH_GeometricGoo<T>)MemberwiseClone();
            copy.Value = (Value as GeometryBase)?.Duplicate() as T ?? Value;
            return copy;
        }

        /// <summary>The value with the id of the document object it came from, so a reopened file finds it again.</summary>
        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("ReferenceID", ReferenceID.ToString());
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            string id = null;
            ReferenceID = reader.TryGetString("ReferenceID", ref id) ? new Guid(id) : Guid.Empty;
            return base.Read(reader);
        }

        public override bool CastTo<Q>(out Q target)
        {
            if (Value is Brep brep && typeof(Q) == typeof(Surface) && brep.Faces.Count == 1)
            {
                target = (Q)(object)brep.Faces[0].UnderlyingSurface();
                return true;
            }
            if (Value is Extrusion extrusion && typeof(Q) == typeof(Brep))
            {
                target = (Q)(object)extrusion.ToBrep(true);
                return true;
            }
            if (Value is Surface surface && typeof(Q) == typeof(Brep))
            {
                target = (Q)(object)surface.ToBrep();
                return true;
            }
            return base.CastTo(out target);
        }

        public override string ToString() => Value == null ? "Null" : Value.GetType().Name;
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double number) : base(number) { }
        public override bool IsValid => !double.IsNaN(Value);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(int)) { target = (Q)(object)(int)Math.Round(Value); return true; }
            if (typeof(Q) == typeof(bool)) { target = (Q)(object)(Value != 0); return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int integer) : base(integer) { }

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(double)) { target = (Q)(object)(double)Value; return true; }
            if (typeof(Q) == typeof(bool)) { target = (Q)(object)(Value != 0); return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool bool_value) : base(bool_value) { }
        public override string ToString() => Value ? "True" : "False";

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(double)) { target = (Q)(object)(Value ? 1.0 : 0.0); return true; }
            if (typeof(Q) == typeof(int)) { target = (Q)(object)(Value ? 1 : 0); return true; }
            return base.CastTo(out target);
        }
    }

    /// <summary>
    /// TypeName here comes from the class name and gives "String", while Grasshopper's GH_String
    /// reports "Text", as in its messages like "Data conversion failed from Text to Number";
    /// Param_String below does use "Text".
    /// </summary>
    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string str) : base(str) { }
        public override string ToString() => Value ?? string.Empty;

        public override bool CastTo<Q>(out Q target)
        {
            var text = Value?.Trim();
            if (typeof(Q) == typeof(double) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            { target = (Q)(object)number; return true; }
            if (typeof(Q) == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
            { target = (Q)(object)integer; return true; }
            if (typeof(Q) == typeof(bool) && bool.TryParse(text, out var truth))
            { target = (Q)(object)truth; return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color colour) : base(colour) { }
        public override bool IsValid => true;
    }

    /// <summary>
    /// Here Value is a Rhino.Geometry.Point, because GH_GeometricGoo takes only class types in this
    /// stub, while Grasshopper's GH_Point holds a Point3d as its Value; ScriptVariable and the
    /// Point3d cast unwrap Location to give a Point3d.
    /// </summary>
    public class GH_Point : GH_GeometricGoo<Rhino.Geometry.Point>
    {
        public GH_Point() { }
        public GH_Point(Point3d point) : base(new Rhino.Geometry.Point(point)) { }
        public override object ScriptVariable() => Value?.Location;
        public override string ToString() => Value == null ? "Null" : Value.Location.ToString();

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Point3d) && Value != null) { target = (Q)(object)Value.Location; return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d vector) : base(vector) { }
        public override bool IsValid => Value.IsValid;
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane plane) : base(plane) { }
        public override bool IsValid => Value.IsValid;
    }

    public class GH_Rectangle : GH_Goo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d rectangle) : base(rectangle) { }
        public override bool IsValid => Value.IsValid;

        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Curve)) { target = (Q)(object)Value.ToNurbsCurve(); return true; }
            return base.CastTo(out target);
        }
    }

    public class GH_Box : GH_Goo<Box>
    {
        public GH_Box() { }
        public GH_Box(Box box) : base(box) { }
        public GH_Box(BoundingBox box) : base(new Box(box)) { }
        public override bool IsValid => Value.IsValid;
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve curve) : base(curve) { }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep brep) : base(brep) { }
    }

    public class GH_Surface : GH_GeometricGoo<Brep>
    {
        public GH_Surface() { }
        public GH_Surface(Surface surface) : base(surface?.ToBrep()) { }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh mesh) : base(mesh) { }
    }

    /// <summary>Any other kind of geometry: extrusions, point clouds, SubDs, text, ...</summary>
    public class GH_Geometry : GH_GeometricGoo<GeometryBase>
    {
        public GH_Geometry() { }
        public GH_Geometry(GeometryBase geometry) : base(geometry) { }
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
    }

    /// <summary>How simple values are written to and read from a file as text.</summary>
    internal static class Text
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        static string Numbers(params double[] values) => string.Join(",", Array.ConvertAll(values, v => v.ToString("R", Invariant)));

        static double[] Numbers(string text) => Array.ConvertAll(text.Split(','), s => double.Parse(s, Invariant));

        public static string Write(object value) => value switch
        {
            null => string.Empty,
            double d => d.ToString("R", Invariant),
            Color c => c.ToArgb().ToString(Invariant),
            Vector3d v => Numbers(v.X, v.Y, v.Z),
            Point3d p => Numbers(p.X, p.Y, p.Z),
            Plane p => Numbers(p.OriginX, p.OriginY, p.OriginZ, p.XAxis.X, p.XAxis.Y, p.XAxis.Z, p.YAxis.X, p.YAxis.Y, p.YAxis.Z),
            Rectangle3d r => Write(r.Plane) + ";" + Numbers(r.X.T0, r.X.T1, r.Y.T0, r.Y.T1),
            Box b => Write(b.Plane) + ";" + Numbers(b.X.T0, b.X.T1, b.Y.T0, b.Y.T1, b.Z.T0, b.Z.T1),
            Rhino.Geometry.Point p => Write(p.Location),
            GeometryBase g => g.ToJSON(new Rhino.FileIO.SerializationOptions()),
            IFormattable f => f.ToString(null, Invariant),
            _ => value.ToString(),
        };

        public static object Read(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(double)) return double.Parse(text, Invariant);
            if (type == typeof(int)) return int.Parse(text, Invariant);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(Color)) return Color.FromArgb(int.Parse(text, Invariant));
            if (type == typeof(Vector3d)) { var n = Numbers(text); return new Vector3d(n[0], n[1], n[2]); }
            if (type == typeof(Point3d)) { var n = Numbers(text); return new Point3d(n[0], n[1], n[2]); }
            if (type == typeof(Rhino.Geometry.Point)) return new Rhino.Geometry.Point((Point3d)Read(typeof(Point3d), text));
            if (type == typeof(Plane))
            {
                var n = Numbers(text);
                return new Plane(new Point3d(n[0], n[1], n[2]), new Vector3d(n[3], n[4], n[5]), new Vector3d(n[6], n[7], n[8]));
            }
            if (type == typeof(Rectangle3d) || type == typeof(Box))
            {
                var parts = text.Split(';');
                var plane = (Plane)Read(typeof(Plane), parts[0]);
                var n = Numbers(parts[1]);
                if (type == typeof(Box)) return new Box(plane, new Interval(n[0], n[1]), new Interval(n[2], n[3]), new Interval(n[4], n[5]));
                return new Rectangle3d(plane, new Interval(n[0], n[1]), new Interval(n[2], n[3]));
            }
            if (typeof(GeometryBase).IsAssignableFrom(type))
                return string.IsNullOrEmpty(text) ? null : Rhino.Runtime.CommonObject.FromJSON(text);
            throw new NotSupportedException($"Values of type {type.Name} are not kept in files.");
        }
    }
}
