/*
 * Describes one extracted column: the property name, the extractor that supplies it, display
 * names, and an optional filter and formatter. Instances come from an IDxProperty, explicit
 * values, JSON, or NewCountColumn for the quantity column. The DisplayName setter fills the alias
 * only while it is empty. The Flags setter forces report-only, non-UI flags whenever no extractor
 * is named.
 */
using System;
using System.ComponentModel.Design;
using System.Text.Json.Nodes;
using System.Windows.Forms;
namespace Autodesk.AutoCAD.DataExtraction
{
    using JsonSerializable = Autodesk.AutoCAD.JsonSerializable;
    [Serializable]
    internal class DxColumn : IDxColumn, JsonSerializable.IJsonSerializable
    {
        public DxColumn() { }
        public DxColumn(IDxProperty prop)
        {
            this.DisplayName = prop.DisplayName;
            this.DisplayNameAlias = prop.DisplayName;
            this.m_columnName = prop.Name;
            this.m_extractorName = prop.Extractor.Name;
            this.m_declaringType = prop.DeclaringType;
        }
        public DxColumn(string name, string displayName, string displayNameAlias, string extractorName,
                             Type declaringType)
        {
            this.DisplayName = displayName;
            this.DisplayNameAlias = displayNameAlias;
            this.m_columnName = name;
            this.m_extractorName = extractorName;
            this.m_declaringType = declaringType;
        }
        /// <summary>
        /// DisplayName goes through its setter, so on a fresh object the alias is first filled from
        /// it and then replaced by displayNameAlias; m_flags is assigned directly and skips the
        /// Flags setter rule.
        /// </summary>
        public void FromJsonNode(JsonNode jsonNode)
        {
            DisplayName = JsonSerializable.JsonHelper.DeserializeFromJson<string>(jsonNode["displayName"]);
            DisplayNameAlias = JsonSerializable.JsonHelper.DeserializeFromJson<string>(jsonNode["displayNameAlias"]);
            m_columnName = JsonSerializable.JsonHelper.DeserializeFromJson<string>(jsonNode["columnName"]);
            m_extractorName = JsonSerializable.JsonHelper.DeserializeFromJson<string>(jsonNode["extractorName"]);
            m_declaringType = JsonSerializable.JsonHelper.DeserializeFromJson<Type>(jsonNode["declaringType"]);
            m_valueFilter = JsonSerializable.JsonHelper.DeserializeFromJson<IDxFilter>(jsonNode["valueFilter"]);
            m_valueFormatter = JsonSerializable.JsonHelper.DeserializeFromJson<IDxValueFormatter>(jsonNode["formatter"]);
            m_flags = JsonSerializable.JsonHelper.DeserializeFromJson<PropertyFlags>(jsonNode["flags"]);
        }

        public JsonNode ToJsonNode()
        {
            // Columns can be read from JSON but not written; any call throws.
            throw new NotSupportedException();
        }

        public static DxColumn NewCountColumn()
        {
            // Initializer assignments run in source order after the constructor, so DisplayName
            // sees an empty alias and copies the localized text into it. m_flags is set directly
            // and keeps UIEnabled with a null extractor; assigning through Flags would strip it
            // and leave Selected, Visible and ReportOnly.
            return new DxColumn()
            {
                m_columnName = "AcDxProp_ObjectInstanceCount",
                m_declaringType = null,
                DisplayName = LocalResources.GetString("AcDxPropName_Quantity"),
                m_extractorName = null,
                m_flags = (PropertyFlags.UIEnabled | PropertyFlags.Selected | PropertyFlags.Visible | PropertyFlags.ReportOnly),
                m_valueFilter = null,
                m_valueFormatter = null
            };
        }
        public string DisplayName
        {
            get
            {
                return m_displayName;
            }
            set
            {
                m_displayName = value;
                // The alias follows the display name only while it is empty: after DisplayName =
                // "Layer" and then "Color", the alias stays "Layer". A null alias makes this line
                // throw NullReferenceException.
                if (m_displayNameAlias.Length == 0)
                { m_displayNameAlias = m_displayName; }
            }
        }
        public string DisplayNameAlias
        {
            get
            {
                return m_displayNameAlias;
            }
            set
            {
                m_displayNameAlias = value;
            }
        }
        public string ColumnName
        {
            get
            {
                return m_columnName;
            }
            set
            {
                m_columnName = value;
            }
        }
        public string ExtractorName
        {
            get
            {
                return m_extractorName;
            }
            set
            {
                m_extractorName = value;
            }
        }
        public Type DeclaringType
        {
            get { return m_declaringType; }
        }
        public IDxFilter ValueFilter
        {
            get
            {
                return m_valueFilter;
            }
            set
            {
                m_valueFilter = value;
            }
        }
        public PropertyFlags Flags
        {
            get
            {
                return m_flags;
            }
            set
            {
                // Only null counts as no extractor; the field defaults to "", so an empty name
                // keeps the flags as given. Example: UIEnabled | Visible assigned with a null
                // extractor is stored as Visible | ReportOnly. The rule applies at assignment, and
                // a later ExtractorName change does not recompute it.
                if (m_extractorName == null)
                {
                    m_flags =
                         value | PropertyFlags.ReportOnly;
                    m_flags &= ~(PropertyFlags.UIEnabled);
                }
                else
                { m_flags = value; }
            }
        }
        public IDxValueFormatter ValueFormatter
        {
            get
            {
                return m_valueFormatter;
            }
            set
            {
                m_valueFormatter = value;
            }
        }
        private string m_displayName = "";
        private string m_displayNameAlias = ""; // defaults to DisplayName
        private string m_columnName = "";   // the extractor property name
        private string m_extractorName = "";
        private Type m_declaringType;
        private IDxFilter m_valueFilter;
        private PropertyFlags m_flags;
        private IDxValueFormatter m_valueFormatter;
    }
}
