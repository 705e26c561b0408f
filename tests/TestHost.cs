using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

// The host's application state is process-wide, as in the host itself: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DataExtraction.Tests
{
    /// <summary>
    /// A temporary folder of drawings in the stand-in's file format, and a working drawing in
    /// millimetres with decimal units, as the host would have open.
    /// </summary>
    public class TestHost : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dxtest-" + Guid.NewGuid().ToString("N"));

        public TestHost()
        {
            Directory.CreateDirectory(Folder);
            HostApplicationServices.WorkingDatabase = new Database(true, true) { Insunits = UnitsValue.Millimeters };
        }

        /// <summary>Writes a drawing; the JSON may use ' for ", to keep it readable in C#.</summary>
        public string Drawing(string relativePath, string json)
        {
            string path = Path.Combine(Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json.Replace('\'', '"'));
            return path;
        }

        public void Dispose()
        {
            foreach (Document doc in Application.DocumentManager)
                Application.DocumentManager.Close(doc);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
