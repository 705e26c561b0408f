// Stand-in's value formatting, unit conversion and expression evaluation (filled by the report issue).
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Internal
{
    internal static class ValueFormat
    {
        internal static string Apply(object value, string format) => throw new NotImplementedException();
        internal static double UnitsConversion(UnitsValue from, UnitsValue to) => throw new NotImplementedException();
        internal static string Distance(double value, int format, int precision) => throw new NotImplementedException();
        internal static string Angle(double value, int format, int precision) => throw new NotImplementedException();
        internal static double ParseDistance(string text) => throw new NotImplementedException();
        internal static double ParseAngle(string text, int format) => throw new NotImplementedException();
    }
}

namespace Autodesk.AutoCAD.Internal.Calculator
{
    internal static class Expression
    {
        internal static bool Evaluate(string expression, CalcResult result) => throw new NotImplementedException();
    }
}
