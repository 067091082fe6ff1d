// Stand-in for Grasshopper's GH_IO.dll: the chunk that components write their settings into
// when a file is saved and read them back from when it is opened. Values are kept by name and
// type; a chunk holds child chunks; Serialize_Xml and Deserialize_Xml round-trip all of it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetBoolean(string item_name, bool item_value);
        void SetInt32(string item_name, int item_value);
        void SetDouble(string item_name, double item_value);
        void SetString(string item_name, string item_value);
        void SetDrawingColor(string item_name, Color item_value);
        GH_IWriter CreateChunk(string chunk_name);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        bool GetBoolean(string item_name);
        int GetInt32(string item_name);
        string GetString(string item_name);
        bool TryGetBoolean(string item_name, ref bool value);
        bool TryGetInt32(string item_name, ref int value);
        bool TryGetDouble(string item_name, ref double value);
        bool TryGetString(string item_name, ref string value);
        bool TryGetDrawingColor(string item_name, ref Color value);
        GH_IReader FindChunk(string chunk_name);
    }

    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        readonly Dictionary<string, (string Type, string Text)> _items = new Dictionary<string, (string, string)>();
        readonly List<GH_LooseChunk> _chunks = new List<GH_LooseChunk>();

        public GH_LooseChunk(string name) { Name = name; }

        public string Name { get; }

        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        void Set(string name, string type, string text)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            _items[name] = (type, text);
        }

        public void SetBoolean(string item_name, bool item_value) => Set(item_name, "bool", item_value ? "true" : "false");
        public void SetInt32(string item_name, int item_value) => Set(item_name, "int", item_value.ToString(Invariant));
        public void SetDouble(string item_name, double item_value) => Set(item_name, "double", item_value.ToString("R", Invariant));
        public void SetString(string item_name, string item_value) => Set(item_name, "string", item_value ?? string.Empty);
        public void SetDrawingColor(string item_name, Color item_value) => Set(item_name, "color", item_value.ToArgb().ToString(Invariant));

        public GH_IWriter CreateChunk(string chunk_name)
        {
            var chunk = new GH_LooseChunk(chunk_name);
            _chunks.RemoveAll(c => c.Name == chunk_name);
            _chunks.Add(chunk);
            return chunk;
        }

        public GH_IReader FindChunk(string chunk_name) => _chunks.FirstOrDefault(c => c.Name == chunk_name);

        public bool ItemExists(string name) => name != null && _items.ContainsKey(name);

        string Get(string name, string type)
        {
            if (!_items.TryGetValue(name, out var item))
                throw new KeyNotFoundException($"The chunk '{Name}' has no item '{name}'.");
            if (item.Type != type)
                throw new InvalidCastException($"The item '{name}' is a {item.Type}, not a {type}.");
            return item.Text;
        }

        public bool GetBoolean(string item_name) => Get(item_name, "bool") == "true";
        public int GetInt32(string item_name) => int.Parse(Get(item_name, "int"), Invariant);
        public double GetDouble(string item_name) => double.Parse(Get(item_name, "double"), Invariant);
        public string GetString(string item_name) => Get(item_name, "string");
        public Color GetDrawingColor(string item_name) => Color.FromArgb(int.Parse(Get(item_name, "color"), Invariant));

        bool Try<T>(string name, string type, Func<string, T> read, ref T value)
        {
            if (name == null || !_items.TryGetValue(name, out var item) || item.Type != type) return false;
            value = read(name);
            return true;
        }

        public bool TryGetBoolean(string item_name, ref bool value) => Try(item_name, "bool", GetBoolean, ref value);
        public bool TryGetInt32(string item_name, ref int value) => Try(item_name, "int", GetInt32, ref value);
        public bool TryGetDouble(string item_name, ref double value) => Try(item_name, "double", GetDouble, ref value);
        public bool TryGetString(string item_name, ref string value) => Try(item_name, "string", GetString, ref value);
        public bool TryGetDrawingColor(string item_name, ref Color value) => Try(item_name, "color", GetDrawingColor, ref value);

        XElement ToXml() => new XElement("chunk", new XAttribute("name", Name ?? string.Empty),
            _items.Select(p => new XElement("item", new XAttribute("name", p.Key), new XAttribute("type", p.Value.Type), p.Value.Text)),
            _chunks.Select(c => c.ToXml()));

        void FromXml(XElement element)
        {
            foreach (var item in element.Elements("item"))
                _items[(string)item.Attribute("name")] = ((string)item.Attribute("type"), item.Value);
            foreach (var child in element.Elements("chunk"))
            {
                var chunk = new GH_LooseChunk((string)child.Attribute("name"));
                chunk.FromXml(child);
                _chunks.Add(chunk);
            }
        }

        public string Serialize_Xml() => new XDocument(ToXml()).ToString();

        public bool Deserialize_Xml(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return false;
            XDocument document;
            try { document = XDocument.Parse(xml); }
            catch (System.Xml.XmlException) { return false; }
            // This stub accepts only a document whose root element is "chunk", so a Grasshopper
            // .ghx file, whose root is an Archive element with counted items and chunks, gives
            // false here.
            if (document.Root?.Name != "chunk") return false;
            _items.Clear();
            _chunks.Clear();
            FromXml(document.Root);
            return true;
        }
    }
}
