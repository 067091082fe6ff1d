// Stand-in for Grasshopper's GH_Document, its undo server and the plug-in's entry types: a
// document holds components, solves the out-of-date ones in the order their wires demand, and
// keeps the undo records; the assembly types are what a plug-in overrides to introduce itself.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel
{
    public sealed class GH_Document
    {
        readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public GH_UndoServer UndoServer { get; } = new GH_UndoServer();

        /// <summary>How many solutions have run.</summary>
        public int SolutionCount { get; private set; }

        public bool AddObject(IGH_DocumentObject docObject, bool update)
        {
            if (docObject == null || _objects.Contains(docObject)) return false;
            _objects.Add(docObject);
            if (docObject is GH_DocumentObject owned)
            {
                owned.Document = this;
                owned.Expired = true;
            }
            docObject.Attributes?.PerformLayout();
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject docObject, bool update)
        {
            if (!_objects.Remove(docObject)) return false;
            if (docObject is GH_Component component)
            {
                foreach (var input in component.Params.Input) input.RemoveAllSources();
                foreach (var output in component.Params.Output)
                {
                    foreach (var recipient in output.Recipients.ToList()) recipient.Sources.Remove(output);
                    output.Recipients.Clear();
                }
            }
            (docObject as GH_DocumentObject)?.RemovedFromDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Solves every out-of-date component, each after the ones it is wired from.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (expireAllObjects)
                foreach (var one in _objects.OfType<GH_DocumentObject>()) one.Expired = true;
            var done = new HashSet<GH_Component>();
            foreach (var component in _objects.OfType<GH_Component>()) Solve(component, done);
            SolutionCount++;
        }

        void Solve(GH_Component component, HashSet<GH_Component> done)
        {
            if (!done.Add(component)) return;
            foreach (var input in component.Params.Input)
                foreach (var source in input.Sources)
                    if (source.Owner is GH_Component upstream && _objects.Contains(upstream))
                        Solve(upstream, done);
            if (component.Expired) component.ComputeData();
        }
    }

    public enum GH_LoadingInstruction { Proceed, Abort }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => string.Empty;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string Version => string.Empty;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}

namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction
    {
        void Undo(GH_Document doc);
    }

    public class GH_UndoRecord
    {
        public GH_UndoRecord(string name, IEnumerable<IGH_UndoAction> actions)
        {
            Actions = actions?.ToList() ?? new List<IGH_UndoAction>();
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public IList<IGH_UndoAction> Actions { get; }
    }

    public sealed class GH_UndoServer
    {
        readonly List<GH_UndoRecord> _records = new List<GH_UndoRecord>();

        public int UndoCount => _records.Count;

        public void PushUndoRecord(GH_UndoRecord record)
        {
            if (record != null) _records.Add(record);
        }

        /// <summary>Takes back the newest record: each object returns to the state it was recorded in.</summary>
        public bool Undo(GH_Document doc)
        {
            if (_records.Count == 0) return false;
            var record = _records[_records.Count - 1];
            // The taken record is dropped and nothing keeps it, so this stub cannot redo;
            // Grasshopper's undo server also supports Redo.
            _records.RemoveAt(_records.Count - 1);
            foreach (var action in record.Actions.Reverse()) action.Undo(doc);
            doc?.NewSolution(false);
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    /// <summary>Keeps an object's whole state, as written to a file, to put it back on undo.</summary>
    public class GH_GenericObjectAction : IGH_UndoAction
    {
        readonly IGH_DocumentObject _object;
        readonly GH_LooseChunk _state = new GH_LooseChunk("State");

        public GH_GenericObjectAction(IGH_DocumentObject obj)
        {
            _object = obj ?? throw new ArgumentNullException(nameof(obj));
            _object.Write(_state);
        }

        public void Undo(GH_Document doc)
        {
            _object.Read(_state);
            _object.Attributes?.ExpireLayout();
            _object.ExpireSolution(false);
        }
    }
}
