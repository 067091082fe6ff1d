// Stand-in for Grasshopper's parameters (Grasshopper.Kernel.Parameters): the inputs and outputs
// of a component, with the data a user sets on them (persistent data), their wires (Sources and
// Recipients) and the data they hold after a solve (volatile data), cast to their own type.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        string TypeName { get; }
        IGH_DocumentObject Owner { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void RemoveAllSources();
        /// <summary>The value as this parameter's goo, or null when it cannot take it.</summary>
        IGH_Goo Cast(object data);
        /// <summary>Sets the persistent data, one item per value; false when a value does not fit.</summary>
        bool SetPersistentData(params object[] values);
        void ClearData();
        void CollectData();
        void AddVolatileData(GH_Path path, object data);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    /// <summary>A parameter whose data is goo of type T.</summary>
    public abstract class GH_PersistentParam<T> : IGH_Param where T : class, IGH_Goo
    {
        public string Name { get; set; } = string.Empty;
        public string NickName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public GH_ParamAccess Access { get; set; } = GH_ParamAccess.item;
        public bool Optional { get; set; }
        public virtual string TypeName => GetType().Name.Replace("Param_", string.Empty);
        public IGH_DocumentObject Owner { get; internal set; }
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public IList<IGH_Param> Recipients { get; } = new List<IGH_Param>();
        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
        public GH_Structure<T> VolatileData { get; } = new GH_Structure<T>();
        IGH_Structure IGH_Param.VolatileData => VolatileData;
        public int VolatileDataCount => VolatileData.DataCount;

        public void AddSource(IGH_Param source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (!Sources.Contains(source)) Sources.Add(source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
        }

        public void RemoveAllSources()
        {
            foreach (var source in Sources) source.Recipients.Remove(this);
            Sources.Clear();
        }

        public IGH_Goo Cast(object data)
        {
            if (data == null) return null;
            if (data is T same) return same;
            return GH_Convert.ToType(data, out T made) ? made : null;
        }

        public bool SetPersistentData(params object[] values)
        {
            var cast = (values ?? new object[0]).Select(Cast).ToList();
            if (cast.Any(c => c == null)) return false;
            PersistentData.Clear();
            foreach (T goo in cast) PersistentData.Append(goo);
            return true;
        }

        public void ClearData() => VolatileData.Clear();

        /// <summary>What the wires bring, or else the persistent data, cast to this type.</summary>
        public void CollectData()
        {
            ClearData();
            if (Sources.Count == 0)
            {
                for (int i = 0; i < PersistentData.PathCount; i++)
                    VolatileData.AppendRange(PersistentData.Branches[i].Select(g => (T)g?.Duplicate()), PersistentData.Paths[i]);
                return;
            }
            // Each source's branches are copied path for path, cast item by item; Grasshopper's
            // CollectData also applies the parameter's flatten, graft, simplify and reverse
            // settings, which this stub does not have.
            foreach (var source in Sources)
                foreach (var path in source.VolatileData.Paths)
                {
                    var branch = VolatileData.EnsurePath(path);
                    foreach (var item in source.VolatileData.get_Branch(path))
                    {
                        var goo = item == null ? null : Cast(item);
                        if (item != null && goo == null)
                            (Owner as GH_Component)?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                $"Data conversion failed from {((IGH_Goo)item).TypeName} to {TypeName}");
                        else branch.Add(goo as T);
                    }
                }
        }

        public void AddVolatileData(GH_Path path, object data)
        {
            var goo = (Cast(data) ?? GH_Convert.ToGoo(data)) as T;
            VolatileData.Append(goo, path);
        }

        public bool Write(GH_IWriter writer)
        {
            writer.SetString("Kind", GetType().AssemblyQualifiedName);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetString("Description", Description);
            writer.SetInt32("Access", (int)Access);
            writer.SetBoolean("Optional", Optional);
            var data = writer.CreateChunk("PersistentData");
            int n = 0;
            for (int b = 0; b < PersistentData.PathCount; b++)
                foreach (var goo in PersistentData.Branches[b])
                {
                    if (goo == null) continue;
                    var item = data.CreateChunk("Item" + n++);
                    item.SetString("Path", string.Join(";", PersistentData.Paths[b].Indices));
                    item.SetString("Type", goo.GetType().AssemblyQualifiedName);
                    goo.Write(item);
                }
            data.SetInt32("Count", n);
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            string text = null;
            if (reader.TryGetString("Name", ref text)) Name = text;
            if (reader.TryGetString("NickName", ref text)) NickName = text;
            if (reader.TryGetString("Description", ref text)) Description = text;
            int access = 0;
            if (reader.TryGetInt32("Access", ref access)) Access = (GH_ParamAccess)access;
            bool optional = false;
            if (reader.TryGetBoolean("Optional", ref optional)) Optional = optional;
            var data = reader.FindChunk("PersistentData");
            if (data == null) return true;
            PersistentData.Clear();
            int count = 0;
            data.TryGetInt32("Count", ref count);
            for (int i = 0; i < count; i++)
            {
                var item = data.FindChunk("Item" + i);
                var goo = (T)Activator.CreateInstance(Type.GetType(item.GetString("Type"), true), nonPublic: true);
                if (!goo.Read(item)) continue;
                var path = new GH_Path(Array.ConvertAll(item.GetString("Path").Split(';'), int.Parse));
                PersistentData.Append(goo, path);
            }
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number> { }
    public class Param_Integer : GH_PersistentParam<GH_Integer> { }
    public class Param_Boolean : GH_PersistentParam<GH_Boolean> { }
    public class Param_String : GH_PersistentParam<GH_String> { public override string TypeName => "Text"; }
    public class Param_Colour : GH_PersistentParam<GH_Colour> { }
    public class Param_Point : GH_PersistentParam<GH_Point> { }
    public class Param_Vector : GH_PersistentParam<GH_Vector> { }
    public class Param_Plane : GH_PersistentParam<GH_Plane> { }
    public class Param_Rectangle : GH_PersistentParam<GH_Rectangle> { }
    public class Param_Box : GH_PersistentParam<GH_Box> { }
    public class Param_Curve : GH_PersistentParam<GH_Curve> { }
    public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo> { }
    public class Param_GenericObject : GH_PersistentParam<IGH_Goo> { public override string TypeName => "Generic"; }
}
