/*
 * Tests of the Index engine against a temporary folder holding a.cs, b.txt and Sub/c.cs, which the
 * constructor writes before every test. Most tests build an index through NewIndex, add the whole
 * folder and compare searches by bare file name. Names sorts the result names, so the assertions
 * do not depend on result order or on the path separator. Other tests cover saving and reopening,
 * Update, Rebuild, cancelling, zip mounts and .docx text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Explorer.Model;
using Indexer.Engine;
using Xunit;
using static Indexer.Engine.Index;

namespace Indexer.Tests
{
    public class IndexTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and Dispose
        /// deletes it afterwards.
        /// </summary>
        private readonly Files _files = new Files();

        public IndexTests()
        {
            _files.Write("a.cs", "class Alpha\n{\n    int counter;\n}\n");
            _files.Write("b.txt", "alpha beta gamma\n");
            _files.Write("Sub/c.cs", "// Gamma delta\n");
        }

        public void Dispose()
        {
            _files.Dispose();
        }

        /// <summary>
        /// Every index in these tests has Initialized(true) called before use, including indexes
        /// opened from a file.
        /// </summary>
        internal static Index NewIndex(IIndexObserver observer = null)
        {
            Index index = new Index(observer);
            index.Initialized(true);
            return index;
        }

        internal static string[] Names(DocumentCollection results)
        {
            // Backslashes become slashes so that Path.GetFileName splits on either separator. For
            // example, a result "...\Sub\c.cs" gives "c.cs". Sorting lets the tests compare
            // against fixed arrays.
            return Enumerable.Range(0, results.Count).Select(i => Path.GetFileName(results[i].Replace('\\', '/'))).OrderBy(n => n).ToArray();
        }

        private static string[] Find(Index index, string phrase, bool caseSensitive = false, bool wholeWords = false, string masks = "*")
        {
            // The default mask "*" lets every file through, so only the phrase and the two flags
            // narrow the result.
            return Names(index.Execute(Query.New(phrase, caseSensitive, wholeWords, new StringFilter(masks))));
        }

        private Index NewIndexOfFolder()
        {
            Index index = NewIndex();
            index.Add(_files.Folder);
            return index;
        }

        [Fact]
        public void AddFolderThenSearchFindsTheFilesHoldingThePhrase()
        {
            using (Index index = NewIndexOfFolder())
            {
                // Three documents means Add also walked into Sub. Modified stays true until the
                // index is saved.
                Assert.Equal(3, index.DocumentsCount);
                Assert.True(index.Modified);
                // By default the search ignores case, so "alpha" matches both "Alpha" in a.cs and
                // "alpha" in b.txt.
                Assert.Equal(new[] { "a.cs", "b.txt" }, Find(index, "alpha"));
                // The phrase must appear as one run of text. In b.txt "gamma" is the last word, so
                // only c.cs has "Gamma delta".
                Assert.Equal(new[] { "c.cs" }, Find(index, "gamma delta"));
                Assert.Empty(Find(index, "missing"));
                // An empty phrase matches every file that passes the mask, here both .cs files.
                Assert.Equal(new[] { "a.cs", "c.cs" }, Find(index, "", masks: "*.cs"));
                // "gamma" is in both b.txt and c.cs, but the *.txt mask keeps only b.txt.
                Assert.Equal(new[] { "b.txt" }, Find(index, "gamma", masks: "*.txt"));
            }
        }

        [Fact]
        public void CaseWholeWordsAndPartsOfWordsNarrowTheMatch()
        {
            using (Index index = NewIndexOfFolder())
            {
                Assert.Equal(new[] { "a.cs" }, Find(index, "Alpha", caseSensitive: true));
                // "count" is only part of "counter", so whole-word matching finds nothing.
                Assert.Empty(Find(index, "count", wholeWords: true));
                Assert.Equal(new[] { "a.cs" }, Find(index, "counter", wholeWords: true));
                // A phrase inside a word, at a word's end and start, and across two words.
                Assert.Equal(new[] { "a.cs" }, Find(index, "ount"));
                // "pha" ends both "Alpha" and "alpha".
                Assert.Equal(new[] { "a.cs", "b.txt" }, Find(index, "pha"));
                // "gam" starts "gamma" in b.txt and "Gamma" in c.cs.
                Assert.Equal(new[] { "b.txt", "c.cs" }, Find(index, "gam"));
                // "pha bet" spans the end of "alpha" and the start of "beta" in b.txt.
                Assert.Equal(new[] { "b.txt" }, Find(index, "pha bet"));
                // No file has "alpha" directly before "gamma", because b.txt has "beta" between
                // them.
                Assert.Empty(Find(index, "pha gam"));
            }
        }

        [Fact]
        public void SearchesCombineByAndOrAndNotAndMarkOnlyTheirOwnHits()
        {
            using (Index index = NewIndexOfFolder())
            {
                StringFilter all = new StringFilter("*");
                Query alpha = Query.New("alpha", false, false, all);
                index.Execute(alpha);
                // Query.New with an earlier query combines the new phrase with that query's result
                // set. Here {a.cs, b.txt} And {b.txt, c.cs} gives {b.txt}.
                Query and = Query.New(alpha, SetCombineMode.And, "gamma", false, false, all);
                Assert.Equal(new[] { "b.txt" }, Names(index.Execute(and)));
                // Or takes the union, so alpha's {a.cs, b.txt} plus delta's {c.cs} gives all three
                // files.
                Assert.Equal(new[] { "a.cs", "b.txt", "c.cs" }, Names(index.Execute(Query.New(alpha, SetCombineMode.Or, "delta", false, false, all))));
                Query andNot = Query.New(alpha, SetCombineMode.AndNot, "beta", false, false, all);
                // AndNot takes beta's {b.txt} away from alpha's set, which leaves a.cs.
                Assert.Equal(new[] { "a.cs" }, Names(index.Execute(andNot)));
                // With no earlier query to combine with, Query.New returns null.
                Assert.Null(Query.New(null, SetCombineMode.And, "beta", false, false, all));

                // With a text argument, Execute returns hit positions in that text instead of
                // documents. Row 1 is "alpha and gamma, Alpha", which gives alpha at column 0,
                // gamma at 10 and Alpha at 17, each 5 long. Row 0, "x", has no hits.
                SearchResult[] hits = index.Execute(and, "x\nalpha and gamma, Alpha");
                Assert.Equal(new[] { (1, 0, 5), (1, 10, 5), (1, 17, 5) }, hits.Select(h => (h.Row, h.Column, h.Length)));
                // The AndNot query marks only its alpha hit, not the excluded "beta" at column 6.
                Assert.Equal(new[] { (0, 0, 5) }, index.Execute(andNot, "alpha beta").Select(h => (h.Row, h.Column, h.Length)));
            }
        }

        [Fact]
        public void SavedIndexOpensAndSearchesAgain()
        {
            string fileName = Path.Combine(_files.Folder, "saved.idx");
            using (Index index = NewIndexOfFolder())
            {
                // SaveAs clears Modified and makes the given path the index's FileName.
                index.SaveAs(fileName);
                Assert.False(index.Modified);
                Assert.Equal(fileName, index.FileName);
            }

            // The constructor that takes a file name opens the saved index.
            using (Index index = new Index(fileName))
            {
                index.Initialized(true);
                Assert.Equal(3, index.DocumentsCount);
                Assert.Equal(new[] { "a.cs", "b.txt" }, Find(index, "alpha"));
                // Seeds holds the added folder in lower case.
                Assert.Equal(new[] { _files.Folder.ToLower() }, index.Seeds);
                // A file added after reopening, followed by Save, is written back to the same
                // file, as the third open shows.
                index.Add(_files.Write("new.txt", "epsilon"));
                index.Save();
            }

            using (Index index = new Index(fileName))
            {
                index.Initialized(true);
                Assert.Equal(new[] { "new.txt" }, Find(index, "epsilon"));
            }
        }

        [Fact]
        public void UpdateFollowsChangedDeletedAndNewFiles()
        {
            using (Index index = NewIndexOfFolder())
            {
                // The three changes are a changed file, a deleted file and a new file in Sub.
                // Update must follow all three, and the count stays 3 (a.cs, c.cs, d.cs).
                _files.Write("a.cs", "class Omega { }\n");
                File.Delete(Path.Combine(_files.Folder, "b.txt"));
                _files.Write("Sub/d.cs", "delta again\n");

                index.Update();

                Assert.Equal(3, index.DocumentsCount);
                Assert.Equal(new[] { "a.cs" }, Find(index, "omega"));
                Assert.Empty(Find(index, "alpha"));
                Assert.Equal(new[] { "c.cs", "d.cs" }, Find(index, "delta"));
            }
        }

        [Fact]
        public void UpdateOfAddedFilesMovesItsProgressOnlyForward()
        {
            // Each of the 30 files is added by its own path, not through a folder.
            string[] files = Enumerable.Range(0, 30).Select(i => _files.Write("many/f" + i + ".txt", "word" + i)).ToArray();
            StepsObserver observer = new StepsObserver();
            using (Index index = NewIndex(observer))
            {
                index.Add(files);
                // The Add steps are cleared, so only the steps that Update reports are checked.
                observer.Steps.Clear();
                index.Update();
                // A step of 3000 must be among Update's reports, and the next assertion requires
                // the reported values never to decrease.
                Assert.Contains(3000, observer.Steps);
                Assert.Equal(observer.Steps.OrderBy(step => step), observer.Steps);
            }
        }

        /// <summary>
        /// Records every step index it is shown. It always answers true and never asks to
        /// interrupt, so the job runs to the end.
        /// </summary>
        private class StepsObserver : IIndexObserver
        {
            public List<int> Steps = new List<int>();
            public void DocumentCountChanged(int documentCount) { }
            public void FoundDocumentCountChanged(int documentCount) { }
            public void OpenProgress(string message, int count) { }
            public bool ShowProgress(int index) { Steps.Add(index); return true; }
            public void ShowMessage(string message) { }
            public void CloseProgress() { }
            public bool InterruptRequested() { return false; }
        }

        [Fact]
        public void RebuildIndexesTheSeedsAnew()
        {
            using (Index index = NewIndexOfFolder())
            {
                File.Delete(Path.Combine(_files.Folder, "a.cs"));
                // Rebuild indexes the seed folder again from scratch, so the deleted a.cs is gone:
                // two documents are left, and alpha is found only in b.txt.
                index.Rebuild();
                Assert.Equal(2, index.DocumentsCount);
                Assert.Equal(new[] { "b.txt" }, Find(index, "alpha"));
            }
        }

        [Fact]
        public void HiddenFoldersAndBinaryContentsAreNotSearched()
        {
            _files.Write(".hidden/secret.cs", "alpha");
            // data.bin holds the letters "alpha" after three control bytes.
            File.WriteAllBytes(Path.Combine(_files.Folder, "data.bin"), new byte[] { 1, 2, 3, (byte)'a', (byte)'l', (byte)'p', (byte)'h', (byte)'a' });
            using (Index index = NewIndexOfFolder())
            {
                // Four documents (a.cs, b.txt, c.cs, data.bin) means the file under .hidden was
                // not indexed.
                Assert.Equal(4, index.DocumentsCount);
                // Neither the hidden file nor the binary file is found by content.
                Assert.Equal(new[] { "a.cs", "b.txt" }, Find(index, "alpha"));
                // The binary file is still listed by name when the phrase is empty.
                Assert.Equal(new[] { "data.bin" }, Find(index, "", masks: "*.bin"));
            }
        }

        [Fact]
        public void CancelledAddStopsTheJob()
        {
            for (int i = 0; i < 30; i++)
                _files.Write("many/f" + i + ".txt", "word" + i);
            // This observer refuses every step and asks to interrupt, so Add throws
            // OperationCanceledException instead of finishing.
            using (Index index = NewIndex(new CancellingObserver()))
                Assert.Throws<OperationCanceledException>(() => index.Add(_files.Folder));
        }

        private class CancellingObserver : IIndexObserver
        {
            public void DocumentCountChanged(int documentCount) { }
            public void FoundDocumentCountChanged(int documentCount) { }
            public void OpenProgress(string message, int count) { }
            public bool ShowProgress(int index) { return false; }
            public void ShowMessage(string message) { }
            public void CloseProgress() { }
            public bool InterruptRequested() { return true; }
        }

        [Fact]
        public void MountedZipsAreSearchedBesideTheOtherSeeds()
        {
            // The zip holds a .cs entry and a .docx entry, and the .docx text is searchable only
            // through the Word filter.
            string zip = _files.WriteZip("lib.zip", "lib/Zipped.cs", "zipword here\n", "doc/inner.docx", Files.Docx("zipped revenue"));
            using (Index index = NewIndexOfFolder())
            {
                // Mount returns true, and Mounts then lists the zip path in lower case.
                Assert.True(index.Mount(new[] { zip }));
                Assert.Equal(new[] { zip.ToLower() }, index.Mounts);

                DocumentCollection results = index.Execute(Query.New("zipword", false, false, new StringFilter("*.cs")));
                // The zipped entry's document name, in lower case, is "a:\lib\zipped.cs" and not a
                // path inside the temporary folder.
                Assert.Equal(new[] { @"a:\lib\zipped.cs" }, Enumerable.Range(0, results.Count).Select(i => results[i].ToLower()));
                // CreateTextReader reads the entry's text out of the zip.
                using (TextReader reader = index.CreateTextReader(results.First()))
                    Assert.Equal("zipword here\n", reader.ReadToEnd());
                // The folder seeds are still searched beside the mount.
                Assert.Equal(new[] { "a.cs", "b.txt" }, Find(index, "alpha"));
                // The .docx inside the zip is matched through its text, as a whole word and
                // ignoring case.
                Assert.Equal(new[] { "inner.docx" }, Find(index, "Revenue", wholeWords: true));
            }
        }

        [Fact]
        public void AZipNamedWithCapitalsMountsWithItsDotNamedEntries()
        {
            // The entries are a dot-named file, a file in a dot-named folder and a plain file.
            string zip = _files.WriteZip("Lib.zip", ".editorconfig", "zipword", "src/.gen/x.cs", "zipword", "src/y.cs", "zipword");
            using (Index index = NewIndex())
            {
                Assert.True(index.Mount(new[] { zip }));
                // All three entries are found, unlike the .hidden folder on disk, which is
                // skipped.
                Assert.Equal(new[] { ".editorconfig", "x.cs", "y.cs" }, Find(index, "zipword"));
            }
        }

        [Fact]
        public void DocxTabsAndBreaksSeparateWordsAndABrokenDocxIsIndexedByNameAndClosed()
        {
            // The paragraph strings close and reopen runs to put in a tab, a break and a text box
            // with its own paragraph.
            File.WriteAllBytes(Path.Combine(_files.Folder, "sheet.docx"), Files.Docx("Net</w:t><w:tab/><w:t>profit</w:t><w:br/><w:t>margin",
                "Box</w:t><w:pict><w:txbxContent><w:p><w:r><w:t>inner</w:t></w:r></w:p></w:txbxContent></w:pict><w:t>"));
            // broken.docx is plain text, not a zip, so the Word filter cannot read it.
            string broken = _files.Write("broken.docx", "no zip at all");
            using (Index index = NewIndexOfFolder())
            {
                DocumentCollection results = index.Execute(Query.New("profit", false, true, new StringFilter("*")));
                Assert.Equal(new[] { "sheet.docx" }, Names(results));
                using (TextReader reader = index.CreateTextReader(results.First()))
                    Assert.Equal("Net\tprofit\nmargin\nBox\ninner", reader.ReadToEnd());
                // The broken .docx is still indexed by name.
                Assert.Equal(new[] { "broken.docx", "sheet.docx" }, Find(index, "", masks: "*.docx"));
                // Opening with FileShare.None throws if the index still holds a handle on the
                // broken file.
                File.Open(broken, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            }
        }

        [Fact]
        public void DocxTextIsIndexedThroughItsFilterAndTravelsInTheIndexFile()
        {
            string docx = Path.Combine(_files.Folder, "report.docx");
            File.WriteAllBytes(docx, Files.Docx("Quarterly revenue", "Second part"));
            string fileName = Path.Combine(_files.Folder, "saved.idx");
            using (Index index = NewIndexOfFolder())
            {
                Assert.Equal(new[] { "report.docx" }, Find(index, "revenue"));
                index.SaveAs(fileName);
            }

            // The search reads the copy the index keeps, not the file as it is now.
            File.WriteAllBytes(docx, Files.Docx("Other words"));
            using (Index index = new Index(fileName))
            {
                index.Initialized(true);
                // The search is case-sensitive and whole-word and still finds the phrase, although
                // the file on disk now holds only "Other words".
                DocumentCollection results = index.Execute(Query.New("Quarterly revenue", true, true, new StringFilter("*.docx")));
                Assert.Equal(new[] { "report.docx" }, Names(results));
                using (TextReader reader = index.CreateTextReader(results.First()))
                    Assert.Equal("Quarterly revenue\nSecond part", reader.ReadToEnd());
            }
        }
    }
}
