using Rhino;
using Rhino.DocObjects;

namespace Corgi
{
    /// <summary>Builds the geometry a source object is displayed as in place of itself.</summary>
    internal interface IDerivedDisplayProvider
    {
        string TypeName { get; }

        string MetadataPrefix { get; }

        bool TryBuild(RhinoDoc doc, RhinoObject source, out DerivedDisplayResult result);
    }
}
