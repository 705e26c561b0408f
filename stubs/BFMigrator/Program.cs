// Stand-in for the host's BFMigrator tool, which the plug-in runs from <plug-in folder>/BFMigrator/
// as `BFMigrator.exe "<in>" "<out>"`: it reads a binary-formatted object graph and writes it as JSON
// to <out>. Settings saved as .dxe write themselves (their ToJsonNode()); a block template saved as
// .blk (a Template) is written by the tool, field by field, under the keys its readers take.
// Exit code 0 = converted; 1 = it can't (unreadable input, or a graph that is no template and can't
// write itself).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.JsonSerializable;

static class Program
{
    const string PluginNamespace = "Autodesk.AutoCAD.DataExtraction";

    /// <summary>
    /// The classes a template holds, each with its JSON keys (as its FromJsonNode reads them) and
    /// the fields that hold their values; a subclass is written as the nearest class listed here.
    /// </summary>
    static readonly Dictionary<string, (string Key, string Field)[]> TemplateClasses = new Dictionary<string, (string, string)[]>
    {
        ["Template"] = new[] { ("version", "m_version"), ("extractSettings", "m_extractSettings"), ("hideGeneralProperties", "m_HideBlockProperties"),
            ("hideBlocksWithNoAtts", "m_HideBlocksWithoutAttributes"), ("tableSettings", "m_tableSettings"),
            ("extractToFileSettings", "m_extractToFileSettings"), ("savedToDirectory", "m_SavedToDirectoryName") },
        ["DxExtractSettings"] = new[] { ("objects", "m_dwgObjectEnumerators"), ("extractors", "m_extractors"), ("dwgs", "m_dwgs"),
            ("columns", "m_columns"), ("filter", "m_rowFilter"), ("sortString", "m_sortExpression"), ("trackingtable", "m_trackingTable"),
            ("extractFlags", "m_extractFlags") },
        ["DxDwgObjectEnumerators"] = new[] { ("m_items", "m_items") },
        // The ids are written as their handles (see Write).
        ["DxBlockReferenceEnumerator"] = new[] { ("selectedObjectsMode", "m_IsSelectedObjectsMode"), ("handles", "m_ids") },
        ["DxPropertyExtractors"] = new[] { ("items", "m_items") },
        ["DxGeneralPropertyExtractor"] = new[] { ("declaringType", "m_declaringType"), ("methodInfoNames", "m_methodInfoNames"),
            ("methodInfos", "m_methodInfos"), ("name", "m_name"), ("flags", "m_flags") },
        ["DxAttributePropertyExtractor"] = new (string, string)[0],
        ["DxEnhancedBlockPropertyExtractor"] = new (string, string)[0],
        ["DxDrawingList"] = new[] { ("m_currentDwgOnly", "m_currentDwgOnly"), ("m_items", "m_items") },
        ["DxColumns"] = new[] { ("dictionary", "m_dict"), ("values", "m_values") },
        ["DxColumn"] = new[] { ("displayName", "m_displayName"), ("displayNameAlias", "m_displayNameAlias"), ("columnName", "m_columnName"),
            ("extractorName", "m_extractorName"), ("declaringType", "m_declaringType"), ("valueFilter", "m_valueFilter"),
            ("formatter", "m_valueFormatter"), ("flags", "m_flags") },
        ["DxValueListFilter"] = new[] { ("dictionary", "m_dict"), ("valuesOk", "m_valuesAreOk") },
        ["DxAliasFormatter"] = new[] { ("dictionary", "m_dict") },
        ["DxRealFormatter"] = new[] { ("floatType", "m_floatType"), ("unitMode", "m_unitMode") },
        // TableStyleName is left out: the style is held as an ObjectId, which names nothing outside
        // the session that saved it, so the reader takes the drawing's current style.
        ["TableSettings"] = new[] { ("InsertTable", "m_bInsertTable"), ("title", "m_strTitle"), ("notify", "m_bNotify") },
        ["ExtractToFileSettings"] = new[] { ("OutputExt", "m_OutputExt"), ("ExportFileName", "m_strFileName"), ("ExportFile", "m_bExportFile") },
    };

    static int Main(string[] args)
    {
        // The classes of the graph live in the plug-in, one folder up.
        string pluginFolder = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string path = Path.Combine(pluginFolder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        try
        {
            object graph;
            using (Stream input = File.OpenRead(args[0]))
                graph = new BinaryFormatter().Deserialize(input);
            JsonNode node = graph.GetType().FullName == PluginNamespace + ".Template" ? Write(graph) : ((IJsonSerializable)graph).ToJsonNode();
            File.WriteAllText(args[1], node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("BFMigrator: can't convert {0}: {1}", args.Length > 0 ? args[0] : "(no input)", e.Message);
            return 1;
        }
    }

    /// <summary>
    /// A value of a template graph as JSON: a template class as an object of its keys plus "$type",
    /// ids as their handles (an id that names nothing has none), dictionaries and lists item by
    /// item, anything else as the host's JSON helper writes it.
    /// </summary>
    static JsonNode Write(object value)
    {
        for (Type type = value?.GetType(); type != null; type = type.BaseType)
        {
            if (type.Namespace != PluginNamespace || !TemplateClasses.TryGetValue(type.Name, out var keys))
                continue;
            var node = new JsonObject { ["$type"] = value.GetType().FullName };
            foreach (var (key, field) in keys)
                node[key] = Write(type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(value));
            return node;
        }
        switch (value)
        {
            case ObjectIdCollection ids:
                return new JsonArray(ids.Cast<ObjectId>().Where(id => !id.IsNull).Select(id => (JsonNode)id.Handle.Value).ToArray());
            case IDictionary dict:
                var map = new JsonObject();
                foreach (DictionaryEntry entry in dict)
                    map[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = Write(entry.Value);
                return map;
            case IEnumerable items when !(value is string):
                return new JsonArray(items.Cast<object>().Select(Write).ToArray());
            default:
                return value.SerializeToJson();
        }
    }
}
