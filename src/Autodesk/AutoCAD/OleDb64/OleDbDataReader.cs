/*
 * Forwards row advancing, column lookup by name and closing to a wrapped 32-bit OLE DB reader,
 * which only code in the same assembly can supply.
 */
using Autodesk.AutoCAD.OleDb32;

namespace Autodesk.AutoCAD.OleDb64
{
  /// <summary>
  /// Wrapper around the 32-bit OLE DB data reader.
  /// </summary>
  public sealed class OleDbDataReader
  {
    private OleDb32.IOleDbDataReader m_Self;

    internal OleDbDataReader(OleDb32.IOleDbDataReader Self)
    {
      m_Self = Self;
    }

    public bool Read()
    {
        return m_Self.Read();
    }

    /// <summary>
    /// Each read calls GetObject again, because the wrapper stores no column values.
    /// </summary>
    public object this[string name]
    {
      get
      {
        return m_Self.GetObject(name);
      }
    }

    public void Close()
    {
        m_Self.Close();
    }
  }
}
