using System.IO;
using Rhino;
using Rhino.Collections;

namespace Corgi
{
    // Keeps the document's worksession file inside the model: Embed stores its bytes in Corgi's plug-in data
    // when the model is saved, OpenEmbedded writes them back beside the model and opens that worksession.
    public static class WorksessionEmbed
    {
        public const string EmbeddedKey = "Corgi.EmbeddedWorksession";

        private static ArchivableDictionary _embeddedDict = new ArchivableDictionary();

        public static ArchivableDictionary EmbeddedDict
        {
            get { return _embeddedDict; }
            set { _embeddedDict = value ?? new ArchivableDictionary(); }
        }

        public static bool Embed(RhinoDoc doc)
        {
            var worksessionPath = doc?.Worksession?.FileName;
            if (string.IsNullOrEmpty(worksessionPath) || !File.Exists(worksessionPath)) return false;

            EmbeddedDict.Set(EmbeddedKey, File.ReadAllBytes(worksessionPath));
            return true;
        }

        public static void OpenEmbedded(RhinoDoc doc)
        {
            if (doc == null || string.IsNullOrEmpty(doc.Path)) return;
            if (doc.Strings.GetValue("Corgi.HasEmbeddedWorksession") != "true") return;
            if (!EmbeddedDict.TryGetValue(EmbeddedKey, out var value) || !(value is byte[] bytes)) return;

            var worksessionPath = Path.ChangeExtension(doc.Path, ".rws");
            File.WriteAllBytes(worksessionPath, bytes);
            RhinoApp.RunScript("_-Worksession _Open \"" + worksessionPath + "\"", false);
        }
    }
}
