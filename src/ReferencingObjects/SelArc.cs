/*
 * Selects every arc-shaped curve in the document. The enumerator settings admit visible, unlocked
 * curves, including reference objects, and each one is then tested with IsArc and selected
 * individually.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;
namespace Corgi
{
    public class SelArc : Command
    {
        public SelArc()
        {
            Instance = this;
        }

        public static SelArc Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "SelArc"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoObject[] rhinoObjects = null;

            ObjectEnumeratorSettings curveFilter = new ObjectEnumeratorSettings();
            curveFilter.ObjectTypeFilter = ObjectType.Curve;
            curveFilter.ReferenceObjects = true;
            curveFilter.HiddenObjects = false;
            curveFilter.VisibleFilter = true;
            curveFilter.LockedObjects = false;

            rhinoObjects = doc.Objects.FindByFilter(curveFilter);

            for (int i = 0; i < rhinoObjects.Length; i++)
            {
                // The type filter limits the results to curve objects, so the cast is expected to
                // yield a curve.
                Curve crv = rhinoObjects[i].Geometry as Curve;
                if (crv.IsArc())
                {
                    // Curves that are not arcs are left in whatever selection state they already
                    // had.
                    rhinoObjects[i].Select(true);
                }

            }

            return Result.Success;
        }
    }

}
