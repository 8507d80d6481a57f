// Stand-in for RhinoCommon's Rhino.UI panels and Eto glue: registered panels are created once when first
// opened (given the active document's serial number when their constructor takes one) and told they are
// shown; the main window is a plain Eto window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowPanelReason { Show = 0, ShowOnDeactivate = 1, Hide = 2 }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        static readonly Dictionary<Guid, Type> Registered = new Dictionary<Guid, Type>();
        static readonly Dictionary<Guid, object> Open = new Dictionary<Guid, object>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
        {
            Registered[panelType.GUID] = panelType;
        }

        public static void OpenPanel(Guid panelId)
        {
            if (!Registered.TryGetValue(panelId, out var type)) return;
            var serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            // Rhino hands the document's serial number to a panel constructor that takes one.
            if (!Open.TryGetValue(panelId, out var panel))
                Open[panelId] = panel = type.GetConstructor(new[] { typeof(uint) }) != null ? Activator.CreateInstance(type, serial) : Activator.CreateInstance(type);
            (panel as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
        }

        /// <summary>The open panel of that class, or null (one panel serves every document).</summary>
        public static T GetPanel<T>(RhinoDoc rhinoDoc) where T : class => Open.Values.OfType<T>().FirstOrDefault();
        public static object GetPanel(Guid panelId, uint documentSerialNumber) => Open.TryGetValue(panelId, out var panel) ? panel : null;
        public static Guid[] GetOpenPanelIds() => Open.Keys.ToArray();
    }

    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow { get; } = new Eto.Forms.Dialog { Title = "Rhino" };
    }

    public static class EtoExtensions
    {
        public static void UseRhinoStyle(this Eto.Forms.Window window) { }
        public static Eto.Drawing.Bitmap ToEto(this System.Drawing.Bitmap bitmap)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                return new Eto.Drawing.Bitmap(stream);
            }
        }
    }
}
