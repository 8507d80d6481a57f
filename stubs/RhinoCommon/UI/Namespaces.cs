// Stand-in: namespaces that Corgi's files import; their types come with the files that use them.
namespace Rhino.UI.Forms { internal static class NamespaceMarker { } }
namespace Rhino.Render { internal static class NamespaceMarker { } }
namespace Rhino.UI.Controls { internal static class NamespaceMarker { } }
namespace Rhino.Render.ChangeQueue { internal static class NamespaceMarker { } }
namespace Rhino.Render.Fields { internal static class NamespaceMarker { } }
namespace Rhino.Render.Utilities { internal static class NamespaceMarker { } }
namespace Rhino.Geometry.Collections { internal static class NamespaceMarker { } }
