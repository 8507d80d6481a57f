/*
 * Writes a tab-separated area schedule for the surfaces, hatches, meshes, extrusions and SubDs in
 * one or more .3dm files. RunCommand builds the header row once from the active document. It then
 * opens each chosen file headless, or reuses the active document when the path matches. For each
 * file it appends one row per model-space object from areaToTSV. Areas and elevations are
 * converted into the active document's units. The text is saved beside the active document, or
 * beside the first chosen file when the active document has no path.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;

namespace Corgi
{
    public class AreaScheduleFromFiles : Command
    {
        public AreaScheduleFromFiles()
        {
            Instance = this;
        }
        ///<summary>The only instance of the AreaScheduleFromFiles command.</summary>
        public static AreaScheduleFromFiles Instance { get; private set; }

        public override string EnglishName { get { return "AreaScheduleFromFiles"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The active document's unit system is the target for every file. Files in other units
            // are rescaled to it in areaToTSV.
            UnitSystem modelUnitSystem = doc.ModelUnitSystem;

            string totalTSV = "";

            // Starts with the header row. Each data row that follows begins with a newline, so the
            // file ends without one.
            totalTSV += headersToTSV(doc);


            // get files to process
            string[] filesToProcess;
            // A scripted run skips the file dialog and schedules only the active document.
            if (mode == RunMode.Scripted)
            {
                // scripting environment — just current doc
                filesToProcess = new[] { doc.Path };
            }
            else
            {
                // 1) get list of 3dm's and gather objects
                Rhino.UI.OpenFileDialog ofd = new Rhino.UI.OpenFileDialog();
                ofd.MultiSelect = true;
                ofd.Title = "Select Files to Calc Hatch Areas";
                ofd.Filter = "Rhino Files|*.3dm";
                bool rc = ofd.ShowOpenDialog();
                if (rc)
                    filesToProcess = ofd.FileNames;
                else
                    return Result.Cancel;
            }

            // process each file in filesToProcess
            for (int i = 0; i < filesToProcess.Length; i++)
            {
                RhinoDoc crhd;
                bool headlessOpened;
                // Paths are compared as exact strings. A match reuses the open document, which
                // must never be disposed here.
                if (filesToProcess[i] == doc.Path)
                {
                    crhd = doc;
                    headlessOpened = false;
                }
                else
                {
                    crhd = Rhino.RhinoDoc.OpenHeadless(filesToProcess[i]);
                    // Only documents opened here are marked for disposal. A file that fails to
                    // open is reported and left out of the schedule.
                    headlessOpened = (crhd != null);
                    if (crhd == null)
                    {
                        Rhino.RhinoApp.WriteLine("AreaScheduleFromFiles: could not open " + filesToProcess[i] + " — skipped.");
                        continue;
                    }
                }

                RhinoObject[] objs = null;
                LayerTable rhLayers = crhd.Layers;
                ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();
                // Object types that areaToTSV has no case for would still produce a row, with area
                // 0.
                settings.ObjectTypeFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.Hatch | ObjectType.Mesh | ObjectType.Extrusion | Rhino.DocObjects.ObjectType.SubD;
                // Reference (worksession), hidden and locked objects are included. Turning off the
                // visibility filter keeps objects on hidden layers or otherwise not shown.
                settings.ReferenceObjects = true;
                settings.HiddenObjects = true;
                settings.VisibleFilter = false;
                settings.LockedObjects = true;
                try
                {
                    objs = crhd.Objects.FindByFilter(settings);
                    totalTSV += areaToTSV(crhd, objs, modelUnitSystem);
                }
                finally
                {
                    if (headlessOpened)
                        crhd.Dispose();
                }
            }

            // save tsv file
            string fName = doc.Path;
            // The output is named after the active document, or the first chosen file when the
            // active document has no path. An empty name aborts before any file is written.
            if (fName == null) fName = filesToProcess[0];
            if (string.IsNullOrEmpty(fName))
            {
                Rhino.RhinoApp.WriteLine("AreaScheduleFromFiles: save the document before exporting.");
                return Result.Failure;
            }
            // For example, "Plan.3dm" becomes "Plan.tsv". WriteAllText overwrites an existing file
            // of that name.
            fName = System.IO.Path.ChangeExtension(fName, ".tsv");
            File.WriteAllText(fName, totalTSV);
            Rhino.RhinoApp.WriteLine("file saved at " + fName);

            return Rhino.Commands.Result.Success;
        }



        /// <summary>
        /// Builds the single header row. Its 12 columns must stay in the same order as the fields
        /// areaToTSV writes per row. The area unit comes from the document passed in, which
        /// RunCommand gives as the active one.
        /// </summary>
        private string headersToTSV(RhinoDoc doc)
        {
            string tsv = "";
            string docUnitName = doc.GetUnitSystemName(true, true, true, true); //docUnitName = m, cm, mm, ft, 'ft and in'...

            List<string> headers = new List<string>();
            headers.Clear();
            headers.Add("Area (" + docUnitName + ")");
            headers.Add("Layer Name");
            headers.Add("Layer Parent 1");
            headers.Add("Layer Parent 2");
            headers.Add("Layer Parent 3");
            headers.Add("Room Name");
            headers.Add("Building");
            headers.Add("Phase");
            headers.Add("Elevation");
            headers.Add("Filename");
            headers.Add("Date Updated");
            headers.Add("Object Type");

            // Joins the headers with tabs, leaving no tab after the last one.
            for (int i = 0; i < headers.Count; i++)
            {
                tsv += headers[i]; // add the attribute name,
                if (i < headers.Count - 1) //  exept on the last int add tab
                {
                    tsv += '\t';
                }
            }

            return tsv;
        }


        /// <summary>
        /// Reads one document's objects into parallel lists, one entry per model-space object. It
        /// then writes them as newline-prefixed, tab-separated rows. Objects in page (layout) space
        /// are skipped. docUnit is the unit system every area and elevation is converted into.
        /// </summary>
        private string areaToTSV(RhinoDoc doc, RhinoObject[] rhobjs, UnitSystem docUnit)
        {
            List<double> areasList = new List<double>(); //areas
            List<string> layerList = new List<string>(); //layer
            List<string> layerPL1 = new List<string>(); //layer level 1
            List<string> layerPL2 = new List<string>(); //layer level 2
            List<string> layerPL3 = new List<string>(); //layer level 3
            List<string> tsvListProgramCategory = new List<string>(); //"Program Category";
            List<string> namesList = new List<string>(); //room Name
            List<string> elevations = new List<string>(); //elevation
            List<string> buildingList = new List<string>(); // "Building";
            List<string> phaseList = new List<string>(); //"Phase";
            List<double> heights = new List<double>(); //"Height";
            List<string> sourceFiles = new List<string>(); //file name source
            List<string> objectType = new List<string>(); // object type
            tsvListProgramCategory.Clear();
            areasList.Clear();

            string tsv = "";

            string fileName = "Untitled.tsv";
            if (!string.IsNullOrEmpty(doc.Name))
            {
                // Drops the last four characters of the document name, for example "Plan.3dm"
                // becomes "Plan". It becomes the Filename column for objects not on reference
                // layers.
                fileName = System.IO.Path.GetFileName(doc.Name).Remove(doc.Name.Length - 4);
            }

            // Get current date
            DateTime now = DateTime.Now;
            // Every row in one run carries the same date stamp: eight digits, year then month then
            // day, zero padded.
            string dateToday = now.Year.ToString("0000") + now.Month.ToString("00") + now.Day.ToString("00");

            for (int i = 0; i < rhobjs.Length; i++)
            {
                if (rhobjs[i].Attributes.Space == ActiveSpace.ModelSpace)
                {
                    Layer layer = doc.Layers.FindIndex(rhobjs[i].Attributes.LayerIndex);

                    string sourceFile;
                    // Objects on a reference layer report the file they come from in the
                    // worksession. They fall back to this document's name when that path is empty.
                    if (layer.IsReference)
                    {
                        string refPath = doc.Worksession.ModelPathFromSerialNumber(layer.ReferenceModelSerialNumber);
                        string refFileName = string.IsNullOrEmpty(refPath) ? fileName : System.IO.Path.GetFileNameWithoutExtension(refPath);
                        sourceFiles.Add(refFileName);
                    }
                    else
                    {
                        sourceFiles.Add(fileName);
                    }

                    // Layer hierarchy: walk up the parent chain, at most three levels.
                    // Level 1 = immediate parent, 2 = grandparent, 3 = great-grandparent.
                    // Levels beyond the chain depth stay empty.
                    var layerTable = doc.Layers;
                    string lev1 = "";
                    string lev2 = "";
                    string lev3 = "";
                    {
                        // The walk stops at the first layer with no parent, so a top-level layer
                        // leaves all three parent columns empty.
                        var parent1 = layerTable.FindId(layer.ParentLayerId);
                        if (parent1 != null)
                        {
                            lev1 = parent1.Name;
                            var parent2 = layerTable.FindId(parent1.ParentLayerId);
                            if (parent2 != null)
                            {
                                lev2 = parent2.Name;
                                var parent3 = layerTable.FindId(parent2.ParentLayerId);
                                if (parent3 != null)
                                    lev3 = parent3.Name;
                            }
                        }
                    }

                    // Convert from the source model's units to the active document's units.
                    double scale = RhinoMath.UnitScale(doc.ModelUnitSystem, docUnit);

                    // Both values stay 0 when the object type has no case below or the mass
                    // properties cannot be computed. Such objects still get a row.
                    double hatchArea = 0;
                    double objCen = 0;

                    switch (rhobjs[i].ObjectType){
                        case ObjectType.Curve:
                            break;

                        case ObjectType.Hatch:
                            var hatchMP = AreaMassProperties.Compute((Hatch)rhobjs[i].Geometry);
                            if (hatchMP == null) break; // no area to compute
                            hatchArea = hatchMP.Area * scale * scale;
                            objCen = hatchMP.Centroid.Z * scale;
                            break;

                        case ObjectType.Brep: //16 brep w/trims
                            var brepMP = AreaMassProperties.Compute((Brep)rhobjs[i].Geometry);
                            if (brepMP == null) break;
                            hatchArea = brepMP.Area * scale * scale;
                            objCen = brepMP.Centroid.Z * scale;
                            break;

                        case ObjectType.SubD: //262144
                            // A SubD is turned into a Brep first, and its area is measured on that
                            // Brep.
                            var subdMP = AreaMassProperties.Compute(((SubD)rhobjs[i].Geometry).ToBrep());
                            if (subdMP == null) break;
                            hatchArea = subdMP.Area * scale * scale;
                            objCen = subdMP.Centroid.Z * scale;
                            break;

                        case ObjectType.Extrusion: //1073741824
                            var extruMP = AreaMassProperties.Compute((Extrusion)rhobjs[i].Geometry);
                            if (extruMP == null) break;
                            hatchArea = extruMP.Area * scale * scale;
                            objCen = extruMP.Centroid.Z * scale;
                            break;

                        case ObjectType.Surface: //8
                            var surfaceMP = AreaMassProperties.Compute((Rhino.Geometry.Surface)rhobjs[i].Geometry);
                            if (surfaceMP == null) break;
                            hatchArea = surfaceMP.Area*scale*scale;
                            objCen = surfaceMP.Centroid.Z*scale;
                            break;
                        case ObjectType.Mesh: //32
                            var meshMP = AreaMassProperties.Compute((Mesh)rhobjs[i].Geometry);
                            if (meshMP == null) break;
                            hatchArea = meshMP.Area * scale * scale;
                            objCen = meshMP.Centroid.Z * scale;
                            break;
                    }


                    string name = " ";
                    if (rhobjs[i].Name != null)
                    {
                        name = rhobjs[i].Name;
                    }

                    // GetUserString may give null for a missing key. Concatenating null into the
                    // row leaves that column empty.
                    string tsvProgramCategory = rhobjs[i].Attributes.GetUserString("Program Category");
                    string tsvRefName = rhobjs[i].Name;
                    // The centroid height is rounded to a whole number in docUnit, for example 3.6
                    // becomes "4".
                    string elevation = String.Format("{0:0}", objCen);
                    string tsvBuilding = rhobjs[i].Attributes.GetUserString("Building");
                    string tsvPhase = rhobjs[i].Attributes.GetUserString("Phase");

                    // Get file name and object type
                    string objType = rhobjs[i].ObjectType.ToString();

                    // add all values to the tsv ---------------------------------------------
                    areasList.Add(hatchArea);
                    layerList.Add(layer.Name); // maps to new field names
                    layerPL1.Add(lev1); //parent layer
                    layerPL2.Add(lev2); //grandparent layer
                    layerPL3.Add(lev3); //great-grandparent layer
                    namesList.Add(tsvRefName);
                    elevations.Add(elevation);
                    buildingList.Add(tsvBuilding);
                    phaseList.Add(tsvPhase);
                    tsvListProgramCategory.Add(tsvProgramCategory);
                    objectType.Add(objType);
                }
            }

            // Rows are counted from the program-category list, which has the same length as every
            // list written here. The column order matches headersToTSV.
            for (int i = 0; i < tsvListProgramCategory.Count; i++)
            {
                // first instance to add
                tsv += System.Environment.NewLine;
                // the actual value
                tsv += areasList[i].ToString(System.Globalization.CultureInfo.InvariantCulture); // get the area
                tsv += '\t';
                // try and add the Layer field to determine the Program.
                tsv += layerList[i];
                tsv += '\t';
                // parent layer (nullable)
                tsv += layerPL1[i];
                tsv += '\t';
                tsv += layerPL2[i];
                tsv += '\t';
                tsv += layerPL3[i];
                tsv += '\t';
                tsv += namesList[i];
                tsv += '\t';
                tsv += buildingList[i];
                tsv += '\t';
                tsv += phaseList[i];
                tsv += '\t';
                tsv += elevations[i].ToString();
                tsv += '\t';
                tsv += sourceFiles[i];
                tsv += '\t';
                // Add export date
                tsv += dateToday;
                tsv += '\t';
                // object type: Surface, Hatch, Brep, Mesh, ...
                tsv += objectType[i];
            }

            return tsv;
        }
    }
}
