using System;
using System.Collections;

namespace Autodesk.AutoCAD.DataExtraction
{
  /// <summary>
  /// Generic Set functionality for a .NET collection.
  /// </summary>
  public class SetCollection : ICollection
  {
    /// <summary>
    /// Implementation for the IsSynchronized property in the ICollection interface.
    /// </summary>
    public bool IsSynchronized { get { return m_items.IsSynchronized; } }

    /// <summary>
    /// Returns the size of the collection.
    /// </summary>
    public int Count { get { return m_items.Count; } }

    /// <summary>
    /// Implementation for the CopyTo method in the ICollection interface.
    /// </summary>
    public void CopyTo(Array array, int index)
    {
      m_items.Keys.CopyTo(array, index);
    }

    /// <summary>
    /// Implementation for the SyncRoot method in the ICollection interface.
    /// </summary>
    public object SyncRoot { get { return m_items.SyncRoot; } }

    /// <summary>
    /// Implementation for the GetEnumerator method in the ICollection interface.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
      return m_items.Keys.GetEnumerator();
    }

    /// <summary>
    /// Store the hash table
    /// </summary>
    protected Hashtable m_items = new Hashtable();

    /// <summary>
    /// Add the item to this collection
    /// </summary>
    public void Add(Object item)
    {
      // The value is unused; adding an existing item changes nothing.
      m_items[item] = null;
    }

    /// <summary>
    /// Remove the item from this collection
    /// </summary>
    /// <param name="item">Object to remove</param>
    public void Remove(Object item)
    {
      m_items.Remove(item);
    }

    /// <summary>
    /// Tests for object in this collection
    /// </summary>
    /// <param name="item">Object to test</param>
    /// <returns>True if object is in collection</returns>
    public bool Contains(Object item)
    {
      return m_items.Contains(item);
    }

    /// <summary>
    /// Deep copy this set
    /// </summary>
    /// <returns>New copy of this set</returns>
    public SetCollection Clone()
    {
      SetCollection newSet = new SetCollection();
      // Only the table is copied; the items themselves are shared with the original set.
      newSet.m_items = m_items.Clone() as Hashtable;
      return newSet;
    }

    /// <summary>
    /// Clear all of the items in this set.
    /// </summary>
    public void Clear()
    {
      m_items.Clear();
    }
  }
}
