/*
 * Holds a fixed list with one derived-display provider, the insulation provider, and owns a single
 * display conduit that Start creates and Stop shuts down. DerivedDisplayResult carries the
 * geometry derived for one source object together with a precomputed bounding box.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Corgi
{
    internal sealed class DerivedDisplayResult
    {
        internal DerivedDisplayResult(Guid sourceId, string typeName, IReadOnlyList<GeometryBase> geometry)
        {
            SourceId = sourceId;
            TypeName = typeName;
            Geometry = geometry;
            var bbox = BoundingBox.Empty;
            // The box is the union of every piece's tight box; an empty list leaves
            // BoundingBox.Empty.
            foreach (var g in geometry) bbox.Union(g.GetBoundingBox(true));
            BoundingBox = bbox;
        }

        internal Guid SourceId { get; }

        internal string TypeName { get; }

        internal IReadOnlyList<GeometryBase> Geometry { get; }

        internal BoundingBox BoundingBox { get; }
    }

    internal static class DerivedDisplaySystem
    {
        private static readonly IReadOnlyList<IDerivedDisplayProvider> Providers =
            new IDerivedDisplayProvider[] { new InsulationDisplayProvider() };

        private static DerivedDisplayConduit _conduit;

        internal static void Start()
        {
            // Start does nothing if a conduit already exists, and Invalidate does nothing before
            // Start or after Stop.
            if (_conduit != null) return;
            _conduit = new DerivedDisplayConduit(Providers);
            _conduit.Enabled = true;
        }

        internal static void Stop()
        {
            if (_conduit == null) return;
            _conduit.Shutdown();
            _conduit = null;
        }

        internal static void Invalidate(RhinoDoc doc)
        {
            _conduit?.Invalidate(doc);
        }

        internal static IReadOnlyList<IDerivedDisplayProvider> GetProviders() => Providers;
    }
}
