/*
 * Refreshes linked block definitions whose source file no longer matches the copy in the document,
 * then prints a summary. The table is copied to a list first, and each definition's archive status
 * picks its action. Newer or Older ones are refreshed and counted, missing or unreadable ones are
 * only reported, and non-linked ones are counted as skipped.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using System.Collections.Generic;

namespace RhinoCommands
{
    public class UpdateLinkedBlocks : Command
    {
        static UpdateLinkedBlocks _instance;
        public UpdateLinkedBlocks()
        {
            _instance = this;
        }

        ///<summary>The only instance of the UpdateLinkedBlocks command.</summary>
        public static UpdateLinkedBlocks Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "UpdateLinkedBlocks"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var defTable = doc.InstanceDefinitions;
            int count = 0;
            int skipped = 0;

            // Copy the contents of the table to avoid
            // "collection was modified" exceptions.
            var items = new List<InstanceDefinition>();
            foreach (var i in defTable)
                items.Add(i);

            // Now go through and refresh any linked blocks
            foreach (var idef in items)
            {
                var file_status = idef.ArchiveFileStatus;
                switch (file_status)
                {
                    // Skipped holds non-linked definitions, which the summary subtracts from the
                    // total. Any status with no case here does nothing and is counted in neither
                    // tally.
                    case ArchiveFileStatus.NotAnArchive: skipped++; break;
                    case ArchiveFileStatus.Newer:
                    case ArchiveFileStatus.Older:
                        RhinoApp.WriteLine("Updating " + idef.Name.ToString());
                        count++;
                        defTable.RefreshLinkedBlock(idef);
                        break;
                    case ArchiveFileStatus.NotFound: RhinoApp.WriteLine("Linked file for " + idef.Name.ToString() + " not found."); break;
                    case ArchiveFileStatus.NotReadable: RhinoApp.WriteLine("Linked file for " + idef.Name.ToString() + " not readable."); break;
                }
            }

            // Linked count is the table size minus the skipped ones; for example 10 definitions
            // with 3 not linked prints 7 linked blocks.
            RhinoApp.WriteLine(string.Format("File has {0} linked block(s), {1} updated", defTable.Count - skipped, count));

            // Success is returned even when some linked files were missing or unreadable.
            return Result.Success;
        }
    }
}
