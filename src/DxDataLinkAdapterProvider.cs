/*
 * Returns one shared DxDataAdapter, created with the class's static field, for requests whose id
 * matches its adapter id, and null for any other id.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
    public class DxDataLinkAdapterProvider : DataAdapterProvider
    {
        public DxDataLinkAdapterProvider() {
        }

        public override DataAdapter GetDataAdapter(string adapterId) {
            if (adapterId == m_adapter.DataAdapterId) {
                return m_adapter;
            }
            return null;
        }

        protected static DxDataAdapter m_adapter = new DxDataAdapter();
    }
}
