// Stand-in for the host's editor namespace and its distance and angle text conversion.
namespace Autodesk.AutoCAD.EditorInput
{
    public class Camera { }
}

namespace Autodesk.AutoCAD.Runtime
{
    public static class Converter
    {
        public static string DistanceToString(double value, DistanceUnitFormat format, int precision)
            => Internal.ValueFormat.Distance(value, (int)format, precision);
        public static string AngleToString(double value, AngularUnitFormat format, int precision)
            => Internal.ValueFormat.Angle(value, (int)format, precision);
        /// <summary>
        /// The format argument is ignored here, while the host parses in the given format.
        /// </summary>
        public static double StringToDistance(string text, DistanceUnitFormat format) => Internal.ValueFormat.ParseDistance(text);
        public static double StringToAngle(string text, AngularUnitFormat format) => Internal.ValueFormat.ParseAngle(text, (int)format);
    }
}
