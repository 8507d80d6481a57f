/*
 * Drives the plug-in inside a hosted Rhino session and checks what a user would see. It covers an
 * insulated line drawn only through its derived display, the panel opened by type, the Regen,
 * DarkMode, LightMode and CorgiCommands commands, and a hidden command that selects queued object
 * ids. Each test opens a document or runs a command by name, then asserts on the document, the
 * active view's drawn objects and curves, or the viewport background setting.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Runtime;
using Xunit;

namespace Corgi.Tests
{
    public class HostTests : HostTest
    {
        /// <summary>
        /// A line from the origin to 2,0,0 carrying insulation display user text with a 0.2 width,
        /// so the plug-in draws it as one derived curve instead of the line itself.
        /// </summary>
        const string InsulatedLine = "line 0,0,0 2,0,0 user.Corgi.Display.Insulation.Version=1 user.Corgi.Display.Insulation.WidthMeters=0.2\n";

        [Fact]
        public void StartRegistersThePanelAndDrawsDerivedDisplayUntilShutdown()
        {
            var doc = Open(InsulatedLine);
            var source = doc.Objects.First();
            var view = doc.Views.ActiveView;
            Assert.DoesNotContain(source.Id, view.Display.DrawnObjects);
            Assert.Single(view.Display.DrawnCurves);

            Rhino.UI.Panels.OpenPanel(typeof(SelUserTextPanel).GUID);
            Assert.NotNull(SelUserTextPanel.Instance);

            // After shutdown a redraw must draw the plain line and no derived curve; the finally
            // block reloads the plug-in so the tests that follow find it loaded.
            Host.Shutdown();
            try
            {
                doc.Views.Redraw();
                Assert.Contains(source.Id, view.Display.DrawnObjects);
                Assert.Empty(view.Display.DrawnCurves);
            }
            finally { Host.LoadPlugIn(typeof(CorgiPlugin).Assembly); }
        }

        [Fact]
        public void RegenReenablesRedrawAndRedraws()
        {
            var doc = Open("point 1,2,3\n");
            // With redraw off and the drawn list empty, the point can reappear only if Regen both
            // re-enables redraw and redraws.
            doc.Views.RedrawEnabled = false;
            doc.Views.ActiveView.Display.DrawnObjects.Clear();
            Run("Regen");
            Assert.True(doc.Views.RedrawEnabled);
            Assert.Contains(doc.Objects.First().Id, doc.Views.ActiveView.Display.DrawnObjects);
        }

        [Fact]
        public void DarkModeAndLightModeSetTheViewportBackground()
        {
            Run("DarkMode");
            Assert.Equal(Color.FromArgb(20, 20, 20).ToArgb(), Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor.ToArgb());
            Run("LightMode");
            Assert.Equal(Color.White.ToArgb(), Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor.ToArgb());
        }

        [Fact]
        public void CorgiCommandsListsVisibleCommandsAndRunsTheDoubleClickedOne()
        {
            string[] listed = null;
            // Runs when the command's modal list opens: it records the entries, selects DarkMode
            // and raises a double click on it.
            Eto.Forms.Window.ModalShown = window =>
            {
                var list = window.Children.OfType<Eto.Forms.ListBox>().Single();
                listed = list.DataStore.Cast<string>().ToArray();
                list.SelectedIndex = Array.IndexOf(listed, "DarkMode");
                Raise(list, "MouseDoubleClick");
            };
            // Starting from a white background ties the dark colour checked at the end to the
            // double-clicked DarkMode.
            Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = Color.White;
            Run("CorgiCommands");
            Assert.Equal(listed.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), listed);
            Assert.Contains("Regen", listed);
            Assert.DoesNotContain("Corgi_HiddenSelectByID", listed);
            Assert.Equal(Color.FromArgb(20, 20, 20).ToArgb(), Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor.ToArgb());
        }

        [Fact]
        public void HiddenSelectByIdSelectsTheQueuedObjects()
        {
            var doc = Open("point 0,0,0\npoint 1,0,0\n");
            var first = doc.Objects.First();
            RhinoCommands.Corgi_HiddenSelectByID.SelObjects = new ConcurrentQueue<Guid>(new[] { first.Id });
            Run("Corgi_HiddenSelectByID");
            Assert.Equal(new[] { first.Id }, doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
        }
    }
}
