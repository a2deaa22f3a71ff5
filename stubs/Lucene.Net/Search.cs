// Stands in for Lucene.Net 2.0 (Lucene.Net.Search): only the members this program calls,
// written for it. The registry serves Lucene.Net 4.8 alone, whose API differs. Nothing is
// scored: hits come in document order.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Documents;
using Lucene.Net.Index;

namespace Lucene.Net.Search
{
    public abstract class Query
    {
        /// <summary>
        /// The live documents that match, in ascending order.
        /// </summary>
        internal abstract List<int> Matches(IndexReader reader);
    }

    /// <summary>
    /// The documents holding the terms at consecutive positions (one term: holding the term).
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
            // The candidate documents, and in each the positions where the phrase may start.
            List<int> docs = null;
            List<List<int>> starts = null;
            for (int i = 0; i < _terms.Count; i++)
            {
                List<int> nextDocs = new List<int>();
                List<List<int>> nextStarts = new List<List<int>>();
                TermDocs termDocs = reader.TermDocs(_terms[i]);
                for (int k = 0; termDocs.Next(); )
                {
                    int doc = termDocs.Doc();
                    while (docs != null && k < docs.Count && docs[k] < doc)
                        k++;
                    if (docs != null && (k == docs.Count || docs[k] != doc))
                        continue;

                    List<int> positions = new List<int>(termDocs.Positions.Take(termDocs.Freq));
                    List<int> found = docs == null ? positions : starts[k].FindAll(start => positions.BinarySearch(start + i) >= 0);
                    if (found.Count > 0)
                    {
                        nextDocs.Add(doc);
                        nextStarts.Add(found);
                    }
                }
                docs = nextDocs;
                starts = nextStarts;
            }
            return docs ?? new List<int>();
        }
    }

    /// <summary>
    /// The documents matching all required clauses, or without required clauses those matching
    /// any clause. No clauses match nothing.
    /// </summary>
    public class BooleanQuery : Query
    {
        private List<Query> _clauses = new List<Query>();
        private List<bool> _required = new List<bool>();

        public static void SetMaxClauseCount(int maxClauseCount)
        {
        }

        internal void Add(Query query, bool required)
        {
            _clauses.Add(query);
            _required.Add(required);
        }

        internal override List<int> Matches(IndexReader reader)
        {
            bool anyRequired = _required.Contains(true);
            List<int> result = null;
            for (int i = 0; i < _clauses.Count; i++)
                if (_required[i] || !anyRequired)
                {
                    List<int> docs = _clauses[i].Matches(reader);
                    result = result == null ? docs : (anyRequired ? result.Intersect(docs) : result.Union(docs)).ToList();
                }
            result = result ?? new List<int>();
            result.Sort();
            return result;
        }
    }

    /// <summary>
    /// Only documents whose bit is set can be hits; bits past the end count as unset.
    /// </summary>
    public abstract class Filter
    {
        public abstract BitArray Bits(IndexReader reader);
    }

    public class Hits
    {
        private IndexReader _reader;
        private List<int> _ids;

        internal Hits(IndexReader reader, List<int> ids)
        {
            _reader = reader;
            _ids = ids;
        }

        public int Length() => _ids.Count;

        public int Id(int n) => _ids[n];

        public Document Doc(int n) => _reader.Document(_ids[n]);
    }

    public abstract class Searcher
    {
        public Hits Search(Query query) => Search(query, null);

        public abstract Hits Search(Query query, Filter filter);

        public abstract void Close();
    }

    /// <summary>
    /// Searches an IndexReader; Close leaves the reader open.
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
            BitArray bits = filter?.Bits(_reader);
            List<int> ids = query.Matches(_reader).FindAll(doc => bits == null || (doc < bits.Length && bits[doc]));
            return new Hits(_reader, ids);
        }

        public override void Close()
        {
        }
    }
}
