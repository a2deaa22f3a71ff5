// Stands in for Lucene.Net 2.0 (Lucene.Net.Search): only the members this program calls,
// written for it. The registry serves Lucene.Net 4.8 alone, whose API differs. There is no
// scoring: hits come in document order.
using System;
using System.Collections;
using System.Collections.Generic;
using Lucene.Net.Documents;
using Lucene.Net.Index;

namespace Lucene.Net.Search
{
    public abstract class Query
    {
        /// <summary>
        /// The numbers of the live documents that match, in ascending order.
        /// </summary>
        internal abstract List<int> Matches(IndexReader reader);
    }

    /// <summary>
    /// The documents that contain one term.
    /// </summary>
    internal class TermQuery : Query
    {
        private Term _term;

        public TermQuery(Term term)
        {
            _term = term;
        }

        internal override List<int> Matches(IndexReader reader)
        {
            List<int> result = new List<int>();
            TermDocs docs = reader.TermDocs(_term);
            while (docs.Next())
                result.Add(docs.Doc());
            docs.Close();
            return result;
        }
    }

    /// <summary>
    /// The documents that contain the terms at consecutive positions.
    /// </summary>
    internal class PhraseQuery : Query
    {
        private List<Term> _terms;

        public PhraseQuery(List<Term> terms)
        {
            _terms = terms;
        }

        internal override List<int> Matches(IndexReader reader)
        {
            // For each candidate document, the positions where the phrase may start.
            List<int> docs = new List<int>();
            List<List<int>> starts = new List<List<int>>();
            for (int i = 0; i < _terms.Count; i++)
            {
                List<int> nextDocs = new List<int>();
                List<List<int>> nextStarts = new List<List<int>>();
                TermDocs termDocs = reader.TermDocs(_terms[i]);
                int k = 0;
                while (termDocs.Next())
                {
                    int doc = termDocs.Doc();
                    List<int> candidates;
                    if (i == 0)
                    {
                        candidates = new List<int>(termDocs.Freq);
                        for (int p = 0; p < termDocs.Freq; p++)
                            candidates.Add(termDocs.Positions[p]);
                    }
                    else
                    {
                        while (k < docs.Count && docs[k] < doc)
                            k++;
                        if (k == docs.Count)
                            break;
                        if (docs[k] != doc)
                            continue;
                        candidates = starts[k].FindAll(start => Array.BinarySearch(termDocs.Positions, 0, termDocs.Freq, start + i) >= 0);
                    }

                    if (candidates.Count > 0)
                    {
                        nextDocs.Add(doc);
                        nextStarts.Add(candidates);
                    }
                }
                termDocs.Close();
                docs = nextDocs;
                starts = nextStarts;
            }
            return docs;
        }
    }

    /// <summary>
    /// With required clauses, the documents matching all of them; otherwise the documents
    /// matching any clause. No clause matches nothing.
    /// </summary>
    public class BooleanQuery : Query
    {
        private static int _maxClauseCount = 1024;
        private List<Query> _clauses = new List<Query>();
        private List<bool> _required = new List<bool>();

        public static void SetMaxClauseCount(int maxClauseCount)
        {
            if (maxClauseCount < 1)
                throw new ArgumentException("maxClauseCount must be >= 1");
            _maxClauseCount = maxClauseCount;
        }

        internal void Add(Query query, bool required)
        {
            if (_clauses.Count >= _maxClauseCount)
                throw new InvalidOperationException("More than " + _maxClauseCount + " clauses in a BooleanQuery.");
            _clauses.Add(query);
            _required.Add(required);
        }

        internal override List<int> Matches(IndexReader reader)
        {
            List<int> result = null;
            bool anyRequired = _required.Contains(true);
            for (int i = 0; i < _clauses.Count; i++)
                if (_required[i] || !anyRequired)
                {
                    List<int> docs = _clauses[i].Matches(reader);
                    if (result == null)
                        result = docs;
                    else if (anyRequired)
                        result = Intersect(result, docs);
                    else
                        result = Union(result, docs);
                }
            return result ?? new List<int>();
        }

        private static List<int> Intersect(List<int> a, List<int> b)
        {
            List<int> result = new List<int>();
            int i = 0;
            int j = 0;
            while (i < a.Count && j < b.Count)
                if (a[i] < b[j])
                    i++;
                else if (a[i] > b[j])
                    j++;
                else
                {
                    result.Add(a[i]);
                    i++;
                    j++;
                }
            return result;
        }

        private static List<int> Union(List<int> a, List<int> b)
        {
            List<int> result = new List<int>(a.Count + b.Count);
            int i = 0;
            int j = 0;
            while (i < a.Count || j < b.Count)
                if (j == b.Count || (i < a.Count && a[i] < b[j]))
                    result.Add(a[i++]);
                else
                {
                    if (i < a.Count && a[i] == b[j])
                        i++;
                    result.Add(b[j++]);
                }
            return result;
        }
    }

    /// <summary>
    /// Restricts a search to the documents whose bit is set. Bits past the end count as unset.
    /// </summary>
    public abstract class Filter
    {
        public abstract BitArray Bits(IndexReader reader);
    }

    /// <summary>
    /// The documents a search found, in document order.
    /// </summary>
    public class Hits
    {
        private IndexReader _reader;
        private List<int> _ids;

        internal Hits(IndexReader reader, List<int> ids)
        {
            _reader = reader;
            _ids = ids;
        }

        public int Length()
        {
            return _ids.Count;
        }

        public int Id(int n)
        {
            return _ids[n];
        }

        public Document Doc(int n)
        {
            return _reader.Document(_ids[n]);
        }
    }

    public abstract class Searcher
    {
        public Hits Search(Query query)
        {
            return Search(query, null);
        }

        public abstract Hits Search(Query query, Filter filter);

        public abstract void Close();
    }

    /// <summary>
    /// Searches one IndexReader. Close leaves the reader open.
    /// </summary>
    public class IndexSearcher : Searcher
    {
        private IndexReader _reader;

        public IndexSearcher(IndexReader r)
        {
            _reader = r;
        }

        public override Hits Search(Query query, Filter filter)
        {
            if (query == null)
                throw new ArgumentNullException("query");
            if (_reader == null)
                throw new InvalidOperationException("The IndexSearcher is closed.");

            BitArray bits = filter == null ? null : filter.Bits(_reader);
            List<int> ids = new List<int>();
            foreach (int doc in query.Matches(_reader))
                if (!_reader.IsDeleted(doc) && (bits == null || (doc < bits.Length && bits[doc])))
                    ids.Add(doc);
            return new Hits(_reader, ids);
        }

        public override void Close()
        {
            _reader = null;
        }
    }
}
