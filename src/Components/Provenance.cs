using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros;
using Grasshopper.Rhinoceros.Display;
using Grasshopper.Rhinoceros.Model;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace FacadeTools.Components {

    /// <summary>
    /// Where the geometry coming into a preview component came FROM.
    ///
    /// <para>
    /// For referenced geometry or a model object, the Rhino object behind it is looked up in
    /// the document and its attributes are taken along; when there is none, or when Rhino
    /// can no longer find it, only the geometry that arrived is used.
    /// </para>
    /// </summary>
    internal static class Provenance {

        /// <summary>The component's own input, however it arrived - and the object behind it, if it was a reference.</summary>
        public static GeometryBase Open(IGH_Goo goo, out ObjectAttributes attributes, out RhinoDoc document) {
            RhinoDoc active = RhinoDoc.ActiveDoc;

            // Both out values are set before any return, so callers always get attributes null or
            // filled and a document that is the active one at least.
            attributes = null;
            document = active;
            if (goo == null)
                return null;

            // A model object carries its own attributes - colours, text, layer - besides
            // its geometry, so it is read by its own route.
            if (goo is ModelObject model)
                return FromModel(model, active, out attributes, out document);

            // The geometry that arrived is preferred over the document object's own, so upstream
            // changes are kept.
            GeometryBase passed = GH_Convert.ToGeometryBase(goo);
            RhinoObject referenced = goo is IGH_GeometricGoo geometric ? Referenced(geometric) : null;
            if (referenced == null)
                return passed;

            // The attributes are duplicated so that later changes do not touch the object in the
            // document.
            attributes = referenced.Attributes.Duplicate();
            // The object's own document wins; the active one stands in when it has none.
            document = referenced.Document ?? active;
            return passed ?? referenced.Geometry;
        }

        /// <summary>The Rhino object behind a goo of referenced geometry, if that is what it is.</summary>
        public static RhinoObject Referenced(IGH_GeometricGoo goo) {
            // An empty reference id means nothing can be looked up, so it counts as not
            // referenced.
            if (goo == null || !goo.IsReferencedGeometry || goo.ReferenceID == System.Guid.Empty)
                return null;

            return RhinoDoc.ActiveDoc?.Objects.FindId(goo.ReferenceID);
        }

        /// <summary>
        /// The geometry of a model object - with the attributes of the document object behind
        /// it when there is one, and otherwise with attributes dressed in what the model says.
        /// </summary>
        private static GeometryBase FromModel(ModelObject model, RhinoDoc active, out ObjectAttributes attributes, out RhinoDoc document) {
            // A model object that cannot cast to geometry yields null geometry but can still bring
            // attributes.
            if (!model.CastTo(out GeometryBase geometry))
                geometry = null;
            document = active;

            // Without an active document there is nowhere to look the id up, so the model's own
            // data is used.
            if (model.Id.HasValue && active != null) {
                RhinoObject referenced = active.Objects.FindId(model.Id.Value);
                if (referenced != null) {
                    attributes = referenced.Attributes.Duplicate();
                    document = referenced.Document ?? active;
                    return geometry ?? referenced.Geometry;
                }
            }

            // Fresh attributes are built only when no document object was found.
            attributes = new ObjectAttributes();
            Wear(attributes, model, active);
            return geometry;
        }

        /// <summary>Dresses a first set of attributes in what a model says it is.</summary>
        private static void Wear(ObjectAttributes attributes, ModelObject model, RhinoDoc doc) {
            ModelUserText text = model.UserText;
            if (!text.IsDefaultOrEmpty) {
                foreach (var pair in text) {
                    // Entries with an empty key are skipped rather than written as a user string.
                    if (!string.IsNullOrEmpty(pair.Key))
                        attributes.SetUserString(pair.Key, pair.Value);
                }
            }

            string name = model.Name.ToString();
            if (!string.IsNullOrWhiteSpace(name))
                attributes.Name = name;

            ObjectDisplay display = model.Display;
            if (display?.Color != null) {
                ObjectDisplayColor.Value color = display.Color.Value;
                attributes.ColorSource = color.Source;
                // An explicit colour is copied only when the source says the object's colour is
                // used; other sources keep their own colour rules.
                if (color.Source == ObjectColorSource.ColorFromObject)
                    attributes.ObjectColor = (System.Drawing.Color)color.Color;
            }

            // Text, name and colour need no document, but the layer index does, so it stops here.
            if (doc == null)
                return;

            ModelLayer layer = model.Layer;
            if (layer == null)
                return;

            // The layer by identity first - unambiguous however deep it is nested.
            if (layer.Id.HasValue) {
                Layer found = doc.Layers.FindId(layer.Id.Value);
                if (found != null) {
                    attributes.LayerIndex = found.Index;
                    return;
                }
            }

            // Otherwise by its full path.
            string path = layer.Path.ToString();
            if (string.IsNullOrWhiteSpace(path))
                return;

            // The -1 means no match is returned instead of a fallback layer, and then the layer
            // index is left as it was.
            int index = doc.Layers.FindByFullPath(path, -1);
            if (index >= 0)
                attributes.LayerIndex = index;
        }
    }
}
