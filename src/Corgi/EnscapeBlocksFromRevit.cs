/*
 * Each block definition whose name contains "Enscape AssetDefinition" has its member geometry
 * merged into one mesh. The mesh is tagged with an asset id, source and unit scale from the string
 * table returned by importIds, and then replaces the definition's geometry, after which the
 * original member objects are deleted. Each table row reads as id in column 0, matched name in
 * column 1 and source in column 2. Definitions with no objects, or whose members cannot all be
 * turned into meshes, are only reported on the command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.PlugIns;
using Rhino.DocObjects.Tables;
using Rhino.Collections;
using Rhino.Render;
using Rhino.Display;

    namespace RhinoCommands
    {
        public partial class EnscapeBlocksFromRevit : Command
        {
            private static EnscapeBlocksFromRevit _instance;
            public EnscapeBlocksFromRevit()
            {
                // Each construction overwrites the static field, so Instance returns the most
                // recently constructed command.
                _instance = this;
            }

            ///<summary>Gets the only instance of the EnscapeBlocksFromRevit command.</summary>
            public static EnscapeBlocksFromRevit Instance
            {
                get { return _instance; }
            }

            public override string EnglishName
            {
                get { return "EnscapeBlocksFromRevit"; }
            }

            protected override Result RunCommand(RhinoDoc doc, RunMode mode)
            {
                // Loops below divide Ids.Length by 3 to get the row count, so the table is
                // expected to have exactly three columns.
                string[,] Ids = importIds();
                string[] names1 = names(Ids);

                // Factor from meters to the model's units; a model in millimeters gives 1000.
                double docScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                InstanceDefinitionTable instanceDefinitions = RhinoDoc.ActiveDoc.InstanceDefinitions;
                for (int i = 0; i < instanceDefinitions.Count; i++)
                {
                    if (instanceDefinitions[i].Name == null)
                        continue;
                    String name = instanceDefinitions[i].Name;
                
                    if (name.Contains("Enscape AssetDefinition") == false)
                    {
                        continue;
                    }

                    
                    // These are the objects that make up the definition; they are deleted once the
                    // definition holds the merged mesh.
                    RhinoObject[] inst = instanceDefinitions[i].GetObjects();

                    if (inst.Length == 0)
                    {
                        RhinoApp.WriteLine("skipped " + name + ": definition has no objects");
                        continue;
                    }

                    MeshingParameters mp = MeshingParameters.FastRenderMesh;
                    Mesh m = new Mesh();

                    // Stays false unless the first member is a brep or a mesh, so definitions
                    // starting with, say, a curve are skipped.
                    bool isConvertable = false;


                    //Brep
                    if (inst[0].Geometry.ObjectType == Rhino.DocObjects.ObjectType.Brep)
                    {
                        // The first member's type picks the branch, but later members may be breps
                        // or meshes; every part is appended into the single mesh m.
                        isConvertable = true;
                        for (int k = 0; k < inst.Length; k++)
                        {
                            Brep b = inst[k].Geometry as Brep;
                            // A null result from CreateFromBrep counts as a failure; m may already
                            // hold earlier parts, but it is not used once isConvertable is false.
                            Mesh[] ms = b != null ? Mesh.CreateFromBrep(b, mp) : inst[k].Geometry is Mesh im ? new[] { im } : null;
                            if (ms == null)
                            {
                                isConvertable = false; // a member that is neither a brep nor a mesh, or cannot be meshed
                                break;
                            }
                            foreach (Mesh part in ms)
                                m.Append(part);
                        }
                    }

                    //Mesh
                    if (inst[0].Geometry.ObjectType == Rhino.DocObjects.ObjectType.Mesh)
                    {
                        // Both branches test inst[0], which has only one type, so at most one
                        // branch runs.
                        isConvertable = true;
                        for (int k = 0; k < inst.Length; k++)
                        {
                            Mesh b = inst[k].Geometry as Mesh;
                            Mesh[] ms = b != null ? new[] { b } : inst[k].Geometry is Brep br ? Mesh.CreateFromBrep(br, mp) : null;
                            if (ms == null)
                            {
                                isConvertable = false; // a member that is neither a brep nor a mesh, or cannot be meshed
                                break;
                            }
                            foreach (Mesh part in ms)
                                m.Append(part);
                        }
                    }


                    if (!isConvertable)
                    {
                        RhinoApp.WriteLine("skipped " + name + ": definition is not brep or mesh based");
                    }
                    else
                    {
                        // Rows are tried in order and the first row whose name is a suffix wins,
                        // so a row "Chair" also matches a definition ending in "Armchair".
                        for (int j = 0; j < Ids.Length / 3; j++)
                        {
                            if (name.EndsWith(Ids[j, 1]) == true) //the definition name only has to end with the asset name to receive the user text
                            {
                                String IdToSet = Ids[j, 0];
                                String SourceToSet = Ids[j, 2];
                                // Invariant culture writes the number with a decimal point
                                // whatever the user's locale.
                                String docScaleToSet = docScale.ToString(CultureInfo.InvariantCulture);


                                
                                // The tags are stored on the mesh geometry itself, so they go into
                                // the definition with it.
                                m.SetUserString("Enscape.Asset.Id", IdToSet);
                                m.SetUserString("Enscape.Asset.Source", SourceToSet);
                                m.SetUserString("Enscape.Asset.UnitScale", docScaleToSet); //scale from meters to the model's unit system


                                List<GeometryBase> Geo = new List<GeometryBase>();
                                List<ObjectAttributes> Attr = new List<ObjectAttributes>();

                                Geo.Add(m);
                                // The merged mesh takes the first member's attributes for the
                                // whole definition.
                                Attr.Add(inst[0].Attributes);


                                //Set Geometry
                                instanceDefinitions.ModifyGeometry(instanceDefinitions[i].Index, Geo, Attr);


                                //Delete the objects that made up the definition
                                for (int k = 0; k < inst.Length; k++)
                                {
                                    // The originals are removed only after the definition's
                                    // geometry has been replaced.
                                    doc.Objects.Delete(inst[k]);
                                }

                                RhinoApp.WriteLine("updated " + name);
                                // Stops at the first matching row, so the objects are deleted only
                                // once and no later row overwrites the tags.
                                break;
                            }

                        }


                    }
                }
                    
                    // Success is returned even when every definition was skipped.
                    return Result.Success;
            }

           /// <summary>
           /// Adds the lengths of the three columns of the upper 3x3 block; a uniform scale of 2
           /// with no rotation gives 2 + 2 + 2 = 6.
           /// </summary>
           private double getScale(Transform xForm)
            {
                double scale = 1.0;
                //get x,y,z

                Vector3d x = new Vector3d(xForm.M00, xForm.M10, xForm.M20);
                Vector3d y = new Vector3d(xForm.M01, xForm.M11, xForm.M21);
                Vector3d z = new Vector3d(xForm.M02, xForm.M12, xForm.M22);


                scale = x.Length + y.Length + z.Length;
                return scale;
    
            }

           

            /// <summary>
            /// Copies column 1 of each row, using Length / 3 as the row count.
            /// </summary>
            private string[] names(string[,] importIds)
            {

                String[] names = new String[importIds.Length / 3];
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = importIds[i, 1];
                }

                return names;

            }
        }
}
