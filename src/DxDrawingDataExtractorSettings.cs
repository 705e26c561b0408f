/*
 * Holds the settings for one drawing data extraction: the drawing file list, the chosen type
 * descriptors with their properties, the selected object handles, the extract flags and a
 * block-name-to-image map. ToJsonNode and FromJsonNode round-trip these five values under the same
 * five keys, with handles written as their numeric values and rebuilt as Handle objects on
 * reading. SetSelectedTypesAndProperties builds the selected descriptor list by filtering
 * discovered descriptors by name. The block-file flag and block-name list are marked NonSerialized
 * and are left out of the JSON.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using System.Drawing;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
    // PUBLIC CLASSES (ALPHABETICAL)

    [Serializable()]
    public class DxDrawingDataExtractorSettings : IDxDrawingDataExtractorSettings, IJsonSerializable
    {
        // CONSTRUCTION

        public DxDrawingDataExtractorSettings()
        {

        }

        // IJSONSERIALIZABLE

        public void FromJsonNode(JsonNode jsonNode)
        {
            // Each serialized field is replaced by what the node holds under its key, so these
            // keys must stay identical to the ones ToJsonNode writes, including the capitalized
            // "BlockNameToImageMap".
            m_fileList = JsonHelper.DeserializeFromJson<IDxFileList>(jsonNode["fileList"]);
            m_selectedTypesAndProperties = JsonHelper.DeserializeFromJson<List<IDxTypeDescriptor>>(jsonNode["selectedTypesAndProperties"]);

            List<long> selectedObjectHandlesLong = JsonHelper.DeserializeFromJson<List<long>>(jsonNode["selectedObjectHandles"]);
            // ConvertAll rebuilds each stored long into a Handle through LongToHandle, keeping the
            // list order the handles were saved in.
            m_selectedObjectHandles = selectedObjectHandlesLong.ConvertAll(new Converter<long, Handle>(LongToHandle));

            m_extractFlags = JsonHelper.DeserializeFromJson<ExtractFlags>(jsonNode["extractFlags"]);
            m_blockNameToImageMap = JsonHelper.DeserializeFromJson<Dictionary<string, Bitmap>>(jsonNode["BlockNameToImageMap"]);
        }

        public JsonNode ToJsonNode()
        {
            JsonObject rootJsonObject = new JsonObject();
            

            rootJsonObject["fileList"] = JsonHelper.SerializeToJson(m_fileList);
            rootJsonObject["selectedTypesAndProperties"] = JsonHelper.SerializeToJson(m_selectedTypesAndProperties);
            // Handle objects are converted to their long Value before serializing, the inverse of
            // the conversion in FromJsonNode.
            List<long> selectedObjectHandlesLong = m_selectedObjectHandles.ConvertAll(new Converter<Handle, long>(HandleToLong));
            rootJsonObject["selectedObjectHandles"] = JsonHelper.SerializeToJson(selectedObjectHandlesLong);
            rootJsonObject["extractFlags"] = JsonHelper.SerializeToJson(m_extractFlags);
            rootJsonObject["BlockNameToImageMap"] = JsonHelper.SerializeToJson(m_blockNameToImageMap);

            return rootJsonObject;
        }

        // helper functions to perform the conversion Handle to long and vice versa
        private long HandleToLong(Handle hand)
        {
            return hand.Value;
        }

        /// <summary>
        /// Used as a Converter delegate for List.ConvertAll; HandleToLong plays the same role in
        /// the opposite direction.
        /// </summary>
        private Handle LongToHandle(long val) { 
            return new Handle(val);
        }

        // PUBLIC PROPERTIES (ALPHABETICAL)

        public IDxFileList DrawingList
        {
            get
            {
                return m_fileList;
            }
            set
            {
                m_fileList = value;
            }
        }

        public List<Handle> SelectedObjects
        {
            get
            {
                return m_selectedObjectHandles;
            }
            set
            {
                m_selectedObjectHandles = value;
            }
        }
        public List<IDxTypeDescriptor> SelectedTypesAndProperties
        {
            get
            {
                return m_selectedTypesAndProperties;
            }
            set
            {
                m_selectedTypesAndProperties = value;
            }
        }
        public ExtractFlags ExtractFlags
        {
            get
            {
                return m_extractFlags;
            }
            set
            {
                m_extractFlags = value;
            }
        }
        /// <summary>
        /// Getter only, so callers fill the existing dictionary in place; FromJsonNode swaps in a
        /// new instance, so a reference taken earlier stops reflecting the settings.
        /// </summary>
        public Dictionary<string, Bitmap> BlockToImageMap
        {
            get
            {
                return m_blockNameToImageMap;
            }
        }

        /// <summary>
        /// Not written by ToJsonNode and excluded from binary serialization, so it must be set
        /// again after the settings are reloaded.
        /// </summary>
        internal bool IsFromBlkFile 
        {
            get { return m_isFromBlkFile; }
            set { m_isFromBlkFile = value; }        
        }

        /// <summary>
        /// Getter only and never persisted; callers add names to this list in place.
        /// </summary>
        internal List<string> BlkBlockNames
        {
            get
            {
                return m_blkBlockNames;
            }
        }

        // PUBLIC METHODS (ALPHABETICAL)

        public void SetSelectedTypesAndProperties(
            List<IDxTypeDescriptor> discoveredTypesAndProps,
            List<string> selectedTypeNames,
            List<string> selectedPropertyNames
        )
        {
            // All three arguments are checked before any work, so a null argument leaves the
            // current selection unchanged.
            if (discoveredTypesAndProps == null)
            {
                throw new ArgumentNullException("discoveredTypesAndProps");
            }

            if (selectedTypeNames == null)
            {
                throw new ArgumentNullException("selectedTypeNames");
            }

            if (selectedPropertyNames == null)
            {
                throw new ArgumentNullException("selectedPropertyNames");
            }

            // This will only create copies of the type descriptors that are in
            // the list of selected type names.

            List<IDxTypeDescriptor> selectedTypesAndProps = new List<IDxTypeDescriptor>(selectedTypeNames.Count);

            // The outer loop runs over the selected names, so the result follows their order, and
            // the break keeps only the first descriptor whose GlobalName matches by ordinal,
            // case-sensitive comparison. For example, discovered [Line, Circle] with selected
            // [Circle, Arc, Line] gives copies of Circle then Line; Arc has no match and is
            // skipped, and a repeated name yields a repeated copy.
            foreach (string selectedTypeName in selectedTypeNames)
            {
                foreach (IDxTypeDescriptor discoveredTypeAndProp in discoveredTypesAndProps)
                {
                    if (string.Compare(discoveredTypeAndProp.GlobalName, selectedTypeName, StringComparison.Ordinal) == 0)
                    {
                        // The same property-name list is passed to CreateCopy for every selected
                        // type.
                        selectedTypesAndProps.Add(discoveredTypeAndProp.CreateCopy(selectedPropertyNames));

                        break;
                    }
                }
            }

            // Replaces the previous selection as a whole rather than merging with it.
            SelectedTypesAndProperties = selectedTypesAndProps;
        }
        
        // PRIVATE MEMBERS

        private ExtractFlags m_extractFlags;

        /// <summary>
        /// Collection fields start empty rather than null, so a freshly built instance can be
        /// serialized and its properties read without null checks.
        /// </summary>
        private IDxFileList m_fileList = new DxFileList();
        private List<IDxTypeDescriptor> m_selectedTypesAndProperties = new List<IDxTypeDescriptor>();
        private List<Handle> m_selectedObjectHandles = new List<Handle>();
        private Dictionary<string, Bitmap> m_blockNameToImageMap = new Dictionary<string, Bitmap>();

        [NonSerialized]
        private bool m_isFromBlkFile;

        [NonSerialized]
        private List<string> m_blkBlockNames = new List<string>();
    }
}
