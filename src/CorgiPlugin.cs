/*
 * Plug-in entry point that ties Corgi's document lifecycle together. OnLoad registers a panel,
 * starts the derived display and hooks document close, while the constructor hooks document open.
 * An embedded worksession dictionary is stored as plug-in data in the .3dm, but it is written and
 * read only when the document string "Corgi.HasEmbeddedWorksession" is "true". After a document
 * opens, OpenEmbedded is deferred to the next idle pass. On close or shutdown the static
 * worksession state is reset and the current user's central lock files are deleted, which releases
 * that user's claims.
 */
using System;
using System.Collections.Generic;
using Rhino.PlugIns;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Linq;
using Rhino.FileIO;
using Rhino.UI;
using Rhino.UI.Forms;
using Rhino.Input.Custom;
using System.IO;
using Rhino.Render;
using Rhino.Runtime;
using System.Collections.Concurrent;
using System.Net.Http;

using Rhino.Input;

namespace Corgi
{
    public class CorgiPlugin : PlugIn
    {
        public static CorgiPlugin Instance { get; private set; }
        public const int MAJOR = 1;
        public const int MINOR = 0;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            timerStart = DateTime.UtcNow;
            Panels.RegisterPanel(this, typeof(SelUserTextPanel), "User Text Selection", null);

            RhinoDoc.CloseDocument += OnCloseDocument;
            DerivedDisplaySystem.Start();

            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Loading at startup hooks the handlers before documents are opened.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;
        DateTime timerStart;

        public static string worksessionPath = "";
        private static bool worksessionLoaded = false;

        private static bool worksessionOpenedForThisDoc = false;

        // Defers OpenEmbedded until the host is idle after a document has been opened.
        private RhinoDoc _pendingDoc;

        public CorgiPlugin()
        {
            Instance = this;
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
        }

        private void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            if(e.Document == null)
            {
                return;
            }
            // Only act when this document is the one that is actually active.
            if (e.Document != RhinoDoc.ActiveDoc)
            {
                return;
            }

            // Skips a repeated notification for a document that is already waiting, so the idle
            // handler is not added twice.
            if (_pendingDoc == e.Document)
            {
                return;
            }

            RhinoApp.Idle += OnIdleAfterOpen;
            _pendingDoc = e.Document;
        }

        private void OnIdleAfterOpen(object sender, EventArgs e)
        {
            // Unsubscribing first makes the handler run once per open rather than on every idle
            // pass.
            RhinoApp.Idle -= OnIdleAfterOpen;
            if (_pendingDoc != null)
            {
                WorksessionEmbed.OpenEmbedded(_pendingDoc);
                _pendingDoc = null;
            }
        }

        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            var embeddedWorksessionStr = doc.Strings.GetValue("Corgi.HasEmbeddedWorksession");
            if (embeddedWorksessionStr == "true")
            {
                // The version chunk is read before the dictionary, the order WriteDocument uses; a
                // different major or minor leaves the dictionary unread and EmbeddedDict
                // unchanged.
                archive.Read3dmChunkVersion(out var major, out var minor);
                if (major == MAJOR && minor == MINOR)
                {
                    var readDict = archive.ReadDictionary();
                    // Only replace when the stored dictionary holds entries.
                    if (readDict != null && readDict.Count > 0)
                    {
                        WorksessionEmbed.EmbeddedDict = readDict;
                    }
                    else
                    {
                        // Otherwise entries held from a previously read document are dropped
                        // instead of kept.
                        WorksessionEmbed.EmbeddedDict.Clear();
                    }
                }
            }

            base.ReadDocument(doc, archive, options);
        }

        protected override bool ShouldCallWriteDocument(FileWriteOptions options)
        {
            // Geometry-only and selected-objects-only saves carry no plug-in data, so those
            // exports do not embed the worksession.
            return options.WriteGeometryOnly == false && options.WriteSelectedObjectsOnly == false;
        }

        protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            var embeddedWorksessionStr = doc.Strings.GetValue("Corgi.HasEmbeddedWorksession");
            if (embeddedWorksessionStr == "true")
            {
                // Embed(doc) runs before the write; the version chunk and then the dictionary
                // follow in the order ReadDocument expects.
                WorksessionEmbed.Embed(doc);
                archive.Write3dmChunkVersion(MAJOR, MINOR);
                // One dictionary for all embedded sidecars.
                archive.WriteDictionary(WorksessionEmbed.EmbeddedDict);
            }

            base.WriteDocument(doc, archive, options);
        }

        private void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            // Worksession state is static, so it is reset here to stop one document's state from
            // carrying into the next.
            WorksessionEmbed.EmbeddedDict.Clear();
            worksessionPath = "";
            worksessionLoaded = false;
            worksessionOpenedForThisDoc = false;
            _pendingDoc = null;
            clearLockFile(e.Document);
        }

        protected override void OnShutdown()
        {
            DerivedDisplaySystem.Stop();
            foreach (var doc in RhinoDoc.OpenDocuments())
            {
                clearLockFile(doc);
            }

            RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
        }

        /// <summary>
        /// Deletes the current user's lock file for each central original this document relates to:
        /// its own original, found from the user-copy name, and every referenced worksession model.
        /// For "C:\p\Tower.user1.3dm" this removes "C:\p\Tower.user1.lock.txt".
        /// </summary>
        private void clearLockFile(RhinoDoc openDoc)
        {
            // The case-insensitive set ensures that an original reached twice is handled once.
            var lockFilesToClear = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (openDoc != null)
            {
                // Active doc: derive from its path.
                if (!string.IsNullOrEmpty(openDoc.Path))
                {
                    if (CentralUtility.TryGetOriginalPathFromUserCopy(openDoc.Path, out var origPath))
                    {
                        if (!string.IsNullOrEmpty(origPath)) lockFilesToClear.Add(origPath);
                    }
                }

                // Referenced models: paths from the reference model serial numbers.
                if (openDoc.Worksession != null)
                {
                    var serials = new HashSet<uint>();
                    foreach (var layer in openDoc.Layers)
                    {
                        // Many reference layers share one model serial number, so the set reduces
                        // them to one path lookup per model.
                        if (layer.IsReference) serials.Add(layer.ReferenceModelSerialNumber);
                    }

                    foreach (var serial in serials)
                    {
                        var refPath = openDoc.Worksession.ModelPathFromSerialNumber(serial);
                        // A referenced model's path is used directly as the original, without
                        // stripping a user suffix.
                        if (!string.IsNullOrEmpty(refPath)) lockFilesToClear.Add(refPath);
                    }
                }
            }

            foreach (var originalPath in lockFilesToClear)
            {
                var lockFilePath = CentralUtility.GetLockFilePath(originalPath);
                if (File.Exists(lockFilePath))
                {
                    // Delete failures are ignored so that closing or shutdown continues.
                    try { File.Delete(lockFilePath); } catch { }
                }
            }
        }
    }
}
