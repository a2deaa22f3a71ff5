// Stands in for Lucene.Net 2.0 (Lucene.Net.Index: terms and reading): only the members this
// program calls, written for it. The registry serves Lucene.Net 4.8 alone, whose API differs.
using System;
using Lucene.Net.Documents;
using Lucene.Net.Store;

namespace Lucene.Net.Index
{
    /// <summary>
    /// A word of a field. Terms are ordered by field and then text, both in ordinal order.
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

        public string Field()
        {
            return _field;
        }

        public string Text()
        {
            return _text;
        }
    }

    /// <summary>
    /// Walks the term dictionary in order. It starts positioned on its first term, and Term()
    /// returns null once it has moved past the last one.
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

        public Term Term()
        {
            if (_file == null || _index >= _file.TermCount)
                return null;
            return new Term(_file.TermFields[_index], _file.TermTexts[_index]);
        }

        public bool Next()
        {
            if (_file == null || _index >= _file.TermCount)
                return false;
            _index++;
            return _index < _file.TermCount;
        }

        public void Close()
        {
            _file = null;
        }
    }

    /// <summary>
    /// The live documents that contain one term, in ascending order, with the term's positions
    /// in each. Next must be called before the first Doc().
    /// </summary>
    public class TermDocs
    {
        private SegmentsFile _file;
        private int _position;
        private int _left;
        private int _doc = -1;
        internal int Freq;
        internal int[] Positions = new int[4];

        /// <summary>
        /// A term number of -1 gives an empty enumeration.
        /// </summary>
        internal TermDocs(SegmentsFile file, int term)
        {
            _file = file;
            if (term >= 0)
            {
                _position = file.PostingStarts[term];
                _left = file.DocFreqs[term];
            }
        }

        public int Doc()
        {
            return _doc;
        }

        public bool Next()
        {
            while (_file != null && _left > 0)
            {
                _left--;
                byte[] data = _file.PostingData;
                _doc = ByteList.ReadVInt(data, ref _position);
                Freq = ByteList.ReadVInt(data, ref _position);
                if (Positions.Length < Freq)
                    Positions = new int[Math.Max(Freq, Positions.Length * 2)];
                int position = 0;
                for (int i = 0; i < Freq; i++)
                {
                    position += ByteList.ReadVInt(data, ref _position);
                    Positions[i] = position;
                }

                if (!_file.Deleted[_doc])
                    return true;
            }
            return false;
        }

        public void Close()
        {
            _file = null;
            _left = 0;
        }
    }

    /// <summary>
    /// A snapshot of the index in a Directory, loaded completely by Open. Deletions made through
    /// it are written to the Directory on Close.
    /// </summary>
    public class IndexReader
    {
        private Directory _directory;
        private SegmentsFile _file;
        private bool _deletionsChanged;

        private IndexReader(Directory directory, SegmentsFile file)
        {
            _directory = directory;
            _file = file;
        }

        public static IndexReader Open(Directory directory)
        {
            return new IndexReader(directory, SegmentsFile.Load(directory));
        }

        private SegmentsFile File
        {
            get
            {
                if (_file == null)
                    throw new InvalidOperationException("The IndexReader is closed.");
                return _file;
            }
        }

        public int NumDocs()
        {
            return File.MaxDoc - File.DeletedCount;
        }

        internal int MaxDoc()
        {
            return File.MaxDoc;
        }

        internal bool IsDeleted(int n)
        {
            return File.Deleted[n];
        }

        public Document Document(int n)
        {
            if (n < 0 || n >= File.MaxDoc)
                throw new ArgumentOutOfRangeException("n");
            if (File.Deleted[n])
                throw new ArgumentException("Document " + n + " is deleted.");
            return File.ReadDocument(n);
        }

        internal void DeleteDocument(int n)
        {
            if (n < 0 || n >= File.MaxDoc)
                throw new ArgumentOutOfRangeException("n");
            if (!File.Deleted[n])
            {
                File.Deleted[n] = true;
                File.DeletedCount++;
                _deletionsChanged = true;
            }
        }

        public TermEnum Terms(Term t)
        {
            return new TermEnum(File, File.Seek(t.Field(), t.Text()));
        }

        public TermDocs TermDocs(Term t)
        {
            return new TermDocs(File, File.Find(t.Field(), t.Text()));
        }

        public void Close()
        {
            if (_file != null && _deletionsChanged)
                _file.SaveDeletions(_directory);
            _file = null;
        }
    }
}
