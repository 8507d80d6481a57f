using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.Input;
using Rhino.UI;

namespace Corgi
{
    /// <summary>
    /// Gathers every user text key/value pair in the document and shows them, with their objects,
    /// in a panel.
    /// </summary>
    public class SelUserText : Command
    {
        public SelUserText()
        {
            Instance = this;
        }

        public static SelUserText Instance
        {
            get; private set;
        }

        public override string EnglishName => "SelUserText";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Get user text data
            var userTextData = GetUserTextData(doc);

            // When no user text exists, the panel is not opened and the command reports Nothing.
            if (userTextData.Count == 0)
            {
                RhinoApp.WriteLine("No objects with user text found in the document.");
                return Result.Nothing;
            }

            // Show user text panel
            ShowUserTextPanel(userTextData);

            return Result.Success;
        }

        private Dictionary<string, List<Guid>> GetUserTextData(RhinoDoc doc)
        {
            var userTextData = new Dictionary<string, List<Guid>>();

            // Iterate through all objects in the document, hidden ones too
            var objects = doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true });
            // Hidden objects are enumerated too, so their user text also appears in the panel.
            foreach (var obj in objects)
            {
                // Check if the object has any user text
                if (obj.Attributes.UserStringCount > 0)
                {
                    // Get all user text key-value pairs
                    var userStrings = obj.Attributes.GetUserStrings();
                    foreach (string k in userStrings.AllKeys)
                    {
                        string value = userStrings[k];
                        // Keys combine the name and the value, such as "Name=Arrow", so one name
                        // with two values gives two separate entries.
                        string key = k + "=" + value;

                        // Add it to the dictionary
                        if (!userTextData.ContainsKey(key))
                        {
                            userTextData[key] = new List<Guid>();
                        }
                        // An object with several pairs is listed under each of them.
                        userTextData[key].Add(obj.Id);
                    }
                }
            }

            return userTextData;
        }

        private void ShowUserTextPanel(Dictionary<string, List<Guid>> userTextData)
        { // Update the panel with the user text data
            // If no panel instance exists yet, the data is not passed on.
            SelUserTextPanel.Instance?.UpdateData(userTextData);

            // Open the panel
            Guid panelId = typeof(SelUserTextPanel).GUID;
            Panels.OpenPanel(panelId);
        }
    }
}
