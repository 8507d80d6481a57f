/*
 * Defines a selection command whose per-object test accepts only annotation objects that carry a
 * non-empty "hatchID" user string. RunCommand itself does nothing and reports success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace RhinoCommands
{
    public class SelTag : SelCommand
    {
        static SelTag _instance;
        public SelTag()
        {
            _instance = this;
        }

        ///<summary>The only instance of the SelTag command.</summary>
        public static SelTag Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "SelTag";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Result.Success;
        }
        /// <summary>
        /// Returns true only for annotations whose hatchID is neither null nor empty; every other
        /// object type returns false.
        /// </summary>
        protected override bool SelFilter(RhinoObject rhObj)
        {
            if (rhObj.ObjectType == ObjectType.Annotation)
            {
                var hatchID = rhObj.Attributes.GetUserString("hatchID");
                return (hatchID != null && hatchID != "");
            }
            return false;
        }
    }
}
