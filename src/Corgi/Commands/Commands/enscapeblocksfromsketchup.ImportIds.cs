namespace RhinoCommands
{
	public partial class EnscapeBlocksFromSketchup
	{
		// { Enscape asset id, block definition name as SketchUp names the asset }
		// (example rows: put the ids of the assets the office uses here)
		string[,] importIds()
		{
			return new string[,]
			{
				{ "00000000-0000-0000-0000-00000000a001", "Enscape_Tree_Oak" },
				{ "00000000-0000-0000-0000-00000000a002", "Enscape_Person_Standing" },
			};
		}
	}
}
