// Stand-in for the host's internal helper namespaces: checks, file comparison, value formatting
// and unit conversion, reserved strings, task-dialog ids, usage analytics (does nothing), the
// calculator and a help provider.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Internal
{
    public static class DebugUtil
    {
        /// <summary>Returns the condition; the host only reports a false one in debug builds.</summary>
        public static bool Verify(bool condition) => condition;
        public static bool Verify(bool condition, string message) => condition;
    }

    public static class CoreUtils
    {
        /// <summary>True when both names denote the same file.</summary>
        public static bool AreFilesSame(string file1, string file2)
        {
            if (string.IsNullOrEmpty(file1) || string.IsNullOrEmpty(file2))
                return false;
            try
            {
                return string.Equals(Path.GetFullPath(file1), Path.GetFullPath(file2), StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    public static class Utils
    {
        /// <summary>Formats a value with the host's format codes (see ValueFormat).</summary>
        public static string ApplyAcValueFormat(object value, string format) => ValueFormat.Apply(value, format);

        /// <summary>The factor that turns a length in one drawing unit into the other.</summary>
        public static double GetUnitsConversion(UnitsValue from, UnitsValue to) => ValueFormat.UnitsConversion(from, to);
    }

    public static class Utilities
    {
        /// <summary>The global (non-localized) or local spelling of a reserved name.</summary>
        public static string GetReservedString(ReservedStringEnumType type, bool localized)
        {
            switch (type)
            {
                case ReservedStringEnumType.Bylayer: return localized ? "ByLayer" : "BYLAYER";
                case ReservedStringEnumType.Byblock: return localized ? "ByBlock" : "BYBLOCK";
                case ReservedStringEnumType.Continuous: return localized ? "Continuous" : "CONTINUOUS";
                case ReservedStringEnumType.Global: return localized ? "Global" : "GLOBAL";
                case ReservedStringEnumType.ByColor: return localized ? "ByColor" : "BYCOLOR";
                case ReservedStringEnumType.Normal: return localized ? "Normal" : "NORMAL";
                default: return "";
            }
        }

        /// <summary>The local name of a reserved cell-style name such as "_TITLE".</summary>
        public static string TranslateReservedString(string name)
        {
            switch (name)
            {
                case "_TITLE": return "Title";
                case "_HEADER": return "Header";
                case "_DATA": return "Data";
                default: return name;
            }
        }
    }

    public static class AcadTaskDialogs
    {
        public static string Source() => "AcadTaskDialogs";
        public const string AcDxFilesNotFound = "AcDxFilesNotFound";
        public const int AcDxFilesNotFound_DoNotUpdateButon = 1002;
        public const string AcDxOutdatedTable = "AcDxOutdatedTable";
        public const int AcDxOutdatedTable_UpdateButon = 2001;
        public const int AcDxOutdatedTable_UpdateAllButon = 2002;
        public const int AcDxOutdatedTable_SkipUpdateButon = 2003;
        public const int AcDxOutdatedTable_SkipAllUpdatesButon = 2004;
    }

    /// <summary>Usage analytics: the stand-in records nothing.</summary>
    public static class ADPUtil
    {
        public static void logData(string eventName, Dictionary<string, string> parameters) { }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum ReservedStringEnumType { Bylayer = 0, Byblock = 1, Continuous = 2, Global = 3, ByColor = 4, Normal = 5 }
}

namespace Autodesk.AutoCAD.Internal.Forms
{
    public class HelpProvider
    {
        public string HelpTopic { get; set; }
        public void Add(System.Windows.Forms.Control control, string topic) { }
    }
}

namespace Autodesk.AutoCAD.Internal.Calculator
{
    public enum ValueTypeEnum { Integer = 0, Double = 1, Vector = 2, String = 3 }

    public class CalcValueType
    {
        public ValueTypeEnum Type { get; set; }
        public double R { get; set; }
    }

    public class CalcResult
    {
        public CalcResult(CalcValueType result) { Result = result; }
        public CalcValueType Result { get; }
    }

    public class CalcEngine
    {
        static readonly CalcEngine s_engine = new CalcEngine();
        public static CalcEngine GetEngine() => s_engine;

        /// <summary>Evaluates an arithmetic expression; false when it does not evaluate.</summary>
        public bool EvaluateExpression(string expression, object context, CalcResult result) => Expression.Evaluate(expression, result);
    }
}
