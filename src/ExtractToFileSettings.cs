/*
 * Holds the options for writing extracted data to a file: the target file name, the AdoOutput
 * output type and whether the export is wanted at all. FromJsonNode fills the three fields from
 * JSON, the internal properties read and write them directly, and converting back to JSON is not
 * supported.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Settings for exporting the extracted data to a file.
    /// </summary>
    [Serializable]
    internal class ExtractToFileSettings : IJsonSerializable
    {
        /// <summary>
        /// Null until FromJsonNode or the FileName setter assigns it; the constructor leaves all
        /// three fields at their type defaults.
        /// </summary>
        private string m_strFileName;
        private AdoOutput.OutputType m_OutputExt;
        private bool m_bExportFile;

        public ExtractToFileSettings()
        {
        }

        #region IJsonSerializable Members
        public void FromJsonNode(JsonNode jsonNode)
        {
            // All three keys must be present; if any one is missing, none are read and export is
            // switched off with the csvSystemDefault type and an empty name.
            if (jsonNode["OutputExt"] != null && jsonNode["ExportFileName"] != null && jsonNode["ExportFile"] != null)
            {
                m_OutputExt = (AdoOutput.OutputType)JsonHelper.DeserializeFromJson<int>(jsonNode["OutputExt"]);
                m_strFileName = JsonHelper.DeserializeFromJson<string>(jsonNode["ExportFileName"]);
                m_bExportFile = JsonHelper.DeserializeFromJson<bool>(jsonNode["ExportFile"]);
            }
            else
            {
                m_OutputExt = AdoOutput.OutputType.csvSystemDefault;
                m_strFileName = "";
                m_bExportFile = false;
            }
        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Properties

        internal string FileName
        { 
            get { return m_strFileName; }
            set { m_strFileName = value; }
        }

        internal AdoOutput.OutputType Ext
        { 
            get { return m_OutputExt; }
            set { m_OutputExt = value; }
        }

        internal bool IsExportFile
        { 
            get { return m_bExportFile; }
            set { m_bExportFile = value; }
        }
        #endregion
    }
}
