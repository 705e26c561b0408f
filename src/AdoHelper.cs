namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Shared helpers for the ADO output code; imported statically where output settings are kept.
    /// </summary>
    internal static class AdoHelper
    {
    }
}
