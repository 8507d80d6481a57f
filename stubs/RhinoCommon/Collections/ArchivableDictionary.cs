// Stand-in for RhinoCommon's ArchivableDictionary (Rhino.Collections): a string-keyed dictionary of plain
// values that a BinaryArchiveWriter can write and a BinaryArchiveReader read back.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Collections
{
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> _items = new Dictionary<string, object>();
        public ArchivableDictionary() { }
        public int Count => _items.Count;
        public IEnumerable<string> Keys => _items.Keys;
        public object this[string key] { get { return _items[key]; } set { _items[key] = value; } }
        public bool ContainsKey(string key) => _items.ContainsKey(key);
        public bool TryGetValue(string key, out object value) => _items.TryGetValue(key, out value);
        public bool Remove(string key) => _items.Remove(key);
        public void Clear() => _items.Clear();
        public bool Set(string key, byte[] value) { _items[key] = value; return true; }
        public bool Set(string key, string value) { _items[key] = value; return true; }
        public bool Set(string key, int value) { _items[key] = value; return true; }
        public bool Set(string key, double value) { _items[key] = value; return true; }
        public bool Set(string key, bool value) { _items[key] = value; return true; }
        public bool Set(string key, Guid value) { _items[key] = value; return true; }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
