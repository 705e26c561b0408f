using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.DataExtraction
{
  /// <summary>
  /// Holds the folder, include and exclude wildcards, excluded folders and the recurse flag shared
  /// by file searches; subclasses copy it to search a subfolder with the same filters.
  /// </summary>
  public class FileFinderBase
  {
    //  Pattern match support
    [DllImport("Shlwapi.dll", SetLastError = true)]
    private static extern bool PathMatchSpec(string pszFileParam, string pszSpec);

    protected string mDirectoryName = null;
    protected string mWcInclude = null;
    protected string mWcExclude = null;
    protected string[] mExcludeDirs = null;
    protected bool mIncludeSubDirs = false;

    /// <summary>
    /// The argument must be a FileFinderBase, or the cast yields null and the first field read
    /// throws. mExcludeDirs is cloned so the copy can change its list without touching the source;
    /// a null list is left as the target's current value.
    /// </summary>
    protected virtual void CopyFrom(Object obj)
    {
      FileFinderBase ff = obj as FileFinderBase;
      mDirectoryName = ff.mDirectoryName;
      mWcInclude = ff.mWcInclude;
      mWcExclude = ff.mWcExclude;
      if (ff.mExcludeDirs != null)
        mExcludeDirs = ff.mExcludeDirs.Clone() as string[];
      mIncludeSubDirs = ff.mIncludeSubDirs;
    }

    public FileFinderBase() { }
    public FileFinderBase(string path, string wcInclude, bool includeSubDirs)
    {
      // Goes through the property setter so a bare drive such as "C:" is stored as "C:\".
      DirectoryName = path;
      WcInclude = wcInclude;
      IncludeSubDirs = includeSubDirs;
    }
    public FileFinderBase(FileFinderBase ff)
    {
      CopyFrom(ff);
    }

    /// <summary>
    /// Matching is done by the Windows shell wildcard matcher, so "*.dwg" and lists such as
    /// "*.dwg;*.dxf" follow its rules, not regular expressions.
    /// </summary>
    public static bool wcmatch(string val, string wc)
    {
      return (PathMatchSpec(val, wc));
    }

    /// <summary>
    /// Returns the files of one folder that match the include pattern and not the exclude pattern.
    /// The result may be null or empty when nothing is left, so callers must handle both.
    /// </summary>
    protected FileInfo[] GetFiles(DirectoryInfo thisdir)
    {
      FileInfo[] fis = null;

      // get all the files
      fis = thisdir.GetFiles();

      // filter all the files
      if ((fis == null) || (fis.Length == 0))
        return fis;

      // A null or empty include pattern keeps every file.
      if (mWcInclude != null && mWcInclude.Length > 0)
      {
        ArrayList fisFiltered = new ArrayList(fis.Length);
        foreach (FileInfo fi in fis)
        {
          if (wcmatch(fi.Name, mWcInclude))
            fisFiltered.Add(fi);
        }
        fis = fisFiltered.ToArray(typeof(FileInfo)) as FileInfo[];
      }

      // exclude (to speed up with filters)
      if (fis == null || fis.Length == 0 || mWcExclude == null || mWcExclude.Length == 0)
        return fis;

      // Compacts the kept files to the front in place, so no second list is allocated; j counts
      // the survivors.
      int j = 0;
      for (int i = 0; i < fis.Length; i++)
      {
        if (wcmatch(fis[i].Name, mWcExclude))
          continue;

        if (i != j)
          fis[j] = fis[i];
        j++;
      }

      // All files excluded gives null rather than an empty array.
      if (j == 0)
        return null;

      // Nothing was excluded, so the original array is returned as it is.
      if (j == fis.Length)
        return fis;

      FileInfo[] ret = new FileInfo[j];
      Array.Copy(fis, 0, ret, 0, j);
      return ret;
    }

    public string DirectoryName
    {
      get { return mDirectoryName; }
      set
      {
        // "C:" alone means the current folder on that drive, so a trailing backslash is added to
        // target the drive root.
        if (value != null && value.EndsWith(":", System.StringComparison.Ordinal))
          mDirectoryName = value + '\\';
        else
          mDirectoryName = value; 
      }
    }

    public string WcInclude
    {
      get { return mWcInclude; }
      set { mWcInclude = value; }
    }

    public string WcExclude
    {
      get { return mWcExclude; }
      set { mWcExclude = value; }
    }

    /// <summary>
    /// The excluded folders as one semicolon-separated string, e.g. {"bin","obj"} reads back as
    /// "bin;obj"; null when there are none.
    /// </summary>
    public string ExcludeDirs
    {
      get
      {
        if (mExcludeDirs == null || mExcludeDirs.Length == 0)
          return null;

        StringBuilder sb = new StringBuilder(60 * mExcludeDirs.Length);
        string s = ";";
        bool first = true;

        foreach (string dir in mExcludeDirs)
        {
          if (!first)
            sb.Append(s);
          else 
            first = false;

          sb.Append(dir);
        }
        return sb.ToString();
      }

      set
      {
        // Null or empty clears the list; no trimming is done, so "a; b" keeps " b" with its
        // leading space.
        if (value == null || value.Length == 0)
          mExcludeDirs = null;
        else
          mExcludeDirs = value.Split(new char[] { ';' });
      }
    }

    public bool IncludeSubDirs
    {
      get { return mIncludeSubDirs; }
      set { mIncludeSubDirs = value; }
    }
  }

  /// <summary>
  /// FileInfo
  /// </summary>
  internal class FileIterator : FileFinderBase, IEnumerator<FileInfo>
  {
    /// <summary>
    /// Child iterator for the subfolder currently being walked; files of a folder are yielded
    /// before any of its subfolders.
    /// </summary>
    FileIterator m_iter = null;
    
    // files
    int m_filePosition = -1;
    FileInfo[] m_files = null;
    
    // dirs
    int m_folderPosition = -1;
    DirectoryInfo[] m_folders = null;

    // directory done ?
    bool m_done = false;

    FileInfo m_current = null;

    public FileIterator(string path, string wcInclude, bool includeSubDirs)
      : base(path, wcInclude, includeSubDirs)
    {
      Reset();
    }

    protected FileIterator()
    {
      Reset();
    }

    /// <summary>
    /// Ending the enumeration also marks it done, so a later MoveNext returns false until Reset is
    /// called.
    /// </summary>
    public void Dispose()
    {
      Reset();
      m_done = true;
    }
        
    public FileInfo Current { get { return m_current; } }
    
    object System.Collections.IEnumerator.Current { get { return m_current; } }

    public bool Done {  get { return m_done; } }

    public void Reset()
    {
      m_files = null;
      m_filePosition = -1;
      
      m_folders = null;
      m_folderPosition = -1;

      m_iter = null;
      m_current = null;

      m_done = false;
    }

    /// <summary>
    /// Yields this folder's files first, then, when subfolders are included, each subfolder's files
    /// depth first through a child iterator. A missing start folder ends the enumeration at once.
    /// </summary>
    public bool MoveNext()
    {
      // default 
      m_current = null;

      // check if we are done already
      if (m_done)
        return false;

      // first time we need to populate the files in this dir
      if (m_files == null)
      {
        DirectoryInfo di = new DirectoryInfo(DirectoryName);
        if (!di.Exists)
        {
          m_done = true;
          return false;
        }

        // get the files
        m_files = GetFiles(di);

        // A null from GetFiles becomes an empty array so later passes take the advance branch
        // instead of reading the folder again.
        if (m_files == null)
          m_files = new FileInfo[0];

        // If there are files, grab the first one and return
        if (m_files.Length > 0)
        {
          m_filePosition = 0; // just set for debugging
          m_current = m_files[m_filePosition];
          return true;
        }

        // we do not expect sub dirs, we are done. 
        if (!mIncludeSubDirs)
        {
          // Reset clears m_done, so it is set again after the reset.
          Reset();
          m_done = true;

          return false;
        }
      }
      else
      {
        // Advance to next file
        if (++m_filePosition < m_files.Length)
        {
          m_current = m_files[m_filePosition];
          return true;
        }

        // we might have merged our Files[] with Dirs[] at end of enumeration for this directory
        // so just clear this to be safe (only GetFiles sets m_files = null)
        if (m_files.Length > 0)
          m_files = new FileInfo[0];
        
        // if we are done now..
        if (!mIncludeSubDirs)
        {
          Reset();
          m_done = true;

          return false;
        }
      }

      // if we are here..then m_files is done and we have to go on to next sub directory:
      // mIncludeSubDirs is true, start recursion...

      // got to next enumerated directory (subtree)
      if (m_iter != null)
      {
        // The current child still has files, so its result is passed through before the next
        // subfolder is started.
        if (m_iter.MoveNext()) 
        {
          m_current = m_iter.Current;
          return true;
        }
      }

      // first time in, we need to populate the sub dirs
      if (m_folders == null) 
      {
        DirectoryInfo di = new DirectoryInfo(DirectoryName);
        m_folders = di.GetDirectories();
        // just to avoid null arrays inside loop
        if (m_folders == null)
          m_folders = new DirectoryInfo[0];
      }

      // get to next sub directory
      while (++m_folderPosition < m_folders.Length) 
      {
        string folderPath = m_folders[m_folderPosition].FullName;

        // An excluded folder is skipped with everything below it; names compare without case.
        if (mExcludeDirs != null && Array.Exists(mExcludeDirs, dir => string.Equals(dir, m_folders[m_folderPosition].Name, StringComparison.OrdinalIgnoreCase)))
          continue;

        // start recursion (make a copy for current attributes) 
        m_iter = new FileIterator();
        // The child gets this iterator's filters and is then pointed at the subfolder.
        m_iter.CopyFrom(this);
        m_iter.DirectoryName = folderPath;

        // A subfolder with no matching files falls through and the loop tries the next one.
        if (m_iter.MoveNext()) 
        {
          m_current = m_iter.Current;
          return true;
        }
      }

      // End, reset all vars (release memory)
      Reset();
      m_done = true;
      return false;
    } /* MoveNext */

  } /* FileInfo */

}
