/*
 * Specializes the data report for block references. Report items are created as
 * DxBlockDataReportItem. The Mode setting chooses which columns RowHasher compares rows on. Helper
 * methods split columns into attribute, non-attribute and dynamic block groups. In
 * SelectAttributesPane mode, BuildBlockNameFilter turns the block names of selected items into a
 * value filter on the block name column, and InitializeSelections then selects only items that
 * pass it. The mode therefore has to be set before InitializeSelections, and with no filter built,
 * every item starts selected.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
    internal class DxBlockDataReport : DxDataReport
    {
        /// <summary>
        /// Starts as ReportMode.None, the enum's zero value, so RowHasher keeps whatever the base
        /// report sets until a mode is assigned.
        /// </summary>
        protected ReportMode m_mode;

        public DxBlockDataReport(DrawingDataSet dds)
            : base(dds)
        {
        }

        /// <summary>
        /// BlockItems copies the items into a DxBlockDataReportItem array, which works only because
        /// every item is created here with that type.
        /// </summary>
        protected override DxDataReportItem CreateReportItem(ArrayList rows, bool isSelected)
        {
            return new DxBlockDataReportItem(this, rows, isSelected);
        }

        public ReportMode Mode
        {
            get { return m_mode; }
            set
            {
                // Returning on an unchanged mode avoids building a new RowHasher for no reason.
                if (m_mode == value)
                    return;

                m_mode = value;
                // switch to mode specific comparer
                if (m_mode == ReportMode.SelectAttributesPane)
                {
                    // In the attribute selection pane, rows are compared on the block name column
                    // alone.
                    ArrayList colist = new ArrayList(1);
                    colist.Add(DefaultPropertyExtractors.BlockName);
                    RowHasher = new RowValueComparer(colist);
                }
                else if (m_mode == ReportMode.FinalizeOutputPane)
                {
                    // all columns that are enabled+extracted, are used in group comparison
                    PropertyFlags pflags = PropertyFlags.UIEnabled | PropertyFlags.Extract;
                    // Comparing on every enabled and extracted column means two rows of the same
                    // block match only when all of those column values match.
                    IDxColumns aCols = FindColumns(pflags);
                    ArrayList colist = new ArrayList(aCols.Count);
                    foreach (IDxColumn t in aCols)
                    {
                        // exclude the report views only columns
                        if ((t.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly)
                        {
                            // Columns with the ReportOnly flag are left out of the comparison.
                            colist.Add(t.ColumnName);
                        }
                    }
                    // The column list is built when the mode is set, so a later change to column
                    // flags is not seen until the mode changes again.
                    RowHasher = new RowValueComparer(colist);
                }
                else
                    // None or any future mode that needs default comparer
                    RowHasher = null;
            }
        }

        public enum ReportMode
        {
            /// <summary>
            /// None and any unhandled mode clear RowHasher.
            /// </summary>
            None = 0,
            SelectAttributesPane,
            FinalizeOutputPane,
        };

        public virtual DxBlockDataReportItem[] BlockItems
        {
            get
            {
                // The array is a snapshot; adding or removing report items afterwards does not
                // change it.
                DxBlockDataReportItem[] blocks = new DxBlockDataReportItem[m_items.Count];
                m_items.CopyTo(blocks);
                return blocks;
            }
        }

        public IDxColumn GetBlockNameColumn()
        {
            // Checking Contains first returns null for a missing column instead of indexing a name
            // that is not there.
            return Columns.Contains(DefaultPropertyExtractors.BlockName) == false ? null : Columns[DefaultPropertyExtractors.BlockName];
        }
        public IDxColumn GetBlockAliasColumn()
        {
            return Columns.Contains(DefaultPropertyExtractors.BlockAlias) == false ? null : Columns[DefaultPropertyExtractors.BlockAlias];
        }
        /// <summary>
        /// Builds a value filter on the block name column from the block names
        /// of the selected report items
        /// </summary>
        public virtual void BuildBlockNameFilter()
        {
            // BuildBlockNameFilter and InitializeSelections both need the block name column.
            IDxColumn blockName = GetBlockNameColumn();
            // should never happen
            if (blockName == null)
            {
                // Without the block name column, the method leaves every column's filter as it
                // was.
                Debug.Assert(false);
                return;
            }
            // The capacity is the item count; an item can contribute several names, or none.
            DxValueListFilter valueFilter = new DxValueListFilter(m_items.Count);

            // build reportitem filter list
            foreach (DxBlockDataReportItem reportItem in m_items)
            {
                // Only selected items add names, so the filter captures the user's current block
                // choice.
                if (reportItem.IsSelected == false)
                    continue;
                foreach (DataRow row in reportItem.Rows)
                {
                    // A non-string cell, such as DBNull, becomes null through the cast and is
                    // skipped, as is an empty name.
                    string br = row[blockName.ColumnName] as string;
                    if (br != null && br.Length > 0)
                        valueFilter.Add(br);
                }
            }
            // update column with latest filter
            blockName.ValueFilter = valueFilter;
        }
        public override void InitializeSelections()
        {
            // Only the attribute selection pane uses the block name filter; other modes use the
            // base selection.
            if (Mode != ReportMode.SelectAttributesPane)
            {
                base.InitializeSelections();
                return;
            }

            // cache to improve perf -
            // ValueFilter will be null if no block name filter was built
            var blockNameCol = GetBlockNameColumn();
            foreach (DxDataReportItem item in Items)
            {
                // Only the first row of each item is checked, so every row of an item is expected
                // to share one block name.
                DataRow row = item.Rows[0];
                // Example: if the filter holds DOOR, an item whose first row names WINDOW becomes
                // unselected, while with no filter every item is selected.
                item.IsSelected = blockNameCol.ValueFilter == null ? true : blockNameCol.ValueFilter.IsOk(row[blockNameCol.ColumnName]);
            }
        }
        /// <summary>
        /// Keeps the non-ReportOnly columns declared on AttributeReference, which are the attribute
        /// tag columns.
        /// </summary>
        public IDxColumns FindAttributeColumns(PropertyFlags flags)
        {
            IDxColumns tempColmns = FindColumns(flags);
            IDxColumns attbCols = new DxColumns(tempColmns.Count);
            foreach (IDxColumn item in tempColmns)
            {
                if ((item.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly && item.DeclaringType == typeof(AttributeReference))
                    attbCols.Add(item);
            }
            return attbCols;
        }
        /// <summary>
        /// The complement of FindAttributeColumns among non-ReportOnly columns: block, entity and
        /// dynamic block columns all end up here.
        /// </summary>
        public IDxColumns GetNonAttributeColumns(PropertyFlags flags)
        {
            IDxColumns tempColmns = FindColumns(flags);
            IDxColumns colList = new DxColumns(tempColmns.Count);
            foreach (IDxColumn item in tempColmns)
            {
                if ((item.Flags & PropertyFlags.ReportOnly) != PropertyFlags.ReportOnly && item.DeclaringType != typeof(AttributeReference))
                    colList.Add(item);
            }
            return colList;
        }
        /// <summary>
        /// Dynamic block columns must be declared on BlockReference and come from the extractor
        /// named DynamicBlockProperties.
        /// </summary>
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
