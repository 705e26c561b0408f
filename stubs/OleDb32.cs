// Stand-in for the host's out-of-process database engine behind the plug-in's OleDb64 wrappers
// (filled by the output-file issue).
using System;

namespace Autodesk.AutoCAD.OleDb32
{
    public interface IJetDbMgr
    {
        IOleDbConnection CreateOleDbConnection(string connectionString);
        IOleDbCommand CreateOleDbCommand(string commandText, IOleDbConnection connection);
        IOleDbParameter CreateOleDbParameter(string name, int oleDbType);
    }

    public interface JetDbMgr : IJetDbMgr { }

    public interface IOleDbConnection : IDisposable
    {
        void Open();
        void Close();
        int State { get; }
        IOleDbCommand CreateCommand();
        object GetOleDbSchemaTable(Guid schema, object[] restrictions);
    }

    public interface IOleDbCommand : IDisposable
    {
        string CommandText { get; set; }
        int CommandType { get; set; }
        IOleDbParameterCollection Parameters { get; }
        int ExecuteNonQuery();
        IOleDbDataReader ExecuteReader();
    }

    public interface IOleDbParameter
    {
        object Value { get; set; }
        int Direction { get; set; }
    }

    public interface IOleDbParameterCollection
    {
        IOleDbParameter Add(string name, int oleDbType);
        IOleDbParameter AddParam(IOleDbParameter parameter);
    }

    public interface IOleDbDataReader
    {
        bool Read();
        object GetObject(string name);
        void Close();
    }

    public class JetDbMgrClass : JetDbMgr
    {
        public IOleDbConnection CreateOleDbConnection(string connectionString) => throw new NotImplementedException();
        public IOleDbCommand CreateOleDbCommand(string commandText, IOleDbConnection connection) => throw new NotImplementedException();
        public IOleDbParameter CreateOleDbParameter(string name, int oleDbType) => throw new NotImplementedException();
    }
}
