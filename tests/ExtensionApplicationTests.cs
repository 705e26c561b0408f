/*
 * Checks the plug-in's load cycle as the host would run it. The single exported, non-abstract
 * IExtensionApplication is found by reflection and created, Initialize registers DxDataAdapter
 * under its AdapterId, and Terminate removes it.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace DataExtraction.Tests
{
    public class ExtensionApplicationTests
    {
        /// <summary>J1: the host finds the plug-in's IExtensionApplication and loads and unloads it.</summary>
        [Fact]
        public void InitializeRegistersTheAdapterAndTerminateRemovesIt()
        {
            // Single fails if the assembly exports no such type or more than one.
            Type appType = typeof(DxDataAdapter).Assembly.GetExportedTypes()
                .Single(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
            var app = (IExtensionApplication)Activator.CreateInstance(appType);

            app.Initialize();
            try
            {
                DataAdapter adapter = DataAdapterManager.GetDataAdapter(DxDataAdapter.AdapterId);
                Assert.IsType<DxDataAdapter>(adapter);
                Assert.Null(DataAdapterManager.GetDataAdapter("Another.Adapter"));
            }
            finally
            {
                // Terminate sits in finally, so the adapter is unregistered even when an assertion
                // above fails.
                app.Terminate();
            }
            Assert.Null(DataAdapterManager.GetDataAdapter(DxDataAdapter.AdapterId));
        }
    }
}
