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
    /// Adds documents to the index in a Directory: they are inverted in memory and merged in and
    /// written on Optimize or Close. Compound file, buffering and merge factor are accepted but
    /// mean nothing to this single-file format.
    /// </summary>
    public class IndexWriter
    {
        private Directory _directory;
        private Analyzer _analyzer;
        private SegmentsFile _file;
        private int _flushed;
        private StreamWriter _infoStream;
        private int _maxFieldLength = 10000;
        private List<int> _chainPositions = new List<int>();
        private List<int> _chainNext = new List<int>();

        /// <summary>
        /// With create, an empty index is written at once; otherwise the index there is appended to.
        /// </summary>
        public IndexWriter(Directory d, Analyzer a, bool create)
        {
            _directory = d;
            _analyzer = a;
            _file = create ? new SegmentsFile() : SegmentsFile.Load(d);
            if (create)
                _file.Save(d);
            _flushed = _file.Stored.Count;
        }

        private SegmentsFile File => _file ?? throw new InvalidOperationException("The IndexWriter is closed.");

        public void SetInfoStream(StreamWriter infoStream)
        {
            _infoStream = infoStream;
        }

        public void SetUseCompoundFile(bool value)
        {
        }

        public void SetMaxBufferedDocs(int maxBufferedDocs)
        {
        }

        public void SetMaxFieldLength(int maxFieldLength)
        {
            _maxFieldLength = maxFieldLength;
        }

        public void SetMergeFactor(int mergeFactor)
        {
        }

        public int DocCount() => File.Stored.Count - File.DeletedCount;

        /// <summary>
        /// Untokenized fields are indexed as one term, tokenized ones through the analyzer, with
        /// consecutive positions and at most maxFieldLength tokens per field name.
        /// </summary>
        public void AddDocument(Document doc)
        {
            int docNumber = File.Stored.Count;
            byte[] stored = SegmentsFile.EncodeDocument(doc);
            List<PostingList> touched = new List<PostingList>();
            Dictionary<string, int> lengths = new Dictionary<string, int>();
            try
            {
                foreach (Field field in doc.Fields)
                {
                    if (!field.IsIndexed)
                        continue;
                    Dictionary<string, PostingList> terms;
                    if (!_file.Pending.TryGetValue(field.Name, out terms))
                        _file.Pending[field.Name] = terms = new Dictionary<string, PostingList>();
                    int length;
                    lengths.TryGetValue(field.Name, out length);

                    if (!field.IsTokenized)
                        AddPosition(terms, field.StringValue, length++, docNumber, touched);
                    else
                    {
                        TokenStream stream = _analyzer.TokenStream(field.Name, field.ReaderValue);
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

                foreach (PostingList postings in touched)
                {
                    postings.DocFreq++;
                    postings.WriteVInt(docNumber);
                    postings.WriteVInt(postings.Count);
                    for (int link = postings.Head, previous = 0; link >= 0; previous = _chainPositions[link], link = _chainNext[link])
                        postings.WriteVInt(_chainPositions[link] - previous);
                }
                _file.Stored.Add(stored);
            }
            finally
            {
                // A document that failed leaves no postings behind.
                foreach (PostingList postings in touched)
                    postings.CurrentDoc = -1;
                _chainPositions.Clear();
                _chainNext.Clear();
            }
        }

        /// <summary>
        /// The positions of the current document share two lists, chained per term.
        /// </summary>
        private void AddPosition(Dictionary<string, PostingList> terms, string text, int position, int docNumber, List<PostingList> touched)
        {
            PostingList postings;
            if (!terms.TryGetValue(text, out postings))
                terms[text] = postings = new PostingList(8);

            int link = _chainPositions.Count;
            _chainPositions.Add(position);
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
        /// Merges the added documents, drops the deleted ones (renumbering the rest in order) and
        /// writes the index, between "merging segments" and "segments merged" on the info stream.
        /// </summary>
        public void Optimize()
        {
            SegmentsFile file = File;
            _infoStream?.WriteLine("merging segments");
            try
            {
                if (_flushed != file.Stored.Count || file.DeletedCount > 0)
                {
                    file.Rebuild(true);
                    file.Save(_directory);
                    _flushed = file.Stored.Count;
                }
            }
            finally
            {
                _infoStream?.WriteLine("segments merged");
            }
        }

        /// <summary>
        /// Writes the added documents; deleted documents stay until Optimize.
        /// </summary>
        public void Close()
        {
            if (_file != null && _flushed != _file.Stored.Count)
            {
                _file.Rebuild(false);
                _file.Save(_directory);
            }
            _file = null;
        }
    }

    /// <summary>
    /// Switches between an IndexWriter (adding, optimizing) and an IndexReader (deleting) on one
    /// Directory, so that only one of them is open at a time.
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
        private bool _open = true;

        public IndexModifier(Directory directory, Analyzer analyzer, bool create)
        {
            this.directory = directory;
            this.analyzer = analyzer;
            indexWriter = new IndexWriter(directory, analyzer, create);
        }

        /// <summary>
        /// Closes an open reader and opens a writer configured from the fields.
        /// </summary>
        protected virtual void CreateIndexWriter()
        {
            if (indexWriter != null)
                return;
            indexReader?.Close();
            indexReader = null;
            indexWriter = new IndexWriter(directory, analyzer, false);
            indexWriter.SetInfoStream(infoStream);
            indexWriter.SetUseCompoundFile(useCompoundFile);
            indexWriter.SetMaxBufferedDocs(maxBufferedDocs);
            indexWriter.SetMaxFieldLength(maxFieldLength);
            indexWriter.SetMergeFactor(mergeFactor);
        }

        private IndexReader Reader()
        {
            if (!_open)
                throw new InvalidOperationException("The IndexModifier is closed.");
            if (indexReader == null)
            {
                indexWriter?.Close();
                indexWriter = null;
                indexReader = IndexReader.Open(directory);
            }
            return indexReader;
        }

        private IndexWriter Writer()
        {
            if (!_open)
                throw new InvalidOperationException("The IndexModifier is closed.");
            CreateIndexWriter();
            return indexWriter;
        }

        public void AddDocument(Document doc) => Writer().AddDocument(doc);

        public void DeleteDocument(int docNum) => Reader().DeleteDocument(docNum);

        public int DocCount() => indexWriter != null ? Writer().DocCount() : Reader().NumDocs();

        public void Optimize() => Writer().Optimize();

        public void Close()
        {
            indexWriter?.Close();
            indexWriter = null;
            indexReader?.Close();
            indexReader = null;
            _open = false;
        }
    }
}
