// Stand-in for Grasshopper's GH_Component: registers its parameters, collects their data,
// solves once per iteration (longest-list matching over items, whole lists and trees), keeps the
// runtime messages, builds its menu, and previews and bakes what its outputs hold.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    public abstract partial class GH_Component : GH_DocumentObject, IGH_Component
    {
        readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        public bool Locked { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void CreateAttributes() { m_attributes = new GH_ComponentAttributes(this); }

        // ---------------------------------------------------------------- messages

        /// <summary>Keeps a message for the solve; the same message twice is shown once.</summary>
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.Contains((level, text))) _messages.Add((level, text));
        }
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public GH_RuntimeMessageLevel RuntimeMessageLevel =>
            _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);

        public static double DocumentTolerance() => RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

        // ---------------------------------------------------------------- solving

        public override void ExpireSolution(bool recompute)
        {
            foreach (var output in Params.Output)
                foreach (var recipient in output.Recipients)
                    if (recipient.Owner is GH_DocumentObject downstream && !downstream.Expired)
                        downstream.ExpireSolution(false);
            base.ExpireSolution(recompute);
        }

        /// <summary>
        /// Collects the inputs' data and solves, as the document's solver does: BeforeSolveInstance and
        /// AfterSolveInstance run every time, SolveInstance only when each required input has data.
        /// </summary>
        public void ComputeData()
        {
            Expired = false;
            _messages.Clear();
            foreach (var output in Params.Output) output.ClearData();
            foreach (var input in Params.Input) input.CollectData();

            bool missing = false;
            foreach (var input in Params.Input)
                if (!input.Optional && input.VolatileDataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
                    missing = true;
                }

            BeforeSolveInstance();
            var access = new GH_DataAccess(this);
            var shaped = Params.Input.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            var items = shaped.Where(p => p.Access == GH_ParamAccess.item).ToList();
            var lead = shaped.OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            int branches = missing ? 0 : Math.Max(1, lead?.VolatileData.PathCount ?? 1);
            for (int b = 0; b < branches; b++)
            {
                var path = lead != null && lead.VolatileData.PathCount > 0
                    ? lead.VolatileData.Paths[Math.Min(b, lead.VolatileData.PathCount - 1)]
                    : new GH_Path(0);
                int count = Math.Max(1, items.Select(p => Branch(p, b).Count).DefaultIfEmpty(0).Max());
                for (int k = 0; k < count; k++)
                {
                    access.Begin(b, k, path, count > 1 ? path.AppendElement(k) : path);
                    SolveInstance(access);
                }
            }
            AfterSolveInstance();
        }

        /// <summary>The input's branch for the b-th iteration, the last one standing in for those beyond it.</summary>
        internal static IList Branch(IGH_Param param, int b)
        {
            var data = param.VolatileData;
            if (data.PathCount == 0) return new List<IGH_Goo>();
            return data.get_Branch(data.Paths[Math.Min(b, data.PathCount - 1)]);
        }

        // ---------------------------------------------------------------- menu

        /// <summary>Fills a context menu the way Grasshopper does when the component is right-clicked.</summary>
        public void AppendMenuItems(ToolStripDropDown menu)
        {
            // This stub adds only a disabled nickname line and a separator ahead of the
            // component's own items, whereas Grasshopper's component menu also carries its
            // standard entries such as Preview, Enabled and Bake.
            Menu_AppendItem(menu, NickName).Enabled = false;
            Menu_AppendSeparator(menu);
            AppendAdditionalComponentMenuItems(menu);
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        // ---------------------------------------------------------------- preview and bake

        IEnumerable<GeometryBase> OutputGeometry() =>
            Params.Output.SelectMany(p => p.VolatileData.AllData(true)).Select(GH_Convert.ToGeometryBase).Where(g => g != null);

        public virtual BoundingBox ClippingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var geometry in OutputGeometry()) box.Union(geometry.GetBoundingBox(false));
                return box;
            }
        }

        public virtual void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (args == null) return;
            var colour = Attributes.Selected ? args.WireColour_Selected : args.WireColour;
            foreach (var geometry in OutputGeometry())
                switch (geometry)
                {
                    case Curve curve: args.Display.DrawCurve(curve, colour, 1); break;
                    case Rhino.Geometry.Point point: args.Display.DrawPoint(point.Location, Rhino.Display.PointStyle.ActivePoint, 3, colour); break;
                    case Brep brep: args.Display.DrawBrepWires(brep, colour, 1); break;
                    case Mesh mesh: args.Display.DrawMeshWires(mesh, colour); break;
                    case Extrusion extrusion: args.Display.DrawExtrusionWires(extrusion, colour); break;
                    default: args.Display.DrawBox(geometry.GetBoundingBox(false), colour, 1); break;
                }
        }

        public virtual bool IsBakeCapable => OutputGeometry().Any();

        public virtual void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids) => BakeGeometry(doc, null, obj_ids);

        public virtual void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            if (doc == null || obj_ids == null) return;
            foreach (var geometry in OutputGeometry())
            {
                var id = doc.Objects.Add(geometry, att ?? doc.CreateDefaultAttributes());
                if (id != Guid.Empty) obj_ids.Add(id);
            }
        }

        // ---------------------------------------------------------------- files

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            WriteParams(writer.CreateChunk("Input"), Params.Input);
            WriteParams(writer.CreateChunk("Output"), Params.Output);
            return true;
        }

        static void WriteParams(GH_IWriter writer, List<IGH_Param> list)
        {
            writer.SetInt32("Count", list.Count);
            for (int i = 0; i < list.Count; i++) list[i].Write(writer.CreateChunk("Param" + i));
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            bool changed = ReadParams(reader.FindChunk("Input"), Params.Input, true);
            changed |= ReadParams(reader.FindChunk("Output"), Params.Output, false);
            if (changed) Params.OnParametersChanged();
            return true;
        }

        /// <summary>Restores each saved parameter, putting back one of the saved kind where the kind differs.</summary>
        bool ReadParams(GH_IReader reader, List<IGH_Param> list, bool input)
        {
            if (reader == null) return false;
            bool changed = false;
            int count = 0;
            reader.TryGetInt32("Count", ref count);
            for (int i = 0; i < count; i++)
            {
                var chunk = reader.FindChunk("Param" + i);
                if (chunk == null) continue;
                var kind = Type.GetType(chunk.GetString("Kind"), false);
                if (i >= list.Count || (kind != null && list[i].GetType() != kind))
                {
                    if (kind == null) continue;
                    var param = (IGH_Param)Activator.CreateInstance(kind);
                    if (i < list.Count)
                    {
                        if (input) Params.UnregisterInputParameter(list[i]);
                        else Params.UnregisterOutputParameter(list[i]);
                    }
                    if (input) Params.RegisterInputParam(param, Math.Min(i, list.Count));
                    else Params.RegisterOutputParam(param, Math.Min(i, list.Count));
                    changed = true;
                }
                list[i].Read(chunk);
            }
            return changed;
        }
    }

    /// <summary>What a solve reads its inputs from and writes its outputs to, one iteration at a time.</summary>
    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
    }

    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component _owner;
        int _branch, _item;
        GH_Path _itemPath, _listPath;

        public GH_DataAccess(GH_Component owner) { _owner = owner; }

        internal void Begin(int branch, int item, GH_Path itemPath, GH_Path listPath)
        {
            _branch = branch;
            _item = item;
            _itemPath = itemPath;
            _listPath = listPath;
        }

        IGH_Param Input(int index) => _owner.Params.Input[index];

        bool Convert<T>(IGH_Param param, object goo, out T value)
        {
            if (GH_Convert.ToType(goo, out value)) return true;
            _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Data conversion failed from {((IGH_Goo)goo).TypeName} to {typeof(T).Name} in {param.NickName}");
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var param = Input(index);
            var branch = GH_Component.Branch(param, _branch);
            if (branch.Count == 0) return false;
            var goo = branch[Math.Min(_item, branch.Count - 1)];
            if (goo == null || !Convert(param, goo, out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var param = Input(index);
            var branch = GH_Component.Branch(param, _branch);
            if (branch.Count == 0) return false;
            foreach (var goo in branch)
                if (goo == null) list.Add(default);
                else if (Convert(param, goo, out T value)) list.Add(value);
            return true;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var param = Input(index);
            tree = new GH_Structure<T>();
            foreach (var path in param.VolatileData.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (var goo in param.VolatileData.get_Branch(path))
                    if (goo == null) branch.Add(default);
                    else if (Convert(param, goo, out T value)) branch.Add(value);
            }
            return true;
        }

        public bool SetData(int paramIndex, object data)
        {
            if (paramIndex < 0 || paramIndex >= _owner.Params.Output.Count) return false;
            _owner.Params.Output[paramIndex].AddVolatileData(_itemPath, data);
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            if (paramIndex < 0 || paramIndex >= _owner.Params.Output.Count) return false;
            var output = _owner.Params.Output[paramIndex];
            if (data == null) return false;
            foreach (var item in data) output.AddVolatileData(_listPath, item);
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            if (paramIndex < 0 || paramIndex >= _owner.Params.Output.Count || tree == null) return false;
            var output = _owner.Params.Output[paramIndex];
            foreach (var path in tree.Paths)
                foreach (var item in tree.get_Branch(path)) output.AddVolatileData(path, item);
            return true;
        }
    }
}
