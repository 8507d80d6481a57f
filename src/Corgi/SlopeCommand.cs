using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Collections;

namespace Corgi
{
  public class SlopeCommand : Command
  {
    public SlopeCommand()
    {
      // Rhino only creates one instance of each command class defined in a
      // plug-in, so it is safe to store a refence in a static property.
      Instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static SlopeCommand Instance { get; private set; }

    ///<returns>The command name as it appears on the Rhino command line.</returns>
    public override string EnglishName => "Slope";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {

      RhinoApp.WriteLine("will calculate vertical slope by using start and end points", EnglishName);
      var go = new GetObject();
      go.SetCommandPrompt("select a curve");
      go.GeometryFilter = ObjectType.Curve;
      go.GroupSelect = false;
      go.SubObjectSelect = false;
      go.EnableClearObjectsOnEntry(false);
      go.DeselectAllBeforePostSelect = false;
      var rc = go.Get();
      if (rc != GetResult.Object)
        return Result.Cancel;

      RhinoObject curveObject = go.Object(0).Object();
      Curve cv;
      cv = (Curve)curveObject.Geometry;
      double height;
      // Positive when the end is higher than the start, so reversing the curve flips the sign of
      // the slope.
      height =   cv.PointAtEnd.Z - cv.PointAtStart.Z;
      double run;
      // Treats the arc length as the hypotenuse of a right triangle with the rise as one side. A
      // length of 5 and a rise of 3 give a run of 4.
      run = Math.Sqrt(Math.Pow(cv.GetLength(), 2) - Math.Pow(height, 2));
      double slope;
      // Run is zero only when the whole length is vertical rise, and dividing would give infinity.
      if (run == 0)
      {
        RhinoApp.WriteLine("zero length = error");
        return Result.Nothing;

      }
      slope = height / run;


      RhinoApp.WriteLine("Slope = " + slope.ToString());


      return Result.Success;
    }
  }
}
