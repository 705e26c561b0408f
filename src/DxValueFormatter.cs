/*
 * Turns raw extracted values into display values and back. DxAliasFormatter swaps a value's text
 * for a mapped alias when that text is a key. DxRealFormatter reads its flags as distance, scale
 * factor or angle and uses the AutoCAD Converter with the stored unit mode to produce or parse
 * text, passing other values through unchanged. Its static helpers parse a string by trying plain
 * number syntax first and then each distance and angle unit format in turn. Both formatters can be
 * loaded from JSON but not written to it.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Runtime;
namespace Autodesk.AutoCAD.DataExtraction
{
    using JsonSerializable = Autodesk.AutoCAD.JsonSerializable;

    [Serializable]
    internal class DxAliasFormatter : IDxValueFormatter, JsonSerializable.IJsonSerializable
    {
        public DxAliasFormatter()
        {
        }

        /// <summary>
        /// Lookup uses the value's exact ToString text, so matching is case sensitive; an unmapped
        /// value comes back as text, not as the original object, so the integer 5 with no alias
        /// yields the string "5".
        /// </summary>
        public virtual Object Format(Object val)
        {
            if (val == null)
            {
                return null;
            }

            string valStr = val.ToString();
            if (m_dict.ContainsKey(valStr))
            {
                return m_dict[valStr].ToString();
            }
            else
            {
                return valStr;
            }
        }

        public Dictionary<string, string> dict
        {
            get { return m_dict; }
        }

        public void FromJsonNode(JsonNode jsonNode)
        {
            // A missing or null dictionary leaves the current aliases in place rather than
            // clearing them.
            Dictionary<string, string> dictionary = JsonSerializable.JsonHelper.DeserializeFromJson<Dictionary<string, string>>(jsonNode["dictionary"]);
            if (dictionary != null)
            {
                m_dict = dictionary;
            }
        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }

        protected Dictionary<string, string> m_dict = new Dictionary<string, string>();
    }
    [Serializable]
    internal class DxRealFormatter : IDxRealFormatter, IDxValueFormatter, JsonSerializable.IJsonSerializable
    {
        public DxRealFormatter()
        { }
        /// <summary>
        /// unitMode is the integer value of a DistanceUnitFormat or an AngularUnitFormat; which one
        /// applies depends on the flag that Format and UnFormat test.
        /// </summary>
        public DxRealFormatter(FloatType floatType, int unitMode)
        {
            m_floatType = floatType;
            if ((m_floatType & FloatType.ScaleFactor) == FloatType.ScaleFactor)
            {// Scale factor always uses Decimal units for display only.
                m_unitMode = (int)(DistanceUnitFormat.Decimal);
            }
            else
            { m_unitMode = unitMode; }
        }
        public static bool ContainsDigits(string s)
        {
            foreach (char c in s)
            {
                if (Char.IsDigit(c))
                { return true; }
            }
            return false;
        }
        /// <summary>
        /// True when the string has at least one digit and otherwise only the characters . , - +
        /// and lower-case e, so "1.5e3" and "-2" pass while "3'" and "E5" fail; passing does not
        /// mean double.Parse succeeds, as with "1-2".
        /// </summary>
        public static bool IsUnitlessNumber(string s)
        {
            bool needDigit = true;
            foreach (char c in s)
            {
                if (Char.IsDigit(c))
                {
                    needDigit = false;
                }
                else if (
                    ((c != '.') &&
                     (c != ',') &&
                     (c != '-') && // negative sign
                     (c != '+') && // positive sign
                     (c != 'e') // scientific notation
                     ))
                { return false; }
            }
            return (needDigit == false);
        }
        /// <summary>
        /// Returns whether parsing succeeded, and null or empty input counts as success with d = 0.
        /// "12.5" takes the plain parse; a string with a unit mark is tried with each
        /// DistanceUnitFormat before any AngularUnitFormat, and the first format Converter accepts
        /// wins, so a string valid as both is read as a distance.
        /// </summary>
        public static bool StringToDouble(string s, out double d)
        {
            d = 0.0;
            if ((s == null) || (s.Length == 0))
            { return true; }
            if (IsUnitlessNumber(s))
            { return UnitlessStringToDouble(s, out d); }
            //
            // Strings with units must have at least one digit
            //
            if (ContainsDigits(s) == false)
            { return false; }
            //
            // We have to guess the unit's type.
            //
            foreach (DistanceUnitFormat uf in
                Enum.GetValues(typeof(DistanceUnitFormat)))
            {
                if (StringToDistance(s, uf, out d))
                {
                    return true;
                }
            }
            foreach (AngularUnitFormat uf in
                Enum.GetValues(typeof(AngularUnitFormat)))
            {
                if (StringToAngle(s, uf, out d))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Converter reports failure by throwing, and these wrappers turn that into a false result
        /// with d left at 0.
        /// </summary>
        protected static bool StringToDistance(string s, DistanceUnitFormat uf,
            out double d)
        {
            d = 0.0;
            try
            {
                d = Converter.StringToDistance(s, uf);
                return true;
            }
            catch { }
            return false;
        }
        protected static bool StringToAngle(string s, AngularUnitFormat uf,
            out double d)
        {
            d = 0.0;
            try
            {
                d = Converter.StringToAngle(s, uf);
                return true;
            }
            catch { }
            return false;
        }
        protected static bool UnitlessStringToDouble(string s, out double d)
        {
            d = 0.0;
            try
            {
                // double.Parse uses the current culture, so whether ',' is read as a decimal or a
                // group separator depends on it.
                d = double.Parse(s);
                return true;
            }
            catch { }
            return false;
        }
        //
        // IDxValueFormatter
        //
        public virtual Object Format(Object inVal)
        {
            Object val = inVal;
            // Strings are parsed only as plain numbers here; a string with units, or any other
            // string that fails to parse, is returned unchanged.
            if (val is string)
            {
                double d;
                if (UnitlessStringToDouble(val as string, out d))
                {
                    val = d;
                }
                else
                { return val; } // don't format - error
            }
            // null gives null and DBNull passes through, so empty database cells stay empty.
            if (val == null)
            {
                return null;
            }
            else if (val is DBNull)
            {
                return val;
            }
            else if (((m_floatType & FloatType.Distance) == FloatType.Distance) ||
                ((m_floatType & FloatType.ScaleFactor) == FloatType.ScaleFactor))
            {
                // The value must be a boxed double at this point, since the (double) unboxing cast
                // rejects other numeric boxes such as int.
                DistanceUnitFormat fmt = (DistanceUnitFormat)m_unitMode;
                return Converter.DistanceToString((double)val, fmt, -1);
            }
            else if ((m_floatType & FloatType.Angle) == FloatType.Angle)
            {
                AngularUnitFormat fmt = (AngularUnitFormat)m_unitMode;
                return Converter.AngleToString((double)val, fmt, -1);
            }
            // With no distance, scale factor or angle flag set, the value is returned as is,
            // already turned into a double if it arrived as a numeric string.
            return val;
        }
        public virtual Object UnFormat(string val)
        {
            // Empty text gives null; distance and angle strings are converted with the stored unit
            // mode, and exceptions from Converter are not caught here, unlike in StringToDistance
            // and StringToAngle.
            if ((val == null) || (val.Length == 0))
            {
                return null;
            }
            if (((m_floatType & FloatType.Distance) == FloatType.Distance) ||
                ((m_floatType & FloatType.ScaleFactor) == FloatType.ScaleFactor))
            {
                DistanceUnitFormat fmt = (DistanceUnitFormat)m_unitMode;
                return Converter.StringToDistance(val, fmt);
            }
            else if ((m_floatType & FloatType.Angle) == FloatType.Angle)
            {
                AngularUnitFormat fmt = (AngularUnitFormat)m_unitMode;
                return Converter.StringToAngle(val, fmt);
            }
            else {
                double d;
                if (UnitlessStringToDouble(val, out d))
                {
                    return d;
                }
                // Text that is not a plain number is returned as text.
                return val;
            }
        }
        #region Private Variables
        /// <summary>
        /// Bit flags; the distance and scale factor test comes before the angle test, so when both
        /// kinds are set the value is handled as a distance.
        /// </summary>
        protected FloatType m_floatType;
        /// <summary>
        /// Stays -1 after the parameterless constructor until FromJsonNode supplies a mode.
        /// </summary>
        protected int m_unitMode = -1;
        #endregion // Private Variables
        public void FromJsonNode(JsonNode jsonNode)
        {
            m_floatType = JsonSerializable.JsonHelper.DeserializeFromJson<FloatType>(jsonNode["floatType"]);
            m_unitMode = JsonSerializable.JsonHelper.DeserializeFromJson<int>(jsonNode["unitMode"]);
        }

        public JsonNode ToJsonNode()
        {
            throw new NotSupportedException();
        }
    }
}
