/*
 * Snaps nearby curve endpoints together and then joins the curves into new objects. The snap
 * distance and the delete-input choice are loaded from the command's settings, offered as prompts,
 * and saved back, so each run starts from the last values. Snapping runs inside an undo record and
 * compares every curve with all later ones, so its cost grows with the square of the curve count.
 * The joined results are added, the inputs are optionally deleted, and the new curves are left
 * selected.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corgi
{
    public class ForceJoin : Command
    {
        public ForceJoin()
        {
            Instance = this;
        }

        ///<summary>The only instance of the ForceJoin command.</summary>
        public static ForceJoin Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "ForceJoin"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The defaults of 1.0 and true apply only while nothing has been saved yet under these
            // keys.
            double snapDistance = Settings.GetDouble("ForceJoinSnapDistance", 1.0);
            bool deleteInput = Settings.GetBool("ForceJoinDeleteInput", true);

            // select curves
            ObjRef[] objRefs;
            var rc = RhinoGet.GetMultipleObjects("select curves", false, ObjectType.Curve, out objRefs);
            // Cancelling or picking nothing ends the command before any setting is saved.
            if (rc != Result.Success || objRefs == null || objRefs.Length < 1)
                return Result.Cancel;

            // select option - distance e.g. 0.1
            RhinoGet.GetNumber("distance", true, ref snapDistance, 0.0, double.MaxValue);
            // select option - delete input e.g. yes
            RhinoGet.GetBool("delete input", true, "no", "yes", ref deleteInput);

            // save for next time
            Settings.SetDouble("ForceJoinSnapDistance", snapDistance);
            Settings.SetBool("ForceJoinDeleteInput", deleteInput);

            doc.Views.RedrawEnabled = false;
            // The selected curves are gathered into one array; snapping edits the curves in this
            // array, and the same array is then joined.
            Curve[] toBeJoined = new Curve[objRefs.Length];
            for (int i = 0; i < objRefs.Length; i++)
            {
                toBeJoined[i] = objRefs[i].Curve();
            }
            {

                // progressively force ends of all curves to be coincident to the next curve
                // - O(n x n) time!!!!!
                var snapSquared = snapDistance * snapDistance;
                // The serial number returned here must be passed to EndUndoRecord below to close
                // the record.
                var us = doc.BeginUndoRecord("ForceJoin");
                for (int i = 0; i < toBeJoined.Length; i++)
                {
                    // snap start if we can

                    for (int ii = i + 1; ii < toBeJoined.Length; ii++)
                    {
                        // The start is re-read on every pass, so after one snap the later
                        // comparisons measure from the moved point, and when several later curves
                        // are in range the last match wins. Only curves with a higher index are
                        // targets, so the last curve in the array is never moved.
                        var start = toBeJoined[i].PointAtStart;
                        double dist = double.MaxValue;
                        dist = start.DistanceToSquared(toBeJoined[ii].PointAtStart);
                        // Squared distances avoid a square root: with a snap distance of 1.0,
                        // snapSquared is 1.0, so a gap of 0.5 gives 0.25 and snaps, while a gap of
                        // exactly 1.0 gives 1.0 and does not, because the test is strict.
                        if (dist < snapSquared)
                        {
                            toBeJoined[i].SetStartPoint(toBeJoined[ii].PointAtStart);
                            // continue skips the end test for this same curve ii, so a match with
                            // a later curve's start takes precedence over its end.
                            continue;
                        }

                        dist = start.DistanceToSquared(toBeJoined[ii].PointAtEnd);
                        if (dist < snapSquared)
                        {
                            toBeJoined[i].SetStartPoint(toBeJoined[ii].PointAtEnd);
                            continue;
                        }
                    }

                    for (int ii = i + 1; ii < toBeJoined.Length; ii++)
                    {
                        // Ends follow the same rules as starts and are handled only after this
                        // curve's start has been settled.
                        var end = toBeJoined[i].PointAtEnd;
                        double dist = double.MaxValue;
                        dist = end.DistanceToSquared(toBeJoined[ii].PointAtStart);
                        if (dist < snapSquared)
                        {
                            toBeJoined[i].SetEndPoint(toBeJoined[ii].PointAtStart);
                            continue;
                        }

                        dist = end.DistanceToSquared(toBeJoined[ii].PointAtEnd);
                        if (dist < snapSquared)
                        {
                            toBeJoined[i].SetEndPoint(toBeJoined[ii].PointAtEnd);
                            continue;
                        }
                    }
                }

                doc.EndUndoRecord(us);

            }
            // join 

            var joined = Curve.JoinCurves(toBeJoined);
            var newGuids = new List<Guid>();
            // Each joined result becomes a new document object, and its id is kept so all results
            // can be selected at the end.
            for (int i = 0; i < joined.Length; i++)
            {
                newGuids.Add(doc.Objects.AddCurve(joined[i]));
            }

            if (deleteInput)
            {
                for (int i = 0; i < objRefs.Length; i++)
                {
                    // Inputs are deleted quietly and regardless of object modes such as locking.
                    doc.Objects.Delete(objRefs[i], true, true);
                }
            }

            doc.Objects.Select(newGuids);

            //redraw
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
