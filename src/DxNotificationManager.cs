/*
 * Watches drawing documents, their save, plot and etransmit commands, and publish events, and
 * refreshes data extraction tables whose source drawings changed after the write times recorded in
 * each table's extraction settings (.dxe) file. The DxEval bit flags stored in a drawing's
 * database decide which events trigger a check and whether stale tables are updated automatically
 * or after an outdated-table dialog. A check loads each table's .dxe and compares the recorded
 * source times with the files on disk and with open, unsaved documents; UpdateTables then pulls
 * fresh data through each accepted table's first data extraction link. Updated table ids collect
 * in m_updateTableIds so that RefreshSourceTimes can write the new source times back to each .dxe.
 * Publishing adds a per-drawing skip list that is built when publishing begins, passed to a
 * background publish through a private DSD section, and consulted as each sheet is published.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Publishing;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.Windows;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;
using DatabaseServices = Autodesk.AutoCAD.DatabaseServices;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Summary description for DxNotificationManager.
    /// </summary>
    public class DxNotificationManager
    {
        /// <summary>
        /// Bit flags read from Database.DxEval, a short. Each event has a check bit and an
        /// AutoUpdate bit, and callers test the AutoUpdate bit first, so when both are set no
        /// prompt appears. For example, 0x22 (Save | SaveAutoUpdate) leads to CheckAndUpdate(db,
        /// true) at save.
        /// </summary>
        private enum DxEval
        {
            /// <summary>
            /// With no bits set, none of the handlers below runs a table check for the drawing.
            /// </summary>
            NoNotification      = 0,
            Open                = 0x1,
            Save                = 0x2,
            Plot                = 0x4,
            Publish             = 0x8,
            Etransmit           = 0x10,
            SaveAutoUpdate      = 0x20,
            PlotAutoUpdate      = 0x40,
            PublishAutoUpdate   = 0x80,
            EtransmitAutoUpdate = 0x100
        };

        /// <summary>
        /// Created lazily by GetNotificationManager; the constructor is protected, so that method
        /// is the way to obtain an instance.
        /// </summary>
        private static DxNotificationManager m_instance;
        /// <summary>
        /// Documents whose CommandWillStart and CommandEnded handlers are attached, mapped to the
        /// document name at registration time. It keeps AddDocument from attaching twice and tells
        /// DocumentToBeDestroyed what to detach.
        /// </summary>
        private Dictionary<ApplicationServices.Document, string> m_doclist = new Dictionary<ApplicationServices.Document, string>();
        /// <summary>
        /// Set when a save command starts and cleared in CommandEnded, which then writes the new
        /// source times back after the save.
        /// </summary>
        private bool m_dxesave;
        /// <summary>
        /// True only while Publish_BeginPublishingSheet runs CheckAndUpdate; it makes
        /// IsUpdateNeeded count any source drawing held in memory as changed.
        /// </summary>
        private bool m_bIsPublishingSheet;
        /// <summary>
        /// Keeps repeated calls to InitializePublishReactors from adding the publisher handlers
        /// more than once.
        /// </summary>
        private bool m_bPublishEventsRegistered;
        /// <summary>
        /// Set when publishing begins and cleared by OnEndPublish. While it is false, sheet events
        /// are ignored; while it is true, GetUpdateTableHandles consults the skip list instead of
        /// prompting.
        /// </summary>
        private bool m_bIsPublishActive;
        /// <summary>
        /// Set when the user picks Update All, so later outdated tables in the same operation are
        /// accepted without a prompt; cleared by ResetNotificationSettings.
        /// </summary>
        private bool m_updateAll;
        /// <summary>
        /// Set when a save starts with DBMOD at zero; CommandEnded then runs
        /// UpdateAtSaveButNothingChanged before refreshing source times.
        /// </summary>
        private bool m_saveButNothingChanged;
        /// <summary>
        /// Tables updated in the current operation, or recorded by SaveButNothingChanged. It is
        /// cleared when an operation starts and read by RefreshSourceTimes and
        /// UpdateAtSaveButNothingChanged.
        /// </summary>
        private List<DatabaseServices.ObjectId> m_updateTableIds = new List<DatabaseServices.ObjectId>();
        /// <summary>
        /// Keyed by lower-cased drawing path; each value is a '*'-joined list of .dxe paths whose
        /// update the user skipped for that drawing during this publish.
        /// </summary>
        private System.Collections.Hashtable m_htPublishSkipDxUpdate = new System.Collections.Hashtable();
        /// <summary>
        /// Filled by SetEtransmitFiles: lower-cased drawing path mapped to the handles of the
        /// tables to update in the transmitted copy; read by UpdateTransmittedDwgDxTables.
        /// </summary>
        private Dictionary<string, List<Handle>> m_fileTableHds = new Dictionary<string, List<Handle>>();
        /// <summary>
        /// Captured once at construction and used to choose how the publish skip list is obtained.
        /// </summary>
        private bool m_bIsInBackgroundMode;

        /// <summary>
        /// Constructor.  Interested events are registered in the manager.  
        /// </summary>
        protected DxNotificationManager()
        {
            // From here on every created document passes through DocumentManager_DocumentCreated
            // and every destroyed one through DocumentManager_DocumentToBeDestroyed.
            Application.DocumentManager.DocumentCreated += new ApplicationServices.DocumentCollectionEventHandler(
                this.DocumentManager_DocumentCreated);
            Application.DocumentManager.DocumentToBeDestroyed += new ApplicationServices.DocumentCollectionEventHandler(
                this.DocumentManager_DocumentToBeDestroyed);

            // In background mode the publish handlers are registered at once instead of waiting
            // for a document to be created.
            m_bIsInBackgroundMode = Application.IsInBackgroundMode;
            
            if( m_bIsInBackgroundMode )
            {
                InitializePublishReactors();
            }
        }

        /// <summary>
        /// Get a singleton instance of the manager
        /// </summary>
        public static DxNotificationManager GetNotificationManager()
        {
            // The first call constructs the manager and hooks the document manager events; later
            // calls return the same object, so those events are hooked once.
            if( null == m_instance )
            {
                m_instance = new DxNotificationManager();
            }

            return m_instance;
        }

        #region Events handler

        private void DocumentManager_DocumentCreated(object sender, ApplicationServices.DocumentCollectionEventArgs e)
        {
            // Called for each new document. The registration flag turns it into a no-op after the
            // first success, and it re-registers the handlers if TerminatePublishReactors removed
            // them when the last document closed.
            InitializePublishReactors();

            // Documents without data extraction tables get no command handlers and no open check;
            // AddDocument can attach the handlers to such a document later.
            if( IsHavingDxRecord(e.Document.Database) )
            {
                e.Document.CommandWillStart += new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(this.Document_CommandWillStart);
                e.Document.CommandEnded += new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(this.Document_CommandEnded);

                // Runs the open check before the document is recorded, while its handlers are
                // already attached.
                OnDocumentOpen(e.Document);

                // Recording the document lets DocumentToBeDestroyed detach its handlers and lets
                // AddDocument skip it.
                m_doclist.Add(e.Document, e.Document.Name);
            }
        }

        private void DocumentManager_DocumentToBeDestroyed(object sender, ApplicationServices.DocumentCollectionEventArgs e)
        {
            // The count still includes the closing document, so a count of one means the last one
            // is closing; the next DocumentCreated registers the handlers again.
            if (ApplicationServices.Application.DocumentManager.Count <= 1)
                TerminatePublishReactors();

            // Untracked documents never had handlers attached, so there is nothing to remove.
            if( m_doclist.ContainsKey(e.Document) )
            {
                // Removal with a fresh delegate works because delegate equality compares the
                // target object and the method.
                e.Document.CommandWillStart -= new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(this.Document_CommandWillStart);
                e.Document.CommandEnded -= new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(this.Document_CommandEnded);

                m_doclist.Remove(e.Document);                
            }
        }

        /// <summary>
        /// Runs after the command; save, qsave and saveas continue, and every other command returns
        /// at once.
        /// </summary>
        private void Document_CommandEnded(object sender, ApplicationServices.CommandEventArgs e)
        {
            try
            {

                if (string.Compare(e.GlobalCommandName, "Save", StringComparison.OrdinalIgnoreCase) != 0 &&
                    string.Compare(e.GlobalCommandName, "Qsave", StringComparison.OrdinalIgnoreCase) != 0 &&
                    string.Compare(e.GlobalCommandName, "SaveAs", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    return;
                }

                // Set by CommandWillStart for the same save. Clearing it first makes the refresh
                // happen once per save.
                if (m_dxesave)
                {
                    m_dxesave = false;

                    if (m_saveButNothingChanged)
                    {
                        m_saveButNothingChanged = false;
                        // In an unchanged save, the file's write time still moves forward. The
                        // recorded tables therefore get this drawing's new time, so the save alone
                        // does not mark them outdated.
                        UpdateAtSaveButNothingChanged();
                    }

                    // Runs after the save so the saved drawing's new write time is what gets
                    // stored. After an unchanged save, m_updateTableIds still holds the recorded
                    // tables, so they are visited again here.
                    RefreshSourceTimes();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {

            }
        }

        /// <summary>
        /// Stores the sources' new write times (files, live folders' drawings and xrefs) in the
        /// .dxe of each table updated by this save, open, plot or publish. The only tables
        /// visited are those updated, or those recorded by SaveButNothingChanged.
        /// </summary>
        private void RefreshSourceTimes()
        {
            // Ids come from UpdateTable or SaveButNothingChanged, and both add an id only if it is
            // not already listed, so each .dxe is rewritten once per table.
            foreach (DatabaseServices.ObjectId ownerId in m_updateTableIds)
            {
                // Returns null when the table has no .dxe path, the file is missing, or loading it
                // throws.
                IDxExtractionSettings dxData = GetDxeFileFromObjectId(ownerId);
                if (!DebugUtil.Verify(dxData != null))
                    continue;
                (dxData as DxExtractionSettings)?.UpdateDxeContent();

                // Gathers the selected files of every folder, the explicitly listed files and the
                // xrefs into one sequence. Relative references resolve against the .dxe file's
                // directory.
                IDxFileList drawings = dxData.DrawingDataExtractor.Settings.DrawingList;
                foreach (IDxFileReference spd in drawings.Folders.SelectMany(folder => folder.SelectedFiles).Concat(drawings.Files).Concat(drawings.XrefFiles))
                {
                    string path = spd.Resolve(Path.GetDirectoryName(dxData.Filename));
                    if (!(string.IsNullOrEmpty(path)))
                    {
                        FileInfo fi = new FileInfo(path);
                        // Stored times only move forward. With a recorded time of 10:00, a file
                        // time of 10:05 is stored; a file time of 09:50 leaves 10:00.
                        if (fi.Exists && fi.LastWriteTimeUtc > spd.LastWriteTime)
                        {
                            spd.LastWriteTime = fi.LastWriteTimeUtc;
                        }
                    }
                }

                // SaveDxe writes the updated times while keeping the .dxe file's own write time.
                SaveDxe(dxData);
            }
        }

        /// <summary>
        /// Runs before the command, so tables are refreshed before the drawing is written or
        /// plotted and the output carries current data.
        /// </summary>
        private void Document_CommandWillStart(object sender, ApplicationServices.CommandEventArgs e)
        {
            try
            {
                if (string.Compare(e.GlobalCommandName, "Save", StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(e.GlobalCommandName, "Qsave", StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(e.GlobalCommandName, "SaveAs", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The sender is the document issuing the command; its database holds the
                    // DxEval flags.
                    Database db = (sender as ApplicationServices.Document).Database;
                    DxEval etype = (DxEval)db.DxEval;

                    // A new operation starts: tables from the previous one are forgotten and any
                    // Update All choice is dropped.
                    m_updateTableIds.Clear();
                    ResetNotificationSettings();

                    // Tells Document_CommandEnded to write source times back once this save
                    // finishes.
                    m_dxesave = true;

                    // DBMOD of zero means there are no unsaved changes. No table check runs; the
                    // tables whose .dxe records this drawing at its current time are noted
                    // instead.
                    if ((short)ApplicationServices.Application.GetSystemVariable("DBMOD") == 0)
                    {
                        // nothing changed save
                        SaveButNothingChanged(db);
                        m_saveButNothingChanged = true;
                        return;
                    }

                    // The AutoUpdate bit wins when both bits are set.
                    if ((etype & DxEval.SaveAutoUpdate) == DxEval.SaveAutoUpdate)
                        CheckAndUpdate(db, true);
                    else if ((etype & DxEval.Save) == DxEval.Save)
                        CheckAndUpdate(db, false);

                    // Drops an Update All choice so it does not carry into the next command.
                    ResetNotificationSettings();
                }
                else if (string.Compare(e.GlobalCommandName, "Plot", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Database db = (sender as ApplicationServices.Document).Database;
                    DxEval etype = (DxEval)db.DxEval;

                    m_updateTableIds.Clear();
                    ResetNotificationSettings();

                    if ((etype & DxEval.PlotAutoUpdate) == DxEval.PlotAutoUpdate)
                        CheckAndUpdate(db, true);
                    else if ((etype & DxEval.Plot) == DxEval.Plot)
                        CheckAndUpdate(db, false);

                    // Plot writes nothing to the drawing and CommandEnded handles only saves, so
                    // the source times are written back here, right after the update.
                    RefreshSourceTimes();
                    ResetNotificationSettings();
                }
                else if (string.Compare(e.GlobalCommandName, "Etransmit", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // For etransmit this handler only resets state. The tables to update are
                    // chosen by SetEtransmitFiles and applied to the copy by
                    // UpdateTransmittedDwgDxTables.
                    Database db = (sender as ApplicationServices.Document).Database;
                    DxEval etype = (DxEval)db.DxEval;

                    m_updateTableIds.Clear();
                    ResetNotificationSettings();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {

            }

        }

        #endregion

        #region Publish Event Handlers

        /// <summary>
        /// If there is no publisher, the flag stays false and a later call tries again.
        /// </summary>
        private void InitializePublishReactors()
        {
            if (!m_bPublishEventsRegistered)
            {
                // The publisher is obtained again on each call rather than cached.
                Publisher publisher = ApplicationServices.Application.Publisher;
                if ( publisher != null )
                {
                    publisher.AboutToBeginBackgroundPublishing +=
                        new Autodesk.AutoCAD.Publishing.AboutToBeginBackgroundPublishingEventHandler(
                            this.Publish_AboutToBeginBackgroundPublishing);

                    publisher.AboutToBeginPublishing += 
                        new Autodesk.AutoCAD.Publishing.AboutToBeginPublishingEventHandler(
                            this.Publish_AboutToBeginPublishing);
                    publisher.BeginPublishingSheet +=
                        new Autodesk.AutoCAD.Publishing.BeginPublishingSheetEventHandler(
                            this.Publish_BeginPublishingSheet);
                    publisher.AboutToEndPublishing += 
                        new Autodesk.AutoCAD.Publishing.AboutToEndPublishingEventHandler(
                            this.Publish_AboutToEndPublishing);
                    publisher.EndPublish +=
                        new Autodesk.AutoCAD.Publishing.EndPublishEventHandler(
                            this.Publish_EndPublish);
                    publisher.CancelledOrFailedPublishing += 
                        new Autodesk.AutoCAD.Publishing.CancelledOrFailedPublishingEventHandler(
                            this.Publish_CancelledOrFailedPublishing);
                    
                    m_bPublishEventsRegistered = true;
                }
            }
        }

        /// <summary>
        /// Mirrors InitializePublishReactors; with no publisher available, the flag stays set and
        /// the handlers are treated as still registered.
        /// </summary>
        private void TerminatePublishReactors()
        {
            if (m_bPublishEventsRegistered)
            {
                Publisher publisher = ApplicationServices.Application.Publisher;
                if ( publisher != null )
                {
                    publisher.AboutToBeginBackgroundPublishing -=
                        new Autodesk.AutoCAD.Publishing.AboutToBeginBackgroundPublishingEventHandler(
                            this.Publish_AboutToBeginBackgroundPublishing);

                    publisher.AboutToBeginPublishing -= 
                        new Autodesk.AutoCAD.Publishing.AboutToBeginPublishingEventHandler(
                        this.Publish_AboutToBeginPublishing);
                    publisher.BeginPublishingSheet -=
                        new Autodesk.AutoCAD.Publishing.BeginPublishingSheetEventHandler(
                        this.Publish_BeginPublishingSheet);
                    publisher.AboutToEndPublishing -= 
                        new Autodesk.AutoCAD.Publishing.AboutToEndPublishingEventHandler(
                        this.Publish_AboutToEndPublishing);
                    publisher.EndPublish -=
                        new Autodesk.AutoCAD.Publishing.EndPublishEventHandler(
                        this.Publish_EndPublish);
                    publisher.CancelledOrFailedPublishing -= 
                        new Autodesk.AutoCAD.Publishing.CancelledOrFailedPublishingEventHandler(
                        this.Publish_CancelledOrFailedPublishing);

                    m_bPublishEventsRegistered = false;
                }
            }
        }

        /// <summary>
        /// Fires when a publish is handed to a background process. OnBeginPublish builds the skip
        /// list here, prompting if needed. The list is then written to the DSD private section
        /// "Data Extraction" for Publish_AboutToBeginPublishing in the background process.
        /// </summary>
        private void Publish_AboutToBeginBackgroundPublishing(object sender, AboutToBeginBackgroundPublishingEventArgs e)
        {
            OnBeginPublish(e.DsdData);
            if (m_htPublishSkipDxUpdate.Count > 0)
            {
                Hashtable dxPrivate = new Hashtable(m_htPublishSkipDxUpdate.Count);
                IDictionaryEnumerator enumSkip = m_htPublishSkipDxUpdate.GetEnumerator();
                int i = 0;
                while (enumSkip.MoveNext())
                {
                    // Keys are Skip0, Skip1 and so on. Each value is drawing and skip list joined
                    // by '|'; for example c:\a.dwg with c:\x.dxe gives "c:\a.dwg|c:\x.dxe". The
                    // background side splits on '|' to rebuild the table.
                    dxPrivate.Add("Skip" + (i++).ToString(), enumSkip.Key?.ToString() + "|" + enumSkip.Value?.ToString());
                }
                // Nothing is written when the skip list is empty.
                e.WritePrivateSection("Data Extraction", dxPrivate.GetEnumerator());
            }
        }

        /// <summary>
        /// In background mode no dialog is shown. The skip list is rebuilt from the private section
        /// written by the foreground process, and publishing is marked active.
        /// </summary>
        private void Publish_AboutToBeginPublishing(object sender, AboutToBeginPublishingEventArgs e)
        {
            if (m_bIsInBackgroundMode)
            {
                m_htPublishSkipDxUpdate.Clear();
                IDictionaryEnumerator en = e.ReadPrivateSection("Data Extraction");
                while (en.MoveNext())
                {
                    // Values that do not split into exactly two parts on '|' are dropped.
                    string[] valueParts = ((string)en.Value).Split(new char[] { '|' });
                    if (valueParts.Length == 2)
                        m_htPublishSkipDxUpdate.Add(valueParts[0], valueParts[1]);
                }

                m_bIsPublishActive = true;
                return;
            }

            // A foreground publish scans the sheets itself and may prompt.
            OnBeginPublish(e.DsdData);
        }

        /// <summary>
        /// Runs for each sheet. When the sheet's drawing has a publish flag and is open as a
        /// document, its stale tables are updated before the sheet is output.
        /// </summary>
        private void Publish_BeginPublishingSheet(object sender, BeginPublishingSheetEventArgs e)
        {
            if (!m_bIsPublishActive)
            {
                return;
            }

            string path = e.DsdEntry.DwgName;
            // Sheets whose drawing is not on disk are left as they are.
            if (!new FileInfo(path).Exists)
            {
                return;
            }

            DatabaseWrapper dbW = null;
            // A drawing that cannot be opened is skipped without stopping the publish.
            try
            {
                dbW = new DatabaseWrapper(path);
            }
            catch (Exception)
            {
                return;
            }
            catch (System.Exception)
            {
                return;
            }

            // The using block disposes the wrapper on every return path below.
            using (dbW)
            {
                DxEval etype = (DxEval)dbW.db.DxEval;
                // Drawings with neither publish bit set are left untouched.
                if ((etype & DxEval.PublishAutoUpdate) != DxEval.PublishAutoUpdate &&
                    (etype & DxEval.Publish) != DxEval.Publish)
                {
                    return;
                }

                // Nothing is updated unless a document is returned for this database.
                Document doc = DxUtil.GetDatabaseDoc(dbW.db);
                if (doc != null)
                {
                    // The document is modified from a publish event rather than from a command, so
                    // it has to be locked.
                    using (doc.LockDocument())
                    {
                        bool auto = (etype & DxEval.PublishAutoUpdate) == DxEval.PublishAutoUpdate;
                        // PushDbmod and PopDbmod save and restore DBMOD, so the table update does
                        // not leave the drawing marked as modified.
                        doc.PushDbmod();
                        try
                        {
                            m_updateTableIds.Clear();
                            // This flag makes IsUpdateNeeded treat any in-memory drawing as a reason to
                            // update. It is cleared again below, also when CheckAndUpdate throws.
                            m_bIsPublishingSheet = true;
                            CheckAndUpdate(dbW.db, auto);
                            RefreshSourceTimes();
                        }
                        finally
                        {
                            // The flag and DBMOD are restored even if CheckAndUpdate throws.
                            m_bIsPublishingSheet = false;
                            doc.PopDbmod();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// AboutToEndPublishing, EndPublish and CancelledOrFailedPublishing all end in
        /// OnEndPublish, so state is cleared however publishing stops; running it twice does no
        /// harm.
        /// </summary>
        private void Publish_AboutToEndPublishing(object sender, PublishEventArgs e)
        {
            OnEndPublish();
        }

        private void Publish_EndPublish(object sender, PublishEventArgs e)
        {
            OnEndPublish();
        }

        private void Publish_CancelledOrFailedPublishing(object sender, PublishEventArgs e)
        {
            OnEndPublish();
        }

        /// <summary>
        /// Clears the active flag and the skip list, so the next publish starts with no skips.
        /// </summary>
        private void OnEndPublish()
        {
            m_bIsPublishActive = false;

            m_htPublishSkipDxUpdate.Clear();
        }

        /// <summary>
        /// Visits each distinct OriginalSheetPath once and opens the drawing from disk. For
        /// drawings with the Publish bit but not PublishAutoUpdate, each distinct, existing .dxe is
        /// checked, and outdated ones are offered in the outdated-table dialog. Skip choices are
        /// stored in m_htPublishSkipDxUpdate under the entry's lower-cased DwgName.
        /// </summary>
        private void OnBeginPublish(DsdData dd)
        {
            bool skipAllUpdates = false;
            m_bIsPublishActive = true;

            Autodesk.AutoCAD.PlottingServices.DsdEntryCollection dsdEntryCol = dd.GetDsdEntryCollection();
            // Paths already handled, since several layouts of one drawing share a path. A path is
            // added only after its database opens with status OK, so a path that failed is tried
            // again for later entries.
            Hashtable ht = new Hashtable();

            foreach (DsdEntry entry in dsdEntryCol)
            {
                string path = entry.OriginalSheetPath;

                if (ht.Contains(path))
                    continue;

                DatabaseWrapper dbW = null;
                try
                {
                    if (!new FileInfo(path).Exists)
                    {
                        continue;
                    }
                    dbW = new DatabaseWrapper(path);
                }
                catch (Exception)
                {
                    continue;
                }
                catch (System.Exception)
                {
                    continue;
                }

                using (dbW)
                {
                    // A wrapper that reports an error status is skipped, and it is still disposed
                    // by the using block.
                    if (dbW.ErrorStatus != ErrorStatus.OK)
                    {
                        continue;
                    }

                    ht.Add(path, true);

                    DxEval etype = (DxEval)dbW.db.DxEval;
                    // Auto-update drawings need no answer; their tables are updated without a
                    // prompt when each sheet is published.
                    if ((etype & DxEval.PublishAutoUpdate) == DxEval.PublishAutoUpdate)
                    {
                        continue;
                    }

                    if ((etype & DxEval.Publish) != DxEval.Publish)
                    {
                        continue;
                    }

                    // Tables of one drawing that share a .dxe are checked and offered once.
                    Hashtable dxeHt = new Hashtable();
                    foreach (DatabaseServices.ObjectId refId in GetDxTableIds(dbW.db))
                    {
                        DxTableWrapper2 dxw = new DxTableWrapper2(refId);

                        // Tables with no .dxe path, a missing file or settings that fail to load
                        // are passed over silently.
                        string dxfileFull = dxw.GetExtractionFilename();
                        if (string.IsNullOrEmpty(dxfileFull))
                            continue;

                        if (!File.Exists(dxfileFull))
                            continue;

                        if (dxeHt.Contains(dxfileFull))
                            continue;

                        IDxExtractionSettings es;
                        try
                        {
                            es = DxExtractionSettings.FromFile(dxfileFull, false, false);
                        }
                        catch (System.Exception)
                        {
                            continue;
                        }

                        dxeHt.Add(dxfileFull, true);

                        if (IsUpdateNeeded(es))
                        {
                            // After Skip All, each further outdated .dxe, in this drawing and in
                            // later ones, goes into the skip list without a prompt.
                            if (skipAllUpdates)
                            {
                                // Skips for one drawing accumulate joined by '*'; for example
                                // c:\a.dxe, then c:\b.dxe, gives "c:\a.dxe*c:\b.dxe".
                                // GetUpdateTableHandles splits on '*'.
                                if (m_htPublishSkipDxUpdate.Contains(entry.DwgName.ToLower()))
                                {
                                    string prevSkip = (string)m_htPublishSkipDxUpdate[entry.DwgName.ToLower()];
                                    m_htPublishSkipDxUpdate[entry.DwgName.ToLower()] = prevSkip + "*" + dxfileFull;
                                }
                                else
                                    m_htPublishSkipDxUpdate.Add(entry.DwgName.ToLower(), dxfileFull);
                                continue;
                            }

                            // Fills the dialog's placeholders with the full .dxe path and its file
                            // name.
                            Dictionary<string, string> mapping = new Dictionary<string, string>();
                            mapping.Add("FullPathAndNameOfDXEFile", dxfileFull);

                            mapping.Add("DXEFileNameWithExtension", Path.GetFileName(dxfileFull));

                            TaskDialog dialog = TaskDialog.CreateFromFile(AcadTaskDialogs.Source(),
                                AcadTaskDialogs.AcDxOutdatedTable, mapping);

                            // If the dialog cannot be created, scanning stops and the skips
                            // gathered so far remain.
                            if (dialog == null)
                            {
                                return;
                            }

                            int dialogResult = dialog.Show(Application.MainWindow.Handle);

                            // Skip All records this .dxe and turns on silent skipping for every
                            // later one.
                            if (dialogResult == AcadTaskDialogs.AcDxOutdatedTable_SkipAllUpdatesButon)
                            {
                                skipAllUpdates = true;
                                if (m_htPublishSkipDxUpdate.Contains(entry.DwgName.ToLower()))
                                {
                                    string prevSkip = (string)m_htPublishSkipDxUpdate[entry.DwgName.ToLower()];
                                    m_htPublishSkipDxUpdate[entry.DwgName.ToLower()] = prevSkip + "*" + dxfileFull;
                                }
                                else
                                    m_htPublishSkipDxUpdate.Add(entry.DwgName.ToLower(), dxfileFull);
                            }
                            // Skip records this .dxe for this drawing alone.
                            if (dialogResult == AcadTaskDialogs.AcDxOutdatedTable_SkipUpdateButon)
                            {
                                if (m_htPublishSkipDxUpdate.Contains(entry.DwgName.ToLower()))
                                {
                                    string prevSkip = (string)m_htPublishSkipDxUpdate[entry.DwgName.ToLower()];
                                    m_htPublishSkipDxUpdate[entry.DwgName.ToLower()] = prevSkip + "*" + dxfileFull;
                                }
                                else
                                    m_htPublishSkipDxUpdate.Add(entry.DwgName.ToLower(), dxfileFull);

                            }
                            // Update All discards every skip gathered so far, including skips from
                            // earlier drawings, and stops the scan, so every outdated table is
                            // updated as its sheet is published. Any other answer leaves no entry,
                            // and that table is updated with its sheet.
                            if (dialogResult == AcadTaskDialogs.AcDxOutdatedTable_UpdateAllButon)
                            {
                                m_htPublishSkipDxUpdate.Clear();
                                return;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Add a document to the notification manager.
        /// </summary>
        public void AddDocument(ApplicationServices.Document doc)
        {
            // Attaches the command handlers to a document that DocumentCreated passed over, for
            // example one without extraction tables when it opened. The open check does not run.
            if (!m_doclist.ContainsKey(doc))
            {
                InitializePublishReactors();

                // Command handlers are attached to the document after the publish handlers are
                // ensured, in the same order as in DocumentCreated.
                doc.CommandWillStart += new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(this.Document_CommandWillStart);
                doc.CommandEnded += new Autodesk.AutoCAD.ApplicationServices.CommandEventHandler(this.Document_CommandEnded);

                m_doclist.Add(doc, doc.Name);
            }
        }

        /// <summary>
        /// Runs the open check when the Open bit is set. No auto-update bit exists for open, so
        /// stale tables are offered in the dialog. Every exception is caught so opening the drawing
        /// continues.
        /// </summary>
        private void OnDocumentOpen(ApplicationServices.Document doc)
        {
            try
            {
                // Check for table requiring update.  By definition we don't
                // know the current date/time on the extraction file.
                if ((doc.Database.DxEval & (short)DxEval.Open) == (short)DxEval.Open)
                {
                    // Tables from an earlier operation must not have their times rewritten for
                    // this drawing.
                    m_updateTableIds.Clear();
                    this.CheckAndUpdate(doc.Database, false);
                    // Stores the new source times for the tables just updated.
                    RefreshSourceTimes();
                    // As after a save, "update all" does not carry over to the next drawing.
                    ResetNotificationSettings();
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Update the given table.
        /// </summary>
        /// <param name="idTable">ID of the table</param>
        private void UpdateTable(Database db, DatabaseServices.ObjectId idTable)
        {
            // Updates the first cell, scanning row by row, that is linked to a DataLink whose
            // adapter id is the data extraction adapter. The transaction is committed and the
            // table recorded as updated even when no such cell is found.
            try
            {
                if (db == null)
                {
                    // A null database raises InvalidDatabase, which the catch below rethrows
                    // because it is not InvalidInput.
                    throw new Exception(ErrorStatus.InvalidDatabase);
                }

                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    using (Table tbl = (Table)trans.GetObject(idTable, OpenMode.ForWrite))
                    {
                        // Find the first link in the table
                        int linkedRow = -1;
                        int linkedCol = -1;
                        for (int i = 0; i < tbl.Rows.Count; ++i)
                        {
                            for (int j = 0; j < tbl.Columns.Count; ++j)
                            {
                                // IsLinked is a nullable bool; reading Value assumes the cell
                                // reports a value.
                                if (tbl.Cells[i, j].IsLinked.Value)
                                {
                                    DatabaseServices.ObjectId idLink = tbl.Cells[i, j].DataLink;
                                    if (!idLink.IsNull)
                                    {
                                        DBObject obj = trans.GetObject(idLink, OpenMode.ForRead);
                                        DataLink link = obj as DataLink;
                                        if (link != null && link.DataAdapterId == "Autodesk.AutoCAD.DataExtraction.DxDataLinkAdapter")
                                        {
                                            linkedRow = i;
                                            linkedCol = j;
                                            // Setting both counters to their limits ends both
                                            // loops after the first match.
                                            j = tbl.Columns.Count;  // stop searching row
                                            i = tbl.Rows.Count;     // stop searching column
                                        }
                                    }
                                }
                            }
                        }

                        if (linkedRow != -1)
                        {
                            // Regeneration is suppressed during the update and then re-enabled, so
                            // the table regenerates once.
                            tbl.SuppressRegenerateTable(true);
                            // SourceToData pulls the extracted data from the link's source into
                            // the table.
                            tbl.Cells[linkedRow, linkedCol].UpdateDataLink(UpdateDirection.SourceToData, UpdateOption.None);
                            tbl.SuppressRegenerateTable(false);
                        }
                    }

                    trans.Commit();

                    // The id is recorded after the commit; the Contains check keeps it unique for
                    // RefreshSourceTimes.
                    if (!m_updateTableIds.Contains(idTable))
                        m_updateTableIds.Add(idTable);
                }
            }
            catch (Exception ex)
            {
                // InvalidInput errors are swallowed, so that table is neither updated nor
                // recorded; other errors go back to the caller.
                if (ex.ErrorStatus != ErrorStatus.InvalidInput)
                {
                    throw ex;
                }
            }
            catch (System.Exception eg)
            {
                throw eg;
            }
        }

        /// <summary>
        /// Checks the tables in the given database and updates stale tables
        /// </summary>
        /// <param name="db">Database to update</param>
        /// <param name="auto">True to auto update, false to request before updating</param>
        public void CheckAndUpdate(Database db, bool auto)
        {
            // Stage one decides, possibly prompting; stage two updates by handle in the same
            // database.
            List<Handle> updates = GetUpdateTableHandles(db, auto);
            
            UpdateTables(db, updates);
        }

        /// <summary>
        /// Returns null instead of throwing when the .dxe path is empty, the file is missing or
        /// loading fails.
        /// </summary>
        private IDxExtractionSettings GetDxeFileFromObjectId(DatabaseServices.ObjectId refId)
        {
            DxTableWrapper2 dbTblW = new DxTableWrapper2(refId);
            string es_filename = dbTblW.GetExtractionFilename();
            if (string.IsNullOrEmpty(es_filename) || !File.Exists(es_filename))
                return null;

            IDxExtractionSettings results;
            try
            {
                results = DxExtractionSettings.FromFile(es_filename, false, false);
            }
            catch (System.Exception)
            {
                return null;
            }
            return results;
        }

        /// <summary>
        /// Returns true as soon as a resolved, existing source drawing (from GetAllFiles, then from
        /// the xrefs) has a write time later than the recorded one. For example, recorded 09:00 and
        /// file 09:30 gives true. Sources that do not resolve or do not exist are ignored.
        /// Otherwise the open documents decide.
        /// </summary>
        private bool IsUpdateNeeded(IDxExtractionSettings es)
        {
            if (es == null)
                throw new ArgumentNullException("IExtractionSettings is null");

            // GetAllFiles receives the .dxe directory to resolve relative references.
            List<IDxFileReference> spds = es.DrawingDataExtractor.Settings.DrawingList.GetAllFiles(Path.GetDirectoryName(es.Filename));
            List<string> fullPaths = new List<string>();

            // Check selected drawings from explorer
            foreach (IDxFileReference spd in spds)
            {
                string parentPath = "";
                // Get the parent path
                parentPath = Path.GetDirectoryName(es.Filename);

                string fn = spd.Resolve(parentPath);
                if (!string.IsNullOrEmpty(fn))
                {
                    FileInfo fi = new FileInfo(fn);
                    if (fi.Exists)
                    {
                        // fullPaths collects the existing sources compared so far; the document
                        // loop below matches open drawings against it.
                        fullPaths.Add(fn);
                        if (fi.LastWriteTimeUtc > spd.LastWriteTime)
                        {
                            return true;
                        }
                    }
                }
            }

            // Check xrefs
            if (es != null)
            {
                foreach (IDxFileReference xrefSpd in es.DrawingDataExtractor.Settings.DrawingList.XrefFiles)
                {
                    string parentPath = "";
                    // Get the parent path
                    parentPath = Path.GetDirectoryName(es.Filename);

                    string fn = xrefSpd.Resolve(parentPath);
                    if (!string.IsNullOrEmpty(fn))
                    {
                        FileInfo fi = new FileInfo(fn);
                        if (fi.Exists)
                        {
                            fullPaths.Add(fn);
                            if (fi.LastWriteTimeUtc > xrefSpd.LastWriteTime)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // Check whether there are documents of the same name
            // when m_bIsPublishingSheet is true, which means the code is executed from Publish_BeginPublishingSheet
            // we need to assume there are documents of the same name as dwg being published and return true
            // if the document dot not exist, there is no sheet data to use to get data
            bool hasDocsWithSameName = false;
            // The loop switches WorkingDatabase before reading DBMOD for each matching drawing, so
            // the original is kept here and restored after the loop.
            Database workingDb = HostApplicationServices.WorkingDatabase;

            // If no source file has changed, an open source drawing that is unsaved counts as a
            // change. While a sheet is being published, any source drawing in memory counts.
            foreach (ApplicationServices.Document iterDoc in ApplicationServices.Application.DocumentManager)
            {
                // A non-null result means a drawing with this document's name is held in memory.
                Database iterDatabase = DatabaseWrapper.GetInMemoryDatabase(iterDoc.Name);
                // CoreUtils.AreFilesSame matches the document name against each source path.
                if (iterDatabase != null && fullPaths.Exists(path => CoreUtils.AreFilesSame(path, iterDoc.Name)))
                {
                    if (m_bIsPublishingSheet)
                    {
                        hasDocsWithSameName = true;
                        break;
                    }
                    else
                    {
                        HostApplicationServices.WorkingDatabase = iterDatabase;
                        if ((short)ApplicationServices.Application.GetSystemVariable("DBMOD") != 0)
                        {
                            hasDocsWithSameName = true;
                            break;
                        }
                    }
                }
            }
            // The working database is reset only if the loop changed it.
            if (workingDb != HostApplicationServices.WorkingDatabase)
                HostApplicationServices.WorkingDatabase = workingDb;

            if (hasDocsWithSameName)
                return true;
            else
                return false;
        }

        /// <summary>
        /// True when DatabaseWrapper reports at least one table id with getAll set to false.
        /// </summary>
        private bool IsHavingDxRecord(Database db)
        {
            if (0 == GetDxTableIds(db, false).Count)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A new DatabaseWrapper is built around db on each call.
        /// </summary>
        private ObjectIdCollection GetDxTableIds(Database db, bool getAll)
        {
            DatabaseWrapper dbW = new DatabaseWrapper(db);

            return dbW.GetDxTableIds(getAll);
        }

        /// <summary>
        /// The table checks use this overload, which passes getAll as true.
        /// </summary>
        private ObjectIdCollection GetDxTableIds(Database db)
        {
            return GetDxTableIds(db, true);
        }

        /// <summary>
        /// Called before a transmittal. For each drawing path with an Etransmit bit, it chooses the
        /// tables to update, prompting unless AutoUpdate is set, and keeps their handles under the
        /// lower-cased path. Handles are kept rather than ObjectIds because ObjectIds belong to one
        /// database instance, while UpdateTransmittedDwgDxTables resolves the handles in the copy.
        /// </summary>
        public void SetEtransmitFiles(System.Collections.Generic.List<string> transFiles)
        {
            try
            {
                // Resetting here and in finally lets an Update All choice cover the remaining
                // files in this list but nothing after it.
                ResetNotificationSettings();
                m_fileTableHds.Clear();
                foreach (string dFile in transFiles)
                {
                    using (DatabaseWrapper dbw = new DatabaseWrapper(dFile))
                    {
                        // Drawings that fail to open are skipped.
                        if (dbw == null || dbw.ErrorStatus != ErrorStatus.OK)
                        {
                            continue;
                        }
                        List<Handle> updateTblIds = null;
                        DxEval etype = (DxEval)dbw.db.DxEval;
                        if ((etype & DxEval.EtransmitAutoUpdate) == DxEval.EtransmitAutoUpdate)
                            updateTblIds = GetUpdateTableHandles(dbw.db, true);
                        else if ((etype & DxEval.Etransmit) == DxEval.Etransmit)
                        {
                            updateTblIds = GetUpdateTableHandles(dbw.db, false);
                        }
                        if (updateTblIds == null || updateTblIds.Count == 0)
                            continue;

                        // Drawings with nothing to update get no entry; a repeated path keeps its
                        // last result.
                        m_fileTableHds[dFile.ToLower()] = updateTblIds;
                    }
                }
            }
            catch (System.Exception)
            {
                // Any exception stops the remaining files, and the entries gathered so far are
                // kept.
                return;
            }
            finally
            {
                ResetNotificationSettings();
            }
        }

        /// <summary>
        /// Decides which of the database's extraction tables to update without changing them. Order
        /// of decision: auto accepts; an active publish consults the skip list; Update All accepts;
        /// otherwise the dialog asks. Skip All stops checking the remaining tables but keeps those
        /// already accepted.
        /// </summary>
        private List<Handle> GetUpdateTableHandles(Database db, bool auto)
        {
            if (db == null)
            {
                throw new Exception(ErrorStatus.InvalidDatabase);
            }

            // Check for table requiring update.  By definition we don't
            // know the current date/time on the extraction file.
            ObjectIdCollection dxTableIds = GetDxTableIds(db);
            ObjectIdCollection updateTables = new ObjectIdCollection();
            foreach(DatabaseServices.ObjectId refId in dxTableIds)
            {
                DxTableWrapper2 dbTblW = new DxTableWrapper2(refId);
                string es_filename = dbTblW.GetExtractionFilename();
                if (string.IsNullOrEmpty(es_filename) || es_filename == "" || !File.Exists(es_filename))
                {
                    continue;
                }

                IDxExtractionSettings es;

                try
                {
                    es = DxExtractionSettings.FromFile(es_filename, false, false);
                }
                catch (System.Exception)
                {
                    continue;
                }

                if (IsUpdateNeeded(es))
                {                    
                    // Auto-update accepts every outdated table with no prompt.
                    if (auto)
                    {
                        // Simple Case.  User preference is #2 = Auto-update.
                        updateTables.Add(refId);
                    }
                    else
                    {
                        // don't display
                        if (m_bIsPublishActive)
                        {
                            // During a publish, a drawing without the Publish bit yields an empty
                            // list, so none of its tables is updated.
                            DxEval etype = (DxEval)db.DxEval;

                            if ((etype & DxEval.Publish) != DxEval.Publish)
                            {
                                return new List<Handle>();
                            }

                            // The database's file name, lower-cased, matches the DwgName keys
                            // written by OnBeginPublish.
                            string dname = DxUtil.GetDatabaseFilename(db);
                            if (m_htPublishSkipDxUpdate.Contains(dname.ToLower()))
                            {
                                // A value such as "c:\a.dxe*c:\b.dxe" splits into two paths; a
                                // table whose .dxe matches any of them is left out.
                                string[] skippedDxeFiles = ((string)m_htPublishSkipDxUpdate[dname.ToLower()]).Split(new char[] { '*' });
                                bool skipUpdate = false;

                                foreach (string skippedDxeFile in skippedDxeFiles)
                                {
                                    if (CoreUtils.AreFilesSame(skippedDxeFile, es_filename))
                                    {
                                        skipUpdate = true;
                                        break;
                                    }
                                }

                                if (skipUpdate)
                                    continue;
                            }

                            // Not skipped, so it is updated during the publish without a prompt.
                            updateTables.Add(refId);
                            continue;
                        }

                        if (m_updateAll)
                        {
                            updateTables.Add(refId);
                            continue;
                        }
                        else
                        {
                            // prompt dialog    
                            if (!ShowOutdatedDialog(es, updateTables, refId))
                                break;
                        }
                    }
                }
            }

            // Converts the accepted ids to handles so the caller can resolve them in the target
            // database.
            List<Handle> tblHds = new List<Handle>();
            foreach (DatabaseServices.ObjectId id in updateTables)
            {
                tblHds.Add(id.Handle);
            }

            return tblHds;
        }

        /// <summary>
        /// Adds refId to tblIds for Update and Update All, and Update All also sets m_updateAll.
        /// Returns false for Skip All. Skip, any other result, or a dialog that cannot be created
        /// returns true without adding the table.
        /// </summary>
        private bool ShowOutdatedDialog(IDxExtractionSettings es, ObjectIdCollection tblIds, DatabaseServices.ObjectId refId)
        {
            Dictionary<string, string> mapping = new Dictionary<string, string>();
            mapping.Add("FullPathAndNameOfDXEFile", es.Filename);

            // The dialog shows the file name. For example, C:\a\b.dxe gives b.dxe.
            mapping.Add("DXEFileNameWithExtension", Path.GetFileName(es.Filename));

            TaskDialog dialog = TaskDialog.CreateFromFile(AcadTaskDialogs.Source(),
                AcadTaskDialogs.AcDxOutdatedTable, mapping);

            if (dialog != null)
            {
                int dialogResult = dialog.Show(Application.MainWindow.Handle);

                if (dialogResult == AcadTaskDialogs.AcDxOutdatedTable_UpdateButon)
                {
                    tblIds.Add(refId);
                }
                else if (dialogResult == AcadTaskDialogs.AcDxOutdatedTable_UpdateAllButon)
                {
                    tblIds.Add(refId);
                    m_updateAll = true;
                }
                else if (dialogResult == AcadTaskDialogs.AcDxOutdatedTable_SkipUpdateButon)
                {
                    // nothing to do
                }
                else if (dialogResult == AcadTaskDialogs.AcDxOutdatedTable_SkipAllUpdatesButon)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the Update All choice so it is not reused by a later operation.
        /// </summary>
        private void ResetNotificationSettings()
        {
            // reset
            m_updateAll = false;
        }

        /// <summary>
        /// Each handle is resolved in db without creating an object, then updated through
        /// UpdateTable, which records the id.
        /// </summary>
        public void UpdateTables(Database db, List<Handle> tblHds)
        {
            foreach (Handle tblHandle in tblHds)
            {
                DatabaseServices.ObjectId idTable = db.GetObjectId(false, tblHandle, 0);
                UpdateTable(db, idTable);
            }
        }

        public void UpdateTransmittedDwgDxTables(Database db)
        {
            // In this case, saveas was perform. Actual new dwg has not been 
            // write to disk yet. Call u'll get old one's filename
            string dfName = DxUtil.GetDatabaseFilename(db);
            List<Handle> tblHds;
            // The key is lower-cased to match SetEtransmitFiles; a drawing without an entry is
            // left unchanged.
            if (m_fileTableHds.TryGetValue(dfName.ToLower(), out tblHds))
            {
                UpdateTables(db, tblHds);
            }
        }

        /// <summary>
        /// Runs before an unchanged save. It records tables whose .dxe lists the working database's
        /// drawing, among folder selections or listed files, with a recorded time equal to the
        /// file's current time, meaning the extraction was current. Xrefs are not examined. After
        /// the save, UpdateAtSaveButNothingChanged moves those times forward; for example, recorded
        /// 10:00 with file 10:00 is recorded, and after the save the file's new time of 10:07 is
        /// stored.
        /// </summary>
        private void SaveButNothingChanged(Database db)
        {
            if (!DebugUtil.Verify(db != null))
                return;

            if (!DebugUtil.Verify(m_updateTableIds != null))
                return;

            ObjectIdCollection idcol = GetDxTableIds(db);
            if (idcol == null)
                return;

            // Earlier ids are cleared so that only matches from this drawing remain.
            m_updateTableIds.Clear();
            // The drawing compared against is the working database's file, not necessarily db's.
            FileInfo fi = new FileInfo(DxUtil.GetDatabaseFilename(HostApplicationServices.WorkingDatabase));
            foreach (DatabaseServices.ObjectId id in idcol)
            {
                IDxExtractionSettings dxData = GetDxeFileFromObjectId(id);
                if (!DebugUtil.Verify(dxData != null))
                    continue;

                foreach (IDxFolder folder in dxData.DrawingDataExtractor.Settings.DrawingList.Folders)
                {
                    foreach (IDxFileReference spd in folder.SelectedFiles)
                    {
                        string parentPath = Path.GetDirectoryName(dxData.Filename);

                        string loc = spd.Resolve(parentPath);
                        if (!string.IsNullOrEmpty(loc))
                        {
                            FileInfo tfi = new FileInfo(loc);
                            // FullName is compared as an exact string, and the times must be
                            // equal, not merely close.
                            if (tfi.Exists && tfi.FullName == fi.FullName && tfi.LastWriteTimeUtc == spd.LastWriteTime)
                            {
                                if (!m_updateTableIds.Contains(id))
                                    m_updateTableIds.Add(id);
                            }
                        }
                    }
                }

                foreach (IDxFileReference spd in dxData.DrawingDataExtractor.Settings.DrawingList.Files)
                {
                    string parentPath = Path.GetDirectoryName(dxData.Filename);

                    string loc = spd.Resolve(parentPath);
                    if (!string.IsNullOrEmpty(loc))
                    {
                        FileInfo tfi = new FileInfo(loc);
                        if (tfi.Exists && tfi.FullName == fi.FullName && tfi.LastWriteTimeUtc == spd.LastWriteTime)
                        {
                            if (!m_updateTableIds.Contains(id))
                                m_updateTableIds.Add(id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the save. For each recorded table, the folder-selected and listed entries
        /// that resolve to the working database's file take its new write time, whether or not it
        /// is later; the .dxe is then saved.
        /// </summary>
        private void UpdateAtSaveButNothingChanged()
        {
            FileInfo fi = new FileInfo(DxUtil.GetDatabaseFilename(HostApplicationServices.WorkingDatabase));
            foreach (DatabaseServices.ObjectId id in m_updateTableIds)
            {
                IDxExtractionSettings dxData = GetDxeFileFromObjectId(id);
                if (!DebugUtil.Verify(dxData != null))
                    continue;

                foreach (IDxFolder folder in dxData.DrawingDataExtractor.Settings.DrawingList.Folders)
                {
                    foreach (IDxFileReference spd in folder.SelectedFiles)
                    {
                        string parentPath = Path.GetDirectoryName(dxData.Filename);

                        string loc = spd.Resolve(parentPath);
                        if (!string.IsNullOrEmpty(loc))
                        {
                            FileInfo tfi = new FileInfo(loc);
                            // Matches by exact FullName, as in SaveButNothingChanged, so the same
                            // entries are changed.
                            if (tfi.Exists && tfi.FullName == fi.FullName)
                            {
                                spd.LastWriteTime = tfi.LastWriteTimeUtc;
                            }
                        }
                    }
                }

                foreach (IDxFileReference spd in dxData.DrawingDataExtractor.Settings.DrawingList.Files)
                {
                    string parentPath = Path.GetDirectoryName(dxData.Filename);

                    string loc = spd.Resolve(parentPath);
                    if (!string.IsNullOrEmpty(loc))
                    {
                        FileInfo tfi = new FileInfo(loc);
                        if (tfi.Exists && tfi.FullName == fi.FullName)
                        {
                            spd.LastWriteTime = tfi.LastWriteTimeUtc;
                        }
                    }
                }

                // Each recorded table's .dxe is saved here and again by RefreshSourceTimes
                // afterwards.
                SaveDxe(dxData);
            }
        }

        /// <summary>
        /// Saves the settings and then sets the .dxe file's write time back to its value before the
        /// save, so storing new source times does not change the .dxe's own timestamp. Any
        /// exception is caught here and not reported.
        /// </summary>
        private void SaveDxe(IDxExtractionSettings es)
        {
            try
            {
                DxExtractionSettings desIn = es as DxExtractionSettings;

                FileInfo fi = new FileInfo(es.Filename);
                DateTime lastWrite = fi.LastWriteTimeUtc;
                desIn.Save(es.Filename);
                fi.LastWriteTimeUtc = lastWrite;

            }
            catch (System.Exception)
            {

            }
        }
    }
}
