using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Collections;
using Rhino.FileIO;

namespace Corgi
{
  /// <summary>
  /// Takes no input and always returns Success.
  /// </summary>
  public class syncExamineFile : Command
  {
    public syncExamineFile()
    {
      // Rhino only creates one instance of each command class defined in a
      // plug-in, so it is safe to store a refence in a static property.
      Instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static syncExamineFile Instance { get; private set; }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "syncExamineFile";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Only the document's path is passed, together with a new TextLog. The returned text goes to
      // the command line.
      RhinoApp.WriteLine(SyncHash.DumpHeader(doc.Path, new TextLog()));
      return Result.Success;
    }

  }
}
