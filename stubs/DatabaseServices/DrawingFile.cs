// Stand-in's drawing file reader and writer (format documented in the build issue that follows).
namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        internal static void Read(Database db, string fileName) => throw new System.NotImplementedException();
        internal static void Write(Database db, string fileName) => throw new System.NotImplementedException();
    }
}
