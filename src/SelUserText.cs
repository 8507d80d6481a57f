/*
 * Builds a Rhino panel that groups document objects by each user-text "key=value" pair and shows
 * one row per pair with a visibility checkbox, a selection checkbox, an editable text box and an
 * object count. GetUserTextData scans the document into a map from pair string to object Ids.
 * UpdateData stores that map, and RefreshContent rebuilds the rows together with the
 * pair-to-checkbox maps and their reverse maps. Checkbox events resolve their pair through the
 * reverse maps, then select, deselect, show or hide the listed objects in the active document.
 * Editing a text box rewrites the objects' user strings and re-keys the maps in place without
 * rebuilding rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Corgi
{


    /// <summary>
    /// Panel for selecting geometric objects by their user text (key=value pairs).
    /// </summary>
    #pragma warning disable CA1416 // Eto.Forms controls not supported on all platforms
    [System.Runtime.InteropServices.Guid("51D95355-45A0-4F85-8445-0D8CC15A75A7")]
    public class SelUserTextPanel : Panel, IPanel
    {
        #region Fields

        /// <summary>
        /// Maps each combined "key=value" string to the Ids of objects carrying that pair. An
        /// object with several user strings is listed under several entries.
        /// </summary>
        private Dictionary<string, List<Guid>> _userTextData;
        /// <summary>
        /// One checkbox per pair string, recreated by RefreshContent and re-keyed by
        /// OnKeyValueTextChanged. The bulk buttons iterate the values of this map and the
        /// visibility map below.
        /// </summary>
        private Dictionary<string, CheckBox> _selectionCheckBoxes;
        private Dictionary<string, CheckBox> _visibilityCheckBoxes;
        /// <summary>
        /// Reverse maps let an event handler find the pair for the checkbox that fired. They must
        /// stay in step with the forward maps whenever a row is renamed.
        /// </summary>
        private readonly Dictionary<CheckBox, string> _selectionKeysByCheckBox = new Dictionary<CheckBox, string>();
        private readonly Dictionary<CheckBox, string> _visibilityKeysByCheckBox = new Dictionary<CheckBox, string>();
        /// <summary>
        /// _layout is replaced on every refresh, while _scrollable lives for the panel's lifetime
        /// and receives each new layout as its Content.
        /// </summary>
        private TableLayout _layout;
        private Scrollable _scrollable;

        #endregion

        #region Properties

        /// <summary>
        /// Public access to instance of SelUserTextPanel.
        /// </summary>
        public static SelUserTextPanel Instance { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for SelUserTextPanel class.
        /// </summary>
        public SelUserTextPanel()
        {
            // Instance always points at the most recently constructed panel.
            Instance = this;

            // These maps must exist before InitializeComponent runs, because it calls
            // RefreshContent, which clears them and enumerates _userTextData.
            _userTextData = new Dictionary<string, List<Guid>>();
            _selectionCheckBoxes = new Dictionary<string, CheckBox>();
            _visibilityCheckBoxes = new Dictionary<string, CheckBox>();

            InitializeComponent();
        }

        #endregion

        #region IPanel Implementation

        /// <summary>
        /// Called when the panel is shown.
        /// </summary>
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            // Refresh the data when panel is shown
            var doc = RhinoDoc.ActiveDoc;
            // With no active document the panel keeps the rows it already had.
            if (doc != null)
            {
                var updatedData = GetUserTextData(doc);
                UpdateData(updatedData);
            }
        }

        /// <summary>
        /// Called when the panel is hidden.
        /// </summary>
        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        /// <summary>
        /// Called when the panel is being closed.
        /// </summary>
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            // Instance is cleared only if it still refers to this panel, so closing an older panel
            // cannot null out a newer one.
            if (Instance == this)
                Instance = null;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Update panel data and UI.
        /// </summary>
        /// <param name="userTextData">Dictionary of key=value pairs and their associated object GUIDs.</param>
        public void UpdateData(Dictionary<string, List<Guid>> userTextData)
        {
            // A null map becomes an empty one, so the refresh shows only the header row.
            _userTextData = userTextData ?? new Dictionary<string, List<Guid>>();
            RefreshContent();
        }

        #endregion

        #region MainPanelControls
        /// <summary>
        /// Builds the fixed frame: the scrollable rows stretched to fill the height, with a two-row
        /// button grid beneath. _scrollable has to be created before RefreshContent runs, because
        /// that method assigns its Content.
        /// </summary>
        private void InitializeComponent()
        {
            // Create scrollable container for the content
            _scrollable = new Scrollable();

            // Initialize the layout within the scrollable
            RefreshContent();

            // Create button layout
            var buttonLayout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(10, 5)
            };

            var showAllButton = new Button { Text = "Show All" };
            showAllButton.Click += ShowAllButton_Click;

            var selectAllButton = new Button { Text = "Select All" };
            selectAllButton.Click += SelectAllButton_Click;

            var hideAllButton = new Button { Text = "Hide All" };
            hideAllButton.Click += HideAllButton_Click;

            var clearAllButton = new Button { Text = "Clear All" };
            clearAllButton.Click += ClearAllButton_Click;

            var refreshButton = new Button { Text = "Refresh" };
            refreshButton.Click += RefreshButton_Click;

            buttonLayout.Rows.Add(new TableRow(showAllButton, selectAllButton, refreshButton));
            buttonLayout.Rows.Add(new TableRow(hideAllButton, clearAllButton, null));

            // Create main container
            var mainLayout = new TableLayout();
            mainLayout.Rows.Add(new TableRow(_scrollable) { ScaleHeight = true });
            mainLayout.Rows.Add(buttonLayout);

            Content = mainLayout;
        }

        /// <summary>
        /// Discards the previous layout and checkboxes and rebuilds every row from _userTextData,
        /// sorted by pair string. New rows start visible-checked and select-unchecked, whatever the
        /// objects' actual state in the document.
        /// </summary>
        private void RefreshContent()
        {
            _layout = new TableLayout
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(10)
            };

            // Clear existing checkboxes
            _selectionCheckBoxes.Clear();
            _visibilityCheckBoxes.Clear();
            // Old checkboxes are removed from the reverse maps, so if they still raise events,
            // their handlers find no key and return.
            _selectionKeysByCheckBox.Clear();
            _visibilityKeysByCheckBox.Clear();

            // Add header row
            var headerRow = new TableRow
            {
                Cells =
                {
                    new Label { Text = "Visible", Font = SystemFonts.Bold() },
                    new Label { Text = "Select", Font = SystemFonts.Bold() },
                    new Label { Text = "Key=Value", Font = SystemFonts.Bold() },
                    new Label { Text = "Count", Font = SystemFonts.Bold() }
                }
            };
            _layout.Rows.Add(headerRow);

            // Add rows for each key=value pair with checkboxes
            foreach (var keyValuePair in _userTextData.OrderBy(x => x.Key))
            {
                // Create checkboxes
                var visibilityCheckBox = new CheckBox
                {
                    Checked = true,
                    ToolTip = "Show/Hide objects"
                };
                // Each checkbox is registered in both directions: by pair for the bulk buttons,
                // and by checkbox for the event handlers.
                visibilityCheckBox.CheckedChanged += VisibilityCheckBox_CheckedChanged;
                _visibilityCheckBoxes[keyValuePair.Key] = visibilityCheckBox;
                _visibilityKeysByCheckBox[visibilityCheckBox] = keyValuePair.Key;

                var selectionCheckBox = new CheckBox
                {
                    Checked = false,
                    ToolTip = "Select/Deselect objects"
                };
                selectionCheckBox.CheckedChanged += SelectionCheckBox_CheckedChanged;
                _selectionCheckBoxes[keyValuePair.Key] = selectionCheckBox;
                _selectionKeysByCheckBox[selectionCheckBox] = keyValuePair.Key;

                // Create editable text field for key=value
                var keyValueTextBox = new TextBox
                {
                    Text = keyValuePair.Key,
                    ToolTip = "Edit key=value pair (must contain '=')"
                };
                
                // Store original value to detect changes (the row's key as its last edit left it)
                var originalKey = keyValuePair.Key;
                // After each edit the closure reloads originalKey from the reverse map, which a
                // successful rename has already moved to the new pair, while invalid input leaves
                // it unchanged. For example, a row edited from "a=1" to "a=2" rewrites the
                // objects, and the next edit of that row starts from "a=2". LostFocus also fires
                // when the text is unchanged, which rewrites the same string and rebuilds the same
                // entry.
                keyValueTextBox.LostFocus += (sender, e) => { OnKeyValueTextChanged(originalKey, keyValueTextBox.Text); originalKey = _selectionKeysByCheckBox[selectionCheckBox]; };

                // The count is fixed when the row is built and is not updated by later renames.
                var countLabel = new Label
                {
                    Text = keyValuePair.Value.Count.ToString(),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Only the text box cell scales horizontally, so the checkboxes and the count keep
                // their natural width.
                var keyValueRow = new TableRow();
                keyValueRow.Cells.Add(new TableCell(visibilityCheckBox, false));
                keyValueRow.Cells.Add(new TableCell(selectionCheckBox, false));
                keyValueRow.Cells.Add(new TableCell(keyValueTextBox, true));
                keyValueRow.Cells.Add(new TableCell(countLabel, false));
                _layout.Rows.Add(keyValueRow);
            }

            // Add "flexible" row to push content to top
            _layout.Rows.Add(new TableRow { ScaleHeight = true });

            // Update scrollable content
            _scrollable.Content = _layout;
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            // Performs the same rescan as PanelShown, on demand.
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                var updatedData = GetUserTextData(doc);
                UpdateData(updatedData);
            }
        }

        /// <summary>
        /// Walks every object, including hidden ones, so pairs that exist only on hidden objects
        /// still get a row and can be shown again. Example: object A with "floor=2" and "type=wall"
        /// plus object B with "floor=2" gives {"floor=2": [A, B], "type=wall": [A]}.
        /// </summary>
        private Dictionary<string, List<Guid>> GetUserTextData(RhinoDoc doc)
        {
            var data = new Dictionary<string, List<Guid>>();

            // Get all objects from the document, hidden ones too
            var objects = doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true });

            foreach (var obj in objects)
            {
                // Objects without user strings contribute nothing.
                if (obj.Attributes.UserStringCount > 0)
                {
                    // Get all user strings for this object
                    var userStrings = obj.Attributes.GetUserStrings();

                    // Each key=value pair as an individual entry
                    foreach (string key in userStrings.AllKeys)
                    {
                        string value = userStrings[key];
                        // Joining key and value makes each distinct value of a key its own row.
                        string combinedKeyValue = $"{key}={value}";

                        // Add to dictionary as individual key=value pair
                        if (!data.ContainsKey(combinedKeyValue))
                        {
                            data[combinedKeyValue] = new List<Guid>();
                        }

                        // Add object GUID to this key=value pair
                        data[combinedKeyValue].Add(obj.Id);
                    }
                }
            }

            return data;
        }

        private void SelectionCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Ignores senders that are not checkboxes or that belong to a discarded layout.
            if (sender is not CheckBox checkBox)
                return;

            if (!_selectionKeysByCheckBox.TryGetValue(checkBox, out string keyValue))
                return;

            // Eto's Checked is a nullable bool, and the indeterminate null state is treated as
            // unchecked.
            OnSelectionCheckBoxChanged(keyValue, checkBox.Checked ?? false);
        }

        private void VisibilityCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (sender is not CheckBox checkBox)
                return;

            if (!_visibilityKeysByCheckBox.TryGetValue(checkBox, out string keyValue))
                return;

            OnVisibilityCheckBoxChanged(keyValue, checkBox.Checked ?? false);
        }

        private void OnSelectionCheckBoxChanged(string keyValue, bool isChecked)
        {
            // The pair may have been renamed or dropped since the row was built.
            if (!_userTextData.ContainsKey(keyValue))
                return;

            var objectGuids = _userTextData[keyValue];
            var doc = RhinoDoc.ActiveDoc;

            if (isChecked)
            {
                // Select objects with this key=value pair
                foreach (var objectGuid in objectGuids)
                {
                    // Ids whose objects no longer exist are skipped.
                    var obj = doc.Objects.FindId(objectGuid);
                    if (obj != null)
                    {
                        obj.Select(true);
                    }
                }
            }
            else
            {
                // Deselect objects with this key=value pair
                foreach (var objectGuid in objectGuids)
                {
                    var obj = doc.Objects.FindId(objectGuid);
                    if (obj != null)
                    {
                        obj.Select(false);
                    }
                }
            }

            // Redraws once after all objects have changed, not once per object.
            doc.Views.Redraw();
        }

        private void OnVisibilityCheckBoxChanged(string keyValue, bool isVisible)
        {
            if (!_userTextData.ContainsKey(keyValue))
                return;

            var objectGuids = _userTextData[keyValue];
            var doc = RhinoDoc.ActiveDoc;

            // Change visibility of objects with this key=value pair
            foreach (var objectGuid in objectGuids)
            {
                var obj = doc.Objects.FindId(objectGuid);
                if (obj != null)
                {
                    // The attributes are copied, Visible is changed on the copy, and the copy is
                    // committed through ModifyAttributes so the document table records the change.
                    var attributes = obj.Attributes.Duplicate();
                    attributes.Visible = isVisible;
                    doc.Objects.ModifyAttributes(obj, attributes, false);
                }
            }

            doc.Views.Redraw();
        }

        /// <summary>
        /// Sets every selection checkbox. The actual selection work is left to
        /// SelectionCheckBox_CheckedChanged as each checkbox changes.
        /// </summary>
        private void SelectAllButton_Click(object sender, EventArgs e)
        {
            foreach (var checkBox in _selectionCheckBoxes.Values)
            {
                checkBox.Checked = true;
            }
        }

        private void ClearAllButton_Click(object sender, EventArgs e)
        {
            foreach (var checkBox in _selectionCheckBoxes.Values)
            {
                checkBox.Checked = false;
            }
        }

        /// <summary>
        /// Shows all rows the same way, by setting every visibility checkbox and letting its
        /// handler act.
        /// </summary>
        private void ShowAllButton_Click(object sender, EventArgs e)
        {
            foreach (var checkBox in _visibilityCheckBoxes.Values)
            {
                checkBox.Checked = true;
            }
        }

        private void HideAllButton_Click(object sender, EventArgs e)
        {
            foreach (var checkBox in _visibilityCheckBoxes.Values)
            {
                checkBox.Checked = false;
            }
        }

        /// <summary>
        /// Validates the edited text, rewrites the user strings on every object of the original
        /// pair, then moves the data entry and both checkboxes to the new pair string.
        /// </summary>
        private void OnKeyValueTextChanged(string originalKeyValue, string newKeyValue)
        {
            // Validate the new key=value format
            if (!newKeyValue.Contains("="))
            {
                RhinoApp.WriteLine($"Invalid key=value format: '{newKeyValue}'. Must contain '='");
                return;
            }

            // Split the new value
            var newKeyValueParts = newKeyValue.Split('=');
            if (newKeyValueParts.Length < 2)
            {
                RhinoApp.WriteLine($"Invalid key=value format: '{newKeyValue}'. Must have both key and value");
                return;
            }

            // Splits on the first '=' only, so "a=b=c" gives key "a" and value "b=c".
            var newKey = newKeyValueParts[0];
            var newValue = string.Join("=", newKeyValueParts.Skip(1));

            // Key and value must not be empty
            if (string.IsNullOrWhiteSpace(newKey) || string.IsNullOrWhiteSpace(newValue))
            {
                RhinoApp.WriteLine($"Invalid key=value format: '{newKeyValue}'. Key and value cannot be empty");
                return;
            }

            // Find the objects associated with the original key=value pair
            if (!_userTextData.ContainsKey(originalKeyValue))
                return;

            var objectGuids = _userTextData[originalKeyValue];
            var doc = RhinoDoc.ActiveDoc;

            // Parse the original key to get the old key name for removal
            var originalKeyValueParts = originalKeyValue.Split('=');
            // The original pair is parsed the same way, to find the key to delete.
            var originalKey = originalKeyValueParts[0];
            var originalValue = string.Join("=", originalKeyValueParts.Skip(1));

            // Update all objects with this key=value pair
            foreach (var objectGuid in objectGuids)
            {
                var obj = doc.Objects.FindId(objectGuid);
                if (obj != null)
                {
                    // The old key is deleted only when the key name changed. When only the value
                    // changed, SetUserString overwrites it in place.
                    var attributes = obj.Attributes.Duplicate();
                    // Remove the old key (if different from new key)
                    if (originalKey != newKey)
                    {
                        attributes.DeleteUserString(originalKey);
                    }
                    // Set the new key=value pair
                    attributes.SetUserString(newKey, newValue);
                    doc.Objects.ModifyAttributes(obj, attributes, false);
                }
            }

            // Update the data structures
            _userTextData.Remove(originalKeyValue);
            // If the new pair already has an entry, these Ids are appended to the existing list.
            if (!_userTextData.ContainsKey(newKeyValue))
            {
                _userTextData[newKeyValue] = new List<Guid>();
            }
            _userTextData[newKeyValue].AddRange(objectGuids);

            // Update checkbox dictionaries
            if (_selectionCheckBoxes.ContainsKey(originalKeyValue))
            {
                // Rows are not rebuilt. The same checkbox objects are moved to the new key in both
                // directions, so later clicks and the text box's closure resolve to the new pair.
                var selectionCheckBox = _selectionCheckBoxes[originalKeyValue];
                _selectionCheckBoxes.Remove(originalKeyValue);
                _selectionCheckBoxes[newKeyValue] = selectionCheckBox;
                _selectionKeysByCheckBox[selectionCheckBox] = newKeyValue;
            }

            if (_visibilityCheckBoxes.ContainsKey(originalKeyValue))
            {
                var visibilityCheckBox = _visibilityCheckBoxes[originalKeyValue];
                _visibilityCheckBoxes.Remove(originalKeyValue);
                _visibilityCheckBoxes[newKeyValue] = visibilityCheckBox;
                _visibilityKeysByCheckBox[visibilityCheckBox] = newKeyValue;
            }
        }

        #endregion


    }
    #pragma warning restore CA1416
}
