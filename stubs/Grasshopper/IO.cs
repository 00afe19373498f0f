// Stand-in for GH_IO, Grasshopper's serialization library (see Data.cs): named and indexed items
// in a chunk that a goo writes into and reads back from.
using System.Collections.Generic;
using System.Drawing;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(Serialization.GH_IWriter writer);
        bool Read(Serialization.GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    /// <summary>
    /// Only the setters this plug-in uses are here; GH_IO's writer also has others such as
    /// SetBoolean and SetString, and its chunks can hold child chunks.
    /// </summary>
    public interface GH_IWriter
    {
        void SetInt32(string itemName, int itemValue);
        void SetInt32(string itemName, int itemIndex, int itemValue);
        void SetInt64(string itemName, long itemValue);
        void SetSingle(string itemName, float itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetDouble(string itemName, int itemIndex, double itemValue);
        void SetByteArray(string itemName, byte[] itemValue);
        void SetByteArray(string itemName, int itemIndex, byte[] itemValue);
        void SetDrawingColor(string itemName, Color itemValue);
    }

    public interface GH_IReader
    {
        bool ItemExists(string itemName);
        bool TryGetInt32(string itemName, ref int value);
        bool TryGetInt32(string itemName, int itemIndex, ref int value);
        bool TryGetInt64(string itemName, ref long value);
        bool TryGetSingle(string itemName, ref float value);
        bool TryGetDouble(string itemName, ref double value);
        bool TryGetDouble(string itemName, int itemIndex, ref double value);
        byte[] GetByteArray(string itemName);
        byte[] GetByteArray(string itemName, int itemIndex);
        bool TryGetDrawingColor(string itemName, ref Color value);
    }

    // A chunk of items; names compare without case, as in GH_IO.
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        const int NoIndex = int.MinValue;
        readonly Dictionary<(string, int), object> _items = new Dictionary<(string, int), object>();

        public GH_LooseChunk(string name)
        {
            Name = name;
        }

        public string Name { get; }

        void Set(string name, int index, object value) => _items[(name.ToLowerInvariant(), index)] = value;

        bool TryGet<T>(string name, int index, ref T value)
        {
            if (!_items.TryGetValue((name.ToLowerInvariant(), index), out object item) || !(item is T typed))
                return false;
            value = typed;
            return true;
        }

        public void SetInt32(string itemName, int itemValue) => Set(itemName, NoIndex, itemValue);
        public void SetInt32(string itemName, int itemIndex, int itemValue) => Set(itemName, itemIndex, itemValue);
        public void SetInt64(string itemName, long itemValue) => Set(itemName, NoIndex, itemValue);
        public void SetSingle(string itemName, float itemValue) => Set(itemName, NoIndex, itemValue);
        public void SetDouble(string itemName, double itemValue) => Set(itemName, NoIndex, itemValue);
        public void SetDouble(string itemName, int itemIndex, double itemValue) => Set(itemName, itemIndex, itemValue);
        public void SetByteArray(string itemName, byte[] itemValue) => Set(itemName, NoIndex, (byte[])itemValue.Clone());
        public void SetByteArray(string itemName, int itemIndex, byte[] itemValue) => Set(itemName, itemIndex, (byte[])itemValue.Clone());
        public void SetDrawingColor(string itemName, Color itemValue) => Set(itemName, NoIndex, itemValue);

        /// <summary>
        /// Only an item written without an index is found here; GH_IO's reader also has an
        /// ItemExists overload that takes an index.
        /// </summary>
        public bool ItemExists(string itemName) => _items.ContainsKey((itemName.ToLowerInvariant(), NoIndex));
        public bool TryGetInt32(string itemName, ref int value) => TryGet(itemName, NoIndex, ref value);
        public bool TryGetInt32(string itemName, int itemIndex, ref int value) => TryGet(itemName, itemIndex, ref value);
        public bool TryGetInt64(string itemName, ref long value) => TryGet(itemName, NoIndex, ref value);
        public bool TryGetSingle(string itemName, ref float value) => TryGet(itemName, NoIndex, ref value);
        public bool TryGetDouble(string itemName, ref double value) => TryGet(itemName, NoIndex, ref value);
        public bool TryGetDouble(string itemName, int itemIndex, ref double value) => TryGet(itemName, itemIndex, ref value);
        public byte[] GetByteArray(string itemName) => GetByteArray(itemName, NoIndex);

        public byte[] GetByteArray(string itemName, int itemIndex)
        {
            byte[] value = null;
            return TryGet(itemName, itemIndex, ref value) ? (byte[])value.Clone() : null;
        }

        public bool TryGetDrawingColor(string itemName, ref Color value) => TryGet(itemName, NoIndex, ref value);
    }
}
