namespace Corgi
{
    /// <summary>Shared helpers imported with "using static Corgi.Essentials;" (Esdtktm.cs). It holds no members yet:
    /// none may share a name with System.Math's or Rhino.RhinoMath's, or the calls that use them become ambiguous.</summary>
    internal static class Essentials
    {
    }
}
