// Stand-in for RhinoCommon's RhinoApp and ApplicationSettings (namespace Rhino). The command line is
// standard output; RunScript hands the macro to the host's command runner (Rhino.Runtime.Host).
using System;
using System.Drawing;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;
        public static event EventHandler EscapeKeyPressed;

        public static void WriteLine(string message) => Console.Out.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.Out.WriteLine(format, args);
        public static void WriteLine() => Console.Out.WriteLine();
        public static void Write(string message) => Console.Out.Write(message);
        public static void Write(string format, params object[] args) => Console.Out.Write(format, args);

        public static bool RunScript(string script, bool echo) => Runtime.Host.RunMacro(script, echo);

        /// <summary>Lets pending host work run: the idle handlers and queued UI invokes; with a mouse callback
        /// enabled, the user's next mouse action (Rhino.Runtime.Host.WaitForUser).</summary>
        public static void Wait()
        {
            Runtime.Host.Pump();
            if (UI.MouseCallback.EnabledCallbacks.Count > 0) Runtime.Host.WaitForUser();
        }
        internal static void RaiseEscapeKeyPressed() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);

        internal static void RaiseIdle()
        {
            Idle?.Invoke(null, EventArgs.Empty);
        }
    }

    namespace ApplicationSettings
    {
        public static class AppearanceSettings
        {
            public static Color ViewportBackgroundColor { get; set; } = Color.FromArgb(190, 190, 190);
        }
    }
}
