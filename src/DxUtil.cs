using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.Windows;

namespace Autodesk.AutoCAD.DataExtraction
{
  /// <summary>
  /// Static collection of helper DataExtraction methods that are mostly not layered allowed.
  /// </summary>
  public class DxUtil
  {
    /// <summary>
    /// Test to see if the objectid is valid to use within AutoCAD.
    /// Doesn't work for DBKey, only works for ObjectId.
    /// </summary>
    /// <param name="id"> Id to be tested for valid closure.</param>
    /// <returns> True if id is valid, false if id is invalid.</returns>
    public static bool IsValidObjectId(ObjectId id)
    {
      return IsValidObjectId(id, false);
    }

    /// <summary>
    /// Test to see if the objectid is valid to use within AutoCAD.
    /// Doesn't work for DBKey, only works for ObjectId.
    /// </summary>
    /// <param name="id"> Id to be tested for valid closure.</param>
    /// <param name="bErasedOk"> If true, this will fail if the object is erased.</param>
    /// <returns> True if id is valid, false if id is invalid.</returns>
    public static bool IsValidObjectId(ObjectId id, bool bErasedOk)
    {
      // bErasedOk true accepts erased ids; false also rejects ids erased through an erased owner.
      return (!id.IsNull
              && id.IsValid
              && (bErasedOk || (!id.IsErased && !id.IsEffectivelyErased)));
    }

    /// <summary>
    /// Wrapper for the parsing operation on Handle instances. 
    /// This hides some of the weird issues that occur with conversions of
    /// negative integers in VB, and Handle instances with null values.
    /// </summary>
    /// <param name="strHandle"> The Handle is a string of hex digits (in a string). </param>
    /// <returns> Return the new Handle instance. </returns>
    public static Handle StringToHandle(string strHandle)
    {
      //Use Convert instead of Parse, numbers we get from GetInfo
      //might be out of bounds and we don't want an exception.

      return new Handle(Convert.ToInt64(strHandle, 16));
    }

    /// <summary>
    /// Convert a Handle instance to a valid AutoCAD ObjectId instance using the current database
    /// to verify the validity the object exists in the database for both drawings and xrefs.
    /// The input strHandle is a full xref path. For example, suppose that "three" is a line
    /// on layer "zero" and has a handle of 3, inside xref "child", which is itself
    /// an xref nested inside "parent". (The handles of layer zero inside the "child" and "parent" xrefs 
    /// might be different, but the value of the variable zero here won't ever be used, so it can have 
    /// any value.)
    /// </summary>
    /// <param name="hand"> A full xref path, such as "4>~zero|2>~child|3>~parent".</param>
    /// <param name="db" > The current database.</param>
    /// <returns> A valid ObjectId instance.</returns>
    public static ObjectId StringToObjectId(Database db, string hand)
    {
      // Works right to left: everything after the last "|" is resolved in db, and the rest is
      // resolved inside the xref database it points to. For "4>~zero|2>~child|3>~parent" the last
      // part is resolved in db and the remaining parts follow recursively.
      string xrefPath = hand;

      // check for xrefs
      int pos = xrefPath.LastIndexOf("|", StringComparison.Ordinal);
      if (pos >= 0)
      {
        // get the last xref
        string lastXref = xrefPath.Substring(pos + 1);
        xrefPath = xrefPath.Substring(0, pos);

        ObjectId lastXrefId = StringToObjectId(db, lastXref);

        // test if it's valid
        if (lastXrefId.IsNull)
          return ObjectId.Null;

        Database nextxrefdb = null;

        // The transaction is closed before recursing, so only one is open per database at a time.
        using (ReadOnlyTransaction trans = new ReadOnlyTransaction(db))
        {
          BlockTableRecord lastXrefBtr = trans.GetObject(lastXrefId) as BlockTableRecord;
          if (lastXrefBtr == null)
            return ObjectId.Null;
          if (!lastXrefBtr.IsFromExternalReference)
            return ObjectId.Null;

          // false asks for the already loaded xref database only; an xref that is not loaded ends
          // the lookup with a null id.
          nextxrefdb = lastXrefBtr.GetXrefDatabase(false);
          if (nextxrefdb == null)
            return ObjectId.Null;
        }
        return StringToObjectId(nextxrefdb, xrefPath);
      }

      // last xref or drawing
      Handle h = StringToHandle(xrefPath);
      return HandleToObjectId(db, h);
    }

    /// <summary>
    /// Converts a Handle instance to an ObjectId.
    /// </summary>
    /// <param name="db">The Database instance.</param>
    /// <param name="h">A Handle instance.</param>
    /// <returns> Theoretically returns a valid ObjectId instance, but need to 
    /// test for the eUnknownHandle exception correctly if the handle is not in the current Database.
    /// </returns>
    public static ObjectId HandleToObjectId(Database db, Handle h)
    {
      ObjectId id = ObjectId.Null;

      try
      {
        // An unknown handle returns ObjectId.Null; any other error is rethrown.
        id = db.GetObjectId(false, h, 0);
      }
      catch (Autodesk.AutoCAD.Runtime.Exception eErr)
      {
        if (eErr.ErrorStatus != ErrorStatus.UnknownHandle)
          throw eErr;
      }
      return id;
    }

    /// <summary>
    /// For a blockref inside an nested xref, get the nested xref's BTR in the host0 xref's database.
    /// </summary>
    /// <param name="blockRefId"> ObjectId of the blockref being tested.</param>
    /// <param name="hostDb"> Database of the host0 xref being tested.</param>
    /// <returns> The ObjectId of the xref btr in the host0 database.</returns>
    public static ObjectId GetOwnerXrefBtrId(ObjectId blockRefId, Database hostDb)
    {
      // Scans every block in hostDb for the xref whose loaded database holds blockRefId. Returns
      // ObjectId.Null when none does, including when the xref is not loaded.
      using (ReadOnlyTransaction trans = new ReadOnlyTransaction(hostDb))
      {
        foreach (ObjectId id in (SymbolTable)trans.GetObject(hostDb.BlockTableId))
        {
          BlockTableRecord btr = trans.GetObject(id) as BlockTableRecord;
          if (btr.IsFromExternalReference)
          {
            if (btr.GetXrefDatabase(false) == blockRefId.Database)
              return id;
          }
        }
      }
      return ObjectId.Null;
    }

    /// <summary>
    /// Convenience function to test if the btr id is model space,
    /// requires the the Id is valid.
    /// </summary>
    /// <param name="btrId"> ObjectId being tested.</param>
    /// <returns> True if the btr id is the model space btr Id, false if it isn't.</returns>
    public static bool IsModelSpaceId(ObjectId btrId)
    {
      // An invalid or erased id gives false before its database is read.
      return (IsValidObjectId(btrId) && btrId == ModelSpaceId(btrId.Database));
    }

    /// <summary>
    /// Convenience method for grabbing the model space btr id from a database.
    /// </summary>
    /// <param name="db"> Database to find the model space btr id from.</param>
    /// <returns> If successful, returns the model space btr's id.
    /// Otherwise, returns Null ObjectId.</returns>
    public static ObjectId ModelSpaceId(Database db)
    {
      if (db == null)
        return ObjectId.Null;

      // no need to open and do same...
      return SymbolUtilityServices.GetBlockModelSpaceId(db);
    }

    /// <summary>
    /// Gets the database filename, or the original filename if the database was opened with the drawing
    /// locked.
    /// </summary>
    public static string GetDatabaseFilename(Database db)
    {
      string s = null;
      // An open document's name is preferred. Otherwise an autosave file ending in ".sv$" gives
      // the file it was saved from. The extension check is case sensitive.
      foreach (Document doc in Application.DocumentManager)
      {
        if (CoreUtils.AreFilesSame(doc.Database.Filename, db.Filename))
        {
          s = doc.Name;
          break;
        }
      }
      if (s == null)
      {
        s = db.Filename;
        if (s.EndsWith(".sv$", StringComparison.Ordinal))
          s = db.OriginalFileName;
      }
      return s;
    }

    /// <summary>
    /// Get the AutoCAD document corrisponding to this database.
    /// </summary>
    /// <param name="db"> Database we are trying to find a document for.</param>
    /// <returns> The Document that contains the database if it exists, null otherwise.</returns>
    public static Document GetDatabaseDoc(Database db)
    {
      foreach (Document doc in Application.DocumentManager)
      {
        if (CoreUtils.AreFilesSame(doc.Database.Filename, db.Filename))
          return doc;
      }
      return null;
    }

    /// <summary>
    /// Given an anonymous block's BTR Handle, gets the dynamic block instances'
    /// BTR's Handle. 
    /// 
    /// Use this function to determine if an anonymous block is the child of
    /// the current dynamic block instance we're in the middle of processing
    /// and skip it. This fixes a bug that causes us to incorrectly count
    /// all the children of an anonymous block used in both a standard
    /// insert and a dynamic block insert.
    /// </summary>
    /// <param name="btr"> An anonymous BTR</param>
    /// <returns> Returns the dynamic block instances' BTR's Handle</returns>
    public static Handle GetDynamicBlockHandleFromAnonymousBlock(BlockTableRecord btr)
    {
      //Check if the block is an anonymous block. if not, we can't do
      //this query.
      if (!btr.IsAnonymous)
        return ObjectId.Null.Handle;

      //Obtain the handle of the anonymous block. 
      Handle blockHandle = btr.ObjectId.Handle;

      //Read the XData off the object.
      ResultBuffer rb = btr.GetXDataForApplication("AcDbBlockRepBTag");

      if (rb == null)
        return ObjectId.Null.Handle;

      //Process the result buffer for the handle 
      using (rb)
      foreach (TypedValue tv in rb)
      {
        // Group code 1005 is an xdata database handle; the first one found is taken as the dynamic
        // block's handle.
        if (tv.TypeCode == 1005)
        {
          return DxUtil.StringToHandle(tv.Value as string);
        }
      }

      //Got here, couldn't find a valid handle
      return ObjectId.Null.Handle;
    }

    /// <summary>
    /// Puts the currently open drawings into a Hashtable, which is useful for 
    /// checking what filetypes have been opened.
    /// </summary>
    /// <returns> Hashtable containing all the currently open drawings.</returns>
    public static Hashtable GetOpenDrawings()
    {
      // Keys are lowercased document names so lookups ignore case; drawings with no file name yet
      // are skipped.
      Hashtable openDrawings = new Hashtable();
      foreach (Document doc in Application.DocumentManager)
      {
        if (doc.Database != null && doc.Database.Filename != null && doc.Database.Filename.Length > 0)
        {
          string dbname = doc.Name.ToLower();
          openDrawings[dbname] = doc.Database;
        }
      }
      return openDrawings;
    }


    /// <summary>
    /// Tries to get an ObjectId.
    /// </summary>
    /// <param name="id"> ObjectId initialized to Null by this method.</param>
    /// <param name="tbl">  SymbolTable to search the name in.</param>
    /// <param name="name"> Name to look for in this symtable.</param>
    /// <returns> True if the id is found, false if it isn't.</returns>
    public static bool TryGetAt(out ObjectId id, SymbolTable tbl, string name)
    {
      id = ObjectId.Null;
      try
      {
        // The indexer throws KeyNotFound for a missing name; that case gives false, and other
        // errors are rethrown.
        id = tbl[name];
        return true;
      }
      catch (Autodesk.AutoCAD.Runtime.Exception eErr)
      {
        if (eErr.ErrorStatus != ErrorStatus.KeyNotFound)
          throw eErr;
      }
      return false;
    }

    /// <summary>
    /// Gets the name of the BlockTableRecord that the input BlockReference references.
    /// Takes care of blockreferences and dynamic block references.
    /// </summary>
    /// <returns> Human readable block name.</returns>
    public static string GetHumanReadableBlockName(BlockReference blockref)
    {
      using (ReadOnlyTransaction trans = new ReadOnlyTransaction(blockref.Database))
      {
        return DxUtil.GetHumanReadableBlockName(blockref, trans.Transaction);
      }
    }
    /// <summary>
    /// Gets the name of the BlockTableRecord that the input BlockReference references.
    /// Takes care of blockreferences and dynamic block references.
    /// </summary>
    /// <returns> Human readable block name.</returns>
    public static string GetHumanReadableBlockName(BlockReference blockref, Transaction trans)
    {
      // For a dynamic block the name of the defining block is used, not the anonymous copy it
      // displays.
      ObjectId blockBTRId = blockref.IsDynamicBlock ? blockref.DynamicBlockTableRecord : blockref.BlockTableRecord;
      return (trans.GetObject(blockBTRId, OpenMode.ForRead) as BlockTableRecord).Name;
    }

    /// <summary>
    /// Determines if the file being opened is a dx settings file.
    /// </summary>
    /// <param name="filename"> File name of the dx settings file being tested.</param>
    /// <returns> True if the file is a dx settings file, false if it's something else.</returns>
    public static bool IsDxeFile(string filename)
    {
      if (System.String.Compare(Path.GetExtension(filename), DxExtractionSettings.Extension(), System.StringComparison.OrdinalIgnoreCase) == 0)
        return true;
      return false;
    }

    /// <summary>
    /// Adjust all the references in the drawing to match the 
    /// desired destination settings.
    /// 
    /// Useful if you're moving a drawing to a new reference tree
    /// to make the extraction engine still relevant.
    /// </summary>
    /// <param name="folder"> String path of the folder underneath which we base the relative paths of all the input keys.</param>
    /// <param name="namepairs"> These should already be relative paths based to input parameter folder.</param>
    public static void AdjustDxFileReference(string folder, Dictionary<string, string> namepairs)
    {
      // Read and process each file in the hash table, checking for a dx settings file.
      foreach (string tag in namepairs.Keys)
      {
        // Check if it's a dx file, the source and destinations should still
        // be relative paths.
        if (IsDxeFile(tag))
        {
          // Use the input folder and the source pathname and destination
          // pathname as ways to dynamically account for the file moving around.
          string srcfile = Path.Combine(Path.Combine(folder, namepairs[tag]), Path.GetFileName(tag));

          // load the dx file
          DxExtractionSettings settings;
          try
          {
            // A setup that cannot be loaded is skipped and left as it is.
            settings = DxExtractionSettings.FromFile(srcfile, false, false) as DxExtractionSettings;
          }
          catch (System.Exception)
          {
            // File it's okay, will stay as is....Silently fail
            continue;
          }

          if (settings != null)
          {
            // change and save the new pathnames relative to the new folder.
            // NOTE: this will change the relative tree of the saved src files.
            foreach (IDxFileReference file in settings.DrawingDataExtractor.Settings.DrawingList.Files)
            {
              string oldset = file.ToString();
              // this is a required file, so should always have a match in the hashtable
              string curnamepair = namepairs[oldset];
              string finalpath = Path.Combine(Path.Combine(folder, curnamepair), Path.GetFileName(oldset));
              file.Set(Path.GetDirectoryName(srcfile), finalpath);
            }
            foreach (IDxFolder folderref in settings.DrawingDataExtractor.Settings.DrawingList.Folders)
            {
              // A folder entry is moved to the destination of the first key whose folder matches
              // it, ignoring case.
              foreach (string oldset in namepairs.Keys)
              {
                // we're just interested in directories at this point
                if (String.Compare(Path.GetDirectoryName(oldset), folderref.Folder.ToString(), System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                  string curnamepair = namepairs[oldset];
                  string finalpath = Path.Combine(folder, curnamepair);
                  folderref.Folder.Set(Path.GetDirectoryName(srcfile), finalpath);
                  break;
                }
              }
            }
            settings.Save(settings.Filename);
          }
        } /* if DXE extension */
      } /* foreach file pair */
    }

    /// <summary>
    /// Convenience function for readability of code
    /// </summary>
    /// <param name="s">String value to check</param>
    /// <returns>True if this is a valid string (not null and has length), false otherwise.</returns>
    public static bool IsStringValid(string s)
    {
      return ((s != null) && (s.Length > 0));
    }

    public static void DrawingDataExtractor_OnError(object sender, DxErrorEventArgs ea)
    {
      // The default is Yes; only the do-not-update button changes the answer to No.
      ea.Response = DxErrorEventArgs.ErrorResponse.Yes;

      if (ea.Filenames.Count > 0)
      {
        string fileNamesToReDirect = "";

        foreach (string filename in ea.Filenames)
        {
          try
          {
            System.IO.FileInfo currentFile = new System.IO.FileInfo(filename);
            // Names that are not valid file paths are left out of the list.
            fileNamesToReDirect += "\n\t" + currentFile.Name;
          }
          catch (System.Exception)
          {
          }
        }

        Dictionary<string, string> parameters = new Dictionary<string, string>();
        parameters.Add("ListOfDrawingFiles", fileNamesToReDirect);

        // Without a dialog the answer stays Yes.
        TaskDialog ErrorDialog = TaskDialog.CreateFromFile(AcadTaskDialogs.Source(), AcadTaskDialogs.AcDxFilesNotFound, parameters);

        if (ErrorDialog == null)
          return;

        if (AcadTaskDialogs.AcDxFilesNotFound_DoNotUpdateButon == ErrorDialog.Show(Application.MainWindow.Handle))
          ea.Response = DxErrorEventArgs.ErrorResponse.No;
      }
    }

    /// <summary>
    /// Get the package binary folder of the Data Extraction plugin executing
    /// </summary>
    public static string GetApplicationFolder()
    {
      return System.IO.Path.GetDirectoryName(
          System.Reflection.Assembly.GetExecutingAssembly().Location);
    }

    /// <summary>
    /// This function run BFMigrator.exe with input file and output file to 
    /// extract editable attribute from dwg attribute.
    /// The use case for extracting attribute from dwg is when user switch
    /// from external .bf files to dwg attribute and want to extract back to 
    /// .bf files. Since no .bf files is generated before, it relies on dwg 
    /// attribute as the input.
    /// </summary>
    public static bool RunBFMigrator(string inputFilePath, string outputFilePath)
    {
      // Get the path to the executable
      string exePath = System.IO.Path.Combine(GetApplicationFolder(), "BFMigrator", "BFMigrator.exe");
      // Paths are quoted so spaces survive; a path that itself contains a quote would break the
      // argument list.
      string exeArgument = $"\"{inputFilePath}\" \"{outputFilePath}\"";
      try
      {
        // Start the process
        ProcessStartInfo startInfo = new ProcessStartInfo(exePath, exeArgument);
        startInfo.CreateNoWindow = true;
        startInfo.UseShellExecute = false;
        // Output is redirected and read to its end before WaitForExit, so a large output cannot
        // fill the pipe and block the helper.
        startInfo.RedirectStandardOutput = true;

        // Use the using block to ensure proper disposal
        using (Process newProcess = new Process())
        {
          newProcess.StartInfo = startInfo;
          newProcess.Start();
          newProcess.StandardOutput.ReadToEnd();
          // Waits with no timeout; any start failure gives false.
          newProcess.WaitForExit();
          // Check exit code. 0 means success, otherwise failure
          return newProcess.ExitCode == 0;
        }
      }
      catch (System.Exception)
      {
        // Catch all exceptions and return false
        return false;
      }
    }
  
    /// <summary>
    /// Generates a temporary file name based on the original file path and a specified suffix.
    /// This is a helper function used when we run de-compute functions to 
    /// migrate the dwg attribute to a dotnet safe format so AttributeEditor 
    /// can surve as external editable files
    /// </summary>
    /// <param name="filePath">The original file path.</param>
    /// <param name="suffix">The suffix to add to the file name.</param>
    /// <returns>The path to a temporary file with a modified name.</returns>
    public static string GetTemporaryFileName(string filePath, string suffix)
    {
      // Get the path to the default directory for temporary files
      string tempDirectory = System.IO.Path.GetTempPath();

      // The folder name is the current tick count, so two calls in the same tick share a folder.
      string uniqueFolderName = System.DateTime.Now.Ticks.ToString();
      string uniqueFolderPath = System.IO.Path.Combine(tempDirectory, uniqueFolderName);
      System.IO.Directory.CreateDirectory(uniqueFolderPath);

      string originalFileName = System.IO.Path.GetFileNameWithoutExtension(filePath);

      // Only the name without extension is kept, e.g. "C:\a\plan.dwg" with ".bf" gives
      // "<temp>\<ticks>\plan.bf".
      return System.IO.Path.Combine(uniqueFolderPath, originalFileName + suffix);
    }

  } /* end Static DxUtil */
}
