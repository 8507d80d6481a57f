/*
 * Writes the area, elevation and user-text fields of surfaces and polysurfaces to a tab-separated
 * file, with one row per model-space object. RunCommand collects breps from the user's pick or,
 * when no pick is returned, from the whole document, including hidden, locked and reference
 * objects. For a saved model, it creates a tsv folder next to the model and uses the model name as
 * the default file name. Scripted runs write there directly, while interactive runs confirm
 * through a save dialog. exportAreas then builds the full text, which is written in one call.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Eto.Drawing;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects.Tables;
using System.IO;
using System.Globalization;

namespace Corgi
{
    public class ExportAreasToTSV : Command
    {
        public ExportAreasToTSV()
        {
            Instance = this;
        }
        public static ExportAreasToTSV Instance { get; private set; }

        public override string EnglishName => "ExportAreasToTSV";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] objRefs = null;
            Rhino.DocObjects.RhinoObject[] rhobjs = null;
            // Only interactive runs prompt. The true flag lets the user finish with nothing
            // picked, which leaves objRefs null.
            if (mode == RunMode.Interactive)
            {
                var getRc = RhinoGet.GetMultipleObjects("select surfaces for area export", true, ObjectType.Brep, out objRefs);
                if (getRc == Result.Cancel)
                    return Result.Cancel;
                else if (getRc == Result.Failure)
                    return Result.Failure;
            }

            // A null objRefs (a scripted run or an empty pick) falls back to every brep in the
            // document, with the visibility, lock and reference flags set so no object is excluded
            // on those grounds.
            if (objRefs == null)
            {
                var findsettings = new ObjectEnumeratorSettings
                {
                    ObjectTypeFilter = ObjectType.Brep,
                    ReferenceObjects = true,
                    HiddenObjects = true,
                    VisibleFilter = false,
                    LockedObjects = true
                };
                rhobjs = doc.Objects.FindByFilter(findsettings);
            }
            else
            {
                // Resolves each picked reference to its document object, so exportAreas receives
                // the same array type from both branches.
                rhobjs = new Rhino.DocObjects.RhinoObject[objRefs.Length];
                for (int i = 0; i < objRefs.Length; i++)
                {
                    rhobjs[i] = objRefs[i].Object();
                }
            }

            string filePath = null;
            string directoryPath = "";

            // For a saved model, the tsv folder is created up front, even in interactive runs, and
            // filePath is seeded as the dialog's default name.
            if (!string.IsNullOrEmpty(doc.Path) && !string.IsNullOrEmpty(doc.Name))
            {
                var directory = Path.GetDirectoryName(doc.Path);
                if (directory == null)
                {
                    RhinoApp.WriteLine("Failed to get the directory name.");
                }
                // For example, a Path of /proj/plan.3dm gives a directory of /proj and then
                // /proj/tsv.
                directoryPath = Path.Combine(directory, "tsv");

                // Check if the directory exists; create it if it doesn't
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                // Drops the last four characters of the name, so plan.3dm becomes plan.
                filePath = doc.Name.Remove(doc.Name.Length - 4);
                RhinoApp.WriteLine("Directory path: " + directoryPath);
            }
            else if (mode == RunMode.Scripted)
            {
                // An unsaved model stops scripted runs here; interactive runs go on with empty
                // defaults and rely on the dialog.
                RhinoApp.WriteLine("Save the document before exporting.");
                return Result.Cancel;
            }



            SaveFileDialog fs = new SaveFileDialog
            {
                Filter = "*.tsv",
                InitialDirectory = directoryPath,
                FileName = filePath ?? "" // Ensure no null FileName
            };
            // Scripted runs skip the dialog, and they reach this point only with a saved model.
            if (mode == RunMode.Scripted)
            {
                // Check if the directory exists; create it if it doesn't
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                // GetFileNameWithoutExtension strips whatever extension the name has, so plan.3dm
                // gives /proj/tsv/plan.tsv.
                filePath = Path.Combine(directoryPath, Path.GetFileNameWithoutExtension(doc.Name) + ".tsv");
            }
            else
            {
                if (fs.ShowSaveDialog())
                {
                    filePath = fs.FileName;
                }
            }



            // A null or empty path means nothing is written, but the command still returns
            // Success.
            if (!string.IsNullOrEmpty(filePath))
            {
                // Appends the extension only when it is absent, so plan.tsv is not doubled.
                if (!filePath.EndsWith(".tsv"))
                {
                    filePath += ".tsv";
                }
                // The text is built in full before WriteAllText replaces any existing file at that
                // path.
                var str = exportAreas(doc, rhobjs);
                File.WriteAllText(filePath, str);

                RhinoApp.WriteLine("file saved at " + filePath);
            }
            return Result.Success;
        }


        /// <summary>
        /// Returns the file text: a tab-separated header row, then one row per model-space object,
        /// each row prefixed with \r\n so there is no trailing line break. Each per-object list
        /// receives exactly one value per exported object, keeping index i aligned across the lists
        /// for the final loop.
        /// </summary>
        private string exportAreas(RhinoDoc doc, Rhino.DocObjects.RhinoObject[] rhobjs)
        {
            List<string> categories = new List<string>();
            List<string> headers = new List<string>();
            List<double> areas = new List<double>();
            List<string> roomNames = new List<string>();
            List<string> zs = new List<string>();
            List<string> buildings = new List<string>();
            List<string> phases = new List<string>();
            List<string> layers = new List<string>();
            List<string> filenames = new List<string>();

            headers.Clear();
            areas.Clear();

            // The unit name only labels the area column; the computed areas stay in model units.
            string unitName = doc.GetUnitSystemName(true, true, true, true);


            headers.Add("Program Category");
            headers.Add("Room Name");
            headers.Add("Area (" + unitName + ")");
            headers.Add("Elevation");
            headers.Add("Building");
            headers.Add("Phase");
            headers.Add("Filename");
            headers.Add("Layer");
            headers.Add("Date Updated");


            string str = "";
            for (int i = 0; i < headers.Count; i++)
            {
                str += headers[i];

                if (i < headers.Count - 1)
                {
                    str += "\t";
                }
            }


            // Objects on this model's own layers are tagged with the model name without its last
            // four characters, or with Untitled.tsv when the model has no name.
            var modelName = "Untitled.tsv";
            if (!string.IsNullOrEmpty(doc.Name))
            {
                modelName = Path.GetFileName(doc.Name).Remove(doc.Name.Length - 4);
            }

            

            // Get current UTC date and time
            DateTime now = DateTime.UtcNow;

            // Format it as an 8-digit integer (YYYYMMDD)
            string dateTimeString = now.Year.ToString("0000") + now.Month.ToString("00") + now.Day.ToString("00");


            for (int i = 0; i < rhobjs.Length; i++)
            {
                // Objects outside model space are skipped before any list gets an entry, which
                // preserves the alignment between the lists.
                var space = rhobjs[i].Attributes.Space;

                // don't export projected geo
                if (space != ActiveSpace.ModelSpace) continue;

				
                var layer = doc.Layers.FindIndex(rhobjs[i].Attributes.LayerIndex);

				// For a worksession reference layer, the serial number is mapped to the referenced
				// model's path, and only its bare file name, without extension, is kept.
				if (layer.IsReference)
				{
                    string referencedModelFilePath = doc.Worksession.ModelPathFromSerialNumber(layer.ReferenceModelSerialNumber);

                    // Extract just the filename without extension
                    string referencedModelFileName = System.IO.Path.GetFileName(referencedModelFilePath);

                    string properReferenceName = Path.GetFileNameWithoutExtension(referencedModelFileName);
                    filenames.Add(properReferenceName); // Store the actual filename in the list
                }
				else
				{
                    
					filenames.Add(modelName); // Store the actual filename in the list
				}


                string layerName = layer.Name;

                double areaZ = 0;


                // Only Brep and Hatch objects are measured; other types, or a null Compute result,
                // keep an area and elevation of 0.
                double areaM = 0;
                if (rhobjs[i].ObjectType == ObjectType.Brep)
                {
                    var inBrep = rhobjs[i].Geometry as Brep;

                    var mp = AreaMassProperties.Compute(inBrep);
                    areaZ = mp?.Centroid.Z ?? 0;
                    areaM = mp?.Area ?? 0;
                }
                else if (rhobjs[i].ObjectType == ObjectType.Hatch)
                {
                    var inHatch = (Hatch)rhobjs[i].Geometry;

                    var mp = AreaMassProperties.Compute(inHatch);
                    areaZ = mp?.Centroid.Z ?? 0;
                    areaM = mp?.Area ?? 0;
                }

                // A missing user-text key gives a null value, which adds nothing when the rows are
                // concatenated, so that cell stays blank.
                string categoryStr = rhobjs[i].Attributes.GetUserString("Program Category");
                string roomName = rhobjs[i].Attributes.GetUserString("Room Name");
                // Elevation is the Z of the area centroid rounded to a whole number, so 12.7
                // becomes 13, formatted with the current culture.
                string zStr = string.Format("{0:0}", areaZ);
                string buildingStr = rhobjs[i].Attributes.GetUserString("Building");
                string phaseStr = rhobjs[i].Attributes.GetUserString("Phase");

                categories.Add(categoryStr);
                roomNames.Add(roomName);
                areas.Add(areaM);
                zs.Add(zStr);
                buildings.Add(buildingStr);
                phases.Add(phaseStr);
                layers.Add(layerName);

            }
            for (int i = 0; i < categories.Count; i++)
            {
                str += "\r\n";
                str += categories[i];
                str += "\t";
                str += roomNames[i];
                str += "\t";
                // Area is written with the invariant culture, so the decimal separator is a period
                // regardless of regional settings.
                str += areas[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
                str += "\t";
                str += zs[i].ToString();
                str += "\t";
                str += buildings[i];
                str += "\t";
                str += phases[i];
                str += "\t";
                str += filenames[i];
                str += "\t";
                str += layers[i];
                str += "\t";
                str += dateTimeString;
            }
            return str;
        }
    }
}
