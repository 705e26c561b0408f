namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// An empty class: the file that holds the output settings imports it statically and uses nothing from it.
    /// </summary>
    internal static class AdoHelper
    {
    }
}
