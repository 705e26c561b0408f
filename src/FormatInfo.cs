/*
 * Value type holding a format string, data type and unit type. Assignment copies it, which lets
 * DxColumn2 keep its current and original formats independent.
 */
using System;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.JsonSerializable;
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.DataExtraction
{
	[System.Serializable]
	public struct FormatInfo : IJsonSerializable
	{
		public string Format;
		public DataType DataType;
		public UnitType UnitType;

		public void FromJsonNode(JsonNode jsonNode)
		{
			Format = JsonHelper.DeserializeFromJson<string>(jsonNode["Format"]);
			DataType = JsonHelper.DeserializeFromJson<DataType>(jsonNode["DataType"]);
			UnitType = JsonHelper.DeserializeFromJson<UnitType>(jsonNode["UnitType"]);
		}

		/// <summary>
		/// JSON keys equal the field names, matching FromJsonNode.
		/// </summary>
		public JsonNode ToJsonNode()
		{
			return new JsonObject()
			{
				["Format"] = JsonHelper.SerializeToJson(Format),
				["DataType"] = JsonHelper.SerializeToJson(DataType),
				["UnitType"] = JsonHelper.SerializeToJson(UnitType)
			};
		}
	}
}
