// Stand-in for the host's drawing file reader and writer. A drawing file of the stand-in is plain
// JSON text that a person can write by hand:
//
// {
//   "header":  { "INSUNITS": 4, "LUNITS": 2, "LUPREC": 4, "AUNITS": 0, "AUPREC": 0,
//                "LIGHTINGUNITS": 0, "DXEVAL": 12, "DBMOD": 0, "TDINDWG": "01:30:00",
//                "FINGERPRINTGUID": "{...}" },
//   "summary": { "title": "", "subject": "", "author": "", "keywords": "", "comments": "",
//                "hyperlinkBase": "", "lastSavedBy": "", "revisionNumber": "",
//                "custom": { "Client": "ACME" } },
//   "blocks":  [ { "name": "DOOR", "dynamic": false, "xref": "other.dwg" (path of an xref's drawing,
//                  absolute or relative to this file), "dynamicBlock": "WINDOW" (for an anonymous
//                  "*U.." instance of a dynamic block), "preview": "<base64 PNG>",
//                  "entities": [ ... ] } ],
//   "modelSpace": [ ...entities... ],
//   "layouts": [ { "name": "Layout1", "entities": [ ... ] } ],
//   "tableStyles": [ "Standard" ],
//   "dataLinks": [ { "handle": "40", "name": "Link1", "adapter": "<adapter id>", "connection": "<string>" } ]
// }
//
// Names starting with "*" are anonymous blocks. An entity is an object with "type" (Line, Circle,
// Text, MText, AttributeDefinition, BlockReference, MInsertBlock, MLeader, Table, Array) and the
// common properties "handle" (hex; give handles from 20 up, lower ones are the drawing's own),
// "layer", "color" ("ByLayer", "ByBlock" or an index), "linetype", "lineweight" (hundredths of a
// millimetre, or -1 by layer), "plotStyle", "material", "hyperlinks" ([{ "name", "description" }]),
// "visible", and "xrecords" ({ "<key>": [[code, value], ...] } in the extension dictionary:
// group codes 5 and 330-369 take a handle, 310-319 and 1004 base64 bytes, 290-299 a boolean).
// Points are [x, y, z], angles are radians. Per type:
//   Line: "start", "end"              Circle: "center", "radius"
//   Text: "text", "position"          MText: "text", "position"
//   AttributeDefinition: "tag", "text", "constant", "position"
//   BlockReference / MInsertBlock: "block", "position", "rotation", "scale",
//     "attributes": [{ "tag", "text", "visible" }],
//     "dynamic": [{ "name", "value", "show", "visible", "units" (NoUnits, Distance, Angular, Area) }]
//   MLeader: "block" (block content; none for text content), "attributes": { "<tag>": "<text>" }
//   Table: "position", "rows", "columns", "cells": [["a", "b"], ...],
//     "links": [{ "row", "column", "dataLink": "<handle>" }] (its graphics block "*T.." is made on reading)
//   Array (an associative array): "position", "rotation", "source": [entities], "items": [[x, y, z], ...]
//     (one displacement per item; its block "*A.." of the source entities is made on reading)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Color = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #region Reading

        internal static void Read(Database db, string fileName)
        {
            JsonNode root = JsonNode.Parse(File.ReadAllText(fileName)) ?? new JsonObject();
            var reader = new Reader(db, Path.GetDirectoryName(Path.GetFullPath(fileName)));
            reader.ReadAll(root);
        }

        sealed class Reader
        {
            readonly Database m_db;
            readonly string m_folder;
            readonly BlockTable m_blockTable;
            readonly List<Action> m_fixups = new List<Action>();
            int m_anonymous;

            public Reader(Database db, string folder)
            {
                m_db = db;
                m_folder = folder;
                m_blockTable = (BlockTable)db.BlockTableId.Object;
            }

            public void ReadAll(JsonNode root)
            {
                Reserve(root);
                ReadHeader(root["header"]);
                ReadSummary(root["summary"]);

                foreach (JsonNode name in Array(root["tableStyles"]))
                    AddTableStyle((string)name);
                var dataLinks = (DBDictionary)m_db.DataLinkDictionaryId.Object;
                foreach (JsonNode node in Array(root["dataLinks"]))
                {
                    var link = new DataLink
                    {
                        Name = Str(node["name"], ""),
                        DataAdapterId = Str(node["adapter"], ""),
                        ConnectionString = Str(node["connection"], ""),
                        m_handle = HandleOf(node),
                    };
                    dataLinks.SetAt(link.Name, link);
                }

                BlockTableRecord model = Block(SymbolUtilityServices.BlockModelSpaceName, true);
                Block(SymbolUtilityServices.BlockPaperSpaceName, true);
                var blocks = Array(root["blocks"]).ToList();
                foreach (JsonNode node in blocks)
                {
                    BlockTableRecord btr = Block((string)node["name"], false);
                    btr.IsDynamicBlock = Bool(node["dynamic"], false);
                    btr.PathName = Str(node["xref"], "");
                    string preview = Str(node["preview"], null);
                    if (preview != null)
                        btr.PreviewIcon = new Bitmap(new MemoryStream(Convert.FromBase64String(preview)));
                }
                foreach (JsonNode node in blocks)
                {
                    BlockTableRecord btr = (BlockTableRecord)m_blockTable[(string)node["name"]].Object;
                    string dynamicBlock = Str(node["dynamicBlock"], null);
                    if (dynamicBlock != null)
                        btr.DynamicBlockId = m_blockTable[dynamicBlock];
                    ReadEntities(btr, node["entities"]);
                }
                ReadEntities(model, root["modelSpace"]);
                int layout = 0;
                foreach (JsonNode node in Array(root["layouts"]))
                {
                    string name = layout++ == 0 ? SymbolUtilityServices.BlockPaperSpaceName : SymbolUtilityServices.BlockPaperSpaceName + (layout - 2);
                    BlockTableRecord btr = Block(name, true);
                    btr.LayoutName = Str(node["name"], "Layout" + layout);
                    ReadEntities(btr, node["entities"]);
                }
                foreach (Action fixup in m_fixups)
                    fixup();
            }

            void Reserve(JsonNode node)
            {
                if (node is JsonObject o)
                {
                    if (o["handle"] != null)
                        m_db.ReservedHandles.Add(HandleOf(o));
                    foreach (var kv in o)
                        Reserve(kv.Value);
                }
                else if (node is JsonArray a)
                    foreach (JsonNode item in a)
                        Reserve(item);
            }

            void ReadHeader(JsonNode h)
            {
                if (h == null)
                    return;
                m_db.Insunits = (UnitsValue)Int(h["INSUNITS"], (int)m_db.Insunits);
                m_db.Lunits = Int(h["LUNITS"], m_db.Lunits);
                m_db.Luprec = Int(h["LUPREC"], m_db.Luprec);
                m_db.Aunits = Int(h["AUNITS"], m_db.Aunits);
                m_db.Auprec = Int(h["AUPREC"], m_db.Auprec);
                m_db.LightingUnits = (byte)Int(h["LIGHTINGUNITS"], m_db.LightingUnits);
                m_db.DxEval = (short)Int(h["DXEVAL"], m_db.DxEval);
                // A DBMOD value in the file carries into the database here, unlike the host, where
                // DBMOD is not saved in the drawing and an opened drawing starts unmodified.
                m_db.Dbmod = (short)Int(h["DBMOD"], 0);
                m_db.Tdindwg = TimeSpan.Parse(Str(h["TDINDWG"], "0"), Inv);
                m_db.FingerprintGuid = Str(h["FINGERPRINTGUID"], m_db.FingerprintGuid);
            }

            void ReadSummary(JsonNode s)
            {
                if (s == null)
                    return;
                DatabaseSummaryInfo info = m_db.SummaryInfo;
                info.Title = Str(s["title"], "");
                info.Subject = Str(s["subject"], "");
                info.Author = Str(s["author"], "");
                info.Keywords = Str(s["keywords"], "");
                info.Comments = Str(s["comments"], "");
                info.HyperlinkBase = Str(s["hyperlinkBase"], "");
                info.LastSavedBy = Str(s["lastSavedBy"], "");
                info.RevisionNumber = Str(s["revisionNumber"], "");
                if (s["custom"] is JsonObject custom)
                    foreach (var kv in custom)
                        info.Custom[kv.Key] = (string)kv.Value;
            }

            void AddTableStyle(string name)
            {
                var dict = (DBDictionary)m_db.TableStyleDictionaryId.Object;
                if (dict.Contains(name))
                    return;
                var style = new TableStyle { Name = name };
                dict.SetAt(name, style);
                if (m_db.Tablestyle.IsNull)
                    m_db.Tablestyle = style.ObjectId;
            }

            BlockTableRecord Block(string name, bool layout)
            {
                if (m_blockTable.Has(name))
                    return (BlockTableRecord)m_blockTable[name].Object;
                var btr = new BlockTableRecord { Name = name, IsLayout = layout };
                m_blockTable.Add(btr);
                return btr;
            }

            void ReadEntities(BlockTableRecord owner, JsonNode entities)
            {
                foreach (JsonNode node in Array(entities))
                    ReadEntity(owner, node);
            }

            void ReadEntity(BlockTableRecord owner, JsonNode n)
            {
                string type = Str(n["type"], "");
                Entity ent;
                switch (type)
                {
                    case "Line":
                        ent = new Line { StartPoint = Point(n["start"]), EndPoint = Point(n["end"]) };
                        break;
                    case "Circle":
                        ent = new Circle { Center = Point(n["center"]), Radius = Dbl(n["radius"], 1) };
                        break;
                    case "Text":
                        ent = new DBText { TextString = Str(n["text"], ""), Position = Point(n["position"]) };
                        break;
                    case "MText":
                        ent = new MText { Contents = Str(n["text"], ""), Location = Point(n["position"]) };
                        break;
                    case "AttributeDefinition":
                        ent = new AttributeDefinition { Tag = Str(n["tag"], ""), TextString = Str(n["text"], ""), Constant = Bool(n["constant"], false), Position = Point(n["position"]) };
                        break;
                    case "BlockReference":
                    case "MInsertBlock":
                        ent = type == "BlockReference" ? new BlockReference() : new MInsertBlock();
                        break;
                    case "MLeader":
                        ent = new MLeader();
                        break;
                    case "Table":
                        ent = new Table();
                        break;
                    case "Array":
                        ent = new BlockReference { ArrayItems = Array(n["items"]).Select(p => Matrix3d.Displacement(Vector(p))).ToList() };
                        break;
                    default:
                        throw new InvalidDataException("Unknown entity type '" + type + "'.");
                }

                ent.m_handle = HandleOf(n);
                ent.Layer = Str(n["layer"], ent.Layer);
                ent.Linetype = Str(n["linetype"], ent.Linetype);
                ent.LineWeight = (LineWeight)Int(n["lineweight"], (int)ent.LineWeight);
                ent.PlotStyleName = Str(n["plotStyle"], ent.PlotStyleName);
                ent.Material = Str(n["material"], ent.Material);
                ent.Visible = Bool(n["visible"], true);
                JsonNode color = n["color"];
                if (color != null)
                    ent.Color = color.GetValueKind() == JsonValueKind.Number ? Color.FromColorIndex(ColorMethod.ByAci, (short)(int)color)
                        : string.Equals((string)color, "ByBlock", StringComparison.OrdinalIgnoreCase) ? Color.ByBlock : Color.ByLayer;
                foreach (JsonNode link in Array(n["hyperlinks"]))
                    ent.Hyperlinks.Add(new HyperLink { Name = Str(link["name"], ""), Description = Str(link["description"], "") });
                owner.AppendEntity(ent);

                if (ent is BlockReference inserted)
                {
                    inserted.Position = Point(n["position"]);
                    inserted.Rotation = Dbl(n["rotation"], 0);
                    if (n["scale"] != null)
                    {
                        Point3d s = Point(n["scale"]);
                        inserted.ScaleFactors = new Scale3d(s.X, s.Y, s.Z);
                    }
                }

                switch (ent)
                {
                    case Table table:
                        table.BlockTableRecord = Block("*T" + (++m_anonymous), false).ObjectId;
                        ReadTable(table, n);
                        break;
                    case BlockReference array when array.ArrayItems != null:
                        BlockTableRecord source = Block("*A" + (++m_anonymous), false);
                        array.BlockTableRecord = source.ObjectId;
                        ReadEntities(source, n["source"]);
                        foreach (ObjectId id in source)
                            array.ArraySourceEntities.Add(id);
                        break;
                    case BlockReference br:
                        br.BlockTableRecord = m_blockTable[Str(n["block"], "")];
                        foreach (JsonNode a in Array(n["attributes"]))
                            br.AppendAttribute(new AttributeReference { Tag = Str(a["tag"], ""), TextString = Str(a["text"], ""), Visible = Bool(a["visible"], true), Layer = ent.Layer });
                        foreach (JsonNode d in Array(n["dynamic"]))
                            br.m_dynamicProperties.Add(new DynamicBlockReferenceProperty
                            {
                                PropertyName = Str(d["name"], ""),
                                Value = Value(d["value"]),
                                Show = Bool(d["show"], true),
                                VisibleInCurrentVisibilityState = Bool(d["visible"], true),
                                UnitsType = (DynamicBlockReferencePropertyUnitsType)Enum.Parse(typeof(DynamicBlockReferencePropertyUnitsType), Str(d["units"], "NoUnits")),
                            });
                        break;
                    case MLeader leader:
                        ReadLeader(leader, n);
                        break;
                }

                if (n["xrecords"] is JsonObject xrecords)
                    m_fixups.Add(() => ReadXrecords(ent, xrecords));
            }

            void ReadLeader(MLeader leader, JsonNode n)
            {
                string block = Str(n["block"], null);
                var style = new MLeaderStyle { ContentType = block == null ? ContentType.MTextContent : ContentType.BlockContent };
                // Each leader gets a new style of its own, owned by no dictionary, with only its
                // content type set. In the host, multileader styles are kept by name in the
                // drawing's ACAD_MLEADERSTYLE dictionary and shared by the leaders that use them.
                leader.MLeaderStyle = m_db.Add(style, ObjectId.Null);
                if (block == null)
                    return;
                leader.BlockContentId = m_blockTable[block];
                var attributes = n["attributes"] as JsonObject;
                foreach (ObjectId id in (BlockTableRecord)leader.BlockContentId.Object)
                    if (id.Object is AttributeDefinition def && attributes?[def.Tag] != null)
                        leader.SetBlockAttribute(id, new AttributeReference { Tag = def.Tag, TextString = (string)attributes[def.Tag] });
            }

            void ReadTable(Table table, JsonNode n)
            {
                table.SetSize(Int(n["rows"], 1), Int(n["columns"], 1));
                int r = 0;
                foreach (JsonNode row in Array(n["cells"]))
                {
                    int c = 0;
                    foreach (JsonNode cell in Array(row))
                        table.Cells[r, c++].Value = Value(cell);
                    r++;
                }
                foreach (JsonNode link in Array(n["links"]))
                {
                    int row = Int(link["row"], 0), column = Int(link["column"], 0);
                    string handle = (string)link["dataLink"];
                    m_fixups.Add(() => table.Cells[row, column].DataLink = m_db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0));
                }
            }

            void ReadXrecords(DBObject owner, JsonObject xrecords)
            {
                var dict = new DBDictionary();
                owner.ExtensionDictionary = m_db.Add(dict, owner.ObjectId);
                foreach (var kv in xrecords)
                {
                    var rb = new ResultBuffer();
                    foreach (JsonNode pair in Array(kv.Value))
                        rb.Add(TypedValueOf((int)pair[0], pair[1]));
                    dict.SetAt(kv.Key, new Xrecord { Data = rb });
                }
            }

            TypedValue TypedValueOf(int code, JsonNode value)
            {
                if (code == 5 || code == 1005)
                    return new TypedValue(code, (string)value);
                if (code >= 330 && code <= 369)
                    return new TypedValue(code, m_db.GetObjectId(false, new Handle(Convert.ToInt64((string)value, 16)), 0));
                if ((code >= 310 && code <= 319) || code == 1004)
                    return new TypedValue(code, Convert.FromBase64String((string)value));
                if (code >= 290 && code <= 299)
                    return new TypedValue(code, (bool)value);
                if ((code >= 60 && code <= 79) || (code >= 170 && code <= 179))
                    return new TypedValue(code, (short)(int)value);
                if ((code >= 90 && code <= 99) || code == 1071)
                    return new TypedValue(code, (int)value);
                // Codes 10-39 and 1010-1013 are read as single doubles here, unlike the host,
                // where those group codes hold a whole 3D point. Integer codes outside the ranges
                // above, such as 280-289 or 1070, reach the string case.
                if ((code >= 10 && code <= 59) || (code >= 1010 && code <= 1059))
                    return new TypedValue(code, (double)value);
                return new TypedValue(code, (string)value);
            }

            long HandleOf(JsonNode n)
            {
                string handle = Str(n["handle"], null);
                return handle == null ? 0 : Convert.ToInt64(handle, 16);
            }
        }

        static IEnumerable<JsonNode> Array(JsonNode node) => node is JsonArray a ? a : Enumerable.Empty<JsonNode>();
        static string Str(JsonNode node, string fallback) => node == null ? fallback : node.GetValueKind() == JsonValueKind.String ? (string)node : node.ToJsonString();
        static int Int(JsonNode node, int fallback) => node == null ? fallback : (int)node;
        static double Dbl(JsonNode node, double fallback) => node == null ? fallback : (double)node;
        static bool Bool(JsonNode node, bool fallback) => node == null ? fallback : (bool)node;

        static Point3d Point(JsonNode node)
        {
            var a = node as JsonArray;
            if (a == null)
                return Point3d.Origin;
            return new Point3d((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0);
        }

        static Vector3d Vector(JsonNode node)
        {
            Point3d p = Point(node);
            return new Vector3d(p.X, p.Y, p.Z);
        }

        /// <summary>A number (double), a boolean or a string.</summary>
        static object Value(JsonNode node)
        {
            if (node == null)
                return null;
            switch (node.GetValueKind())
            {
                case JsonValueKind.Number: return (double)node;
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return (string)node;
            }
        }

        #endregion

        #region Writing

        internal static void Write(Database db, string fileName)
        {
            var root = new JsonObject
            {
                ["header"] = new JsonObject
                {
                    ["INSUNITS"] = (int)db.Insunits,
                    ["LUNITS"] = db.Lunits,
                    ["LUPREC"] = db.Luprec,
                    ["AUNITS"] = db.Aunits,
                    ["AUPREC"] = db.Auprec,
                    ["LIGHTINGUNITS"] = (int)db.LightingUnits,
                    ["DXEVAL"] = (int)db.DxEval,
                    ["TDINDWG"] = db.Tdindwg.ToString("c", Inv),
                    ["FINGERPRINTGUID"] = db.FingerprintGuid,
                },
                ["summary"] = new JsonObject
                {
                    ["title"] = db.SummaryInfo.Title,
                    ["subject"] = db.SummaryInfo.Subject,
                    ["author"] = db.SummaryInfo.Author,
                    ["keywords"] = db.SummaryInfo.Keywords,
                    ["comments"] = db.SummaryInfo.Comments,
                    ["hyperlinkBase"] = db.SummaryInfo.HyperlinkBase,
                    ["lastSavedBy"] = db.SummaryInfo.LastSavedBy,
                    ["revisionNumber"] = db.SummaryInfo.RevisionNumber,
                    ["custom"] = new JsonObject(db.SummaryInfo.Custom.Select(kv => new KeyValuePair<string, JsonNode>(kv.Key, kv.Value))),
                },
            };

            // Only the style names are written, so a style's settings other than its name don't
            // survive a save and a read here, unlike a host table style, which keeps its cell and
            // text settings in the drawing.
            var styles = new JsonArray();
            foreach (System.Collections.DictionaryEntry e in (DBDictionary)db.TableStyleDictionaryId.Object)
                styles.Add((JsonNode)(string)e.Key);
            root["tableStyles"] = styles;

            var links = new JsonArray();
            foreach (System.Collections.DictionaryEntry e in (DBDictionary)db.DataLinkDictionaryId.Object)
            {
                var link = (DataLink)((ObjectId)e.Value).Object;
                links.Add(new JsonObject { ["handle"] = link.Handle.ToString(), ["name"] = (string)e.Key, ["adapter"] = link.DataAdapterId, ["connection"] = link.ConnectionString });
            }
            root["dataLinks"] = links;

            var blocks = new JsonArray();
            var layouts = new JsonArray();
            foreach (ObjectId id in (BlockTable)db.BlockTableId.Object)
            {
                var btr = (BlockTableRecord)id.Object;
                if (btr.IsLayout)
                {
                    if (SymbolUtilityServices.IsBlockModelSpaceName(btr.Name))
                        root["modelSpace"] = Entities(btr);
                    else if (btr.LayoutName != null)
                        layouts.Add(new JsonObject { ["name"] = btr.LayoutName, ["entities"] = Entities(btr) });
                    continue;
                }
                if (btr.Name.StartsWith("*A", StringComparison.Ordinal) || btr.Name.StartsWith("*T", StringComparison.Ordinal) || btr.IsDependent)
                    continue;
                var block = new JsonObject { ["name"] = btr.Name, ["dynamic"] = btr.IsDynamicBlock };
                if (btr.PathName.Length > 0)
                    block["xref"] = btr.PathName;
                if (!btr.DynamicBlockId.IsNull)
                    block["dynamicBlock"] = ((BlockTableRecord)btr.DynamicBlockId.Object).Name;
                if (btr.PreviewIcon != null)
                {
                    var ms = new MemoryStream();
                    btr.PreviewIcon.Save(ms, ImageFormat.Png);
                    block["preview"] = Convert.ToBase64String(ms.ToArray());
                }
                block["entities"] = btr.IsFromExternalReference ? new JsonArray() : Entities(btr);
                blocks.Add(block);
            }
            root["blocks"] = blocks;
            root["layouts"] = layouts;

            File.WriteAllText(fileName, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        static JsonArray Entities(BlockTableRecord btr)
        {
            var list = new JsonArray();
            foreach (ObjectId id in btr)
                list.Add(EntityNode((Entity)id.Object));
            return list;
        }

        static JsonNode EntityNode(Entity ent)
        {
            var n = new JsonObject { ["type"] = "", ["handle"] = ent.Handle.ToString(), ["layer"] = ent.Layer };
            switch (ent)
            {
                case Line line:
                    n["type"] = "Line"; n["start"] = Point(line.StartPoint); n["end"] = Point(line.EndPoint);
                    break;
                case Circle circle:
                    n["type"] = "Circle"; n["center"] = Point(circle.Center); n["radius"] = circle.Radius;
                    break;
                case AttributeDefinition def:
                    n["type"] = "AttributeDefinition"; n["tag"] = def.Tag; n["text"] = def.TextString; n["constant"] = def.Constant; n["position"] = Point(def.Position);
                    break;
                case DBText text:
                    n["type"] = "Text"; n["text"] = text.TextString; n["position"] = Point(text.Position);
                    break;
                case MText mtext:
                    n["type"] = "MText"; n["text"] = mtext.Contents; n["position"] = Point(mtext.Location);
                    break;
                case MLeader leader:
                    n["type"] = "MLeader";
                    if (!leader.BlockContentId.IsNull)
                    {
                        n["block"] = ((BlockTableRecord)leader.BlockContentId.Object).Name;
                        var attributes = new JsonObject();
                        foreach (var kv in leader.m_blockAttributes)
                            attributes[kv.Value.Tag] = kv.Value.TextString;
                        n["attributes"] = attributes;
                    }
                    break;
                case Table table:
                    n["type"] = "Table";
                    n["position"] = Point(table.Position);
                    n["rows"] = table.Rows.Count;
                    n["columns"] = table.Columns.Count;
                    n["cells"] = new JsonArray(table.m_values.Select(row => (JsonNode)new JsonArray(row.Select(CellValue).ToArray())).ToArray());
                    n["links"] = new JsonArray(table.m_links.Where(kv => !kv.Value.IsNull)
                        .Select(kv => (JsonNode)new JsonObject { ["row"] = kv.Key.Item1, ["column"] = kv.Key.Item2, ["dataLink"] = kv.Value.Handle.ToString() }).ToArray());
                    break;
                case BlockReference array when array.ArrayItems != null:
                    n["type"] = "Array";
                    n["position"] = Point(array.Position);
                    n["rotation"] = array.Rotation;
                    n["source"] = Entities((BlockTableRecord)array.BlockTableRecord.Object);
                    n["items"] = new JsonArray(array.ArrayItems.Select(m => (JsonNode)Point(Point3d.Origin.TransformBy(m))).ToArray());
                    break;
                case BlockReference br:
                    n["type"] = br is MInsertBlock ? "MInsertBlock" : "BlockReference";
                    n["block"] = br.Name;
                    n["position"] = Point(br.Position);
                    n["rotation"] = br.Rotation;
                    n["scale"] = new JsonArray(br.ScaleFactors.X, br.ScaleFactors.Y, br.ScaleFactors.Z);
                    n["attributes"] = new JsonArray(br.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)id.Object)
                        .Select(a => (JsonNode)new JsonObject { ["tag"] = a.Tag, ["text"] = a.TextString, ["visible"] = a.Visible }).ToArray());
                    n["dynamic"] = new JsonArray(br.m_dynamicProperties.Select(d => (JsonNode)new JsonObject
                    {
                        ["name"] = d.PropertyName, ["value"] = CellValue(d.Value), ["show"] = d.Show,
                        ["visible"] = d.VisibleInCurrentVisibilityState, ["units"] = d.UnitsType.ToString(),
                    }).ToArray());
                    break;
            }

            n["color"] = ent.Color.ColorMethod == ColorMethod.ByLayer ? "ByLayer" : ent.Color.ColorMethod == ColorMethod.ByBlock ? "ByBlock" : (JsonNode)(int)ent.Color.ColorIndex;
            n["linetype"] = ent.Linetype;
            n["lineweight"] = (int)ent.LineWeight;
            n["plotStyle"] = ent.PlotStyleName;
            n["material"] = ent.Material;
            n["visible"] = ent.Visible;
            n["hyperlinks"] = new JsonArray(ent.Hyperlinks.Select(h => (JsonNode)new JsonObject { ["name"] = h.Name, ["description"] = h.Description }).ToArray());
            if (ent.ExtensionDictionary.Object is DBDictionary dict)
            {
                var xrecords = new JsonObject();
                foreach (System.Collections.DictionaryEntry e in dict)
                    if (((ObjectId)e.Value).Object is Xrecord rec && rec.Data != null)
                        xrecords[(string)e.Key] = new JsonArray(rec.Data.AsArray().Select(tv => (JsonNode)new JsonArray(tv.TypeCode, TypedValueNode(tv))).ToArray());
                n["xrecords"] = xrecords;
            }
            return n;
        }

        static JsonNode TypedValueNode(TypedValue tv)
        {
            switch (tv.Value)
            {
                case ObjectId id: return id.Handle.ToString();
                case byte[] bytes: return Convert.ToBase64String(bytes);
                case bool b: return b;
                case short s: return s;
                case int i: return i;
                case double d: return d;
                default: return tv.Value?.ToString();
            }
        }

        static JsonNode CellValue(object value)
        {
            switch (value)
            {
                case null: return null;
                case double d: return d;
                case bool b: return b;
                default: return value.ToString();
            }
        }

        static JsonNode Point(Point3d p) => new JsonArray(p.X, p.Y, p.Z);

        #endregion
    }
}
