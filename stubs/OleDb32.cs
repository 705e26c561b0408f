// Stand-in for the host's out-of-process database engine (Jet) behind the plug-in's OleDb64
// wrappers: a small replacement that hands the work on to SQLite (Microsoft.Data.Sqlite), so an
// .mdb written here is an SQLite database file, not a Jet one. A connection opens the existing
// file named by "Data Source" in the Jet connection string, commands run their SQL as given, and
// the Tables schema lists the user tables. Under Mono the native "sqlite3" resolves to
// libsqlite3.so.0 through the dllmap in Mono's own config.
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using Microsoft.Data.Sqlite;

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
        public IOleDbConnection CreateOleDbConnection(string connectionString) => new JetConnection(connectionString);
        public IOleDbCommand CreateOleDbCommand(string commandText, IOleDbConnection connection)
            => new JetCommand((JetConnection)connection) { CommandText = commandText };
        // SQLite types values by themselves, so the OLE DB type is not needed.
        public IOleDbParameter CreateOleDbParameter(string name, int oleDbType) => new JetParameter(name);
    }

    class JetConnection : IOleDbConnection
    {
        internal readonly SqliteConnection Sqlite;

        internal JetConnection(string connectionString)
        {
            // Like Jet, open only an existing file, and keep no pooled handle on it after Close.
            var jet = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var sqlite = new SqliteConnectionStringBuilder { Mode = SqliteOpenMode.ReadWrite, Pooling = false };
            if (jet.TryGetValue("Data Source", out object file))
                sqlite.DataSource = (string)file;
            Sqlite = new SqliteConnection(sqlite.ToString());
        }

        public void Open() => Sqlite.Open();
        public void Close() => Sqlite.Close();
        public void Dispose() => Sqlite.Dispose();
        public int State => (int)Sqlite.State;
        public IOleDbCommand CreateCommand() => new JetCommand(this);

        public object GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            if (schema != OleDbSchemaGuid.Tables)
                throw new NotSupportedException("Only the Tables schema is supported.");
            // restrictions: catalog, schema, table name, table type ("TABLE" or "VIEW").
            var table = new DataTable("Tables");
            table.Columns.Add("TABLE_NAME", typeof(string));
            using (var command = Sqlite.CreateCommand())
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = $type AND name NOT LIKE $internal ESCAPE '!'";
                command.Parameters.AddWithValue("$type", (restrictions?.Length > 3 ? restrictions[3] as string : null)?.ToLowerInvariant() ?? "table");
                command.Parameters.AddWithValue("$internal", "sqlite!_%");
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        table.Rows.Add(reader.GetString(0));
            }
            return table;
        }
    }

    class JetCommand : IOleDbCommand, IOleDbParameterCollection
    {
        readonly SqliteCommand m_command;

        internal JetCommand(JetConnection connection) => m_command = connection.Sqlite.CreateCommand();

        public string CommandText { get => m_command.CommandText; set => m_command.CommandText = value; }
        public int CommandType { get => (int)m_command.CommandType; set => m_command.CommandType = (CommandType)value; }
        // Parameters are bound by their names ($name, @name or :name in the SQL).
        public IOleDbParameterCollection Parameters => this;
        public IOleDbParameter Add(string name, int oleDbType) => AddParam(new JetParameter(name));
        public IOleDbParameter AddParam(IOleDbParameter parameter)
        {
            m_command.Parameters.Add(((JetParameter)parameter).Sqlite);
            return parameter;
        }
        public int ExecuteNonQuery() => m_command.ExecuteNonQuery();
        public IOleDbDataReader ExecuteReader() => new JetDataReader(m_command.ExecuteReader());
        public void Dispose() => m_command.Dispose();
    }

    class JetParameter : IOleDbParameter
    {
        internal readonly SqliteParameter Sqlite;
        internal JetParameter(string name) => Sqlite = new SqliteParameter { ParameterName = name };
        public object Value { get => Sqlite.Value; set => Sqlite.Value = value; }
        public int Direction { get => (int)Sqlite.Direction; set => Sqlite.Direction = (ParameterDirection)value; }
    }

    class JetDataReader : IOleDbDataReader
    {
        readonly SqliteDataReader m_reader;
        internal JetDataReader(SqliteDataReader reader) => m_reader = reader;
        public bool Read() => m_reader.Read();
        public object GetObject(string name) => m_reader[name];
        public void Close() => m_reader.Close();
    }
}
