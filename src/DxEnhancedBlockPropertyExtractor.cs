/*
 * Reads the shown dynamic-block properties of block references. InitExtract checks the object type
 * and fills a table of visible properties keyed by global name; GetDxPropertyNames and
 * GetDxProperty read that table; DoneExtract clears it. Calls for one object must therefore come
 * between its InitExtract and DoneExtract. Values are returned as text, flagged as angle or
 * distance where the property has those units.
 */
using System;
using System.Collections;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.JsonSerializable;

namespace Autodesk.AutoCAD.DataExtraction
{
	[Serializable]
	class DxEnhancedBlockPropertyExtractor : IDxPropertyExtractor, IJsonSerializable
	{
		/// <summary>
		/// Per-object state that is rebuilt for each object and never persisted.
		/// </summary>
		[NonSerialized]
		private Hashtable m_props;

		public DxEnhancedBlockPropertyExtractor() { }

		public JsonNode ToJsonNode()
		{
			throw new NotSupportedException();
		}
		public void FromJsonNode(JsonNode jsonNode)
		{
		}

		public bool InitExtract(DBObject obj)
		{
			if (obj == null)
				return false;
			Type ot = obj.GetType();
			// Accepts BlockReference and its subclasses.
			if (ot != InputType && !ot.IsSubclassOf(InputType))
				return false;
			BlockReference blkRef = obj as BlockReference;
			if (!blkRef.IsDynamicBlock)
				return false;
			if (blkRef == null)
				return false;
			using (DynamicBlockReferencePropertyCollection props = blkRef.DynamicBlockReferencePropertyCollection)
			{
				if (props == null)
					return false;
				m_props = new Hashtable(props.Count);
				foreach (DynamicBlockReferenceProperty dbrProp in props)
				{
					if (dbrProp.Show)
					{
						string globalName = Template.DynamicPropToGlobalName(dbrProp.PropertyName, 0);
						// Properties that map to the same global name overwrite each other, so the
						// last one wins.
						m_props[globalName] = dbrProp;
					}
				}
				// Returns false when the block shows no properties, so the caller skips it.
				return ((m_props != null) && (m_props.Count > 0));
			}
		}

		public void DoneExtract()
		{
			m_props = null;
		}

		public string Name
		{
			get
			{
				return "AcDxPropName_DynamicBlockProperties";
			}
		}

		public Type InputType
		{
			get { return typeof(BlockReference); }
		}

		public string[] GetDxPropertyNames()
		{
			if (m_props == null)
				return null;
			string[] names = new string[m_props.Count];
			int i = 0;
			foreach (DictionaryEntry entry in m_props)
				names[i++] = entry.Key as string;
			return names;
		}

		public IDxProperty GetDxProperty(string globalPropName)
		{
			if (m_props == null)
				return null;
			if (globalPropName == null || globalPropName.Length == 0)
				return null;
			if (!m_props.Contains(globalPropName))
				return null;
			DynamicBlockReferenceProperty prop = m_props[globalPropName] as DynamicBlockReferenceProperty;
			if (prop == null || prop.Value == null)
				return null;
			String value = prop.Value.ToString();
			if (value == null)
				return null;
			// The angle and distance flags decide which formatter DxProperty.NewColumn attaches;
			// area and unitless values get the default flags only.
			PropertyFlags flags = DefaultPropertyExtractors.DefaultPropertyFlags;
			switch (prop.UnitsType)
			{
				case DynamicBlockReferencePropertyUnitsType.Angular:
					flags |= PropertyFlags.FloatTypeAngle;
					break;
				case DynamicBlockReferencePropertyUnitsType.Distance:
					flags |= PropertyFlags.FloatTypeDistance;
					break;
				case DynamicBlockReferencePropertyUnitsType.NoUnits:
					break;
				case DynamicBlockReferencePropertyUnitsType.Area:
					break;
				default:
					break;
			}
			return new DxProperty(globalPropName, prop.PropertyName, this, typeof(BlockReference), flags, value);
		}
	}
}
