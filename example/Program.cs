// The host's part: starts the stand-in application, loads the plug-in assembly, finds its
// IExtensionApplication by reflection and calls it as the host does.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace HostExample
{
    static class Program
    {
        const string AdapterId = "Autodesk.AutoCAD.DataExtraction.DxDataLinkAdapter";

        static int Main(string[] args)
        {
            string pluginPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Autodesk.AutoCAD.DataExtraction.dll");
            Assembly plugin = Assembly.LoadFrom(pluginPath);
            Type appType = plugin.GetExportedTypes().First(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
            var app = (IExtensionApplication)Activator.CreateInstance(appType);

            app.Initialize();
            Console.WriteLine("Loaded {0}", appType.FullName);
            Console.WriteLine("Adapter for {0}: {1}", AdapterId, DataAdapterManager.GetDataAdapter(AdapterId)?.Name ?? "(none)");
            Console.WriteLine("Adapter for Another.Adapter: {0}", DataAdapterManager.GetDataAdapter("Another.Adapter")?.Name ?? "(none)");

            app.Terminate();
            Console.WriteLine("After Terminate, adapter for {0}: {1}", AdapterId, DataAdapterManager.GetDataAdapter(AdapterId)?.Name ?? "(none)");
            return 0;
        }
    }
}
