using System;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Internal;
using System.Xml.Schema;
using Autodesk.AutoCAD.JsonSerializable;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.DataExtraction
{
  /// <summary>
  /// Class that holds the settings that get serialized over and 
  /// from the package preferences.
  /// </summary>
  [Serializable()]
  public class WizardSettings : IJsonSerializable
  {
    /// <summary>
    /// Data datamember.
    /// </summary>
    private DisplayOptions m_displayOptions;

    /// <summary>
    /// List datamember.
    /// </summary>
    private List<string> m_unselectedCategories;

    /// <summary>
    /// List datamember.
    /// </summary>
    private List<string> m_selectedTypeNames;

    /// <summary>
    /// List datamember.
    /// </summary>
    private List<string> m_selectedPropertyNames;

    /// <summary>
    /// Dictionary datamember.
    /// </summary>
    private Dictionary<string, string> m_typeNameAlias;

    /// <summary>
    /// Dictionary datamember.
    /// </summary>
    private Dictionary<string, string> m_propertyNameAlias;

    /// <summary>
    /// Default display options.
    /// </summary>
    private const DisplayOptions m_defaultOptions = Autodesk.AutoCAD.DataExtraction.DisplayOptions.Block | Autodesk.AutoCAD.DataExtraction.DisplayOptions.NonBlock | Autodesk.AutoCAD.DataExtraction.DisplayOptions.DisplayUsedTypesOnly | Autodesk.AutoCAD.DataExtraction.DisplayOptions.IncludeCurrentDrawing;


    /// <summary>
    /// Default class constructor. Sets default options and initializes datamembers.
    /// </summary>
    public WizardSettings()
    {
      // Same flags as m_defaultOptions.
      m_displayOptions = (Autodesk.AutoCAD.DataExtraction.DisplayOptions.Block | Autodesk.AutoCAD.DataExtraction.DisplayOptions.NonBlock | Autodesk.AutoCAD.DataExtraction.DisplayOptions.DisplayUsedTypesOnly | Autodesk.AutoCAD.DataExtraction.DisplayOptions.IncludeCurrentDrawing);
      m_unselectedCategories = new List<string>();
      m_selectedTypeNames = new List<string>();
      m_selectedPropertyNames = new List<string>();
      m_typeNameAlias = new Dictionary<string, string>();
      m_propertyNameAlias = new Dictionary<string, string>();
    }

    /// <summary>
    /// Method to set/get the display options variable.
    /// </summary>
    public DisplayOptions DisplayOptions
    {
      get { return m_displayOptions; }
      set { m_displayOptions = value; }
    }

    /// <summary>
    /// Method to set/get the unselected catagories.
    /// </summary>
    public List<string> UnselectedCategories
    {
      get { return m_unselectedCategories; }
      set { m_unselectedCategories = value; }
    }

    /// <summary>
    /// Method to set/get the selected type names.
    /// </summary>
    public List<string> SelectedTypeNames
    {
      get { return m_selectedTypeNames; }
      set { m_selectedTypeNames = value; }
    }

    /// <summary>
    /// Method to set/get the selected property names.
    /// </summary>
    public List<string> SelectedPropertyNames
    {
      get { return m_selectedPropertyNames; }
      set { m_selectedPropertyNames = value; }
    }

    /// <summary>
    /// Method to set/get the type name aliases.
    /// </summary>
    public Dictionary<string, string> TypeNameAlias
    {
      get { return m_typeNameAlias; }
      set { m_typeNameAlias = value; }
    }

    /// <summary>
    /// Method to set/get the property name aliases.
    /// </summary>
    public Dictionary<string, string> PropertyNameAlias
    {
      get { return m_propertyNameAlias; }
      set { m_propertyNameAlias = value; }
    }

    /// <summary>
    /// IJsonSerializable function for reading in the json serialized value.
    /// </summary>
    /// <param name="jsonNode">JsonNode where the object values are stored.</param>
    public void FromJsonNode(JsonNode jsonNode)
    {
      m_displayOptions = JsonHelper.DeserializeFromJson<DisplayOptions>(jsonNode["displayOptions"]);
      // The key "unselectedCategiries" is spelled the same in ToJsonNode; renaming it in one place
      // only would lose saved values.
      m_unselectedCategories = JsonHelper.DeserializeFromJson<List<string>>(jsonNode["unselectedCategiries"]);
      m_selectedTypeNames = JsonHelper.DeserializeFromJson<List<string>>(jsonNode["selectedTypeNames"]);
      m_selectedPropertyNames = JsonHelper.DeserializeFromJson<List<string>>(jsonNode["selectedPropertyNames"]);
      m_typeNameAlias = JsonHelper.DeserializeFromJson<Dictionary<string, string>>(jsonNode["typeNameAlias"]);
      m_propertyNameAlias = JsonHelper.DeserializeFromJson<Dictionary<string, string>>(jsonNode["propertyNameAlias"]);

      // Missing lists are replaced with empty ones so callers never see null; the check also
      // reports it in debug builds.
      if (!DebugUtil.Verify(m_unselectedCategories != null))
      {
        m_unselectedCategories = new List<string>();
      }

      if (!DebugUtil.Verify(m_selectedTypeNames != null))
      {
        m_selectedTypeNames = new List<string>();
      }

      if (!DebugUtil.Verify(m_selectedPropertyNames != null))
      {
        m_selectedPropertyNames = new List<string>();
      }

      // Missing alias maps are treated as normal and replaced silently.
      if (m_typeNameAlias == null)
      {
        m_typeNameAlias = new Dictionary<string, string>();
      }

      if (m_propertyNameAlias == null)
      {
        m_propertyNameAlias = new Dictionary<string, string>();
      }
    }

    /// <summary>
    /// IJsonSerializable method for serializing the class.
    /// </summary>

    public JsonNode ToJsonNode()
    {
      return new JsonObject()
      {
        ["displayOptions"] = JsonHelper.SerializeToJson(this.m_displayOptions),
        ["unselectedCategiries"] = JsonHelper.SerializeToJson(this.m_unselectedCategories),
        ["selectedTypeNames"] = JsonHelper.SerializeToJson(this.m_selectedTypeNames),
        ["selectedPropertyNames"] = JsonHelper.SerializeToJson(this.m_selectedPropertyNames),
        ["typeNameAlias"] = JsonHelper.SerializeToJson(this.m_typeNameAlias),
        ["propertyNameAlias"] = JsonHelper.SerializeToJson(this.m_propertyNameAlias),
      };
    }
  }
}
