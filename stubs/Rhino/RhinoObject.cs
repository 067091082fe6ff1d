// Stand-in for RhinoCommon's RhinoObject: an object of a RhinoDoc, its geometry with its
// attributes, as the object table stores it.
using System;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc document, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = document;
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; }
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; set; }
        public ObjectType ObjectType => Geometry.ObjectType;
        public string Name => Attributes?.Name;

        public override string ToString() => $"{ObjectType} {Id}";
    }
}
