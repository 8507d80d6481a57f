/*
 * Draws provider-built geometry in place of its source objects and keeps it current as the
 * document changes. Results sit in a per-document cache keyed by runtime serial number. The first
 * draw or bounding-box request for a document builds entries for every object and provider. After
 * that, document events only mark single keys dirty, and GetResults rebuilds those keys lazily
 * before returning results. Redraws requested by events are merged into one pass on the next Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Corgi
{
    internal sealed class DerivedDisplayConduit : DisplayConduit
    {
        /// <summary>
        /// Each provider adds at most one entry per object. Its TypeName appears in keys, and a
        /// MetadataPrefix + "Version" user string marks objects that ask for it.
        /// </summary>
        readonly IReadOnlyList<IDerivedDisplayProvider> _providers;
        readonly Dictionary<uint, Dictionary<DisplayKey, DerivedDisplayResult>> _cache = new Dictionary<uint, Dictionary<DisplayKey, DerivedDisplayResult>>();
        /// <summary>
        /// Removing a serial here makes the next EnsureDocument rescan that whole document.
        /// </summary>
        readonly HashSet<uint> _initialized = new HashSet<uint>();
        /// <summary>
        /// Holds keys from any open document, so every pass filters them by DocumentSerial.
        /// </summary>
        readonly HashSet<DisplayKey> _dirty = new HashSet<DisplayKey>();
        readonly Dictionary<uint, RhinoDoc> _pendingRedraws = new Dictionary<uint, RhinoDoc>();
        bool _redrawScheduled;

        internal DerivedDisplayConduit(IReadOnlyList<IDerivedDisplayProvider> providers)
        {
            _providers = providers;
            RhinoDoc.AddRhinoObject += OnAdd;
            RhinoDoc.DeleteRhinoObject += OnDelete;
            RhinoDoc.PurgeRhinoObject += OnDelete;
            RhinoDoc.UndeleteRhinoObject += OnUndelete;
            RhinoDoc.ReplaceRhinoObject += OnReplace;
            RhinoDoc.ModifyObjectAttributes += OnAttributes;
            RhinoDoc.BeforeTransformObjects += OnBeforeTransform;
            RhinoDoc.CloseDocument += OnClose;
            RhinoDoc.EndOpenDocument += OnOpen;
        }

        /// <summary>
        /// Disables the conduit and detaches the Idle handler if one is pending, so it cannot fire
        /// after shutdown. It then unhooks every event the constructor subscribed and drops all
        /// cached state.
        /// </summary>
        internal void Shutdown()
        {
            Enabled = false;
            if (_redrawScheduled)
            {
                RhinoApp.Idle -= OnIdleRedraw;
                _redrawScheduled = false;
            }
            RhinoDoc.AddRhinoObject -= OnAdd;
            RhinoDoc.DeleteRhinoObject -= OnDelete;
            RhinoDoc.PurgeRhinoObject -= OnDelete;
            RhinoDoc.UndeleteRhinoObject -= OnUndelete;
            RhinoDoc.ReplaceRhinoObject -= OnReplace;
            RhinoDoc.ModifyObjectAttributes -= OnAttributes;
            RhinoDoc.BeforeTransformObjects -= OnBeforeTransform;
            RhinoDoc.CloseDocument -= OnClose;
            RhinoDoc.EndOpenDocument -= OnOpen;
            ClearCache();
        }

        /// <summary>
        /// Drops a document's cache, scan flag and dirty keys so that the next draw rebuilds it
        /// from scratch.
        /// </summary>
        internal void Invalidate(RhinoDoc doc)
        {
            if (doc == null) return;
            var serial = doc.RuntimeSerialNumber;
            _cache.Remove(serial);
            _initialized.Remove(serial);
            _dirty.RemoveWhere(key => key.DocumentSerial == serial);
            RequestRedraw(doc);
        }

        protected override void OnEnable(bool enable)
        {
            if (!enable) ClearCache();
        }

        protected override void ObjectCulling(CullObjectEventArgs e)
        {
            var source = e.RhinoObject;
            // Selected sources are not culled, so they stay drawn while selected. Culling reads
            // the cache as it stands; dirty keys are rebuilt only through GetResults.
            if (source == null || source.IsSelected(false) != 0) return;
            EnsureDocument(e.RhinoDoc);
            if (!_cache.TryGetValue(e.RhinoDoc.RuntimeSerialNumber, out var entries)) return;
            foreach (var provider in _providers)
                if (entries.ContainsKey(new DisplayKey(e.RhinoDoc.RuntimeSerialNumber, source.Id, provider.TypeName)))
                {
                    e.CullObject = true;
                    return;
                }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            EnsureDocument(e.RhinoDoc);
            // Including each result's box keeps the derived geometry inside view clipping and zoom
            // extents.
            foreach (var result in GetResults(e.RhinoDoc))
                e.IncludeBoundingBox(result.BoundingBox);
        }

        protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
        {
            CalculateBoundingBox(e);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            EnsureDocument(e.RhinoDoc);
            foreach (var result in GetResults(e.RhinoDoc))
            {
                // Results whose source is missing, hidden or on a hidden layer are skipped. The
                // color comes from the source's attributes for this viewport.
                var source = e.RhinoDoc.Objects.FindId(result.SourceId);
                if (!IsVisibleInViewport(source, e.Viewport)) continue;
                var color = source.Attributes.DrawColor(e.RhinoDoc, e.Viewport.Id);
                foreach (var geometry in result.Geometry)
                {
                    // Only curves are drawn, one pixel wide. Other geometry still counts toward
                    // the bounding box but is not shown.
                    if (geometry is Curve curve) e.Display.DrawCurve(curve, color, 1);
                }
            }
        }

        /// <summary>
        /// Offers every object to every provider and stores each successful TryBuild. A document
        /// with nothing buildable still gets an empty dictionary and is marked initialized, so the
        /// scan is not repeated.
        /// </summary>
        void EnsureDocument(RhinoDoc doc)
        {
            if (doc == null || _initialized.Contains(doc.RuntimeSerialNumber)) return;
            var entries = new Dictionary<DisplayKey, DerivedDisplayResult>();
            foreach (var source in doc.Objects)
                foreach (var provider in _providers)
                    if (provider.TryBuild(doc, source, out var result))
                        entries[new DisplayKey(doc.RuntimeSerialNumber, source.Id, provider.TypeName)] = result;
            _cache[doc.RuntimeSerialNumber] = entries;
            _initialized.Add(doc.RuntimeSerialNumber);
        }

        /// <summary>
        /// This is an iterator, so the scan and the dirty rebuild run when enumeration begins, not
        /// at the call.
        /// </summary>
        IEnumerable<DerivedDisplayResult> GetResults(RhinoDoc doc)
        {
            if (doc == null) yield break;
            EnsureDocument(doc);
            if (!_cache.TryGetValue(doc.RuntimeSerialNumber, out var entries)) yield break;
            RebuildDirty(doc, entries);
            foreach (var result in entries.Values) yield return result;
        }

        /// <summary>
        /// The old result is removed first. A vanished source, an unknown type name or a failed
        /// TryBuild therefore leaves no entry. ToArray takes a snapshot because the loop removes
        /// keys from _dirty.
        /// </summary>
        void RebuildDirty(RhinoDoc doc, Dictionary<DisplayKey, DerivedDisplayResult> entries)
        {
            foreach (var key in _dirty.Where(key => key.DocumentSerial == doc.RuntimeSerialNumber).ToArray())
            {
                entries.Remove(key);
                var source = doc.Objects.FindId(key.SourceId);
                var provider = _providers.FirstOrDefault(item => item.TypeName == key.TypeName);
                if (source != null && provider != null && provider.TryBuild(doc, source, out var result))
                    entries[key] = result;
                _dirty.Remove(key);
            }
        }

        bool IsVisibleInViewport(RhinoObject source, RhinoViewport viewport)
        {
            if (source == null || !source.Visible || viewport == null) return false;
            // A missing document or layer counts as not visible.
            var layer = source.Document?.Layers[source.Attributes.LayerIndex];
            if (layer == null || !layer.IsVisible) return false;
            if (layer.HasPerViewportSettings(viewport.Id) && !layer.PerViewportIsVisible(viewport.Id)) return false;
            return true;
        }

        /// <summary>
        /// Marks a key dirty for each provider that already has a result for the object or finds
        /// its Version string in any of the given attributes. With old and new attributes passed,
        /// stripping the string still marks the key, because the old attributes carry it; the
        /// rebuild then drops the result.
        /// </summary>
        void MarkRelevant(Guid objectId, RhinoDoc doc, params ObjectAttributes[] attributes)
        {
            if (doc == null) return;
            var serial = doc.RuntimeSerialNumber;
            _cache.TryGetValue(serial, out var entries);
            bool changed = false;
            foreach (var provider in _providers)
            {
                var key = new DisplayKey(serial, objectId, provider.TypeName);
                var hasCached = entries != null && entries.ContainsKey(key);
                var hasIntent = attributes != null && attributes.Any(item =>
                    item != null && item.GetUserString(provider.MetadataPrefix + "Version") != null);
                if (!hasCached && !hasIntent) continue;
                _dirty.Add(key);
                changed = true;
            }
            if (changed) RequestRedraw(doc);
        }

        /// <summary>
        /// Hooks Idle only once. Later calls before it fires just add their document to the pending
        /// set.
        /// </summary>
        void RequestRedraw(RhinoDoc doc)
        {
            if (doc == null) return;
            _pendingRedraws[doc.RuntimeSerialNumber] = doc;
            if (_redrawScheduled) return;
            _redrawScheduled = true;
            RhinoApp.Idle += OnIdleRedraw;
        }

        void OnIdleRedraw(object sender, EventArgs e)
        {
            // Unhooking first makes the handler run once per scheduling. Clearing the pending set
            // before redrawing lets requests made during the redraw schedule a new pass. Documents
            // closed in the meantime are skipped.
            RhinoApp.Idle -= OnIdleRedraw;
            _redrawScheduled = false;
            var docs = _pendingRedraws.Values.ToArray();
            _pendingRedraws.Clear();
            foreach (var doc in docs)
            {
                if (doc == null || !RhinoDoc.OpenDocuments().Any(openDoc => openDoc.RuntimeSerialNumber == doc.RuntimeSerialNumber))
                    continue;
                doc.Views.Redraw();
            }
        }

        void OnAdd(object sender, RhinoObjectEventArgs e) => MarkRelevant(e.ObjectId, e.TheObject?.Document, e.TheObject?.Attributes);
        /// <summary>
        /// Delete and purge remove the object's results directly and discard its dirty keys. A
        /// redraw follows if an entry was removed or the object carried a Version string.
        /// </summary>
        void OnDelete(object sender, RhinoObjectEventArgs e)
        {
            var doc = e.TheObject?.Document;
            if (doc == null) return;
            var serial = doc.RuntimeSerialNumber;
            bool changed = false;
            if (_cache.TryGetValue(serial, out var entries))
            {
                foreach (var provider in _providers)
                    changed |= entries.Remove(new DisplayKey(serial, e.ObjectId, provider.TypeName));
            }
            foreach (var provider in _providers)
                changed |= e.TheObject?.Attributes.GetUserString(provider.MetadataPrefix + "Version") != null;
            _dirty.RemoveWhere(key => key.DocumentSerial == serial && key.SourceId == e.ObjectId);
            if (changed) RequestRedraw(doc);
        }
        void OnUndelete(object sender, RhinoObjectEventArgs e) => MarkRelevant(e.ObjectId, e.TheObject?.Document, e.TheObject?.Attributes);
        void OnReplace(object sender, RhinoReplaceObjectEventArgs e) => MarkRelevant(e.ObjectId, e.Document, e.OldRhinoObject?.Attributes, e.NewRhinoObject?.Attributes);
        void OnAttributes(object sender, RhinoModifyObjectAttributesEventArgs e) => MarkRelevant(e.RhinoObject.Id, e.Document, e.OldAttributes, e.NewAttributes);
        /// <summary>
        /// Marks the objects before they move. The rebuild waits for the next GetResults and reads
        /// whatever object FindId returns at that point.
        /// </summary>
        void OnBeforeTransform(object sender, RhinoTransformObjectsEventArgs e)
        {
            foreach (var source in e.Objects ?? Array.Empty<RhinoObject>()) MarkRelevant(source.Id, source.Document, source.Attributes);
        }
        /// <summary>
        /// Drops all state held for the closing document, including its pending redraw.
        /// </summary>
        void OnClose(object sender, DocumentEventArgs e)
        {
            if (e.Document == null) return;
            var serial = e.Document.RuntimeSerialNumber;
            _cache.Remove(serial);
            _initialized.Remove(serial);
            _dirty.RemoveWhere(key => key.DocumentSerial == serial);
            _pendingRedraws.Remove(serial);
        }
        void OnOpen(object sender, DocumentOpenEventArgs e) => Invalidate(e.Document);

        void ClearCache()
        {
            _cache.Clear();
            _initialized.Clear();
            _dirty.Clear();
            _pendingRedraws.Clear();
        }

        /// <summary>
        /// Identifies one provider's result for one object in one document. Equality and hashing
        /// use all three fields.
        /// </summary>
        readonly struct DisplayKey : IEquatable<DisplayKey>
        {
            internal DisplayKey(uint documentSerial, Guid sourceId, string typeName)
            {
                DocumentSerial = documentSerial;
                SourceId = sourceId;
                TypeName = typeName;
            }
            internal uint DocumentSerial { get; }
            internal Guid SourceId { get; }
            internal string TypeName { get; }
            public bool Equals(DisplayKey other) => DocumentSerial == other.DocumentSerial && SourceId == other.SourceId && TypeName == other.TypeName;
            public override bool Equals(object obj) => obj is DisplayKey other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(DocumentSerial, SourceId, TypeName);
        }
    }
}
