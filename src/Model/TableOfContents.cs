/*
 * Holds a tree of table-of-contents entries, where each TocEntry may own a nested TableOfContents,
 * and reshapes or flattens it for display. RestructureToAvoidToManyEntries groups any level longer
 * than 100 into buckets under new range entries and then renumbers depths from the top;
 * FlattenEntries walks the tree depth-first into one list, and ListViewLabel indents each entry by
 * its depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Freda_Maui.Model
{
    public class TableOfContents
    {
        public List<TocEntry> entries;
        private const int MAX_ENTRIES = 100;
        public TableOfContents()
        {
            entries = new List<TocEntry>();
        }
        /// <summary>
        /// Some E-books have a huge number of TOC entries, which makes it almost impossible to navigate with a UI. This adds an extra level of navigation, if the TOC
        /// has over a 100 entries
        /// </summary>
        public void RestructureToAvoidToManyEntries(bool recalculateDepths = true)
        {
            // Returning on an empty list also keeps newEntries[0] below from being read when there
            // is nothing there.
            if(entries == null || entries.Count == 0) return;

            // first deal with any subentry lists in the list
            foreach(TocEntry t in entries)
            {
                if(t.subEntries != null)
                {
                    // Nested levels are bucketed first with renumbering off; the single
                    // renumbering at the top reaches every level through RecalculateDepths'
                    // recursion.
                    t.subEntries.RestructureToAvoidToManyEntries(false);
                }
            }

            List<TocEntry> newEntries;
            newEntries = entries;
            if (entries.Count > MAX_ENTRIES)
            {
                // Ceiling division: 250 entries give 2 plus 1 for the remainder, so three buckets
                // cover indices 0-99, 100-199 and 200-249, labelled (001 - 100), (101 - 200) and
                // (201 - 250). Exactly 100 entries is not over the limit and stays flat.
                int numToCreate = entries.Count / MAX_ENTRIES;
                if (entries.Count % MAX_ENTRIES != 0)
                    numToCreate++;
                List<TocEntry> subsetOfEntries = new();

                for (int ii = 0; ii < numToCreate; ii++)
                {
                    int startOfSubset = ii * MAX_ENTRIES;
                    int endOfSubset = startOfSubset + MAX_ENTRIES - 1;
                    if (endOfSubset > entries.Count - 1)
                        endOfSubset = entries.Count - 1;
                    // make an entry
                    TocEntry t = new TocEntry();
                    // A bucket's playOrder is the zero-based index of its first entry; it has no
                    // href or id of its own.
                    t.playOrder = startOfSubset;
                    t.href = "";
                    t.expanded = false;
                    t.id = "";
                    t.text = $"({(startOfSubset + 1).ToString("D3")} - {(endOfSubset + 1).ToString("D3")})";
                    t.subEntries = new();
                    for (int jj = startOfSubset; jj <= endOfSubset; jj++)
                        t.subEntries.entries.Add(newEntries[jj]);
                    subsetOfEntries.Add(t);
                }
                entries = subsetOfEntries;
            }
            if (recalculateDepths)
            {
                // newEntries still refers to the original list, so the starting depth is the first
                // original entry's; the buckets take that depth and their entries move one level
                // deeper.
                int depth = newEntries[0].depth;
                RecalculateDepths(depth);
            }
        }
        public void RecalculateDepths(int d)
        {
            if(entries == null) return;
            foreach (TocEntry entry in entries)
            {
                entry.depth = d;
                if (entry.subEntries != null)
                {
                    entry.subEntries.RecalculateDepths(d+1);
                }
            }
        }
        public List<TocEntry> FlattenEntries(bool leafNodesOnly)
        {
            List<TocEntry> r = new List<TocEntry>();
            if (entries == null) return r;

            foreach (TocEntry entry in entries)
            {
                if(!leafNodesOnly)
                {
                    TocEntry newEntry = new TocEntry()
                    {
                        id = entry.id,
                        playOrder = entry.playOrder,
                        text = entry.text,
                        href = entry.href,
                        subEntries = null,
                        depth = entry.depth,
                        expanded = true
                    };
                    r.Add(newEntry);
                }
                else
                {
                    // In leaf mode only childless entries are returned, as the original objects;
                    // otherwise every entry comes back as a copy with subEntries cut off and
                    // expanded set true.
                    if (entry.subEntries == null || entry.subEntries.entries == null || entry.subEntries.entries.Count() == 0)
                    {
                        r.Add(entry);
                    }
                }
                // Children follow straight after their parent in both modes, giving
                // parent-before-children order.
                if (entry.subEntries != null && entry.subEntries.entries != null)
                {
                    r.AddRange(entry.subEntries.FlattenEntries(leafNodesOnly));
                }
            }
            return r;
        }
    }
    public class TocEntry
    {
        public string id;
        public int playOrder;
        public string text;
        public string href;
        public TableOfContents subEntries;
        public int depth;
        public bool expanded;
        public string ListViewLabel
        {
            get
            {
                string res = "";
                // One space per level: depth 2 with text "Intro" gives "  Intro".
                for (int ii = 0; ii < depth; ii++)
                    res += " ";
                return res + text;
            }
        }
    }
}
