using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{

  /// <summary>
  /// Wrapper class for using Transaction classes to
  /// read the database.
  /// </summary>
  public class ReadOnlyTransaction : IDisposable
  {
    /// <summary>
    /// Default constructor.
    /// </summary>
    public ReadOnlyTransaction() { }

    /// <summary>
    /// Constructor with database parameter.
    /// </summary>
    /// <param name="db"> Database to be opened and used in the wrapper class</param>
    public ReadOnlyTransaction(Database db)
    {
      // Starts a transaction straight away; the default constructor leaves none until Init is
      // called.
      Init(db);
    }

    /// <summary>
    /// Complete any current transaction, and start a new transaction.
    /// </summary>
    /// <param name="db"> Database that the tranaction is located in.</param>
    /// <returns> Returns true of the transaction is successfully started, false if not.</returns>
    public virtual bool Init(Database db)
    {
      // Any transaction already held is committed first, so calling Init again never leaves one
      // open.
      Commit();
      m_trans = db.TransactionManager.StartTransaction();
      return (m_trans != null);
    }

    /// <summary>
    /// Commit the execution of the transaction.
    /// </summary>
    public virtual void Dispose()
    {
      // Commits rather than aborts, so objects read through this wrapper need no rollback on
      // dispose.
      Commit();
    }

    /// <summary>
    /// Wrapper for the GetObject method of the transaction class.
    /// </summary>
    /// <param name="objid"> ObjectId of the object being requested.</param>
    /// <returns> A DBObject in the database this transaction is operating on.</returns>
    public virtual DBObject GetObject(ObjectId objid)
    {
      return GetObject(objid, false);
    }

    /// <summary>
    /// Wrapper for the GetObject method of the transaction class.
    /// </summary>
    /// <param name="objid"> ObjectId of the object being requested.</param>
    /// <param name="openErased"> True if the object is open for reading if it doesn't
    /// exist, false if this is not allowed.</param>
    /// <returns> A DBObject in the database this transaction is operating on.</returns>
    public virtual DBObject GetObject(ObjectId objid, bool openErased)
    {
      DBObject dbObj = null;
      try
      {
        // Objects are always opened for read only.
        dbObj = m_trans.GetObject(objid, OpenMode.ForRead, openErased);
      }
      catch (Autodesk.AutoCAD.Runtime.Exception eErr)
      {
        // This will happen if the objid is ErrorStatus.WasErased and openErased == false:
        // AutoCAD message: try to open erased object !
        if (eErr.ErrorStatus != ErrorStatus.WasErased)
          throw eErr;
      }

      return dbObj;
    }

    /// <summary>
    /// The Transaction object associated with this wrapper.
    /// </summary>
    public virtual Transaction Transaction { get { return m_trans; } }


    // Members

    /// <summary>
    /// The Transaction object that this wrapper deals with.
    /// </summary>
    protected Autodesk.AutoCAD.DatabaseServices.Transaction m_trans;

    /// <summary>
    /// Commit the current transaction and free the associated object.
    /// </summary>
    protected virtual void Commit()
    {
      if (m_trans != null)
      {
        // Commit comes before Dispose; disposing an uncommitted transaction would abort it.
        m_trans.Commit();
        m_trans.Dispose();
        m_trans = null;
      }
    }
  }
}
