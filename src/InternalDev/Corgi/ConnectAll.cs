/*
 * Draws lines between two picked sets of point objects and puts them all in one new group. The
 * user picks the first set, where a toggle selects the connection method, and then the second set.
 * The locations from each set are copied into arrays before any lines are built. The toggle
 * chooses between every pair, which gives n×m lines, and one line from each first-set point to its
 * nearest second-set point, which gives n lines.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Corgi
{
    public class ConnectAll : Command
    {
        public ConnectAll()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of the ConnectAll command.</summary>
        public static ConnectAll Instance { get; private set; }

        public override string EnglishName { get { return "ConnectAll"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Select first group of points.");

            // With the initial value true the toggle shows "ConnectAll". True means every pair is
            // joined, false means nearest only.
            OptionToggle connectMethod = new OptionToggle(true, "Nearest", "ConnectAll");

            GetObject groupOnePoints = new GetObject();
            groupOnePoints.SetCommandPrompt("Select first points");
            groupOnePoints.GeometryFilter = ObjectType.Point;
            groupOnePoints.GroupSelect = true;
            groupOnePoints.AddOptionToggle("ConnectMethod", ref connectMethod);
            // GetMultiple returns Option each time the toggle is clicked, so the loop asks again
            // until points are picked or the prompt is cancelled.
            while (groupOnePoints.GetMultiple(1, 0) == GetResult.Option) { }

            if (groupOnePoints.CommandResult() != Result.Success)
                return groupOnePoints.CommandResult();

            Point3d[] groupOnePointsLoc = new Point3d[groupOnePoints.ObjectCount];
            for (int i = 0; i < groupOnePointsLoc.Length; i++)
            {
                groupOnePointsLoc[i] = groupOnePoints.Object(i).Point().Location;
            }

            // Deselecting here keeps the first set from being picked up again as the second set.
            doc.Objects.UnselectAll();

            GetObject groupTwoPoints = new GetObject();
            groupTwoPoints.SetCommandPrompt("Select next points");
            groupTwoPoints.GeometryFilter = ObjectType.Point;
            groupTwoPoints.GroupSelect = true;
            // This second prompt has no option, so the method is fixed by the choice made at the
            // first prompt.
            groupTwoPoints.GetMultiple(1, 0);

            if (groupTwoPoints.CommandResult() != Result.Success)
                return groupTwoPoints.CommandResult();

            Point3d[] groupTwoPointsLoc = new Point3d[groupTwoPoints.ObjectCount];
            for (int i = 0; i < groupTwoPointsLoc.Length; i++)
            {
                groupTwoPointsLoc[i] = groupTwoPoints.Object(i).Point().Location;
            }

            doc.Objects.UnselectAll();

            List<Line> allLines = new List<Line>();

            if (connectMethod.CurrentValue)
            {
                // Every pairing, for example 3 and 5 points give 15 lines.
                for (int i = 0; i < groupOnePointsLoc.Length; i++)
                {
                    for (int j = 0; j < groupTwoPointsLoc.Length; j++)
                    {
                        Line line = new Line(groupOnePointsLoc[i], groupTwoPointsLoc[j]);
                        allLines.Add(line);
                    }
                }
            }
            else
            {
                for(int i = 0; i < groupOnePointsLoc.Length; i++)
                {
                    // Squared distance gives the same nearest point as true distance without a
                    // square root. The strict < keeps the first of several equally near points.
                    double minDist = double.MaxValue;
                    int nearestIndex = 0;
                    for(int j=0;j<groupTwoPointsLoc.Length; j++)
                    {
                        double dist = groupOnePointsLoc[i].DistanceToSquared(groupTwoPointsLoc[j]);
                        if(dist < minDist)
                        {
                            minDist = dist;
                            nearestIndex = j;
                        }
                    }
                    Line line = new Line(groupOnePointsLoc[i], groupTwoPointsLoc[nearestIndex]);
                    allLines.Add(line);
                }
            }

            // All lines share one new group, so they can be selected as a unit.
            int groupIndex = doc.Groups.Add();
            ObjectAttributes attributes = new ObjectAttributes();
            attributes.AddToGroup(groupIndex);

            for (int i = 0; i < allLines.Count; i++)
            {
                doc.Objects.AddLine(allLines[i],attributes);
            }
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
