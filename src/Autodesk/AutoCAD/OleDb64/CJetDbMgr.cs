using Autodesk.AutoCAD.OleDb32;

namespace Autodesk.AutoCAD.OleDb64
{
  /// <summary>
  /// Summary description for CJetDbMgr.
  /// </summary>
  public sealed class CJetDbMgr
  {
    private CJetDbMgr()	{}

    /// <summary>
    /// GetJetDbMgr
    /// </summary>
    public static JetDbMgr GetJetDbMgr()
    {
      // Created on first use; nothing here guards against two threads creating it at once.
      if (m_JetDbMgr == null)
      {
        m_JetDbMgr = new JetDbMgrClass();
      }
      return m_JetDbMgr;
    }

    private static JetDbMgr m_JetDbMgr;
  }
}
