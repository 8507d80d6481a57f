/*
 * Draws one straight line from each chosen point, with every line sharing one direction and one
 * length. RunCommand asks in order for the points, then a direction line, then a length, and it
 * stops at the first prompt that doesn't succeed. The direction is unitized and then scaled by the
 * length, so only its heading matters.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoCommands
{
    public class ExtrudePts : Command
    {
        /// <summary>
        /// Holds the most recently constructed command object: the constructor stores it and
        /// Instance returns it.
        /// </summary>
        static ExtrudePts _instance;
        public ExtrudePts()
        {
            _instance = this;
        }

        ///<summary>The only instance of the ExtrudePts command.</summary>
        public static ExtrudePts Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "ExtrudePts";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            GetObject go = new GetObject();
            go.SetCommandPrompt("Select points");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Point;
            go.SubObjectSelect = true;
            go.GroupSelect = true;
            // Asks for at least one point; a maximum of 0 means there is no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();
            Point3d[] sourcePts = new Point3d[go.ObjectCount];

            for (int i = 0; i < sourcePts.Length; i++)
            {
                sourcePts[i] = go.Object(i).Point().Location;

            }
            GetLine gl = new GetLine();
            // A zero-length line is accepted so it reaches the Z-axis fallback below instead of
            // failing the prompt.
            gl.AcceptZeroLengthLine = true;
            gl.FirstPointPrompt = "direction... press Enter for Z axis.";
            Line l;
            Result rs = gl.Get(out l);
            if (rs != Result.Success)
                return Result.Cancel;
            Vector3d direction = l.Direction;
            if (direction.Length == 0)
                direction = Vector3d.ZAxis;

            GetNumber gn = new GetNumber();
            gn.SetCommandPrompt("set length");
            // The second argument makes the limit strict, so the length must be greater than the
            // model tolerance.
            gn.SetLowerLimit(doc.ModelAbsoluteTolerance, true);
            if (gn.Get() != GetResult.Number)
            {
                return Result.Cancel;
            }
            double len = gn.Number();

            // Example: a direction of (3,4,0) with length 10 unitizes to (0.6,0.8,0) and scales to
            // (6,8,0), so each line runs from its point to point+(6,8,0).
            direction.Unitize();
            direction *= len;

            for (int i = 0; i < sourcePts.Length; i++)
            {
                // This constructor takes a start point and a span vector; the length check keeps a
                // degenerate line out of the document.
                Line line = new Line(sourcePts[i], direction);
                if (line.Length > 0)
                {
                    doc.Objects.AddLine(line);
                }

            }
            return Result.Success;
        }
    }
}
