using System;
using System.Collections;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Summary description for TableSettings.
    /// </summary>
    [Serializable()]
    partial class TableSettings : IJsonSerializable
    {
        private string m_strTitle = "";
        private ObjectId m_tableStyle = ObjectId.Null;
        private bool m_bInsertTable = true;
        private bool m_bNotify = true;

        public TableSettings()
        {
        }

        public void FromJsonNode(JsonNode jsonNode)
        {
            // A missing InsertTable entry means true. When it is false, the method returns after
            // the title and notify flag, so the table style keeps its default.
            m_bInsertTable = jsonNode["InsertTable"] == null || JsonHelper.DeserializeFromJson<bool>(jsonNode["InsertTable"]);
            m_strTitle = JsonHelper.DeserializeFromJson<string>(jsonNode["title"]);
            m_bNotify = JsonHelper.DeserializeFromJson<bool>(jsonNode["notify"]);

            if (!m_bInsertTable)
                return;

            // Look up the table style by name
            string strSavedTableStyleName = JsonHelper.DeserializeFromJson<string>(jsonNode["TableStyleName"]);
            Database db = HostApplicationServices.WorkingDatabase;
            // Get the current table style
            TableStyle = db.Tablestyle;
            using (ReadOnlyTransaction ropentr = new ReadOnlyTransaction(db))
            {
                using (DBDictionary ftsDict = (DBDictionary)ropentr.GetObject(db.TableStyleDictionaryId))
                {
                    if (ftsDict != null)
                    {
                        // Programmatically loop through entries
                        foreach (DictionaryEntry de in ftsDict)
                        {
                            // The match is an exact, case-sensitive string comparison against the
                            // dictionary key; the first matching entry wins.
                            if (strSavedTableStyleName == (string)de.Key)
                            {
                                TableStyle = (ObjectId)de.Value;
                                break;
                            }
                        }
                    }
                }
            } // end using ReadOnlyTransaction
        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }

        /// <value>
        /// Default Write Table title
        /// </value>
        public string Title
        {
            get
            {
                return m_strTitle;
            }
            set
            {
                m_strTitle = value;
            }
        }

        /// <value>
        /// Default Write Table Style
        /// </value>
        public ObjectId TableStyle
        {
            get
            {
                return m_tableStyle;
            }
            set
            {
                m_tableStyle = value;
            }
        }

        /// <value>
        /// Determines if table should be inserted after selection
        /// </value>
        public bool IsInsertTable
        {
            get
            {
                return m_bInsertTable;
            }
            set
            {
                m_bInsertTable = value;
            }
        }

        /// <value>
        /// Determines if notification should appear after extracting to table
        /// </value>
        public bool IsNotificationActive
        {
            get
            {
                return m_bNotify;
            }
            set
            {
                m_bNotify = value;
            }
        }
    }
}
