/*
 * Builds a Rhino panel that measures the surface area of model-space objects in the active
 * document, shows the results in an Eto grid and can copy them to the clipboard as tab-separated
 * text. The constructor creates the controls and fills the grid once. After that, the Update
 * button, the two checkboxes and clicks on column headers change sortID or displayGrandTotal and
 * then call updateGridData. updateGridData passes sortID to CalculateHatchAreas, which chooses one
 * of six calculators, and every calculator scans the whole document again. The last non-null
 * result is kept in collection, and CopyClipboard exports that same list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.UI;
using System.Globalization;

namespace Corgi
{
	[Guid("1F0056CB-6DF9-4F03-A80F-46836A5D1A18")]
	public class AreaSchedulePanel : Panel, IPanel
	{
		/// <summary>
		/// typeof(...).GUID returns the value of the Guid attribute above, so changing that
		/// attribute changes the identity the panel is registered and looked up by.
		/// </summary>
		public static Guid PanelID => typeof(AreaSchedulePanel).GUID;

		private GridView grid;
		private CheckBox checkBoxItemize;
		private CheckBox checkBoxTotal;
		private Button updateButton;
		private Button copyButton;

		/// <summary>
		/// Holds the rows last produced by CalculateHatchAreas, and CopyClipboard reads it. It
		/// stays null until the first calculation and is replaced only when a calculator actually
		/// runs.
		/// </summary>
		public ObservableCollection<HatchData> collection;

		private readonly uint documentSN;

		/// <summary>
		/// Remembers the last column header the user clicked, so that unchecking Itemize returns to
		/// that grouping. Before any header click, unchecking shows the "area" view, which is the
		/// per-layer totals sorted by size.
		/// </summary>
		public string sortIDold = "area";
		/// <summary>
		/// The key actually passed to CalculateHatchAreas. It starts as "itemize" to match the
		/// Itemize checkbox, which starts checked.
		/// </summary>
		public string sortID = "itemize";

		/// <summary>
		/// Must start with the same value as the Grand Total checkbox, because updateCheckBoxTotal
		/// flips this flag instead of reading the checkbox.
		/// </summary>
		bool displayGrandTotal = false;

		/// <summary>
		/// Building the layout also runs the first calculation, so RhinoDoc.ActiveDoc must be
		/// available when the panel is constructed; a null document would throw when the units or
		/// objects are read.
		/// </summary>
		public AreaSchedulePanel(uint documentSerialNumber)
		{
			documentSN = documentSerialNumber;
			// Title is a get-only auto-property, so the constructor is the only place it can be
			// assigned; it receives the class name.
			Title = GetType().Name;

			GenerateLayout(sortID);
		}

		//boiler plate layout//////////
		private void GenerateLayout(string sortID)
		{


			this.updateButton = new Button { Text = "Update" };
			updateButton.Click += (sender, e) => this.OnUpdateButton();

			this.copyButton = new Button { Text = "Copy" };
			copyButton.Click += (sender, e) => this.OnCopyButton();


			// Starts checked so that the initial sortID of "itemize" and the checkbox agree.
			this.checkBoxItemize = new CheckBox { Text = "Itemize List", Checked = true };
			checkBoxItemize.CheckedChanged += (sender, e) => this.updateCheckBox();
			// With ThreeState off, user clicks only ever produce true or false, so the == true
			// test in updateCheckBox covers both cases.
			checkBoxItemize.ThreeState = false;

			// Starts unchecked to match displayGrandTotal being false; if only one of the two is
			// changed, the checkbox and the total row will show opposite states.
			this.checkBoxTotal = new CheckBox { Text = "Grand Total", Checked = false };
			checkBoxTotal.CheckedChanged += (sender, e) => this.updateCheckBoxTotal();
			checkBoxTotal.ThreeState = false;

			this.grid = new GridView();
			// The unit name is read once, when the panel is built, so the Area header will not
			// follow later changes to the document's units. CopyClipboard reads the units again
			// each time it runs.
			var units = RhinoDoc.ActiveDoc.GetUnitSystemName(true, true, true, true);

			// Each column's ID becomes sortID when its header is clicked and must match a case
			// label in CalculateHatchAreas. The area is shown with thousands separators and no
			// decimals, so 1234.56 appears as "1,235", while the clipboard gets the unrounded
			// value.
			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.area.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)) },
				HeaderText = $"Area ({units})",
				Sortable = true,
				ID = "area"
			});

			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.layerName.ToString()) },
				HeaderText = "Layer Name",
				Sortable = true,
				ID = "layer"
			});

			// The IDs "layerParent1" to "layerParent3" and "ObjectType" have no case in
			// CalculateHatchAreas. If one of them reaches it as sortID, the previous rows are kept
			// unchanged.
			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.layerParent1.ToString()) },
				HeaderText = "Layer Parent 1",
				Sortable = false,
				ID = "layerParent1"
			});

			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.layerParent2.ToString()) },
				HeaderText = "Layer Parent 2",
				Sortable = false,
				ID = "layerParent2"
			});

			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.layerParent3.ToString()) },
				HeaderText = "Layer Parent 3",
				Sortable = false,
				ID = "layerParent3"
			});

			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.roomName.ToString()) },
				HeaderText = "Room Name",
				Sortable = true,
				ID = "roomName"
			});

			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.building.ToString()) },
				HeaderText = "Building",
				Sortable = true,
				ID = "building"
			});

			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.phase.ToString()) },
				HeaderText = "Phase",
				Sortable = true,
				ID = "phase"
			});

			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.elevationTxt.ToString()) },
				HeaderText = "Elevation",
				Sortable = true,
				ID = "elevation"
			});

			grid.Columns.Add(new GridColumn
			{
				DataCell = new TextBoxCell { Binding = Binding.Property<HatchData, string>(r => r.objectType.ToString()) },
				HeaderText = "ObjectType",
				Sortable = false,
				ID = "ObjectType"
			});

			// Header clicks choose the grouping or sorting for the next calculation; they are not
			// handled by the grid's own sorting.
			grid.ColumnHeaderClick += Grid_ColumnHeaderClick;

			// The first fill runs here, after the grid and all its columns exist, because
			// updateGridData assigns to grid.DataStore.
			updateGridData();

			var layout = new DynamicLayout { DefaultSpacing = new Size(5, 5), Padding = new Padding(10) };

			layout.BeginVertical();

			layout.AddRow(updateButton);
			layout.AddRow(copyButton);

			layout.AddRow(checkBoxItemize);
			layout.Add(checkBoxTotal);

			layout.EndVertical();

			layout.BeginVertical();

			layout.Add(grid);

			layout.EndVertical();

			// Adding null puts an empty scaling cell at the end of the layout, which takes up the
			// spare space below the grid.
			layout.Add(null);

			// The layout sits inside a Scrollable so that a long schedule can be scrolled when the
			// docked panel is shorter than the grid.
			Scrollable scrollable = new Scrollable();
			scrollable.Content = layout;

			Content = scrollable;

		}



		/// <summary>
		/// update calculations
		/// </summary>
		private ObservableCollection<HatchData> CalculateHatchAreaItemize()
		{
			// Produces one row per model-space object with a positive area, in the order
			// FindByFilter returns them. Each row carries the object's layer and up to three
			// ancestor layers, name, centroid elevation, "building" and "phase" user strings and
			// object type. A total row is added at the end if it is switched on.
			ObservableCollection<HatchData> collectionHatchAreas = new ObservableCollection<HatchData>();

			Dictionary<string, double> dictAreas = new Dictionary<string, double>();
			double grandTotal = 0;
			DateTime timeStamp = DateTime.Now;

			string time = timeStamp.Year.ToString("0000") + timeStamp.Month.ToString("00") + timeStamp.Day.ToString("00");

			RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc; ;

			// Reference, hidden and locked objects are all included, and VisibleFilter is off, so
			// hiding or locking an object does not remove its area from the schedule. Only the six
			// geometry types listed here are returned.
			ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
			settings.ObjectTypeFilter = ObjectType.Extrusion | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Hatch | ObjectType.SubD;
			settings.ReferenceObjects = true;
			settings.HiddenObjects = true;
			settings.VisibleFilter = false;
			settings.LockedObjects = true;

			RhinoObject[] rhinoObjects = rhinoDoc.Objects.FindByFilter(settings);

			for (int i = 0; i < rhinoObjects.Length; i++)
			{
				// Objects on layout pages are skipped, so only geometry in model space is counted.
				Rhino.DocObjects.ActiveSpace space = rhinoObjects[i].Attributes.Space;

				if (space != ActiveSpace.ModelSpace) //only iterate through model space objects
				{
					continue;
				}

				// Both values start at 0, so an object whose type matches no case keeps an area of
				// 0 and is dropped by the value > 0 test below.
				double value = 0;
				double elevationValue = 0;

				switch (rhinoObjects[i].ObjectType)
				{
					case ObjectType.Curve:
						break;
					case ObjectType.Surface:
						// The centroid Z of the measured area is used as the elevation. For
						// example, a vertical wall running from Z 0 to Z 5 has its centroid at
						// 2.5, not at its base.
						AreaMassProperties m = AreaMassProperties.Compute((Surface)(rhinoObjects[i].Geometry));
						value = m.Area;
						elevationValue = m.Centroid.Z;
						break;
					case ObjectType.Brep:
						AreaMassProperties m2 = AreaMassProperties.Compute((Brep)(rhinoObjects[i].Geometry));
						value = m2.Area;
						elevationValue = m2.Centroid.Z;
						break;
					case ObjectType.Mesh:
						AreaMassProperties m3 = AreaMassProperties.Compute((Mesh)(rhinoObjects[i].Geometry));
						value = m3.Area;
						elevationValue = m3.Centroid.Z;
						break;
					case ObjectType.Hatch:
						AreaMassProperties m4 = AreaMassProperties.Compute((Hatch)(rhinoObjects[i].Geometry));
						value = m4.Area;
						elevationValue = m4.Centroid.Z;
						break;
					case ObjectType.SubD:
						// SubD geometry is converted to a Brep before it is measured, and the
						// conversion is repeated on every refresh.
						AreaMassProperties m5 = AreaMassProperties.Compute(((SubD)(rhinoObjects[i].Geometry)).ToBrep());
						value = m5.Area;
						elevationValue = m5.Centroid.Z;
						break;
					case ObjectType.Extrusion:
						AreaMassProperties m6 = AreaMassProperties.Compute((Extrusion)(rhinoObjects[i].Geometry));
						value = m6.Area;
						elevationValue = m6.Centroid.Z;
						break;

					default: break;
				}

				//only getting calculated areas from here onwards

				if (value > 0)
				{
					// The grand total adds only objects that became rows, so it equals the sum of
					// the rows shown.
					grandTotal += value;

					string roomName = "";
					// An object without a name is listed as "blank", the same label the grouped
					// views use for missing keys.
					if (rhinoObjects[i].Name is null)
					{
						roomName = "blank";
					}
					else
					{
						roomName = rhinoObjects[i].Name;
					}

					// Every text field is set to an empty string first, so fields that are never
					// filled later show as empty cells, not null.
					HatchData hatchData = new HatchData();
					//get the area
					hatchData.area = value;

					hatchData.layerName = "";
					hatchData.layerParent1 = "";
					hatchData.layerParent2 = "";
					hatchData.layerParent3 = "";
					hatchData.roomName = roomName;
					hatchData.elevationTxt = "";
					hatchData.building = "";
					hatchData.phase = "";
					hatchData.objectType = "";

					// LayerIndex points into the document's layer table, and it gives the layer
					// the object lies on directly.
					var obj_layer = rhinoDoc.Layers[rhinoObjects[i].Attributes.LayerIndex];

					hatchData.layerName = obj_layer.Name;

					//get the parent layers
					if (rhinoDoc.Layers.FindId(obj_layer.ParentLayerId) != null)
					{
						hatchData.layerParent1 = rhinoDoc.Layers.FindId(obj_layer.ParentLayerId).Name;

						if (rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(obj_layer.ParentLayerId).ParentLayerId) != null)
						{
							hatchData.layerParent2 = rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(obj_layer.ParentLayerId).ParentLayerId).Name;

							if (rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(obj_layer.ParentLayerId).ParentLayerId).ParentLayerId) != null)
							{
								hatchData.layerParent3 = rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(obj_layer.ParentLayerId).ParentLayerId).ParentLayerId).Name;
							}
							else
							{
								hatchData.layerParent3 = "";
							}
						}
						else
						{
							hatchData.layerParent2 = "";
						}
					}
					else
					{
						hatchData.layerParent1 = "";
					}


					// The elevation is rounded to a whole number of document units, so 2.4 becomes
					// "2" and 2.6 becomes "3".
					hatchData.elevationTxt = (string.Format("{0:0}", elevationValue));

					// If the object has no "building" or "phase" user string, the field keeps the
					// empty string set above instead of showing "blank".
					if (rhinoObjects[i].Attributes.GetUserString("building") is not null)
					{
						hatchData.building = (rhinoObjects[i].Attributes.GetUserString("building"));
					}

					if (rhinoObjects[i].Attributes.GetUserString("phase") is not null)
					{
						hatchData.phase = (rhinoObjects[i].Attributes.GetUserString("phase"));
					}

					// Stores the enum name of the object type, such as "Brep" or "Hatch". This
					// field is shown in the grid but not copied to the clipboard.
					hatchData.objectType = rhinoObjects[i].ObjectType.ToString();
					//add everything to the observable collection
					collectionHatchAreas.Add(hatchData);
				}
			}


			// The total row is marked by the text "Grand Total" in the layer column, and all its
			// other text fields are empty.
			if (displayGrandTotal)
			{
				HatchData hatchData = new HatchData();
				hatchData.area = grandTotal;
				hatchData.layerName = "Grand Total";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = "";
				hatchData.building = "";
				hatchData.phase = "";
				hatchData.elevationTxt = "";
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);
			}

			return collectionHatchAreas;
		}

		private ObservableCollection<HatchData> CalculateHatchAreasByLayer()
		{
			// Produces one row per layer that has objects directly on it, in layer table order,
			// with the summed area of those objects. Because objects are filtered by their own
			// layer index, a parent layer's row includes only objects placed directly on it, not
			// those on its child layers. For example, Level1 holding nothing itself and child
			// Kitchen holding 20 gives a single Kitchen row with parent1 "Level1".
			ObservableCollection<HatchData> collectionHatchAreas = new ObservableCollection<HatchData>();

			DateTime timeStamp = DateTime.Now;

			string time = timeStamp.Year.ToString("0000") + timeStamp.Month.ToString("00") + timeStamp.Day.ToString("00");

			RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc;
			LayerTable layerTable = rhinoDoc.Layers;

			ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
			settings.ObjectTypeFilter = ObjectType.Extrusion | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Hatch | ObjectType.SubD;
			settings.ReferenceObjects = true;
			settings.HiddenObjects = true;
			settings.VisibleFilter = false;
			settings.LockedObjects = true;

			double grandTotal = 0;

			// Deleted layers stay in the table and are skipped here, which is why iterating by
			// index is still correct.
			for (int j = 0; j < rhinoDoc.Layers.Count; j++)
			{
				if (rhinoDoc.Layers[j].IsDeleted)
				{
					continue;
				}

				// The same settings object is reused, and only the layer filter changes on each
				// pass, so each object is counted under exactly one layer.
				settings.LayerIndexFilter = j;

				RhinoObject[] rhinoObjects = rhinoDoc.Objects.FindByFilter(settings);

				Rhino.DocObjects.Layer layer = rhinoDoc.Layers[j];
				var groupLayer = layer.Name;
				string groupLayerParent1 = "";
				string groupLayerParent2 = "";
				string groupLayerParent3 = "";


				//get the parent layers
				if (rhinoDoc.Layers.FindId(layer.ParentLayerId) != null)
				{
					groupLayerParent1 = rhinoDoc.Layers.FindId(layer.ParentLayerId).Name;

					if (rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(layer.ParentLayerId).ParentLayerId) != null)
					{
						groupLayerParent2 = rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(layer.ParentLayerId).ParentLayerId).Name;

						if (rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(layer.ParentLayerId).ParentLayerId).ParentLayerId) != null)
						{
							groupLayerParent3 = rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(rhinoDoc.Layers.FindId(layer.ParentLayerId).ParentLayerId).ParentLayerId).Name;
						}
						else
						{
							groupLayerParent3 = "";
						}
					}
					else
					{
						groupLayerParent2 = "";
					}
				}
				else
				{
					groupLayerParent1 = "";
				}




				// Starts at 0 for each layer and adds up the areas of all that layer's model-space
				// objects.
				double value = 0;

				for (int i = 0; i < rhinoObjects.Length; i++)
				{
					Rhino.DocObjects.ActiveSpace space = rhinoObjects[i].Attributes.Space;

					if (space != ActiveSpace.ModelSpace) //only iterate through model space objects
					{
						continue;
					}

					switch (rhinoObjects[i].ObjectType)
					{
						case ObjectType.Curve:
							break;
						case ObjectType.Surface:
							AreaMassProperties m = AreaMassProperties.Compute((Surface)(rhinoObjects[i].Geometry));
							value += m.Area;
							break;
						case ObjectType.Brep:
							AreaMassProperties m2 = AreaMassProperties.Compute((Brep)(rhinoObjects[i].Geometry));
							value += m2.Area;
							break;
						case ObjectType.Mesh:
							AreaMassProperties m3 = AreaMassProperties.Compute((Mesh)(rhinoObjects[i].Geometry));
							value += m3.Area;
							break;
						case ObjectType.Hatch:
							AreaMassProperties m4 = AreaMassProperties.Compute((Hatch)(rhinoObjects[i].Geometry));
							value += m4.Area;
							break;
						case ObjectType.SubD:
							AreaMassProperties m5 = AreaMassProperties.Compute(((SubD)(rhinoObjects[i].Geometry)).ToBrep());
							value += m5.Area;
							break;
						case ObjectType.Extrusion:
							AreaMassProperties m6 = AreaMassProperties.Compute((Extrusion)(rhinoObjects[i].Geometry));
							value += m6.Area;
							break;

						default: break;
					}
				}

				// Layers whose summed area is 0, including layers with no matching objects,
				// produce no row.
				if (value != 0)
				{
					HatchData hatchData = new HatchData();
					//get the area
					hatchData.area = value;
					hatchData.layerName = groupLayer;
					hatchData.layerParent1 = groupLayerParent1;
					hatchData.layerParent2 = groupLayerParent2;
					hatchData.layerParent3 = groupLayerParent3;
					hatchData.roomName = ""; ;
					hatchData.elevationTxt = "";
					hatchData.building = "";
					hatchData.phase = "";
					hatchData.objectType = "";
					//add everything to the observable collection
					collectionHatchAreas.Add(hatchData);
					// Added only for layers that produced a row, so the total matches the listed
					// rows.
					grandTotal += value;
				}
			}
			if (displayGrandTotal)
			{
				HatchData hatchData = new HatchData();
				hatchData.area = grandTotal;
				hatchData.layerName = "Grand Total";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = "";
				hatchData.elevationTxt = "";
				hatchData.building = "";
				hatchData.phase = "";
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);
			}

			return collectionHatchAreas;
		}

		private ObservableCollection<HatchData> CalculateHatchAreasByRoomName()
		{
			// Groups model-space objects by name and sums their areas. Objects without a name are
			// pooled under "blank". Unlike the itemized view, objects with zero area still create
			// a key, so a name used only by zero-area objects appears as a row of 0.
			ObservableCollection<HatchData> collectionHatchAreas = new ObservableCollection<HatchData>();

			Dictionary<string, double> dictAreas = new Dictionary<string, double>();
			double grandTotal = 0;
			DateTime timeStamp = DateTime.Now;

			string time = timeStamp.Year.ToString("0000") + timeStamp.Month.ToString("00") + timeStamp.Day.ToString("00");

			RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc; ;

			ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
			settings.ObjectTypeFilter = ObjectType.Extrusion | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Hatch | ObjectType.SubD;
			settings.ReferenceObjects = true;
			settings.HiddenObjects = true;
			settings.VisibleFilter = false;
			settings.LockedObjects = true;

			RhinoObject[] rhinoObjects = rhinoDoc.Objects.FindByFilter(settings);

			for (int i = 0; i < rhinoObjects.Length; i++)
			{
				Rhino.DocObjects.ActiveSpace space = rhinoObjects[i].Attributes.Space;

				if (space != ActiveSpace.ModelSpace) //only iterate through model space objects
				{
					continue;
				}

				double value = 0;
				double elevationValue = 0;

				switch (rhinoObjects[i].ObjectType)
				{
					case ObjectType.Curve:
						break;
					case ObjectType.Surface:
						AreaMassProperties m = AreaMassProperties.Compute((Surface)(rhinoObjects[i].Geometry));
						value = m.Area;
						elevationValue = m.Centroid.Z;
						break;
					case ObjectType.Brep:
						AreaMassProperties m2 = AreaMassProperties.Compute((Brep)(rhinoObjects[i].Geometry));
						value = m2.Area;
						elevationValue = m2.Centroid.Z;
						break;
					case ObjectType.Mesh:
						AreaMassProperties m3 = AreaMassProperties.Compute((Mesh)(rhinoObjects[i].Geometry));
						value = m3.Area;
						elevationValue = m3.Centroid.Z;
						break;
					case ObjectType.Hatch:
						AreaMassProperties m4 = AreaMassProperties.Compute((Hatch)(rhinoObjects[i].Geometry));
						value = m4.Area;
						elevationValue = m4.Centroid.Z;
						break;
					case ObjectType.SubD:
						AreaMassProperties m5 = AreaMassProperties.Compute(((SubD)(rhinoObjects[i].Geometry)).ToBrep());
						value = m5.Area;
						elevationValue = m5.Centroid.Z;
						break;
					case ObjectType.Extrusion:
						AreaMassProperties m6 = AreaMassProperties.Compute((Extrusion)(rhinoObjects[i].Geometry));
						value = m6.Area;
						elevationValue = m6.Centroid.Z;
						break;

					default: break;
				}

				string roomName = "";
				if (rhinoObjects[i].Name is null)
				{
					roomName = "blank";
				}
				else
				{
					roomName = rhinoObjects[i].Name;
				}

				//Add it to the dictionary here
				if (dictAreas.ContainsKey(roomName))
				{
					dictAreas[roomName] += value;
				}
				else
				{
					dictAreas.Add(roomName, value);
				}
			}

			//iterate through dictionary
			for (int i = 0; i < dictAreas.Count; i++)
			{
				var key = dictAreas.ElementAt(i).Key;
				var val = dictAreas.ElementAt(i).Value;

				HatchData hatchData = new HatchData();
				hatchData.area = val;
				hatchData.layerName = "";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = key;
				hatchData.elevationTxt = "";
				hatchData.building = "";
				hatchData.phase = "";
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);

				// The grand total is the sum of the group totals, which equals the sum over all
				// grouped objects.
				grandTotal += val;
			}

			if (displayGrandTotal)
			{
				HatchData hatchData = new HatchData();
				hatchData.area = grandTotal;
				hatchData.layerName = "Grand Total";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = "";
				hatchData.building = "";
				hatchData.phase = "";
				hatchData.elevationTxt = "";
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);
			}

			return collectionHatchAreas;
		}

		private ObservableCollection<HatchData> CalculateHatchAreasByBuilding()
		{
			// Same grouping as the room-name view, but keyed on the object's "building" user
			// string, with "blank" for objects that lack it. In the itemized view those objects
			// would show an empty Building cell instead.
			ObservableCollection<HatchData> collectionHatchAreas = new ObservableCollection<HatchData>();

			Dictionary<string, double> dictAreas = new Dictionary<string, double>();
			double grandTotal = 0;
			DateTime timeStamp = DateTime.Now;

			string time = timeStamp.Year.ToString("0000") + timeStamp.Month.ToString("00") + timeStamp.Day.ToString("00");

			RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc; ;

			ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
			settings.ObjectTypeFilter = ObjectType.Extrusion | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Hatch | ObjectType.SubD;
			settings.ReferenceObjects = true;
			settings.HiddenObjects = true;
			settings.VisibleFilter = false;
			settings.LockedObjects = true;

			RhinoObject[] rhinoObjects = rhinoDoc.Objects.FindByFilter(settings);

			for (int i = 0; i < rhinoObjects.Length; i++)
			{
				Rhino.DocObjects.ActiveSpace space = rhinoObjects[i].Attributes.Space;

				if (space != ActiveSpace.ModelSpace) //only iterate through model space objects
				{
					continue;
				}

				double value = 0;
				double elevationValue = 0;

				switch (rhinoObjects[i].ObjectType)
				{
					case ObjectType.Curve:
						break;
					case ObjectType.Surface:
						AreaMassProperties m = AreaMassProperties.Compute((Surface)(rhinoObjects[i].Geometry));
						value = m.Area;
						elevationValue = m.Centroid.Z;
						break;
					case ObjectType.Brep:
						AreaMassProperties m2 = AreaMassProperties.Compute((Brep)(rhinoObjects[i].Geometry));
						value = m2.Area;
						elevationValue = m2.Centroid.Z;
						break;
					case ObjectType.Mesh:
						AreaMassProperties m3 = AreaMassProperties.Compute((Mesh)(rhinoObjects[i].Geometry));
						value = m3.Area;
						elevationValue = m3.Centroid.Z;
						break;
					case ObjectType.Hatch:
						AreaMassProperties m4 = AreaMassProperties.Compute((Hatch)(rhinoObjects[i].Geometry));
						value = m4.Area;
						elevationValue = m4.Centroid.Z;
						break;
					case ObjectType.SubD:
						AreaMassProperties m5 = AreaMassProperties.Compute(((SubD)(rhinoObjects[i].Geometry)).ToBrep());
						value = m5.Area;
						elevationValue = m5.Centroid.Z;
						break;
					case ObjectType.Extrusion:
						AreaMassProperties m6 = AreaMassProperties.Compute((Extrusion)(rhinoObjects[i].Geometry));
						value = m6.Area;
						elevationValue = m6.Centroid.Z;
						break;

					default: break;
				}

				// GetUserString is called twice with the same key: once to test for null and once
				// to read the value.
				string buildingName = "";
				if (rhinoObjects[i].Attributes.GetUserString("building") is null)
				{
					buildingName = "blank";
				}
				else
				{
					buildingName = rhinoObjects[i].Attributes.GetUserString("building");
				}

				//Add it to the dictionary here
				if (dictAreas.ContainsKey(buildingName))
				{
					dictAreas[buildingName] += value;
				}
				else
				{
					dictAreas.Add(buildingName, value);
				}
			}

			//iterate through dictionary
			for (int i = 0; i < dictAreas.Count; i++)
			{
				var key = dictAreas.ElementAt(i).Key;
				var val = dictAreas.ElementAt(i).Value;

				HatchData hatchData = new HatchData();
				hatchData.area = val;
				hatchData.layerName = "";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = "";
				hatchData.elevationTxt = "";
				hatchData.building = key;
				hatchData.phase = "";
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);

				grandTotal += val;
			}

			if (displayGrandTotal)
			{
				HatchData hatchData = new HatchData();
				hatchData.area = grandTotal;
				hatchData.layerName = "Grand Total";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = "";
				hatchData.building = "";
				hatchData.phase = "";
				hatchData.elevationTxt = "";
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);
			}

			return collectionHatchAreas;
		}

		private ObservableCollection<HatchData> CalculateHatchAreasByPhase()
		{
			// Same grouping as the building view, keyed on the "phase" user string, with "blank"
			// used when the string is missing.
			ObservableCollection<HatchData> collectionHatchAreas = new ObservableCollection<HatchData>();

			Dictionary<string, double> dictAreas = new Dictionary<string, double>();
			double grandTotal = 0;
			DateTime timeStamp = DateTime.Now;

			string time = timeStamp.Year.ToString("0000") + timeStamp.Month.ToString("00") + timeStamp.Day.ToString("00");

			RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc; ;

			ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
			settings.ObjectTypeFilter = ObjectType.Extrusion | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Hatch | ObjectType.SubD;
			settings.ReferenceObjects = true;
			settings.HiddenObjects = true;
			settings.VisibleFilter = false;
			settings.LockedObjects = true;

			RhinoObject[] rhinoObjects = rhinoDoc.Objects.FindByFilter(settings);

			for (int i = 0; i < rhinoObjects.Length; i++)
			{
				Rhino.DocObjects.ActiveSpace space = rhinoObjects[i].Attributes.Space;

				if (space != ActiveSpace.ModelSpace) //only iterate through model space objects
				{
					continue;
				}

				double value = 0;
				double elevationValue = 0;

				switch (rhinoObjects[i].ObjectType)
				{
					case ObjectType.Curve:
						break;
					case ObjectType.Surface:
						AreaMassProperties m = AreaMassProperties.Compute((Surface)(rhinoObjects[i].Geometry));
						value = m.Area;
						elevationValue = m.Centroid.Z;
						break;
					case ObjectType.Brep:
						AreaMassProperties m2 = AreaMassProperties.Compute((Brep)(rhinoObjects[i].Geometry));
						value = m2.Area;
						elevationValue = m2.Centroid.Z;
						break;
					case ObjectType.Mesh:
						AreaMassProperties m3 = AreaMassProperties.Compute((Mesh)(rhinoObjects[i].Geometry));
						value = m3.Area;
						elevationValue = m3.Centroid.Z;
						break;
					case ObjectType.Hatch:
						AreaMassProperties m4 = AreaMassProperties.Compute((Hatch)(rhinoObjects[i].Geometry));
						value = m4.Area;
						elevationValue = m4.Centroid.Z;
						break;
					case ObjectType.SubD:
						AreaMassProperties m5 = AreaMassProperties.Compute(((SubD)(rhinoObjects[i].Geometry)).ToBrep());
						value = m5.Area;
						elevationValue = m5.Centroid.Z;
						break;
					case ObjectType.Extrusion:
						AreaMassProperties m6 = AreaMassProperties.Compute((Extrusion)(rhinoObjects[i].Geometry));
						value = m6.Area;
						elevationValue = m6.Centroid.Z;
						break;

					default: break;
				}

				string phase = "";
				if (rhinoObjects[i].Attributes.GetUserString("phase") is null)
				{
					phase = "blank";
				}
				else
				{
					phase = rhinoObjects[i].Attributes.GetUserString("phase");
				}

				//Add it to the dictionary here
				if (dictAreas.ContainsKey(phase))
				{
					dictAreas[phase] += value;
				}
				else
				{
					dictAreas.Add(phase, value);
				}
			}

			//iterate through dictionary
			for (int i = 0; i < dictAreas.Count; i++)
			{
				var key = dictAreas.ElementAt(i).Key;
				var val = dictAreas.ElementAt(i).Value;

				HatchData hatchData = new HatchData();
				hatchData.area = val;
				hatchData.layerName = "";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = "";
				hatchData.elevationTxt = "";
				hatchData.building = "";
				hatchData.phase = key;
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);

				grandTotal += val;
			}

			if (displayGrandTotal)
			{
				HatchData hatchData = new HatchData();
				hatchData.area = grandTotal;
				hatchData.layerName = "Grand Total";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = "";
				hatchData.building = "";
				hatchData.phase = "";
				hatchData.elevationTxt = "";
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);
			}

			return collectionHatchAreas;
		}

		private ObservableCollection<HatchData> CalculateHatchAreasByElevation()
		{
			// Groups by elevation after rounding, using the formatted text as the key. For
			// example, centroids at 1.6 and 2.4 both become "2" and share a row, while 2.6 becomes
			// "3". Rows are ordered by first appearance, not by height.
			ObservableCollection<HatchData> collectionHatchAreas = new ObservableCollection<HatchData>();

			Dictionary<string, double> dictAreas = new Dictionary<string, double>();
			double grandTotal = 0;
			DateTime timeStamp = DateTime.Now;

			string time = timeStamp.Year.ToString("0000") + timeStamp.Month.ToString("00") + timeStamp.Day.ToString("00");

			RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc; ;

			ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
			settings.ObjectTypeFilter = ObjectType.Extrusion | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Hatch | ObjectType.SubD;
			settings.ReferenceObjects = true;
			settings.HiddenObjects = true;
			settings.VisibleFilter = false;
			settings.LockedObjects = true;

			RhinoObject[] rhinoObjects = rhinoDoc.Objects.FindByFilter(settings);

			for (int i = 0; i < rhinoObjects.Length; i++)
			{
				Rhino.DocObjects.ActiveSpace space = rhinoObjects[i].Attributes.Space;

				if (space != ActiveSpace.ModelSpace) //only iterate through model space objects
				{
					continue;
				}

				double value = 0;
				double elevationValue = 0;

				switch (rhinoObjects[i].ObjectType)
				{
					case ObjectType.Curve:
						break;
					case ObjectType.Surface:
						AreaMassProperties m = AreaMassProperties.Compute((Surface)(rhinoObjects[i].Geometry));
						value = m.Area;
						elevationValue = m.Centroid.Z;
						break;
					case ObjectType.Brep:
						AreaMassProperties m2 = AreaMassProperties.Compute((Brep)(rhinoObjects[i].Geometry));
						value = m2.Area;
						elevationValue = m2.Centroid.Z;
						break;
					case ObjectType.Mesh:
						AreaMassProperties m3 = AreaMassProperties.Compute((Mesh)(rhinoObjects[i].Geometry));
						value = m3.Area;
						elevationValue = m3.Centroid.Z;
						break;
					case ObjectType.Hatch:
						AreaMassProperties m4 = AreaMassProperties.Compute((Hatch)(rhinoObjects[i].Geometry));
						value = m4.Area;
						elevationValue = m4.Centroid.Z;
						break;
					case ObjectType.SubD:
						AreaMassProperties m5 = AreaMassProperties.Compute(((SubD)(rhinoObjects[i].Geometry)).ToBrep());
						value = m5.Area;
						elevationValue = m5.Centroid.Z;
						break;
					case ObjectType.Extrusion:
						AreaMassProperties m6 = AreaMassProperties.Compute((Extrusion)(rhinoObjects[i].Geometry));
						value = m6.Area;
						elevationValue = m6.Centroid.Z;
						break;

					default: break;
				}

				string elevation = string.Format("{0:0}", elevationValue);

				//Add it to the dictionary here
				if (dictAreas.ContainsKey(elevation))
				{
					dictAreas[elevation] += value;
				}
				else
				{
					dictAreas.Add(elevation, value);
				}
			}

			//iterate through dictionary
			for (int i = 0; i < dictAreas.Count; i++)
			{
				var key = dictAreas.ElementAt(i).Key;
				var val = dictAreas.ElementAt(i).Value;

				HatchData hatchData = new HatchData();
				hatchData.area = val;
				hatchData.layerName = "";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = "";
				hatchData.elevationTxt = key;
				hatchData.building = "";
				hatchData.phase = "";
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);

				grandTotal += val;
			}

			if (displayGrandTotal)
			{
				HatchData hatchData = new HatchData();
				hatchData.area = grandTotal;
				hatchData.layerName = "Grand Total";
				hatchData.layerParent1 = "";
				hatchData.layerParent2 = "";
				hatchData.layerParent3 = "";
				hatchData.roomName = "";
				hatchData.building = "";
				hatchData.phase = "";
				hatchData.elevationTxt = "";
				hatchData.objectType = "";

				collectionHatchAreas.Add(hatchData);
			}

			return collectionHatchAreas;
		}




		private ObservableCollection<HatchData> CalculateHatchAreas(string sortID)
		{
			// Routes a sort or grouping key to its calculator. The "area" key reuses the per-layer
			// totals and sorts them from largest to smallest, so areas 30, 50 and 10 are listed as
			// 50, 30, 10.
			ObservableCollection<HatchData> tempCollection = null;
			switch (sortID)
			{
				case "area":
					List<HatchData> tempList = new List<HatchData>(CalculateHatchAreasByLayer());

					// The grand total row is already in this list when the sort runs. Because it
					// is the sum of the other rows, it normally sorts to the top in this view
					// instead of staying last.
					tempList.Sort((x, y) => y.area.CompareTo(x.area));
					tempCollection = new ObservableCollection<HatchData>(tempList);
					break;
				case "layer":
					tempCollection = CalculateHatchAreasByLayer();

					break;
				case "roomName":
					tempCollection = CalculateHatchAreasByRoomName();

					break;

				case "building":
					tempCollection = CalculateHatchAreasByBuilding();
					break;

				case "phase":
					tempCollection = CalculateHatchAreasByPhase();
					break;

				case "elevation":
					tempCollection = CalculateHatchAreasByElevation();
					break;
				case "itemize":
					tempCollection = CalculateHatchAreaItemize();
					break;
				default:
					break;
			}
			// A key with no matching case leaves tempCollection null. The previous rows are then
			// returned and collection is left as it was, so the grid and the clipboard keep the
			// last valid schedule.
			if (tempCollection == null)
			{
				return collection;
			}
			else
			{
				collection = tempCollection;
				return tempCollection;
			}
		}

		private void updateGridData()
		{

			// Every refresh scans the document again and assigns a new collection to the grid. The
			// grid never edits rows in place.
			grid.DataStore = CalculateHatchAreas(sortID);
		}

		/// <summary>
		/// Any header click switches out of itemized mode. Both keys take the column ID, so
		/// unchecking Itemize later returns to this column's grouping. Clicking the same header
		/// again recomputes the same view; it does not reverse the order.
		/// </summary>
		private void Grid_ColumnHeaderClick(object sender, GridColumnEventArgs e)
		{
			checkBoxItemize.Checked = false;
			sortID = e.Column.ID;
			sortIDold = e.Column.ID;
			updateGridData();
		}

		protected void OnUpdateButton()
		{
			updateGridData();
		}

		protected void OnCopyButton()
		{

			this.CopyClipboard();
		}

		protected void updateCheckBox()
		{
			// Checking the box shows the itemized list. Unchecking it restores the last header
			// grouping, or "area" if no header has been clicked yet.
			if (checkBoxItemize.Checked == true)
			{
				sortID = "itemize";
			}
			else
			{
				sortID = sortIDold;
			}
			updateGridData();
		}

		protected void updateCheckBoxTotal()
		{
			// Flips the flag instead of reading Checked, so it stays correct only while the flag
			// and the checkbox change together, one step for each checkbox change.
			displayGrandTotal = !displayGrandTotal;
			updateGridData();
		}

		public string Title { get; }

		/// <summary>
		/// Copy area data to clipboard
		/// </summary>
		public void CopyClipboard()
		{
			// Does nothing, and leaves the current clipboard contents alone, when there are no
			// rows to export.
			if (collection == null || collection.Count < 1)
			{
				return;
			}
			// The units are read again here, so the copied header reflects the document's units at
			// the time of copying, even if the grid header is older.
			var units = RhinoDoc.ActiveDoc.GetUnitSystemName(true, true, true, true);
			var clipboard = new Clipboard();
			var schedule = "";
			// The header row has nine tab-separated columns, each followed by a tab. ObjectType is
			// left out even though the grid shows it.
			schedule += $"Area ({units})" + "\t";
			schedule += "Layer Name" + "\t";
			schedule += "Layer Parent 1" + "\t";
			schedule += "Layer Parent 2" + "\t";
			schedule += "Layer Parent 3" + "\t";
			schedule += "Room Name" + "\t";
			schedule += "Building" + "\t";
			schedule += "Phase" + "\t";
			schedule += "Elevation" + "\t";
			schedule += System.Environment.NewLine;

			for (int i = 0; i < collection.Count; i++)
			{
				// The area is written unrounded in invariant culture, so 1234.5678 is copied as
				// "1234.5678" while the grid shows "1,235". A NaN area leaves an empty cell.
				if (!double.IsNaN(collection[i].area))
				{
					schedule += collection[i].area.ToString(System.Globalization.CultureInfo.InvariantCulture);
				}
				schedule += "\t";
				// A null text field becomes an empty cell, but its tab is still written so that
				// later columns stay aligned.
				if (!(collection[i].layerName is null))
					schedule += collection[i].layerName.ToString();
				schedule += "\t";
				if (!(collection[i].layerParent1 is null))
					schedule += collection[i].layerParent1.ToString();
				schedule += "\t";
				if (!(collection[i].layerParent2 is null))
					schedule += collection[i].layerParent2.ToString();
				schedule += "\t";
				if (!(collection[i].layerParent3 is null))
					schedule += collection[i].layerParent3.ToString();
				schedule += "\t";
				if (!(collection[i].roomName is null))
					schedule += collection[i].roomName.ToString();
				schedule += "\t";
				if (!(collection[i].building is null))
					schedule += collection[i].building.ToString();
				schedule += "\t";
				if (!(collection[i].phase is null))
					schedule += collection[i].phase.ToString();
				schedule += "\t";
				if (!(collection[i].elevationTxt is null))
					schedule += collection[i].elevationTxt.ToString();
				// Each row ends with a tab before the newline, matching the trailing tab of the
				// header row.
				schedule += "\t";
				schedule += System.Environment.NewLine;
			}
			clipboard.Text = schedule;
		}






		#region Panel management



		/// <summary>
		/// Gets called when the panel is shown (typically after the panel is created); provides an opportunity for the panel form to initialize for the given document.
		/// </summary>
		/// <param name="documentSerialNumber">SerialNumber of the Rhino document for which the panel is initializing.</param>
		/// <param name="reason">Context when the panel is made active.</param>
		public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
		{
			// No per-document setup is done here; every calculation reads RhinoDoc.ActiveDoc at
			// the moment it runs.
			return;
		}

		/// <summary>
		/// Gets called when the panel is hidden (typically after the panel is closed).
		/// </summary>
		/// <param name="documentSerialNumber">SerialNumber of the Rhino document the panel was in, or zero if it was not in a document.</param>
		/// <param name="reason">Context when the panel is hidden (active or closed?).</param>
		public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
		{
			// Hiding the panel keeps the current rows, so they are still shown when the panel
			// returns, until the next refresh.
			return;
		}

		/// <summary>
		/// Gets called when the panel is closing
		/// </summary>
		/// <param name="documentSerialNumber">SerialNumber of the Rhino document the panel was in, or zero if it was not in a document.</param>
		/// <param name="onCloseDocument">True when being closed because the document is closing.  False when the panel is being closed by the user or in Rhino code.</param>
		public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
		{
			// Nothing is released on closing; the grid, its rows and the event handlers stay
			// attached to this panel instance.
			return;
		}
		#endregion
	}
}
