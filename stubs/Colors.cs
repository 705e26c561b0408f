// Stand-in for the host CAD program's color namespace.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, None = 200 }

    /// <summary>An entity color: by layer, by block, or an index color (1-255).</summary>
    public class Color
    {
        Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public static Color ByLayer => new Color(ColorMethod.ByLayer, 256);
        public static Color ByBlock => new Color(ColorMethod.ByBlock, 0);
        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index);
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public override string ToString() =>
            ColorMethod == ColorMethod.ByLayer ? "BYLAYER" : ColorMethod == ColorMethod.ByBlock ? "BYBLOCK" : ColorIndex.ToString();
    }
}
