// Stand-in for the host CAD program's application namespace: the application, its open
// documents and their command events, and the system variables the plug-in reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Publishing;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class Document
    {
        readonly Stack<short> m_dbmod = new Stack<short>();

        internal Document(Database db) { Database = db; }

        public Database Database { get; }
        public string Name => Database.Filename;

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;

        /// <summary>
        /// LockDocument locks nothing in this stub, and the lock's Dispose is empty, whereas
        /// AutoCAD keeps the document locked until the returned lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
        public void PushDbmod() => m_dbmod.Push(Database.Dbmod);
        public void PopDbmod() { if (m_dbmod.Count > 0) Database.Dbmod = m_dbmod.Pop(); }

        /// <summary>
        /// Runs a command on this document as the host does: CommandWillStart, the command's own
        /// work (SAVE, QSAVE and SAVEAS write the drawing file), then CommandEnded.
        /// </summary>
        public void RunCommand(string globalName, string saveAsFileName = null)
        {
            Database previous = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = Database;
            try
            {
                CommandWillStart?.Invoke(this, new CommandEventArgs(globalName));
                switch (globalName)
                {
                    case "SAVE":
                    case "QSAVE":
                    case "SAVEAS":
                        Database.SaveAs(saveAsFileName ?? Database.Filename, DwgVersion.Current);
                        Database.Dbmod = 0;
                        break;
                }
                CommandEnded?.Invoke(this, new CommandEventArgs(globalName));
            }
            finally
            {
                HostApplicationServices.WorkingDatabase = previous ?? Database;
            }
        }
    }

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> m_documents = new List<Document>();

        public int Count => m_documents.Count;
        public Document MdiActiveDocument { get; set; }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        /// <summary>Opens a drawing file as a new document, which becomes the active one.</summary>
        public Document Open(string fileName)
        {
            var db = new Database(false, false);
            db.ReadDwgFile(fileName, FileShare.ReadWrite, true, null);
            var doc = new Document(db);
            m_documents.Add(doc);
            MdiActiveDocument = doc;
            HostApplicationServices.WorkingDatabase = db;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        public void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            m_documents.Remove(doc);
            if (MdiActiveDocument == doc)
                MdiActiveDocument = m_documents.Count > 0 ? m_documents[m_documents.Count - 1] : null;
            if (HostApplicationServices.WorkingDatabase == doc.Database)
                HostApplicationServices.WorkingDatabase = MdiActiveDocument?.Database;
        }

        public IEnumerator GetEnumerator() => m_documents.ToArray().GetEnumerator();
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Publisher Publisher { get; } = new Publisher();
        public static Window MainWindow { get; } = new Window();
        public static bool IsInBackgroundMode { get; set; }

        /// <summary>DBMOD, DWGNAME and DWGPREFIX of the working drawing.</summary>
        public static object GetSystemVariable(string name)
        {
            Database db = HostApplicationServices.WorkingDatabase;
            // This stub knows only DBMOD, DWGNAME and DWGPREFIX and throws InvalidInput for any
            // other name, whereas AutoCAD answers every system variable it has.
            switch (name.ToUpperInvariant())
            {
                case "DBMOD":
                    return db?.Dbmod ?? (short)0;
                case "DWGNAME":
                    return string.IsNullOrEmpty(db?.Filename) ? "Drawing1.dwg" : Path.GetFileName(db.Filename);
                case "DWGPREFIX":
                    return string.IsNullOrEmpty(db?.Filename) ? Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar
                        : Path.GetDirectoryName(db.Filename) + Path.DirectorySeparatorChar;
                default:
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, name);
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;
        public static object GetSystemVariable(string name) => ApplicationServices.Application.GetSystemVariable(name);
    }
}
