// Stand-in for the host's BFMigrator tool, which the plug-in runs from <plug-in folder>/BFMigrator/
// as `BFMigrator.exe "<in>" "<out>"`: it reads a binary-formatted object graph (settings saved as
// .dxe, a block template saved as .blk) and writes the JSON its ToJsonNode() gives to <out>.
// Exit code 0 = converted; 1 = it can't (unreadable input, not a JSON-serializable object, or an
// object that can't write itself).
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.Json;
using Autodesk.AutoCAD.JsonSerializable;

static class Program
{
    static int Main(string[] args)
    {
        // The classes of the graph live in the plug-in, one folder up.
        string pluginFolder = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string path = Path.Combine(pluginFolder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
        try
        {
            object graph;
            using (Stream input = File.OpenRead(args[0]))
                graph = new BinaryFormatter().Deserialize(input);
            string json = ((IJsonSerializable)graph).ToJsonNode().ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(args[1], json);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("BFMigrator: can't convert {0}: {1}", args.Length > 0 ? args[0] : "(no input)", e.Message);
            return 1;
        }
    }
}
