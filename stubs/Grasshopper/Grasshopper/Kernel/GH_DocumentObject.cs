// Stand-in for Grasshopper's document objects (Grasshopper.Kernel): what every object on the
// canvas has - names, attributes, menus, expiring, undo and saving.
using System;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;

namespace Grasshopper.Kernel
{
    public enum GH_Exposure { primary = 2 }

    public interface IGH_DocumentObject
    {
        Guid ComponentGuid { get; }
        string Name { get; }
        string NickName { get; set; }
        string Description { get; }
        string Category { get; }
        string SubCategory { get; }
        IGH_Attributes Attributes { get; }
        void ExpireSolution(bool recompute);
        Guid RecordUndoEvent(string undoName);
        GH_Document OnPingDocument();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public abstract Guid ComponentGuid { get; }
        public string Name { get; }
        public string NickName { get; set; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        /// <summary>The icon Grasshopper shows on its ribbon and on the canvas.</summary>
        public Bitmap Icon_24x24 => Icon;

        /// <summary>The document that holds this object, set when it is added.</summary>
        internal GH_Document Document { get; set; }

        /// <summary>True from a change until the next solve.</summary>
        public bool Expired { get; internal set; } = true;

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
        }

        public abstract void CreateAttributes();

        public GH_Document OnPingDocument() => Document;

        public virtual void RemovedFromDocument(GH_Document document) { Document = null; }

        /// <summary>Marks this and everything downstream as out of date, and solves again when asked to.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            // Only this object is marked here, unlike Grasshopper, whose ExpireSolution also
            // expires the objects downstream of it, so a later NewSolution in this stub recomputes
            // a downstream component only when that component is marked itself.
            Expired = true;
            if (recompute) Document?.NewSolution(false);
        }

        /// <summary>The viewport preview is out of date: the active canvas redraws when asked.</summary>
        public void ExpirePreview(bool redraw)
        {
            PreviewExpired = true;
            if (redraw) Instances.ActiveCanvas?.Refresh();
        }

        public bool PreviewExpired { get; internal set; }

        /// <summary>Keeps this object's state on the document's undo server, so Undo brings it back.</summary>
        public Guid RecordUndoEvent(string undoName)
        {
            if (Document == null) return Guid.Empty;
            var record = new GH_UndoRecord(undoName, new IGH_UndoAction[] { new GH_GenericObjectAction(this) });
            Document.UndoServer.PushUndoRecord(record);
            return record.Guid;
        }

        /// <summary>
        /// Only Name and NickName are written, and Read takes back only NickName, while
        /// Grasshopper's own document objects also keep more of their state, such as their instance
        /// Guid.
        /// </summary>
        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("Name", Name ?? string.Empty);
            writer.SetString("NickName", NickName ?? string.Empty);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            string nickname = null;
            if (reader.TryGetString("NickName", ref nickname)) NickName = nickname;
            return true;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) =>
            Menu_AppendItem(menu, text, null, true, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) =>
            Menu_AppendItem(menu, text, click, true, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu?.Items.Add(item);
            return item;
        }

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu?.Items.Add(separator);
            return separator;
        }

        public override string ToString() => $"{Name} ({NickName})";
    }
}
