using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Collections;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Rhino.Geometry.Collections;

namespace Corgi
{
    /// <summary>
    /// Represents a command that opens the Area Schedule panel.
    /// </summary>
    public class AreaSchedule : Command
    {
        /// <summary>
        /// Initializes a new instance of the AreaSchedule command and sets up the UI panel.
        /// </summary>
        public AreaSchedule()
        {
            // The panel is registered here so that RunCommand can open it later by
            // AreaSchedulePanel.PanelID; the command itself only shows the panel.
            byte[] iconData = Corgi.EmbeddedResources.Resource1.Icon1;

            // The icon is built from embedded bytes through a stream, and the stream is disposed
            // once registration returns.
            using (MemoryStream memoryStream = new MemoryStream(iconData))
            {
                Icon icon = new Icon(memoryStream);
                Panels.RegisterPanel(PlugIn, typeof(AreaSchedulePanel), "Area Schedule", icon);
            }
            // Instance is static and points to the most recently constructed command, and it stays
            // null until the constructor has run.
            Instance = this;

        }

        /// <summary>
        /// Gets the singleton instance of the AreaSchedule command.
        /// </summary>

        public static AreaSchedule Instance { get; private set; }
        /// <summary>
        /// Gets the English name of the command used for scripting.
        /// </summary>
        public override string EnglishName => "AreaSchedule";
        /// <summary>
        /// Entry point for the command execution. Opens the Area Schedule panel.
        /// </summary>
        /// <param name="doc">The active Rhino document.</param>
        /// <param name="mode">The run mode (Interactive or Scripted).</param>
        /// <returns>The command result.</returns>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            // This id has to belong to the same panel type that was registered with
            // typeof(AreaSchedulePanel) in the constructor.
            Guid panel_id = AreaSchedulePanel.PanelID;
            Panels.OpenPanel(panel_id);

            // Success is returned whenever OpenPanel returns, and the document is never changed.
            return Result.Success;
        }
    }

    /// <summary>
    /// Represents the analytical data for a single hatch area.
    /// </summary>
    public class HatchData
    {
        /// <summary>
        /// Area of the hatch in model units.
        /// </summary>
        public double area;
        /// <summary>
        /// Name of the layer containing the hatch.
        /// </summary>
        public string layerName;
        /// <summary>
        /// First level parent layer.
        /// </summary>
        public string layerParent1;
        /// <summary>
        /// Second level parent layer.
        /// </summary>
        public string layerParent2;
        /// <summary>
        /// Third level parent layer.
        /// </summary>
        public string layerParent3;
        /// <summary>
        /// Name of the room the hatch belongs to.
        /// </summary>
        public string roomName;
        /// <summary>
        /// Building name associated with the area.
        /// </summary>
        public string building;
        /// <summary>
        /// Project phase of the area.
        /// </summary>
        public string phase;
        /// <summary>
        /// Elevation value for the area.
        /// </summary>
        public double elevation;
        /// <summary>
        /// Elevation string representation.
        /// </summary>
        public string elevationTxt;
        /// <summary>
        /// Timestamp of the last update.
        /// </summary>
        public DateTime dateUpdated;
        /// <summary>
        /// Target area defined for project compliance.
        /// </summary>
        public double targetArea;
        /// <summary>
        /// Category of the program (e.g. Office, Residential).
        /// </summary>
        public string programCategory;
        /// <summary>
        /// RhinoCommon object type as text.
        /// </summary>
        public string objectType;
    }
}
