using System.IO;

namespace Corgi.EmbeddedResources
{
    /// <summary>
    /// The plug-in's embedded resources.
    /// </summary>
    internal static class Resource1
    {
        /// <summary>
        /// The Area Schedule panel's icon: a blank 16x16 .ico embedded as Corgi.EmbeddedResources.Icon1.ico.
        /// </summary>
        internal static byte[] Icon1
        {
            get
            {
                using (Stream stream = typeof(Resource1).Assembly.GetManifestResourceStream("Corgi.EmbeddedResources.Icon1.ico"))
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }
    }
}
