using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using OleDbConnection = System.Data.OleDb.OleDbConnection;
using OleDbCommand = System.Data.OleDb.OleDbCommand;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using Autodesk.AutoCAD.OleDb64;
using ClosedXML.Excel;

namespace Autodesk.AutoCAD.DataExtraction
{
  /// <summary>
  /// 
  /// Suport for writing and exporting data in table data access format.  
  /// 
  /// This is missing support for:
  ///  Indexes
  ///  Updates
  ///  Table renaming
  ///  
  ///  Known issues:
  ///    There are known issues with writing decimal and float points (smaller then 1.0e-11) to tab
  ///    and csv files as they are shown in a local centric notation instead of an invariant notation.  
  ///    This has no effect on MDB format files.
  ///  
  /// </summary>
  public class AdoOutput
  {
    #region Internal declarations
    /// <summary>
    /// Access database connection string 
    /// </summary>
    internal const string sJetProvider = @"Provider=Microsoft.Jet.OLEDB.4.0; Data Source='{0}'";

    internal const string sAceProvider = "Provider=Microsoft.ACE.OLEDB.12.0; Data Source='{0}'";

    #endregion Internal

    #region private Constructor
    private AdoOutput()
    { }
    #endregion

    #region Private methods
    /// <summary>
    /// Method to extract the database seed file from within the embedded resources 
    /// </summary>
    /// <param name="ot"></param>
    /// <param name="destfile"></param>
    /// <returns></returns>
    internal static bool extractSeedFileFromResource(OutputType ot, string destfile)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(destfile))
      {
        throw new ArgumentException("Null or empty string not allowed", "destfile");
      }

      FileStream fs = null;
      Stream ms = null;
      IResourceReader resReader = null;
      try
      {
        //what's the correct resource id we want 
        string resid = "";
        // Only mdb has a seed. Other types return false before any file is created.
        switch (ot)
        {
          case OutputType.mdb:
            resid = "seed.mdb";
            break;
          default:
            return false;
        }

        // Open our output file for writing
        fs = new FileStream(destfile, FileMode.Create);

        //Extract our resource assembly stream 
        ms = Assembly.GetExecutingAssembly().GetManifestResourceStream("Autodesk.AutoCAD.DataExtraction.GlobalResources.resources");

        // For some reason people seem to get trouble working with the assemblies that contain the 
        // resource names 
        if (ms == null)
        {
          ms = Assembly.GetExecutingAssembly().GetManifestResourceStream("DataExtraction.GlobalResources.resources");
        }

        // Open a reader
        resReader = new ResourceReader(ms);

        // Move through all the resource names 
        System.Collections.IDictionaryEnumerator rseIt = resReader.GetEnumerator();
        while (rseIt.MoveNext())
        {
          // find our match 
          if (string.Compare(rseIt.Key.ToString(), resid, StringComparison.Ordinal) == 0)
          {
            // Write out the resource buffer
            byte[] sd = (byte[])rseIt.Value;
            fs.Write(sd, 0, sd.Length);
            // we are done 
            break;
          }

        }

      }
      finally
      {
        // The reader is closed before the file stream so the written bytes are flushed and the
        // target is released before it is opened as a database.
        if (resReader != null)
        {
          resReader.Close();
          resReader = null;
        }
        if (fs != null)
        {
          fs.Close();
          fs = null;
        }

        if (ms != null)
        {
          ms.Close();
          ms = null;
        }
      }
      return true;
    }

    /// <summary>
    /// This method is used to determine of the requested file output format is
    /// is a text file assuming the caller already knows it's some form of DB.  This
    /// is not suitable for checking if a type provided is a valid db format.
    /// </summary>
    /// <param name="ot"></param>
    /// <returns></returns>
    private static bool isTextFormat(OutputType ot)
    {
      return ((OutputType.csvSystemDefault == ot) ||
        (OutputType.csvAnsi == ot) || (OutputType.csvUnicode == ot) ||
        (OutputType.tabSystemDefault == ot) || (OutputType.tabAnsi == ot) ||
        (OutputType.tabUnicode == ot));
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="ot"> output type </param>
    /// <returns></returns>
    private static bool isAnsiTextFormat(OutputType ot)
    {
      // These tests depend on the enum member's name suffix, so renaming members changes their
      // result.
      return (ot.ToString().EndsWith("Ansi", StringComparison.Ordinal));
    }
    private static bool isUnicodeTextFormat(OutputType ot)
    {
      return (ot.ToString().EndsWith("Unicode", StringComparison.Ordinal));
    }

    /// <summary>
    /// Create a valid connection string based on the type and access provider
    /// </summary>
    /// <param name="filename"> db filename</param>
    /// <param name="ot"> output type</param>
    /// <param name="bAceProvider"> client or server implementation? true for ace false for 
    /// jet provider </param>
    /// <returns></returns>
    private static string getConnectString(string filename, OutputType ot, bool bAceProvider = true)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(filename))
      {
        throw new ArgumentException("Null or empty string not allowed", "filename");
      }
      // Get the data provide first -- client or server?

      string ss = bAceProvider ? sAceProvider : sJetProvider;

      // Add different options for different file types 
      if (isTextFormat(ot))
      {
        FileInfo filecontainingdir = new FileInfo(filename);
        // For text formats, the data source is the containing folder and each file is a table. For
        // example, C:\out\a.csv gives Data Source='C:\out' with a delimited text header.
        return string.Format(ss, filecontainingdir.DirectoryName) + ";Extended Properties='text;HDR=yes;FMT=Delimited'";
      }
      // For mdb files, the data source is the file itself.
      return string.Format(ss, filename);
    }

    private static bool createTextOuputSchema(string directory, DataSet ds, OutputType ot)
    {
      if (string.IsNullOrEmpty(directory))
      {
        throw new ArgumentException("Null or empty string not allowed", "directory");
      }
      if (ds == null)
      {
        throw new ArgumentNullException("ds");
      }
      string fmt = "Format={0}";
      // The delimiter is chosen from the enum member's name prefix, so renaming csv* or tab*
      // members changes this behavior.
      if (ot.ToString().StartsWith("csv", StringComparison.Ordinal))
      {
        fmt = string.Format(fmt, "CSVDelimited");
      }
      else if (ot.ToString().StartsWith("tab", StringComparison.Ordinal))
      {
        fmt = string.Format(fmt, "TabDelimited");
      }
      else
      {
        return false;
      }
      string decstring = "";
      Encoding enc = getEncoding(ot);
      FileStream fs = null;
      StreamWriter sw = null;
      bool Success = false;
      try
      {
        // schema.ini is written into the target folder, replacing any existing one there. There is
        // one section per table, naming the delimiter and a header row.
        fs = new FileStream(directory + "\\schema.ini", FileMode.Create);
        sw = new StreamWriter(fs, enc);

        foreach (DataTable dt in ds.Tables)
        {
          sw.WriteLine("[" + dt.TableName + "]");
          sw.WriteLine(fmt);
          sw.WriteLine("ColNameHeader=True");
          if (decstring.Length > 0)
          {
            sw.WriteLine(decstring);
          }
        }
        Success = true;
      }
      finally
      {
        if (sw != null)
        {
          sw.Close();
        }
        if (fs != null)
        {
          fs.Close();
        }
      }
      return Success;
    }

    /// <summary>
    /// creates txt file based on encoding type
    /// </summary>
    /// <param name="directory">directory name</param>
    /// <param name="ds">dataset</param>
    /// <param name="ot"> output type</param>
    /// <param name="headerOnly">whether only column header is written</param>
    private static void createTxtTables(string directory, DataSet ds, OutputType ot, bool headerOnly)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(directory))
      {
        throw new ArgumentException("Null or empty string not allowed", "directory");
      }
      if (ds == null)
      {
        throw new ArgumentNullException("ds");
      }

      try
      {
        foreach (DataTable dt in ds.Tables)
        {
          // This renames the table in the passed dataset itself, so later use of ds sees names
          // ending in ".txt".
          dt.TableName = dt.TableName + ".txt";
          createTxtTable(directory + "\\" + dt.TableName, dt, ot, headerOnly);
        }


      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    private static void createXlsx(string filename, DataSet ds)
    { 
      // The first sheet is always named "Summary". Worksheets.Add throws if two tables end up with
      // the same name.
      ds.Tables[0].TableName = "Summary";
      var wb = new XLWorkbook();

      foreach (DataTable dt in ds.Tables)
      {
        var ws = wb.Worksheets.Add(dt.TableName);
        // Write headers
        for (int col = 0; col < dt.Columns.Count; col++)
        { 
          
            ws.Cell(1, col + 1).Value = dt.Columns[col].ColumnName;
           
        }

        // Write data rows
        for (int row = 0; row < dt.Rows.Count; row++)
        {
          for (int col = 0; col < dt.Columns.Count; col++)
          {
            
              // Every cell is written as the value's ToString(), so numbers and dates are stored
              // as text in the workbook. DBNull becomes an empty string.
              ws.Cell(row + 2, col + 1).Value = dt.Rows[row][col].ToString();
            
          }
        }
      }

        try
        {
            wb.SaveAs(filename);
        }
        catch (Exception ex)
        {
            // The ClosedXML failure is rewrapped with only its message kept.
            throw new Exception("Save xlsx file failed, the reason is "+ex.Message);
        }
    }
    /// <summary>
    /// Create a UTF-FT or SYSTEMDEFAULT-code tab or csv text files based on the provided
    /// DataTable's content 
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="dt"></param>
    private static void createTxtTable(string filename, DataTable dt, OutputType ot, bool headerOnly)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(filename))
      {
        throw new ArgumentException("Null or empty string not allowed", "filename");
      }
      if (dt == null)
      {
        throw new ArgumentNullException("dt");
      }

      FileStream fs = null;
      StreamWriter sw = null;
      try
      {
        Encoding encode = getEncoding(ot);
        // delimiter is compared to filename extensions in caller 
        string delimiter = "";
        // The delimiter is chosen from the enum name prefix. Types other than csv* and tab* are
        // rejected with InvalidEnumArgumentException.
        if (ot.ToString().StartsWith("tab", StringComparison.Ordinal))
        {
          delimiter = "\t";
        }
        else if (ot.ToString().StartsWith("csv", StringComparison.Ordinal))
        {
          delimiter = ",";
        }
        else
        {
          throw new System.ComponentModel.InvalidEnumArgumentException();
        }
        // FileMode.Create truncates an existing file.
        fs = new FileStream(filename, FileMode.Create);
        sw = new StreamWriter(fs, encode);

        // Write the col headers     
        StringBuilder sb = new StringBuilder(512);
        foreach (DataColumn dc in dt.Columns)
        {
          if (sb.Length > 0)
          {
            sb.AppendFormat("{0}{1}", delimiter, quoteTxtValue(dc.ColumnName, delimiter));
          }
          else
          {
            sb.AppendFormat("{0}", quoteTxtValue(dc.ColumnName, delimiter));
          }
        }
        sw.WriteLine(sb.ToString());
        // Returning here still runs the finally, so the header-only file is flushed and closed.
        if (headerOnly)
        {
          return;
        }
        foreach (DataRow dr in dt.Rows)
        {
          sb = new StringBuilder(512);
          foreach (DataColumn dc in dt.Columns)
          {
            if (dc.Ordinal > 0)
            {
              sb.AppendFormat("{0}{1}", delimiter, quoteTxtValue(dr[dc].ToString(), delimiter));
            }
            else
            {
              sb.AppendFormat("{0}", quoteTxtValue(dr[dc].ToString(), delimiter));
            }
          }
          sw.WriteLine(sb.ToString());
        }
      }
      catch (Exception ex)
      {
        // Rethrow
        throw ex;

      }
      finally
      {
        // The writer is closed before the stream so buffered text is flushed first.
        if (sw != null)
        {
          sw.Close();
          sw = null;
        }
        if (fs != null)
        {
          fs.Close();
          fs = null;
        }
      }
    }

    private static OleDbConnection CreateEmptyDbFromDataSet(string filename, DataSet ds, OutputType ot, bool bAceProvider = true)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(filename))
      {
        throw new ArgumentException("Null or empty string not allowed", "filename");
      }
      if (ds == null)
      {
        throw new ArgumentNullException("ds");
      }
      if (OutputType.xlsx == ot)
      {
        throw new ArgumentException("outputting xlsx shouldn't call this function");
      }
      OleDbConnection connection = null;
      bool Success = false;
      try
      {
        // Get our connect string 
        FileInfo filenameImpliedDirectory = new FileInfo(filename);
        string connectstring = getConnectString(filename, ot, bAceProvider);

        // Write the seed database or the empty text tables
        if (ot == OutputType.mdb)
        {
          // The seed database is copied to the target file before the connection opens, because
          // OleDb opens an existing mdb here rather than creating one.
          extractSeedFileFromResource(ot, filename);
        }
        else
        {
          bool useHeaderOnly = true;
          // The header-only text tables are created before schema.ini. createTxtTables appends
          // ".txt" to each TableName, and schema.ini must use those renamed names as section
          // headers.
          createTxtTables(filenameImpliedDirectory.DirectoryName, ds, ot, useHeaderOnly);
          createTextOuputSchema(filenameImpliedDirectory.DirectoryName, ds, ot);
          // For text formats the method returns a null connection, even though the text files have
          // been written.
          return connection; /*the new db is a natural db for .net data*/
        }

        // Now open our database connection
        connection = new OleDbConnection(connectstring);
        // Open failures land in the finally with Success false. On success, the caller owns the
        // returned open connection and must close it.
        connection.Open();

        // Now create a table for each dataset 
        foreach (DataTable dt in ds.Tables)
        {
          createMdbTable(dt, connection, ot);
        }
        Success = true;
        return connection;
      }
      finally
      {

        // If we didn't succeed, clean up our mess
        if (!Success && connection != null)
        {
          connection.Close();
          connection.Dispose();
          connection = null;
        }
      }
    }

    /// <summary>
    /// Creates the empty database through the thunking OleDb provider using
    /// the Jet connection string.
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="ds"></param>
    /// <param name="ot"></param>
    /// <returns></returns>
    private static object /* IDbConnection or OleDbConnection or whatever */ CreateEmptyDbFromDataSetViaJetDriverThunking(string filename, DataSet ds, OutputType ot)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(filename))
      {
        throw new ArgumentException("Null or empty string not allowed", "filename");
      }
      if (ds == null)
      {
        throw new ArgumentNullException("ds");
      }
      if (OutputType.xlsx == ot)
      {
        return new ArgumentException("outputting xlsx shouldn't call this function");
      }
      Autodesk.AutoCAD.OleDb64.OleDbConnection connection = null;
      bool Success = false;
      try
      {
        // Get our connect string 
        FileInfo filenameImpliedDirectory = new FileInfo(filename);
        string connectstring = getConnectString(filename, ot, false);

        // Write the seed database or the empty text tables
        if (ot == OutputType.mdb)
        {
          extractSeedFileFromResource(ot, filename);
        }
        else
        {
          bool useHeaderOnly = true;
          createTxtTables(filenameImpliedDirectory.DirectoryName, ds, ot, useHeaderOnly);
          createTextOuputSchema(filenameImpliedDirectory.DirectoryName, ds, ot);
          return connection; /*the new db is a natural db for .net data*/
        }
        // The OleDb64 type is used with the Jet string, so this path does not depend on ACE being
        // installed.
        connection = new Autodesk.AutoCAD.OleDb64.OleDbConnection(connectstring);
        connection.Open();

        // Now create a table for each dataset 
        foreach (DataTable dt in ds.Tables)
        {
          createMdbTable(dt, connection, ot);
        }
        Success = true;
        return connection;
      }
      finally
      {

        // If we didn't succeed, clean up our mess
        if (!Success && connection != null )
        {
          connection.Close();
          connection.Dispose();
          connection = null;
        }
      }
    }

    /// <summary>
    /// Return a list of tables contained in the MDB OleDB connection provided 
    /// </summary>
    /// <param name="conn">OleDb connection </param>
    /// <returns></returns>
    private static List<string> getTableNames(OleDbConnection conn)
    {
      // Validate our input 
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      // The restriction array limits results to user tables. System tables and views are not
      // listed.
      DataTable dt = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
      List<string> ls = new List<string>(dt.Rows.Count);
      foreach (DataRow dr in dt.Rows)
      {
        ls.Add((string)dr["TABLE_NAME"]);
      }
      return ls;
    }

    /// <summary>
    /// Return a list of tables contained in the MDB OleDB connection provided 
    /// </summary>
    /// <param name="conn">OleDb connection </param>
    /// <returns></returns>
    private static List<string> getTableNames(Autodesk.AutoCAD.OleDb64.OleDbConnection conn)
    {
      // Validate our input 
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      DataTable dt = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
      List<string> ls = new List<string>(dt.Rows.Count);
      foreach (DataRow dr in dt.Rows)
      {
        ls.Add((string)dr["TABLE_NAME"]);
      }
      return ls;
    }

    /// <summary>
    /// Return True if a table exists in the OleDb connection provided.
    /// </summary>
    /// <param name="tablename">Name of table to check for </param>
    /// <param name="conn">Active Ole db connection</param>
    /// <returns></returns>
    private static bool tableExists(string tablename, OleDbConnection conn)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(tablename))
      {
        throw new ArgumentException("Null or empty string not allowed", "tablename");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      // The membership test is case-sensitive, even though Access table names are not.
      return getTableNames(conn).Contains(tablename);
    }

    /// <summary>
    /// Return True if a table exists in the OleDb connection provided.
    /// </summary>
    /// <param name="tablename">Name of table to check for </param>
    /// <param name="conn">Active Ole db connection</param>
    /// <returns></returns>
    private static bool tableExists(string tablename, Autodesk.AutoCAD.OleDb64.OleDbConnection conn)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(tablename))
      {
        throw new ArgumentException("Null or empty string not allowed", "tablename");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      return getTableNames(conn).Contains(tablename);
    }

    private static bool deleteTableColumn(DataColumn dc, OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (dc == null)
      {
        throw new ArgumentNullException("dc");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      return deleteTableColumn(dc.Table.TableName, dc.ColumnName, conn, ot);
    }

    private static bool deleteTableColumn(DataColumn dc, Autodesk.AutoCAD.OleDb64.OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (dc == null)
      {
        throw new ArgumentNullException("dc");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      return deleteTableColumn(dc.Table.TableName, dc.ColumnName, conn, ot);
    }

    /// <summary>
    /// Delete the named column from the named table.
    /// </summary>
    /// <param name="tablename">Table name in which the column resides.</param>
    /// <param name="columnname">Non-Ado supported column name -- use hash coding if necessary.</param>
    /// <param name="conn">Active Ole connection</param>
    /// <returns></returns>
    private static bool deleteTableColumn(string tablename, string columnname, OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(tablename))
      {
        throw new ArgumentException("Null or empty string not allowed", "tablename");
      }
      if (string.IsNullOrEmpty(columnname))
      {
        throw new ArgumentException("Null or empty string not allowed", "columnname");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      bool Success = false;
      using (OleDbCommand sqlDropCol = conn.CreateCommand())
      {
        // Names are used as given here, not passed through NameToAdoName, so callers must pass the
        // stored name.
        sqlDropCol.CommandText = string.Format("ALTER TABLE [{0}] DROP [{1}]", tablename, columnname);
        sqlDropCol.ExecuteNonQuery();
        Success = true;
      }
      return Success;
    }


    private static bool deleteTableColumn(string tablename, string columnname, Autodesk.AutoCAD.OleDb64.OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(tablename))
      {
        throw new ArgumentException("Null or empty string not allowed", "tablename");
      }
      if (string.IsNullOrEmpty(columnname))
      {
        throw new ArgumentException("Null or empty string not allowed", "columnname");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      bool Success = false;
      using (Autodesk.AutoCAD.OleDb64.OleDbCommand sqlDropCol = conn.CreateCommand())
      {
        sqlDropCol.CommandText = string.Format("ALTER TABLE [{0}] DROP [{1}]", tablename, columnname);
        sqlDropCol.ExecuteNonQuery();
        Success = true;
      }
      return Success;
    }


    /// <summary>
    /// Add a column to the parent table of this DataColumn
    /// </summary>
    /// <param name="dc"></param>
    /// <param name="conn"></param>
    /// <param name="ot"> type being written to</param>
    /// <returns></returns>
    private static bool addTableColumn(DataColumn dc, OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (dc == null)
      {
        throw new ArgumentNullException("dc");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      // The connection is opened if it is closed, so this can be called on a connection that is
      // not yet open.
      if (conn.State == ConnectionState.Closed)
      {
        conn.Open();
      }

      bool Success = false;
      using (OleDbCommand sqlAddCol = conn.CreateCommand())
      {
        // The column definition uses the same rules as CREATE TABLE, so added columns get the same
        // constraints and types.
        sqlAddCol.CommandText = string.Format("ALTER TABLE [{0}] ADD {1}", dc.Table.TableName, getColumnDefinition(dc, ot));
        sqlAddCol.ExecuteNonQuery();
        Success = true;
      }
      return Success;
    }

    /// <summary>
    /// Add a column to the parent table of this DataColumn
    /// </summary>
    /// <param name="dc"></param>
    /// <param name="conn"></param>
    /// <param name="ot"> type being written to</param>
    /// <returns></returns>
    private static bool addTableColumn(DataColumn dc, Autodesk.AutoCAD.OleDb64.OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (dc == null)
      {
        throw new ArgumentNullException("dc");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      if (conn.State == ConnectionState.Closed)
      {
        conn.Open();
      }

      bool Success = false;
      using (Autodesk.AutoCAD.OleDb64.OleDbCommand sqlAddCol = conn.CreateCommand())
      {
        sqlAddCol.CommandText = string.Format("ALTER TABLE [{0}] ADD {1}", dc.Table.TableName, getColumnDefinition(dc, ot));
        sqlAddCol.ExecuteNonQuery();
        Success = true;
      }
      return Success;
    }

    /// <summary>
    /// Delete the named table 
    /// </summary>
    /// <param name="tablename"> Name of the table to be deleted</param>
    /// <param name="conn"> Active database connection</param>
    /// <returns></returns>
    private static bool deleteTable(string tablename, OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(tablename))
      {
        throw new ArgumentException("Null or empty string not allowed", "tablename");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      bool Success = false;
      using (OleDbCommand sqlDropTable = conn.CreateCommand())
      {
        sqlDropTable.CommandText = string.Format("DROP TABLE [{0}]", tablename);
        sqlDropTable.ExecuteNonQuery();
        Success = true;
      }
      return Success;
    }

    /// <summary>
    /// Delete the named table 
    /// </summary>
    /// <param name="tablename"> Name of the table to be deleted</param>
    /// <param name="conn"> Active database connection</param>
    /// <returns></returns>
    private static bool deleteTable(string tablename, Autodesk.AutoCAD.OleDb64.OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(tablename))
      {
        throw new ArgumentException("Null or empty string not allowed", "tablename");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      bool Success = false;
      using (Autodesk.AutoCAD.OleDb64.OleDbCommand sqlDropTable = conn.CreateCommand())
      {
        sqlDropTable.CommandText = string.Format("DROP TABLE [{0}]", tablename);
        sqlDropTable.ExecuteNonQuery();
        Success = true;
      }
      return Success;
    }

    private static string getColumnDefinition(DataColumn dc, OutputType ot)
    {
      // Validate our input 
      if (dc == null)
      {
        throw new ArgumentNullException("dc");
      }

      // Generate a valid column definition 
      string defString = "";

      // Only create constraints within access databases  -- not within 
      // txt table definitions 
      if (ot == OutputType.mdb)
      {

        // If this column was a ref by a parent table then create a key reference to it 
        ForeignKeyConstraint fkey = GetForeignKeyConstraint(dc.Table, dc);
        if (fkey != null && fkey.RelatedColumns[0] != null)
        {
          DataColumn prentCol = fkey.RelatedColumns[0];

          // The foreign-key test runs before the primary-key test, so a column that is both gets
          // only the REFERENCES constraint and no IDENTITY. The referenced parent column is written
          // using the parent column's adjusted name.
          defString = ("[<COLUMNNAME>] <DATATYPE> " +
          "CONSTRAINT FK_<TABLENAME>_<COLUMNNAME>_TO_<PARENTTABLENAME>_<PARENTCOLUMNNAME> " +
          "REFERENCES [<PARENTTABLENAME>]([<PARENTCOLUMNNAME>])").Replace("<PARENTTABLENAME>", prentCol.Table.TableName);
          defString = defString.Replace("<PARENTCOLUMNNAME>", NameToAdoName(prentCol.ColumnName));
          defString = defString.Replace("<TABLENAME>", dc.Table.TableName);
        }
        else if (ColumnIsPrimaryKey(dc.Table, dc))
        {
          // Primary keys need to use autonumber subordinates will have the forign keys pulled from their primary key values
          defString = "[<COLUMNNAME>] <DATATYPE> " +
          "IDENTITY(1, 1) CONSTRAINT PK_<COLUMNNAME> PRIMARY KEY";
        }
        else
        {
          defString = "[<COLUMNNAME>] <DATATYPE>";
        }

      }
      else
      {
        // Text tables never get constraints. Only the name and type are emitted.
        defString = "[<COLUMNNAME>] <DATATYPE>";
      }
      // This runs after the constraint template is chosen, so every <COLUMNNAME> and <DATATYPE>
      // placeholder in it is filled, including those inside constraint names.
      defString = defString.Replace("<COLUMNNAME>", NameToAdoName(dc.ColumnName));
      defString = defString.Replace("<DATATYPE>", GetDbDataType(dc));
      return defString;
    }


    /// <summary>
    /// Create a table within the provided database connection from the provided
    /// Generic ANSI92 database table
    /// </summary>
    /// <param name="dt"> Generic table to be created in the database using an ANSI92 
    /// syntax.</param>
    /// <param name="conn"> open DbConnection to database to insert table in to</param>
    /// <returns></returns>
    private static bool createMdbTable(DataTable dt, OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (dt == null)
      {
        throw new ArgumentNullException("dt");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      if (isTextFormat(ot))
      {
        return false;
      }
      if (ot == OutputType.xlsx)
      {
        return false;
      }

      // Start building a CREAET TABLE  string 
      StringBuilder sb = new StringBuilder(512);

      // Build the col def string -- first get the count of columns to write
      int colCount = dt.Columns.Count > 255 ? 255 : dt.Columns.Count;
      // A table with no columns cannot be created, so this throws instead of sending an empty
      // column list.
      if (colCount == 0)
      {
        throw new ArgumentException("No fields defined in DataTable", "dt");
      }
      string outputstring;
      for (int i = 0; i < colCount; i++)
      {
        // Get our col definition string 
        string colDefString = getColumnDefinition(dt.Columns[i], ot);

        // Tack it on to the sql statemen t
        if (sb.Length > 0)
        {
          sb.Append(", ");
        }
        sb.Append(colDefString);
      }

      // Build a final sql string 
      outputstring = "CREATE TABLE [<TABLENAME>] ( <COLUMNDATA> )".Replace("<TABLENAME>", dt.TableName);
      outputstring = outputstring.Replace("<COLUMNDATA>", sb.ToString());

      // Execute the statment uncatched to be caught by our caller
      using (OleDbCommand dataCommand = conn.CreateCommand())
      {
        // The table name is inserted inside brackets without escaping. A name containing ']'
        // changes the SQL that gets built.
        dataCommand.CommandText = outputstring;
        dataCommand.ExecuteNonQuery();
      }
      return true;

    }


    /// <summary>
    /// Create a table within the provided database connection from the provided
    /// Generic ANSI92 database table
    /// </summary>
    /// <param name="dt"> Generic table to be created in the database using an ANSI92 
    /// syntax.</param>
    /// <param name="conn"> open DbConnection to database to insert table in to</param>
    /// <returns></returns>
    private static bool createMdbTable(DataTable dt, Autodesk.AutoCAD.OleDb64.OleDbConnection conn, OutputType ot)
    {
      // Validate our input 
      if (dt == null)
      {
        throw new ArgumentNullException("dt");
      }
      if (conn == null)
      {
        throw new ArgumentNullException("conn");
      }
      if (isTextFormat(ot))
      {
        return false;
      }
      if (ot == OutputType.xlsx)
      {
        return false;
      }

      // Start building a CREAET TABLE  string 
      StringBuilder sb = new StringBuilder(512);

      // Build the col def string -- first get the count of columns to write
      int colCount = dt.Columns.Count > 255 ? 255 : dt.Columns.Count;
      if (colCount == 0)
      {
        throw new ArgumentException("No fields defined in DataTable", "dt");
      }
      string outputstring;
      for (int i = 0; i < colCount; i++)
      {
        // Get our col definition string 
        string colDefString = getColumnDefinition(dt.Columns[i], ot);

        // Tack it on to the sql statemen t
        if (sb.Length > 0)
        {
          sb.Append(", ");
        }
        sb.Append(colDefString);
      }

      // Build a final sql string 
      outputstring = "CREATE TABLE [<TABLENAME>] ( <COLUMNDATA> )".Replace("<TABLENAME>", dt.TableName);
      outputstring = outputstring.Replace("<COLUMNDATA>", sb.ToString());

      // Execute the statment uncatched to be caught by our caller
      using (Autodesk.AutoCAD.OleDb64.OleDbCommand dataCommand = conn.CreateCommand())
      {
        dataCommand.CommandText = outputstring;
        dataCommand.ExecuteNonQuery();
      }
      return true;

    }

    private static string GetDbDataType(DataColumn dc)
    {
      // Validate our input 
      if (dc == null)
      {
        throw new ArgumentNullException("dc");
      }

      // Booleans are stored as int. Decimals are stored as float, so they lose exact decimal
      // precision.
      if (dc.DataType == typeof(int) ||
        dc.DataType == typeof(Int64) ||
        dc.DataType == typeof(Int16) ||
        dc.DataType == typeof(Byte) ||
        dc.DataType == typeof(Boolean))
      {
        return "int";
      }
      else if (dc.DataType == typeof(double) ||
        dc.DataType == typeof(float) ||
        dc.DataType == typeof(decimal))
      {
        return "float";
      }
      else if (dc.DataType == typeof(string))
      {
        return "text";
      }
      else if (dc.DataType == typeof(DateTime))
      {
        return "datetime";
      }

      // Forece the type  
      Trace.WriteLine("Forcing DatColumn.DataType to string.  Column: " + dc.ColumnName, "AdoOutput");
      return "text";

    }

    private static bool ColumnIsPrimaryKey(DataTable dt, DataColumn dc)
    {
      // Validate our input 
      if (dt == null)
      {
        throw new ArgumentNullException("dt");
      }
      if (dc == null)
      {
        throw new ArgumentNullException("dc");
      }
      // Matching is by ordinal, case-sensitive column name, not by column identity.
      foreach (DataColumn col in dt.PrimaryKey)
      {
        if (string.Compare(col.ColumnName, dc.ColumnName, StringComparison.Ordinal) == 0)
        {
          return true;
        }
      }
      return false;

    }

    private static ForeignKeyConstraint GetForeignKeyConstraint(DataTable dt, DataColumn dc)
    {
      // Validate our input 
      if (dt == null)
      {
        throw new ArgumentNullException("dt");
      }
      // Validate our input 
      if (dt == null)
      {
        throw new ArgumentNullException("dt");
      }
      foreach (Constraint myConstraint in dt.Constraints)
      {
        // This returns the first foreign key that lists this column name among its child columns.
        // Only RelatedColumns[0] is used by the caller, so multi-column keys map only their first
        // parent column.
        if (myConstraint is ForeignKeyConstraint)
        {
          // Is this ForeignKey constraint a child of the column in question 
          ForeignKeyConstraint keyConstraint = myConstraint as ForeignKeyConstraint;
          foreach (DataColumn myCol in keyConstraint.Columns)
          {
            if (string.Compare(myCol.ColumnName, dc.ColumnName, StringComparison.Ordinal) == 0)
            {
              // we are a child of this constrainst -- return our object constraint 
              return keyConstraint;
            }
          }
        }
      }
      return null;

    }


    /// <summary>
    /// 
    /// </summary>
    /// <param name="dr"></param>
    /// <param name="ot">output type</param>
    /// <returns></returns>
    private static string getInsertString(DataRow dr, OutputType ot)
    {
      // Validate our input 
      if (dr == null)
      {
        throw new ArgumentNullException("dr");
      }
      // Get our name
      string tablename = dr.Table.TableName;

      // Start an insert string 
      StringBuilder sb = new StringBuilder("INSERT INTO [" + tablename + "] (");

      // Write out the values -- this will be written out as well
      StringBuilder sbvalue = new StringBuilder("VALUES (");

      // {sb} -- colname), ([sd] - col, {then again for the value}

      bool bHasData = false;
      // At most the first 255 columns of a row are placed in the INSERT, as CREATE TABLE makes.
      int colsToWrite = dr.Table.Columns.Count > 255 ? 255 : dr.Table.Columns.Count;
      for (int i = 0; i < colsToWrite; i++)
      {
        DataColumn dc = dr.Table.Columns[i];
        // Get the col data
        object data = dr[dc];

        // Skip any null column
        if (data is DBNull)
        {
          continue;
        }

        // Get our data as a string and adjust as needed 
        string strdata;
        // Only strings and dates are quoted, with embedded single quotes doubled. For example,
        // O'Neil becomes 'O''Neil'. Numbers are written in the invariant culture, so a decimal
        // comma never splits one value into two.
        if (data is string || data is DateTime)
        {
          strdata = data.ToString();
          strdata = strdata.Replace("'", "''");
          strdata = "'" + strdata + "'";
        }
        else
        {
          strdata = Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture);
        }

        // An empty string is skipped the same way as a null. Quoted values can never reach here
        // empty, because the quotes alone make the length 2.
        if (strdata.Length == 0)
        {
          // skip empty columns -- where would they be written?
          continue;
        }

        //ok gather and encode our column name 
        if (bHasData)
        {
          sb.Append(", ");
          sbvalue.Append(", ");
        }
        bHasData = true;

        // Escape the first column name
        string updatedColumnName = NameToAdoName(dc.ColumnName);
        sb.Append("[");
        sb.Append(updatedColumnName);
        sb.Append("]");

        // Append the value 
        sbvalue.Append(strdata);
      }

      // A row with no non-empty values returns null. The export loops test for this and skip the
      // row.
      if (!bHasData)
      {
        // Skip it -- empty datarows causes a 'missing insert into error' to be thrown
        return null;
      }
      sb.Append(") ");
      sbvalue.Append(") ");

      // Build the final string 
      return sb.Append(sbvalue).ToString();

    }

    #endregion

    #region public functions

    /// <summary>
    /// The numeric values are explicit, so callers that store or pass them as integers keep the
    /// same meaning.
    /// </summary>
    public enum OutputType
    {
      none = 0,
      xlsx = 1,
      /// <summary>
      /// Native JET/ACE access db
      /// </summary>
      mdb = 2,
      // Pure XML based format 
      xml = 3,
      csvSystemDefault = 4,
      csvAnsi = 5,
      csvUnicode = 6,
      tabSystemDefault = 7,
      tabAnsi = 8,
      tabUnicode = 9,

    }



    /// <summary>
    /// Save the supplied dataset within the supplied file using 
    /// the provided output format.  A file is created if it does not
    /// exist.
    /// </summary>
    /// <param name="filename">Name of file</param>
    /// <param name="ds"> DataSet to save  </param>
    /// <param name="ot"> Output file format</param>
    public static void SaveDataTableToFile(string filename, DataTable dt, OutputType ot)
    {
      if (string.IsNullOrEmpty(filename))
      {
        throw new ArgumentException("Null or empty string not allowed", "filename");
      }
      if (dt == null)
      {
        throw new ArgumentNullException("dt");
      }
      // Create a full dataset with our supplied data 
      DataSet ds = new DataSet();
      // The table is copied because a DataTable can belong to only one DataSet, and saving renames
      // tables in the set.
      ds.Tables.Add(dt.Copy());
      SaveDataSetToFile(filename, ds, ot);
    }

    /// <summary>
    /// Save the supplied dataset within the supplied file using 
    /// the provided output format.  A file is created if it does not
    /// exist.
    /// </summary>
    /// <param name="filename">Name of file</param>
    /// <param name="ds"> DataSet to save  </param>
    /// <param name="ot"> Output file format</param>
    ///
    public static void SaveDataSetToFile(string filename, DataSet ds, OutputType ot)
    {

      // Validate our input 
      if (string.IsNullOrEmpty(filename))
      {
        throw new ArgumentException("Null or empty string not allowed", "filename");
      }
      if (ds == null)
      {
        throw new ArgumentNullException("ds");
      }
      if (ds.Tables.Count == 0)
      {
        throw new ArgumentException("No tables present in dataset", "ds");
      }
      // none and any undefined value are rejected here, before any file is deleted.
      switch (ot)
      {
        case OutputType.csvSystemDefault:
        case OutputType.csvAnsi:
        case OutputType.csvUnicode:
        case OutputType.tabSystemDefault:
        case OutputType.tabAnsi:
        case OutputType.tabUnicode:
        case OutputType.xml:
        case OutputType.mdb:
        case OutputType.xlsx:
          break;
        default:
          throw new ArgumentException("Invalid output type", "ot");
      }
      SaveDataSetToFileImp(filename, ds, ot);
    }


    public static void DeleteDataFile(string filename)
    {
      FileInfo fi = new FileInfo(filename);
      if (fi.Exists)
      {
        try
        {
          // An IOException on delete is reported with the localized ErrorWritingFile message and
          // the file name.
          fi.Delete();
        }
        catch (IOException)
        {
          throw new IOException(String.Format(LocalResources.GetString("ErrorWritingFile"), filename));
        }
        // A fresh FileInfo is used because the old one caches existence. Deletion can still be
        // pending when another handle has the file open.
        fi = new FileInfo(filename);
        if (fi.Exists)
        {
          throw new IOException(String.Format("Unable to write to file: {0}", filename));
        }
      }
    }

    public static void ExportDataSetViaDatabaseConnection(Autodesk.AutoCAD.OleDb64.OleDbConnection conn, DataSet ds2, OutputType ot)
    {
      foreach (DataTable dt in ds2.Tables)
      {
        // Insert data from datatable
        foreach (DataRow dr in dt.Rows)
        {
          using (Autodesk.AutoCAD.OleDb64.OleDbCommand dataCommand = conn.CreateCommand())
          {
            string sqlinsert = getInsertString(dr, ot);
            if (!string.IsNullOrEmpty(sqlinsert))
            {
              dataCommand.CommandText = sqlinsert;
              dataCommand.ExecuteNonQuery();
            }
          }
        }
      }

      // This clears only the local parameter. The caller's dataset reference is unchanged.
      ds2 = null;
    }

    private static void ExportDataSetViaDatabaseConnection(OleDbConnection conn, DataSet ds2, OutputType ot)
    {
      foreach (DataTable dt in ds2.Tables)
      {
        // Insert data from datatable
        foreach (DataRow dr in dt.Rows)
        {
          using (OleDbCommand dataCommand = conn.CreateCommand())
          {
            string sqlinsert = getInsertString(dr, ot);
            if (!string.IsNullOrEmpty(sqlinsert))
            {
              dataCommand.CommandText = sqlinsert;
              dataCommand.ExecuteNonQuery();
            }
          }
        }
      }

      ds2 = null;
    }

    private static bool IsNativeOleDBConnectionType(object connection)
    {
      bool useNativeOleDB = false;
      // The runtime type is matched by its full name string. A null connection, or any subclass,
      // counts as non-native.
      if (connection != null && connection.GetType().ToString() == "System.Data.OleDb.OleDbConnection")
        useNativeOleDB = true;
      return useNativeOleDB;
    }

    public static void SaveDataSetToFileImp(string filename, DataSet ds, OutputType ot)
    {
      // This holds a System.Data.OleDb.OleDbConnection when the ACE path succeeds, and an
      // Autodesk.AutoCAD.OleDb64.OleDbConnection otherwise.
      System.Object conn = null;/*OleDbConnection or Autodesk.AutoCAD.OleDb64.OleDbConnection*/
      try
      {
        // Any existing file is removed first, so every format writes a fresh file. The mdb path
        // also depends on this, because it copies the seed over the target.
        DeleteDataFile(filename);
        if (ot == OutputType.xml)
        {
          // Only the data is written, without an inline schema, so column types are not kept in
          // the XML.
          ds.WriteXml(filename, XmlWriteMode.IgnoreSchema);
          return;
        }
        else if (isTextFormat(ot))
        {
          // A text format 
          createTxtTable(filename, ds.Tables[0], ot, false);
          return;
        }

        // Copy our source dataset since we will be changing the schema of our destination
        DataSet ds2 = ds.Copy();

        if (ot == OutputType.xlsx)
        {
          createXlsx(filename, ds2);
          return;
        }

        // The newer ACE provider is tried first. Any exception is swallowed and leaves conn null,
        // which is the signal to retry below with the Jet connection string through the
        // Autodesk.AutoCAD.OleDb64 connection type.
        try
        {
          //Try the native access driver -- which will use the latest access driver 
          conn = CreateEmptyDbFromDataSet(filename, ds2, ot);
        }
        catch (Exception)
        {
          // Native provider not available -- fall back to the thunking provider below
        }
        if (conn == null)
        {
          // Delete any existing data file
          DeleteDataFile(filename);

          // Unlike the first attempt, failures here are not caught and reach the caller.
          conn = CreateEmptyDbFromDataSetViaJetDriverThunking(filename, ds2, ot);
        }
        // conn holds one of two unrelated connection classes, so the concrete type is checked at
        // run time to pick the matching export overload.
        if (IsNativeOleDBConnectionType(conn))
          ExportDataSetViaDatabaseConnection((OleDbConnection)conn, ds2, ot);
        else
          ExportDataSetViaDatabaseConnection((Autodesk.AutoCAD.OleDb64.OleDbConnection)conn, ds2, ot);
      }
      finally
      {
        // The same type test runs on cleanup. When conn is still null, it goes to the OleDb64
        // branch, where the cast of null succeeds and CloseAndDisposeConnection skips the close.
        if (IsNativeOleDBConnectionType(conn))
        {
          OleDbConnection conn1 = (OleDbConnection)conn;
          CloseAndDisposeConnection(ref conn1);
        }
        else
        {
          Autodesk.AutoCAD.OleDb64.OleDbConnection conn2 = (Autodesk.AutoCAD.OleDb64.OleDbConnection)conn;
          CloseAndDisposeConnection(ref conn2);
        }
      }
    }

    private static void CloseAndDisposeConnection(ref Autodesk.AutoCAD.OleDb64.OleDbConnection conn)
    {
      if (conn != null)
      {
        conn.Close();
        conn.Dispose();
        conn = null;
      }
    }

    private static void CloseAndDisposeConnection(ref OleDbConnection conn)
    {
      if (conn != null)
      {
        conn.Close();
        conn.Dispose();
        conn = null;
      }
    }

    /// <summary>
    /// Convert a .net column name to an ADO friendly / supported name
    /// </summary>
    /// <param name="name"> name comprised of unicode chars</param>
    /// <returns></returns>
    private static string NameToAdoName(string name)
    {
      // Validate our input 
      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentException("Null or empty string not allowed", "name");
      }

      StringBuilder sb = new StringBuilder(name.Length);

      // Old access didn't support several chars
      string noncpSet = ".`[]#!";
      string ncp_Name;
      foreach (char ch in name)
      {
        if (noncpSet.IndexOf(ch) >= 0)
        {
          // Name needs to be escaped 
          sb.Append(string.Format("\\U+00{0}", ((int)ch).ToString("X")));
        }
        else
        {
          sb.Append(ch);
        }
      }
      ncp_Name = sb.ToString();

      // Make sure the name starts with a letter or underscor
      if (!char.IsLetter(ncp_Name[0]) && ncp_Name[0] != '_')
      {
        ncp_Name = "_" + ncp_Name;
      }

      // Make sure we aren't just using a reserved word
      if (String.Compare(ncp_Name, "DESC", StringComparison.Ordinal) == 0)
      {
        ncp_Name = "_DESC";
      }
      // Make sure the name isn't too long 
      if (ncp_Name.Length > 64)
      {
        // Hash out the end of the name and wack on our hex version
        uint hashcode = (uint)ncp_Name.GetHashCode();
        string hashstring = "~" + hashcode.ToString("X");
        ncp_Name = ncp_Name.Substring(0, 64 - hashstring.Length) + hashstring;
      }

      return ncp_Name;
    }
    /// <summary>
    /// This method is used to determine what encoding should be used based
    /// on the file output type.
    /// </summary>
    /// <param name="ot"></param>
    /// <returns></returns>
    private static Encoding getEncoding(OutputType ot)
    {
      if (ot == OutputType.csvSystemDefault || ot == OutputType.tabSystemDefault)
        return Encoding.Default;
      if (ot == OutputType.csvAnsi || ot == OutputType.tabAnsi)
        return Encoding.GetEncoding(1252);
      return Encoding.UTF8;
    }
    /// <summary>
    /// Quotes a tab or csv value that holds the delimiter, a double quote or a line break,
    /// doubling the quotes inside.
    /// </summary>
    private static string quoteTxtValue(string value, string delimiter)
    {
      if (value.Contains(delimiter) || value.IndexOfAny(new char[] { '"', '\r', '\n' }) >= 0)
        return "\"" + value.Replace("\"", "\"\"") + "\"";
      return value;
    }
    #endregion


  }
}
