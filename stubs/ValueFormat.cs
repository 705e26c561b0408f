// Stand-in for the host's value formatting (field format codes), distance and angle text, unit
// conversion and the calculator's arithmetic.
//
// A format is text with codes "%<two letters><number>": %lu<n> a distance in linear units n
// (1 scientific, 2 decimal, 3 engineering, 4 architectural, 5 fractional, 6 the working drawing's
// LUNITS), %au<n> an angle given in radians, in angular units n (0 degrees, 1 degrees/minutes/
// seconds, 2 grads, 3 radians, 4 surveyor, 5 the working drawing's AUNITS), %pr<n> the precision
// (else LUPREC or AUPREC); other codes (such as %qf1) only mark the text. The value's text stands
// where the first code stands, the codes are removed and the other text is kept: "%lu2%qf1 sq in"
// gives "12.5000 sq in". Values that are not numbers, and numbers with a format without codes,
// give their own text. Feet and inches are written for drawing units in inches.
using System;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Internal
{
    internal static class ValueFormat
    {
        static readonly CultureInfo s_inv = CultureInfo.InvariantCulture;
        static readonly Regex s_code = new Regex(@"%([a-z]{2})(\d+)");
        // Metres per INSUNITS value, indexed by UnitsValue.
        static readonly double[] s_metres = { 1, 0.0254, 0.3048, 1609.344, 0.001, 0.01, 1, 1000, 0.0254e-6, 0.0254e-3,
            0.9144, 1e-10, 1e-9, 1e-6, 0.1, 10, 100, 1e9, 1.495978707e11, 9.4607304725808e15, 3.0856775814913673e16 };

        static Database Db => HostApplicationServices.WorkingDatabase;

        internal static string Apply(object value, string format)
        {
            if (value == null || value is DBNull)
                return "";
            MatchCollection codes = s_code.Matches(format ?? "");
            TypeCode type = Convert.GetTypeCode(value);
            if (codes.Count == 0 || type < TypeCode.SByte || type > TypeCode.Decimal)
                return Convert.ToString(value, s_inv);
            int? linear = null, angular = null;
            int precision = -1;
            foreach (Match code in codes)
            {
                int n = int.Parse(code.Groups[2].Value);
                switch (code.Groups[1].Value)
                {
                    case "lu": linear = n == 6 ? 0 : n; break;
                    case "au": angular = n == 5 ? -1 : n; break;
                    case "pr": precision = n; break;
                }
            }
            double d = Convert.ToDouble(value, s_inv);
            string text = angular != null ? Angle(d, angular.Value, precision) : Distance(d, linear ?? 2, precision);
            return s_code.Replace(format, "").Insert(codes[0].Index, text);
        }

        internal static double UnitsConversion(UnitsValue from, UnitsValue to)
            => from == UnitsValue.Undefined || to == UnitsValue.Undefined ? 1 : s_metres[(int)from] / s_metres[(int)to];

        /// <summary>A distance in the given LUNITS (0 or less: the drawing's); precision -1: LUPREC.</summary>
        internal static string Distance(double value, int format, int precision)
        {
            if (format <= 0)
                format = Db?.Lunits ?? 2;
            if (precision < 0)
                precision = Db?.Luprec ?? 4;
            string sign = value < 0 ? "-" : "";
            double v = Math.Abs(value);
            switch (format)
            {
                case 1:
                    return value.ToString(precision == 0 ? "0E+00" : "0." + new string('0', precision) + "E+00", s_inv);
                case 3:
                    {
                        double inches = Math.Round(v, precision);
                        sign = inches == 0 ? "" : sign;
                        double feet = Math.Floor(inches / 12);
                        return sign + feet.ToString(s_inv) + "'-" + (inches - feet * 12).ToString("F" + precision, s_inv) + "\"";
                    }
                case 4:
                case 5:
                    {
                        int den = 1 << Math.Min(precision, 8);
                        long units = (long)Math.Round(v * den), whole = units / den, num = units % den;
                        sign = units == 0 ? "" : sign;
                        while (num != 0 && num % 2 == 0) { num /= 2; den /= 2; }
                        string fraction = num == 0 ? "" : num + "/" + den;
                        if (format == 5)
                            return sign + (whole == 0 && num != 0 ? fraction : whole + (num == 0 ? "" : " " + fraction));
                        return sign + whole / 12 + "'-" + whole % 12 + (num == 0 ? "" : " " + fraction) + "\"";
                    }
                default:
                    return value.ToString("F" + precision, s_inv);
            }
        }

        /// <summary>An angle in radians in the given AUNITS (-1: the drawing's); precision -1: AUPREC.</summary>
        internal static string Angle(double value, int format, int precision)
        {
            if (format < 0)
                format = Db?.Aunits ?? 0;
            if (precision < 0)
                precision = Db?.Auprec ?? 0;
            double degrees = value * 180 / Math.PI;
            switch (format)
            {
                case 1:
                    return Dms(degrees, precision);
                case 2:
                    return (degrees * 10 / 9).ToString("F" + precision, s_inv) + "g";
                case 3:
                    return value.ToString("F" + precision, s_inv) + "r";
                case 4:
                    {
                        // A bearing from north or south towards east or west; angle 0 points east.
                        double a = (degrees % 360 + 360) % 360;
                        string bearing = Dms(Math.Abs(90 - a % 180), precision), side = a < 90 || a > 270 ? "E" : "W";
                        if (bearing == Dms(0, precision))
                            return a < 180 ? "N" : "S";
                        if (bearing == Dms(90, precision))
                            return side;
                        return (a < 180 ? "N " : "S ") + bearing + " " + side;
                    }
                default:
                    return degrees.ToString("F" + precision, s_inv);
            }
        }

        // Degrees, minutes and seconds: precision 0 degrees, 1-2 minutes, 3-4 seconds, more: decimals of seconds.
        static string Dms(double degrees, int precision)
        {
            int decimals = Math.Max(precision - 4, 0);
            double step = precision == 0 ? 3600 : precision < 3 ? 60 : Math.Pow(10, -decimals);
            double seconds = Math.Round(Math.Abs(degrees) * 3600 / step) * step;
            string text = (degrees < 0 ? "-" : "") + Math.Floor(seconds / 3600 + 1e-9) + "d";
            if (precision > 0)
                text += Math.Floor(seconds % 3600 / 60 + 1e-9) + "'";
            if (precision > 2)
                text += (seconds % 60).ToString("F" + decimals, s_inv) + "\"";
            return text;
        }

        static readonly Regex s_distance = new Regex(@"^([-+]?)(?:(\d*\.?\d+)'\s*-?\s*)?(?:(\d*\.?\d+(?:[eE][-+]?\d+)?)(?![\d/]))?\s*(?:(\d+)/(\d+))?""?$");

        /// <summary>Reads a distance in any LUNITS form; feet and inches give inches.</summary>
        internal static double ParseDistance(string text)
        {
            Match m = s_distance.Match(text.Trim());
            if (!m.Success || !(m.Groups[2].Success || m.Groups[3].Success || m.Groups[4].Success))
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            double value = Number(m.Groups[2]) * 12 + Number(m.Groups[3]) + (m.Groups[4].Success ? Number(m.Groups[4]) / Number(m.Groups[5]) : 0);
            return m.Groups[1].Value == "-" ? -value : value;
        }

        static double Number(Group g) => g.Success ? double.Parse(g.Value, s_inv) : 0;

        static readonly Regex s_angle = new Regex(@"^([-+]?)(\d*\.?\d+(?:[eE][-+]?\d+)?)(?:d(?:(\d*\.?\d+)')?(?:(\d*\.?\d+)"")?|([gr]))?$");
        static readonly Regex s_bearing = new Regex(@"^([NS])\s*(.*?)\s*([EW])$|^([ENWS])$");

        /// <summary>Reads an angle in any AUNITS form into radians; a bare number is in the given AUNITS.</summary>
        internal static double ParseAngle(string text, int format)
        {
            text = text.Trim().ToUpperInvariant().Replace('D', 'd').Replace('G', 'g').Replace('R', 'r');
            Match b = s_bearing.Match(text);
            if (b.Success)
            {
                if (b.Groups[4].Success)
                    return "ENWS".IndexOf(b.Groups[4].Value, StringComparison.Ordinal) * Math.PI / 2;
                double bearing = ParseAngle(b.Groups[2].Value, 0);
                double from = b.Groups[1].Value == "N" ? Math.PI / 2 : Math.PI * 3 / 2;
                return from + ((b.Groups[1].Value == "N") == (b.Groups[3].Value == "E") ? -bearing : bearing);
            }
            Match m = s_angle.Match(text);
            if (!m.Success)
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            if (format < 0)
                format = Db?.Aunits ?? 0;
            double value = Number(m.Groups[2]);
            string unit = m.Groups[5].Value;
            bool bare = unit == "" && !text.Contains("d");
            if (unit == "r" || (bare && format == 3))
                value *= 180 / Math.PI;
            else if (unit == "g" || (bare && format == 2))
                value *= 0.9;
            value += Number(m.Groups[3]) / 60 + Number(m.Groups[4]) / 3600;
            return (m.Groups[1].Value == "-" ? -value : value) * Math.PI / 180;
        }
    }
}

namespace Autodesk.AutoCAD.Internal.Calculator
{
    internal static class Expression
    {
        // Feet and inches (1'6", 1'-6", 1', 12") become inches.
        static readonly Regex s_feetInches = new Regex(@"(\d*\.?\d+)'(?:-?(\d*\.?\d+)"")?|(\d*\.?\d+(?:E[-+]?\d+)?)""");

        /// <summary>The arithmetic is left to DataTable.Compute; only a number is a result.</summary>
        internal static bool Evaluate(string expression, CalcResult result)
        {
            string text = s_feetInches.Replace(expression, m => m.Groups[3].Success ? "(" + m.Groups[3].Value + ")"
                : "(" + m.Groups[1].Value + "*12" + (m.Groups[2].Success ? "+" + m.Groups[2].Value : "") + ")");
            try
            {
                object value = new DataTable().Compute(text, null);
                TypeCode type = Convert.GetTypeCode(value);
                if (type < TypeCode.SByte || type > TypeCode.Decimal)
                    return false;
                result.Result.R = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
