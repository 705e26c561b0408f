/*
 * Reports the first hyperlink of an entity as a text property, without using the method chain that
 * the base class resolves.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using System.Windows.Forms;
using Runtime = Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
    [Serializable]
    class DxHyperLinkPropertyExtractor : DxGeneralPropertyExtractor
	{
		public DxHyperLinkPropertyExtractor() : base()
        {
        }

        public DxHyperLinkPropertyExtractor(string name, Type declaringType, string methodInfoName) : base(name, declaringType, methodInfoName)
        {}

        /// <summary>
        /// Return the DXFDataValuePair object for the Property's value
        /// </summary>
        public override IDxProperty GetDxProperty(string globalPropName)
        {
            if(m_object == null)
                return null;
            // Only entities carry hyperlinks; any other bound object gives no property.
            if(!(m_object is Entity))
                return null;
            HyperLinkCollection col = (m_object as Entity).Hyperlinks;
            if(col == null || col.Count == 0)
                return null;
            // Only the first link is reported; any further links in the collection are not.
            HyperLink link = col[0];
            if(link == null)
                return null;
            string displayName = LocalResources.GetString("AcDxPropName_EntityHyperlinks");

            // The display name comes from a fixed resource key rather than from the property name,
            // and the flags are always the defaults.
            return new DxProperty(this.Name, displayName, this, m_declaringType, DefaultPropertyExtractors.DefaultPropertyFlags, link.DisplayString);
        }
    }
}
