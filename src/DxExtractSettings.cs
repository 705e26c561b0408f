/*
 * Holds the settings for one data extraction run: the object enumerators, the drawing list, the
 * columns, the property extractors, the extraction flags, an optional row filter, a sort
 * expression and an optional tracking table. Each setting is a plain read-write property over one
 * field, with no checks. A new instance starts with one block-reference enumerator, the default
 * extractors and the Nested and XrefDependent flags. FromJsonNode overwrites every field from a
 * JSON object and restores those same defaults where the JSON gives nothing usable; writing back
 * to JSON is not supported.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Implementation of IDxExtractSettings.
    /// </summary>
    [Serializable]
    internal class DxExtractSettings : IDxExtractSettings, IJsonSerializable
    {
        private IDxDwgObjectEnumerators m_dwgObjectEnumerators 
             = new DxDwgObjectEnumerators(); 

        private IDxDrawingList m_dwgs = new DxDrawingList();
        private IDxColumns m_columns = new DxColumns();
        private IDxPropertyExtractors m_extractors = new DxPropertyExtractors();
        /// <summary>
        /// Nested plus XrefDependent is the default both here and in FromJsonNode when the JSON has
        /// no extractFlags key.
        /// </summary>
        private ExtractFlags m_extractFlags = ExtractFlags.Nested | ExtractFlags.XrefDependent;
        private IDxFilter? m_rowFilter;
        private string m_sortExpression = "";
        private System.Data.DataTable? m_trackingTable;

        /// <summary>
        /// Replaces the extractor collection made by the field initializer with
        /// DefaultPropertyExtractors.Extractors and registers a block-reference enumerator, the
        /// same defaults FromJsonNode falls back to.
        /// </summary>
        public DxExtractSettings()
        {
            m_dwgObjectEnumerators.Add(new DxBlockReferenceEnumerator());
            m_extractors = DefaultPropertyExtractors.Extractors;
        }

        #region IJsonSerializable Members
        /// <summary>
        /// Reads each setting from a fixed key: objects, extractors, dwgs, columns, filter,
        /// sortString, trackingtable and extractFlags. Only objects, extractors and extractFlags
        /// get a default when nothing usable is found; the other fields take whatever JsonHelper
        /// returns.
        /// </summary>
        public void FromJsonNode(JsonNode jsonNode)
        {
            m_dwgObjectEnumerators = JsonHelper.DeserializeFromJson<DxDwgObjectEnumerators>(jsonNode["objects"]);
            if (m_dwgObjectEnumerators == null)
            {
                m_dwgObjectEnumerators = new DxDwgObjectEnumerators();
                m_dwgObjectEnumerators.Add(new DxBlockReferenceEnumerator());
            }
            m_extractors = JsonHelper.DeserializeFromJson<IDxPropertyExtractors>(jsonNode["extractors"]);
            if (m_extractors == null)
            {
                m_extractors = DefaultPropertyExtractors.Extractors;
            }
            m_dwgs = JsonHelper.DeserializeFromJson<IDxDrawingList>(jsonNode["dwgs"]);
            m_columns = JsonHelper.DeserializeFromJson<IDxColumns>(jsonNode["columns"]);
            m_rowFilter = JsonHelper.DeserializeFromJson<IDxFilter>(jsonNode["filter"]);
            m_sortExpression = JsonHelper.DeserializeFromJson<string>(jsonNode["sortString"]);
            m_trackingTable = JsonHelper.DeserializeFromJson<System.Data.DataTable>(jsonNode["trackingtable"]);
            // The flags are checked by key presence rather than by a null result, because
            // ExtractFlags is a value type and cannot come back null.
            if (jsonNode["extractFlags"] != null)
            {
                m_extractFlags = JsonHelper.DeserializeFromJson<ExtractFlags>(jsonNode["extractFlags"]);
            }
            else
            {
                m_extractFlags = ExtractFlags.Nested | ExtractFlags.XrefDependent;
            }
        }

        /// <summary>
        /// Only reading is implemented; serializing these settings throws NotSupportedException.
        /// </summary>
        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }
        #endregion
        #region IDxExtractSettings Members

        public IDxDwgObjectEnumerators DwgObjectEnumerators
        {
            get { return m_dwgObjectEnumerators; }
            set { m_dwgObjectEnumerators = value; }
        }

        public IDxDrawingList Drawings
        {
            get { return m_dwgs; }
            set { m_dwgs = value; }
        }

        public IDxPropertyExtractors Extractors
        {
            get { return m_extractors; }
            set { m_extractors = value; }
        }

        public IDxColumns Columns
        {
            get { return m_columns; }
            set { m_columns = value; }
        }

        public ExtractFlags ExtractFlags
        {
            get { return m_extractFlags; }
            set { m_extractFlags = value; }
        }

        public IDxFilter? RowFilter
        {
            get { return m_rowFilter; }
            set { m_rowFilter = value; }
        }

        public string SortExpression
        {
            get { return m_sortExpression; }
            set { m_sortExpression = value; }
        }
        public System.Data.DataTable? TrackingTable
        {
            get { return m_trackingTable; }
            set { m_trackingTable = value; }
        }
        #endregion
    }
}
