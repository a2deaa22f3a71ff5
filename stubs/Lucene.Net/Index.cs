// Stands in for Lucene.Net 2.0 (Lucene.Net.Index: terms and reading): only the members this
// program calls, written for it. The registry serves Lucene.Net 4.8 alone, whose API differs.
using System;
using Lucene.Net.Documents;
using Lucene.Net.Store;

namespace Lucene.Net.Index
{
    /// <summary>
    /// A word of a field; terms are ordered by field, then text (ordinal).
    /// </summary>
    public sealed class Term
    {
        private string _field;
        private string _text;

        public Term(string field, string text)
        {
            _field = field;
            _text = text;
        }

        public string Field() => _field;

        public string Text() => _text;
    }

    /// <summary>
    /// Walks the terms in order. It starts on its first term; Term() is null past the last one.
    /// </summary>
    public class TermEnum
    {
        private SegmentsFile _file;
        private int _index;

        internal TermEnum(SegmentsFile file, int index)
        {
            _file = file;
            _index = index;
        }

        public Term Term() => _index < _file.TermCount ? new Term(_file.TermFields[_index], _file.TermTexts[_index]) : null;

        public bool Next()
        {
            if (_index < _file.TermCount)
                _index++;
            return _index < _file.TermCount;
        }

        public void Close()
        {
            _index = _file.TermCount;
        }
    }

    /// <summary>
    /// The documents of one term in ascending order, with the term's positions in each; documents
    /// in the deleted list are skipped. Next must be called before the first Doc().
    /// </summary>
    public class TermDocs
    {
        private byte[] _data;
        private int _position;
        private int _left;
        private bool[] _deleted;
        private int _doc = -1;
        internal int Freq;
        internal int[] Positions = new int[4];

        internal TermDocs(byte[] data, int position, int count, bool[] deleted)
        {
            _data = data;
            _position = position;
            _left = count;
            _deleted = deleted;
        }

        public int Doc() => _doc;

        public bool Next()
        {
            while (_left > 0)
            {
                _left--;
                _doc = PostingList.ReadVInt(_data, ref _position);
                Freq = PostingList.ReadVInt(_data, ref _position);
                if (Positions.Length < Freq)
                    Positions = new int[Math.Max(Freq, Positions.Length * 2)];
                for (int i = 0; i < Freq; i++)
                    Positions[i] = PostingList.ReadVInt(_data, ref _position) + (i == 0 ? 0 : Positions[i - 1]);
                if (_deleted == null || !_deleted[_doc])
                    return true;
            }
            return false;
        }

        public void Close()
        {
            _left = 0;
        }
    }

    /// <summary>
    /// The index in a Directory as Open found it. Deletions made through it are written on Close.
    /// </summary>
    public class IndexReader
    {
        private Directory _directory;
        private SegmentsFile _file;
        private bool _deletionsChanged;

        private IndexReader()
        {
        }

        public static IndexReader Open(Directory directory)
        {
            return new IndexReader { _directory = directory, _file = SegmentsFile.Load(directory) };
        }

        private SegmentsFile File => _file ?? throw new InvalidOperationException("The IndexReader is closed.");

        public int NumDocs() => File.Stored.Count - File.DeletedCount;

        public Document Document(int n)
        {
            if (File.Deleted[n])
                throw new ArgumentException("Document " + n + " is deleted.");
            return SegmentsFile.DecodeDocument(File.Stored[n]);
        }

        internal void DeleteDocument(int n)
        {
            if (!File.Deleted[n])
                File.DeletedCount++;
            File.Deleted[n] = true;
            _deletionsChanged = true;
        }

        public TermEnum Terms(Term t) => new TermEnum(File, File.Seek(t.Field(), t.Text()));

        public TermDocs TermDocs(Term t) => File.Postings(File.Find(t.Field(), t.Text()));

        public void Close()
        {
            if (_file != null && _deletionsChanged)
                _file.SaveDeletions(_directory);
            _file = null;
        }
    }
}
