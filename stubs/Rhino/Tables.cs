// Stand-in for RhinoCommon's document tables (Rhino.DocObjects.Tables): the object table keeps
// what is added to a RhinoDoc (a duplicate of the geometry with a copy of the attributes, under a
// new id, or under the attributes' ObjectId when that is set and free, as Rhino does) and finds it by id; the layer table holds a "Default" layer and whatever a host adds; the
// dimension style table holds the current style, which has an id so that duplicates of it can
// be set as overrides.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable
    {
        private readonly Dictionary<Guid, RhinoObject> _byId = new Dictionary<Guid, RhinoObject>();

        internal ObjectTable(RhinoDoc document) => Document = document;

        public RhinoDoc Document { get; }

        /// <summary>
        /// Stores a duplicate of the geometry with a copy of the attributes (default ones for null),
        /// and returns its id: the attributes' ObjectId when that is set and free, else a new one.
        /// Null or invalid geometry is refused with Guid.Empty, except annotations: Rhino3dm calls text
        /// invalid for want of font metrics on Linux (GAPS D2), though Rhino would take it.
        /// </summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !(geometry.IsValid || geometry is AnnotationBase)) return Guid.Empty;
            var copy = geometry.Duplicate();
            if (copy == null) return Guid.Empty;
            var stored = attributes?.Duplicate() ?? Document.CreateDefaultAttributes();
            var id = stored.ObjectId != Guid.Empty && !_byId.ContainsKey(stored.ObjectId) ? stored.ObjectId : Guid.NewGuid();
            stored.ObjectId = id;
            _byId[id] = new RhinoObject(Document, copy, stored);
            return id;
        }

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
        public Guid AddLinearDimension(LinearDimension dimension, ObjectAttributes attributes) => Add(dimension, attributes);
        public Guid AddAngularDimension(AngularDimension dimension, ObjectAttributes attributes) => Add(dimension, attributes);
        public Guid AddRadialDimension(RadialDimension dimension, ObjectAttributes attributes) => Add(dimension, attributes);

        /// <summary>The object with this id, or null when there is none.</summary>
        public RhinoObject FindId(Guid id) => _byId.TryGetValue(id, out var found) ? found : null;

        /// <summary>Removes the object with this id; false when there is none.</summary>
        public bool Delete(Guid objectId, bool quiet) => _byId.Remove(objectId);
    }

    public sealed class LayerTable
    {
        private readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable() => Add(new Layer { Name = "Default" });

        public int CurrentLayerIndex { get; set; }

        /// <summary>
        /// Adds a layer (its parent, if any, by ParentLayerId) and returns its index; -1 when its name
        /// is empty or a sibling already has that name. A layer without an id is given one.
        /// </summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name)) return -1;
            if (FindByFullPath(FullPath(layer), -1) >= 0) return -1;
            if (layer.Id == Guid.Empty) layer.Id = Guid.NewGuid();
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        /// <summary>The layer at this index, or null.</summary>
        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;

        public Layer FindId(Guid layerId) => _layers.FirstOrDefault(layer => layer.Id == layerId);

        /// <summary>The index of the layer with this full path ("Parent::Child"), or notFoundReturnValue.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(layerPath)) return notFoundReturnValue;
            var index = _layers.FindIndex(layer => string.Equals(FullPath(layer), layerPath, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : notFoundReturnValue;
        }

        /// <summary>The layer's name after its parents' names, joined by "::".</summary>
        public string FullPath(Layer layer)
        {
            var path = layer.Name;
            var seen = new HashSet<Guid>();
            for (var parent = FindId(layer.ParentLayerId); parent != null && seen.Add(parent.Id); parent = FindId(parent.ParentLayerId))
                path = parent.Name + "::" + path;
            return path;
        }
    }

    public sealed class DimStyleTable
    {
        private readonly List<DimensionStyle> _styles = new List<DimensionStyle>();

        internal DimStyleTable()
        {
            var style = new DimensionStyle { Name = "Default", Id = Guid.NewGuid(), Index = 0, Font = new Font("Arial") };
            _styles.Add(style);
        }

        public int CurrentIndex { get; private set; }

        /// <summary>The current dimension style; a host may change it in place.</summary>
        public DimensionStyle Current => _styles[CurrentIndex];
    }
}
