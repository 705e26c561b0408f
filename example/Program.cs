// The host's part: starts the stand-in application, loads the plug-in assembly, finds its
// IExtensionApplication by reflection and calls it as the host does. Given a drawing, it opens a
// copy of the drawing's folder as a document (the plug-in reacts to the open), runs SAVE on it,
// answers the plug-in's task dialog with the button given, and prints the drawing's tables.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace HostExample
{
    static class Program
    {
        const string AdapterId = "Autodesk.AutoCAD.DataExtraction.DxDataLinkAdapter";

        static int Main(string[] args)
        {
            // The plug-in is expected beside this program's own files, under its assembly file
            // name.
            string pluginPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Autodesk.AutoCAD.DataExtraction.dll");
            Assembly plugin = Assembly.LoadFrom(pluginPath);
            // The first public, non-abstract type that implements IExtensionApplication is taken;
            // First throws if the plug-in has none.
            Type appType = plugin.GetExportedTypes().First(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
            var app = (IExtensionApplication)Activator.CreateInstance(appType);

            // Initialize runs before the adapter lookups, so the lines below show what the
            // plug-in's start-up registered.
            app.Initialize();
            Console.WriteLine("Loaded {0}", appType.FullName);
            Console.WriteLine("Adapter for {0}: {1}", AdapterId, DataAdapterManager.GetDataAdapter(AdapterId)?.Name ?? "(none)");
            // A second id is looked up for comparison; "(none)" is printed when the manager
            // returns null for it.
            Console.WriteLine("Adapter for Another.Adapter: {0}", DataAdapterManager.GetDataAdapter("Another.Adapter")?.Name ?? "(none)");

            // The first argument is the drawing and the optional second is the dialog answer,
            // which defaults to "update"; with no arguments only the load and unload are shown.
            if (args.Length > 0)
                OpenAndSave(args[0], args.Length > 1 ? args[1] : "update");

            app.Terminate();
            // Looking the adapter up again after Terminate shows whether the plug-in removed what
            // it registered.
            Console.WriteLine("After Terminate, adapter for {0}: {1}", AdapterId, DataAdapterManager.GetDataAdapter(AdapterId)?.Name ?? "(none)");
            return 0;
        }

        static void OpenAndSave(string drawing, string answer)
        {
            // The drawing's folder is copied, file times kept, so the run leaves the given files as they are.
            string source = Path.GetDirectoryName(Path.GetFullPath(drawing));
            // A new GUID gives each run its own temporary folder, so runs never share or overwrite
            // copies.
            string folder = Path.Combine(Path.GetTempPath(), "host-example-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Cutting the source folder and one separator keeps the relative path: a file at
                // d\sub\a.dwg under source d becomes sub\a.dwg inside the temporary folder.
                string copy = Path.Combine(folder, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
                File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(file));
            }
            string path = Path.Combine(folder, Path.GetFileName(drawing));

            // Each answer maps to one of the four buttons; any text other than "updateall", "skip"
            // or "skipall" falls back to the Update button.
            int button = answer == "updateall" ? AcadTaskDialogs.AcDxOutdatedTable_UpdateAllButon
                : answer == "skip" ? AcadTaskDialogs.AcDxOutdatedTable_SkipUpdateButon
                : answer == "skipall" ? AcadTaskDialogs.AcDxOutdatedTable_SkipAllUpdatesButon
                : AcadTaskDialogs.AcDxOutdatedTable_UpdateButon;
            // The answer is registered before Open and SAVE, because the plug-in can show the
            // outdated-table dialog during either of them.
            TaskDialog.SetAnswer(AcadTaskDialogs.AcDxOutdatedTable, button);

            // A separate database reads the copy first, so the tables are printed as they are on
            // disk before the plug-in sees the drawing.
            var before = new Database(false, true);
            before.ReadDwgFile(path, FileShare.Read, true, null);
            PrintTables("Before", before);

            Console.WriteLine("Opening {0} (a copy of {1}); the dialog will be answered '{2}'", path, drawing, answer);
            // Open raises DocumentCreated, the event the plug-in reacts to.
            Document doc = Application.DocumentManager.Open(path);
            doc.RunCommand("SAVE");
            foreach (var shown in TaskDialog.Shown)
                Console.WriteLine("Task dialog {0}: {1}", shown.Key, string.Join(", ", shown.Value.Select(kv => kv.Key + "=" + kv.Value)));
            PrintTables("After open and SAVE", doc.Database);
            Application.DocumentManager.Close(doc);
            // The folder and all the copies are deleted only after the document is closed.
            Directory.Delete(folder, true);
        }

        static void PrintTables(string title, Database db)
        {
            var model = (BlockTableRecord)db.TransactionManager.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in model)
            {
                // Model space is walked entity by entity, and anything that is not a table is
                // skipped.
                if (!(db.TransactionManager.GetObject(id, OpenMode.ForRead) is Table table))
                    continue;
                Console.WriteLine("{0}: table {1}", title, table.Handle);
                for (int r = 0; r < table.Rows.Count; r++)
                    Console.WriteLine("  | " + string.Join(" | ", Enumerable.Range(0, table.Columns.Count).Select(c => table.Cells[r, c].Value)));
            }
        }
    }
}
