// Stand-in for RhinoCommon's LayerTable, StringTable and Worksession (Rhino.DocObjects(.Tables)).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Rhino.DocObjects.Tables
{
    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];
        public int CurrentLayerIndex { get; set; }

        /// <summary>Adds a copy of the layer; -1 when a sibling already has its name.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            if (_layers.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                return -1;
            var copy = layer.Copy();
            copy.Document = _doc;
            copy.Index = _layers.Count;
            if (copy.Id == Guid.Empty || _layers.Any(l => l.Id == copy.Id)) copy.Id = Guid.NewGuid();
            _layers.Add(copy);
            _doc.Modified = true;
            return copy.Index;
        }
        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });
        /// <summary>Adds the layer at a full path with its missing parents; the index of that layer.</summary>
        public int AddPath(string layerPath, Color layerColor)
        {
            if (string.IsNullOrEmpty(layerPath)) return -1;
            var count = _layers.Count;
            var index = EnsureFullPath(layerPath);
            if (index >= count) _layers[index].Color = layerColor;
            return index;
        }

        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count && !_layers[index].IsDeleted ? _layers[index] : null;
        public Layer FindId(Guid layerId) => _layers.FirstOrDefault(l => !l.IsDeleted && l.Id == layerId);
        public Layer FindName(string layerName) =>
            _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;

        /// <summary>
        /// The quiet argument has no effect in this stub, which prints no message in either case.
        /// In RhinoCommon, passing false lets the delete show warnings.
        /// </summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var layer = FindIndex(layerIndex);
            if (layer == null || layerIndex == CurrentLayerIndex || _doc.Objects.FindByLayer(layer).Length > 0) return false;
            layer.IsDeleted = true;
            return true;
        }

        /// <summary>Finds the layer at a full path, adding it and its missing parents.</summary>
        internal int EnsureFullPath(string fullPath)
        {
            var found = FindByFullPath(fullPath, -1);
            if (found >= 0) return found;
            var parts = fullPath.Split(new[] { Layer.PathSeparator }, StringSplitOptions.None);
            var parentId = Guid.Empty;
            int index = -1;
            for (int i = 0; i < parts.Length; i++)
            {
                var path = string.Join(Layer.PathSeparator, parts.Take(i + 1));
                index = FindByFullPath(path, -1);
                if (index < 0) index = Add(new Layer { Name = parts[i], ParentLayerId = parentId });
                parentId = _layers[index].Id;
            }
            return index;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.Where(l => !l.IsDeleted).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class StringTable
    {
        readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();
        public int Count => _items.Count;
        public string GetValue(string key) => _items.FirstOrDefault(i => i.Key == key).Value;
        public string GetKey(int i) => _items[i].Key;
        public string GetValue(int i) => _items[i].Value;
        public string SetString(string key, string value)
        {
            var old = GetValue(key);
            _items.RemoveAll(i => i.Key == key);
            if (value != null) _items.Add(new KeyValuePair<string, string>(key, value));
            return old;
        }
        public void Delete(string key) => _items.RemoveAll(i => i.Key == key);
    }
}

namespace Rhino.DocObjects
{
    /// <summary>A document's worksession: the file it was opened from and the reference models it holds.</summary>
    public class Worksession
    {
        static uint _nextModelSerial = 1;
        internal readonly Dictionary<uint, string> ModelPaths = new Dictionary<uint, string>();
        public string FileName { get; internal set; }
        public string ModelPathFromSerialNumber(uint modelSerialNumber) =>
            ModelPaths.TryGetValue(modelSerialNumber, out var path) ? path : null;

        /// <summary>Opens a worksession file (one model path a line, relative to its folder) in the document without
        /// reopening it: each model not yet attached brings its layers, under a layer named for its file, as reference
        /// layers, and its objects as reference objects.</summary>
        internal bool Open(RhinoDoc doc, string path)
        {
            if (!File.Exists(path)) { RhinoApp.WriteLine("File not found: " + path); return false; }
            FileName = Path.GetFullPath(path);
            var modified = doc.Modified;
            foreach (var line in File.ReadAllLines(FileName).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var modelPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(FileName), line));
                if (ModelPaths.ContainsValue(modelPath) || string.Equals(modelPath, doc.Path, StringComparison.OrdinalIgnoreCase)) continue;
                using (var model = RhinoDoc.OpenHeadless(modelPath))
                {
                    if (model == null) { RhinoApp.WriteLine("Reference model not found: " + modelPath); continue; }
                    var serial = _nextModelSerial++;
                    ModelPaths[serial] = modelPath;
                    RhinoApp.WriteLine("Reference model attached: " + modelPath);
                    var firstNew = doc.Layers.Count;
                    var layerMap = model.Layers.ToDictionary(l => l.Index, l =>
                    {
                        var index = doc.Layers.EnsureFullPath(Path.GetFileName(modelPath) + Layer.PathSeparator + l.FullPath);
                        doc.Layers[index].Color = l.Color;
                        doc.Layers[index].IsVisible = l.IsVisible;
                        return index;
                    });
                    for (int i = firstNew; i < doc.Layers.Count; i++) { doc.Layers[i].IsReference = true; doc.Layers[i].ReferenceModelSerialNumber = serial; }
                    foreach (var o in model.Objects.All)
                    {
                        var attributes = o.CommittedAttributes.Duplicate();
                        attributes.LayerIndex = layerMap[attributes.LayerIndex];
                        doc.Objects.Add(o.Geometry.Duplicate(), attributes);
                    }
                }
            }
            doc.Modified = modified;
            return true;
        }
    }
}
