// Stand-in for RhinoCommon's document event arguments (Rhino, Rhino.DocObjects).
using System;
using Rhino.DocObjects;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document?.RuntimeSerialNumber ?? 0;
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge, bool reference) : base(doc)
        { FileName = fileName; Merge = merge; Reference = reference; }
        public string FileName { get; }
        public bool Merge { get; }
        public bool Reference { get; }
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
        public Guid ObjectId => NewRhinoObject.Id;
        public RhinoDoc Document => NewRhinoObject.Document;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        { RhinoObject = obj; OldAttributes = oldAttributes; NewAttributes = newAttributes; }
        public RhinoObject RhinoObject { get; }
        public RhinoDoc Document => RhinoObject.Document;
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        /// <summary>
        /// The objectsWillBeCopied argument is dropped, so this stub has no ObjectsWillBeCopied
        /// property, unlike RhinoCommon's class.
        /// </summary>
        internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, Geometry.Transform transform, bool objectsWillBeCopied)
        { Objects = objects; Transform = transform; }
        public RhinoObject[] Objects { get; }
        public Geometry.Transform Transform { get; }
    }
}
