using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text.Json;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.JsonSerializable;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System.IO.Compression;
using System.Linq;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Pairs one extracted row of name/value data with the chain of object ids that leads from the
    /// outermost block reference down to the entity it came from.
    /// </summary>
    class ExtractedData
    {
        public ExtractedData(Dictionary<string, object> nameValuePairs, List<ObjectId> path)
        {
            NameValuePairs = nameValuePairs;
            // The path is copied into a new list, so later changes to the caller's list do not
            // alter this instance; the dictionary, by contrast, is kept by reference.
            IdPath = new List<ObjectId>(path.Count);
            IdPath.AddRange(path);
        }

        /// <summary>
        /// Constructor used when we are re-hosting information
        /// found in an xref'd drawing
        /// </summary>
        /// <param name="data">Data retrieved from the xref'd drawing</param>
        /// <param name="baseIdPath">ID path leading to the base block</param>
        public ExtractedData(ExtractedData data, List<ObjectId> baseIdPath)
        {
            NameValuePairs = data.NameValuePairs;
            // The base path comes first and the xref path is appended after it, so the last
            // element is still the innermost entity. For example, base [A, B] plus xref [C] gives
            // [A, B, C].
            IdPath = new List<ObjectId>(baseIdPath.Count + data.IdPath.Count);
            IdPath.AddRange(baseIdPath);
            IdPath.AddRange(data.IdPath);
        }

        public ObjectId id
        {
            get
            {
                // The innermost entity is the last id in the path. An empty path throws here.
                return IdPath[IdPath.Count - 1];
            }
        }

        public Dictionary<string, object> NameValuePairs;
        public List<ObjectId> IdPath;
    }

    /// <summary>
    /// Holds one file or folder reference in several forms (as given, absolute, relative,
    /// special-folder), so it can still be found after the drawing or the target moves.
    /// </summary>
    [Serializable]
    public class DxFileReference : IDxFileReference, IJsonSerializable
    {
        /// <summary>
        /// These short codes are the type codes of the Xrecord values written by FileOut and read
        /// by FileIn. Changing them breaks records that have already been saved.
        /// </summary>
        private enum DxfCodes : short
        {
            DxfOriginal = 1,
            DxfAbsolute = 2,
            DxfSpecial = 3,
            DxfRelative = 4,
            DxfEnvironment = 5
        }

        protected string m_original;
        protected string m_absolute;
        protected string m_special;
        protected string m_relative;
        protected string m_environment;
        /// <summary>
        /// The last write time is stored in UTC, and it is written to JSON but not to the Xrecord.
        /// </summary>
        private DateTime m_lastWriteTime;
        [NonSerialized]
        protected static System.Collections.Generic.Dictionary<string, string> m_specialFolders;

        /// <summary>
        /// Builds a map from "&lt;FolderName&gt;" to the path of each special folder,
        /// with the trailing separator removed, so paths can be swapped for tokens and back.
        /// </summary>
        static DxFileReference()
        {
            m_specialFolders = new System.Collections.Generic.Dictionary<string, string>();
            Array specialFolders =
                Enum.GetValues(typeof(Environment.SpecialFolder));
            foreach (Environment.SpecialFolder specialFolder
                                in specialFolders)
            {
                // Folders that don't exist on this machine come back empty and are skipped.
                // Several enum names can share one value, and since the key is taken from
                // ToString, a duplicate simply overwrites the earlier entry.
                string foldername = Environment.GetFolderPath(specialFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                if (foldername.Length != 0)
                {
                    string key = String.Concat("<", specialFolder.ToString(), ">");
                    m_specialFolders[key] = foldername;
                }
            }
        }

        public void FromJsonNode(JsonNode jsonNode)
        {
            m_original = JsonHelper.DeserializeFromJson<string>(jsonNode["original"]);
            m_absolute = JsonHelper.DeserializeFromJson<string>(jsonNode["absolute"]);
            m_special = JsonHelper.DeserializeFromJson<string>(jsonNode["special"]);
            m_relative = JsonHelper.DeserializeFromJson<string>(jsonNode["relative"]);
            m_environment = JsonHelper.DeserializeFromJson<string>(jsonNode["environment"]);
            m_lastWriteTime = JsonHelper.DeserializeFromJson<DateTime>(jsonNode["time"]);
        }

        public JsonNode ToJsonNode()
        {
            return new JsonObject
            {
                ["original"] = JsonHelper.SerializeToJson(m_original),
                ["absolute"] = JsonHelper.SerializeToJson(m_absolute),
                ["special"] = JsonHelper.SerializeToJson(m_special),
                ["relative"] = JsonHelper.SerializeToJson(m_relative),
                ["environment"] = JsonHelper.SerializeToJson(m_environment),
                ["time"] = JsonHelper.SerializeToJson(m_lastWriteTime),
            };
        }

        /// <summary>
        /// Implements clearing of payload
        /// </summary>
        private void Clear()
        {
            // Reset to empty strings rather than null, because FileOut writes every field into the
            // Xrecord and an empty string keeps its type there.
            m_original = m_relative = m_absolute = m_special = m_environment = ""; // ill-advised to set these to null.  The XRecord loses the types of the empty strings.
            m_lastWriteTime = DateTime.MinValue;
        }

        internal const int MAX_PATH = 260;
        internal const int FILE_ATTRIBUTE_DIRECTORY = 0x10;
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        internal static extern bool PathRelativePathTo(System.Text.StringBuilder pszPath,
            [MarshalAs(UnmanagedType.LPTStr)]  string pszFrom,
            [MarshalAs(UnmanagedType.U4)] int dwAttrFrom,
            [MarshalAs(UnmanagedType.LPTStr)] string pszTo,
            [MarshalAs(UnmanagedType.U4)] int dwAttrTo);

        /// <summary>
        /// Constructor - creates a new instance with empty payload
        /// </summary>
        public DxFileReference()
        {
            Clear();
        }

        /// <summary>
        /// Constructor - creates a new instance with the given payload
        /// </summary>
        public DxFileReference(string rootdir, string target)
        {
            Set(rootdir, target);
        }

        /// <summary>
        /// Constructor - creates a new instance from an Xrecord.  Throws exception if load fails.
        /// </summary>
        /// <param name="rec"></param>
        public DxFileReference(Xrecord rec) : this()
        {
            // A record without an original path counts as a failed load, so construction fails
            // instead of producing an empty reference.
            if (this.FileIn(rec) != ErrorStatus.OK)
            {
                throw new System.IO.FileLoadException();
            }
        }

        /// <summary>
        /// Loads database entity - returns OK upon success, or an appropriate error status upon failure
        /// </summary>
        /// <param name="rec">xrecord containing the data for this instance</param>
        /// <returns>OK upon success, or appropriate error status upon failure.</returns>
        internal ErrorStatus FileIn(Xrecord rec)
        {
            if (null == rec)
            {
                throw new ArgumentNullException("rec");
            }

            // Unknown type codes are ignored, and fields missing from the record keep the empty
            // values set by this().
            foreach (TypedValue tv in rec.Data.AsArray())
            {
                switch (tv.TypeCode)
                {
                    case (short)DxfCodes.DxfOriginal:
                        m_original = tv.Value as string;
                        break;

                    case (short)DxfCodes.DxfRelative:
                        m_relative = tv.Value as string;
                        break;

                    case (short)DxfCodes.DxfAbsolute:
                        m_absolute = tv.Value as string;
                        break;

                    case (short)DxfCodes.DxfSpecial:
                        m_special = tv.Value as string;
                        break;

                    case (short)DxfCodes.DxfEnvironment:
                        m_environment = tv.Value as string;
                        break;
                }
            }

            // Only the original path is required. A record with just code 1 loads successfully.
            return ((null != m_original) && (m_original.Length > 0)) ? ErrorStatus.OK : ErrorStatus.InvalidInput;
        }

        internal ErrorStatus FileOut(Xrecord rec)
        {
            // The write order differs from the enum order, but FileIn matches on type code, so the
            // order does not matter when reading back.
            rec.Data = new ResultBuffer(new TypedValue[] {
                new TypedValue((int)DxfCodes.DxfOriginal, m_original),
                new TypedValue((int)DxfCodes.DxfRelative, m_relative),
                new TypedValue((int)DxfCodes.DxfAbsolute, m_absolute),
                new TypedValue((int)DxfCodes.DxfSpecial, m_special),
                new TypedValue((int)DxfCodes.DxfEnvironment, m_environment)
                });
            return ErrorStatus.OK;
        }

        /// <summary>
        /// Converts this instance into a string representation
        /// </summary>
        /// <returns>String representation of this instance</returns>
        public override string ToString()
        {
            return m_original;
        }

        /// <summary>
        /// Stores the concatenated path as original, relative and absolute without touching the
        /// disk, so the last write time stays MinValue and no special-folder form is kept.
        /// </summary>
        public void SetRelativePath(string relPath ,string filename)
        {
            Clear();

            // No separator is inserted, so relPath has to end with one. For example, "..\\" +
            // "a.dwg" gives "..\\a.dwg".
            m_original = relPath + filename;
            m_relative = relPath + filename;
            m_absolute = relPath + filename;
            m_special = "";
            m_environment = "";
        }
        /// <summary>
        /// (Re)sets this instance to refer to the given target
        /// </summary>
        /// <param name="rootdir">Absolute path of rootdir relative to which this will presumably be used</param>
        /// <param name="target">Path of target (file or directory)</param>
        /// <returns>TRUE iff the target was resolved successfully</returns>
        public bool Set(string rootdir, string target)
        {
            // Both arguments are checked before Clear, so a bad call leaves the previous payload
            // unchanged.
            if (String.IsNullOrEmpty(target))
            {
                throw new System.ArgumentException("Null or empty string not allowed", "target");
            }

            if (String.IsNullOrEmpty(rootdir))
            {
                throw new System.ArgumentException("Null or empty string not allowed","rootdir");
            }

            Clear();

            if (target.EndsWith("\\"))                            // PathRelativePathTo doesn't like directory paths
            {                                                          // to end with a backslash, and returns incorrect
                if (!target.EndsWith(":\\"))                          // results if they do.  So we have to trim the backslash,
                {                                                      // unless this is "P:\", in which case trimming is harmful.
                    target = target.TrimEnd(Path.DirectorySeparatorChar);
                }
            }                                                          // PathRelativePathTo says that rootdir must be an existing directory path
            // A FileInfo is built first, and its full name is used for files. If nothing exists at
            // that path, the directory is checked next.
            FileInfo fi = new FileInfo(target);
            string targetPath = fi.FullName;

            if (fi.Exists)
            {
                m_lastWriteTime = fi.LastWriteTimeUtc;
            }
            else
            {
                DirectoryInfo di = new DirectoryInfo(target);
                if (!di.Exists) // The constructor will accept the existence of either a file OR a directory
                {
                    // Only the original form is kept. Resolve can then only retry the literal
                    // path.
                    m_original = target;                // but both must be false at this point...
                    m_lastWriteTime = DateTime.MinValue;
                    return false;                       // return false because nothing exists at target
                }
                else
                {
                    targetPath = di.FullName;
                    m_lastWriteTime = di.LastWriteTimeUtc;
                }
            }

            // When rootdir does not exist, the target's own parent directory is used instead, so
            // the relative form becomes local to the target.
            if (!(new DirectoryInfo(rootdir).Exists))
            {
                rootdir = fi.DirectoryName;
            }

            m_original = target;
            m_absolute = targetPath;

            // When the target is the root itself, the relative form is ".". Resolve later
            // collapses "\\.\\" so that root + "\\." still resolves.
            if (String.Compare(rootdir, targetPath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                m_relative = ".";
            }
            else
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(MAX_PATH);
                // The root is passed as a directory and the target with no attributes. If the call
                // fails, the relative form stays empty and Resolve falls back to the other forms.
                if (PathRelativePathTo(sb, rootdir, FILE_ATTRIBUTE_DIRECTORY, targetPath, 0))
                {
                    m_relative = sb.ToString();
                }
            }

            // The comparison is done in lower case, so a special-folder path matches in any case.
            string loweredTarget = targetPath.ToLower();

            foreach (KeyValuePair<string, string> kvp in m_specialFolders)
            {
                string foldername = kvp.Value.ToLower();
                // The folder is only matched when it is followed by a separator, so a sibling
                // folder that shares the prefix does not match. The first match wins and
                // dictionary order decides ties; the stored special form keeps the target's case.
                if (foldername.Length > 0 && loweredTarget.Contains(foldername + Path.DirectorySeparatorChar))
                {
                    int at = loweredTarget.IndexOf(foldername + Path.DirectorySeparatorChar, StringComparison.Ordinal);
                    m_special = targetPath.Substring(0, at) + kvp.Key + targetPath.Substring(at + foldername.Length);
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the full path if a file or a directory exists at the given path, and an empty
        /// string otherwise.
        /// </summary>
        private static string FindFile(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                return String.Empty;
            }

            System.IO.FileInfo fileInfo = new FileInfo(filename);
            if (fileInfo.Exists)
            {
                return fileInfo.FullName;
            }

            DirectoryInfo dirInfo = new DirectoryInfo(filename);
            if (dirInfo.Exists)
            {
                return dirInfo.FullName;
            }

            return "";
        }
        /// <summary>
        /// Resolves this instance using the given root
        /// </summary>
        /// <param name="rootdir">Path of root directory in which to look for the target, typically the same as the document's path</param>
        /// <returns></returns>
        public string Resolve(string rootdir)
        {
            string resolved = "";
            if (!String.IsNullOrEmpty(m_relative))
            {
                if (!String.IsNullOrEmpty(rootdir))
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(rootdir);
                    // Joins with a single separator. For example, root "C:\\p" and relative
                    // "..\\d\\a.dwg" give "C:\\p\\..\\d\\a.dwg", which FileInfo then normalises.
                    sb.Append(Path.DirectorySeparatorChar + m_relative);
                    resolved = sb.ToString();
                }
                else
                {
                    resolved = m_relative;
                }

                resolved = resolved.Replace("\\.\\", "\\");
                resolved = FindFile(resolved);

                if (resolved.Length > 0)
                {
                    return resolved;
                }
            }


            if (!String.IsNullOrEmpty(m_absolute))
            {
                resolved = FindFile(m_absolute);
                if (!String.IsNullOrEmpty(resolved))
                {
                    return resolved;
                }
            }

            if (!String.IsNullOrEmpty(m_original))
            {
                resolved = FindFile(m_original);
                if (!String.IsNullOrEmpty(resolved))
                {
                    return resolved;
                }
            }

            if (!String.IsNullOrEmpty(m_special))
            {
                foreach (KeyValuePair<string, string> kvp in m_specialFolders)
                {
                    string foldername = kvp.Value;
                    string key = kvp.Key;

                    // Only the first token found in the special form is expanded. If that path
                    // does not exist, the search stops instead of trying other tokens.
                    if (m_special.Contains(key))
                    {
                        resolved = FindFile(m_special.Replace(key, foldername));
                        if (String.IsNullOrEmpty(resolved))
                        {
                            break;
                        }
                        return resolved;
                    }
                }
            }

            return "";
        }

        public DateTime LastWriteTime
        {
            set
            {
                m_lastWriteTime = value;
            }
            get
            {
                return m_lastWriteTime;
            }
        }
    }

    /// <summary>
    /// Holds root folder reference along with a concept of selected files
    /// </summary>
    [Serializable]
    public class DxFolder : IDxFolder, IJsonSerializable
    {
        private IDxFileReference m_folder;
        private string m_wildCard;
        private bool m_includeSubDirs;
        private bool m_usingWildcard;
        private bool m_liveFolder;
        private List<IDxFileReference> m_selectedFiles = new List<IDxFileReference>();
        private List<IDxFileReference> m_unselectedFiles = new List<IDxFileReference>();

        /// <summary>
        /// Default constructor - creates instance with minimal initial data
        /// </summary>
        public DxFolder()
        {
        }

        /// <summary>
        /// Constructor - creates instance with given parameters
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="wildCard"></param>
        /// <param name="includeSubDirs"></param>
        /// <param name="usingWildCard"></param>
        /// <param name="liveFolder"></param>
        public DxFolder(IDxFileReference folder, string wildCard, bool includeSubDirs, bool usingWildcard, bool liveFolder)
        {
            if (folder == null)
            {
                throw new System.ArgumentNullException("folder");
            }

            // An empty filter becomes "*", so the stored pattern is never empty after
            // construction.
            if (String.IsNullOrEmpty(wildCard))
            {
                wildCard = "*";
            }

            m_folder = folder;
            // go through the wildcard property setter instead of
            // setting the backing field directly.
            WildcardPattern = wildCard;
            m_includeSubDirs = includeSubDirs;
            m_usingWildcard = usingWildcard;
            m_liveFolder = liveFolder;
        }

        public JsonNode ToJsonNode()
        {
            return new JsonObject
            {
                ["folder"] = JsonHelper.SerializeToJson(m_folder),
                ["wildCard"] = JsonHelper.SerializeToJson(m_wildCard),
                ["includeSubDirs"] = JsonHelper.SerializeToJson(m_includeSubDirs),
                ["usingWildcard"] = JsonHelper.SerializeToJson(m_usingWildcard),
                ["liveFolder"] = JsonHelper.SerializeToJson(m_liveFolder),
                ["selectedFiles"] = JsonHelper.SerializeToJson(m_selectedFiles),
                ["unselectedFiles"] = JsonHelper.SerializeToJson(m_unselectedFiles),
            };
        }

        public void FromJsonNode(JsonNode jsonNode)
        {
            m_folder = JsonHelper.DeserializeFromJson<IDxFileReference>(jsonNode["folder"]);
            m_wildCard = JsonHelper.DeserializeFromJson<string>(jsonNode["wildCard"]);
            m_includeSubDirs = JsonHelper.DeserializeFromJson<bool>(jsonNode["includeSubDirs"]);
            m_usingWildcard = JsonHelper.DeserializeFromJson<bool>(jsonNode["usingWildcard"]);
            m_liveFolder = JsonHelper.DeserializeFromJson<bool>(jsonNode["liveFolder"]);
            m_selectedFiles = JsonHelper.DeserializeFromJson<List<IDxFileReference>>(jsonNode["selectedFiles"]);
            m_unselectedFiles = JsonHelper.DeserializeFromJson<List<IDxFileReference>>(jsonNode["unselectedFiles"]);
        }

        /// <summary>
        /// Returns an enumerator over the files found in the resolved folder,
        /// using the wildcard if enabled, otherwise all drawings.
        /// </summary>
        public System.Collections.Generic.IEnumerator<FileInfo> GetEnumerator(string rootdir)
        {
            // If the folder can't be resolved, an empty enumerator is returned, so callers can
            // iterate without a null check.
            string resolvedFolder = m_folder.Resolve(rootdir);
            if (String.IsNullOrEmpty(resolvedFolder))
            {
                return new List<FileInfo>().GetEnumerator();
            }

            if (m_usingWildcard)
            {
                return new FileIterator(resolvedFolder, m_wildCard, m_includeSubDirs);
            }

            // Without the wildcard flag, only drawings are listed and the stored pattern is
            // ignored.
            return new FileIterator(resolvedFolder, "*.dwg", m_includeSubDirs);
        }

        /// <summary>
        /// Returns representation of underlying folder reference
        /// </summary>
        public IDxFileReference Folder
        {
            get
            {
                return m_folder;
            }
        }

        /// <summary>
        /// Wildcard associated with this folder.
        /// Setting it to null or empty sets it to *
        /// </summary>
        public string WildcardPattern
        {
            get
            {
                return m_wildCard;
            }
            set
            {
                m_wildCard = string.IsNullOrEmpty(value) ? "*" : value;
            }
        }

        /// <summary>
        /// Property that controls whether or not subfolders are to be interrogated.
        /// </summary>
        public bool IncludeSubFolders
        {
            get
            {
                return m_includeSubDirs;
            }
            set
            {
                m_includeSubDirs = value;
            }
        }

        public bool UsingWildcard
        {
            get
            {
                return m_usingWildcard;
            }
            set
            {
                m_usingWildcard = value;
            }
        }

        /// <summary>
        /// Live folders have all of the files present in the folder,
        /// as well as any subfolders, subsubfolders, etc. (if populated)
        /// added to the internal collection.
        /// </summary>
        public bool LiveFolder
        {
            get
            {
                return m_liveFolder;
            }
            set
            {
                m_liveFolder = value;
            }
        }

        /// <summary>
        /// The files selected in this folder.
        /// </summary>
        public List<IDxFileReference> SelectedFiles
        {
            get
            {
                return m_selectedFiles;
            }
            set
            {
                m_selectedFiles = value;
            }
        }

        public List<IDxFileReference> UnSelectedFiles
        {
            get
            {
                return m_unselectedFiles;
            }
            set
            {
                m_unselectedFiles = value;
            }
        }
    }

    /// <summary>
    /// DxFileList models a set of folders and files
    /// </summary>
    [Serializable]
    public class DxFileList : IDxFileList, IJsonSerializable
    {
        /// <summary>
        /// Enumerator class that merges the contents of the individual folders
        /// and the loose files.  Returns FileInfos for each of these individual objects.
        /// Maintains only a reference to the internal List<> container inside
        /// the parent DxFileList, so one must not make changes to the underlying
        /// container while it is in use.
        /// </summary>
        public class FileInfoEnumerator : System.Collections.Generic.IEnumerator<System.IO.FileInfo>
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="folders">reference to the folders collection inside a containing DxFileList</param>
            /// <param name="files">reference to the files collection inside a containing DxFileList</param>
            public FileInfoEnumerator(string rootdir, Dictionary<string, IDxFolder> folders, Dictionary<string, IDxFileReference> files)
            {
                if (folders == null)
                {
                    throw new System.ArgumentNullException("folders");
                }

                if (files == null)
                {
                    throw new System.ArgumentNullException("files");
                }

                m_files = new List<string>();
                m_rootdir = rootdir;
                // The loose-files enumerator is always first in this list. Dispose and Reset rely
                // on this list holding every inner enumerator.
                m_iters = new List<System.Collections.IEnumerator>(folders.Count + 1);
                m_iters.Add(files.Values.GetEnumerator());
                foreach (IDxFolder folder in folders.Values)
                {
                    // Only DxFolder is supported here. Any other IDxFolder makes dxFolder null, and
                    // the next line throws.
                    DxFolder dxFolder = folder as DxFolder;
                    m_iters.Add(dxFolder.SelectedFiles.GetEnumerator());
                }

                m_iter = m_iters.GetEnumerator();
                // Reset positions the outer enumerator on the first inner one. Without it,
                // MoveNext would read Current before the first element.
                Reset();
            }

            /// <summary>
            /// Gets the element in the collection at the current position of the enumerator.
            /// May return null if called before the first MoveNext()
            /// </summary>
            public FileInfo Current
            {
                get
                {
                    System.Collections.IEnumerator currentEnumerator =
                        m_iter.Current as System.Collections.IEnumerator;
                    if (currentEnumerator == null)
                    {
                        return null;
                    }

                    object obj = currentEnumerator.Current;
                    if (obj is FileInfo)
                    {
                        return obj as FileInfo;
                    }
                    else if (obj is IDxFileReference)
                    {
                        IDxFileReference selectedFileRef = obj as IDxFileReference;
                        // A reference is resolved again on every read of Current. MoveNext and
                        // callers each pay that cost.
                        string resolved = selectedFileRef.Resolve(m_rootdir);
                        if (resolved.Length == 0)
                        {
                            // somewhat useless if the string doesn't represent a file,
                            // but again, at least callers who aren't ready for absolutely
                            // everything to resolve correctly will not blow up.
                            resolved = selectedFileRef.ToString();
                        }
                        return new System.IO.FileInfo(resolved);
                    }
                    else if (obj is string)
                    {
                        return new System.IO.FileInfo(obj as string);
                    }
                    else
                    {
                        throw new System.Exception("wrong object type");
                    }
                }
            }

            /// <summary>
            /// Allows this iterator to participate in IDisposable semantics
            /// </summary>
            public void Dispose()
            {
                foreach (System.Collections.IEnumerator enumerator in m_iters)
                {
                    System.IDisposable dis = enumerator as System.IDisposable;
                    if (dis != null)
                    {
                        dis.Dispose();
                    }
                }
            }

            /// <summary>
            /// Gets the element in the collection at the current position of the enumerator.
            /// May return null if called before the first MoveNext()
            /// </summary>
            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// Advances the enumerator to the next element of the collection
            /// </summary>
            /// <returns></returns>
            public bool MoveNext()
            {
                // Advances the current inner enumerator and skips duplicates by lower-cased full
                // path. When that enumerator runs out, it moves to the next one. Each skip
                // recurses, so a long run of duplicates deepens the stack.
                if ((m_iter.Current as System.Collections.IEnumerator).MoveNext())
                {
                    string filename = Current.FullName.ToLower();
                    if (m_files.Contains(filename))
                    {
                        return MoveNext();
                    }
                    m_files.Add(filename);
                    return true;
                }
                else if (m_iter.MoveNext())
                {
                    return MoveNext();
                }

                return false;
            }

            /// <summary>
            /// Sets the enumerator to its initial position, which is before the first element in the collection
            /// </summary>
            public void Reset()
            {
                // Resets every inner enumerator first, then clears the seen paths and puts the
                // outer enumerator back on the first one.
                m_iter.Reset();
                while (m_iter.MoveNext())
                {
                    (m_iter.Current as System.Collections.IEnumerator).Reset();
                }
                m_files.Clear();
                m_iter.Reset();
                m_iter.MoveNext();
            }

            private string m_rootdir;
            private System.Collections.Generic.List<System.Collections.IEnumerator> m_iters;
            private System.Collections.IEnumerator m_iter;
            private System.Collections.Generic.List<string> m_files;
        }

        /// <summary>
        /// Folders are keyed by GenerateFolderKey and files by their lower-cased original path, so
        /// adding the same key again replaces the earlier entry.
        /// </summary>
        private Dictionary<string, IDxFolder> m_folders = new Dictionary<string, IDxFolder>();
        private Dictionary<string, IDxFileReference> m_files = new Dictionary<string, IDxFileReference>();
        private Dictionary<string, IDxFileReference> m_xRefFiles = new Dictionary<string, IDxFileReference>();
        private IDxFileReference m_currentFile = new DxFileReference();



        public DxFileList()
        {
        }

        /// <summary>
        /// CurrentFile property, which allows a file to be specified separate from
        /// the AppContext's compliment of drawing files.
        /// </summary>
        public IDxFileReference CurrentFile
        {
            get
            {
                return m_currentFile;
            }
            set
            {
                m_currentFile = value;
            }
        }

        public void FromJsonNode(JsonNode jsonNode)
        {
            // A missing section leaves a field null, and the checks below replace it with an empty
            // collection so later enumeration does not throw.
            m_folders = JsonHelper.DeserializeFromJson<Dictionary<string, IDxFolder>>(jsonNode["folders"]);
            m_files = JsonHelper.DeserializeFromJson<Dictionary<string, IDxFileReference>>(jsonNode["files"]);
            m_xRefFiles = JsonHelper.DeserializeFromJson<Dictionary<string, IDxFileReference>>(jsonNode["xRefFiles"]);
            m_currentFile = JsonHelper.DeserializeFromJson<IDxFileReference>(jsonNode["currentFile"]);

            if(!DebugUtil.Verify(m_folders != null))
            {
                m_folders = new Dictionary<string, IDxFolder>();
            }

            if(!DebugUtil.Verify(m_files != null))
            {
                m_files = new Dictionary<string, IDxFileReference>();
            }

            if(!DebugUtil.Verify(m_xRefFiles != null))
            {
                m_xRefFiles = new Dictionary<string, IDxFileReference>();
            }

            if(m_currentFile == null)
            {
                m_currentFile = new DxFileReference();
            }
        }

        public JsonNode ToJsonNode()
        {
            return new JsonObject
            {
                ["folders"] = JsonHelper.SerializeToJson(m_folders),
                ["files"] = JsonHelper.SerializeToJson(m_files),
                ["xRefFiles"] = JsonHelper.SerializeToJson(m_xRefFiles),
                ["currentFile"] = JsonHelper.SerializeToJson(m_currentFile),
            };
        }

        /// <summary>
        /// Get an enumerator that iterates over the files
        /// </summary>
        /// <returns>An enumerator for the files collection</returns>
        public System.Collections.Generic.IEnumerator<FileInfo> GetEnumerator(string rootdir)
        {
            // Our custom enumerator is being returned here!
            // See the class for further details.
            return new FileInfoEnumerator(rootdir, m_folders, m_files);
        }

        /// <summary>
        /// Adds a new folder to the internal collection
        /// </summary>
        /// <param name="folder">folder to add</param>
        public void AddFolder(IDxFolder folder)
        {
            if (folder == null)
            {
                throw new System.ArgumentNullException("folder");
            }

            // Adding a folder with the same path, flags and pattern replaces the earlier one.
            // Different patterns on the same path are kept separately.
            string folderKey = GenerateFolderKey(folder);
            if (String.IsNullOrEmpty(folderKey))
            {
                throw new System.ArgumentException("Folder path not specified");
            }

            m_folders[folderKey] = folder;
        }

        /// <summary>
        /// Adds a new file to the internal collection
        /// </summary>
        /// <param name="fileref">file to add</param>
        public void AddFile(IDxFileReference fileref)
        {
            if (fileref == null)
            {
                throw new System.ArgumentNullException("fileref");
            }

            string s = fileref.ToString();
            if (String.IsNullOrEmpty(s))
            {
                throw new System.ArgumentException("File path not specified");
            }

            // The key is case-insensitive through ToLower, so "A.dwg" and "a.dwg" count as one
            // file.
            m_files[s.ToLower()] = fileref;
        }

        /// <summary>
        /// Removes a folder from the internal collection
        /// If the folder is not found, does nothing
        /// </summary>
        /// <param name="folder"></param>
        public void RemoveFolder(IDxFolder folder)
        {
            if (folder == null || folder.Folder == null)
            {
                return;
            }

            string folderKey = GenerateFolderKey(folder);
            if (String.IsNullOrEmpty(folderKey))
            {
                return;
            }

            m_folders.Remove(folderKey);
        }

        /// <summary>
        /// Removes a file from the internal collection
        /// If the file is not found, does nothing
        /// </summary>
        /// <param name="fileref"></param>
        public void RemoveFile(IDxFileReference fileref)
        {
            if (fileref == null)
            {
                return;
            }

            string s = fileref.ToString();
            if (String.IsNullOrEmpty(s))
            {
                return;
            }

            m_files.Remove(s.ToLower());
        }

        /// <summary>
        /// This member function exists because we want folders to be unique in the collection;
        /// otherwise the collection will start returning the same file multiple times to the
        /// enumerator.  One problem is that you can't use the folder alone; it's possible to have
        /// a folder that shows up in the list multiple times, but has different wildcards.
        /// Consequently, we have this GenerateFolderKey() which creates a string from all the
        /// high level properties of a folder.
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        private string GenerateFolderKey(IDxFolder folder)
        {
            if (folder == null)
            {
                throw new System.ArgumentNullException("folder");
            }

            string folderPart = folder.Folder.ToString();
            if (string.IsNullOrEmpty(folderPart))
            {
                return null;
            }

            // The flags are appended as "True"/"False". For example, "c:\\d" + "True" + "False" +
            // "*" gives "c:\\dTrueFalse*".
            return folderPart.ToLower()
                + folder.LiveFolder.ToString()
                + folder.UsingWildcard.ToString()
                + (String.IsNullOrEmpty(folder.WildcardPattern) ?
                string.Empty : folder.WildcardPattern.ToLower());
        }

        /// <summary>
        /// Collects the selected files of all folders, the drawings found
        /// in live folders and the loose files.
        /// </summary>
        /// <returns></returns>
        public List<IDxFileReference> GetAllFiles(string rootdir)
        {
            List<IDxFileReference> retval = new List<IDxFileReference>();
            foreach (IDxFolder folder in Folders)
            {
                foreach (IDxFileReference selected in folder.SelectedFiles)
                {
                    // Contains uses reference equality unless the element type overrides Equals,
                    // so two separate references to the same path can both be added.
                    if (!retval.Contains(selected))
                    {
                        retval.Add(selected);
                    }
                }

                // if the folder is live, we want to get the late-arrivals too.
                if (folder.LiveFolder)
                {
                    // Paths already selected or explicitly rejected are collected here so that
                    // live discovery does not add them again.
                    List<string> compiledExcludeFiles = new List<string>();
                    // first, we'll finish collecting any filenames that 
                    // we're told to selectively exclude
                    foreach (IDxFileReference ir in folder.SelectedFiles)
                    {
                        // Resolved against rootdir, as the folder is, so the path compares with the
                        // enumerated full names below even after the folder tree moved.
                        string fullpath = ir.Resolve(rootdir);
                        if (!compiledExcludeFiles.Contains(fullpath))
                        {
                            compiledExcludeFiles.Add(fullpath);
                        }
                    }

                    foreach (IDxFileReference ir in folder.UnSelectedFiles)
                    {
                        string fullpath = ir.Resolve(rootdir);
                        if (!compiledExcludeFiles.Contains(fullpath))
                        {
                            compiledExcludeFiles.Add(fullpath);
                        }
                    }

                    // channel the FileInfoEnumerator
                    using (System.Collections.Generic.IEnumerator<System.IO.FileInfo> fie = folder.GetEnumerator(rootdir))
                    {
                        while (fie.MoveNext())
                        {
                            FileInfo fileInfo = fie.Current;
                            // A wildcard folder can list other file types, so only .dwg files are
                            // kept, with the extension compared case-insensitively.
                            if (System.IO.Path.GetExtension(fileInfo.FullName).ToUpper() != ".DWG")
                            {
                                continue;
                            }

                            // Compared as files, so a path stored in another letter case or form
                            // still matches.
                            if (!compiledExcludeFiles.Exists(f => CoreUtils.AreFilesSame(f, fileInfo.FullName)))
                            {
                                DxFileReference dfr = new DxFileReference(rootdir, fileInfo.FullName);
                                // The last write time is cleared on files found this way, so they
                                // carry no recorded time.
                                dfr.LastWriteTime = DateTime.MinValue;
                                retval.Add(dfr);
                            }
                        }
                    }
                }
            }
            foreach (IDxFileReference file in Files)
            {
                if (!retval.Contains(file))
                {
                    retval.Add(file);
                }
            }

            return retval;
        }

        /// <summary>
        /// Counts unique non-empty paths over the loose files and the selected files of each
        /// folder. Live-folder discoveries are not included, unlike GetAllFiles.
        /// </summary>
        public int GetFileCount(string rootdir)
        {
            using (System.Collections.Generic.IEnumerator<System.IO.FileInfo> iter = GetEnumerator(rootdir))
            {
                int retval = 0;
                if (iter != null)
                {
                    while (iter.MoveNext())
                    {
                        string s = iter.Current.FullName;
                        if (s != null)
                        {
                            if (s != "")
                            {
                                retval++;
                            }
                        }
                    }
                }

                return retval;
            }
        }

        public void AddXrefFile(IDxFileReference fileref)
        {
            if (fileref == null)
            {
                throw new System.ArgumentNullException("fileref");
            }

            // ToString is lowered before the empty check, so a null original throws here instead
            // of raising ArgumentException.
            string s = fileref.ToString().ToLower();
            if (s.Length == 0)
            {
                throw new System.ArgumentException("File path not specified");
            }

            // Keep in mind that it's always possible
            // that the actual file was referenced multiple times.
            // In that case, we can't put the same filename in the dictionary twice...
            // You end up with duplicate rows in the OLE DB table, which causes all kinds
            // of problems.  So the right thing to do is to overwrite any information
            // already in the dictionary pertaining to the given filename.
            m_xRefFiles[s] = fileref;
        }

        /// <summary>
        /// Returns a collection of IDxFolder objects, each of which is the internal
        /// representation of the folders that are to be traversed when extracting.
        /// </summary>
        public IDxFolder[] Folders
        {
            get
            {
                // Returns a copy, so callers can't change the internal dictionary through it. The
                // order follows the dictionary's enumeration.
                IDxFolder[] a = new IDxFolder[m_folders.Count];
                m_folders.Values.CopyTo(a, 0);
                return a;
            }
        }

        /// <summary>
        /// Returns the collection of file references in the DxFileList.
        /// </summary>
        public IDxFileReference[] Files
        {
            get
            {
                IDxFileReference[] a = new IDxFileReference[m_files.Count];
                m_files.Values.CopyTo(a, 0);
                return a;
            }
        }

        /// <summary>
        /// Returns the files that were gathered by XREF traversing during extract.
        /// </summary>
        public IDxFileReference[] XrefFiles
        {
            get
            {
                IDxFileReference[] a = new IDxFileReference[m_xRefFiles.Count];
                m_xRefFiles.Values.CopyTo(a, 0);
                return a;
            }
        }


    }
}
