using System;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers;
using Lucene.Net.Store;
using Explorer.Engine;
using Explorer.Model;
using Indexer.Engine.Parsers;
using Indexer.Gui;

namespace Indexer.Engine
{
    /// <summary>
    /// Owns the store, the file system Reader, a lazily opened Lucene reader or writer, and the
    /// cached document collection; Dispose and the finalizer both end in Close, which releases the
    /// store and detaches the file system.
    /// </summary>
    public class Index: IDisposable
    {
        /// <summary>
        /// Exposes the Reader used for every file access; its FileSystem is assigned by
        /// MountFileSystem, either the native file system or a read-only mount tree built from zip
        /// archives.
        /// </summary>
        public Reader IO
        {
            get { return _io; }
        }

        /// <summary>
        /// Stores the recommended analyzer version so CreateAnalyzer picks
        /// ReducingSourceCodeAnalyzerV2 for a new index; Modified is reset afterwards because the
        /// config write sets it, and a freshly created empty index should not count as having
        /// unsaved changes.
        /// </summary>
        private void InitializeEmptyIndex()
        {
            WriteConfigString("Index/Analyzer.Version", RecommendedAnalyzerVersion);
            Modified = false;
        }

        /// <summary>
        /// Holds the index files and index.ini; every Lucene reader, writer, settings access and
        /// cached-content file goes through this store.
        /// </summary>
        private IndexStore _store = new IndexStore();
        private Reader _io = new Reader();
        /// <summary>
        /// Saves the message that was showing before each OpenMessage, so CloseMessage can restore
        /// it; used for nested messages such as "Sort" and "Optimize".
        /// </summary>
        private Stack<string> _showMessageStack = new Stack<string>();
        /// <summary>
        /// The word metrics and the documents size use -1 as "not known yet"; ValidateWordMetrics
        /// and the DocumentsSize getter fill them on first use and InvalidateDocumentCache resets
        /// the word metrics.
        /// </summary>
        private int _terms = -1;
        private int _termLetters = -1;
        private long _documentsSize = -1;

        /// <summary>
        /// Creates an empty in-memory index; nothing exists on disk until Save or SaveAs, and the
        /// Lucene index itself is created on first Reader access.
        /// </summary>
        public Index()
        {
            InitializeEmptyIndex();
        }

        /// <summary>
        /// Same as the parameterless constructor but with the observer set first, so progress from
        /// later calls reaches it.
        /// </summary>
        public Index(IIndexObserver observer)
        {
            _observer = observer;
            InitializeEmptyIndex();
        }

        /// <summary>
        /// Opens an existing archive; unlike the empty constructors it does not write the analyzer
        /// version, so whatever version the archive stored stays in effect and Update rebuilds if
        /// it is not the recommended one.
        /// </summary>
        public Index(string fileName)
        {
            Open(fileName);
        }

        /// <summary>
        /// Sets the observer before Open so that the ZipProgress used while extracting the archive
        /// already reports to it.
        /// </summary>
        public Index(IIndexObserver observer, string fileName)
        {
            _observer = observer;
            Open(fileName);
        }

        public Worker GetWorker()
        {
            return _store.GetWorker();
        }

        /// <summary>
        /// The path is made absolute so Save writes back to the same file even if the current
        /// directory changes later.
        /// </summary>
        private void Open(string fileName)
        {
            _fileName = Path.GetFullPath(fileName);
            try
            {
                // ZipProgress is created with interrupts enabled, so an observer that stops
                // progress can abort the opening.
                _store.OpenArchive(new ZipProgress(this, true), _fileName);
            }
            catch (Exception ex)
            {
                // On any failure the store is cleared, so no partly extracted index stays behind,
                // and the original exception is rethrown unchanged.
                _store.Clear();
                throw;
            }
        }

        /// <summary>
        /// A null observer is allowed: every progress and message helper then does nothing and
        /// ShowProgress answers true so loops run to completion.
        /// </summary>
        public IIndexObserver Observer
        {
            set { _observer = value; }
            get { return _observer; }
        }

        /// <summary>
        /// With flush true the given count is sent to the observer at once and any pending count is
        /// discarded; with flush false it is only remembered and sent by the next ShowProgress
        /// call, which keeps per-file count updates from flooding the observer while the progress
        /// window is up.
        /// </summary>
        private void DocumentCountChanged(int documentCount, bool flush)
        {
            // The flush branch does not update _documentCount; it sends the argument directly.
            if (flush)
            {
                _sendDocumentCount = false;
                if (_observer != null)
                    _observer.DocumentCountChanged(documentCount);
            }
            else
            {
                _documentCount = documentCount;
                _sendDocumentCount = true;
            }
        }

        /// <summary>
        /// Works like DocumentCountChanged, for the number of documents found by a search;
        /// InternalFind buffers the running count per hit and flushes the final count once.
        /// </summary>
        private void FoundDocumentCountChanged(int documentCount, bool flush)
        {
            if (flush)
            {
                _sendFoundDocumentCount = false;
                if (_observer != null)
                    _observer.FoundDocumentCountChanged(documentCount);
            }
            else
            {
                _foundDocumentCount = documentCount;
                _sendFoundDocumentCount = true;
            }
        }

        /// <summary>
        /// Opening a new progress range drops any buffered counts rather than sending them; the
        /// flags are cleared only when an observer exists.
        /// </summary>
        private void OpenProgress(string message, int count)
        {
            if (_observer != null)
            {
                _observer.OpenProgress(message, count);
                _sendFoundDocumentCount = false;
                _sendDocumentCount = false;
            }
        }

        /// <summary>
        /// Sends buffered found and document counts before reporting the position, so the observer
        /// sees counts that match the step; the observer's answer is returned to the progress
        /// classes, which pass it on as the step result.
        /// </summary>
        private bool ShowProgress(int index)
        {
            if (_observer != null)
            {
                if (_sendFoundDocumentCount)
                {
                    _sendFoundDocumentCount = false;
                    _observer.FoundDocumentCountChanged(_foundDocumentCount);
                }

                if (_sendDocumentCount)
                {
                    _sendDocumentCount = false;
                    _observer.DocumentCountChanged(_documentCount);
                }

                return _observer.ShowProgress(index);
            }
            else
                return true;
        }

        /// <summary>
        /// Without an observer no interrupt can be requested, so ProgressAdapter.Aborted and
        /// Updater.Step never see a cancel.
        /// </summary>
        private bool InterruptRequested()
        {
            return _observer != null
                    && _observer.InterruptRequested();
        }

        /// <summary>
        /// Clears the current message before closing, so a stale message does not stay visible
        /// after the progress ends.
        /// </summary>
        private void CloseProgress()
        {
            ShowMessage(null);
            if (_observer != null)
                _observer.CloseProgress();
        }

        /// <summary>
        /// _lastShowMessage is only updated when an observer exists, so without one OpenMessage
        /// pushes whatever value was last recorded.
        /// </summary>
        private void ShowMessage(string message)
        {
            if (_observer != null)
            {
                _lastShowMessage = message;
                _observer.ShowMessage(message);
            }
        }

        /// <summary>
        /// Must be paired with CloseMessage; ApplySort and DebugInfoStream use the pair around
        /// sorting and segment merging.
        /// </summary>
        private void OpenMessage(string message)
        {
            _showMessageStack.Push(_lastShowMessage);
            ShowMessage(message);
        }

        /// <summary>
        /// Restores the message saved by the matching OpenMessage; Stack.Pop throws
        /// InvalidOperationException if called without one.
        /// </summary>
        private void CloseMessage()
        {
            ShowMessage(_showMessageStack.Pop());
        }

        public string FileName
        {
            get { return _fileName; }
        }

        /// <summary>
        /// Opens a fresh Settings object on each call, so every read sees the current index.ini;
        /// any failure, such as a missing settings file, is reported as null, the same as an absent
        /// key.
        /// </summary>
        private string ReadConfigString(string key)
        {
            try
            {
                using (ISettingsReader settings = new Settings(_store, _settingsFile))
                    return settings.ReadString(key, null);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false with value 0 when the key is missing, empty or not an integer; callers
        /// such as ValidateWordMetrics fall back to recomputing.
        /// </summary>
        private bool ReadConfigValue(string key, out int value)
        {
            string stringValue = ReadConfigString(key);
            if (!string.IsNullOrEmpty(stringValue)
                && int.TryParse(stringValue, out value))
                return true;

            value = 0;
            return false;
        }

        /// <summary>
        /// Long variant, used for the documents size and the last cache id, which is a uint and
        /// therefore needs the wider type.
        /// </summary>
        private bool ReadConfigValue(string key, out long value)
        {
            string stringValue = ReadConfigString(key);
            if (!string.IsNullOrEmpty(stringValue)
                && long.TryParse(stringValue, out value))
                return true;

            value = 0;
            return false;
        }

        private void WriteConfigValue(string key, int value)
        {
            WriteConfigString(key, value.ToString());
        }

        private void WriteConfigValue(string key, long value)
        {
            WriteConfigString(key, value.ToString());
        }

        /// <summary>
        /// A null or empty value deletes the key and always marks the index modified; a non-empty
        /// value is written only when it differs from the stored text, so rewriting an unchanged
        /// setting leaves Modified as it was.
        /// </summary>
        private void WriteConfigString(string key, string value)
        {
            using (ISettingsWriter settings = new Settings(_store, _settingsFile))
            {
                if (string.IsNullOrEmpty(value))
                {
                    settings.Delete(key);
                    Modified = true;
                }
                else
                {
                    // Compares against a fresh read of the same key, for example writing "3" when
                    // "3" is stored does nothing.
                    if (ReadConfigString(key) != value)
                    {
                        settings.WriteString(key, value);
                        Modified = true;
                    }
                }
            }
        }

        /// <summary>
        /// Seeds are the root paths walked by Update and Rebuild, stored as one semicolon-separated
        /// string; for example "c:\src;a:\" yields two entries, and a missing key yields an empty
        /// array.
        /// </summary>
        public string[] Seeds
        {
            get
            {
                string value = ReadConfigString("Index/Seeds");
                if (string.IsNullOrEmpty(value))
                    return new string[] { };

                // Splitting keeps empty entries, so a value with a doubled separator would produce
                // an empty seed string.
                return value.Split(new char[] { ';' });
            }
        }

        /// <summary>
        /// Mounts are zip archive paths, stored the same way as seeds; when any exist
        /// MountFileSystem serves files from them instead of the native file system.
        /// </summary>
        public string[] Mounts
        {
            get
            {
                string value = ReadConfigString("Index/Mounts");
                if (string.IsNullOrEmpty(value))
                    return new string[] { };

                return value.Split(new char[] { ';' });
            }
        }

        public long Size
        {
            get
            {
                return _store.Size;
            }
        }

        /// <summary>
        /// Returns the newest modification time among the store's files; with two files changed at
        /// 10:00 and 11:00 the result is 11:00.
        /// </summary>
        public System.DateTime LastWriteTime
        {
            get
            {
                bool firstMax = true;
                DateTime result = new DateTime();
                foreach (string item in _store.List())
                {
                    DateTime time = IndexStore.FileModifiedToDateTime(_store.FileModified(item));
                    if (firstMax)
                    {
                        result = time;
                        firstMax = false;
                    }
                    else if (time > result)
                        result = time;
                }

                // With no files in the store the time of the store folder itself is used instead.
                if (firstMax)
                    return new DirectoryInfo(_store.Folder).LastWriteTime;
                else
                    return result;
            }
        }

        /// <summary>
        /// Does nothing once _terms is known; otherwise it first tries the metrics cached in
        /// index.ini when allowed, and only when either value is missing enumerates every term of
        /// the contents field, counting terms and summing their lengths.
        /// </summary>
        private void ValidateWordMetrics(bool useConfigurationIfAvailable)
        {
            if (_terms < 0)
            {
                // Both values must be read successfully; if only the first parses, the count below
                // overwrites both.
                if (useConfigurationIfAvailable
                    && ReadConfigValue("Metrics/Words.Count", out _terms)
                    && ReadConfigValue("Metrics/Words.Size", out _termLetters))
                    return;

                _terms = 0;
                _termLetters = 0;
                foreach (string word in GetWordEnumerator())
                {
                    _terms++;
                    _termLetters += word.Length;
                }
            }
        }

        /// <summary>
        /// Forces a fresh count from the current index rather than trusting the ini, then stores
        /// term count, total letters and documents size; EndUpdate calls it after the caches were
        /// invalidated, so the metrics match the new index.
        /// </summary>
        private void SaveMetrics()
        {
            ValidateWordMetrics(false);
            WriteConfigValue("Metrics/Words.Count", _terms);
            WriteConfigValue("Metrics/Words.Size", _termLetters);
            WriteConfigValue("Metrics/Documents.Size", DocumentsSize);
        }

        /// <summary>
        /// Loads the word metrics and sorts the document collection by path, which loads or writes
        /// the filenames.sort handle order through ApplySort.
        /// </summary>
        public void Prepare()
        {
            ValidateWordMetrics(true);
            Documents.Sorted = true;
        }

        /// <summary>
        /// Passes the notification to the store; with commit the file system is mounted, which is
        /// where _io.FileSystem is assigned apart from Mount.
        /// </summary>
        public void Initialized(bool commit)
        {
            _store.Initialized();
            if (commit)
                MountFileSystem();
        }

        public bool UsesNativeIO
        {
            get { return _usesNativeIO; }
        }

        /// <summary>
        /// With no mounts the native file system is used; otherwise a read-only mount tree is built
        /// with root "a:\" and each zip archive attached under it as "c:\", and "a:\" is added as a
        /// seed so updates walk the mounted contents.
        /// </summary>
        private void MountFileSystem()
        {
            string[] mounts = Mounts;
            if (mounts.Length == 0)
            {
                _io.FileSystem = new NativeFileSystem();
                _usesNativeIO = true;
                return;
            }

            ShowMessage("Read zip");

            try
            {
                // The previous file system is detached first, so if building the mount tree
                // throws, _io has no file system at all rather than a stale one.
                _io.FileSystem = null;

                MountFileSystem mountFileSystem = new MountFileSystem('a');
                try
                {
                    mountFileSystem.Add("a:\\", Explorer.Engine.MountFileSystem.FileSystemAccess.ReadOnly).Clear();
                    foreach (string item in mounts)
                        mountFileSystem["a:\\"].Add(new ZipFileSystem('c', item), "c:\\", Explorer.Engine.MountFileSystem.FileSystemMode.ResolveDown, Explorer.Engine.MountFileSystem.FileSystemAccess.ReadOnly);
                }
                catch (Exception ex)
                {
                    // A partly built mount tree is disposed before the exception propagates, so
                    // archives already attached are released.
                    mountFileSystem.Dispose();
                    throw;
                }

                _io.FileSystem = mountFileSystem;
                _usesNativeIO = false;
                // AddSeed ignores the root if it is already a seed, so remounting does not
                // duplicate it.
                AddSeed("a:\\");
            }
            finally
            {
                // The "Read zip" message is cleared on both success and failure.
                ShowMessage(null);
            }
        }

        public int WordCount
        {
            get
            {
                ValidateWordMetrics(true);
                return _terms;
            }
        }

        public int WordLetters
        {
            get
            {
                ValidateWordMetrics(true);
                return _termLetters;
            }
        }

        public int DocumentsCount
        {
            get { return Documents.Count; }
        }

        /// <summary>
        /// Returns -1 while the size is unknown; the first read loads Metrics/Documents.Size from
        /// the ini, and the setter changes only the in-memory value, which SaveMetrics persists at
        /// the end of an update.
        /// </summary>
        public long DocumentsSize
        {
            get
            {
                // ReadConfigValue sets the out value to 0 on failure, so it is set back to -1 to
                // keep "unknown" distinct from an empty index.
                if (_documentsSize < 0
                    && !ReadConfigValue("Metrics/Documents.Size", out _documentsSize))
                    _documentsSize = -1;

                return _documentsSize;
            }
            protected set { _documentsSize = value; }
        }

        /// <summary>
        /// Highest cache id handed out so far; it is loaded from the ini on first use and every
        /// assignment is written back immediately, which marks the index modified when the value
        /// changes.
        /// </summary>
        private uint LastCachedDocumentId
        {
            get
            {
                if (_cachedDocumentIdSeed == NoCacheId)
                {
                    long result;
                    // Stored through the long overload because a uint does not fit every int
                    // value.
                    if (ReadConfigValue("Index/LastCachedDocumentId", out result))
                        _cachedDocumentIdSeed = (uint)result;
                }
                return _cachedDocumentIdSeed;
            }
            set
            {
                _cachedDocumentIdSeed = value;
                WriteConfigValue("Index/LastCachedDocumentId", _cachedDocumentIdSeed);
            }
        }

        /// <summary>
        /// Ids start at 1 because 0 is NoCacheId; for example with the last id at 5 the call
        /// persists 6 and returns it.
        /// </summary>
        private uint AllocCachedId()
        {
            LastCachedDocumentId++;
            return LastCachedDocumentId;
        }

        /// <summary>
        /// Only the most recently issued id is reclaimed, so ids stay unique: with the last id at
        /// 6, releasing 6 lowers it to 5, while releasing 4 leaves it at 6. The cached ".dat" file
        /// is deleted in both cases.
        /// </summary>
        private void ReleaseCachedId(uint cacheId)
        {
            if (cacheId != NoCacheId)
            {
                if (cacheId == LastCachedDocumentId)
                    LastCachedDocumentId--;

                _store.DeleteFile(GetCachedFileName(cacheId));
            }
        }

        /// <summary>
        /// Seeds are lowercased and compared exactly, so "C:\Src" and "c:\src" count as the same
        /// seed; returns false when already present, true after appending it.
        /// </summary>
        private bool AddSeed(string seedName)
        {
            seedName = seedName.ToLower();
            string[] seeds = Seeds;

            foreach (string item in seeds)
                if (seedName == item)
                    return false;

            // Rejoins the existing entries so the new seed is appended after a single separator,
            // or stands alone when the list was empty.
            string value = string.Join(";", seeds);
            if (string.IsNullOrEmpty(value))
                value = seedName;
            else
                value = value + ";" + seedName;

            WriteConfigString("Index/Seeds", value);
            return true;
        }

        /// <summary>
        /// Same rules as AddSeed for the Mounts list; it only records the archive, and
        /// Mount(string[]) remounts and updates afterwards.
        /// </summary>
        private bool AddMount(string mountName)
        {
            mountName = mountName.ToLower();
            string[] mounts = Mounts;

            foreach (string item in mounts)
                if (mountName == item)
                    return false;

            string value = string.Join(";", mounts);
            if (string.IsNullOrEmpty(value))
                value = mountName;
            else
                value = value + ";" + mountName;

            WriteConfigString("Index/Mounts", value);
            return true;
        }

        /// <summary>
        /// Created lazily and discarded by InvalidateDocumentCache, so after each update the next
        /// access builds a new collection from the current reader.
        /// </summary>
        public DocumentCollection Documents
        {
            get
            {
                if (_documents == null)
                    _documents = new AllDocumentsCollection(this);

                return _documents;
            }
        }

        /// <summary>
        /// Drops the document collection and word metrics so they are rebuilt from the current
        /// index; with invalidatePersistentData the stored path sort order is deleted as well,
        /// because document numbers may have changed and ApplySort would otherwise load a stale
        /// order.
        /// </summary>
        private void InvalidateDocumentCache(bool invalidatePersistentData)
        {
            _documents = null;
            _terms = -1;
            _termLetters = -1;

            if (invalidatePersistentData)
                _store.DeleteFile(_pathSortFile);
        }

        private void Detach()
        {
            Detach(false);
        }

        /// <summary>
        /// Closes the reader and the writer through their setters, which only accept null, and then
        /// invalidates the caches.
        /// </summary>
        private void Detach(bool invalidatePersistentData)
        {
            Reader = null;
            Writer = null;
            InvalidateDocumentCache(invalidatePersistentData);
        }

        /// <summary>
        /// Lucene writes a "segments" file when an index is created, so its absence means no index
        /// exists in the store yet.
        /// </summary>
        private bool IsEmpty
        {
            get { return !_store.FileExists("segments"); }
        }

        /// <summary>
        /// Opens lazily; for a store without an index it first runs an empty update so the writer
        /// creates one, and restores Modified because creating the empty index is bookkeeping, not
        /// a user change.
        /// </summary>
        private IndexReader Reader
        {
            get
            {
                if (_reader == null)
                {
                    if (IsEmpty)
                    {
                        bool wasModified = Modified;
                        BeginUpdate();
                        EndUpdate();
                        Modified = wasModified;
                    }
                    // The update above may already have opened a reader through EndUpdate.
                    if (_reader == null)
                        _reader = IndexReader.Open(_store);
                }
                return _reader;
            }
            // Only null may be assigned; it closes the open reader, which BeginUpdate relies on
            // before opening the writer.
            set
            {
                if (value != null)
                    throw new ArgumentException();

                if (_reader != null)
                {
                    _reader.Close();
                    _reader = null;
                }
            }
        }

        /// <summary>
        /// One DebugInfoStream is shared by every writer created, so Lucene's merge messages turn
        /// into "Optimize" messages.
        /// </summary>
        private StreamWriter InfoStream
        {
            get
            {
                if (_infoStream == null)
                    _infoStream = new DebugInfoStream(this);

                return _infoStream;
            }
        }

        /// <summary>
        /// Created lazily; the text of index.ini is read before the modifier is constructed and
        /// written back afterwards, so whatever the modifier does to the store, the settings file
        /// ends with the same text, or empty text if it could not be read.
        /// </summary>
        private IndexModifier Writer
        {
            get
            {
                if (_writer == null)
                {
                    string settings;
                    try
                    {
                        using (TextReader reader = _store.OpenInputStream(_settingsFile, IndexStore.InputStreamAccessMode.SingleShotSequentialScan).CreateReader())
                            settings = reader.ReadToEnd();
                    }
                    catch (Exception ex)
                    {
                        settings = "";
                    }

                    // The writer creates a new Lucene index only when the store has none yet, and
                    // uses the document-mode analyzer, which may drop duplicate tokens.
                    _writer = new ConfiguredIndexModifier(this, _store, CreateAnalyzer(AnalyzerMode.TokenizeDocument), IsEmpty);

                    // The settings text is rewritten as UTF-16 regardless of how it was stored
                    // before.
                    using (TextWriter writer = new StreamWriter(_store.CreateOutputStream(_settingsFile), Encoding.Unicode))
                        writer.Write(settings);
                }
                return _writer;
            }
            // Only null may be assigned; closing the modifier flushes added and deleted documents
            // to the store.
            set
            {
                if (value != null)
                    throw new ArgumentException();

                if (_writer != null)
                {
                    _writer.Close();
                    _writer = null;
                }
            }
        }

        /// <summary>
        /// Calls nest; only the outermost call closes the reader and opens the writer, and later
        /// calls only raise the depth, so every BeginUpdate needs a matching EndUpdate.
        /// </summary>
        public void BeginUpdate()
        {
            if (_updateCounter == 0)
            {
                Reader = null;
                if (Writer == null)
                    throw new NullReferenceException();
            }
            _updateCounter++;
        }

        /// <summary>
        /// Stops the background file counter at every level. At the outermost level it reports the
        /// document count and optimizes only when something changed, closes the writer, invalidates
        /// caches (also deleting the sort file if modified), saves metrics and re-sorts, which
        /// reopens the reader; inner levels only lower the depth.
        /// </summary>
        public void EndUpdate()
        {
            UpdaterStop();
            if (_updateCounter == 1)
            {
                if (Modified)
                {
                    DocumentCountChanged(Writer.DocCount(), true);
                    Writer.Optimize();
                }
                Writer = null;
                InvalidateDocumentCache(Modified);
                SaveMetrics();
                Prepare();
                _updateCounter = 0;
            }
            else
                _updateCounter--;
        }

        /// <summary>
        /// Chooses the analyzer from the version stored in the ini: "3" gives
        /// ReducingSourceCodeAnalyzerV2, "2" ReducingSourceCodeAnalyzer, "1" SourceCodeAnalyzer and
        /// anything else, including a missing key, OldSourceCodeAnalyzer, so an index is always
        /// searched with the tokenizer it was built with.
        /// </summary>
        private AnalyzerBase CreateAnalyzer(AnalyzerMode mode)
        {
            AnalyzerBase result = null;
            switch(ReadConfigString("Index/Analyzer.Version"))
            {
                case RecommendedAnalyzerVersion:
                    result = new ReducingSourceCodeAnalyzerV2();
                    break;
                case "2":
                    result = new ReducingSourceCodeAnalyzer();
                    break;
                case "1":
                    result = new SourceCodeAnalyzer();
                    break;
                default:
                    result = new OldSourceCodeAnalyzer();
                    break;
            }

            if (result == null)
                throw new NotImplementedException();

            // The mode decides whether document-mode reducing analyzers skip duplicate tokens.
            result.Mode = mode;
            return result;
        }

        /// <summary>
        /// Lucene's Terms(term) starts at the first term not less than the given one, so with
        /// useTermSeek enumeration starts at searchText, while an empty text starts at the first
        /// term of the field.
        /// </summary>
        private Term CreateSearchStartTerm(string field, string searchText, bool useTermSeek)
        {
            if (useTermSeek)
                return new Term(field, searchText);
            else
                return new Term(field, "");
        }

        /// <summary>
        /// Asks the analyzer whether the single character at index would produce a token on its
        /// own; for example the '(' at the end of "foo(" yields no token, so false. Out-of-range
        /// indexes return defaultValue.
        /// </summary>
        private static bool WordPartAt(Analyzer analyzer, string text, int index, bool defaultValue)
        {
            if (index < 0 || index >= text.Length)
                return defaultValue;

            TokenStream stream = analyzer.TokenStream(null, new StringReader(text[index].ToString()));
            try
            {
                return stream.Next() != null;
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Used for whole-word checks in SearchContext matching; underscore counts as part of an
        /// identifier, like in SourceCodeTokenizer.
        /// </summary>
        private static bool IdentifierPartAt(string text, int index, bool defaultValue)
        {
            if (index < 0 || index >= text.Length)
                return defaultValue;

            char ch = text[index];
            return (ch == '_') || Char.IsLetterOrDigit(ch);
        }

        /// <summary>
        /// With a TextStream, AllOccurencies reads the rest of the stream as one text; otherwise it
        /// searches line by line and returns the count of the first line that matches, or 0 at end
        /// of stream. Without a stream it searches Text from StartIndex.
        /// </summary>
        private static int Search(ref SearchContext context)
        {
            if (context.TextStream != null)
            {
                if (context.AllOccurencies)
                {
                    context.Text = context.TextStream.ReadToEnd();
                    return InternalSearch(ref context);
                }

                while ((context.Text = context.TextStream.ReadLine()) != null)
                {
                    context.StartIndex = 0;
                    int count = InternalSearch(ref context);
                    if (count > 0)
                        return count;
                }

                return 0;
            }
            else
                return InternalSearch(ref context);
        }

        /// <summary>
        /// Finds the next match of Phrase in Text from StartIndex, retrying one character later
        /// when a whole-word check fails; with AllOccurencies it records every non-overlapping
        /// match by recursing, and returns the number of offsets added.
        /// </summary>
        private static int InternalSearch(ref SearchContext context)
        {
            // Case-insensitive search uses invariant culture rules, so results do not depend on
            // the current culture.
            StringComparison comparison;
            if (context.CaseSensitive)
                comparison = StringComparison.InvariantCulture;
            else
                comparison = StringComparison.InvariantCultureIgnoreCase;

            int index;
            do
            {
                if (context.StartIndex >= context.Text.Length)
                    return 0;

                index = context.Text.IndexOf(context.Phrase, context.StartIndex, comparison);
                if (index < 0)
                    return 0;

                // A match is rejected only on a side where both the phrase edge and the
                // neighbouring text character are identifier characters; for phrase "count" in
                // "account count" the match at 2 follows 'c' and is rejected, and the next one at
                // 8 follows a space and ends the text, so it is accepted.
                if (context.WholeWords)
                {
                    bool checkedIndex = true;

                    if (Index.IdentifierPartAt(context.Phrase, 0, false)
                        && Index.IdentifierPartAt(context.Text, index - 1, false))
                        checkedIndex = false;

                    if (checkedIndex)
                    {
                        int length = context.Phrase.Length;
                        if (Index.IdentifierPartAt(context.Phrase, length - 1, false)
                            && Index.IdentifierPartAt(context.Text, index + length, false))
                            checkedIndex = false;
                    }

                    if (!checkedIndex)
                    {
                        context.StartIndex = index + 1;
                        continue;
                    }
                }

                break;
            }
            while (true);

            // Offsets are relative to the current Text, which is a single line when called from
            // InternalExecute.
            context.AddOffset(index);
            if (context.AllOccurencies)
            {
                // The next search starts after the whole match, so for phrase "aa" in "aaa" only
                // the match at 0 is recorded.
                context.StartIndex = index + context.Phrase.Length;
                return 1 + Search(ref context);
            }

            return 1;
        }

        /// <summary>
        /// Returns highlight positions of a query's phrases inside one text, or null when the query
        /// is null or nothing matches.
        /// </summary>
        public SearchResult[] Execute(Query query, string text)
        {
            SearchResults searchResults = InternalExecute(query, text);
            if (searchResults == null)
                return null;

            return searchResults.ToArray();
        }

        /// <summary>
        /// Dispatches on the concrete query type; any other Query subclass raises
        /// NotImplementedException.
        /// </summary>
        private SearchResults InternalExecute(Query query, string text)
        {
            if (query == null)
                return null;

            if (query is SimpleQuery)
                return InternalExecute((SimpleQuery)query, text);

            if (query is CombinedQuery)
                return InternalExecute((CombinedQuery)query, text);

            throw new NotImplementedException();
        }

        /// <summary>
        /// Collects the results of each side that adds to the result set (for AndNot only the left
        /// side), then sorts them by row and column and merges overlapping spans on the same row.
        /// </summary>
        private SearchResults InternalExecute(CombinedQuery query, string text)
        {
            SearchResults leftList = null;
            if (query.LeftAddsToResultSet)
                leftList = InternalExecute(query.Left, text);

            if (query.RightAddsToResultSet)
            {
                SearchResults rightList = InternalExecute(query.Right, text);
                if (rightList != null)
                {
                    if (leftList == null)
                        leftList = rightList;
                    else
                    {
                        leftList.AddRange(rightList);
                        leftList.Sort();

                        int index = 0;
                        while (index < leftList.Count - 1)
                        {
                            SearchResult left = leftList[index];
                            SearchResult right = leftList[index + 1];
                            if (left.Row == right.Row)
                            {
                                int leftBegin = left.Column;
                                int leftEnd = leftBegin + left.Length;
                                int rightBegin = right.Column;
                                int rightEnd = rightBegin + right.Length;

                                // Spans merge only when they overlap; for (row 2, column 4, length
                                // 5) and (row 2, column 7, length 6) the result is column 4 with
                                // length 9, while spans that merely touch stay separate.
                                if (rightBegin < leftEnd)
                                {
                                    int end = leftEnd;
                                    if (rightEnd > end)
                                        end = rightEnd;
                                    left.Length = end - leftBegin;
                                    leftList[index] = left;
                                    leftList.RemoveAt(index + 1);
                                    // The index is not advanced after a merge, so the widened span
                                    // is compared with the following one too.
                                    continue;
                                }
                            }
                            index++;
                        }
                    }
                }
            }

            return leftList;
        }

        /// <summary>
        /// Splits the text into lines with StringReader, so "\n", "\r" and "\r\n" all end a line;
        /// each match becomes a SearchResult with the zero-based line number, its column and the
        /// phrase length. Returns null for an empty phrase or no matches.
        /// </summary>
        private SearchResults InternalExecute(SimpleQuery query, string text)
        {
            SearchResults result = null;
            if (!string.IsNullOrEmpty(query.Phrase))
            {
                TextReader reader = new StringReader(text);
                try
                {
                    int count = 0;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        SearchContext context = new SearchContext();
                        context.Text = line;
                        context.Phrase = query.Phrase;
                        context.CaseSensitive = query.CaseSensitive;
                        context.WholeWords = query.WholeWords;
                        context.AllOccurencies = true;
                        context.StartIndex = 0;

                        int lineCount = Search(ref context);
                        if (lineCount > 0)
                        {
                            if (result == null)
                                result = new SearchResults();

                            // Uses the phrase length for every hit, also for case-insensitive
                            // matches.
                            for (int lineIndex = 0; lineIndex < lineCount; lineIndex++)
                                result.Add(new SearchResult(count, context.Offsets[lineIndex], query.Phrase.Length));
                        }

                        count++;
                    }
                }
                finally
                {
                    reader.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the query against all documents; results are cached on the query objects, so
        /// running the same query again returns the stored collection.
        /// </summary>
        public DocumentCollection Execute(Query query)
        {
            return Execute(query, Documents);
        }

        /// <summary>
        /// Runs a query restricted to selection and stores the result on the query; a null query
        /// gives an empty collection.
        /// </summary>
        private DocumentCollection Execute(Query query, DocumentCollection selection)
        {
            if (query == null)
                return new CustomCollection();

            if (query.Results != null)
                return query.Results;

            if (query is SimpleQuery)
            {
                SimpleQuery simpleQuery = (SimpleQuery)query;
                simpleQuery.Results = InternalFind(simpleQuery.Phrase, simpleQuery.CaseSensitive, simpleQuery.WholeWords, simpleQuery.FileFilter, selection);
                return simpleQuery.Results;
            }

            if (query is CombinedQuery)
            {
                CombinedQuery combinedQuery = (CombinedQuery)query;
                if (combinedQuery.Left == null || combinedQuery.Right == null)
                    throw new ArgumentException();

                // The left side must already have results, so combined queries are executed after
                // their left query has been run.
                if (combinedQuery.Left.Results == null)
                    throw new ArgumentNullException();

                // The right side is evaluated only within the left results for And and AndNot,
                // which narrows the content scan; for Or and None it uses the full selection.
                if (combinedQuery.Right.Results == null)
                    switch (combinedQuery.CombineMode)
                    {
                        case SetCombineMode.And:
                        case SetCombineMode.AndNot:
                            Execute(combinedQuery.Right, combinedQuery.Left.Results);
                            break;
                        default:
                            Execute(combinedQuery.Right, selection);
                            break;
                    }

                switch (combinedQuery.CombineMode)
                {
                    case SetCombineMode.None:
                        combinedQuery.Results = combinedQuery.Right.Results;
                        break;

                    // AND operator keeps the documents from Left which are also in Right
                    case SetCombineMode.And:
                        {
                            // Built against Documents so the result comes out in the sorted path
                            // order; an empty left side yields an empty collection without
                            // scanning the right side.
                            CustomCollection newCollection = new CustomCollection(Documents);
                            if (combinedQuery.Left.Results.Count == 0)
                                combinedQuery.Results = newCollection;
                            else
                            {
                                // Contains is checked on the right results for each left handle;
                                // for a CustomCollection that is a linear search through its
                                // handle list.
                                newCollection.BeginUpdate();

                                foreach (int item in combinedQuery.Left.Results)
                                    if (combinedQuery.Right.Results.Contains(item))
                                        newCollection.Add(item);

                                newCollection.EndUpdate();
                                combinedQuery.Results = newCollection;
                            }
                        }
                        break;

                    // AND NOT operator keeps the documents from Left which are not in Right
                    case SetCombineMode.AndNot:
                        {
                            CustomCollection newCollection = new CustomCollection(Documents);
                            if (combinedQuery.Left.Results.Count == 0)
                                combinedQuery.Results = newCollection;
                            else
                            {
                                newCollection.BeginUpdate();

                                foreach (int item in combinedQuery.Left.Results)
                                    if (!combinedQuery.Right.Results.Contains(item))
                                        newCollection.Add(item);

                                newCollection.EndUpdate();
                                combinedQuery.Results = newCollection;
                            }
                        }
                        break;

                    // OR operator keeps the documents from Right or Left
                    case SetCombineMode.Or:
                        // With an empty left side the right results are reused as they are instead
                        // of copied.
                        if (combinedQuery.Left.Results.Count == 0)
                            combinedQuery.Results = combinedQuery.Right.Results;
                        else
                        {
                            CustomCollection newCollection = new CustomCollection(Documents);
                            newCollection.BeginUpdate();

                            foreach (int item in combinedQuery.Left.Results)
                                newCollection.Add(item);

                            // Or skips handles already marked by the left side, so documents in
                            // both appear once.
                            foreach (int item in combinedQuery.Right.Results)
                                newCollection.Or(item);

                            newCollection.EndUpdate();
                            combinedQuery.Results = newCollection;
                        }
                        break;

                    default:
                        throw new NotImplementedException();
                }
                return query.Results;
            }

            throw new NotImplementedException();
        }

        private IEnumerable<string> GetWordEnumerator()
        {
            return GetWordEnumerator("");
        }

        private IEnumerable<string> GetWordEnumerator(string start)
        {
            return GetWordEnumerator(start, false);
        }

        private IEnumerable<string> GetWordEnumerator(string start, bool useTermSeek)
        {
            // Enumerates terms of the contents field; without term seek it starts at the first
            // term of the field and only filters by length.
            return new TermEnumerator(this, DocumentFields.Contents, start, useTermSeek);
        }

        /// <summary>
        /// Yields the numbers of the documents that contain exactly this term, in ascending order.
        /// </summary>
        private IEnumerable<int> GetDocumentEnumerator(string start)
        {
            return new TermDocsEnumerator(this, DocumentFields.Contents, start);
        }

        /// <summary>
        /// Cached copies are named by the hexadecimal id, for example id 26 gives "1A.dat".
        /// </summary>
        private string GetCachedFileName(uint id)
        {
            return id.ToString("X") + ".dat";
        }

        /// <summary>
        /// Returns a reader over the indexed text of a document: the cached copy when one exists,
        /// the original file when contents were indexed directly, and null otherwise.
        /// </summary>
        public TextReader CreateTextReader(int handle)
        {
            return OpenIndexedContent(handle, Documents.GetPath(handle));
        }

        private TextReader OpenIndexedContent(string fileName, uint cacheId)
        {
            // Without a cache id the original file is read through the current file system.
            if (cacheId == NoCacheId)
                return _io.CreateTextReader(fileName);
            else
                return _store.OpenInputStream(GetCachedFileName(cacheId), IndexStore.InputStreamAccessMode.MultipleSequentialScan).CreateReader();
        }

        private TextReader OpenIndexedContent(int handle, string fileName)
        {
            DocumentKind kind = Documents.GetKind(handle);
            // Kinds are compared exactly, so a document whose file has gone missing carries the
            // Deleted flag and gets null here, as do binary documents.
            if (kind == DocumentKind.Indexed)
                return OpenIndexedContent(fileName, NoCacheId);

            if (kind == (DocumentKind.Indexed | DocumentKind.Cached))
            {
                DocumentFlags flags = Documents.GetFlags(handle);
                return OpenIndexedContent(fileName, flags.CacheId);
            }
            
            return null;
        }

        /// <summary>
        /// Cached copies are written as UTF-8 with the encoder's preamble, which CreateDocument
        /// takes into account when checking whether anything was written.
        /// </summary>
        private TextWriter CreateIndexedContent(uint cacheId)
        {
            return new StreamWriter(_store.CreateOutputStream(GetCachedFileName(cacheId)), Encoding.UTF8);
        }

        /// <summary>
        /// Builds query syntax for one or more tokens: a quoted phrase when phrases are supported
        /// or there is a single word, otherwise an AND of quoted words, for example "foo bar"
        /// becomes ("foo" AND "bar").
        /// </summary>
        private static string BuildPhrase(string phrase, bool phrasesSupported)
        {
            if (phrasesSupported)
                return "\"" + phrase + "\"";
            
            bool single = !phrase.Contains(" ");
            if (single)
                return "\"" + phrase + "\"";

            return "(\"" + phrase.Replace(" ", "\" AND \"") + "\")";
        }

        /// <summary>
        /// Finds documents in selection that pass the file name filter and contain the phrase: it
        /// tokenizes the phrase, chooses between a plain Lucene query and term scans for partial
        /// words, and then checks each candidate, reading the contents when the index alone cannot
        /// decide.
        /// </summary>
        private DocumentCollection InternalFind(string phrase, bool caseSensitive, bool wholeWords, StringFilter fileNameFilter, DocumentCollection selection)
        {
            SearchProgress progress = new SearchProgress(this, true);
            try
            {
                // An empty phrase with a filter that accepts every name returns the whole sorted
                // collection directly.
                if (string.IsNullOrEmpty(phrase) && fileNameFilter.AcceptsAll())
                {
                    Documents.Sorted = true;
                    return Documents;
                }

                // Progress is split into slices weighted 10 for the Lucene search and 200 for
                // loading documents, plus 100 added later for term scans.
                SingleProgress enumerateTokens = progress.Add(10);
                SingleProgress loadingDocuments = progress.Add(200);

                // The query-mode analyzer never skips duplicate tokens, so the token list keeps
                // the phrase's word order.
                AnalyzerBase queryAnalyzer = CreateAnalyzer(AnalyzerMode.TokenizeQuery);
                string tokens = "";
                TokenStream queryStream = queryAnalyzer.TokenStream(DocumentFields.Contents, new StringReader(phrase));
                Token token;
                while ((token = queryStream.Next()) != null)
                {
                    string termText = token.TermText();
                    if (!string.IsNullOrEmpty(tokens))
                        tokens += " ";
                    tokens += termText;
                }
                // A quick search is a phrase that is already a single token apart from case, for
                // example "Parser" gives "parser"; "parse(" gives "parse", which differs, so it is
                // not quick.
                bool quickSearch = string.Compare(phrase, tokens, true) == 0 && !tokens.Contains(" ");

                DocumentCollection hits = null;
                FilterCollection filter = null;

                // A phrase with no tokens, such as pure punctuation, makes every document a
                // candidate, and the content check below decides.
                if (string.IsNullOrEmpty(tokens))
                {
                    hits = this.Documents;
                    progress.Skip(enumerateTokens);
                }
                else
                {
                    // Reducing analyzers drop duplicate tokens in documents, which breaks token
                    // positions, so they report no phrase support and BuildPhrase falls back to
                    // AND-ed words.
                    bool phrasesSupported = queryAnalyzer.SupportsPhrases(AnalyzerMode.TokenizeDocument);
                    bool oneWordOnly = !tokens.Contains(" ");
                    bool exactMatch = false;
                    bool leftPart;
                    bool rightPart;

                    // Whole-word searches match complete tokens only, so no term scan is needed.
                    if (wholeWords)
                    {
                        leftPart = false;
                        rightPart = false;
                        tokens = BuildPhrase(tokens, phrasesSupported);
                    }
                    else
                    {
                        // leftPart means the phrase starts with a token character and may begin
                        // inside a longer word, rightPart that it ends with one and may continue
                        // into a longer word; for "foo(" only leftPart is true, for "(foo" only
                        // rightPart.
                        rightPart = WordPartAt(queryAnalyzer, phrase, phrase.Length - 1, false);
                        leftPart = WordPartAt(queryAnalyzer, phrase, 0, false);
                        // Both edges open on a single word means a substring search, such as "oo"
                        // inside "foo"; with neither edge open the tokens are whole words and go
                        // to Lucene as a phrase.
                        if (leftPart || rightPart)
                        {
                            if (oneWordOnly && leftPart && rightPart)
                                exactMatch = true;
                        }
                        else
                            tokens = BuildPhrase(tokens, phrasesSupported);
                    }

                    // Partial words are resolved by scanning index terms into a FilterCollection
                    // of matching documents, while the remaining whole words become a query
                    // clause.
                    if (leftPart || rightPart || exactMatch)
                    {
                        string[] words = tokens.Split(new char[] { ' ' });
                        List<string> orClauses = new List<string>();

                        // The slice is opened for twice the word count; the single-scan branches
                        // keep an increment of 2 and the two-scan branch below sets it to 1.
                        SingleProgress termEnumeration = progress.Add(100);
                        termEnumeration.Treshold = (ulong)(WordCount / 100);
                        termEnumeration.Open(0, (ulong)WordCount * 2);
                        termEnumeration.Increment = 2;
                        termEnumeration.Write("Words");
                        try
                        {
                            int lastIndex = words.Length - 1;
                            // Every term of the field is scanned from the start and the documents
                            // of each term containing the word are merged; stopping the progress
                            // returns an empty result.
                            if (exactMatch)
                            {
                                filter = new FilterCollection(Documents);
                                string prefix = words[0];
                                foreach (string term in GetWordEnumerator(prefix))
                                {
                                    if (term.Contains(prefix))
                                        foreach (int row in GetDocumentEnumerator(term))
                                            filter.Or(row);

                                    if (!termEnumeration.StepIt())
                                        return new CustomCollection();
                                }
                            }
                            else if (leftPart)
                            {
                                // Both edges are open on several words: documents with a term
                                // starting with the last word are collected first, and an empty
                                // set ends the search.
                                if (rightPart)
                                {
                                    termEnumeration.Increment = 1;

                                    FilterCollection tempFilter = new FilterCollection(Documents);
                                    string prefix = words[lastIndex];
                                    foreach (string term in GetWordEnumerator(prefix, true))
                                    {
                                        // Terms are sorted, so the first term that no longer
                                        // starts with the prefix ends the scan.
                                        if (!term.StartsWith(prefix))
                                            break;

                                        foreach (int row in GetDocumentEnumerator(term))
                                            tempFilter.Or(row);

                                        if (!termEnumeration.StepIt())
                                            return new CustomCollection();
                                    }

                                    if (tempFilter.Count == 0)
                                        return new CustomCollection();

                                    // Documents with a term ending in the first word are kept only
                                    // if they also matched the last word; for "oo bar ba" the
                                    // scans look for terms like "foo" and "baz", and "bar" becomes
                                    // the query clause.
                                    filter = new FilterCollection(Documents);
                                    prefix = words[0];
                                    // Takes the words between the first and last; with only two
                                    // words the clause is empty and is skipped when the query text
                                    // is built.
                                    orClauses.Add(string.Join(" ", words, 1, words.Length - 2));
                                    foreach (string term in GetWordEnumerator(prefix))
                                    {
                                        if (term.EndsWith(prefix))
                                            foreach (int row in GetDocumentEnumerator(term))
                                                if (tempFilter.Contains(row))
                                                    filter.Or(row);
                                        if (!termEnumeration.StepIt())
                                            return new CustomCollection();
                                    }
                                }
                                else
                                {
                                    // Only the start is open: documents with a term ending in the
                                    // first word form the filter, and the other words form the
                                    // clause.
                                    filter = new FilterCollection(Documents);
                                    string prefix = words[0];
                                    orClauses.Add(string.Join(" ", words, 1, words.Length - 1));
                                    foreach (string term in GetWordEnumerator(prefix))
                                    {
                                        if (term.EndsWith(prefix))
                                            foreach (int row in GetDocumentEnumerator(term))
                                                filter.Or(row);

                                        if (!termEnumeration.StepIt())
                                            return new CustomCollection();
                                    }
                                }
                            }
                            else
                            {
                                // Only the end is open: documents with a term starting with the
                                // last word form the filter, and the preceding words form the
                                // clause.
                                filter = new FilterCollection(Documents);
                                string prefix = words[lastIndex];
                                orClauses.Add(string.Join(" ", words, 0, words.Length - 1));
                                foreach (string term in GetWordEnumerator(prefix, true))
                                {
                                    if (!term.StartsWith(prefix))
                                        break;

                                    foreach (int row in GetDocumentEnumerator(term))
                                        filter.Or(row);

                                    if (!termEnumeration.StepIt())
                                        return new CustomCollection();
                                }
                            }
                        }
                        finally
                        {
                            termEnumeration.Close();
                        }

                        Trace.WriteLine(string.Format("OR clauses: {0}", orClauses.Count));

                        // Non-empty clauses are joined with OR, each in query syntax from
                        // BuildPhrase; each branch above adds at most one clause.
                        StringBuilder builder = new StringBuilder();
                        bool doAdd = true;
                        for (int i = 0; i < orClauses.Count; i++)
                        {
                            if (!string.IsNullOrEmpty(orClauses[i]))
                            {
                                if (!doAdd)
                                    builder.Append(" OR ");

                                builder.Append(BuildPhrase(orClauses[i], phrasesSupported));

                                doAdd = false;
                            }
                        }
                        tokens = builder.ToString();
                        // Without a clause and without a filter there is nothing to search for, so
                        // the result is empty.
                        if (string.IsNullOrEmpty(tokens) && filter == null)
                            return new CustomCollection();
                    }

                    if (filter != null)
                        Trace.WriteLine(string.Format("Search filter: {0}", filter.Count));

                    // When only a filter exists, its documents are the candidates and the Lucene
                    // search slice is skipped.
                    if (filter != null && string.IsNullOrEmpty(tokens))
                    {
                        hits = filter;
                        progress.Skip(enumerateTokens);
                    }
                    else
                    {
                        enumerateTokens.Open(0, 10);
                        enumerateTokens.Write("Index");
                        try
                        {
                            // The searcher uses the shared reader and is closed afterwards.
                            Searcher searcher = new IndexSearcher(Reader);
                            // The clause limit is lifted so large parsed queries do not fail with
                            // Lucene's too-many-clauses error.
                            BooleanQuery.SetMaxClauseCount(int.MaxValue);
                            try
                            {
                                QueryParser parser = new QueryParser(DocumentFields.Contents, queryAnalyzer);
                                Lucene.Net.Search.Query query = parser.Parse(tokens);

                                Hits indexHits;
                                // The filter hands Lucene its own bit set, restricting hits to
                                // documents found by the term scans.
                                if (filter == null)
                                    indexHits = searcher.Search(query);
                                else
                                    indexHits = searcher.Search(query, filter.CreateFilter());

                                enumerateTokens.Step(8);
                                // Hits are wrapped so the loop below can enumerate document
                                // numbers in score order.
                                hits = new SearchResultsCollection(indexHits, _io);
                            }
                            finally
                            {
                                searcher.Close();
                            }
                        }
                        finally
                        {
                            enumerateTokens.Close();
                        }
                    }

                    Trace.WriteLine(string.Format("Hits: {0}", hits.Count));
                }

                // Documents is sorted before the result collection is built on it, so results come
                // out in path order.
                Documents.Sorted = true;
                CustomCollection resultCollection = new CustomCollection(Documents);
                resultCollection.BeginUpdate();
                loadingDocuments.Open(0, (ulong)hits.Count);
                loadingDocuments.Write("Files");
                try
                {
                    bool checkInContents;
                    bool exactMatch;
                    if (string.IsNullOrEmpty(phrase))
                    {
                        checkInContents = false;
                        exactMatch = false;
                    }
                    else
                    {
                        // Contents are reread when the index cannot confirm the match: the phrase
                        // is not a single token, whole words or case are required, since index
                        // tokens are lowercased and term scans match partial words.
                        checkInContents = !quickSearch || wholeWords || caseSensitive;
                        exactMatch = true;
                    }

                    // Every hit advances the progress, also those rejected by the selection or the
                    // file name filter.
                    foreach (int index in hits)
                    {
                        if (selection.Contains(index))
                        {
                            string fileName = Documents.GetPath(index);
                            if (fileNameFilter.Accepts(fileName))
                            {
                                int occurences = 0;
                                if (checkInContents)
                                {
                                    try
                                    {
                                        // A null reader (binary or missing file) or any read error
                                        // counts as no occurrence.
                                        using (TextReader contentReader = OpenIndexedContent(index, fileName))
                                            if (contentReader != null)
                                            {
                                                SearchContext context = new SearchContext();
                                                context.TextStream = contentReader;
                                                context.Phrase = phrase;
                                                context.CaseSensitive = caseSensitive;
                                                context.WholeWords = wholeWords;
                                                // The content check stops at the first matching
                                                // line, because only whether the document matches is
                                                // needed here.
                                                context.AllOccurencies = false;
                                                context.StartIndex = 0;

                                                occurences = Search(ref context);
                                            }
                                    }
                                    catch (Exception)
                                    {
                                        occurences = 0;
                                    }
                                }
                                else if (exactMatch)
                                {
                                    // Without a content check a hit counts unless its file no
                                    // longer exists.
                                    if ((Documents.GetKind(index) & DocumentKind.Deleted) == 0)
                                        occurences = 1;
                                }
                                else
                                    occurences = 1;

                                if (occurences > 0)
                                {
                                    resultCollection.Add(index);
                                    // The running count is buffered and reaches the observer at
                                    // the next progress step.
                                    FoundDocumentCountChanged(resultCollection.Count, false);
                                }
                            }
                        }

                        // A stopped progress ends the loop and returns the documents found so far.
                        if (!loadingDocuments.StepIt())
                            break;
                    }

                    FoundDocumentCountChanged(resultCollection.Count, true);
                    resultCollection.EndUpdate();
                    return resultCollection;
                }
                finally
                {
                    loadingDocuments.Close();
                }
            }
            finally
            {
                progress.SkipAll();
            }
        }

        /// <summary>
        /// Decodes one byte with Encoding.Default, decomposes it with NFKD and drops everything
        /// outside ASCII; it is an accented letter if exactly one ASCII letter remains. For example
        /// a byte decoding to 'é' becomes 'e' plus a combining accent, leaving "e", so true.
        /// </summary>
        private bool IsAccentedCharacter(byte[] character)
        {
            char accentChar = Encoding.Default.GetString(character)[0];

            string normalized = Convert.ToString(accentChar).Normalize(System.Text.NormalizationForm.FormKD);
            // The empty replacement fallbacks make non-ASCII characters vanish instead of turning
            // into '?'.
            Encoding ascii = System.Text.Encoding.GetEncoding(Encoding.ASCII.CodePage, new System.Text.EncoderReplacementFallback(""), new System.Text.DecoderReplacementFallback(""));
            byte[] bytes = ascii.GetBytes(normalized);
            string result = System.Text.Encoding.ASCII.GetString(bytes);

            if (result.Length != 1)
                return false;

            char resultChar = result[0];
            return ('a' <= resultChar && resultChar <= 'z')
                    || ('A' <= resultChar && resultChar <= 'Z');
        }

        /// <summary>
        /// Decides whether a file should be indexed only by its header: empty files are, text in a
        /// recognised encoding is not, and for other files a 512-byte preview is checked by the
        /// parsers and then by a byte heuristic. Also returns a parser able to copy the text, or
        /// null.
        /// </summary>
        private bool IsBinaryOrEmpty(string fileName, out IParser parser)
        {
            parser = null;
            using (Stream stream = _io.OpenFile(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length == 0)
                    return true;

                // The stream's encoding is compared with the fallback Encoding.Default to tell
                // plain bytes from text in a recognised encoding.
                Encoding encoding = stream.GetEncoding(Encoding.Default);
                if (encoding == Encoding.Default)
                {
                    int bufferLength = FilePreviewBufferLength;
                    if (stream.Length < bufferLength)
                        bufferLength = (int)stream.Length;

                    byte[] buffer = new byte[bufferLength];
                    bufferLength = stream.Read(buffer, 0, bufferLength);

                    // A matching parser makes the file text; its parser is kept only when it
                    // supports Copy, which CreateDocument needs to cache contents.
                    parser = Parsers.Parsers.Match(fileName, buffer);
                    if (parser != null)
                    {
                        if (parser.SupportsCopy)
                            return false;
                        else
                        {
                            parser = null;
                            return false;
                        }
                    }

                    // More than three high bytes that are not accented letters mark the file as
                    // binary, so a fourth such byte in the preview returns true.
                    int accentCount = 0;
                    for (int i = 0; i < bufferLength; i++)
                    {
                        if (buffer[i] > 127)
                        {
                            if (IsAccentedCharacter(new byte[] { buffer[i] }))
                                continue;

                            accentCount++;
                            if (accentCount > 3)
                                return true;
                        }
                        else if (buffer[i] < 32)
                            switch (buffer[i])
                            {
                                // Control bytes other than tab, line feed, form feed, carriage
                                // return and substitute mark the file as binary at the first
                                // occurrence.
                                case 9:
                                    continue; // TAB
                                case 10:
                                    continue; // LINEFEED
                                case 12:
                                    continue; // FORMFEED
                                case 13:
                                    continue; // CARRIAGE RETURN
                                case 26:
                                    continue; // SUBSTITUTE
                                default:
                                    return true;
                            }
                    }
                }
                else
                {
                    // Text in a recognised encoding is never binary; the parsers see the decoded
                    // preview of up to 512 characters.
                    using (TextReader reader = new StreamReader(stream, encoding))
                    {
                        char[] buffer = new char[FilePreviewBufferLength];
                        int bufferLength = reader.ReadBlock(buffer, 0, buffer.Length);
                        parser = Parsers.Parsers.Match(fileName, new string(buffer, 0, bufferLength));
                        if (parser != null && !parser.SupportsCopy)
                            parser = null;
                    }
                    return false;
                }

                return false;
            }
        }

        internal IProgress CreateProgressAdapter()
        {
            return new ProgressAdapter(this);
        }

        /// <summary>
        /// The Updater starts counting files under the seeds in the background, so a progress total
        /// becomes available while indexing runs.
        /// </summary>
        private void UpdaterOpen(string[] seeds, IProgress progress)
        {
            _updater = new Updater(this, seeds, progress);
        }

        private void UpdaterOpen(string[] seeds)
        {
            UpdaterOpen(seeds, null);
        }

        /// <summary>
        /// Disposing waits for the counter and closes the progress; clearing _updaterVisible makes
        /// later document counts flush immediately again.
        /// </summary>
        private void UpdaterClose()
        {
            _updater.Dispose();
            _updater = null;
            _updaterVisible = false;
        }

        private void UpdaterStop()
        {
            if (_updater != null)
                _updater.StopCounting();
        }

        /// <summary>
        /// Without an updater every step continues.
        /// </summary>
        private bool UpdaterStep()
        {
            if (_updater == null)
                return true;

            return _updater.Step();
        }

        /// <summary>
        /// Files already in the index, held in Survivers, are skipped, so Add and Update only add
        /// files that are new or were removed for reindexing.
        /// </summary>
        private bool UpdaterAcceptsFile(string fileName)
        {
            if (_updater != null && _updater.Survivers != null && _updater.Survivers.Contains(fileName))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Maps the binary test to an option; if the test throws, an existing file is still indexed
        /// by its header and a missing one is left out.
        /// </summary>
        protected virtual FileIndexOption AcceptsFile(string fileName, out IParser parser)
        {
            try
            {
                if (IsBinaryOrEmpty(fileName, out parser))
                    return FileIndexOption.IndexHeader;
                else
                    return FileIndexOption.IndexHeaderAndContents;
            }
            catch (Exception ex)
            {
                parser = null;
                if (_io.FileExists(fileName))
                    return FileIndexOption.IndexHeader;
                else
                    return FileIndexOption.DoNotInclude;
            }
        }

        protected FileIndexOption AcceptsFile(string fileName)
        {
            IParser parser;
            return AcceptsFile(fileName, out parser);
        }

        /// <summary>
        /// Adds one visible file unless it is already indexed, is hidden or is rejected; any
        /// failure leaves it out. The index size grows only for files whose contents were indexed,
        /// and the document count is flushed at once only while no progress window is shown.
        /// </summary>
        private bool InternalAddFile(string fileName)
        {
            bool included = false;
            try
            {
                if (UpdaterAcceptsFile(fileName))
                {
                    Entry info = _io.GetFileInfo(fileName);
                    if (info != null && (info.Attributes & System.IO.FileAttributes.Hidden) == 0)
                    {
                        IParser parser;
                        FileIndexOption fileIndexOption = AcceptsFile(fileName, out parser);
                        if (fileIndexOption != FileIndexOption.DoNotInclude)
                        {
                            included = true;
                            try
                            {
                                Document document = CreateDocument(fileName, fileIndexOption == FileIndexOption.IndexHeaderAndContents, parser);

                                Writer.AddDocument(document);
                                Modified = true;
                            }
                            catch (Exception ex)
                            {
                                included = false;
                            }

                            if (included)
                            {
                                if (fileIndexOption == FileIndexOption.IndexHeaderAndContents)
                                    DocumentsSize += info.Size;

                                DocumentCountChanged(Writer.DocCount(), !_updaterVisible);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                included = false;
            }

            // Runs after the try, so skipped and failed files also advance the updater's step
            // count.
            Tools.ThrowExceptionIfInterrupted(UpdaterStep());
            return included;
        }

        /// <summary>
        /// For example "c:\" or "a:\"; drive roots are walked even if their attributes include
        /// Hidden.
        /// </summary>
        private static bool IsDrive(string folderName)
        {
            return folderName.EndsWith(@":\");
        }

        /// <summary>
        /// Walks a folder depth first, files before subfolders; a folder whose information cannot
        /// be read is skipped silently, and hidden subfolders are not entered.
        /// </summary>
        private void InternalAddFolder(string folderName)
        {
            Entry info;
            try
            {
                info = _io.GetDirectoryInfo(folderName);
            }
            catch (Exception ex)
            {
                return;
            }

            bool included = info != null;

            if (included
                && !IsDrive(info.FullName))
            {
                included = (info.Attributes & FileAttributes.Hidden) == 0;
            }

            if (included)
            {
                // Each file passes through InternalAddFile, whose exception handling keeps one bad
                // file from ending the walk; only the updater interrupt escapes.
                ICollection<string> files = _io.GetFiles(folderName);
                foreach (string file in files)
                    InternalAddFile(file);

                ICollection<string> folders = _io.GetDirectories(folderName);
                foreach (string folder in folders)
                    InternalAddFolder(folder);
            }
        }

        /// <summary>
        /// Only records the archive; returns false when it was already mounted.
        /// </summary>
        public bool Mount(string fileName)
        {
            if (AddMount(fileName))
                return true;

            return false;
        }

        /// <summary>
        /// Remounts and runs an update only if at least one new archive was recorded, so the new
        /// archive contents get indexed.
        /// </summary>
        public bool Mount(string[] fileNames)
        {
            bool result = false;
            foreach (string item in fileNames)
                if (Mount(item))
                    result = true;

            if (result)
            {
                MountFileSystem();
                Update();
            }

            return result;
        }

        public void Add(string fileName)
        {
            Add(new string[] { fileName });
        }

        /// <summary>
        /// Adds the given files and folders as seeds and indexes them, skipping files already in
        /// the index; EndUpdate runs before the updater is closed so the counter is stopped before
        /// the progress window closes.
        /// </summary>
        public void Add(string[] fileNames)
        {
            UpdaterOpen(fileNames);
            try 
            {
                ShowMessage("Prepare");
                // The current document paths become Survivers so existing documents are not added
                // twice.
                _updater.Survivers = new SortedFileNameList(Documents);

                BeginUpdate();

                ShowMessage("Add");
                try
                {
                    foreach (string item in fileNames)
                        AddSeed(item);

                    foreach (string item in fileNames)
                    {
                        if (_io.DirectoryExists(item))
                            InternalAddFolder(item);
                        else if (_io.FileExists(item))
                            InternalAddFile(item);
                    }
                }
                finally
                {
                    EndUpdate();
                }
            }
            finally
            {
                UpdaterClose();
            }
        }

        /// <summary>
        /// Builds the Lucene document for a file: the exact path, the text contents when wanted,
        /// and a binary flags field with size, time and cache id. When a copying parser exists, its
        /// text output is cached in the store and indexed instead of the raw file.
        /// </summary>
        private Document CreateDocument(string fileName, bool indexContents, IParser parser)
        {
            Document result = new Document();
            // The path is stored untokenized, so it is kept exactly for display, sorting and
            // survivor lookups.
            result.Add(new Field(DocumentFields.Path, fileName, Field.Store.YES, Field.Index.UN_TOKENIZED));

            uint cacheId = NoCacheId;
            if (indexContents && parser != null)
            {
                try
                {
                    cacheId = AllocCachedId();
                    using (TextWriter indexedContent = CreateIndexedContent(cacheId))
                    {
                        // Parsers read from a real path, so with a mounted file system the file is
                        // first copied into the store as "parser.input" and removed afterwards.
                        if (UsesNativeIO)
                            parser.Copy(fileName, indexedContent);
                        else
                        {
                            try
                            {
                                using (Stream inputStream = _io.OpenFile(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                                {
                                    using (Stream outputStream = _store.CreateOutputStream("parser.input"))
                                    {
                                        byte[] buffer = new byte[4096];
                                        while (true)
                                        {
                                            int bufferLen = inputStream.Read(buffer, 0, buffer.Length);
                                            if (bufferLen <= 0)
                                                break;
                                            outputStream.Write(buffer, 0, bufferLen);
                                        }
                                    }
                                }
                                parser.Copy(_store.GetFullPath("parser.input"), indexedContent);
                            }
                            finally
                            {
                                _store.DeleteFile("parser.input");
                            }
                        }
                    }

                    // StreamWriter with UTF-8 writes a 3-byte preamble, so a cache file of 3 bytes
                    // or less means the parser produced no text.
                    if (_store.FileLength(GetCachedFileName(cacheId)) <= 3)
                        throw new ArgumentException();
                }
                catch (Exception ex)
                {
                    // On any parser or caching failure the id and file are released and the
                    // document keeps only its header fields, so the file still appears in the
                    // index.
                    ReleaseCachedId(cacheId);
                    cacheId = NoCacheId;
                    indexContents = false;
                    //Its indexing fails because the content is invalid, the information about the file should not disappear 
                }
            }

            if (indexContents)
            {
                // Lucene reads the contents through this reader, from the cached copy when one was
                // made or from the original file otherwise.
                Field field = new Field(DocumentFields.Contents, OpenIndexedContent(fileName, cacheId));
                result.Add(field);
            }

            result.Add(new Field(DocumentFields.Flags, new DocumentFlags(_io, fileName, indexContents, cacheId).GetBytes(), Field.Store.YES));

            return result;
        }

        public bool Modified
        {
            get { return _modified; }
            set { _modified = value; }
        }

        /// <summary>
        /// Tells Update whether a header-only document must be replaced: true when the file now
        /// yields indexable contents or no longer qualifies, false when it is still header-only.
        /// </summary>
        private bool ReEvaluateBinaryFile(string fileName)
        {
            switch (AcceptsFile(fileName))
            {
                case FileIndexOption.IndexHeaderAndContents:
                    return true;
                case FileIndexOption.IndexHeader:
                    return false;
                case FileIndexOption.DoNotInclude:
                    return true;
                default:
                    throw new NotImplementedException();
            }
        }

        public void Update()
        {
            Update(false);
        }

        /// <summary>
        /// Brings the index in line with the file system: documents whose file vanished or changed,
        /// or whose binary status changed, are deleted, then the seeds are walked again and every
        /// file not among the survivors is added. An index built with another analyzer version is
        /// rebuilt instead.
        /// </summary>
        public void Update(bool skipChecking)
        {
            string analyzerVersion = ReadConfigString("Index/Analyzer.Version");

            if (analyzerVersion != RecommendedAnalyzerVersion)
            {
                Rebuild();
                return;
            }

            // Progress is split into checking (weight 800) and deleting (200), which exist only
            // when documents exist, and adding (2000).
            SlicedProgress progressProvider = new SlicedProgress(CreateProgressAdapter());
            SingleProgress checkProgress = null;
            SingleProgress deleteProgress = null;
            if (Documents.Count > 0)
            {
                checkProgress = progressProvider.Add(800);
                deleteProgress = progressProvider.Add(200);
            }
            SingleProgress addProgress = progressProvider.Add(2000);

            try
            {
                UpdaterOpen(Seeds, addProgress);
                try
                {
                    // documentsDeleted counts the documents that are kept, and documentsLeft ends
                    // as the number marked for deletion.
                    int documentsDeleted = 0;
                    int documentsLeft = Documents.Count;
                    // Bits are indexed by document handle, which is the Lucene document number.
                    System.Collections.BitArray deleteList = new System.Collections.BitArray(Documents.Count);

                    DocumentCountChanged(documentsDeleted, true);
                    if (checkProgress != null)
                    {
                        checkProgress.Open(0, (ulong)Documents.Count);
                        ShowMessage("Check");

                        try
                        {
                            // Walks documents in sorted position order but marks them by handle.
                            for (int documentIndex = 0; documentIndex < Documents.Count; documentIndex++)
                            {
                                int itemHandle = Documents.GetItemHandle(documentIndex);
                                string fileName = Documents.GetPath(itemHandle);

                                bool deleteFile = false;
                                DocumentFlags documentFlags = null;

                                // With skipChecking no file is examined and every document is
                                // kept.
                                if (!skipChecking)
                                {
                                    Entry currentInfo = _io.GetFileInfo(fileName);
                                    documentFlags = Documents.GetFlags(itemHandle);

                                    if (currentInfo != null)
                                    {
                                        // Documents without a flags field are always replaced;
                                        // indexed documents are replaced when size or write time
                                        // differ, and header-only documents are reevaluated
                                        // whenever they differ or not, since a parser may now
                                        // accept them.
                                        if (!documentFlags.Valid)
                                            deleteFile = true;
                                        else if (currentInfo.Size != documentFlags.Length
                                                || currentInfo.LastWriteTime.ToFileTimeUtc() != documentFlags.LastWriteTime.ToFileTimeUtc())
                                        {
                                            if (documentFlags.Indexed)
                                                deleteFile = true;
                                            else
                                                deleteFile = ReEvaluateBinaryFile(fileName);
                                        }
                                        else if (!documentFlags.Indexed)
                                            deleteFile = ReEvaluateBinaryFile(fileName);
                                    }
                                    else
                                        deleteFile = true;
                                }

                                if (deleteFile)
                                {
                                    deleteList[itemHandle] = true;
                                    // Removing a document subtracts its size if its contents were
                                    // counted and releases its cached copy.
                                    if (documentFlags.Valid)
                                    {
                                        if (documentFlags.Indexed
                                              && DocumentsSize >= 0)
                                            DocumentsSize -= documentFlags.Length;

                                        if (documentFlags.Cached)
                                            ReleaseCachedId(documentFlags.CacheId);
                                    }
                                }
                                else
                                {
                                    documentsDeleted++;
                                    documentsLeft--;
                                    DocumentCountChanged(documentsDeleted, false);
                                }

                                Tools.ThrowExceptionIfInterrupted(checkProgress.StepIt());
                            }
                        }
                        finally
                        {
                            checkProgress.Close();
                        }
                    }

                    // Collects the kept paths in sorted order, stopping once all kept documents
                    // are found, so Survivers can be searched by binary search.
                    ShowMessage("Prepare");
                    Documents.Sorted = true;
                    SortedFileNameList filesInDatabase = new SortedFileNameList(documentsDeleted);
                    int hitsLeftCounter = documentsDeleted;
                    int documentsIndex = 0;
                    while (hitsLeftCounter > 0)
                    {
                        int handle = Documents.GetItemHandle(documentsIndex);
                        if (!deleteList[handle])
                        {
                            filesInDatabase.Add(Documents.GetPath(handle));
                            hitsLeftCounter--;
                        }

                        documentsIndex++;
                    }

                    _updater.Survivers = filesInDatabase;

                    // The reader is closed so the writer can be opened, and an unknown size starts
                    // at 0 so files added below are counted.
                    Detach();
                    if (DocumentsSize < 0)
                        DocumentsSize = 0;

                    // Modified is cleared to see whether this update changes anything, and
                    // restored afterwards if it did not.
                    bool wasModified = Modified;
                    Modified = false;

                    BeginUpdate();
                    try
                    {
                        if (deleteProgress != null)
                        {
                            if (documentsLeft > 0)
                            {
                                deleteProgress.Open(0, (ulong)documentsLeft);
                                ShowMessage("Delete");

                                try
                                {
                                    int index = 0;
                                    // Handles are scanned upwards until every marked document has
                                    // been deleted.
                                    while (documentsLeft > 0)
                                    {
                                        if (deleteList[index])
                                        {
                                            Writer.DeleteDocument(index);
                                            Modified = true;
                                            documentsLeft--;
                                            Tools.ThrowExceptionIfInterrupted(deleteProgress.StepIt());
                                        }
                                        index++;
                                    }
                                }
                                finally
                                {
                                    deleteProgress.Close();
                                }
                                // Optimizing after deletions compacts the index before new
                                // documents are added.
                                Writer.Optimize();
                            }
                            else
                                progressProvider.Skip(deleteProgress);
                        }

                        // The walk adds new files and files deleted above, because only survivors
                        // are skipped.
                        ShowMessage("Add");
                        foreach (string item in Seeds)
                            if (_io.DirectoryExists(item))
                                InternalAddFolder(item);
                            else if (_io.FileExists(item))
                                InternalAddFile(item);
                    }
                    finally
                    {
                        EndUpdate();
                        if (!Modified)
                            Modified = wasModified;
                    }
                }
                finally
                {
                    UpdaterClose();
                }
            }
            finally
            {
                progressProvider.SkipAll();
            }
        }

        /// <summary>
        /// Deletes every store file except index.ini, matched case-insensitively, then records the
        /// recommended analyzer version, resets the cache id counter and indexes all seeds from
        /// scratch; with no survivor list every file found is added.
        /// </summary>
        public void Rebuild()
        {
            Detach();
            foreach (string item in _store.List())
                if (string.Compare(item, _settingsFile, true) != 0)
                    _store.DeleteFile(item);

            WriteConfigString("Index/Analyzer.Version", RecommendedAnalyzerVersion);
            LastCachedDocumentId = NoCacheId;
            // The missing segments file makes the writer create a new empty index.
            BeginUpdate();
            DocumentsSize = 0;
            DocumentCountChanged(0, true);
            try
            {
                UpdaterOpen(Seeds);
                try
                {
                    foreach (string item in Seeds)
                        if (_io.DirectoryExists(item))
                            InternalAddFolder(item);
                        else if (_io.FileExists(item))
                            InternalAddFile(item);
                }
                finally
                {
                    UpdaterClose();
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Detaches and releases the store and the file system; the instance is unusable
        /// afterwards.
        /// </summary>
        private void Close()
        {
            Detach();
            if (_store != null)
            {
                _store.Dispose();
                _store = null;
            }
            if (_io != null)
            {
                _io.FileSystem = null;
                _io = null;
            }
        }

        public void Save()
        {
            SaveTo(_fileName);
        }

        public void SaveAs(string fileName)
        {
            SaveTo(Path.GetFullPath(fileName));
        }

        /// <summary>
        /// Closes reader and writer so the index files are complete, writes the archive to a ".tmp"
        /// file and only then replaces the target, so a failed save leaves the previous file
        /// intact.
        /// </summary>
        private void SaveTo(string fileName)
        {
            Detach();
            string tempFileName = fileName + ".tmp";
            try
            {
                File.Delete(tempFileName);
                ZipFile.Create(new ZipProgress(this, true), tempFileName, _store.CreateFileFeeder());
            }
            catch (Exception)
            {
                File.Delete(tempFileName);
                throw;
            }
            _store.CloseArchive();
            // The existing target is deleted first because File.Move does not overwrite.
            File.Delete(fileName);
            File.Move(tempFileName, fileName);
            _fileName = fileName;
            Modified = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            Close();
        }

        ~Index()
        {
            Dispose(false);
        }

        /// <summary>
        /// An IniFile whose contents live in a file of the index store; each instance is bound to
        /// one store file name.
        /// </summary>
        private class Settings : IniFile
        {
            private IndexStore _store;
            private string _name;

            public Settings(IndexStore store, string name)
            {
                _store = store;
                _name = name;
                Initialize();
            }

            protected override Stream CreateInputStream()
            {
                return _store.OpenInputStream(_name, IndexStore.InputStreamAccessMode.MultipleSequentialScan);
            }

            protected override Stream CreateOutputStream()
            {
                return _store.CreateOutputStream(_name);
            }
        }

        /// <summary>
        /// Enumerates a collection by position, returning the handle at each position; the count is
        /// taken at construction, and it returns itself as the enumerable, so each instance serves
        /// one enumeration.
        /// </summary>
        private class DocumentEnumerator : IEnumerator<int>, IEnumerable<int>
        {
            private DocumentCollection _collection;
            private int _index;
            private int _count;

            public DocumentEnumerator(DocumentCollection collection)
            {
                _collection = collection;
                _count = _collection.Count;
                Reset();
            }

            public int Current
            {
                get { return _collection.GetItemHandle(_index); }
            }

            object IEnumerator.Current
            {
                get { return _collection.GetItemHandle(_index); }
            }

            public void Dispose()
            {
                _collection = null;
            }

            public bool MoveNext()
            {
                _index++;
                if (_index < _count)
                    return true;

                return false;
            }

            public void Reset()
            {
                _index = -1;
            }

            public IEnumerator<int> GetEnumerator()
            {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }
        }

        /// <summary>
        /// Base for document sets; positions are places in the collection's order and handles are
        /// Lucene document numbers. GetItem* methods take positions, the others take handles, and
        /// subclasses supply the mapping.
        /// </summary>
        public abstract class DocumentCollection : IEnumerable<int>
        {
            internal Reader _io;
            internal abstract int GetItemHandle(int index);
            internal abstract Lucene.Net.Documents.Document GetDocument(int handle);
            protected bool _sorted;

            public DocumentKind GetItemKind(int index)
            {
                return GetKind(GetItemHandle(index));
            }

            /// <summary>
            /// Builds the kind from the stored flags and the file system: Indexed or Binary, plus
            /// Cached when a cache id exists, plus Deleted when the file is gone now. For example a
            /// cached indexed file that was removed gives Indexed|Cached|Deleted.
            /// </summary>
            internal virtual DocumentKind GetKind(int handle)
            {
                DocumentFlags flags = GetFlags(handle);

                DocumentKind result;
                if (flags.Indexed)
                    result = DocumentKind.Indexed;
                else
                    result = DocumentKind.Binary;

                if (flags.Cached)
                    result |= DocumentKind.Cached;

                if (!_io.FileExists(GetPath(handle)))
                    result |= DocumentKind.Deleted;

                return result;
            }

            /// <summary>
            /// A document without a flags field decodes to flags whose Valid is false.
            /// </summary>
            internal virtual DocumentFlags GetFlags(int handle)
            {
                return new DocumentFlags(GetDocument(handle).GetBinaryValue(DocumentFields.Flags));
            }

            protected virtual Lucene.Net.Documents.Document GetItemDocument(int index)
            {
                return GetDocument(GetItemHandle(index));
            }

            internal string GetItemPath(int index)
            {
                return GetPath(GetItemHandle(index));
            }

            internal virtual string GetPath(int handle)
            {
                return GetDocument(handle).Get(DocumentFields.Path);
            }

            public virtual bool Contains(int handle)
            {
                return IndexOf(handle) >= 0;
            }

            internal abstract int IndexOf(int handle);

            public string this[int index]
            {
                get { return GetItemPath(index); }
            }

            protected abstract int GetCount();

            public int Count
            {
                get { return GetCount(); }
            }

            /// <summary>
            /// Sorting is applied or removed only when the value changes.
            /// </summary>
            public bool Sorted
            {
                get { return _sorted; }
                set
                {
                    if (_sorted != value)
                    {
                        if (value)
                        {
                            ApplySort();
                            _sorted = true;
                        }
                        else
                        {
                            RemoveSort();
                            _sorted = false;
                        }
                    }
                }
            }

            /// <summary>
            /// Only collections that override this can be sorted.
            /// </summary>
            protected virtual void ApplySort()
            {
                throw new NotImplementedException();
            }

            protected virtual void RemoveSort()
            {
            }

            private DocumentCollection()
            {
            }

            /// <summary>
            /// The Reader is used by GetKind to check whether files still exist.
            /// </summary>
            protected DocumentCollection(Reader io)
            {
                _io = io;
            }

            protected virtual IEnumerator<int> CreateDocumentEnumerator()
            {
                return new DocumentEnumerator(this);
            }

            public IEnumerator<int> GetEnumerator()
            {
                return CreateDocumentEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return CreateDocumentEnumerator();
            }
        }

        /// <summary>
        /// All documents of the current reader: handles start as 0..n-1 and ApplySort permutes them
        /// into path order, while paths and kinds are cached per handle.
        /// </summary>
        public class AllDocumentsCollection : DocumentCollection
        {
            private List<int> _handles;
            private List<string> _pathCache;
            /// <summary>
            /// Inverse of the sorted handle list, mapping a handle to its position; null while
            /// unsorted.
            /// </summary>
            private List<int> _handlePositions;
            /// <summary>
            /// Holds one code per handle for GetKind, 0 meaning not computed yet.
            /// </summary>
            private MultiBitArray _kindCache;

            /// <summary>
            /// Before sorting positions equal handles; after sorting, with handles [2,0,1] the
            /// positions are [1,2,0], so IndexOf(2) is 0.
            /// </summary>
            internal override int IndexOf(int handle)
            {
                if (_handlePositions == null)
                    return handle;
                else
                    return _handlePositions[handle];
            }

            internal override Lucene.Net.Documents.Document GetDocument(int handle)
            {
                return _parent.Reader.Document(handle);
            }

            internal override int GetItemHandle(int index)
            {
                return Handles[index];
            }

            public AllDocumentsCollection(Index parent)
                : base(parent._io)
            {
                _parent = parent;
            }

            /// <summary>
            /// Every document number of the index belongs to this collection.
            /// </summary>
            public override bool Contains(int handle)
            {
                return true;
            }

            /// <summary>
            /// Before the handle list is built the count comes straight from the reader, avoiding
            /// loading every path.
            /// </summary>
            protected override int GetCount()
            {
                if (_handles == null)
                    return _parent.Reader.NumDocs();
                else
                    return _handles.Count;
            }

            /// <summary>
            /// Paths are cached in handle order and never permuted by sorting, so they are looked
            /// up by handle.
            /// </summary>
            internal override string GetPath(int handle)
            {
                PrepareHandles();
                return _pathCache[handle];
            }

            private Index _parent;

            /// <summary>
            /// Kinds are computed once per collection instance, so a file deleted after the first
            /// look is not seen until the collection is rebuilt after an update.
            /// </summary>
            internal override DocumentKind GetKind(int handle)
            {
                if (_kindCache == null)
                    _kindCache = new MultiBitArray(Count, 6);

                // Codes 1 to 6 stand for the six kind combinations handled below; others raise
                // NotSupportedException.
                switch (_kindCache[handle])
                {
                    case 0:
                        DocumentKind result = base.GetKind(handle);
                        switch (result)
                        {
                            case DocumentKind.Indexed:
                                _kindCache[handle] = 1;
                                break;
                            case DocumentKind.Indexed | DocumentKind.Deleted:
                                _kindCache[handle] = 2;
                                break;
                            case DocumentKind.Binary:
                                _kindCache[handle] = 3;
                                break;
                            case DocumentKind.Deleted:
                                _kindCache[handle] = 4;
                                break;
                            case DocumentKind.Indexed | DocumentKind.Cached:
                                _kindCache[handle] = 5;
                                break;
                            case DocumentKind.Indexed | DocumentKind.Deleted | DocumentKind.Cached:
                                _kindCache[handle] = 6;
                                break;
                            default:
                                throw new NotSupportedException();
                        }
                        return result;
                    case 1:
                        return DocumentKind.Indexed;
                    case 2:
                        return DocumentKind.Indexed | DocumentKind.Deleted;
                    case 3:
                        return DocumentKind.Binary;
                    case 4:
                        return DocumentKind.Deleted;
                    case 5:
                        return DocumentKind.Indexed | DocumentKind.Cached;
                    case 6:
                        return DocumentKind.Indexed | DocumentKind.Deleted | DocumentKind.Cached;
                    default:
                        throw new NotSupportedException();
                }
            }

            /// <summary>
            /// The first access reads the stored path of every document, one document load per
            /// handle.
            /// </summary>
            private void PrepareHandles()
            {
                if (_handles == null)
                {
                    int capacity = GetCount();
                    _handles = new List<int>(capacity);
                    _pathCache = new List<string>(capacity);
                    for (int i = 0; i < capacity; i++)
                    {
                        _handles.Add(i);
                        _pathCache.Add(base.GetPath(i));
                    }
                }
            }

            private List<int> Handles
            {
                get
                {
                    PrepareHandles();
                    return _handles;
                }
            }

            /// <summary>
            /// Orders handles by the paths they refer to, using the cached paths.
            /// </summary>
            private class HandleComparer : Comparer<int>
            {
                private AllDocumentsCollection _collection;

                public HandleComparer(AllDocumentsCollection collection)
                {
                    _collection = collection;
                }

                public override int Compare(int x, int y)
                {
                    return AllDocumentsCollection.Compare(_collection.GetPath(x), _collection.GetPath(y));
                }
            }

            /// <summary>
            /// Compares directories case-insensitively first and file names second, so
            /// "c:\src\z.cs" sorts before "c:\src\lib\a.cs" because "c:\src" precedes "c:\src\lib".
            /// </summary>
            public static int Compare(string sx, string sy)
            {
                int result = string.Compare(Path.GetDirectoryName(sx), Path.GetDirectoryName(sy), true);
                if (result == 0)
                    result = string.Compare(Path.GetFileName(sx), Path.GetFileName(sy), true);

                return result;
            }

            protected override void ApplySort()
            {
                int capacity = Handles.Count;
                // An empty index needs no sort and keeps IndexOf as identity.
                if (capacity == 0)
                    return;

                // A stored order is reused when its length matches four bytes per document, for
                // example 4000 bytes for 1000 documents; otherwise the paths are sorted again.
                if (_parent._store.FileLength(_pathSortFile) == capacity * Marshal.SizeOf(typeof(int)))
                {
                    using (Stream stream = _parent._store.OpenInputStream(_pathSortFile, IndexStore.InputStreamAccessMode.SingleShotSequentialScan))
                    using (BinaryReader reader = new BinaryReader(stream))
                        for (int i = 0; i < capacity; i++)
                            Handles[i] = reader.ReadInt32();
                }
                else
                {
                    _parent.OpenMessage("Sort");
                    try
                    {
                        Handles.Sort(new HandleComparer(this));

                        using (Stream stream = _parent._store.CreateOutputStream(_pathSortFile))
                        using (BinaryWriter writer = new BinaryWriter(stream))
                            for (int i = 0; i < capacity; i++)
                                writer.Write(Handles[i]);
                        // The sort file is part of the saved archive, so writing it marks the
                        // index modified.
                        _parent.Modified = true;
                    }
                    finally
                    {
                        _parent.CloseMessage();
                    }
                }

                // Builds the inverse map used by IndexOf.
                _handlePositions = new List<int>(capacity);

                for (int i = 0; i < capacity; i++)
                    _handlePositions.Add(0);

                for (int i = 0; i < capacity; i++)
                    _handlePositions[Handles[i]] = i;
            }

            /// <summary>
            /// Drops the inverse map, so IndexOf again treats a handle as a position.
            /// </summary>
            protected override void RemoveSort()
            {
                _handlePositions = null;
            }

            /// <summary>
            /// Enumerates handles in the current order, path order once sorted.
            /// </summary>
            protected override System.Collections.Generic.IEnumerator<int> CreateDocumentEnumerator()
            {
                return Handles.GetEnumerator();
            }
        }

        /// <summary>
        /// Wraps Lucene hits in score order; positions are hit ranks and handles are document
        /// numbers. Documents cannot be looked up by handle here, so callers only enumerate it and
        /// resolve paths through the full collection.
        /// </summary>
        public class SearchResultsCollection : DocumentCollection
        {
            private Hits _parent;

            internal SearchResultsCollection(Hits parent, Reader io)
                : base(io)
            {
                _parent = parent;
            }

            protected override int GetCount()
            {
                return _parent.Length();
            }

            internal override Lucene.Net.Documents.Document GetDocument(int handle)
            {
                throw new NotImplementedException();
            }

            internal override int IndexOf(int handle)
            {
                throw new NotImplementedException();
            }

            protected override Lucene.Net.Documents.Document GetItemDocument(int index)
            {
                return _parent.Doc(index);
            }

            internal override int GetItemHandle(int index)
            {
                return _parent.Id(index);
            }
        }

        /// <summary>
        /// Yields the indexes of set bits in ascending order and stops after count of them, so
        /// count must equal the number of set bits.
        /// </summary>
        private class FilterEnumerator : IEnumerator<int>, IEnumerable<int>
        {
            private BitArray _handleBits;
            private int _index;
            private int _toGo;
            private int _count;

            public FilterEnumerator(BitArray handleBits, int count)
            {
                _handleBits = handleBits;
                _count = count;
                Reset();
            }

            public int Current
            {
                get { return _index; }
            }

            object IEnumerator.Current
            {
                get { return _index; }
            }

            public void Dispose()
            {
                _handleBits = null;
            }

            public bool MoveNext()
            {
                if (_toGo <= 0)
                    return false;

                _index++;
                while (!_handleBits.Get(_index))
                    _index++;

                _toGo--;
                return true;
            }

            public void Reset()
            {
                _index = -1;
                _toGo = _count;
            }

            public IEnumerator<int> GetEnumerator()
            {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }
        }

        /// <summary>
        /// A set of handles stored as one bit per handle of the master collection, with a running
        /// count; term scans fill it and Lucene uses it as a search filter.
        /// </summary>
        public class FilterCollection : DocumentCollection
        {
            private DocumentCollection _masterCollection;
            private BitArray _handleBits;
            private int _count;

            public FilterCollection(DocumentCollection masterCollection)
                : base(masterCollection._io)
            {
                _masterCollection = masterCollection;
                _handleBits = new BitArray(_masterCollection.Count);
            }

            /// <summary>
            /// The Lucene filter returns this same bit set, so later changes to the collection also
            /// change the filter.
            /// </summary>
            public Lucene.Net.Search.Filter CreateFilter()
            {
                return new Filter(_handleBits);
            }

            protected override int GetCount()
            {
                return _count;
            }

            internal override int IndexOf(int handle)
            {
                throw new NotImplementedException();
            }

            public override bool Contains(int handle)
            {
                return _handleBits.Get(handle);
            }

            internal override Lucene.Net.Documents.Document GetDocument(int handle)
            {
                return _masterCollection.GetDocument(handle);
            }

            internal override int GetItemHandle(int index)
            {
                throw new NotImplementedException();
            }

            protected override IEnumerator<int> CreateDocumentEnumerator()
            {
                return new FilterEnumerator(_handleBits, _count);
            }

            /// <summary>
            /// Setting a bit that is already set changes nothing, so duplicate handles are counted
            /// once.
            /// </summary>
            public void Or(int handle)
            {
                if (!_handleBits.Get(handle))
                {
                    _handleBits.Set(handle, true);
                    _count++;
                }
            }

            /// <summary>
            /// Clears bits missing from the other set and stops early once nothing is left.
            /// </summary>
            public void And(FilterCollection handles)
            {
                if (_count == 0)
                    return;

                for (int count = _handleBits.Count, index = 0; index < count; index++)
                    if (!handles._handleBits.Get(index) && _handleBits.Get(index))
                    {
                        _handleBits.Set(index, false);
                        _count--;
                        if (_count == 0)
                            return;
                    }
            }

            private class Filter : Lucene.Net.Search.Filter
            {
                private BitArray _bits;

                public Filter(BitArray bits)
                {
                    _bits = bits;
                }

                public override BitArray Bits(Lucene.Net.Index.IndexReader reader)
                {
                    return _bits;
                }
            }
        }

        /// <summary>
        /// A subset of a master collection built in two phases: between BeginUpdate and EndUpdate
        /// handles are marked by master position, and EndUpdate turns them into a handle list in
        /// master order.
        /// </summary>
        public class CustomCollection : DocumentCollection
        {
            private DocumentCollection _masterCollection;
            private BitArray _masterBits;
            private int _count;
            private List<int> _handles = new List<int>();

            /// <summary>
            /// The parameterless form is an empty result; it has no master, so document lookups are
            /// not available on it.
            /// </summary>
            public CustomCollection()
                : base(null)
            {
                _masterCollection = null;
            }

            public CustomCollection(DocumentCollection masterCollection)
                : base(masterCollection._io)
            {
                _masterCollection = masterCollection;
            }

            /// <summary>
            /// While an update is open the count of marked positions is reported; afterwards the
            /// size of the handle list.
            /// </summary>
            protected override int GetCount()
            {
                if (_masterBits == null)
                    return _handles.Count;
                else
                    return _count;
            }

            /// <summary>
            /// A linear search through the handle list.
            /// </summary>
            internal override int IndexOf(int handle)
            {
                return _handles.IndexOf(handle);
            }

            internal override int GetItemHandle(int index)
            {
                return _handles[index];
            }

            internal override Lucene.Net.Documents.Document GetDocument(int handle)
            {
                return _masterCollection.GetDocument(handle);
            }

            internal override DocumentKind GetKind(int handle)
            {
                return _masterCollection.GetKind(handle);
            }

            public void BeginUpdate()
            {
                _masterBits = new BitArray(_masterCollection.Count);
                _count = 0;
                _sorted = true;
            }

            /// <summary>
            /// Assumes the handle is not marked yet; Or checks first.
            /// </summary>
            public void Add(int handle)
            {
                _masterBits.Set(_masterCollection.IndexOf(handle), true);
                _count++;
            }

            public void Or(int handle)
            {
                int index = _masterCollection.IndexOf(handle);

                if (!_masterBits.Get(index))
                {
                    _masterBits.Set(index, true);
                    _count++;
                }
            }

            /// <summary>
            /// Collects handles of set positions in master order and stops when all marked ones are
            /// found; clearing the bits ends the update.
            /// </summary>
            public void EndUpdate()
            {
                _handles = new List<int>(_count);
                if (_count > 0)
                {
                    for (int index = 0; index < _masterBits.Count; index++)
                        if (_masterBits[index])
                        {
                            _handles.Add(_masterCollection.GetItemHandle(index));
                            _count--;
                            if (_count == 0)
                                break;
                        }
                }
                _masterBits = null;
            }

            protected override IEnumerator<int> CreateDocumentEnumerator()
            {
                return _handles.GetEnumerator();
            }
        }

        /// <summary>
        /// Discards everything Lucene writes to its info stream and only watches two exact
        /// messages, turning segment merging into a nested "Optimize" message.
        /// </summary>
        private class DebugInfoStream : StreamWriter
        {
            private Index _index;

            public DebugInfoStream(Index index)
                : base(Stream.Null)
            {
                _index = index;
            }

            public override void Write(string value)
            {
                if (value == "merging segments")
                    _index.OpenMessage("Optimize");
                else if (value == "segments merged")
                    _index.CloseMessage();
            }

            public override void WriteLine(string value)
            {
                Write(value);
            }

            public override Encoding Encoding
            {
                get { return Encoding.Default; }
            }
        }

        /// <summary>
        /// One highlight span: zero-based line, column within the line, and length.
        /// </summary>
        public struct SearchResult
        {
            public int Row;
            public int Column;
            public int Length;

            public SearchResult(int row, int column, int length)
            {
                this.Row = row;
                this.Column = column;
                this.Length = length;
            }
        }

        private class HookedIndexWriter : IndexWriter
        {
            private Index _index;

            public HookedIndexWriter(Index index, Lucene.Net.Store.Directory d, Analyzer a, bool create)
                : base(d, a, create)
            {
                _index = index;
            }
        }

        /// <summary>
        /// An IndexModifier whose writer is replaced with one configured for this index: unlimited
        /// field length instead of Lucene's default limit, and the shared info stream.
        /// </summary>
        private class ConfiguredIndexModifier : IndexModifier
        {
            private Index _index;

            public ConfiguredIndexModifier(Index index, Lucene.Net.Store.Directory dir, Analyzer analyzer, bool create)
                : base (dir, analyzer, create)
            {
                _index = index;

                // The writer created by the base constructor is closed so only the configured one
                // holds the index.
                if (indexWriter != null)
                {
                    indexWriter.Close();
                    indexWriter = null;
                }

                indexWriter = CreateAndConfigureWriter(directory, analyzer, create);
            }

            private IndexWriter CreateAndConfigureWriter(Lucene.Net.Store.Directory directory, Analyzer analyzer, bool create)
            {
                this.maxFieldLength = int.MaxValue;
                this.infoStream = _index.InfoStream;

                IndexWriter writer = new HookedIndexWriter(_index, directory, analyzer, create);
                writer.SetInfoStream(infoStream);
                writer.SetUseCompoundFile(useCompoundFile);
                writer.SetMaxBufferedDocs(maxBufferedDocs);
                writer.SetMaxFieldLength(maxFieldLength);
                writer.SetMergeFactor(mergeFactor);

                return writer;
            }

            /// <summary>
            /// IndexModifier switches between its reader and writer; when the writer is recreated
            /// the reader is closed first and the existing index is opened, not created again.
            /// </summary>
            protected override void CreateIndexWriter()
            {
                if (indexWriter == null)
                {
                    if (indexReader != null)
                    {
                        indexReader.Close();
                        indexReader = null;
                    }

                    indexWriter = CreateAndConfigureWriter(directory, analyzer, false);
                }
            }
        }

        /// <summary>
        /// Splits on anything that is not a letter or digit and lowercases, so "my_var" gives "my"
        /// and "var".
        /// </summary>
        private class OldSourceCodeTokenizer : LetterTokenizer
        {
            public OldSourceCodeTokenizer(TextReader input)
                : base(input)
            {
            }

            protected override bool IsTokenChar(char c)
            {
                return char.IsLetterOrDigit(c);
            }

            protected override char Normalize(char c)
            {
                return Char.ToLower(c);
            }
        }

        private enum AnalyzerMode
        {
            TokenizeQuery,
            TokenizeDocument
        }

        private abstract class AnalyzerBase : Analyzer
        {
            /// <summary>
            /// Set by CreateAnalyzer before use.
            /// </summary>
            public AnalyzerMode Mode;

            public virtual bool SupportsPhrases(AnalyzerMode mode)
            {
                return true;
            }
        }

        private class OldSourceCodeAnalyzer : AnalyzerBase
        {
            public override TokenStream TokenStream(string fieldName, TextReader reader)
            {
                return new OldSourceCodeTokenizer(reader);
            }
        }

        /// <summary>
        /// Like the old tokenizer but keeps underscores, so "my_var" stays one token.
        /// </summary>
        private class SourceCodeTokenizer : LetterTokenizer
        {
            public SourceCodeTokenizer(TextReader input)
                : base(input)
            {
            }

            protected override bool IsTokenChar(char c)
            {
                return c == '_' || char.IsLetterOrDigit(c);
            }

            protected override char Normalize(char c)
            {
                return Char.ToLower(c);
            }
        }

        private class SourceCodeAnalyzer : AnalyzerBase
        {
            public override TokenStream TokenStream(string fieldName, TextReader reader)
            {
                return new SourceCodeTokenizer(reader);
            }
        }

        /// <summary>
        /// Filters tokens from SourceCodeTokenizer, dropping long number-like tokens and, when
        /// asked, every token already seen in the same stream.
        /// </summary>
        private class ReducingSourceCodeTokenizer : SourceCodeTokenizer
        {
            /// <summary>
            /// Vowels and consonants, with y counted as a vowel, used by SoundsLikeWord.
            /// </summary>
            private static string _aChars = "aeiouy";
            private static string _mChars = "bcdfghjklmnpqrstvwxz";

            private class CaseSensitiveSortedList : List<string>, IComparer<string>
            {
                public int Compare(string x, string y)
                {
                    return String.Compare(x, y, false);
                }

                /// <summary>
                /// Keeps the list sorted by inserting at the binary search position; returns true
                /// only for the first occurrence, compared case-sensitively.
                /// </summary>
                public bool AddIfNotThere(string value)
                {
                    int index = BinarySearch(value, this);
                    if (index < 0)
                    {
                        Insert(~index, value);
                        return true;
                    }
                    else
                        return false;
                }
            }

            private CaseSensitiveSortedList _duplicates;
            private int _maxDigits;

            public ReducingSourceCodeTokenizer(TextReader input, bool skipDuplicates, int maxDigits)
                : base(input)
            {
                if (skipDuplicates)
                    _duplicates = new CaseSensitiveSortedList();
                else
                    _duplicates = null;

                _maxDigits = maxDigits;
            }

            /// <summary>
            /// Rejects tokens with one character four times in a row, or five vowels or five
            /// consonants in a row; for "strengths" the consonants after the 'e' reach five at the
            /// final 's', so false.
            /// </summary>
            private static bool SoundsLikeWord(string token)
            {
                char previousChar = '\0';
                int previousCharRepeated = 0;

                int aCount = 0;
                int mCount = 0;

                for (int i = 0; i < token.Length; i++)
                {
                    char c = token[i];
                    if (c == previousChar)
                    {
                        previousCharRepeated++;
                        if (previousCharRepeated >= 4)
                            return false;
                    }
                    else
                    {
                        previousChar = c;
                        previousCharRepeated = 1;
                    }

                    c = char.ToLowerInvariant(c);
                    if (_aChars.IndexOf(c) >= 0)
                    {
                        aCount++;
                        mCount = 0;
                        if (aCount >= 5)
                            return false;
                    }
                    else
                        if (_mChars.IndexOf(c) >= 0)
                        {
                            mCount++;
                            aCount = 0;
                            if (mCount >= 5)
                                return false;
                        }
                        else
                        {
                            aCount = 0;
                            mCount = 0;
                        }
                }

                return true;
            }

            /// <summary>
            /// A token starting with a digit and longer than _maxDigits is rejected when every
            /// later character is a hexadecimal digit; with a limit of 8, "123456789" and
            /// "1deadbeef" are dropped, while "12345678" and "0x1234ff00" are kept.
            /// </summary>
            protected virtual bool IsAcceptable(string token)
            {
                if (char.IsDigit(token[0]) && token.Length > _maxDigits)
                {
                    for (int i = 1; i < token.Length; i++)
                    {
                        char c = char.ToUpper(token[i]);
                        if ((c >= '0' && c <= '9')
                            || (c >= 'A' && c <= 'F'))
                            continue;

                        return true;
                    }

                    return false;
                }

                return true;
            }

            /// <summary>
            /// Skips rejected tokens and, with duplicate skipping, tokens already returned, so a
            /// document indexes each distinct term once.
            /// </summary>
            public override Token Next()
            {
                Token result;
                while (true)
                {
                    result = base.Next();
                    if (result == null)
                        return null;

                    string token = result.TermText();
                    if (!IsAcceptable(token))
                        continue;

                    if (_duplicates == null)
                        return result;

                    if (_duplicates.AddIfNotThere(token))
                        break;
                }

                return result;
            }

            public override void Close()
            {
                base.Close();
                if (_duplicates != null)
                {
                    _duplicates.Clear();
                    _duplicates = null;
                }
            }
        }

        private class ReducingSourceCodeAnalyzer : AnalyzerBase
        {
            /// <summary>
            /// Duplicates are skipped only when tokenizing documents; queries keep every token.
            /// </summary>
            protected bool CanSkipDuplicates(AnalyzerMode mode)
            {
                switch (mode)
                {
                    case AnalyzerMode.TokenizeQuery:
                        return false;
                    case AnalyzerMode.TokenizeDocument:
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Numeric tokens are limited to 4 characters in this version.
            /// </summary>
            public override TokenStream TokenStream(string fieldName, TextReader reader)
            {
                return new ReducingSourceCodeTokenizer(reader, CanSkipDuplicates(Mode), 4);
            }

            /// <summary>
            /// Documents tokenized with duplicate skipping lose token positions, so phrase queries
            /// are reported as unsupported for them.
            /// </summary>
            public override bool SupportsPhrases(AnalyzerMode mode)
            {
                return !CanSkipDuplicates(mode);
            }
        }

        /// <summary>
        /// Same as the previous version but accepts numeric tokens up to 8 characters.
        /// </summary>
        private class ReducingSourceCodeAnalyzerV2 : ReducingSourceCodeAnalyzer
        {
            public override TokenStream TokenStream(string fieldName, TextReader reader)
            {
                return new ReducingSourceCodeTokenizer(reader, CanSkipDuplicates(Mode), 8);
            }
        }

        /// <summary>
        /// State of one phrase search, passed by reference so the start index and offsets updated
        /// in recursive calls reach the caller.
        /// </summary>
        private struct SearchContext
        {
            public string Text;
            public TextReader TextStream;
            public string Phrase;
            public bool CaseSensitive;
            public bool WholeWords;
            public bool AllOccurencies;
            public int StartIndex;
            public int[] Offsets;

            /// <summary>
            /// Grows the array by one per match, keeping matches in the order found.
            /// </summary>
            public void AddOffset(int offset)
            {
                if (Offsets == null)
                    Offsets = new int[] { offset };
                else
                {
                    Array.Resize(ref Offsets, Offsets.Length + 1);
                    Offsets[Offsets.Length - 1] = offset;
                }
            }
        }

        /// <summary>
        /// Binary is zero, meaning only the absence of Indexed; kinds are compared as whole
        /// combinations.
        /// </summary>
        [Flags]
        public enum DocumentKind
        {
            Binary = 0,
            Indexed = 1,
            Deleted = 2,
            Cached = 4
        }

        protected enum FileIndexOption
        {
            DoNotInclude = 0,
            IndexHeader = 1,
            IndexHeaderAndContents = 2
        }

        /// <summary>
        /// Query trees are built with the New factories; Results caches the executed result of each
        /// node and Phrases lists phrases for highlighting.
        /// </summary>
        public abstract class Query
        {
            public static Query New(string phrase, bool caseSensitive, bool wholeWords, StringFilter fileFilter)
            {
                return new SimpleQuery
                {
                    Phrase = phrase,
                    CaseSensitive = caseSensitive,
                    WholeWords = wholeWords,
                    FileFilter = fileFilter
                };
            }

            public static Query New(Query left, SetCombineMode mode, string phrase, bool caseSensitive, bool wholeWords, StringFilter fileFilter)
            {
                return New(left, mode, New(phrase, caseSensitive, wholeWords, fileFilter));
            }

            /// <summary>
            /// None returns the right query alone; And needs both sides; Or returns whichever side
            /// exists; AndNot needs a left side and returns it alone without a right side, and its
            /// right side adds no highlights.
            /// </summary>
            public static Query New(Query left, SetCombineMode mode, Query right)
            {
                switch (mode)
                {
                    case SetCombineMode.None:
                        return right;
                    case SetCombineMode.And:
                        if (left == null || right == null)
                            return null;
                        return new CombinedQuery
                        {
                            CombineMode = mode,
                            Left = left,
                            LeftAddsToResultSet = true,
                            Right = right,
                            RightAddsToResultSet = true
                        };
                    case SetCombineMode.Or:
                        {
                            if (left == null)
                                return right;

                            if (right == null)
                                return left;

                            return new CombinedQuery
                            {
                                CombineMode = mode,
                                Left = left,
                                LeftAddsToResultSet = true,
                                Right = right,
                                RightAddsToResultSet = true
                            };
                        }
                    case SetCombineMode.AndNot:
                        if (left == null)
                            return null;

                        if (right == null)
                            return left;

                        return new CombinedQuery
                        {
                            CombineMode = mode,
                            Left = left,
                            LeftAddsToResultSet = true,
                            Right = right,
                            RightAddsToResultSet = false
                        };
                    default:
                        throw new NotImplementedException();
                }
            }

            public DocumentCollection Results;
            public abstract string[] Phrases { get; }
        }

        private class SimpleQuery : Query
        {
            public string Phrase;
            public bool CaseSensitive;
            public bool WholeWords;
            public StringFilter FileFilter;

            public override string[] Phrases
            {
                get
                {
                    if (Phrase == null)
                        return new string[] { };
                    return new string[] { Phrase };
                }
            }
        }

        private class CombinedQuery : Query
        {
            public SetCombineMode CombineMode;
            public Query Left;
            public Query Right;
            public bool LeftAddsToResultSet;
            public bool RightAddsToResultSet;

            /// <summary>
            /// Collects distinct non-empty phrases, left side first, from sides that add to the
            /// result set.
            /// </summary>
            public override string[] Phrases
            {
                get
                {
                    List<string> result = new List<string>();
                    if (Left != null && LeftAddsToResultSet)
                        foreach (string phrase in Left.Phrases)
                            if (!string.IsNullOrEmpty(phrase))
                                if (!result.Contains(phrase))
                                    result.Add(phrase);

                    if (Right != null && RightAddsToResultSet)
                        foreach (string phrase in Right.Phrases)
                            if (!string.IsNullOrEmpty(phrase))
                                if (!result.Contains(phrase))
                                    result.Add(phrase);

                    return result.ToArray();
                }
            }
        }

        private class SearchResults : List<SearchResult>, IComparer<SearchResult>
        {
            /// <summary>
            /// Orders by line, then column.
            /// </summary>
            public int Compare(SearchResult x, SearchResult y)
            {
                int result = x.Row - y.Row;
                if (result == 0)
                    result = x.Column - y.Column;

                return result;
            }

            /// <summary>
            /// Sorts with this class's own comparer.
            /// </summary>
            public void Sort()
            {
                Sort(this);
            }
        }

        public enum SetCombineMode
        {
            None,
            Or,
            And,
            AndNot
        }

        /// <summary>
        /// Walks index terms of one field, starting at a start term; only terms at least as long as
        /// the start text are returned, and terms of other fields are skipped rather than ending
        /// the walk.
        /// </summary>
        private class TermEnumerator : IEnumerator<string>, IEnumerable<string>
        {
            private TermEnum _enum;
            private Index _parent;
            private string _documentField;
            private string _start;
            private bool _useTermSeek;
            private bool _currentAvailable;

            public TermEnumerator(Index parent, string documentField, string start, bool useTermSeek)
            {
                _parent = parent;
                _documentField = documentField;
                _start = start;
                _useTermSeek = useTermSeek;
                Reset();
            }

            public string Current
            {
                get { return _enum.Term().Text(); }
            }

            object IEnumerator.Current
            {
                get { return _enum.Term().Text(); }
            }

            public void Dispose()
            {
                _enum.Close();
                _enum = null;
            }

            public bool MoveNext()
            {
                while (true)
                {
                    // Lucene positions a term enumeration on its first term, so that term is
                    // returned before Next is first called.
                    if (!_currentAvailable && !_enum.Next())
                        return false;

                    _currentAvailable = false;

                    Term term = _enum.Term();
                    if (term == null)
                        return false;

                    if (term.Field() == _documentField
                        && term.Text().Length >= _start.Length)
                        return true;
                }
            }

            /// <summary>
            /// Opens a new term enumeration from the start term each time.
            /// </summary>
            public void Reset()
            {
                Term term = _parent.CreateSearchStartTerm(_documentField, _start, _useTermSeek);
                _enum = _parent.Reader.Terms(term);
                _currentAvailable = true;
            }

            public IEnumerator<string> GetEnumerator()
            {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }
        }

        /// <summary>
        /// Walks the documents containing one exact term.
        /// </summary>
        private class TermDocsEnumerator : IEnumerator<int>, IEnumerable<int>
        {
            private TermDocs _enum;
            private Index _parent;
            private string _documentField;
            private string _start;
            private bool _currentAvailable;

            public TermDocsEnumerator(Index parent, string documentField, string start)
            {
                _parent = parent;
                _documentField = documentField;
                _start = start;
                Reset();
            }

            public int Current
            {
                get { return _enum.Doc(); }
            }

            object IEnumerator.Current
            {
                get { return _enum.Doc(); }
            }

            public void Dispose()
            {
                _enum.Close();
                _enum = null;
            }

            public bool MoveNext()
            {
                if (!_currentAvailable && !_enum.Next())
                    return false;

                _currentAvailable = false;
                return true;
            }

            public void Reset()
            {
                Term term = _parent.CreateSearchStartTerm(_documentField, _start, true);
                _enum = _parent.Reader.TermDocs(term);
                // A term document enumeration starts before its first document, so MoveNext must
                // call Next first.
                _currentAvailable = false;
            }

            public IEnumerator<int> GetEnumerator()
            {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }
        }

        /// <summary>
        /// Forwards SingleProgress calls to the observer; ranges must start at 0 and Aborted
        /// reflects an observer interrupt request.
        /// </summary>
        private class ProgressAdapter : SingleProgress
        {
            private Index _parent;

            public ProgressAdapter(Index parent)
            {
                _parent = parent;
            }

            protected override void DoOpen(ulong min, ulong max)
            {
                if (min != 0)
                    throw new ArgumentException();
                _parent.OpenProgress(null, (int)max);
            }

            protected override bool DoStep(ulong value)
            {
                return _parent.ShowProgress((int)value);
            }

            protected override void DoClose()
            {
                _parent.CloseProgress();
            }

            protected override void DoWrite(string message)
            {
                _parent.ShowMessage(message);
            }

            public override bool Aborted
            {
                get
                {
                    return _parent.InterruptRequested();
                }
            }
        }

        /// <summary>
        /// Paces indexing progress: files under the seed folders are counted on a background
        /// thread, and until the total is known steps only check for aborts, after which the
        /// progress window opens with the total.
        /// </summary>
        private class Updater : IDisposable
        {
            /// <summary>
            /// Total files expected, written by the constructor and by the counting callback.
            /// </summary>
            private int _count;
            private int _step;
            private bool _progressActive;
            private FileCounter _fileCounter;
            private IAsyncResult _fileCounterResult;
            /// <summary>
            /// Set by the counting callback so the next checked step opens the progress window.
            /// </summary>
            private bool _activateProgress;
            private Index _parent;
            private bool _stopCounting;
            private IProgress _progress;
            public SortedFileNameList Survivers;

            /// <summary>
            /// Counts calls since the last progress check.
            /// </summary>
            private int _stepLimit;

            /// <summary>
            /// Read by the counting thread between folders.
            /// </summary>
            public void StopCounting()
            {
                _stopCounting = true;
            }

            /// <remarks>
            /// Not every time is the progress window displayed.
            /// </remarks>
            private void OpenProgress()
            {
                // Cleared first so the window opens only once; _updaterVisible makes
                // InternalAddFile buffer count updates while it is shown.
                _activateProgress = false;
                _progressActive = true;
                _progress.Open(0, (ulong)_count);

                _parent._updaterVisible = true;
            }
            private delegate int FileCounter(Reader io, List<string> folders);

            /// <summary>
            /// Seeds that are files are counted at once; if no seed is a folder the progress opens
            /// immediately, otherwise the folders are counted asynchronously.
            /// </summary>
            public Updater(Index parent, string[] seeds, IProgress progress)
            {
                _parent = parent;
                if (progress == null)
                    _progress = _parent.CreateProgressAdapter();
                else
                    _progress = progress;

                List<string> folders = new List<string>();

                foreach (string seed in seeds)
                {
                    if (_parent._io.DirectoryExists(seed))
                        folders.Add(seed);
                    else if (_parent._io.FileExists(seed))
                        _count++;
                }

                if (folders.Count == 0)
                    OpenProgress();
                else
                {
                    _fileCounter = new FileCounter(CountFiles);
                    _fileCounterResult = _fileCounter.BeginInvoke(_parent._io, folders, FileCounterCompleted, null);
                }
            }

            /// <summary>
            /// Checks progress only on every eleventh call; before the window is open it only
            /// checks for an abort. _step counts every call and is the reported position.
            /// </summary>
            public bool Step()
            {
                bool result = true;
                _stepLimit++;

                if (_stepLimit > 10)
                {
                    _stepLimit = 0;
                    if (_activateProgress)
                        OpenProgress();

                    if (_progressActive)
                        result = _progress.Step((ulong)_step);
                    else
                        result = !_progress.Aborted;
                }

                _step++;
                return result;
            }

            /// <remarks>
            /// It's like the opposite of Updater.Close
            /// </remarks>
            private void FileCounterCompleted(IAsyncResult result)
            {
                // Taking the delegate atomically lets only one of this callback and Close call
                // EndInvoke; if Close took it first the count is discarded.
                FileCounter counter = System.Threading.Interlocked.Exchange(ref _fileCounter, null);
                if (counter != null)
                {
                    _count += counter.EndInvoke(result);
                    _activateProgress = true;
                }
            }

            /// <summary>
            /// Counts files breadth first, appending subfolders to the queue; a stop request makes
            /// it return 0, and the reader's thread connection is released on every exit.
            /// </summary>
            private int CountFiles(Reader io, List<string> folders)
            {
                try
                {
                    int count = 0;
                    while (folders.Count > 0)
                    {
                        if (_stopCounting)
                            return 0;

                        string folder = folders[0];
                        folders.RemoveAt(0);

                        count += io.GetFiles(folder).Count;
                        foreach (string item in io.GetDirectories(folder))
                            folders.Add(item);
                    }

                    return count;
                }
                finally
                {
                    io.DisconnectThread();
                }
            }

            /// <remarks>
            /// Counter thread must be closed before the progress window.
            /// Forcing the thread to close is a special and dangerous thing.
            /// </remarks>
            private void Close()
            {
                // The field is taken and cleared in one step before the join, so the completion
                // callback does not call EndInvoke a second time.
                FileCounter counter = System.Threading.Interlocked.Exchange(ref _fileCounter, null);
                // EndInvoke waits for CountFiles to return, and setting the stop flag first limits
                // the wait to the folder being listed.
                if (counter != null)
                {
                    _stopCounting = true;
                    counter.EndInvoke(_fileCounterResult);
                }

                if (_progressActive)
                  _progress.Close();
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                Close();
            }

            ~Updater()
            {
                Dispose(false);
            }
        }

        /// <summary>
        /// Names of the Lucene fields; existing indexes are read with these names.
        /// </summary>
        private class DocumentFields
        {
            public const string Path = "path";

            public const string Contents = "contents";

            public const string Flags = "flags";
        }

        /// <summary>
        /// Per-document file state, serialized as a 64-bit word whose top byte holds the flags and
        /// whose lower 56 bits hold the size, then the write time, then the cache id only when
        /// cached.
        /// </summary>
        internal class DocumentFlags
        {
            /// <summary>
            /// Header bits: 1 marks a document whose contents were not indexed, 2 one with a cached
            /// copy.
            /// </summary>
            private const byte HeaderBitBinary = 1;
            private const byte HeaderBitCached = 2;
            private const int HeaderShift = 56;
            /// <summary>
            /// Masks the lower 56 bits, where the file size is kept.
            /// </summary>
            private const long HeaderUnMask = 0xFFFFFFFFFFFFFF;

            public DateTime LastWriteTime;
            public bool Indexed;
            public long Length;
            public uint CacheId;

            /// <summary>
            /// Flags read from a document without a flags field have Length -1.
            /// </summary>
            public bool Valid
            {
                get { return Length >= 0; }
            }

            public bool Cached
            {
                get { return CacheId != NoCacheId; }
            }

            public DocumentFlags()
            {
            }

            public DocumentFlags(byte[] bytes)
            {
                SetBytes(bytes);
            }

            public DocumentFlags(Reader io, string fileName, bool indexContents, uint cacheId)
            {
                Entry info = io.GetFileInfo(fileName);
                this.LastWriteTime = info.LastWriteTime;
                this.Length = info.Size;
                this.Indexed = indexContents;
                this.CacheId = cacheId;
            }

            /// <summary>
            /// Produces 16 bytes, or 20 when cached; for example an indexed cached file of 1500
            /// bytes starts with 2 shifted left by 56 combined with 1500.
            /// </summary>
            public byte[] GetBytes()
            {
                byte[] result;
                if (Cached)
                    result = new byte[20];
                else
                    result = new byte[16];

                BinaryWriter bw = new BinaryWriter(new MemoryStream(result));
                try
                {
                    byte header = 0;
                    if (!Indexed)
                        header |= HeaderBitBinary;

                    if (Cached)
                        header |= HeaderBitCached;

                    long headerL = ((long)header) << HeaderShift;

                    long lengthL = headerL | Length;

                    bw.Write(lengthL);
                    bw.Write(LastWriteTime.ToBinary());

                    if (Cached)
                        bw.Write(CacheId);
                }
                finally
                {
                    bw.Close();
                }

                return result;
            }

            /// <summary>
            /// A null value marks the flags invalid and assumes indexed; when the cached bit is
            /// absent CacheId stays NoCacheId.
            /// </summary>
            public void SetBytes(byte[] value)
            {
                if (value == null)
                {
                    Length = -1;
                    Indexed = true;
                    return;
                }

                BinaryReader br = new BinaryReader(new MemoryStream(value));
                try
                {
                    long lengthL = br.ReadInt64();

                    byte header = (byte)(lengthL >> HeaderShift);
                    Indexed = (header & HeaderBitBinary) == 0;
                    Length = lengthL & HeaderUnMask;

                    LastWriteTime = DateTime.FromBinary(br.ReadInt64());

                    if ((header & HeaderBitCached) != 0)
                        CacheId = br.ReadUInt32();
                }
                finally
                {
                    br.Close();
                }
            }
        }

        /// <summary>
        /// Paths kept in AllDocumentsCollection.Compare order so Contains can use binary search;
        /// Add does not sort, so paths must be added in that order.
        /// </summary>
        internal class SortedFileNameList
        {
            private List<string> _items;

            public SortedFileNameList(int capacity)
            {
                _items = new List<string>(capacity);
            }

            /// <summary>
            /// Sorts the source first, so the paths are read in the required order.
            /// </summary>
            public SortedFileNameList(DocumentCollection source)
            {
                int count = source.Count;
                _items = new List<string>(count);
                source.Sorted = true;
                for (int i = 0; i < count; i++)
                    Add(source[i]);
            }

            public void Add(string fileName)
            {
                _items.Add(fileName);
            }

            /// <summary>
            /// Matching is case-insensitive, so "C:\A.txt" is found as "c:\a.txt".
            /// </summary>
            public bool Contains(string fileName)
            {
                return _items.BinarySearch(fileName, new Comparer()) >= 0;
            }

            private class Comparer : IComparer<string>
            {
                public int Compare(string x, string y)
                {
                    return AllDocumentsCollection.Compare(x, y);
                }
            }
        }

        /// <summary>
        /// Reports archive progress, updating at most every 16 KiB by default or every 1/500 of the
        /// total when that is smaller; for a total of 1,000,000 the step size becomes 2000.
        /// </summary>
        private class ZipProgress : SingleProgress
        {
            private Index _parent;
            private bool _interruptEnabled;

            public ZipProgress(Index parent, bool interruptEnabled)
            {
                _parent = parent;
                _interruptEnabled = interruptEnabled;
                base.Treshold = 16 * 1024;
            }

            public bool InterruptEnabled
            {
                get { return _interruptEnabled; }
                set { _interruptEnabled = value; }
            }

            protected override void DoOpen(ulong min, ulong max)
            {
                if (min != 0)
                    throw new ArgumentException();
                // A total under 500 gives 0, which keeps the default step size.
                ulong newTreshold = max / 500;
                if (newTreshold > 0
                    && newTreshold < Treshold)
                    Treshold = newTreshold;
                _parent.OpenProgress(null, Convert.ToInt32(max));
            }

            /// <summary>
            /// With interrupts disabled the observer cannot stop the operation.
            /// </summary>
            protected override bool DoStep(ulong value)
            {
                bool result = _parent.ShowProgress(Convert.ToInt32(value));
                if (_interruptEnabled)
                    return result;
                else
                    return true;
            }

            protected override void DoClose()
            {
                _parent.CloseProgress();
            }
        }

        /// <summary>
        /// Progress for searches, forwarding messages as well; InternalFind creates it with
        /// interrupts enabled.
        /// </summary>
        private class SearchProgress : SlicedProgress
        {
            private Index _parent;
            private bool _interruptEnabled;

            public SearchProgress(Index parent, bool interruptEnabled)
            {
                _parent = parent;
                _interruptEnabled = interruptEnabled;
            }

            public bool InterruptEnabled
            {
                get { return _interruptEnabled; }
                set { _interruptEnabled = value; }
            }

            protected override void DoOpen(ulong min, ulong max)
            {
                _parent.OpenProgress(null, Convert.ToInt32(max));
            }

            protected override bool DoStep(ulong value)
            {
                bool result = _parent.ShowProgress(Convert.ToInt32(value));
                if (_interruptEnabled)
                    return result;
                else
                    return true;
            }

            protected override void DoClose()
            {
                _parent.CloseProgress();
            }

            protected override void DoWrite(string message)
            {
                _parent.ShowMessage(message);
            }
        }

        /// <summary>
        /// Update rebuilds any index whose stored version differs from this.
        /// </summary>
        private const string RecommendedAnalyzerVersion = "3";

        /// <summary>
        /// Names of the store files for settings and for the sorted handle order.
        /// </summary>
        private const string _settingsFile = "index.ini";
        private const string _pathSortFile = "filenames.sort";

        /// <summary>
        /// Buffered counts and their pending flags, sent by ShowProgress or flushed directly.
        /// </summary>
        private IIndexObserver _observer;
        private int _documentCount;
        private bool _sendDocumentCount;

        private int _foundDocumentCount;
        private bool _sendFoundDocumentCount;

        private string _lastShowMessage;
        private string _fileName;

        /// <summary>
        /// Decides whether parsers read files directly or through a copy in the store.
        /// </summary>
        private bool _usesNativeIO;

        /// <remarks>
        /// 0: uncached files
        /// >0: cached files
        /// Initialized from .ini file on first use.
        /// </remarks>
        private uint _cachedDocumentIdSeed = NoCacheId;

        private const uint NoCacheId = 0;

        private DocumentCollection _documents;

        /// <summary>
        /// The reader and writer are not kept open together; BeginUpdate closes the reader and
        /// EndUpdate closes the writer.
        /// </summary>
        private IndexModifier _writer;
        private IndexReader _reader;
        /// <summary>
        /// Nesting depth of BeginUpdate calls.
        /// </summary>
        private int _updateCounter;

        private StreamWriter _infoStream;

        private Updater _updater;
        /// <summary>
        /// True while the updater's progress window is shown.
        /// </summary>
        private bool _updaterVisible;

        private bool _modified;
        /// <summary>
        /// Size of the preview used for parser matching and the binary test, in bytes or
        /// characters.
        /// </summary>
        private const int FilePreviewBufferLength = 512;
    }
}
