// Stand-in for RhinoCommon's ObjectTable (Rhino.DocObjects.Tables): the document's objects, with the events
// Rhino raises when they are added, replaced, modified, transformed, deleted and selected.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool ReferenceObjects { get; set; } = true;
        public bool SelectedObjectsFilter { get; set; }
        public int LayerIndexFilter { get; set; } = -1;
        public string NameFilter { get; set; }
        /// <summary>Only objects that are visible: not hidden, and on a visible layer.</summary>
        public bool VisibleFilter { get; set; }

        internal bool Accepts(RhinoObject o)
        {
            if (o.IsDeleted && !DeletedObjects) return false;
            if ((o.ObjectType & ObjectTypeFilter) == 0) return false;
            if (o.IsHidden || !o.CommittedAttributes.Visible) { if (!HiddenObjects) return false; }
            else if (o.IsLocked) { if (!LockedObjects) return false; }
            else if (!NormalObjects) return false;
            if (o.IsReference && !ReferenceObjects) return false;
            if (SelectedObjectsFilter && o.IsSelected(false) == 0) return false;
            if (LayerIndexFilter >= 0 && o.CommittedAttributes.LayerIndex != LayerIndexFilter) return false;
            if (VisibleFilter && (!o.Visible || !o.LayerAndParents().All(l => l.IsVisible))) return false;
            if (NameFilter != null && !string.Equals(o.CommittedAttributes.Name, NameFilter, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();
        readonly Dictionary<Guid, RhinoObject> _byId = new Dictionary<Guid, RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _objects.Count;
        /// <summary>Every object that is not deleted, hidden and locked ones included.</summary>
        internal IEnumerable<RhinoObject> All => _objects.Where(o => !o.IsDeleted);
        public RhinoDoc Document => _doc;

        // ---- adding
        public Guid Add(GeometryBase geometry) => Add(geometry, null);
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var obj = RhinoObject.Create(geometry, PrepareAttributes(attributes));
            return AddObject(obj);
        }
        public Guid AddCurve(Curve curve) => Add(curve, null);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
        public Guid AddLine(Point3d from, Point3d to) => Add(new LineCurve(from, to), null);
        public Guid AddLine(Line line) => Add(new LineCurve(line), null);
        public Guid AddLine(Line line, ObjectAttributes attributes) => Add(new LineCurve(line), attributes);
        public Guid AddPoint(Point3d point) => Add(new Point(point), null);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Point(point), attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points) => Add(new PolylineCurve(points), null);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => Add(new PolylineCurve(points), attributes);
        public Guid AddCircle(Circle circle, ObjectAttributes attributes) => Add(new ArcCurve(circle), attributes);
        public Guid AddEllipse(Ellipse ellipse, ObjectAttributes attributes) => Add(ellipse.ToNurbsCurve(), attributes);
        public Guid AddBrep(Brep brep) => Add(brep, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
        public Guid AddExtrusion(Extrusion extrusion) => Add(extrusion, null);
        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes) => Add(extrusion, attributes);
        public Guid AddSurface(Surface surface) => Add(surface?.ToBrep(), null);
        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => Add(hatch, attributes);
        public Guid AddText(TextEntity text) => Add(text, null);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) => Add(dot, attributes);
        public Guid AddPointCloud(PointCloud cloud) => Add(cloud, null);
        public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes) => Add(cloud, attributes);
        /// <summary>A clipping plane reaching the magnitudes either side of the plane's origin, clipping the viewports.</summary>
        public Guid AddClippingPlane(Plane plane, double uMagnitude, double vMagnitude, IEnumerable<Guid> viewportIds, ObjectAttributes attributes)
        {
            var surface = new ClippingPlaneSurface(plane, new Interval(-uMagnitude, uMagnitude), new Interval(-vMagnitude, vMagnitude));
            surface.Viewports.AddRange(viewportIds ?? new Guid[0]);
            return Add(surface, attributes);
        }
        public Guid AddClippingPlane(Plane plane, double uMagnitude, double vMagnitude, Guid viewportId, ObjectAttributes attributes) =>
            AddClippingPlane(plane, uMagnitude, vMagnitude, new[] { viewportId }, attributes);

        ObjectAttributes PrepareAttributes(ObjectAttributes attributes)
        {
            var a = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
            if (a.ObjectId == Guid.Empty || _byId.ContainsKey(a.ObjectId)) a.ObjectId = Guid.NewGuid();
            if (_doc.Layers.FindIndex(a.LayerIndex) == null) a.LayerIndex = _doc.Layers.CurrentLayerIndex;
            return a;
        }

        internal Guid AddObject(RhinoObject obj)
        {
            obj.Document = _doc;
            obj.TakeRuntimeSerialNumber();
            _objects.Add(obj);
            _byId[obj.Id] = obj;
            _doc.Modified = true;
            RhinoDoc.RaiseAddRhinoObject(obj);
            return obj.Id;
        }

        // ---- lookup
        public RhinoObject FindId(Guid id) => _byId.TryGetValue(id, out var o) && !o.IsDeleted ? o : null;
        public RhinoObject Find(uint runtimeSerialNumber) => _objects.FirstOrDefault(o => !o.IsDeleted && o.RuntimeSerialNumber == runtimeSerialNumber);
        /// <summary>The objects added (or replaced) since the serial number was the next one.</summary>
        public RhinoObject[] AllObjectsSince(uint runtimeSerialNumber) => _objects.Where(o => !o.IsDeleted && o.RuntimeSerialNumber >= runtimeSerialNumber).ToArray();
        public RhinoObject[] FindByLayer(Layer layer) =>
            layer == null ? new RhinoObject[0] : _objects.Where(o => !o.IsDeleted && o.CommittedAttributes.LayerIndex == layer.Index).ToArray();
        public RhinoObject[] FindByLayer(string layerName) => FindByLayer(_doc.Layers.FindName(layerName));
        public RhinoObject[] FindByFilter(ObjectEnumeratorSettings filter) => _objects.Where(filter.Accepts).ToArray();
        public ClippingPlaneObject[] FindClippingPlanesForViewport(Display.RhinoViewport viewport) =>
            All.OfType<ClippingPlaneObject>().Where(c => c.ClippingPlaneGeometry.Viewports.Contains(viewport.Id)).ToArray();
        /// <summary>The objects whose user text has the key (ignoring case) with that value (matched with case or not).</summary>
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive) =>
            All.Where(o => string.Equals(o.CommittedAttributes.GetUserString(key), value, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)).ToArray();
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => _objects.Where(settings.Accepts).ToList();
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => !o.IsDeleted && o.IsSelected(false) != 0).ToList();
        public IEnumerator<RhinoObject> GetEnumerator() => GetObjectList(new ObjectEnumeratorSettings()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // ---- deleting
        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || obj.IsDeleted || obj.Document != _doc || !_objects.Contains(obj)) return false;
            obj.SelectionState = 0;
            obj.IsDeleted = true;
            // A deleted object is taken out of the list and the id map here, so FindId,
            // FindByFilter and GetObjectList can never return it, even with
            // ObjectEnumeratorSettings.DeletedObjects set; Rhino keeps deleted objects in its
            // object table, where undo can bring them back and a DeletedObjects enumeration lists
            // them.
            _objects.Remove(obj);
            _byId.Remove(obj.Id);
            _doc.Modified = true;
            RhinoDoc.RaiseDeleteRhinoObject(obj);
            return true;
        }
        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);
        public bool Delete(ObjRef objref, bool quiet) => Delete(objref?.Object(), quiet);
        /// <summary>
        /// ignoreModes is ignored in this stub, so a locked or hidden object is deleted either way,
        /// whereas Rhino, given false, leaves locked and hidden objects (and those on locked or
        /// hidden layers) in place.
        /// </summary>
        public bool Delete(ObjRef objref, bool quiet, bool ignoreModes) => Delete(objref?.Object(), quiet);
        public bool Delete(RhinoObject obj) => Delete(obj, false);
        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.Count(id => Delete(id, quiet));

        // ---- replacing and modifying
        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            var old = FindId(objectId);
            if (old == null) return false;
            var replacement = RhinoObject.Create(geometry.Duplicate(), old.CommittedAttributes.Duplicate()); // no geometry throws, as in Rhino
            replacement.Document = _doc;
            replacement.TakeRuntimeSerialNumber();
            replacement.SelectionState = old.SelectionState;
            old.IsDeleted = true;
            _objects[_objects.IndexOf(old)] = replacement;
            _byId[objectId] = replacement;
            _doc.Modified = true;
            RhinoDoc.RaiseReplaceRhinoObject(old, replacement);
            return true;
        }
        public bool Replace(ObjRef objref, GeometryBase geometry) => objref != null && Replace(objref.ObjectId, geometry);
        public bool Replace(ObjRef objref, Curve curve) => Replace(objref, (GeometryBase)curve);

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || obj.IsDeleted) return false;
            var old = obj.CommittedAttributes;
            var a = newAttributes.Duplicate();
            a.ObjectId = old.ObjectId;
            if (_doc.Layers.FindIndex(a.LayerIndex) == null) a.LayerIndex = old.LayerIndex;
            obj.CommittedAttributes = a;
            if (obj.IsHidden || obj.IsLocked || !a.Visible) obj.SelectionState = 0;
            _doc.Modified = true;
            RhinoDoc.RaiseModifyObjectAttributes(obj, old, a);
            return true;
        }
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);
        public bool ModifyAttributes(ObjRef objref, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(objref?.Object(), newAttributes, quiet);

        bool SetMode(RhinoObject obj, ObjectMode mode)
        {
            if (obj == null) return false;
            var a = obj.CommittedAttributes.Duplicate();
            a.Mode = mode;
            return ModifyAttributes(obj, a, true);
        }
        public bool Lock(RhinoObject obj, bool ignoreLayerMode) => obj != null && !obj.IsLocked && SetMode(obj, ObjectMode.Locked);
        public bool Lock(Guid objectId, bool ignoreLayerMode) => Lock(FindId(objectId), ignoreLayerMode);
        public bool Unlock(RhinoObject obj, bool ignoreLayerMode) => obj != null && obj.IsLocked && SetMode(obj, ObjectMode.Normal);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => Unlock(FindId(objectId), ignoreLayerMode);
        public bool Hide(RhinoObject obj, bool ignoreLayerMode) => obj != null && !obj.IsHidden && SetMode(obj, ObjectMode.Hidden);
        public bool Hide(Guid objectId, bool ignoreLayerMode) => Hide(FindId(objectId), ignoreLayerMode);
        public bool Show(RhinoObject obj, bool ignoreLayerMode) => obj != null && obj.IsHidden && SetMode(obj, ObjectMode.Normal);
        public bool Show(Guid objectId, bool ignoreLayerMode) => Show(FindId(objectId), ignoreLayerMode);

        // ---- transforming
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (obj == null || obj.IsDeleted) return Guid.Empty;
            RhinoDoc.RaiseBeforeTransformObjects(new[] { obj }, xform, !deleteOriginal);
            var geometry = obj.Geometry.Duplicate();
            geometry.Transform(xform);
            if (deleteOriginal) return Replace(obj.Id, geometry) ? obj.Id : Guid.Empty;
            var attributes = obj.CommittedAttributes.Duplicate();
            attributes.ObjectId = Guid.Empty;
            return Add(geometry, attributes);
        }
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal) => Transform(FindId(objectId), xform, deleteOriginal);
        public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal) => Transform(objref?.Object(), xform, deleteOriginal);

        // ---- selecting
        public bool Select(Guid objectId) => Select(objectId, true);
        public bool Select(Guid objectId, bool select)
        {
            var o = FindId(objectId);
            return o != null && (o.Select(select) != 0) == select;
        }
        public int Select(IEnumerable<Guid> objectIds) => Select(objectIds, true);
        public int Select(IEnumerable<Guid> objectIds, bool select) => objectIds.Count(id => Select(id, select));
        public int UnselectAll() => UnselectAll(false);
        public int UnselectAll(bool ignorePersistentSelections)
        {
            int n = 0;
            foreach (var o in _objects.Where(o => o.IsSelected(false) != 0)) { o.Select(false); n++; }
            return n;
        }
    }
}
