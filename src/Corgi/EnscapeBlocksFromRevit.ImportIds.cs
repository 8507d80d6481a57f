    namespace RhinoCommands
    {
        public partial class EnscapeBlocksFromRevit
        {
            // { Enscape asset id, end of the definition name Revit exports, asset source }
            // (example rows: put the ids of the assets the office uses here)
            private string[,] importIds()
            {
                return new string[,]
                {
                    { "00000000-0000-0000-0000-00000000b001", "Tree_Oak", "REMOTE" },
                    { "00000000-0000-0000-0000-00000000b002", "Person_Standing", "REMOTE" },
                };
            }
        }
}
