// Part of the plain stand-in for Rhino/Grasshopper/GH_IO (not the real product): GH_IO.Serialization, GH_IO.Types.
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IReader
    {
        /// <summary>True and the stored value when an item of that name exists; otherwise false, value unchanged.</summary>
        bool TryGetString(string item_name, ref string item_value);
    }

    public interface GH_IWriter
    {
        void SetString(string item_name, string item_value);
    }

    /// <summary>A plain archive: named strings in a dictionary. Write a card into one, read it into another.</summary>
    public class GH_Chunk : GH_IReader, GH_IWriter
    {
        private readonly Dictionary<string, string> m_items = new Dictionary<string, string>();

        public GH_Chunk() { }

        public string Name { get; set; }

        public bool TryGetString(string item_name, ref string item_value)
        {
            if (item_name == null || !m_items.TryGetValue(item_name, out var v))
                return false;
            item_value = v;
            return true;
        }

        public void SetString(string item_name, string item_value) => m_items[item_name] = item_value;

        public override string ToString() =>
            "GH_Chunk(" + (Name ?? "") + ": " + string.Join(", ", m_items.Keys) + ")";
    }
}

namespace GH_IO.Types
{
    public struct GH_Version
    {
        public int major;
        public int minor;
        public int revision;

        public GH_Version(int major, int minor, int revision)
        {
            this.major = major;
            this.minor = minor;
            this.revision = revision;
        }

        public override string ToString() => major + "." + minor + "." + revision;
    }
}
