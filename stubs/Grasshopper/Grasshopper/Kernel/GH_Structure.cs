// Stand-in for Grasshopper's data trees (Grasshopper.Kernel.Data): branches of goo kept in the
// order of their paths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IComparable<GH_Path>
    {
        readonly int[] _indices;

        public GH_Path(params int[] indices) { _indices = indices is { Length: > 0 } ? (int[])indices.Clone() : new[] { 0 }; }

        public int Length => _indices.Length;
        public int[] Indices => (int[])_indices.Clone();

        public GH_Path AppendElement(int index) => new GH_Path(_indices.Concat(new[] { index }).ToArray());

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (_indices[i] != other._indices[i]) return _indices[i].CompareTo(other._indices[i]);
            return Length.CompareTo(other.Length);
        }

        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public sealed class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        readonly SortedList<GH_Path, List<T>> _branches = new SortedList<GH_Path, List<T>>();

        public GH_Structure() { }

        public IList<GH_Path> Paths => _branches.Keys;
        public IList<List<T>> Branches => _branches.Values;
        public int PathCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch)) _branches.Add(path, branch = new List<T>());
            return branch;
        }

        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void Clear() => _branches.Clear();

        public List<T> get_Branch(GH_Path path) => _branches.TryGetValue(path, out var branch) ? branch : null;
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            _branches.Values.SelectMany(b => b).Cast<IGH_Goo>().Where(g => !skipNulls || g != null);
    }
}
