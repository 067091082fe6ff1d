// Stand-in for Grasshopper's Instances and the servers it hands out: the component server that
// loads a plug-in and keeps its ribbon branding, the settings kept between sessions, and the
// editor window and canvas that dialogs and redraws go to.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        static GH_SettingsServer _settings;
        static GH_DocumentEditor _editor;

        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static GH_SettingsServer Settings => _settings ??= new GH_SettingsServer("grasshopper_kernel");
        public static GH_DocumentEditor DocumentEditor => _editor ??= new GH_DocumentEditor();
        public static GH_Canvas ActiveCanvas { get; set; }
    }
}

namespace Grasshopper.Kernel
{
    public sealed class GH_ComponentServer
    {
        readonly Dictionary<string, Bitmap> _icons = new Dictionary<string, Bitmap>();
        readonly Dictionary<string, string> _shortNames = new Dictionary<string, string>();
        readonly Dictionary<string, char> _symbols = new Dictionary<string, char>();

        public void AddCategoryIcon(string fullCategoryName, Bitmap icon) => _icons[fullCategoryName] = icon;
        public void AddCategoryShortName(string fullCategoryName, string shortName) => _shortNames[fullCategoryName] = shortName;
        public void AddCategorySymbolName(string fullCategoryName, char symbol) => _symbols[fullCategoryName] = symbol;

        public Bitmap GetCategoryIcon(string fullCategoryName) => _icons.TryGetValue(fullCategoryName, out var icon) ? icon : null;
        public string GetCategoryShortName(string fullCategoryName) => _shortNames.TryGetValue(fullCategoryName, out var name) ? name : fullCategoryName;
        public char GetCategorySymbolName(string fullCategoryName) => _symbols.TryGetValue(fullCategoryName, out var symbol) ? symbol : '\0';

        /// <summary>
        /// Loads a plug-in as Grasshopper does: runs each GH_AssemblyPriority's PriorityLoad first, then
        /// reads its GH_AssemblyInfo and makes one of each component it holds.
        /// </summary>
        public GH_LoadedAssembly LoadAssembly(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            var loaded = new GH_LoadedAssembly();
            foreach (var type in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                if (((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad() == GH_LoadingInstruction.Abort)
                    return loaded;
            loaded.Info = types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t))
                .Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)).FirstOrDefault();
            foreach (var type in types.Where(t => typeof(GH_Component).IsAssignableFrom(t)))
                loaded.Components.Add((GH_Component)Activator.CreateInstance(type));
            return loaded;
        }
    }

    public sealed class GH_LoadedAssembly
    {
        internal GH_LoadedAssembly() { }

        public GH_AssemblyInfo Info { get; internal set; }
        public List<GH_Component> Components { get; } = new List<GH_Component>();
    }

    /// <summary>Values kept between sessions, in an XML file in the user's application data folder.</summary>
    public sealed class GH_SettingsServer
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public GH_SettingsServer(string name)
        {
            Path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Grasshopper", name + ".xml");
            if (!File.Exists(Path)) return;
            try
            {
                foreach (var entry in XDocument.Load(Path).Root.Elements("entry"))
                    _values[(string)entry.Attribute("key")] = entry.Value;
            }
            catch (System.Xml.XmlException) { }
        }

        public string Path { get; }

        public string GetValue(string key, string @default) => _values.TryGetValue(key, out var value) ? value : @default;
        /// <summary>
        /// This stub keeps only strings, while Grasshopper's settings server also has typed
        /// GetValue and SetValue overloads, for example for booleans and numbers.
        /// </summary>
        public void SetValue(string key, string value) => _values[key] = value;

        public void WritePersistentSettings()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            new XDocument(new XElement("settings", _values.Select(p => new XElement("entry", new XAttribute("key", p.Key), p.Value)))).Save(Path);
        }
    }
}

namespace Grasshopper.GUI
{
    /// <summary>The main window, which owns the dialogs that components open.</summary>
    public class GH_DocumentEditor : Form
    {
        /// <summary>
        /// This stub only sets the window title, whereas Grasshopper's editor holds the canvas,
        /// menus and toolbars.
        /// </summary>
        public GH_DocumentEditor() { Text = "Grasshopper"; }
    }
}
