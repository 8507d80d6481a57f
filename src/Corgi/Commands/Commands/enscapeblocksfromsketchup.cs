/*
 * Converts block definitions whose names appear in an import table into single meshes tagged with
 * Enscape asset user strings. RunCommand walks every instance definition and matches its name
 * against column 1 of the table; for the first matching row it meshes and merges the definition's
 * members. It then replaces the definition geometry with that mesh and deletes the old member
 * objects. Definitions with no members or with unconvertible members are reported and left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoCommands
{
	public partial class EnscapeBlocksFromSketchup : Command
	{
		static EnscapeBlocksFromSketchup _instance;
		public EnscapeBlocksFromSketchup()
		{
			_instance = this;
		}

		///<summary>The only instance of the EnscapeBlocksFromSketchup command.</summary>
		public static EnscapeBlocksFromSketchup Instance
		{
			get { return _instance; }
		}

		public override string EnglishName
		{
			get { return "EnscapeBlocksFromSketchup"; }
		}

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{

			string[,] importIdTable = importIds();
			string[] blockNames = names(importIdTable);
			// Factor from meters to the model's units, e.g. 1000 for a millimeter model; it is
			// written with invariant culture so the decimal separator is always a period.
			double modelScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

			var defs = RhinoDoc.ActiveDoc.InstanceDefinitions;
			for (int i = 0; i < defs.Count; i++)
			{
				string name = defs[i].Name;
				// Length/2 is the row count, assuming the table has exactly two columns (id,
				// name).
				for (int j = 0; j < importIdTable.Length/2; j++)
				{
					if (name == importIdTable[j,1])
					{
						RhinoObject[] objs = defs[i].GetObjects();
						string id = importIdTable[j, 0];
						string source = "REMOTE";
						string unitscale = modelScale.ToString(System.Globalization.CultureInfo.InvariantCulture);

						if (objs.Length == 0)
						{
							RhinoApp.WriteLine("skipped " + name + ": definition has no objects");
							continue;
						}	

						var meshingParams = MeshingParameters.FastRenderMesh;
						var mesh = new Mesh();
						bool success = false;

						
						// The first member's type picks the branch, and each branch also accepts
						// members of the other type, so at most one branch runs.
						if (objs[0].Geometry.ObjectType == ObjectType.Brep)
						{
							// convert breps to meshes
							success = true;
							for (int k = 0; k < objs.Length; k++)
							{
								var brep = objs[k].Geometry as Brep;
								// A null result from brep meshing counts as failure, just like a
								// member that is neither brep nor mesh.
								Mesh[] meshes = brep != null ? Rhino.Geometry.Mesh.CreateFromBrep(brep, meshingParams) : objs[k].Geometry is Mesh om ? new[] { om } : null;
								if (meshes == null)
								{
									success = false; // a member that is neither a brep nor a mesh, or cannot be meshed
									break;
								}
								foreach (Mesh m in meshes)
									mesh.Append(m);
							}
						}
						if (objs[0].Geometry.ObjectType == ObjectType.Mesh)
						{
							// n-gon / poly mesh 
							success = true;
							for (int k = 0; k < objs.Length; k++)
							{
								var m = objs[k].Geometry as Mesh;
								Mesh[] meshes = m != null ? new[] { m } : objs[k].Geometry is Brep ob ? Rhino.Geometry.Mesh.CreateFromBrep(ob, meshingParams) : null;
								if (meshes == null)
								{
									success = false; // a member that is neither a brep nor a mesh, or cannot be meshed
									break;
								}
								foreach (Mesh part in meshes)
									mesh.Append(part);
							}
						}		

						// Still false when the first member was neither brep nor mesh, or when any
						// member failed.
						if(!success)
						{
							RhinoApp.WriteLine("skipped " + name + ": definition is not brep or mesh based");
							continue;
						}

						mesh.SetUserString("Enscape.Asset.Id", id);
						mesh.SetUserString("Enscape.Asset.Source", source);
						mesh.SetUserString("Enscape.Asset.UnitScale", unitscale);
						
						// replace
						List<GeometryBase> newObjs = new List<GeometryBase>();
						List<ObjectAttributes> newAttrs = new List<ObjectAttributes>();
						newObjs.Add(mesh);
						// The merged mesh takes the first member's attributes.
						newAttrs.Add(objs[0].Attributes);

						// update and delete
						defs.ModifyGeometry(defs[i].Index, newObjs, newAttrs);
						for (int k = 0; k < objs.Length; k++)
						{
							doc.Objects.Delete(objs[k]);
						}


						RhinoApp.WriteLine("updated " + name);
						// Stops at the first matching row, so later rows with the same name are
						// ignored.
						break;

					}
				}
			}
			// Returns Success even when every definition was skipped.
			return Result.Success;
		}

		// utils

		double getScale(Transform xForm)
		{
			double scale = 1;
			Vector3d vec1 = new Vector3d(xForm.M00, xForm.M10, xForm.M20);
			Vector3d vec2 = new Vector3d(xForm.M01, xForm.M11, xForm.M21);
			Vector3d vec3 = new Vector3d(xForm.M02, xForm.M12, xForm.M22);
			// Sums the lengths of the three basis columns, so a uniform scale of 2 gives 6, not 2.
			scale = vec1.Length + vec2.Length + vec3.Length;
			return scale;
		}

	    string[] names(string[,] importIds)
		{
			// Copies column 1 (the names) of each row.
			string[] names = new string[importIds.Length / 2];
			for (int i = 0; i < names.Length; i++)
			{
				names[i] = importIds[i, 1];
			}
			return names;
		}
		
	}
}
