/*
 * Column definition for a table: names, formula, filter, flags, subtotal mode, combine mode and
 * format, with JSON round-tripping. FormatInfo holds the current format, and OriginalFormatInfo
 * keeps the one to revert to; setting the original also resets the current. Changing CombineMode
 * first raises CombineModeChanging, whose handlers can cancel, and then CombineModeChanged with
 * the old and new modes.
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
	#region CombineModeChangedEventArgs

	internal class CombineModeChangedEventArgs : System.EventArgs
	{
		DxCombineMode m_oldMode;
		DxCombineMode m_newMode;

		public CombineModeChangedEventArgs(DxCombineMode oldMode, DxCombineMode newMode)
		{
			m_newMode = newMode;
			m_oldMode = oldMode;
		}

		public DxCombineMode OldMode
		{
			get { return m_oldMode; }
		}

		public DxCombineMode NewMode
		{
			get { return m_newMode; }
		}
	}

	internal class CombineModeChangingEventArgs : CombineModeChangedEventArgs
	{
		bool m_bCancel;

		public CombineModeChangingEventArgs(DxCombineMode oldMode, DxCombineMode newMode) : base(oldMode, newMode)
		{
			m_bCancel = false;
		}

		/// <summary>
		/// Starts false; all handlers share one args object, so the value left after the last
		/// handler runs decides whether the change is dropped.
		/// </summary>
		public bool	Cancel
		{
			get { return m_bCancel; }
			set	{ m_bCancel = value;}
		}
	}

	#endregion

	[Serializable]
	public class DxColumn2 : IDxColumn2, IJsonSerializable
	{
		#region IDxColumn Members

		public DxColumn2()
		{
		}

		/// <summary>
		/// MemberwiseClone makes a shallow copy; the FormatInfo structs are copied by value, but
		/// the event backing fields are copied too, so the copy raises events to the same
		/// subscribers.
		/// </summary>
		public DxColumn2 CreateCopy()
		{
			return MemberwiseClone() as DxColumn2;
		}

		/// <summary>
		/// Keys written here must match those read in FromJsonNode; both OriginalFormatInfo and
		/// combineMode are written on every call.
		/// </summary>
		public JsonNode ToJsonNode()
		{
			return new JsonObject()
			{
				["strGlobalName"] = JsonHelper.SerializeToJson(m_strGlobalName),
				["strDisplayName"] = JsonHelper.SerializeToJson(m_strDisplayName),
				["strFormula"] = JsonHelper.SerializeToJson(m_strFormula),
				["strDisplayedFormula"] = JsonHelper.SerializeToJson(m_strDisplayedFormula),
				["strFilter"] = JsonHelper.SerializeToJson(m_strFilter),
				["FormatInfo"] = JsonHelper.SerializeToJson(m_formatInfo),
				["OriginalFormatInfo"] = JsonHelper.SerializeToJson(m_orignalFormatInfo),
				["flags"] = JsonHelper.SerializeToJson(m_flags),
				["subTotalMode"] = JsonHelper.SerializeToJson(m_subTotalMode),
				["combineMode"] = JsonHelper.SerializeToJson(m_combineMode)
			};
		}

		/// <summary>
		/// Fields are assigned directly, so loading never raises the CombineMode events.
		/// </summary>
		public void FromJsonNode(JsonNode jsonNode)
		{
			m_strGlobalName = JsonHelper.DeserializeFromJson<string>(jsonNode["strGlobalName"]);
			m_strDisplayName = JsonHelper.DeserializeFromJson<string>(jsonNode["strDisplayName"]);
			m_strFormula = JsonHelper.DeserializeFromJson<string>(jsonNode["strFormula"]);
			m_strDisplayedFormula = JsonHelper.DeserializeFromJson<string>(jsonNode["strDisplayedFormula"]);
			m_strFilter = JsonHelper.DeserializeFromJson<string>(jsonNode["strFilter"]);
			// If OriginalFormatInfo is absent it is copied from this value, so reverting restores
			// the loaded format; a missing combineMode becomes Separate.
			m_formatInfo = JsonHelper.DeserializeFromJson<FormatInfo>(jsonNode["FormatInfo"]);

			// Original format info is backwards compatible, so check for it's existance first
			if (jsonNode["OriginalFormatInfo"] != null)
				m_orignalFormatInfo = JsonHelper.DeserializeFromJson<FormatInfo>(jsonNode["OriginalFormatInfo"]);
			else
				m_orignalFormatInfo = m_formatInfo;

			m_flags = JsonHelper.DeserializeFromJson<DxColumnFlags>(jsonNode["flags"]);
			m_subTotalMode = JsonHelper.DeserializeFromJson<DxSubTotalMode>(jsonNode["subTotalMode"]);

			// CombineMode is backwards compatible, so check for existance first
			if (jsonNode["combineMode"] != null)
				m_combineMode = JsonHelper.DeserializeFromJson<DxCombineMode>(jsonNode["combineMode"]);
			else
				m_combineMode = DxCombineMode.Separate;
		}

		public string GlobalName
		{
			get { return m_strGlobalName; }
			set { m_strGlobalName = value; }
		}

		public string DisplayName
		{
			get { return m_strDisplayName; }
			set { m_strDisplayName = value; }
		}

		/// <summary>
		/// Formula reads and writes m_strDisplayedFormula, serialized as strDisplayedFormula, while
		/// DisplayedFormula uses m_strFormula, serialized as strFormula.
		/// </summary>
		public string Formula
		{
			get { return m_strDisplayedFormula; }
			set { m_strDisplayedFormula = value; }
		}

		public string DisplayedFormula
		{
			get { return m_strFormula; }
			set { m_strFormula = value; }
		}

		public DxColumnFlags Flags
		{
			get { return m_flags; }
			set { m_flags = value; }
		}

		public DxSubTotalMode SubTotalMode
		{
			get { return m_subTotalMode; }
			set { m_subTotalMode = value; }
		}

		public string Filter
		{
			get { return m_strFilter; }
			set { m_strFilter = value; }
		}

		public FormatInfo FormatInfo
		{
			get { return m_formatInfo; }
			set { m_formatInfo = value; }
		}

		public FormatInfo OriginalFormatInfo
		{
			get { return m_orignalFormatInfo; }
			// Assigning the original overwrites the current format too; reverting is FormatInfo =
			// OriginalFormatInfo, and setting FormatInfo alone leaves the original untouched.
			set
			{
				m_orignalFormatInfo = value;
				m_formatInfo = value;
			}
		}

		public DxCombineMode CombineMode
		{
			get { return m_combineMode; }
			set
			{
				// An equal value returns without raising either event; if a Changing handler sets
				// Cancel, the field keeps its old value and CombineModeChanged is not raised.
				if (m_combineMode != value)
				{
					DxCombineMode oldMode = m_combineMode;
					if (CombineModeChanging != null)
					{
						CombineModeChangingEventArgs args = new CombineModeChangingEventArgs(oldMode, value);
						CombineModeChanging(this, args);
						if (args.Cancel == true)
							return;
					}

					// Set before CombineModeChanged runs, so its handlers already read the new
					// mode from CombineMode.
					m_combineMode = value;

					if (CombineModeChanged != null && oldMode != value)
						CombineModeChanged(this, new CombineModeChangedEventArgs(oldMode, m_combineMode));
				}
			}
		}

		internal event CombineModeChangedEventHandler CombineModeChanged;
		internal event CombineModeChangingEventHandler CombineModeChanging;

		string m_strGlobalName;
		string m_strDisplayName;
		string m_strFormula;
		string m_strDisplayedFormula;
		DxColumnFlags m_flags = DxColumnFlags.None;
		/// <summary>
		/// Filter starts as an empty string, while the name and formula strings start null.
		/// </summary>
		string m_strFilter = "";
		DxSubTotalMode m_subTotalMode;
		DxCombineMode m_combineMode;

		//store original format info away in the column, in case user wants to revert (remove formatting)
		FormatInfo m_formatInfo;
		FormatInfo m_orignalFormatInfo;

		#endregion
	}
}
