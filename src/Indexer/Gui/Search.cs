/*
 * Holds one search's query, file masks and result collection, and builds a one-line summary of
 * them for display. DisplayLabel picks one of four label shapes depending on whether phrases and a
 * meaningful mask are present, and appends a result count. The class also snapshots which result
 * rows were selected in a ListView and can restore that selection later, so going back to this
 * search keeps the user's selection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using static Indexer.Engine.Index;

namespace Indexer.Gui
{
    public class Search
    {
        private DocumentCollection _results;
        private Query _query;
        private string _masks;
        /// <summary>
        /// One bit per result row, true where the row was selected; null until the selection is
        /// first captured.
        /// </summary>
        private BitArray _selected;

        /// <summary>
        /// Only shape the label wording; nothing here reads them for the search itself.
        /// </summary>
        public bool CaseSensitive = false;
        public bool WholeWords = false;
        public string Phrase = null;

        /// <summary>
        /// Drops every reference so that the results and selection can be collected once the search
        /// leaves the history.
        /// </summary>
        public void Dispose()
        {
            _results = null;
            _query = null;
            _masks = null;
            _selected = null;
        }

        public void SetSelectionFromListView(ListView view)
        {
            // The selection is captured only once, so later calls keep the first snapshot until it
            // is reset to null.
            if (_selected == null)
            {
                // Sized to the result count, so every ListView index must be below Results.Count.
                _selected = new BitArray(_results.Count);
                foreach (int i in view.SelectedIndices)
                    _selected[i] = true;
            }
        }

        public void SetSelectionToListView(ListView view)
        {
            // Records the first selected row so that it alone gets focus and is scrolled into
            // view.
            int idx = -1;
            view.SelectedIndices.Clear();
            if (_selected != null)
                for (int i = 0; i < _selected.Count; i++)
                    if (_selected[i])
                    {
                        if (idx < 0)
                            idx = i;
                        view.SelectedIndices.Add(i);
                    }

            if (idx >= 0)
            {
                ListViewItem item = view.Items[idx];
                item.Focused = true;
                item.Selected = true;
                item.EnsureVisible();
            }
        }

        public Search(Query query)
        {
            Initialize(query, null, null);
        }

        public Search(Query query, string masks)
        {
            Initialize(query, masks, null);
        }

        public Search(Query query, string masks, DocumentCollection results)
        {
            Initialize(query, masks, results);
        }

        /// <summary>
        /// The constructors share this so that omitted masks or results stay null.
        /// </summary>
        private void Initialize(Query query, string masks, DocumentCollection results)
        {
            _query = query;
            _masks = masks;
            _results = results;
        }

        public DocumentCollection Results
        {
            get { return _results; }
        }

        public Query Query
        {
            get { return _query; }
        }

        public string Masks
        {
            get { return _masks; }
        }

        private string GetDisplayLabelTailForResults()
        {
            // Example: 1234 results gives "1,234 results" with a comma group separator, and 0
            // gives "no results".
            if (Results.Count == 0)
                return "no results";
            else if (Results.Count == 1)
                return "1 result";
            else
                return string.Format("{0} results", Results.Count.ToString("#,###,###,##0"));
        }

        private string GetDisplayLabelHeadForPhrase(string phrase)
        {
            // WholeWords switches the wording to "phrase"; CaseSensitive adds the prefix.
            if (CaseSensitive)
                if (WholeWords)
                    return string.Format("Case sensitive search for phrase {0}", phrase);
                else
                    return string.Format("Case sensitive search for {0}", phrase);
            else
                if (WholeWords)
                    return string.Format("Search for phrase {0}", phrase);
                else
                    return string.Format("Search for {0}", phrase);
        }

        private string GetDisplayLabelForMasksAndPhrase(string masks, string phrase)
        {
            return string.Format("{0} in {1} returned {2}", GetDisplayLabelHeadForPhrase(phrase), masks, GetDisplayLabelTailForResults());
        }

        private string GetDisplayLabelForMasks(string masks)
        {
            return string.Format("Find {0} returned {1}", masks, GetDisplayLabelTailForResults());
        }

        private string GetDisplayLabelForPhrase(string phrase)
        {
            return string.Format("{0} returned {1}", GetDisplayLabelHeadForPhrase(phrase), GetDisplayLabelTailForResults());
        }

        private string GetDisplayLabel()
        {
            return string.Format("List returned {0}", GetDisplayLabelTailForResults());
        }

        public string DisplayLabel
        {
            get
            {
                // Phrases are quoted and comma-joined, so {a, b} becomes "a","b"; an empty list
                // leaves only two quote marks.
                string phrase = "\"" + string.Join(@""",""", Query.Phrases) + "\"";
                string masks = Masks;
                bool appendPhrase = phrase != "\"\"";
                // "*" and "*.*" match everything, so like an empty mask they are left out of the
                // label.
                bool appendMasks = !String.IsNullOrEmpty(masks) && masks != "*" && masks != "*.*";
                if (appendMasks)
                {
                    // Example: mask *.txt, phrase foo, WholeWords, 3 results gives Search for
                    // phrase "foo" in "*.txt" returned 3 results.
                    masks = "\"" + masks + "\"";
                    if (appendPhrase)
                        return GetDisplayLabelForMasksAndPhrase(masks, phrase);
                    else
                        return GetDisplayLabelForMasks(masks);
                }
                else if (appendPhrase)
                    return GetDisplayLabelForPhrase(phrase);
                else
                    return GetDisplayLabel();
            }
        }
    }
}
