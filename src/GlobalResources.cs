using System.Globalization;
using System.Resources;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <remarks>
    /// These quick access methods are included to access resources from any level
    /// without specifying the full resource path.
    /// </remarks>
    internal class GlobalResources
    {
        private static ResourceManager mResourceManager;

        /// <summary>
        /// Created on first call. Lookups always use the invariant culture, so localized resources
        /// are never picked for these objects.
        /// </summary>
        public static object GetObject(string name)
        {
            if (mResourceManager == null)
                mResourceManager = new ResourceManager(typeof(GlobalResources));
            return mResourceManager.GetObject(name, CultureInfo.InvariantCulture);
        }
    }
}
