/*
 * Opens the worksession embedded in the document, but only when the document string
 * Corgi.HasEmbeddedWorksession is exactly "true". Otherwise it reports that none exists and
 * returns Nothing.
 */
using Rhino;
using Rhino.Commands;

namespace Corgi
{
    [CommandStyle(Style.ScriptRunner)]
    public class OpenEmbeddedWorksession : Command
    {
        public OpenEmbeddedWorksession()
        {
            Instance = this;
        }

        public static OpenEmbeddedWorksession Instance { get; private set; }

        public override string EnglishName => "OpenEmbeddedWorksession";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string flag = doc.Strings.GetValue("Corgi.HasEmbeddedWorksession");
            if (flag != "true")
            {
                RhinoApp.WriteLine("No embedded worksession found in this document.");
                return Result.Nothing;
            }

            WorksessionEmbed.OpenEmbedded(doc);
            return Result.Success;
        }
    }
}
