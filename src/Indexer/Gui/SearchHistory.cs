/*
 * Keeps searches in an ordered list so a new search can be placed right after the current one.
 * Entries that are taken out are disposed.
 */
using System;
using System.Collections.Generic;

namespace Indexer.Gui
{
    public class SearchHistory
    {
        private List<Search> _items = new List<Search>();

        public SearchHistory()
        {
        }

        public int IndexOf(Search item)
        {
            return _items.IndexOf(item);
        }

        public void InsertAfter(Search item, Search anchor)
        {
            int i;
            // A null or unknown anchor resolves to the last index, so the item is appended; on an
            // empty list i is -1 and the item goes to position 0.
            if (anchor == null)
                i = Count - 1;
            else
            {
                i = IndexOf(anchor); 
                if (i < 0)
                    i = Count - 1;
            }
            _items.Insert(i+1, item);
        }

        public int Count
        { 
            get { return _items.Count; }
        }

        public Search this[int index]
        {
            get { return _items[index]; }
        }

        /// <summary>
        /// Only items found in the list are disposed.
        /// </summary>
        public void Remove(Search item)
        {
            int idx = IndexOf(item);
            if (idx >= 0)
            {
                _items.RemoveAt(idx);
                item.Dispose();
            }
        }

        public void Clear()
        {
            // Removes from the front until the list is empty, disposing each search in turn.
            while (Count > 0)
                Remove(this[0]);
        }
    }
}
