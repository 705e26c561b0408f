// Stand-in for the host's JSON persistence helper (namespace ...JsonSerializable): turns the values
// the plug-in persists into JSON nodes and back. An IJsonSerializable value is written by its own
// ToJsonNode() plus "$type" (its full type name), so a value declared as an interface comes back as
// its concrete class; enums are numbers, a Type is {"Data": full name}, a MethodInfo is its declaring
// type and name, a DataTable is a one-element array holding its XML with schema, a Bitmap is base64
// PNG; null stays null, and a missing key (null node) reads as default(T).
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.JsonSerializable
{
    public interface IJsonSerializable
    {
        JsonNode ToJsonNode();
        void FromJsonNode(JsonNode jsonNode);
    }

    public static class JsonHelper
    {
        const string TypeKey = "$type", UnnamedTable = "$table_name$";

        public static JsonNode SerializeToJson(this object value)
        {
            switch (value)
            {
                case null: return null;
                case IJsonSerializable js:
                    JsonNode node = js.ToJsonNode();
                    if (node is JsonObject obj)
                        obj[TypeKey] = value.GetType().FullName;
                    return node;
                case string s: return JsonValue.Create(s);
                case Type t: return new JsonObject { ["Data"] = t.FullName };
                case MethodInfo m: return new JsonObject { ["Type"] = SerializeToJson(m.DeclaringType), ["Name"] = m.Name };
                case Enum e: return JsonValue.Create(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                case DataTable table:
                    string name = table.TableName;
                    var xml = new StringWriter(CultureInfo.InvariantCulture);
                    try
                    {
                        if (string.IsNullOrEmpty(name))
                            table.TableName = UnnamedTable;
                        table.WriteXml(xml, XmlWriteMode.WriteSchema);
                    }
                    finally { table.TableName = name; }
                    return new JsonArray(JsonValue.Create(xml.ToString()));
                case Image image:
                    using (var png = new MemoryStream())
                    {
                        image.Save(png, ImageFormat.Png);
                        return JsonValue.Create(Convert.ToBase64String(png.ToArray()));
                    }
                case IDictionary dict:
                    var map = new JsonObject();
                    foreach (DictionaryEntry entry in dict)
                        map[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = SerializeToJson(entry.Value);
                    return map;
                case IEnumerable items:
                    return new JsonArray(items.Cast<object>().Select(SerializeToJson).ToArray());
                default: return JsonSerializer.SerializeToNode(value, value.GetType());
            }
        }

        public static T DeserializeFromJson<T>(this JsonNode node) => node == null ? default(T) : (T)FromJson(node, typeof(T));

        static object FromJson(JsonNode node, Type type)
        {
            if (node == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            type = Nullable.GetUnderlyingType(type) ?? type;

            string typeName = (node as JsonObject)?[TypeKey]?.GetValue<string>();
            if (typeName != null || typeof(IJsonSerializable).IsAssignableFrom(type))
            {
                Type actual = typeName == null ? type : FindType(typeName);
                if (actual == null || !type.IsAssignableFrom(actual) || !typeof(IJsonSerializable).IsAssignableFrom(actual))
                    throw new JsonException($"Type '{typeName}' is not a {type.FullName}.");
                var js = (IJsonSerializable)Activator.CreateInstance(actual, true);
                js.FromJsonNode(node);
                return js;
            }
            if (type.IsEnum)
                return Enum.ToObject(type, node.Deserialize<long>());
            if (type == typeof(Type))
                return FindType(node["Data"].GetValue<string>());
            if (type == typeof(MethodInfo))
                return ((Type)FromJson(node["Type"], typeof(Type)))?.GetMember(node["Name"].GetValue<string>()).OfType<MethodInfo>().FirstOrDefault();
            if (type == typeof(DataTable))
            {
                var table = new DataTable();
                table.ReadXml(new StringReader(node[0].GetValue<string>()));
                if (table.TableName == UnnamedTable)
                    table.TableName = "";
                return table;
            }
            if (typeof(Image).IsAssignableFrom(type))
                return new Bitmap(new MemoryStream(Convert.FromBase64String(node.GetValue<string>())));
            if (type.IsArray)
            {
                var items = node.AsArray();
                Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(FromJson(items[i], type.GetElementType()), i);
                return array;
            }
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                Type[] args = type.IsGenericType ? type.GetGenericArguments() : new[] { typeof(string), typeof(object) };
                var dict = (IDictionary)Activator.CreateInstance(type);
                foreach (var entry in node.AsObject())
                    dict.Add(Convert.ChangeType(entry.Key, args[0], CultureInfo.InvariantCulture), FromJson(entry.Value, args[1]));
                return dict;
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                Type itemType = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
                var list = (IList)Activator.CreateInstance(type);
                foreach (JsonNode item in node.AsArray())
                    list.Add(FromJson(item, itemType));
                return list;
            }
            return node.Deserialize(type);
        }

        /// <summary>A type by its full name, in any loaded assembly.</summary>
        static Type FindType(string fullName) =>
            Type.GetType(fullName) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
    }
}
