// Stand-in for Grasshopper, the host program that loads and solves this plug-in (with GH_IO's
// serialization namespaces). No registry serves it, so this assembly keeps Grasshopper's names and
// holds only what the plug-in, the example host and the tests use. This file: paths and data trees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        readonly int[] _indices;

        public GH_Path(params int[] indices)
        {
            _indices = indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone();
        }

        public int Length => _indices.Length;
        public int[] Indices => (int[])_indices.Clone();
        public int this[int index] => _indices[index];

        public GH_Path AppendElement(int element) => new GH_Path(_indices.Concat(new[] { element }).ToArray());

        public GH_Path Increment(int index, int offset)
        {
            var indices = Indices;
            indices[index] += offset;
            return new GH_Path(indices);
        }

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (_indices[i] != other._indices[i])
                    return _indices[i].CompareTo(other._indices[i]);
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other) => other is object && CompareTo(other) == 0;
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        IList<GH_Path> Paths { get; }
        bool IsEmpty { get; }
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        IList get_Branch(int index);
    }

    // Branches kept sorted by path, as Grasshopper keeps them.
    internal class GH_PathList<T>
    {
        internal readonly List<GH_Path> Paths = new List<GH_Path>();
        internal readonly List<List<T>> Branches = new List<List<T>>();

        internal List<T> EnsurePath(GH_Path path)
        {
            int index = Paths.BinarySearch(path);
            if (index >= 0)
                return Branches[index];
            index = ~index;
            Paths.Insert(index, path);
            Branches.Insert(index, new List<T>());
            return Branches[index];
        }
    }

    public class GH_Structure<T> : IGH_Structure, IEnumerable<T> where T : IGH_Goo
    {
        readonly GH_PathList<T> _data = new GH_PathList<T>();
        List<GH_Path> _paths => _data.Paths;
        List<List<T>> _branches => _data.Branches;

        public IList<GH_Path> Paths => _paths;
        public IList<List<T>> Branches => _branches;
        public int PathCount => _paths.Count;
        public int DataCount => _branches.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;

        public List<T> get_DataList(int index) => _branches[index];
        public IList get_Branch(int index) => _branches[index];

        public List<T> EnsurePath(GH_Path path) => _data.EnsurePath(path);

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);

        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public void Clear()
        {
            _paths.Clear();
            _branches.Clear();
        }

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => _branches.SelectMany(b => b).Where(g => !skipNulls || g != null).Cast<IGH_Goo>();

        // Every item in one branch {0}.
        internal GH_Structure<T> Flatten()
        {
            var flat = new GH_Structure<T>();
            flat.AppendRange(this, new GH_Path(0));
            return flat;
        }

        // Every item in a branch of its own, below its former path.
        internal GH_Structure<T> Graft()
        {
            var grafted = new GH_Structure<T>();
            for (int i = 0; i < _paths.Count; i++)
                for (int j = 0; j < _branches[i].Count; j++)
                    grafted.Append(_branches[i][j], _paths[i].AppendElement(j));
            return grafted;
        }

        public IEnumerator<T> GetEnumerator() => _branches.SelectMany(b => b).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Grasshopper
{
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList get_Branch(int index);
    }

    /// <summary>
    /// Only paths, branches by index and adding items are offered here; Grasshopper's
    /// DataTree&lt;T&gt; also has members such as BranchCount, Branch(path) and Flatten.
    /// </summary>
    public class DataTree<T> : IGH_DataTree
    {
        readonly GH_PathList<T> _data = new GH_PathList<T>();

        public IList<GH_Path> Paths => _data.Paths;
        public IList get_Branch(int index) => _data.Branches[index];

        public List<T> EnsurePath(GH_Path path) => _data.EnsurePath(path);

        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);

        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
    }
}
