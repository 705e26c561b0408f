using System.Resources;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <remarks>
    /// These quick access methods are included to access resources from any level
    /// without specifying the full resource path.
    /// </remarks>
    internal class LocalResources
    {
        private static ResourceManager mResourceManager;

        /// <summary>
        /// Unlike GlobalResources, this uses the current UI culture. It returns null for an unknown
        /// name.
        /// </summary>
        public static string GetString(string name)
        {
            if (mResourceManager == null)
                mResourceManager = new ResourceManager(typeof(LocalResources));
            return mResourceManager.GetString(name);
        }
    }
}
