// Stand-in for RhinoCommon's named layer states (Rhino.DocObjects.Tables.NamedLayerStateTable): a state keeps
// each layer's visibility and lock; restoring it sets them back on those layers that are not deleted (layers
// the state does not know keep theirs). Names are found ignoring case.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.DocObjects.Tables
{
    public enum RestoreLayerProperties { All = -1 }

    public class NamedLayerStateTable
    {
        internal class State
        {
            internal string Name;
            internal readonly Dictionary<Layer, (bool Visible, bool Locked)> Layers = new Dictionary<Layer, (bool, bool)>();
        }

        readonly RhinoDoc _doc;
        internal readonly List<State> States = new List<State>();
        internal NamedLayerStateTable(RhinoDoc doc) { _doc = doc; }

        public int Count => States.Count;
        public string[] Names => States.Select(s => s.Name).ToArray();
        int Find(string name) => States.FindIndex(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Keeps the layers as they are now under the name (replacing a state of that name); its index.</summary>
        public int Save(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            var state = Add(name);
            foreach (var layer in _doc.Layers) state.Layers[layer] = (layer.IsVisible, layer.IsLocked);
            return Find(name);
        }

        internal State Add(string name)
        {
            var index = Find(name);
            if (index < 0) { States.Add(new State { Name = name }); index = States.Count - 1; }
            States[index].Layers.Clear();
            return States[index];
        }

        public bool Restore(string name, RestoreLayerProperties properties)
        {
            var index = Find(name);
            if (index < 0) return false;
            foreach (var entry in States[index].Layers)
            {
                if (entry.Key.IsDeleted) continue;
                entry.Key.IsVisible = entry.Value.Visible;
                entry.Key.IsLocked = entry.Value.Locked;
            }
            _doc.Modified = true;
            return true;
        }

        public bool Delete(string name)
        {
            var index = Find(name);
            if (index < 0) return false;
            States.RemoveAt(index);
            return true;
        }
    }
}
