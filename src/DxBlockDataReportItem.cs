/*
 * Gives one report item the same column groupings as the block report. Attribute columns are
 * judged by this item's own summary from GetSummary, so an attribute column counts as an attribute
 * only when this item holds a value for it. Dynamic block columns are picked without looking at
 * the summary.
 */
using System;
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
    class DxBlockDataReportItem : DxDataReportItem
    {
        public DxBlockDataReportItem(DxDataReport report, ArrayList rows, bool isSelected): base(report, rows, isSelected)
        {
        }

        public IDxColumns FindAttributeColumns(PropertyFlags flags)
        {
            IDxColumns tempColmns = FindColumns(flags);
            IDxColumns attbCols = new DxColumns(tempColmns.Count);
            // The summary maps column names to this item's values.
            var htab = GetSummary();

            foreach (IDxColumn item in tempColmns)
            {
                // An attribute column qualifies only if the summary has its name and the value is
                // not DBNull.
                if ((item.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly && item.DeclaringType == typeof(AttributeReference) && htab.ContainsKey(item.ColumnName) && !(htab[item.ColumnName] is DBNull))
                    attbCols.Add(item);
            }
            return attbCols;
        }
        public IDxColumns FindNonAttributeColumns(PropertyFlags flags)
        {
            IDxColumns tempColmns = FindColumns(flags);
            IDxColumns colList = new DxColumns(tempColmns.Count);
            var htab = GetSummary();

            foreach (IDxColumn item in tempColmns)
            {
                if ((item.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly)
                {
                    // An attribute column whose summary value is DBNull moves to the non-attribute
                    // list, while one absent from the summary lands in neither list.
                    if (item.DeclaringType != typeof(AttributeReference) || (htab.ContainsKey(item.ColumnName) && htab[item.ColumnName] is DBNull))
                        colList.Add(item);
                }
            }
            return colList;
        }
        public IDxColumns FindSmartBlockColumns(PropertyFlags flags)
        {
            IDxColumns tempColmns = FindColumns(flags);
            IDxColumns colsList = new DxColumns(tempColmns.Count);
            foreach (IDxColumn item in tempColmns)
            {
                if ((item.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly && item.DeclaringType == typeof(BlockReference) && item.ExtractorName == DefaultPropertyExtractors.DynamicBlockProperties)
                    colsList.Add(item);
            }
            return colsList;
        }
    }
}
