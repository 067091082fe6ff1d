// Stand-in for Grasshopper's Rhino model types (Grasshopper.Rhinoceros): a model object is
// geometry together with the object attributes it has, or would have, in a Rhino document -
// its id, name, layer, display colour and user text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Display;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Rhinoceros
{
    public readonly struct ModelColor
    {
        readonly Color _color;
        public ModelColor(Color color) { _color = color; }
        public static implicit operator Color(ModelColor color) => color._color;
    }

    public readonly struct ModelContentName
    {
        readonly string _name;
        public ModelContentName(string name) { _name = name; }
        public override string ToString() => _name ?? string.Empty;
    }

    public readonly struct ModelUserText : IEnumerable<KeyValuePair<string, string>>
    {
        readonly KeyValuePair<string, string>[] _pairs;

        public ModelUserText(IEnumerable<KeyValuePair<string, string>> pairs) { _pairs = pairs?.ToArray(); }

        public bool IsDefaultOrEmpty => _pairs == null || _pairs.Length == 0;

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() =>
            ((IEnumerable<KeyValuePair<string, string>>)(_pairs ?? new KeyValuePair<string, string>[0])).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Grasshopper.Rhinoceros.Display
{
    public class ObjectDisplayColor
    {
        public readonly struct Value
        {
            public Value(ModelColor color, ObjectColorSource source)
            {
                Color = color;
                Source = source;
            }

            public ModelColor Color { get; }
            public ObjectColorSource Source { get; }
        }
    }

    public class ObjectDisplay
    {
        public ObjectDisplay(ObjectDisplayColor.Value? color) { Color = color; }
        public ObjectDisplayColor.Value? Color { get; }
    }
}

namespace Grasshopper.Rhinoceros.Model
{
    public class ModelLayer
    {
        public ModelLayer(Guid? id, string path)
        {
            Id = id;
            Path = new ModelContentName(path);
        }

        public Guid? Id { get; }
        public ModelContentName Path { get; }
    }

    public sealed class ModelObject : IGH_GeometricGoo
    {
        GeometryBase _geometry;
        ObjectAttributes _attributes;

        /// <summary>An empty model object in the active document, for reading one back from a file.</summary>
        ModelObject() : this(RhinoDoc.ActiveDoc, null, null) { }

        public ModelObject(RhinoDoc document, ObjectAttributes objectAttributes, GeometryBase geometry)
        {
            Document = document;
            _attributes = objectAttributes?.Duplicate() ?? new ObjectAttributes();
            _geometry = geometry;
        }

        public RhinoDoc Document { get; }
        public Guid? Id => _attributes.ObjectId == Guid.Empty ? (Guid?)null : _attributes.ObjectId;
        public ModelContentName Name => new ModelContentName(_attributes.Name);
        public ModelUserText UserText
        {
            get
            {
                var strings = _attributes.GetUserStrings();
                return new ModelUserText(strings.AllKeys.Select(k => new KeyValuePair<string, string>(k, strings[k])));
            }
        }

        public ObjectDisplay Display =>
            new ObjectDisplay(new ObjectDisplayColor.Value(new ModelColor(_attributes.ObjectColor), _attributes.ColorSource));

        public ModelLayer Layer
        {
            get
            {
                var layer = Document?.Layers.FindIndex(_attributes.LayerIndex);
                return layer == null ? null : new ModelLayer(layer.Id, layer.FullPath);
            }
        }

        public BoundingBox BoundingBox => _geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
        BoundingBox IGH_GeometricGoo.Boundingbox => BoundingBox;

        public Guid ReferenceID { get => Id ?? Guid.Empty; set => _attributes.ObjectId = value; }
        public bool IsReferencedGeometry => Id.HasValue && Document?.Objects.FindId(Id.Value) != null;

        public bool IsValid => _geometry?.IsValid ?? false;
        public string TypeName => "Model Object";
        public object ScriptVariable() => _geometry;
        public IGH_Goo Duplicate() => new ModelObject(Document, _attributes, _geometry?.Duplicate());

        public bool CastTo<T>(out T target)
        {
            switch (_geometry)
            {
                case T same:
                    target = same;
                    return true;
                case Rhino.Geometry.Point point when typeof(T) == typeof(Point3d):
                    target = (T)(object)point.Location;
                    return true;
                case null:
                    target = default;
                    return false;
            }
            return GH_Convert.ToGeometricGoo(_geometry).CastTo(out target);
        }

        public bool Write(GH_IWriter writer)
        {
            var options = new Rhino.FileIO.SerializationOptions();
            writer.SetString("Geometry", _geometry?.ToJSON(options) ?? string.Empty);
            writer.SetString("Attributes", _attributes.ToJSON(options));
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            string geometry = null, attributes = null;
            if (!reader.TryGetString("Geometry", ref geometry) || !reader.TryGetString("Attributes", ref attributes)) return false;
            _geometry = string.IsNullOrEmpty(geometry) ? null : Rhino.Runtime.CommonObject.FromJSON(geometry) as GeometryBase;
            _attributes = Rhino.Runtime.CommonObject.FromJSON(attributes) as ObjectAttributes ?? new ObjectAttributes();
            return true;
        }

        public override string ToString() => $"Model {_geometry?.GetType().Name ?? "Null"}";
    }
}

namespace Grasshopper.Rhinoceros.Model.Params
{
    public class Param_ModelObject : GH_PersistentParam<ModelObject>
    {
        public override string TypeName => "Model Object";
    }
}
