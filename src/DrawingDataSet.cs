/*
 * Extracts object properties from a template's drawings into an ADO.NET DataSet with three tables:
 * a key table with one row per extracted record (file, handle chain, class name), a property-info
 * table with one row per data column, and an extracted-data table holding the property values,
 * linked to the key table by a shared key id. Extract works through the drawings in turn; for each
 * one it opens a database, can collect block preview bitmaps, and runs each object enumerator with
 * the property extractors mapped to it beforehand by type. Block references expand into one record
 * per insertion path, found by climbing owner blocks recursively. After all drawings, the
 * template's column list is filled or merged from the columns actually met, and duplicate display
 * aliases get numbered suffixes. Clear, which Dispose and a template change also call, rebuilds
 * the dataset and frees the previews.
 */
using System;
using System.Data;
using System.Collections;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Holds extraction state across calls to Extract: the dataset, the columns met so far, the
    /// running key id and the preview map all live until the next Clear.
    /// </summary>
    internal class DrawingDataSet : IDisposable
    {
        #region Member Data
        /// <summary>
        /// Source of the drawings, columns, extractors, enumerators, flags and row filter that
        /// drive every extraction.
        /// </summary>
        protected Template           m_template;
        protected DataSet        m_dataset;
        /// <summary>
        /// These three fields point into m_dataset, so they are refetched each time Clear builds a
        /// new DataSet.
        /// </summary>
        protected DataTable      m_keyTable;
        protected DataTable      m_propertyInfoTable;
        protected DataTable      m_extractedDataTable;
        protected bool           m_bExtracted;
        /// <summary>
        /// Starts each Clear with the built-in count column and gains an IDxColumn for every new
        /// property name met while filling rows; in extract-all mode it becomes the template's
        /// column list.
        /// </summary>
        protected DxPropertyExtractors m_usedPropExtractors;
        protected DxColumns          m_usedPropColumns;
        /// <summary>
        /// Running key id shared by a key row and its data row; reset only by Clear, so ids keep
        /// rising across repeated extractions until then.
        /// </summary>
        protected int            m_keycount;
        protected bool           m_bExtractAll;
        /// <summary>
        /// Names of the columns to extract, passed to every extractor call; left null in
        /// extract-all mode.
        /// </summary>
        protected string[]       m_propNames;
        /// <summary>
        /// Maps each object enumerator to the extractors whose input type matches its item types;
        /// rebuilt by every Extract.
        /// </summary>
        protected Hashtable      m_iterToExtractorMap;
        protected DxDataReport	 m_report;
        /// <summary>
        /// Block name to preview bitmap; the bitmaps stay owned by this map and are disposed in
        /// Clear.
        /// </summary>
        protected Hashtable      m_blockNameToImageMap;
        /// <summary>
        /// Wraps the drawing being read; set only while ExtractFromOneFile runs, and read by the
        /// ownership walk to tell host objects from xref objects.
        /// </summary>
        protected DatabaseWrapper m_dbWrapper;

        #endregion

        #region interop
        /// <summary>
        /// Declares the GDI function that releases a GDI object handle such as a bitmap handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        public static extern int DeleteObject(nint hObject);
        #endregion

        #region Construction
        /// <summary>
        /// The template is stored first because Clear rebuilds the dataset but leaves m_template
        /// alone.
        /// </summary>
        public DrawingDataSet(Template template)
        {
            m_template = template;
            Clear();
        }

        /// <summary>
        /// Resets all extraction results: a new DataSet with the schema, fresh column and extractor
        /// lists, the key counter back to zero and the preview bitmaps disposed.
        /// </summary>
        public void Clear()
        {
            m_dataset                   = new DataSet();
            // A new DataSet is built rather than emptied, so any table reference taken before
            // Clear keeps pointing at the old dataset.
            DrawingDataSet.Schema.CreateSchema(m_dataset);

            m_bExtractAll               = false;
            m_bExtracted               	= false;

            // GetTable finds the tables the schema has just created, so these lookups never add
            // tables of their own.
            m_keyTable                  = GetTable(DrawingDataSet.Schema.TableNames.Key);
            m_propertyInfoTable			= GetTable(DrawingDataSet.Schema.TableNames.PropertyInfo);
            m_extractedDataTable        = GetTable(DrawingDataSet.Schema.TableNames.ExtractedData);

            // add pre-built-in columns
            //
            m_usedPropExtractors        = new DxPropertyExtractors(40);
            m_usedPropColumns           = new DxColumns(40);

            // The instance-count column is always present in the used-column list, so extract-all
            // mode always offers it even though no extractor produces it.
            DxColumn col                = DxColumn.NewCountColumn();
            m_usedPropColumns.Add(col);

            m_keycount                  = 0;
            m_bExtractAll               = false;
            m_propNames                 = null;
            m_iterToExtractorMap        = null;
            // The collected previews are released with the map that holds them.
            if (m_blockNameToImageMap != null)
                foreach (System.Drawing.Bitmap image in m_blockNameToImageMap.Values)
                    image.Dispose();
            m_blockNameToImageMap       = null;
            m_report                    = null;
        }

        /// <summary>
        /// Disposing only clears state; the object can still be used afterwards, since Clear leaves
        /// a working empty dataset.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }
        #endregion

        #region Properties
        public DataSet DataSet
        {
            get { return m_dataset; }
        }

        public Template Template
        {
            get
            {
                return m_template;
            }
            set
            {
                // Assigning the same template keeps the current results; any other template clears
                // them first, and Clear does not touch m_template, so the new value survives.
                if (m_template != value)
                {
                    Clear();
                    m_template = value;
                }
            }
        }

        public bool Extracted
        {
            get { return m_bExtracted;  }
        }

        public DxDataReport DataReport
        {
            get
            { 
            	return m_report;
            }
            set
            {
            	m_report = value;
            }
        }

        public DataTable KeyTable
        {
            get { return m_keyTable; }
        }

        public DataTable ExtractedDataTable
        {
        	get { return m_extractedDataTable;  }
        }

        public DataTable PropertyInfoTable
        {
            get { return m_propertyInfoTable; }
        }
        
        #endregion

        /// <summary>
        /// Created on first use and dropped by Clear, so previews collected from earlier drawings
        /// stay until the next Clear.
        /// </summary>
        public Hashtable BlockToImageMap
        {
        	get 
        	{ 
				if (m_blockNameToImageMap == null)
				{
					m_blockNameToImageMap = new Hashtable();
				}
				
	        	return m_blockNameToImageMap; 
            }
            
        }

        #region Public Methods
        /// <summary>
        /// Extracts only the template's selected columns and mines block previews.
        /// </summary>
        public bool Extract()
        {
            return Extract(false, true);
        }

        public bool Extract(bool extractAll)
        {
            return Extract(extractAll, true);
        }

        /// <summary>
        /// Returns false when the template has no drawings or no extractable columns; otherwise
        /// reads every drawing, keeps whatever rows succeeded even if some files fail, updates the
        /// template's columns and returns true.
        /// </summary>
        public bool Extract(bool extractAll, bool bMinePreview)
        {
            Cursor.Current  = Cursors.WaitCursor;

            // The dataset is emptied, its property columns too, before the early returns, so a
            // failed call still leaves no stale rows and each column gets its info row again.
            m_dataset.Clear();
            // Index 0 is the schema's AcDxKeyId column, which the foreign key and relation depend
            // on, so only the property columns after it are removed.
            while (m_extractedDataTable.Columns.Count > 1)
                m_extractedDataTable.Columns.RemoveAt(1);

           	if (m_template.ExtractSettings.Drawings.Count == 0)
			{
				return false;
			}

			// An empty column list forces extract-all, whatever the caller passed, since there is
			// nothing to select from.
			if (m_template.ExtractSettings.Columns.Count == 0)
			{
				m_bExtractAll = true;
			}
			else
			{
            	m_bExtractAll   = extractAll;
			}
            m_propNames     = null;

            // In selective mode the column names collected here become m_propNames, and each gets
            // its data column and info row up front, so its column exists even if no object yields
            // that property.
            if ( ! m_bExtractAll)
            {
            	IDxColumns selectedCols = m_template.ExtractSettings.Columns;
            	
                // build list of properties for extraction.
                //
                
                ArrayList colNames = new ArrayList(selectedCols.Count);
                foreach (IDxColumn colInfo in selectedCols)
                {
                	// A column is extracted only when its Extract flag is set and it is not
                	// report-only; BuildEnumeratorToExtractorsMap applies the same two tests when
                	// picking extractors.
                	if ((colInfo.Flags & PropertyFlags.ReportOnly) == PropertyFlags.ReportOnly)
                	{
	                    continue;
	                }

	                if ((colInfo.Flags & PropertyFlags.Extract) != PropertyFlags.Extract)
	                {
	                    continue;
	                }
	                
                    colNames.Add(colInfo.ColumnName);
                    // add the new extracted data columns
                    //
                    AddExtractedDataColumn(colInfo);
                }
                // Selected columns that are all report-only or unflagged leave nothing to read, so
                // the call stops before touching any drawing.
                if (colNames.Count == 0)
                {
                    return false;
                }
                m_propNames = new string[colNames.Count];
                colNames.CopyTo(m_propNames);
            }

            // Built after m_bExtractAll and the column flags are settled, because it chooses
            // extractors from them.
            BuildEnumeratorToExtractorsMap();

            // process all files
            //
            ArrayList filesLeft  = new ArrayList();
            ArrayList filesDone  = new ArrayList();
            ArrayList filesError = new ArrayList();

            filesLeft.AddRange(m_template.ExtractSettings.Drawings);

            // The list is used as a queue: each pass takes index 0, removes it and steps i back to
            // -1, so the increment brings it to 0 again; with three drawings the loop runs three
            // times and ends when the list is empty.
            for (int i = 0; i < filesLeft.Count; i++)
            {
                object dwgObj = filesLeft[i];
                filesLeft.RemoveAt(i--);

                // Each drawing is handled on its own, so one failure only sends that entry to
                // filesError and the rest still run.
                bool bSuccess = ExtractFromOneFile(dwgObj, bMinePreview);

                if (bSuccess)
                {
                    filesDone.Add(dwgObj);
                }
                else
                {
                    filesError.Add(dwgObj);
                }
            }
            // In extract-all mode the template's column list is rebuilt from the columns actually
            // met, so the user sees only properties that exist in the drawings.
            IDxColumns cur_columns	= m_template.ExtractSettings.Columns;
            if (m_bExtractAll)
            {
            	if (cur_columns.Count == 0)
            	{
            		// the template list is empty, create the list of column from the extracted list
            		//
	                ArrayList sortedNames   = new ArrayList(m_usedPropColumns.Count);
	                
	                foreach (IDxColumn curColumn in m_usedPropColumns)
	                {	
	                	// The tab-joined key sorts by display alias and breaks ties by column
	                	// name; for aliases Layer and Color, Color sorts first, and Split recovers
	                	// the column name afterwards.
	                	sortedNames.Add(curColumn.DisplayNameAlias + "\t" + curColumn.ColumnName);
	                }
	                sortedNames.Sort();
	                foreach (string refName in sortedNames)
	                {
	                	string[] names = refName.Split('\t');
	                	string columnName = names[1];
	                    IDxColumn curColumn = m_usedPropColumns[columnName];
	                	
	                	// Report-only columns are selected but not marked for extraction, matching
	                	// the test used when reading columns.
	                	if ((curColumn.Flags & PropertyFlags.ReportOnly) == PropertyFlags.ReportOnly)
	                	{
	                        curColumn.Flags |= PropertyFlags.Selected;
                    	}
                    	else
                    	{
	                        curColumn.Flags |= PropertyFlags.Extract | PropertyFlags.Selected;
	                    }
	                    
                        cur_columns.Add(curColumn);
	                }

					// Moving the block name to index 0 and then the instance count to index 0
					// leaves the order count, block name, then the alphabetical rest.
					if (cur_columns.Contains("AcDxPropName_BlockName"))
					{
						IDxColumn colInfo = cur_columns["AcDxPropName_BlockName"];
						cur_columns.Remove(colInfo);
						cur_columns.Insert(0, colInfo);
					}

					if (cur_columns.Contains("AcDxProp_ObjectInstanceCount"))
					{
						IDxColumn colInfo = cur_columns["AcDxProp_ObjectInstanceCount"];
						cur_columns.Remove(colInfo);
						cur_columns.Insert(0, colInfo);
					}
            	}
            	else
            	{
            		// the template list of column has been initiated and need to add the extracted list to that.
            		//
            		foreach (IDxColumn colInfo in m_usedPropColumns)
            		{
            			// An existing list keeps its order and flags; only columns not yet in it
            			// are appended at the end.
            			if ( ! cur_columns.Contains(colInfo))
            			{
            				cur_columns.Add(colInfo);
            			}
            		}
            	}
            }

			// For a new template every column is selected, and every non-report-only column is
			// also marked for extraction, so a first run shows everything.
			if (m_template.IsNew)
			{
				foreach (IDxColumn colInfo in cur_columns)
				{
					if ((colInfo.Flags & PropertyFlags.ReportOnly) == PropertyFlags.ReportOnly)
					{
						colInfo.Flags |= PropertyFlags.Selected;
                    }
                    else
					{
                		colInfo.Flags |= PropertyFlags.Extract | PropertyFlags.Selected;
                	}
				}

				// Only a block data report has a block-name column whose value filter is cleared
				// here; any other report, or none, is left as it is.
				DxBlockDataReport blockDataReport = DataReport as DxBlockDataReport;
				if (blockDataReport != null)
				{
					IDxColumn col = blockDataReport.GetBlockNameColumn();
					col.ValueFilter = null;
				}
			}

			// Runs last, after the list is final, so aliases added by the merge are checked too.
			AppendCountForDuplicateColumns(cur_columns);

            m_bExtracted = true;
            return true;
        }
        #endregion
        
		/// <summary>
		/// Gives repeated display aliases, compared without regard to case, a numbered suffix:
		/// aliases Name, name and NAME become Name, name(1) and NAME(2). The first holder of an
		/// alias keeps it unchanged.
		/// </summary>
		private void AppendCountForDuplicateColumns(IDxColumns columns)
		{
			Hashtable usedNames = new Hashtable();
            foreach (IDxColumn col in columns)
            {
            	if (col == null)
            	{
            		continue;
            	}
            	
            	// The block alias column is never renamed and never takes an alias name in the
            	// table.
            	if (col.ColumnName == "AcDxPropName_BlockAlias")
            	{
            		continue;
            	}
            	
            	// Keys are uppercased so aliases differing only in case count as the same.
            	string key = col.DisplayNameAlias.ToUpper();
               	
               	int count = 0;
				// The count rises until a free key is found, so an alias already spelled like
				// NAME(1) pushes a later duplicate on to NAME(2).
				while (usedNames.Contains(key))
				{
					count += 1;
               		key = col.DisplayNameAlias.ToUpper() + "("  + count + ")";
				}
               	
               	usedNames[key] = 0;
               	if (count > 0)
               	{
               		col.DisplayNameAlias = col.DisplayNameAlias + "(" + count.ToString() + ")";
               	}
            }
		}

        #region Private Methods
        delegate void ExportProgress(object sender, ExportProgressEventArgs ea);
        event ExportProgress OnExport;

        /// <summary>
        /// Returns true when no handler is attached; otherwise runs the handlers and returns false
        /// if any of them set CancelExport.
        /// </summary>
        private bool NotifyProgress(ExportProgressEventArgs ea)
        {
            bool bContinue = true;
            try
            {
                if (OnExport != null)
                {
                    OnExport(this, ea);
                    bContinue = !ea.CancelExport;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return bContinue;
        }

        /// <summary>
        /// Opens one drawing, given as an open Database or a file name, runs every mapped
        /// enumerator over it and adds rows; returns false when settings are missing, the database
        /// cannot be opened, the user cancels or AutoCAD throws.
        /// </summary>
        protected bool ExtractFromOneFile(object dwg, bool bMinePreview)
        {
        	IDxExtractSettings extractSettings  = m_template.ExtractSettings;

            if (extractSettings == null || extractSettings.DwgObjectEnumerators == null)
            {
                return false;
            }
            
            // Reset so the finally block never disposes the wrapper of an earlier drawing.
            m_dbWrapper 	= null;

            ExportProgressEventArgs ea       = new ExportProgressEventArgs("", ExportProgressEventType.BeginReadFile);

            try
            {
                // Only a file name raises the begin-read notice, so a cancel at that point can
                // only stop drawings given by name.
                if (dwg is Database)
                {
                    m_dbWrapper = new DatabaseWrapper(dwg as Database);
                }
                else if (dwg is string)
                {
                    string filename = dwg as string;
                    ea.FileName     = filename;

                    if ( ! NotifyProgress(ea) )
                    {
                        return false;
                    }

                    m_dbWrapper = new DatabaseWrapper(filename);
                }

                // A file that cannot be opened yields a wrapper with no database, which counts as
                // a failed drawing.
                if (m_dbWrapper.db == null)	
				{
                	return false;
                }

                if (bMinePreview)
                {   
	                // get all the anonymous blocks first. This needs to be done before we iterate through the objects
	                // because we don't know what all blocks are included in the drawing file
	                //
	                PopulateBlockPreviewMap(m_dbWrapper.db);
                }
                
                // The begin-export notice uses the database's own file name, so drawings passed as
                // Database objects are reported by name as well.
                ea.EventType    = ExportProgressEventType.BeginExport;
                ea.FileName     = m_dbWrapper.db.Filename;

                if ( ! NotifyProgress(ea) )
                {
                    return false;
                }

                // go through the enumerators
                //
                foreach (IDxDwgObjectEnumerator curEnumerator in extractSettings.DwgObjectEnumerators)
                {
                    // The Hashtable indexer returns null for an enumerator with no entry, and
                    // GetValidExtractors stores null for one without item types; both are skipped.
                    IDxPropertyExtractors     extractors  = m_iterToExtractorMap[curEnumerator] as IDxPropertyExtractors;

                    if (extractors != null)
                    {
                        // this has to be set before entry into the foreach statement.
                        // the objectenumerator enumerates through specific database
                        //    
                        curEnumerator.Database = m_dbWrapper.db;
                                                                                    
                        IDxDwgObjectEnumerator     enumerator  = curEnumerator;

                        // Each object the enumerator yields is read with the extractor set mapped
                        // to that enumerator.
                        while (enumerator.MoveNext())
                        {
                            ExtractFromOneObject(enumerator, extractors, extractSettings);
                        }
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Only AutoCAD runtime exceptions are turned into a failed drawing; any other
                // exception leaves Extract, with the wrapper still disposed by finally.
                return false;
            }
            finally
            {
                // The wrapper is always released and nulled, so later calls never see the database
                // of a finished drawing.
                if (m_dbWrapper != null)
                {
                    m_dbWrapper.Dispose();
                    m_dbWrapper = null;
                }
            }

            return true;
        }
        
		/// <summary>
		/// Collects a preview bitmap per named block definition of the drawing, skipping model
		/// space, layouts, anonymous non-dynamic blocks and blocks without a preview.
		/// </summary>
		protected void PopulateBlockPreviewMap(Database db)
		{
		    using (ReadOnlyTransaction trans = new ReadOnlyTransaction(db))
		    {
		        BlockTable curBlockTab          = trans.GetObject(db.BlockTableId) as BlockTable;
		        foreach (ObjectId blockId in curBlockTab)
		        {
		            // Model space is skipped before it is opened as a record.
		            if (SymbolUtilityServices.GetBlockModelSpaceId(db) == blockId)
		            {
		                continue;
		            }
		            
		            BlockTableRecord curBlockTabRec = (trans.GetObject(blockId) as BlockTableRecord);
		            if (curBlockTabRec == null)
		            {
		                continue;
		            }
		                            
		            // we don't want any nameds block that are not dynamic
		            //
		            if (curBlockTabRec.IsAnonymous && !curBlockTabRec.IsDynamicBlock)
		            {
		                continue;
		            }

		            // Layout blocks back model and paper space and have no preview worth listing.
		            if (curBlockTabRec.IsLayout)
		            {
		                continue;
		            }

		            // A name already in the map keeps its first bitmap, so a block with the same
		            // name in a later drawing adds nothing.
		            if (BlockToImageMap.ContainsKey(curBlockTabRec.Name))
		            {
		                continue;
		            }
		            	
		            System.Drawing.Bitmap image = null;
		            if (curBlockTabRec.HasPreviewIcon)
		            {
		                // The bitmap is taken only when the record reports a preview icon, so
		                // records without one leave image null and add no entry.
		                image = curBlockTabRec.PreviewIcon;
		            }

		            if (image != null)
		            {
		                BlockToImageMap.Add(curBlockTabRec.Name, image);
		            }
		        }
		    }
		}

        /// <summary>
        /// Turns one enumerated object into rows: one key row and one data row per handle chain,
        /// all carrying the same property values.
        /// </summary>
        protected void ExtractFromOneObject(IDxDwgObjectEnumerator      iter, 
        									IDxPropertyExtractors       extractors,
											IDxExtractSettings          extractSettings)
        {
            ObjectId objId                  = (ObjectId)iter.Current;

            // No properties means nothing to write, so no key id is used for this object.
            IDxProperty[] dxProps = GetDxProperties(objId, extractors);
            if (dxProps == null || dxProps.Length == 0)
            {
                return;
            }

            // A plain entity gives one chain, its own handle; a block reference gives one chain
            // per insertion path, or none if it is filtered out.
            ArrayList keyHandles = GetKeyHandles(objId);
            foreach (string handleStr in keyHandles)
            {
                m_keycount++;
                // Both rows take the same id from m_keycount, which ties a data row to its key row
                // through the schema's relation.
                DataRow keyRow  = m_keyTable.NewRow();
                keyRow["AcDxKeyId"]       = m_keycount;
                keyRow["AcDxFileName"]    = DxUtil.GetDatabaseFilename(objId.Database);
                keyRow["AcDxHandleData"]  = handleStr;
                keyRow["AcDxClassName"]   = GetClassName(objId);

                // Only the columns of properties the object returned are set; every other property
                // column stays DBNull in this row.
                DataRow dr                     = m_extractedDataTable.NewRow();
                dr["AcDxKeyId"]             = m_keycount;

				{
					foreach (IDxProperty prop in dxProps)
					{
						DataColumn dataCol      = GetExtractedDataColumnFromProp(prop);
						dr[dataCol]             = prop.Value;
					}
				}

				// early row filtering to save memory consumption so the next block
				// extraction can really proceed especially when dealing with the large set
				// of drawings
				//
				if (extractSettings.RowFilter != null)
				{			
					if (!extractSettings.RowFilter.IsOk(dr))
					{
						return;
					}
				}
				// The key row is added before the data row because the foreign key on the data
				// table needs the parent id to exist first.
				m_keyTable.Rows.Add(keyRow);
                m_extractedDataTable.Rows.Add(dr);
            }
        }

        /// <summary>
        /// Returns an empty array, never null, when no extractors apply, the id is null, erased or
        /// invalid, or the object cannot be opened.
        /// </summary>
        protected IDxProperty[] GetDxProperties(ObjectId objId, IDxPropertyExtractors extractors)
        {
            // no valid extractors
            //
            if (extractors.Count == 0)
            {
                return new IDxProperty[0];
            }

            if (objId.IsNull || objId.IsErased || !objId.IsValid || objId.IsEffectivelyErased)
            {
                return new IDxProperty[0];
            }

            IDxProperty[]   dxProps = new IDxProperty[0];
            
            using (ReadOnlyTransaction trans = new ReadOnlyTransaction(objId.Database))
            {
	            DBObject dbObj          = trans.GetObject(objId);
	            if (dbObj != null)
	            {
	                dxProps    = extractors.GetDxProperties(dbObj, m_propNames);
	            }
            }
            return dxProps;
        }

        /// <summary>
        /// Returns the runtime type name of the opened object, for example BlockReference, or an
        /// empty string if it cannot be opened.
        /// </summary>
        private string GetClassName(ObjectId objId)
        {
            using (ReadOnlyTransaction trans    = new ReadOnlyTransaction(objId.Database))
            {
	            DBObject dbObj      = trans.GetObject(objId);
	            if (dbObj != null)
	            {
	            	return dbObj.GetType().Name;
	            }
	        }
            return "";
        }

        /// <summary>
        /// Builds the key strings for an object: each string is one space-separated chain of
        /// handles running from the object outward to the layout that holds it.
        /// </summary>
        private ArrayList GetKeyHandles(ObjectId objId)
        {
            ArrayList ret           = new ArrayList();
            using (ReadOnlyTransaction trans        = new ReadOnlyTransaction(objId.Database))
            {
	            DBObject dbObj          = trans.GetObject(objId);
	            if (dbObj == null)
	            {
	                return ret;
	            }
	            
	             // for block reference, use owner handle; otherwise, use the
	            // object's own handle
	            //
	            if (dbObj is BlockReference)
	            {
	                BlockReference blockRef = dbObj as BlockReference;
	                if (!isDesirableBlockRef(blockRef, trans))
	                {
	                    return ret;
	                }
	           
	                // Get the chain of handles for block references.
	                // Surprisingly, this also works for Xrefs
	                //
	                Hashtable processedItems = new Hashtable(10);
	                // processedItems starts empty and ret is empty, so the first handle added
	                // starts the first chain.
	                RecurseOwnership(objId, ret, processedItems, trans);
	            }
	            else
	            {
	                // this is only valid for non block-reference type objects
	                ret.Add(objId.Handle.ToString());
	                return ret;
	            }
			}           
            return ret;
        }
         

        /// <summary>
        /// Judges the definition the reference points to: layouts are rejected, and xref or
        /// xref-dependent definitions only pass when their flags are set.
        /// </summary>
        private bool isDesirableBlockRef(BlockReference 		blockRef, 
                                         ReadOnlyTransaction	trans)
        {
			ObjectId objId						= blockRef.BlockTableRecord;
        	BlockTableRecord btr				= trans.GetObject(objId) as BlockTableRecord;
        	if (btr == null)
        	{
        		return false;
        	}
        	
        	ExtractFlags extractFlags			= m_template.ExtractSettings.ExtractFlags;
            bool bExtractXref			 		= (extractFlags & ExtractFlags.Xref) == ExtractFlags.Xref;
            bool bExtractXrefDependent	 	 	= (extractFlags & ExtractFlags.XrefDependent) == ExtractFlags.XrefDependent;
        	
        	
        	if (!btr.IsLayout)
        	{
        		if (!bExtractXref && btr.IsFromExternalReference)
        		{
        			return false;
        		}
        		if (!bExtractXrefDependent && btr.IsDependent)
        		{
        			return false;
        		}
        		return true;
        	}
            return false;
		}
        
        /// <summary>
        /// Judges the block that owns a reference: xref and xref-dependent owners follow their
        /// flags, and a non-layout owner, meaning the reference sits inside another block
        /// definition, passes only with the Nested flag.
        /// </summary>
        private bool isDesirableOwnerBlock(BlockTableRecord btr)
        {
           	ExtractFlags extractFlags			= m_template.ExtractSettings.ExtractFlags;
            bool bExtractIndirectNested 		= (extractFlags & ExtractFlags.Nested) == ExtractFlags.Nested;
            bool bExtractXref			 		= (extractFlags & ExtractFlags.Xref) == ExtractFlags.Xref;
            bool bExtractXrefDependent	 	 	= (extractFlags & ExtractFlags.XrefDependent) == ExtractFlags.XrefDependent;
			
			if (!bExtractXref && btr.IsFromExternalReference)
			{
				return false;
			}
			if (!bExtractXrefDependent && btr.IsDependent)
			{
				return false;
			}
			if (!bExtractIndirectNested && !btr.IsLayout)
			{
				return false;
			}
			
			return true;
        }
        
        
        /// <summary>
        /// Extends the last chain in items with this reference and climbs through its owner. If the
        /// owner is a block definition, it recurses into every reference to that block, starting a
        /// new chain for each branch after the first. For reference R inside block B, which is
        /// inserted as P1 and P2 in model space MS, the result is "R P1 MS" and "R P2 MS". Any
        /// rejection drops the last chain.
        /// </summary>
        private void RecurseOwnership(ObjectId blockRefId, ArrayList items, Hashtable processedItems, 
                                      ReadOnlyTransaction trans)
        {
            ObjectIdCollection idCol            = null;
            // processedItems holds the references on this chain only (each branch below gets its
            // own copy), so it stops cycles while a reference shared by two branches ends both.
            if (processedItems.Contains(blockRefId))
            {
                return;
            }

       	    // A reference is marked as processed before the visibility check, so the rest of its
       	    // chain never comes back to it.
       	    processedItems[blockRefId] = blockRefId;
            
        	// A reference from another database comes from an xref, and its chain has to continue
        	// through the xref's block in the host drawing.
        	bool bXref						    = blockRefId.Database != m_dbWrapper.db;
        	bool bExtractModelSpaceOnly			= (m_template.ExtractSettings.ExtractFlags & ExtractFlags.ModelSpaceOnly) == ExtractFlags.ModelSpaceOnly;

			// get the block reference object from the ID
			//
			BlockReference blkRef = trans.GetObject(blockRefId) as BlockReference;
			if (blkRef == null)
			{
				return;
			}
			
			// if the block reference is not visible, the chain that reached it is discarded
			//
			if (!blkRef.Visible)
			{
				// The current chain ends here and is dropped, so a hidden reference removes every
				// path that passed through it.
				RemoveLastItem(items);
				return;
			}

			// add the block reference handle
			//
			string handleStr	                = appendHandleToLastItem(items, blockRefId);

			// retrieve the block reference's owner
			//
			ObjectId ownerId					= blkRef.OwnerId;
			// The owner of an entity is the block record holding it: a layout for top-level
			// entities, or a block definition when nested.
			BlockTableRecord ownerBtr			= trans.GetObject(ownerId) as BlockTableRecord;

			// if failed to get the owner block or undesirable
			//
			if (ownerBtr == null || !isDesirableOwnerBlock(ownerBtr))
			{
				RemoveLastItem(items);
				return;
			}

			// if the owner block is a paper space
			//
            if (ownerBtr.IsLayout)
            {	
            	// if the block reference is the Xref
            	//
                if (bXref)
                {	
                	// if the blockRef is not in model space
                	//
            		if (!DxUtil.IsModelSpaceId(ownerId))
					{
						RemoveLastItem(items);
						return;
					}
					
					// For an xref reference in the xref's model space, the owner becomes the host
					// drawing's xref block, so the climb goes on through the references to that
					// xref.
					ObjectId ownerBlockId	= DxUtil.GetOwnerXrefBtrId(blockRefId, m_dbWrapper.db);
					ownerBtr				= trans.GetObject(ownerBlockId) as BlockTableRecord;
         	    }
				else
				{	
					// if the paper space extraction is off or	
					// not extracting model space
					//
                    if (bExtractModelSpaceOnly && !DxUtil.IsModelSpaceId(ownerId))
                    {
                        RemoveLastItem(items);
                        return;
                    }
					// append more chain
					//
					appendHandleToLastItem(items, ownerId);
					return;
                }
            }

			// Every reference to the owner block is a separate insertion path and each gets its
			// own chain.
			idCol = ownerBtr.GetBlockReferenceIds(true, true);
			
            if (idCol == null || idCol.Count <= 0)
            {
				RemoveLastItem(items);
                return;
            }

                // go through all items.
                // please note, some items are the same
                // some belong to other Xrefs
                //
            for (int i = 0; i < idCol.Count; )
            {
                // Each branch gets its own copy of the visited set, so branches do not block one
                // another, while a block that contains itself still stops.
                RecurseOwnership(idCol[i], items, (Hashtable)processedItems.Clone(), trans);
                if (++i < idCol.Count)
                {
                    // handleStr is the chain up to and including this reference, so the next
                    // branch starts from that shared prefix; in the R, P1, P2 example it is "R".
                    items.Add(handleStr);
                }
            }

        }
        
        /// <summary>
        /// Drops the chain being built; a null or empty list is left as it is.
        /// </summary>
        private static void RemoveLastItem(ArrayList items)
		{
        	if (items != null && items.Count > 0)
        	{
				items.RemoveAt(items.Count - 1);
			}
		}
		
		/// <summary>
		/// Appends the handle to the last chain, or starts a chain when the list is empty, and
		/// returns the chain as it now reads.
		/// </summary>
		private string appendHandleToLastItem(ArrayList items, ObjectId objId)
		{
			int lastItemIdx		= items.Count - 1;
			string objIdStr       = objId.Handle.ToString();
			// Without an open drawing nothing is appended and the current last chain is returned.
			if (m_dbWrapper == null)
			{
				return (string)items[lastItemIdx];
			}
			
			// Get xref handle
            if (m_dbWrapper.db != objId.Database)
            {
				ObjectId xrefBlkId          = DxUtil.GetOwnerXrefBtrId(objId, m_dbWrapper.db);
                if (xrefBlkId != ObjectId.Null)
                {
                    string xrefHandle   = xrefBlkId.Handle.ToString();
                    if (xrefHandle != null && xrefHandle.Length > 0)
                    {
                        // A handle from an xref database is prefixed with the host's xref block
                        // handle, as in X|H, so handles from different databases cannot be
                        // confused.
                        objIdStr        = $"{xrefHandle}|{objIdStr}";
                    }
                }
            }

			if (lastItemIdx < 0)
			{
				items.Add(objIdStr);
				return objIdStr;
			}

			// Handles in a chain are separated by single spaces, innermost reference first.
			items[lastItemIdx]	+= " " + objIdStr;
			return (string)items[lastItemIdx];
		}

        #endregion

        #region Data Table Methods
        /// <summary>
        /// Returns the named table, adding it when the dataset does not yet have it.
        /// </summary>
        protected DataTable GetTable(string tablename)
        {
            if ( ! m_dataset.Tables.Contains(tablename))
            {
                return m_dataset.Tables.Add(tablename);
            }
            return m_dataset.Tables[tablename];
        }
        
        protected DataColumn GetColumn(DataTable tbl, string colname)
        {
            if (!tbl.Columns.Contains(colname))
            {
                return tbl.Columns.Add(colname);
            }
            return tbl.Columns[colname];
        }

        /// <summary>
        /// Returns the data column for a property, creating it, with its info row and used-column
        /// entry, the first time a property name is met; returns null for a null property or an
        /// empty name.
        /// </summary>
        protected DataColumn GetExtractedDataColumnFromProp(IDxProperty prop)
        {
            if (prop == null)
            {
                return null;
            }

            string colName     = prop.Name;
            if (colName == null || colName.Length == 0)
            {
                return null;
            }

            if (m_extractedDataTable.Columns.Contains(colName))
            {
                return m_extractedDataTable.Columns[colName];
            }

            m_propertyInfoTable.Rows.Find(colName);

            // Recording the new column in m_usedPropColumns is what lets extract-all mode rebuild
            // the template's column list afterwards.
            IDxColumn cur_column        = prop.NewColumn();
            m_usedPropColumns.Add(cur_column);

            return AddExtractedDataColumn(cur_column);
        }
        
        /// <summary>
        /// Adds a data column and its property-info row together, so every property column has
        /// exactly one info row.
        /// </summary>
        protected DataColumn AddExtractedDataColumn(IDxColumn col)
        {
		    // An existing column returns early, which also keeps a second info row with the same
		    // primary key out of the info table.
		    if (m_extractedDataTable.Columns.Contains(col.ColumnName))
		    {
		        return m_extractedDataTable.Columns[col.ColumnName];
		    }

           	DataRow dr              = m_propertyInfoTable.NewRow();

           	dr["AcDxName"]          = col.ColumnName;
           	dr["AcDxDisplayName"]   = col.DisplayName;
           	dr["AcDxDeclaringType"] = col.DeclaringType.FullName;

           	m_propertyInfoTable.Rows.Add(dr);

		    // The column is added by name only, so it takes the default string data type.
		    return m_extractedDataTable.Columns.Add(col.ColumnName);
        }

        /// <summary>
        /// Picks the extractors for this run, all of them in extract-all mode or only those named
        /// by extractable columns otherwise, and maps each enumerator to the ones that fit its item
        /// types.
        /// </summary>
        protected void BuildEnumeratorToExtractorsMap()
        {
            m_iterToExtractorMap                    = new Hashtable(5);
            // build property extractor for extraction
            //      
			IDxPropertyExtractors extractors        = m_template.ExtractSettings.Extractors;
            IDxPropertyExtractors used_extractors;
       		if (!m_bExtractAll)
       		{
                used_extractors                     = new DxPropertyExtractors(m_template.ExtractSettings.Extractors.Count);

                // filter out the extractor based on the selected properties.
                //
                foreach (IDxColumn col in m_template.ExtractSettings.Columns)
                {
                	if ((col.Flags & PropertyFlags.ReportOnly) == PropertyFlags.ReportOnly)
				{
	                    continue;
	                }

	                if ((col.Flags & PropertyFlags.Extract) != PropertyFlags.Extract)
	                {
	                    continue;
	                }
	                
                    // A column whose extractor name is not in the template's extractors
                    // contributes no extractor.
                    if (extractors.Contains(col.ExtractorName))
                    {
                        IDxPropertyExtractor cur_extractor  = extractors[col.ExtractorName];
                        used_extractors.Add(cur_extractor);
                    }
                }
            }
            else
            {
                used_extractors                             = extractors;
            }

            // match DwgObjectEnumerator with property extractors.
            //
            foreach (IDxDwgObjectEnumerator curEnumerator in m_template.ExtractSettings.DwgObjectEnumerators)
            {
                // Each enumerator gets its own filtered set, so an extractor is only run on object
                // types it can read.
                m_iterToExtractorMap[curEnumerator]     = GetValidExtractors(used_extractors, curEnumerator);
            }
        }


        /// <summary>
        /// Keeps an extractor when any enumerator item type equals its input type or derives from
        /// it; with input type Entity and item type BlockReference it is kept. Returns null if the
        /// enumerator, its item types or the extractors are null.
        /// </summary>
        protected IDxPropertyExtractors GetValidExtractors(IDxPropertyExtractors extractors, IDxDwgObjectEnumerator iter)
        {
            if (iter == null || iter.ItemTypes == null || extractors == null)
            {
                return null;
            }

            IDxPropertyExtractors validExtractors   = new DxPropertyExtractors(extractors.Count);
            
            foreach (IDxPropertyExtractor curExtractor in extractors)
            {
                foreach (Type curType in iter.ItemTypes)
                {
                    // IsSubclassOf matches class inheritance only, so an input type that is an
                    // interface matches only by equality.
                    if (curType != curExtractor.InputType 
                    	&& !curType.IsSubclassOf(curExtractor.InputType))
                    {
                        continue;
                    }
                    validExtractors.Add(curExtractor);
                    break;
                }
            }
            return validExtractors;
        }

        #endregion

        #region Schema related
        /// <summary>
        /// Builds the tables, key columns, foreign key and relation of the extraction dataset from
        /// static descriptions prepared once.
        /// </summary>
        internal class Schema
        {
            /// <summary>
            /// The descriptions are built on the first CreateSchema call and reused for every later
            /// dataset.
            /// </summary>
            protected static bool			mbInitialized 					= false;
            
            protected static ColumnInfo[]	mKeyColumns;
            protected static ColumnInfo[]	mPropertyInfoColumns;
            protected static ColumnInfo[]	mExtractedDataColumns;

            protected static TableInfo[]     mTables;
            protected static ConstraintInfo[] mConstraints;
            protected static RelationInfo[]  mRelations;

            /// <summary>
            /// Tables must exist before constraints and relations, since both look up their columns
            /// by table and column name.
            /// </summary>
            public static void CreateSchema(DataSet dataset)
            {
                if (!mbInitialized)
                {
                    Initialize();
                }
                CreateTables(dataset);
                CreateConstraints(dataset);
                CreateRelations(dataset);
            }

			protected static void Initialize()
            {
                // Each row lists name, type and whether the column is in the primary key; the last
                // argument is not stored anywhere.
                mKeyColumns = new ColumnInfo[]
                {
                    //                          name,                                           type,        isPK
                        new ColumnInfo(Schema.ColumnNames.Id,           typeof (int),   true,       "AcDxKeyId"),
                        new ColumnInfo(Schema.ColumnNames.File,         typeof (string),false,      "AcDxFileName"),
                        new ColumnInfo(Schema.ColumnNames.Handle,       typeof (string),false,      "AcDxHandleData"),
                        new ColumnInfo(Schema.ColumnNames.ClassName,    typeof (string),false,      "AcDxClassName"),
                };
                mPropertyInfoColumns = new ColumnInfo[]
                {
                    //                          name,                                           type,        isPK
                        new ColumnInfo(Schema.ColumnNames.Name,         typeof (string),true,       "AcDxName"),
                        new ColumnInfo(Schema.ColumnNames.DisplayName,  typeof (string),false,      "AcDxDisplayName"),
                        new ColumnInfo(Schema.ColumnNames.DeclaringType,typeof (string),false,      "AcDxDeclaringType"),
                 };

                mExtractedDataColumns = new ColumnInfo[]
                {
                    //                          name,                                           type,        isPK
                        new ColumnInfo(Schema.ColumnNames.Id,           typeof (int),           true,  "AcDxKeyId"),
                };


                mTables = new TableInfo[]
                {
                        new TableInfo(Schema.TableNames.Key,            mKeyColumns),
                        new TableInfo(Schema.TableNames.PropertyInfo,   mPropertyInfoColumns),
                        new TableInfo(Schema.TableNames.ExtractedData,  mExtractedDataColumns),
                };

                // The foreign key makes each data row's AcDxKeyId refer to an existing key row.
                mConstraints = new ConstraintInfo[]
                {
                    //              name,                                       parenttable,                parentcolumn,                   childtable,                childcolumn
                    new ConstraintInfo(ConstraintNames.FileToObject,    Schema.TableNames.Key,             Schema.ColumnNames.Id,      Schema.TableNames.ExtractedData,   Schema.ColumnNames.Id),
                };

                // The relation links each key row to its data row through the same id column as
                // the foreign key.
                mRelations = new RelationInfo[]
                {
                    //              name,                                   parenttable,                     parentcolumn,                   childtable,                       childcolumn
                    new RelationInfo(RelationNames.FileToObject,  Schema.TableNames.Key,                  Schema.ColumnNames.Id,          Schema.TableNames.ExtractedData,        Schema.ColumnNames.Id),
                };

				mbInitialized	                = true;
            }

            /// <summary>
            /// Adds each described table, so the dataset passed in must not already contain them.
            /// </summary>
            protected static bool CreateTables(DataSet dataset)
            {
                foreach (TableInfo curTable in mTables)
                {
                    DataTable tbl = CreateTable(dataset, 
                                                curTable.Name, 
                                                curTable.Columns);
                    dataset.Tables.Add(tbl);
                }
                return true;
            }

            /// <summary>
            /// Adds each foreign key to its child table, tying the child column to the parent
            /// column.
            /// </summary>
            protected static bool CreateConstraints(DataSet dataset)
            {                
                foreach (ConstraintInfo curConstraint in mConstraints)
                {
                    DataTable childTable    = dataset.Tables[curConstraint.ChildTableName];
                    ForeignKeyConstraint fk = new ForeignKeyConstraint(curConstraint.Name,
                                                       dataset.Tables[curConstraint.ParentTableName].Columns[curConstraint.ParentTableColumnName],
                                                       childTable.Columns[curConstraint.ChildTableColumnName]);
                    childTable.Constraints.Add(fk);
                }
                return true;
            }

            /// <summary>
            /// Adds each relation to the dataset by name.
            /// </summary>
            protected static bool CreateRelations(DataSet dataset)
            {
                foreach (RelationInfo curRelation in mRelations)
                {
                    dataset.Relations.Add(curRelation.Name,
                                          dataset.Tables[curRelation.ParentTableName].Columns[curRelation.ParentTableColumnName],
                                          dataset.Tables[curRelation.ChildTableName].Columns[curRelation.ChildTableColumnName]);
                }
                return true;
            }

            /// <summary>
            /// Describes one column: name, data type and primary-key membership.
            /// </summary>
            protected struct ColumnInfo
            {
                public string   Name;
                public Type     Type;
                public bool     PrimaryKey;
                public string   DisplayName;
                
                public ColumnInfo(string Name, Type type, bool PrimaryKey, string sResName)
                {
                    this.Name           = Name;
                    this.Type           = type;
                    this.PrimaryKey     = PrimaryKey;
					this.DisplayName	= "";
                }
            }

            /// <summary>
            /// Pairs a table name with the columns to create in it.
            /// </summary>
            protected struct TableInfo
            {
                public string        Name;
                public ColumnInfo[]  Columns;

                public TableInfo(string sName, ColumnInfo[] columns)
                {
                    Name        = sName;
                    Columns     = columns;
                }
            }

            /// <summary>
            /// Names a foreign key and the parent and child columns it joins.
            /// </summary>
            protected struct ConstraintInfo
            {
                public string Name;
                public string ParentTableName;
                public string ParentTableColumnName;
                public string ChildTableName;
                public string ChildTableColumnName;

                public ConstraintInfo(string sName, 
                              string sParentTableName,  string sParentTableColumnName,
                              string sChildTableName,   string sChildTableColumnName)
                {
                    Name                    = sName;
                    ParentTableName         = sParentTableName;
                    ParentTableColumnName   = sParentTableColumnName;
                    ChildTableName          = sChildTableName;
                    ChildTableColumnName    = sChildTableColumnName;                
                }
            }

            /// <summary>
            /// Names a relation and the parent and child columns it joins.
            /// </summary>
            protected struct RelationInfo
            {
                public string Name;
                public string ParentTableName;
                public string ParentTableColumnName;
                public string ChildTableName;
                public string ChildTableColumnName;
            
                public RelationInfo(string sName, 
                              string sParentTableName,  string sParentTableColumnName,
                              string sChildTableName,   string sChildTableColumnName)
                {
                    Name                    = sName;
                    ParentTableName         = sParentTableName;
                    ParentTableColumnName   = sParentTableColumnName;
                    ChildTableName          = sChildTableName;
                    ChildTableColumnName    = sChildTableColumnName;                
                }
            }

            /// <summary>
            /// Reuses a table of the same name already in the dataset, otherwise makes a new one,
            /// then adds the described columns and sets the primary key.
            /// </summary>
            protected static DataTable CreateTable(DataSet dataset, string sTableName, 
                                             ColumnInfo[] columns)
            {
                DataTable tbl           = null;
                if (dataset.Tables.Contains(sTableName))
                {
                    tbl                 = dataset.Tables[sTableName];
                }
                else
                {
                    tbl                 = new DataTable(sTableName);
                }
                ArrayList pkCols        = new ArrayList();
                foreach (ColumnInfo info in columns)
                {
                    DataColumn col      = tbl.Columns.Add(info.Name, info.Type);
                    if (info.PrimaryKey)
                    {
                        // An int key column counts up from 1 in steps of 1 for rows added without
                        // an id; ExtractFromOneObject sets the id itself from m_keycount.
                        if (info.Type == typeof(int))
                        {
                            col.AutoIncrement       = true;
                            col.AutoIncrementSeed   = 1;
                            col.AutoIncrementStep   = 1;
                        }
                        pkCols.Add(col);
                    }
                }

                if (pkCols.Count > 0)
                {
                    // Every column flagged as key joins one composite primary key; each schema
                    // table here has exactly one, AcDxKeyId or AcDxName.
                    tbl.PrimaryKey          = (DataColumn[])pkCols.ToArray(typeof(DataColumn));
                } 
                return tbl;
            }

            
            /// <summary>
            /// Names of the three dataset tables.
            /// </summary>
            internal class TableNames
            {
                public const string Key                             = "AcDxKeyTable";
                public const string PropertyInfo                    = "AcDxPropertyInfo";
                public const string ExtractedData					= "AcDxExtractedData";
            }

            /// <summary>
            /// Schema column names and the property column names that Extract looks up by literal
            /// string.
            /// </summary>
            internal class ColumnNames
            {
                public const string Id                              = "AcDxKeyId";
                public const string File                            = "AcDxFileName";
                public const string Handle                          = "AcDxHandleData";
                public const string ClassName                       = "AcDxClassName";

                public const string Name                            = "AcDxName";
                public const string DisplayName                     = "AcDxDisplayName";
                public const string DeclaringType                   = "AcDxDeclaringType";
                
                /// <summary>
                /// Extract moves this column to the front of an extract-all list.
                /// </summary>
                public const string BlockName                       = "AcDxPropName_BlockName";
                public const string BlockRotation                   = "AcDxPropName_BlockRotation";
                public const string BlockPositionX                  = "AcDxPropName_BlockPositionX";
                public const string BlockPositionY                  = "AcDxPropName_BlockPositionY";
                public const string BlockPositionZ                  = "AcDxPropName_BlockPositionZ";
                public const string BlockScaleX                     = "AcDxPropName_BlockScaleX";
                public const string BlockScaleY                     = "AcDxPropName_BlockScaleY";
                public const string BlockScaleZ                     = "AcDxPropName_BlockScaleZ";
                public const string BlockAttributes                 = "AcDxPropName_BlockAttributes";

                public const string EntityColor                     = "AcDxPropName_EntityColor";
                public const string EntityHyperlinks                = "AcDxPropName_EntityHyperlinks";
                public const string EntityLayer                     = "AcDxPropName_EntityLayer";
                public const string EntityLinetype                  = "AcDxPropName_EntityLinetype";
                public const string EntityLineWeight                = "AcDxPropName_EntityLineWeight";
                public const string EntityPlotStyleName             = "AcDxPropName_EntityPlotStyleName";
                
                /// <summary>
                /// The built-in count column, placed first in an extract-all list.
                /// </summary>
                public const string ObjectInstanceCount             = "AcDxProp_ObjectInstanceCount";
            }

            /// <summary>
            /// The constraint lives in a table's Constraints and the relation in the dataset's
            /// Relations, each under this name.
            /// </summary>
            internal class ConstraintNames
            {
                public const string FileToObject = "FileToObject";
            }

            internal class RelationNames
            {
                public const string FileToObject = "FileToObject";
            }
        }
        #endregion
    }
}
