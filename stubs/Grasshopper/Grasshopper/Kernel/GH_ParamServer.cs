// Stand-in for Grasshopper's parameter managers and parameter server: how a component declares
// its inputs and outputs, and how it swaps them later.
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParameterSide { Input, Output }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public sealed class GH_ComponentParamServer
    {
        readonly GH_Component _owner;

        internal GH_ComponentParamServer(GH_Component owner) { _owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        /// <summary>Puts the parameter on one side at the index (clamped), owned by this component.</summary>
        bool Register(List<IGH_Param> side, IGH_Param param, int index)
        {
            if (param == null || side.Contains(param)) return false;
            param.GetType().GetProperty(nameof(IGH_Param.Owner)).SetValue(param, _owner);
            side.Insert(System.Math.Max(0, System.Math.Min(index, side.Count)), param);
            return true;
        }

        public bool RegisterInputParam(IGH_Param new_param) => Register(Input, new_param, Input.Count);
        public bool RegisterInputParam(IGH_Param new_param, int index) => Register(Input, new_param, index);
        public bool RegisterOutputParam(IGH_Param new_param) => Register(Output, new_param, Output.Count);
        public bool RegisterOutputParam(IGH_Param new_param, int index) => Register(Output, new_param, index);

        /// <summary>Takes the input away with its wires and data.</summary>
        public bool UnregisterInputParameter(IGH_Param param)
        {
            if (!Input.Remove(param)) return false;
            param.RemoveAllSources();
            param.ClearData();
            return true;
        }

        public bool UnregisterOutputParameter(IGH_Param param)
        {
            if (!Output.Remove(param)) return false;
            foreach (var recipient in param.Recipients) recipient.Sources.Remove(param);
            param.Recipients.Clear();
            param.ClearData();
            return true;
        }

        /// <summary>The parameters changed: the component's box is laid out again.</summary>
        public void OnParametersChanged()
        {
            _owner.Attributes?.ExpireLayout();
        }
    }

    public abstract partial class GH_Component
    {
        public class GH_InputParamManager
        {
            readonly GH_Component _owner;

            internal GH_InputParamManager(GH_Component owner) { _owner = owner; }

            public IGH_Param this[int index] => _owner.Params.Input[index];

            public int AddParameter(IGH_Param param)
            {
                _owner.Params.RegisterInputParam(param);
                return _owner.Params.Input.Count - 1;
            }

            int Add<P>(string name, string nickname, string description, GH_ParamAccess access, object @default = null)
                where P : IGH_Param, new()
            {
                var param = new P { Name = name, NickName = nickname, Description = description, Access = access };
                if (@default != null) param.SetPersistentData(@default);
                return AddParameter(param);
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add<Param_Boolean>(name, nickname, description, access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add<Param_Integer>(name, nickname, description, access, @default);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Number>(name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add<Param_Number>(name, nickname, description, access, @default);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_String>(name, nickname, description, access);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Colour>(name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Curve>(name, nickname, description, access);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Rectangle>(name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_GenericObject>(name, nickname, description, access);
        }

        public class GH_OutputParamManager
        {
            readonly GH_Component _owner;

            internal GH_OutputParamManager(GH_Component owner) { _owner = owner; }

            public IGH_Param this[int index] => _owner.Params.Output[index];

            public int AddParameter(IGH_Param param)
            {
                _owner.Params.RegisterOutputParam(param);
                return _owner.Params.Output.Count - 1;
            }

            public void AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name;
                param.NickName = nickname;
                param.Description = description;
                param.Access = access;
                AddParameter(param);
            }

            void Add<P>(string name, string nickname, string description, GH_ParamAccess access) where P : IGH_Param, new() =>
                AddParameter(new P(), name, nickname, description, access);

            public void AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Boolean>(name, nickname, description, access);
            public void AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Integer>(name, nickname, description, access);
            public void AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Number>(name, nickname, description, access);
            public void AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_String>(name, nickname, description, access);
            public void AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Colour>(name, nickname, description, access);
            public void AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Point>(name, nickname, description, access);
            public void AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Plane>(name, nickname, description, access);
            public void AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Curve>(name, nickname, description, access);
            public void AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Rectangle>(name, nickname, description, access);
            public void AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Geometry>(name, nickname, description, access);
        }
    }
}
