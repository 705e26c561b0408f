using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.DataExtraction
{
	public class DatabaseWrapper : IDisposable
	{

		#region Properties


		/// <summary>
		/// Helper ReadOnlyTransaction owned by DatabaseWrapper
		/// </summary>
		public ReadOnlyTransaction ReadOnlyTransaction
		{
			get
			{
				if (m_db == null)
					return null;

				if (m_trans == null)
				{
					m_trans = new ReadOnlyTransaction(m_db);
				}

				return m_trans;
			}
		}

		/// <summary>
		/// Id of the BlockModelSpace BlockTableRecord
		/// </summary>
		public ObjectId ModelSpaceId
		{
			get
			{
				if (m_modelSpaceId == ObjectId.Null)
				{
					m_modelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(m_db);
				}
				return m_modelSpaceId;
			}
		}

		/// <summary>
		/// Id of the Database's GeoDataObject if any
		/// </summary>
		public ObjectId GeoObjectId
		{
			get
			{
				if (m_geoID == ObjectId.Null)
				{
					try
					{
						m_geoID = m_db.GeoDataObject;
					}
					catch (System.Exception)
					{
						m_geoID = ObjectId.Null;
					}
				}
				return m_geoID;
			}
		}

		/// <summary>
		/// Errors that were encountered during construction of the DatabaseWrapper
		/// </summary>
		public ErrorStatus ErrorStatus
		{
			get { return m_errorStatus; }
		}

		/// <summary>
		/// AutoCAD Database
		/// </summary>
		public Database db
		{
			get { return m_db; }
		}


		#endregion

		internal Dictionary<Type, ObjectIdCollection> GetEntityTypeIndex(List<Handle> selectedObjects, ExtractFlags flags)
		{
			if (selectedObjects == null)
			{
				throw new NullReferenceException("Selected objects are empty");
			}

			// build if needed: the flags or the selection differ from those the index was built for
			if (flags != m_extractFlags || m_entityTypeIndex == null || m_selection == null || !m_selection.SequenceEqual(selectedObjects))
			{
				// Pre-sizing to the class dictionary count gives room for one bucket per
				// registered runtime class, so the dictionary does not grow during the scan.
				m_entityTypeIndex = new Dictionary<Type, ObjectIdCollection>(SystemObjects.ClassDictionary.Count);
				ReadOnlyTransaction trans = this.ReadOnlyTransaction;

				Type lastType = null;
				ObjectIdCollection lastIds = null;
				foreach (var handle in selectedObjects)
				{
					// Handles are resolved against this wrapper's database only. The zero flag and
					// false createIfNotFound mean an unknown handle yields an id that is then
					// tested for erasure.
					ObjectId id = db.GetObjectId(false, handle, 0);
					if (id.IsErased || id.IsEffectivelyErased)
					{
						continue;
					}

					Type type;
					ObjectIdCollection entities;

					//if it is a GeoLocation insert, we need to handle it as a special case
					if (id.Equals(this.GeoObjectId))
					{
						GeoLocationData geoData = trans.GetObject(id) as GeoLocationData;
						type = geoData.GetType();
					}
					else
					{
						Entity ent = trans.GetObject(id) as Entity;

						type = ent.GetType();
						if (type == typeof(BlockReference))
						{
							BlockReference blkRef = ent as BlockReference;

							// An associative array is not indexed as a block reference. Its source
							// entities are indexed through the block that owns the first of them,
							// and an array with no source entities is skipped.
							if (AssocArray.IsAssociativeArray(id))
							{
								ObjectIdCollection ids = AssocArray.GetAssociativeArray(id).SourceEntities;
								if (ids.Count == 0)
									continue;

								Entity firstEnt = trans.GetObject(ids[0]) as Entity;
								BlockTableRecord assocBtr = trans.GetObject(firstEnt.OwnerId) as BlockTableRecord;
								DiscoverTypeInBlockTableRecord(trans, assocBtr, flags, null);
								continue;
							}
							else
							{
								// DynamicBlockTableRecord is used so that an anonymous instance of
								// a dynamic block is traced back to its defining block when
								// deciding whether to walk sub-entities.
								BlockTableRecord blkTableRecord = (trans.GetObject(blkRef.DynamicBlockTableRecord)) as BlockTableRecord;
								if (IsDesirableBlockTableRecordToExtractSubEntities(blkTableRecord, flags))
								{
									DiscoverTypeInBlockTableRecord(trans, blkTableRecord, flags, null);
								}
							}

							//categorize block reference only if we need (part of) it.
							if (!IsDesirableBlockRef(blkRef, flags))
							{
								continue;
							}
						}

						// Consecutive entities of the same type reuse the previous bucket, which
						// skips a dictionary lookup. A GeoLocation object never sets lastType
						// here, so it always goes through the lookup below.
						if (type == lastType)
						{
							lastIds.Add(id);
							continue;
						}
					}

					if (m_entityTypeIndex.TryGetValue(type, out entities) == false)
					{
						m_entityTypeIndex[type] = entities = new ObjectIdCollection();
					}

					entities.Add(id);
					lastType = type;
					lastIds = entities;
				}

				m_extractFlags = flags;
				m_selection = new List<Handle>(selectedObjects);
			}

			return m_entityTypeIndex;
		}


		internal Dictionary<Type, ObjectIdCollection> GetEntityTypeIndex(ExtractFlags flags)
		{
			if (m_db == null)
				throw new NullReferenceException("drawing db not initialized");

			// A changed flag set, or an index built from a selection of objects, rebuilds the
			// index, otherwise the cached index is returned without touching the database.
			if (flags != m_extractFlags || m_entityTypeIndex == null || m_selection != null)
			{
				List<Handle> entityList = new List<Handle>();

				ReadOnlyTransaction trans = this.ReadOnlyTransaction;
				BlockTable bt = trans.GetObject(m_db.BlockTableId) as BlockTable;

				ObjectId geoId = ObjectId.Null;
				try
				{
					geoId = m_db.GeoDataObject;
				}
				catch (System.Exception)
				{
					geoId = ObjectId.Null;
				}

				// The GeoLocation object goes first in the handle list, and m_geoID is set here so
				// the handle-based overload recognises it instead of casting it to Entity.
				if (geoId != ObjectId.Null)
				{
					using (GeoLocationData geoData = trans.GetObject(geoId) as GeoLocationData)
						if (geoData != null)
						{
							if (entityList.Contains(geoId.Handle) == false)
							{
								m_geoID = geoId;
								entityList.Add(geoId.Handle);
							}
						}
				}

				//Although this loop could be unified with the else block statement below,
				//I decide to separate the code because I think mostly users don't want to calculate
				//dependent blocktablerecord and I want to minimize possible code path.
				if ((flags & ExtractFlags.ExtractBlockOnly) == ExtractFlags.ExtractBlockOnly)
				{
					foreach (ObjectId btrId in bt)
					{
						using (
							BlockTableRecord btr = trans.GetObject(btrId) as BlockTableRecord)
						{
							// Only named blocks and anonymous blocks whose names start with "*U"
							// are scanned for references. Other anonymous blocks are never treated
							// as extraction sources.
							if ((btr.IsAnonymous && btr.Name.StartsWith("*U", StringComparison.Ordinal)) || !btr.IsAnonymous)
							{
								if (!btr.IsLayout && !btr.IsDependent)
								{
									foreach (ObjectId id in btr.GetBlockReferenceIds(true, true))
									{
										//validate database
										if (id.OriginalDatabase != m_db)
										{
											break;
										}

										using (BlockReference br = trans.GetObject(id) as BlockReference)
										{
											if (br.OwnerId.IsErased || br.OwnerId.IsEffectivelyErased)
											{
												continue;
											}
											using (DBObject obj = trans.GetObject(br.OwnerId))
											{
												BlockTableRecord brOwner = obj as BlockTableRecord;
												// References owned by a block whose name starts with
												// "*T" are left out, as are references whose owner
												// is not a block table record.
												if (brOwner == null || brOwner.Name.StartsWith("*T", StringComparison.Ordinal))
												{
													continue;
												}
											}
										}
										if (entityList.Contains(id.Handle) == false)
										{
											entityList.Add(id.Handle);
										}
									}
									continue;
								}
							}
						}
					}
				}
				else
				{
					foreach (ObjectId btrId in bt)
					{
						using (BlockTableRecord btr = trans.GetObject(btrId) as BlockTableRecord)
						{
							if (btr.IsLayout)
							{
								// Model space is always scanned. Paper-space layouts are scanned
								// only when ModelSpaceOnly is not set, and non-layout blocks are
								// never scanned directly in this branch.
								if (SymbolUtilityServices.IsBlockModelSpaceName(btr.Name) ||
									((flags & ExtractFlags.ModelSpaceOnly) != ExtractFlags.ModelSpaceOnly))
								{
									foreach (ObjectId id in btr)
									{
										entityList.Add(id.Handle);
									}
									continue;
								}
							}
						}
					}
				}
				GetEntityTypeIndex(entityList, flags);
				m_selection = null;
			}

			return m_entityTypeIndex;
		}


		#region Helpers

		/// <summary>
		/// trans一時オブジェクトを回避するために、トランザクションは引数から参照した。
		/// </summary>
		private void DiscoverTypeInBlockTableRecord(ReadOnlyTransaction trans, BlockTableRecord btr, ExtractFlags flags,
			Stack<string> btrStack)
		{
			if (btrStack == null)
				btrStack = new Stack<string>();

			Type lastType = null;
			ObjectIdCollection lastIds = null;

			foreach (ObjectId id in btr)
			{
				if (id.IsErased || id.IsEffectivelyErased)
				{
					continue;
				}
				Entity ent = trans.GetObject(id) as Entity;
				Type type = ent.GetType();
				ObjectIdCollection entities;
				if (type == typeof(BlockReference))
				{
					BlockReference blkRef = ent as BlockReference;

					if (AssocArray.IsAssociativeArray(id))
					{
						ObjectIdCollection ids = AssocArray.GetAssociativeArray(id).SourceEntities;
						if (ids.Count == 0)
							continue;

						Entity firstEnt = trans.GetObject(ids[0]) as Entity;
						BlockTableRecord assocBtr = trans.GetObject(firstEnt.OwnerId) as BlockTableRecord;
						// Pushing and popping around each recursive call keeps only the current
						// path on the stack. The same block reached through two sibling references
						// is therefore indexed once per reference.
						if (btrStack.Contains(assocBtr.Name))
							continue;

						btrStack.Push(assocBtr.Name);
						DiscoverTypeInBlockTableRecord(trans, assocBtr, flags, btrStack);
						btrStack.Pop();
						continue;
					}
					else
					{
						BlockTableRecord blkTableRecord = (trans.GetObject(blkRef.DynamicBlockTableRecord)) as BlockTableRecord;
						if (IsDesirableBlockTableRecordToExtractSubEntities(blkTableRecord, flags))
						{
							if (btrStack.Contains(blkTableRecord.Name))
								continue;

							btrStack.Push(blkTableRecord.Name);
							DiscoverTypeInBlockTableRecord(trans, blkTableRecord, flags, btrStack);
							btrStack.Pop();
						}

						if (!IsDesirableBlockRef(blkRef, flags))
						{
							continue; //not to be included
						}
					}
				}

				if (type == lastType)
				{
					lastIds.Add(id);
				}
				else
				{
					if (m_entityTypeIndex.TryGetValue(type, out entities) == false)
					{
						m_entityTypeIndex[type] = entities = new ObjectIdCollection();
					}
					entities.Add(id);
					lastType = type;
					lastIds = entities;
				}
			}
		}

		/// <summary>
		/// Check if the given btr's subs should be used to extract data or not.
		///  - Even if this method returns true, the considering btr can be ignored 
		///     by the previous checker (see IsDesirableBlockRef).
		/// </summary>
		/// <param name="btr">BlockTableRecord to check if we should handle</param>
		/// <param name="flags">Flags specified for DataExtraction</param>
		/// <returns> True when this BTR can be an extraction target</returns>
		internal static bool IsDesirableBlockTableRecordToExtractSubEntities(BlockTableRecord btr, ExtractFlags flags)
		{
			// Anonymous blocks, including dynamic block instances, are never expanded here.
			// Callers pass the dynamic definition instead.
			if (btr.IsAnonymous)
			{
				return false;
			}

			if (btr.IsLayout) // Paper or Model
			{
				if (0 != (flags & ExtractFlags.ModelSpaceOnly)
					&& btr.Name != SymbolUtilityServices.BlockModelSpaceName)
				{
					return false;
				}
			}
			else // Generic/Block/XRef
			{
				bool nested = ((flags & ExtractFlags.Nested) == ExtractFlags.Nested);
				bool xrefDependent = ((flags & ExtractFlags.XrefDependent) == ExtractFlags.XrefDependent); 
				
				// Without the Nested flag every non-layout block is rejected, so only layouts can
				// be expanded. XrefDependent must be set to expand dependent or externally
				// referenced blocks.
				if ((xrefDependent == false && ((btr.IsDependent == true) || btr.IsFromExternalReference == true))
					|| (nested == false && btr.IsLayout == false))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Check if the given BlockReference is ok to be extracted or not.
		/// </summary>
		/// <param name="blockRef">BlockReference to check</param>
		/// <param name="flags">Flags specified for DataExtraction</param>
		/// <returns> True when this BTR can be an extraction target</returns>
		private Boolean IsDesirableBlockRef(BlockReference blockRef, ExtractFlags flags)
		{
			ReadOnlyTransaction trans = this.ReadOnlyTransaction;
			ObjectId id = blockRef.BlockTableRecord;

			BlockTableRecord blkTableRecord = trans.GetObject(id) as BlockTableRecord;  
			if (blkTableRecord == null)
			{
				return false;
			}

			bool xrefFlag = ((flags & ExtractFlags.Xref) == ExtractFlags.Xref);
			bool xreffDependentFlag = ((flags & ExtractFlags.XrefDependent) == ExtractFlags.XrefDependent);
			// A reference to a layout block is never extracted. External-reference blocks need the
			// Xref flag, and dependent blocks need XrefDependent.
			if (blkTableRecord.IsLayout == true ||
				(xrefFlag == false && blkTableRecord.IsFromExternalReference == true) ||
				(xreffDependentFlag == false && blkTableRecord.IsDependent == true))
			{
				return false; //not to be included
			}

			return true;
		}
		#endregion

		#region Fallback

		private void BuildEntityTypeIndex()
		{
			if (m_db == null)
				throw new NullReferenceException("drawing db not initialized");

			// This fallback builds at most once and does not look at flags. An index already built
			// by GetEntityTypeIndex is reused as it stands.
			if (m_entityTypeIndex != null)
				return;
			m_entityTypeIndex = new Dictionary<Type, ObjectIdCollection>(SystemObjects.ClassDictionary.Count);

			ReadOnlyTransaction trans = this.ReadOnlyTransaction;
			BlockTable bt = trans.GetObject(m_db.BlockTableId) as BlockTable;

			Type lastType = null;
			ObjectIdCollection lastIds = null;

			foreach (ObjectId btrId in bt)
			{
				BlockTableRecord btr = trans.GetObject(btrId) as BlockTableRecord;
				// Every block except those whose names start with "*T" is indexed, including paper
				// space, anonymous and dependent blocks.
				if (btr.Name.StartsWith("*T", StringComparison.Ordinal) == false)
				{
					// Body
					foreach (ObjectId id in btr)
					{
						var ent = trans.GetObject(id) as Entity;
						Type type = ent.GetType();
						if (type == lastType)
						{
							lastIds.Add(id);
						}
						else
						{
							ObjectIdCollection entities;
							if (m_entityTypeIndex.TryGetValue(type, out entities) == false)
							{
								m_entityTypeIndex[type] = entities = new ObjectIdCollection();
							}
							entities.Add(id);
							lastType = type;
							lastIds = entities;
						}
					}
				}
			}
		}

		private Dictionary<Type, ObjectIdCollection> FindEntities(Type[] types, bool includeDerived)
		{
			if (types == null)
				throw new ArgumentException("null type array");

			var rv = new Dictionary<Type, ObjectIdCollection>(types.Length);
			if (types.Length == 0)
				return rv;

			this.BuildEntityTypeIndex();

			if (m_entityTypeIndex == null || m_entityTypeIndex.Count == 0)
				return rv;

			foreach (Type type in types)
			{
				ObjectIdCollection ids;
				// For an indexed type, includeDerived adds to a copy of the index's own
				// collection, so the cached index is left as it is.
				if (m_entityTypeIndex.TryGetValue(type, out ids) == false)
				{
					ids = new ObjectIdCollection();
				}
				else if (includeDerived)
				{
					ids = new ObjectIdCollection(ids.Cast<ObjectId>().ToArray());
				}

				if (includeDerived)
				{
					foreach (var kv in m_entityTypeIndex)
					{
						// IsSubclassOf excludes the type itself, so exact matches come only from
						// the lookup above and are not added twice.
						if (kv.Key.IsSubclassOf(type))
						{
							foreach (ObjectId id in kv.Value)
							{
								ids.Add(id);
							}
						}
					}
				}
				rv[type] = ids;
			}
			return rv;
		}

		internal ObjectIdCollection FindEntities(Type type, bool includeDerived)
		{
			if (type == null)
				throw new ArgumentException("null type");

			this.BuildEntityTypeIndex();

			if (m_entityTypeIndex == null || m_entityTypeIndex.Count == 0)
				return new ObjectIdCollection();

			ObjectIdCollection ids;
			if (m_entityTypeIndex.TryGetValue(type, out ids) == false)
			{
				ids = new ObjectIdCollection();
			}
			else if (includeDerived)
			{
				ids = new ObjectIdCollection(ids.Cast<ObjectId>().ToArray());
			}

			if (includeDerived)
			{
				foreach (var kv in m_entityTypeIndex)
				{
					if (kv.Key.IsSubclassOf(type))
					{
						foreach (ObjectId id in kv.Value)
						{
							ids.Add(id);
						}
					}
				}
			}
			return ids;
		}

		#endregion

		/// <summary>
		/// Find the BlockReferences of the specified block.
		/// </summary>
		/// <param name="blockName">The name of the block for which to find references</param>
		/// <returns>The IDs of the BlockReferences of the named block.</returns>
		public ObjectIdCollection FindBlockReferences(string blockName)
		{
			ReadOnlyTransaction trans = ReadOnlyTransaction;
			BlockTable btbl = trans.GetObject(m_db.BlockTableId) as BlockTable;

			ObjectId result;
			if (!DxUtil.TryGetAt(out result, btbl, blockName))
			{
				return new ObjectIdCollection();
			}

			BlockTableRecord btr = trans.GetObject(result) as BlockTableRecord;
			if (btr == null)
			{
				return new ObjectIdCollection();
			}
			ObjectIdCollection ids = btr.GetBlockReferenceIds(true, true);

			// A non-dynamic block's own reference list is complete. A dynamic block also needs
			// references to its anonymous instances, which are matched by the handle of the
			// defining block.
			if (!btr.IsDynamicBlock)
			{
				return ids;
			}

			// Check for references to dynamic block instances too
			Handle h = btr.Id.Handle;

			foreach (ObjectId id in btbl)
			{
				BlockTableRecord abtr = trans.GetObject(id) as BlockTableRecord;
				if (DxUtil.GetDynamicBlockHandleFromAnonymousBlock(abtr) == h)
				{
					ObjectIdCollection instIds = abtr.GetBlockReferenceIds(true, true);
					foreach (ObjectId id2 in instIds)
					{
						ids.Add(id2);
					}
				}
			}
			return ids;
		}

		#region Dispose

		/// <summary>
		/// Attach existing Database without taking ownership.
		/// This constructor is like old constructor. (shallow copy)
		/// </summary>
		/// <param name="db">AutoCAD Database</param>
		public DatabaseWrapper(Database db)
		{
			Attach(db, false);
		}

		/// <summary>
		/// Construct new instance of DatabaseWrapper from DWG
		/// </summary>
		public DatabaseWrapper(string filetoread)
		{
			try
			{
				m_errorStatus = ErrorStatus.OK;

				Database db = GetInMemoryDatabase(filetoread);
				if (db != null)
				{
					Attach(db, false);
				}
				else if (!tryReadDwgFile(filetoread, FileShare.Read))
				{
					if (tryReadDwgFile(filetoread, FileShare.ReadWrite)) //Handling the 'read only' did not work
					{
						m_errorStatus = ErrorStatus.OK;
					}
				}
			}
			catch (System.Exception ex)
			{
				Clear();
				throw ex;
			}
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public DatabaseWrapper()
		{
			Attach(HostApplicationServices.WorkingDatabase, false);
		}

		/// <summary>
		/// Open the specified file read only.
		/// </summary>
		private bool tryReadDwgFile(string filename, FileShare mode)
		{
			var rv = false;
			try
			{
				// The flag is set before the database is created so that the Clear call in the
				// catch disposes the partly read database.
				m_needtodispose = true; //Unless ReadDwgFile succeeds, we should dispose db.
				m_db = new Database(false, true);
				m_db.ReadDwgFile(filename, mode, true, null);
				// External references are resolved so that xref blocks can be inspected for the
				// Xref and XrefDependent flags.
				m_db.ResolveXrefs(false, false);
				rv = true;
			}
			catch (System.Exception e)
			{
				Clear();
				if (e is Autodesk.AutoCAD.Runtime.Exception)
				{
					var ae = e as Autodesk.AutoCAD.Runtime.Exception;
					m_errorStatus = ae.ErrorStatus;
					if (m_errorStatus == ErrorStatus.FileSharingViolation ||
						m_errorStatus == ErrorStatus.FileLockViolation ||
						m_errorStatus == ErrorStatus.FileAccessErr)
					{
						return false;
					}
				}
				throw e;
			}

			return rv;
		}

		protected Database m_db = null;
		protected bool m_needtodispose;
		protected ErrorStatus m_errorStatus;
		protected Dictionary<Type, ObjectIdCollection> m_entityTypeIndex;
		protected ReadOnlyTransaction m_trans;
		protected ObjectId m_modelSpaceId;
		protected ExtractFlags m_extractFlags;
		// The selection the index was built from; null when it was built from the whole drawing.
		protected List<Handle> m_selection;
		protected ObjectId m_geoID;

		public void Dispose()
		{
			Clear();
		}

		public void Clear()
		{
			// The transaction is disposed before the database it reads from.
			if (null != m_trans)
			{
				m_trans.Dispose();
				m_trans = null;
			}

			if (m_needtodispose)
			{
				m_needtodispose = false;
				if (null != m_db)
				{
					m_db.Dispose();
				}
			}
			m_entityTypeIndex = null;
			m_modelSpaceId = ObjectId.Null;
			m_geoID = ObjectId.Null;
			// Cached ids and the index are reset, so a later attach rebuilds them for the new
			// database.
			m_db = null;
		}

		public void Attach(Database db, bool autodispose)
		{
			Clear();
			m_needtodispose = autodispose;
			m_db = db;
		}


		/// <summary>
		/// Detach drops ownership without disposing the database, so the caller becomes responsible
		/// for it. The transaction and caches stay in place.
		/// </summary>
		public void Detach()
		{
			m_needtodispose = false;
			m_db = null;
		}
		#endregion

		/// <summary>
		/// Find a managed document and returns its Database.
		/// </summary>
		/// <param name="filename">The filename to compare</param>
		public static Database GetInMemoryDatabase(string filename)
		{
			foreach(Document doc in AcApp.DocumentManager)
			{
				if (CoreUtils.AreFilesSame(doc.Name, filename))
				{
					return doc.Database;
				}
			}
			return null;
		}

		internal ObjectIdCollection GetDxTableIds(bool getAll)
		{
			ObjectIdCollection ids = new ObjectIdCollection();
				
			// The using block disposes a transaction of its own, so the shared one in m_trans stays
			// usable.
			using (ReadOnlyTransaction trans = new ReadOnlyTransaction(this.db))
			{
				BlockTable bt = trans.GetObject(this.db.BlockTableId) as BlockTable;

				foreach (ObjectId id in bt)
				{
					BlockTableRecord blockRec = trans.GetObject(id) as BlockTableRecord;
					// This comparison ignores case, unlike the ordinal "*T" checks elsewhere. Only
					// non-dependent blocks are searched.
					if (blockRec.Name.StartsWith("*T", StringComparison.InvariantCultureIgnoreCase) && !blockRec.IsDependent)
					{
						foreach (ObjectId id2 in blockRec.GetBlockReferenceIds(true, true))
						{
							if (DxTableWrapper2.IsDxTable(id2))
							{
								ids.Add(id2);
								// When getAll is false the method returns after the first matching
								// table, which is enough to test whether any exists.
								if (!getAll)
								{
									return ids;
								}
							}
						}
					}
				}
				return ids;
			}
		}
	}
}
