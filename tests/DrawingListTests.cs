/*
 * Runs the drawing-list types against real files in a temporary folder: each test builds a small
 * tree with Make, fills a list or folder with references relative to a root folder, often moves
 * the tree, then compares resolved paths or found names. Resolved and Names sort ordinally, so
 * enumeration order does not matter. xUnit makes a new instance for each test and calls Dispose
 * after it, which deletes that instance's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DataExtraction;
using Xunit;

namespace DataExtraction.Tests
{
    public class DrawingListTests : IDisposable
    {
        /// <summary>
        /// A Guid per instance keeps each test's files apart from other tests and from leftovers of
        /// earlier runs.
        /// </summary>
        readonly string m_tmp = Path.Combine(Path.GetTempPath(), "dxlist-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A test that fails before Make runs leaves no folder, and Directory.Delete would
            // throw on a missing one.
            if (Directory.Exists(m_tmp))
                Directory.Delete(m_tmp, true);
        }

        static string Make(string dir, string relPath)
        {
            string path = Path.Combine(dir, relPath);
            // Creates every missing parent, so "dwg/sub/B.dwg" makes both dwg and dwg/sub.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            return path;
        }

        static string[] Names(IEnumerator<FileInfo> files)
        {
            var names = new List<string>();
            // Disposing the enumerator when done also releases the finder that some tests cast and
            // configure.
            using (files)
                while (files.MoveNext())
                    names.Add(files.Current.Name);
            // Ordinal order puts upper case first, which is why "B.DXF" comes before "a.dwg" in
            // the expected arrays.
            return names.OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        static string[] Resolved(IEnumerable<IDxFileReference> refs, string rootdir)
        {
            return refs.Select(r => r.Resolve(rootdir)).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        /// <summary>J9: the wizard's list of a loose drawing, a folder and an xref, kept through a move of the whole tree.</summary>
        [Fact]
        public void ADrawingListResolvesAfterItsFolderTreeMoves()
        {
            string tree = Path.Combine(m_tmp, "a"), root = Path.Combine(tree, "dxex");
            string loose = Make(root, "Loose.dwg");
            Make(tree, "dwg/A.dwg");
            Make(tree, "dwg/sub/B.dwg");
            Make(tree, "dwg/notes.txt");
            string xref = Make(tree, "xref/X.dwg");

            var settings = new DxExtractionSettings();
            IDxFileList list = settings.DrawingDataExtractor.Settings.DrawingList;
            list.AddFile(new DxFileReference(root, loose));
            var folder = new DxFolder(new DxFileReference(root, Path.Combine(tree, "dwg")), "*.dwg", true, true, false);
            // Selects each file the folder finds; the expected result below holds A.dwg and
            // sub/B.dwg but not notes.txt.
            using (IEnumerator<FileInfo> found = folder.GetEnumerator(root))
                while (found.MoveNext())
                    folder.SelectedFiles.Add(new DxFileReference(root, found.Current.FullName));
            list.AddFolder(folder);
            list.AddXrefFile(new DxFileReference(root, xref));
            // The same xref is added twice, yet a single entry is expected at the end.
            list.AddXrefFile(new DxFileReference(root, xref));

            string moved = Path.Combine(m_tmp, "b");
            // After the move, every absolute path stored in the list is stale, so only the path
            // relative to root, reset just below, can find the files.
            Directory.Move(tree, moved);
            root = Path.Combine(moved, "dxex");

            string[] expected = { Path.Combine(moved, "dwg/A.dwg"), Path.Combine(moved, "dwg/sub/B.dwg"), Path.Combine(root, "Loose.dwg") };
            Assert.Equal(expected, Resolved(list.GetAllFiles(root), root));
            Assert.Equal(new[] { "A.dwg", "B.dwg", "Loose.dwg" }, Names(list.GetEnumerator(root)));
            Assert.Equal(new[] { Path.Combine(moved, "xref/X.dwg") }, Resolved(list.XrefFiles, root));
        }

        /// <summary>The folder's wildcard: several specs, any case, sub-folders only when asked, drawings only without it; excluded folders and files.</summary>
        [Fact]
        public void AFolderListsTheFilesItsWildcardMatches()
        {
            foreach (string name in new[] { "a.dwg", "B.DXF", "c.txt", "d.dwg.bak", "sub/e.DWG" })
                Make(m_tmp, name);
            var here = new DxFileReference(m_tmp, m_tmp);

            // Specs are split on ';' with spaces allowed and matched in any case; c.txt, d.dwg.bak
            // and sub/e.DWG are left out.
            Assert.Equal(new[] { "B.DXF", "a.dwg" }, Names(new DxFolder(here, "*.Dwg; *.dxf", false, true, false).GetEnumerator(m_tmp)));
            // "?" matches one character, so a.dwg and, with sub-folders on, e.DWG match.
            Assert.Equal(new[] { "B.DXF", "a.dwg", "e.DWG" }, Names(new DxFolder(here, "?.dwg;*.dxf", true, true, false).GetEnumerator(m_tmp)));
            // With these flags, *.txt gives the drawings, not c.txt and not B.DXF.
            Assert.Equal(new[] { "a.dwg", "e.DWG" }, Names(new DxFolder(here, "*.txt", true, false, false).GetEnumerator(m_tmp)));

            // Excluded folders and an exclude wildcard, as a caller of the finder sets them.
            var finder = new DxFolder(here, "*.dwg", true, true, false).GetEnumerator(m_tmp);
            ((FileFinderBase)finder).ExcludeDirs = "SUB";
            // The excluded folder "SUB" is matched regardless of case and drops sub/e.DWG.
            Assert.Equal(new[] { "a.dwg" }, Names(finder));
            finder = new DxFolder(here, "*.dwg", false, true, false).GetEnumerator(m_tmp);
            ((FileFinderBase)finder).WcExclude = "a.*";
            // a.dwg is the only top-level match for *.dwg, and "a.*" removes it.
            Assert.Empty(Names(finder));
        }

        /// <summary>
        /// A live folder adds drawings that arrive later, never other files nor unselected ones, also
        /// after a move, and not a drawing of the same name beside the root; a plain folder keeps its selection.
        /// </summary>
        [Fact]
        public void OnlyALiveFolderPicksUpLaterDrawings()
        {
            string tree = Path.Combine(m_tmp, "a"), moved = Path.Combine(m_tmp, "b");
            string a = Make(tree, "dwg/A.dwg"), b = Make(tree, "dwg/B.dwg");
            var list = new DxFileList();
            var live = new DxFolder(new DxFileReference(tree, Path.Combine(tree, "dwg")), "*", false, true, true);
            live.SelectedFiles.Add(new DxFileReference(tree, a));
            // B.dwg is marked unselected, so a live folder must still leave it out.
            live.UnSelectedFiles.Add(new DxFileReference(tree, b));
            list.AddFolder(live);
            Directory.Move(tree, moved);
            string c = Make(moved, "dwg/C.dwg");
            Make(moved, "dwg/D.txt");
            // A drawing named like one in the folder but beside the root must not be picked up.
            Make(moved, "C.dwg");

            Assert.Equal(new[] { Path.Combine(moved, "dwg/A.dwg"), c }, Resolved(list.GetAllFiles(moved), moved));
            // With live off, only the explicitly selected A.dwg remains.
            live.LiveFolder = false;
            Assert.Equal(new[] { Path.Combine(moved, "dwg/A.dwg") }, Resolved(list.GetAllFiles(moved), moved));
        }

        /// <summary>The reference as another user saved it: the same file under that user's home folder.</summary>
        class AnotherUsersReference : DxFileReference
        {
            public AnotherUsersReference(string rootdir, string target, string home) : base(rootdir, target)
            {
                // Both stored paths get the current home prefix swapped for /home/another, so
                // home/DxList-x/Site/Plan.dwg becomes /home/another/DxList-x/Site/Plan.dwg.
                m_original = m_absolute = "/home/another" + m_absolute.Substring(home.Length);
            }
        }

        /// <summary>When the relative form misses, the absolute one is used, then the special-folder one (as another user's list holds it).</summary>
        [Fact]
        public void AReferenceFallsBackToItsAbsoluteThenItsSpecialFolderForm()
        {
            string plan = Make(m_tmp, "dwg/Plan.dwg");
            Directory.CreateDirectory(Path.Combine(m_tmp, "dxex"));
            // Resolving from the unrelated folder x/y makes the relative form miss, so the
            // absolute path is expected.
            Assert.Equal(plan, new DxFileReference(Path.Combine(m_tmp, "dxex"), plan).Resolve(Path.Combine(m_tmp, "x", "y")));

            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string dir = Path.Combine(home, "DxList-" + Guid.NewGuid().ToString("N"));
            try
            {
                string site = Make(dir, "Site/Plan.dwg");
                Assert.Equal(site, new AnotherUsersReference(dir, site, home).Resolve(m_tmp));
            }
            finally
            {
                // This folder lies under the real home, outside m_tmp, so Dispose would not remove
                // it.
                Directory.Delete(dir, true);
            }
        }
    }
}
