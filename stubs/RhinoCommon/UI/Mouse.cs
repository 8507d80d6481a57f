// Stand-in for RhinoCommon's mouse callbacks and cursor (Rhino.UI.MouseCallback, MouseCursor). Nothing is clicked:
// while a command waits (RhinoApp.Wait) with a callback enabled, the host takes the user's mouse actions from the
// next tokens: "MouseMove=x,y,z", "MouseDown=x,y,z" or "MouseUp=x,y,z" (the left button) at the pixel where the
// active view shows that world point; "_Escape" presses Escape.
using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.UI
{
    public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4 }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, System.Drawing.Point point, MouseButton button) { View = view; ViewportPoint = point; MouseButton = button; }
        public RhinoView View { get; }
        public System.Drawing.Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
    }

    public abstract class MouseCallback
    {
        internal static readonly List<MouseCallback> EnabledCallbacks = new List<MouseCallback>();
        bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set { if (_enabled == value) return; _enabled = value; if (value) EnabledCallbacks.Add(this); else EnabledCallbacks.Remove(this); }
        }
        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

        /// <summary>The host's side: one mouse action of the user (see the top of this file); false when the token is none.</summary>
        internal static bool Act(string token)
        {
            var eq = token.IndexOf('=');
            if (eq < 0) return false;
            var action = token.Substring(0, eq).TrimStart('_').ToLowerInvariant();
            if (action != "mousemove" && action != "mousedown" && action != "mouseup") return false;
            var view = RhinoDoc.ActiveDoc.Views.ActiveView;
            Point2d? client;
            try { client = view.ActiveViewport.WorldToClient(FileIO.ModelText.ParsePoint(token.Substring(eq + 1))); }
            catch (FormatException) { return false; }
            if (client == null) return false;
            var point = new System.Drawing.Point((int)Math.Round(client.Value.X), (int)Math.Round(client.Value.Y));
            MouseCursor.Location = new Point2d(point.X, point.Y); // the view sits at the screen's top left (RhinoView.ScreenToClient)
            // Only the left button is ever pressed here; Rhino also calls OnMouseDown and
            // OnMouseUp for right and middle clicks.
            var args = new MouseCallbackEventArgs(view, point, action == "mousemove" ? MouseButton.None : MouseButton.Left);
            foreach (var callback in EnabledCallbacks.ToArray())
            {
                if (action == "mousedown") callback.OnMouseDown(args);
                else if (action == "mousemove") callback.OnMouseMove(args);
                else callback.OnMouseUp(args);
            }
            return true;
        }
    }

    public static class MouseCursor
    {
        /// <summary>Where the mouse is, in screen pixels.</summary>
        public static Point2d Location { get; internal set; }
    }
}
