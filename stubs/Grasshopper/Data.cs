// Part of the plain stand-in for Rhino/Grasshopper/GH_IO (not the real product): data trees (Grasshopper.Kernel.Data, Grasshopper.DataTree).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>The address of a branch: a list of integers, written "{0;1}".</summary>
    public class GH_Path : IEquatable<GH_Path>
    {
        private int[] m_indices;

        public GH_Path() { m_indices = new[] { 0 }; }

        public GH_Path(params int[] args) { m_indices = args == null || args.Length == 0 ? new[] { 0 } : (int[])args.Clone(); }

        public int[] Indices => (int[])m_indices.Clone();

        /// <summary>Reads "{0;1}" (braces and spaces optional) into this path; false (unchanged) when it is not a path.</summary>
        public bool FromString(string path)
        {
            if (path == null) return false;
            string s = path.Trim();
            if (s.StartsWith("{")) s = s.Substring(1);
            if (s.EndsWith("}")) s = s.Substring(0, s.Length - 1);
            var parts = s.Split(';');
            var indices = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out indices[i]))
                    return false;
            m_indices = indices;
            return true;
        }

        public override string ToString() => "{" + string.Join(";", m_indices.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "}";

        public bool Equals(GH_Path other) => other != null && m_indices.SequenceEqual(other.m_indices);

        public override bool Equals(object obj) => Equals(obj as GH_Path);

        public override int GetHashCode()
        {
            int h = 17;
            foreach (int i in m_indices) h = h * 31 + i;
            return h;
        }
    }

    /// <summary>A tree of goo: branches of items, each at a path.</summary>
    public interface IGH_Structure
    {
        int PathCount { get; }
        IList<GH_Path> Paths { get; }
        /// <summary>The branch at that index; for a GH_Structure&lt;T&gt; it is a List&lt;T&gt;.</summary>
        IList get_Branch(int index);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        /// <summary>
        /// Branches keep the order in which their paths were first made, and Paths lists them in
        /// that order. The real GH_Structure keeps its branches sorted by path, so a tree built
        /// with {1} and then {0} lists {0} first there but {1} first here.
        /// </summary>
        private readonly List<GH_Path> m_paths = new List<GH_Path>();
        private readonly List<List<T>> m_branches = new List<List<T>>();

        public GH_Structure() { }

        public List<List<T>> Branches => m_branches;

        public IList<GH_Path> Paths => m_paths.AsReadOnly();

        public int PathCount => m_paths.Count;

        public int DataCount => m_branches.Sum(b => b.Count);

        /// <summary>The branch at the path, made (empty) when there is none.</summary>
        public List<T> EnsurePath(GH_Path path)
        {
            int i = m_paths.IndexOf(path);
            if (i >= 0) return m_branches[i];
            m_paths.Add(new GH_Path(path.Indices));
            var branch = new List<T>();
            m_branches.Add(branch);
            return branch;
        }

        /// <summary>Appends to the last branch ({0} when there is none).</summary>
        public void AppendRange(IEnumerable<T> data) =>
            AppendRange(data, m_paths.Count > 0 ? m_paths[m_paths.Count - 1] : new GH_Path(0));

        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public IList get_Branch(int index) => m_branches[index];

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            m_branches.SelectMany(b => b).Where(x => !skipNulls || x != null).Select(x => (IGH_Goo)x);

        /// <summary>Every path with its items, one branch a line.</summary>
        public override string ToString() => TreeText.Describe(m_paths, m_branches.Cast<IList>().ToList());
    }

    /// <summary>What GH_DataAccess reads out of a Grasshopper.DataTree&lt;T&gt;.</summary>
    public interface IGH_DataTree
    {
        int BranchCount { get; }
        IList<GH_Path> Paths { get; }
        IList Branch(int index);
    }

    internal static class TreeText
    {
        public static string Describe(IList<GH_Path> paths, IList<IList> branches)
        {
            if (paths.Count == 0) return "(empty tree)";
            var sb = new StringBuilder();
            for (int i = 0; i < paths.Count; i++)
            {
                if (i > 0) sb.AppendLine();
                sb.Append(paths[i]).Append(" (").Append(branches[i].Count).Append("): ");
                sb.Append(string.Join(" | ", branches[i].Cast<object>().Select(Item)));
            }
            return sb.ToString();
        }

        private static string Item(object o)
        {
            if (o == null) return "<null>";
            return o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o.ToString();
        }
    }
}

namespace Grasshopper
{
    /// <summary>A tree of plain values (what a script hands to SetDataTree).</summary>
    public class DataTree<T> : IGH_DataTree
    {
        private readonly List<GH_Path> m_paths = new List<GH_Path>();
        private readonly List<List<T>> m_branches = new List<List<T>>();

        public DataTree() { }

        public int BranchCount => m_paths.Count;

        public IList<GH_Path> Paths => m_paths.AsReadOnly();

        public List<T> Branch(int index) => m_branches[index];

        public List<T> Branch(GH_Path path)
        {
            int i = m_paths.IndexOf(path);
            return i >= 0 ? m_branches[i] : null;
        }

        public GH_Path Path(int index) => m_paths[index];

        public void EnsurePath(GH_Path path)
        {
            if (!m_paths.Contains(path))
            {
                m_paths.Add(new GH_Path(path.Indices));
                m_branches.Add(new List<T>());
            }
        }

        public void AddRange(IEnumerable<T> data, GH_Path path)
        {
            EnsurePath(path);
            Branch(path).AddRange(data);
        }

        public List<T> AllData() => m_branches.SelectMany(b => b).ToList();

        IList IGH_DataTree.Branch(int index) => m_branches[index];

        public override string ToString() => TreeText.Describe(m_paths, m_branches.Cast<IList>().ToList());
    }
}
