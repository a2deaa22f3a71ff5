// Stands in for Lucene.Net 2.0 (Lucene.Net.Index: writing): only the members this program calls,
// written for it. The registry serves Lucene.Net 4.8 alone, whose API differs.
using System;
using System.Collections.Generic;
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Directory = Lucene.Net.Store.Directory;

namespace Lucene.Net.Index
{
    /// <summary>
    /// Adds documents to the index in a Directory. Added documents are inverted in memory and
    /// merged into the index file on Optimize or Close. The compound file, buffering and merge
    /// settings are accepted but have no effect on this single-file format.
    /// </summary>
    public class IndexWriter
    {
        private class Postings
        {
            public int DocFreq;
            public ByteList Data = new ByteList(8);
            public int CurrentDoc = -1;
            public int Count;
            public int Head;
            public int Tail;
        }

        private Directory _directory;
        private Analyzer _analyzer;
        private SegmentsFile _file;
        private bool _changed;
        private StreamWriter _infoStream;
        private int _maxFieldLength = 10000;
        private bool _useCompoundFile = true;
        private int _maxBufferedDocs = 10;
        private int _mergeFactor = 10;
        private List<byte[]> _pendingStored = new List<byte[]>();
        private Dictionary<string, Dictionary<string, Postings>> _pendingTerms = new Dictionary<string, Dictionary<string, Postings>>();
        private List<int> _chainPosition = new List<int>();
        private List<int> _chainNext = new List<int>();

        /// <summary>
        /// With create, an empty index replaces whatever the Directory held and is written at
        /// once. Otherwise the existing index is loaded and appended to.
        /// </summary>
        public IndexWriter(Directory d, Analyzer a, bool create)
        {
            _directory = d;
            _analyzer = a;
            if (create)
            {
                _file = new SegmentsFile();
                _file.Save(d);
            }
            else
                _file = SegmentsFile.Load(d);
        }

        private void EnsureOpen()
        {
            if (_file == null)
                throw new InvalidOperationException("The IndexWriter is closed.");
        }

        public void SetInfoStream(StreamWriter infoStream)
        {
            _infoStream = infoStream;
        }

        public void SetUseCompoundFile(bool value)
        {
            _useCompoundFile = value;
        }

        public void SetMaxBufferedDocs(int maxBufferedDocs)
        {
            if (maxBufferedDocs < 2)
                throw new ArgumentException("maxBufferedDocs must at least be 2");
            _maxBufferedDocs = maxBufferedDocs;
        }

        public void SetMaxFieldLength(int maxFieldLength)
        {
            _maxFieldLength = maxFieldLength;
        }

        public void SetMergeFactor(int mergeFactor)
        {
            if (mergeFactor < 2)
                throw new ArgumentException("mergeFactor cannot be less than 2");
            _mergeFactor = mergeFactor;
        }

        public int DocCount()
        {
            EnsureOpen();
            return _file.MaxDoc - _file.DeletedCount + _pendingStored.Count;
        }

        /// <summary>
        /// Stores the stored fields and indexes the indexed ones: untokenized values as one term,
        /// tokenized ones through the analyzer, with consecutive positions per field name and at
        /// most maxFieldLength tokens per field name. A document that fails leaves no trace.
        /// </summary>
        public void AddDocument(Document doc)
        {
            EnsureOpen();
            int docNumber = _file.MaxDoc + _pendingStored.Count;
            byte[] stored = SegmentsFile.EncodeStoredFields(doc);
            List<Postings> touched = new List<Postings>();
            Dictionary<string, int> lengths = new Dictionary<string, int>();
            try
            {
                foreach (Field field in doc.Fields)
                {
                    if (!field.IsIndexed)
                        continue;

                    Dictionary<string, Postings> terms;
                    if (!_pendingTerms.TryGetValue(field.Name, out terms))
                    {
                        terms = new Dictionary<string, Postings>();
                        _pendingTerms[field.Name] = terms;
                    }
                    int length;
                    lengths.TryGetValue(field.Name, out length);

                    if (!field.IsTokenized)
                        AddPosition(terms, field.StringValue, length++, docNumber, touched);
                    else
                    {
                        TokenStream stream = _analyzer.TokenStream(field.Name, field.ReaderValue ?? new StringReader(field.StringValue));
                        try
                        {
                            Token token;
                            while (length < _maxFieldLength && (token = stream.Next()) != null)
                                AddPosition(terms, token.TermText(), length++, docNumber, touched);
                        }
                        finally
                        {
                            stream.Close();
                        }
                    }
                    lengths[field.Name] = length;
                }

                foreach (Postings postings in touched)
                {
                    postings.DocFreq++;
                    postings.Data.WriteVInt(docNumber);
                    postings.Data.WriteVInt(postings.Count);
                    int previous = 0;
                    for (int link = postings.Head; link >= 0; link = _chainNext[link])
                    {
                        postings.Data.WriteVInt(_chainPosition[link] - previous);
                        previous = _chainPosition[link];
                    }
                }
                _pendingStored.Add(stored);
            }
            finally
            {
                foreach (Postings postings in touched)
                    postings.CurrentDoc = -1;
                _chainPosition.Clear();
                _chainNext.Clear();
            }
        }

        /// <summary>
        /// Records a position of a term in the current document. The positions of all terms of
        /// the document share one list, chained per term.
        /// </summary>
        private void AddPosition(Dictionary<string, Postings> terms, string text, int position, int docNumber, List<Postings> touched)
        {
            Postings postings;
            if (!terms.TryGetValue(text, out postings))
            {
                postings = new Postings();
                terms[text] = postings;
            }

            int link = _chainPosition.Count;
            _chainPosition.Add(position);
            _chainNext.Add(-1);
            if (postings.CurrentDoc != docNumber)
            {
                postings.CurrentDoc = docNumber;
                postings.Head = link;
                postings.Count = 0;
                touched.Add(postings);
            }
            else
                _chainNext[postings.Tail] = link;
            postings.Tail = link;
            postings.Count++;
        }

        /// <summary>
        /// Merges the documents added since the last flush into the in-memory index. Their
        /// numbers follow the existing ones, so their postings go after the existing postings.
        /// </summary>
        private void Flush()
        {
            if (_pendingStored.Count == 0)
                return;

            List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();
            int pendingLength = 0;
            foreach (KeyValuePair<string, Dictionary<string, Postings>> field in _pendingTerms)
                foreach (KeyValuePair<string, Postings> term in field.Value)
                    if (term.Value.DocFreq > 0)
                    {
                        keys.Add(new KeyValuePair<string, string>(field.Key, term.Key));
                        pendingLength += term.Value.Data.Length;
                    }
            keys.Sort((x, y) => SegmentsFile.Compare(x.Key, x.Value, y.Key, y.Value));

            SegmentsFile old = _file;
            SegmentsFile merged = new SegmentsFile();
            int capacity = old.TermCount + keys.Count;
            List<string> fields = new List<string>(capacity);
            List<string> texts = new List<string>(capacity);
            List<int> docFreqs = new List<int>(capacity);
            List<int> starts = new List<int>(capacity + 1);
            ByteList data = new ByteList(old.PostingData.Length + pendingLength);
            starts.Add(0);
            int i = 0;
            int j = 0;
            while (i < old.TermCount || j < keys.Count)
            {
                int compare;
                if (i == old.TermCount)
                    compare = 1;
                else if (j == keys.Count)
                    compare = -1;
                else
                    compare = SegmentsFile.Compare(old.TermFields[i], old.TermTexts[i], keys[j].Key, keys[j].Value);

                int docFreq = 0;
                if (compare <= 0)
                {
                    fields.Add(old.TermFields[i]);
                    texts.Add(old.TermTexts[i]);
                    docFreq += old.DocFreqs[i];
                    data.Append(old.PostingData, old.PostingStarts[i], old.PostingStarts[i + 1] - old.PostingStarts[i]);
                    i++;
                }
                if (compare >= 0)
                {
                    Postings postings = _pendingTerms[keys[j].Key][keys[j].Value];
                    if (compare > 0)
                    {
                        fields.Add(keys[j].Key);
                        texts.Add(keys[j].Value);
                    }
                    docFreq += postings.DocFreq;
                    postings.Data.AppendTo(data);
                    j++;
                }
                docFreqs.Add(docFreq);
                starts.Add(data.Length);
            }
            merged.TermFields = fields.ToArray();
            merged.TermTexts = texts.ToArray();
            merged.DocFreqs = docFreqs.ToArray();
            merged.PostingStarts = starts.ToArray();
            merged.PostingData = data.ToArray();

            ByteList stored = new ByteList(old.StoredData.Length);
            stored.Append(old.StoredData, 0, old.StoredData.Length);
            merged.StoredStarts = new int[old.MaxDoc + _pendingStored.Count + 1];
            Array.Copy(old.StoredStarts, merged.StoredStarts, old.MaxDoc + 1);
            for (int n = 0; n < _pendingStored.Count; n++)
            {
                stored.Append(_pendingStored[n], 0, _pendingStored[n].Length);
                merged.StoredStarts[old.MaxDoc + n + 1] = stored.Length;
            }
            merged.StoredData = stored.ToArray();

            merged.MaxDoc = old.MaxDoc + _pendingStored.Count;
            merged.Deleted = old.Deleted;
            Array.Resize(ref merged.Deleted, merged.MaxDoc);
            merged.DeletedCount = old.DeletedCount;

            _file = merged;
            _pendingStored.Clear();
            _pendingTerms.Clear();
            _changed = true;
        }

        /// <summary>
        /// Merges the added documents, drops the deleted ones (renumbering the others in order)
        /// and writes the index. The info stream gets "merging segments" and "segments merged".
        /// </summary>
        public void Optimize()
        {
            EnsureOpen();
            if (_infoStream != null)
                _infoStream.WriteLine("merging segments");
            try
            {
                Flush();
                if (_file.DeletedCount > 0)
                {
                    _file.Compact();
                    _changed = true;
                }
                if (_changed)
                    _file.Save(_directory);
                _changed = false;
            }
            finally
            {
                if (_infoStream != null)
                    _infoStream.WriteLine("segments merged");
            }
        }

        /// <summary>
        /// Writes what was added to the Directory. Deleted documents stay until Optimize.
        /// </summary>
        public void Close()
        {
            if (_file == null)
                return;

            Flush();
            if (_changed)
                _file.Save(_directory);
            _file = null;
            _changed = false;
        }
    }

    /// <summary>
    /// Switches between an IndexWriter (adding, optimizing) and an IndexReader (deleting) over the
    /// same Directory, so that only one of them is open at a time.
    /// </summary>
    public class IndexModifier
    {
        protected IndexWriter indexWriter;
        protected IndexReader indexReader;
        protected Directory directory;
        protected Analyzer analyzer;
        protected StreamWriter infoStream;
        protected bool useCompoundFile = true;
        protected int maxBufferedDocs = 10;
        protected int maxFieldLength = 10000;
        protected int mergeFactor = 10;
        private bool _open;

        public IndexModifier(Directory directory, Analyzer analyzer, bool create)
        {
            this.directory = directory;
            this.analyzer = analyzer;
            indexWriter = new IndexWriter(directory, analyzer, create);
            _open = true;
        }

        private void EnsureOpen()
        {
            if (!_open)
                throw new InvalidOperationException("The IndexModifier is closed.");
        }

        /// <summary>
        /// Closes an open reader and opens a writer configured from the protected fields.
        /// </summary>
        protected virtual void CreateIndexWriter()
        {
            if (indexWriter == null)
            {
                if (indexReader != null)
                {
                    indexReader.Close();
                    indexReader = null;
                }

                indexWriter = new IndexWriter(directory, analyzer, false);
                indexWriter.SetInfoStream(infoStream);
                indexWriter.SetUseCompoundFile(useCompoundFile);
                indexWriter.SetMaxBufferedDocs(maxBufferedDocs);
                indexWriter.SetMaxFieldLength(maxFieldLength);
                indexWriter.SetMergeFactor(mergeFactor);
            }
        }

        private void CreateIndexReader()
        {
            if (indexReader == null)
            {
                if (indexWriter != null)
                {
                    indexWriter.Close();
                    indexWriter = null;
                }
                indexReader = IndexReader.Open(directory);
            }
        }

        public void AddDocument(Document doc)
        {
            EnsureOpen();
            CreateIndexWriter();
            indexWriter.AddDocument(doc);
        }

        public void DeleteDocument(int docNum)
        {
            EnsureOpen();
            CreateIndexReader();
            indexReader.DeleteDocument(docNum);
        }

        public int DocCount()
        {
            EnsureOpen();
            if (indexWriter != null)
                return indexWriter.DocCount();
            CreateIndexReader();
            return indexReader.NumDocs();
        }

        public void Optimize()
        {
            EnsureOpen();
            CreateIndexWriter();
            indexWriter.Optimize();
        }

        public void Close()
        {
            if (!_open)
                return;

            if (indexWriter != null)
            {
                indexWriter.Close();
                indexWriter = null;
            }
            if (indexReader != null)
            {
                indexReader.Close();
                indexReader = null;
            }
            _open = false;
        }
    }
}
