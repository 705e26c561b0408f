/*
 * Extracts the property values of a single drawing object through a DrawingDataSet and returns
 * them as pairs of column name and text value.
 */
using System;
using System.Data;
using System.Text;
using System.Collections;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
    class PublishUtil
    {
        public PublishUtil()
        {
           
        }
         #region
       
        public static Hashtable ExtractPropertiesForOneObject(DrawingDataSet drawingDataSet, ObjectId objId)
        {
            // A transaction is started on the object's own database and committed in finally,
            // after both success and failure.
            Transaction tr = objId.Database.TransactionManager.StartTransaction();

            try
            {
                // The caller's data set is cleared and its object enumerators are replaced by one
                // that covers only objId, so earlier extraction results and enumerators are lost.
                drawingDataSet.Clear();
                ObjectIdCollection oiCol = new ObjectIdCollection();
                oiCol.Add(objId);
                drawingDataSet.Template.ExtractSettings.DwgObjectEnumerators.Clear();
                DxBlockReferenceEnumerator dxEnumerator = new DxBlockReferenceEnumerator(oiCol);
                drawingDataSet.Template.ExtractSettings.DwgObjectEnumerators.Add(dxEnumerator);

                drawingDataSet.Extract(false, false);
                // A report is built only when the data set has none; it is set to
                // select-attributes-pane mode and updated before use.
                if (drawingDataSet.DataReport == null)
                {
                    DxBlockDataReport rep = new DxBlockDataReport(drawingDataSet);
                    drawingDataSet.DataReport = rep;
                    rep.Mode = DxBlockDataReport.ReportMode.SelectAttributesPane;
                    rep.Update();
                }

                Hashtable propertyList = new Hashtable();

                if (drawingDataSet.DataReport.Items.Length > 0)
                {

                    // Each non-null cell of the summary table becomes an entry keyed by its column
                    // name, skipping the localized quantity column. With no report items, an empty
                    // table is returned.
                    System.Data.DataTable dtOneRowSummaryTable = drawingDataSet.DataReport.BuildSummaryTable(true);

                    foreach (System.Data.DataRow row in dtOneRowSummaryTable.Rows)
                    {
                        foreach (System.Data.DataColumn col in dtOneRowSummaryTable.Columns)
                        {
                            if (col.ColumnName != LocalResources.GetString("AcDxPropName_Quantity") && !(row[col] is System.DBNull))
                            {
                                propertyList.Add(col.ColumnName, row[col].ToString());
                            }
                        }
                    }
                }

                return propertyList;
            }
            catch (System.Exception ex)
            {
                // Errors are shown in a message box titled with the product name and then
                // rethrown.
                System.Windows.Forms.MessageBox.Show(ex.Message, string.Format(LocalResources.GetString("MsgTitle"), HostApplicationServices.Current.Product.ToString()), System.Windows.Forms.MessageBoxButtons.OK);
                throw ex;
            }
            finally
            {
                if (tr!= null)
                {
                    tr.Commit();
                    tr.Dispose();
                }
            }
        }
        #endregion
    }
}
