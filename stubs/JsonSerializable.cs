// Stand-in for the host's JSON persistence helper (namespace ...JsonSerializable).
using System;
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
        public static JsonNode SerializeToJson(this object value) => throw new NotImplementedException();
        public static T DeserializeFromJson<T>(this JsonNode node) => throw new NotImplementedException();
    }
}
