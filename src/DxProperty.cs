/*
 * Holds one extracted property value together with its names, source extractor, declaring type and
 * flags. NewColumn turns it into a report column, choosing a value formatter from the flags.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
	class DxProperty : IDxProperty
	{
		private IDxPropertyExtractor m_extractor;
		private string m_name;
		private string m_displayName;
		private Type m_declaringType;
		private object m_value;
		/// <summary>
		/// Kept only to set up the column in NewColumn; it has no public accessor.
		/// </summary>
		private PropertyFlags m_flags;

		internal DxProperty(string name,
								string displayName,
								IDxPropertyExtractor extractor,
								Type declaringType,
								PropertyFlags flags,
								object propValue)
		{
			m_name = name;
			m_displayName = displayName;
			m_extractor = extractor;
			m_declaringType = declaringType;
			m_flags = flags;
			m_value = propValue;
		}

		virtual public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		virtual public string DisplayName
		{
			get { return m_displayName; }
			set { m_displayName = value; }
		}

		virtual public IDxPropertyExtractor Extractor
		{
			get { return m_extractor; }
		}

		virtual public Type DeclaringType
		{
			get { return m_declaringType; }
		}

		virtual public object Value
		{
			get { return m_value; }
		}

		/// <summary>
		/// Flags are checked in order distance, angle, scale factor, and only the first match gets
		/// a formatter. A property with none of these bits gets a column with no formatter, so
		/// ApplyFormattingToExtractedData copies its values unchanged.
		/// </summary>
		virtual public IDxColumn NewColumn()
		{
			DxColumn column = new DxColumn(this);
			column.Flags = m_flags;
			if ((column.Flags & PropertyFlags.FloatTypeDistance) == PropertyFlags.FloatTypeDistance)
				column.ValueFormatter = new DxRealFormatter(FloatType.Distance, -1);
			else if ((column.Flags & PropertyFlags.FloatTypeAngle) == PropertyFlags.FloatTypeAngle)
				column.ValueFormatter = new DxRealFormatter(FloatType.Angle, (int)AngularUnitFormat.Current);
			else if ((column.Flags & PropertyFlags.FloatTypeScaleFactor) == PropertyFlags.FloatTypeScaleFactor)
				column.ValueFormatter = new DxRealFormatter(FloatType.ScaleFactor, (int)DistanceUnitFormat.Decimal);
			return column;
		}
	}//class
}
