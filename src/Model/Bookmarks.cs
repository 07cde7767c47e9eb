/*
 * Keeps a set of bookmarks in an observable list ordered by Bookmark.CompareTo, and tells the
 * MainViewModel whenever the list or any bookmark in it changes. AddBookmark places each bookmark
 * and subscribes to its PropertyChanged, and ClearAllOccurrences unsubscribes what it removes.
 * Stored rows come in through LoadFromBookmarkRows and go out one chapter at a time through
 * SaveToBookmarkRows.
 */
using Freda_Maui.Common;
using Freda_Maui.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Freda_Maui.Model
{
    public class Bookmarks : BindableBase
    {
        private ObservableCollection<Bookmark> _Items;
        private MainViewModel vm;

        /// <summary>
        /// Each single insert, removal or Clear raises CollectionChanged on its own, so the view
        /// model hears of changes one at a time, not once per batch.
        /// </summary>
        public Bookmarks(MainViewModel mainVM) : base()
        {
            _Items = new ObservableCollection<Bookmark>();
            vm = mainVM;

            _Items.CollectionChanged += (sender, e) =>
            {
                vm.FireEventsForBookmarksChanged();
            };
        }

        public ObservableCollection<Bookmark> Items
        {
            get { return _Items; }
        }

        public void ClearAllBookmarks()
        {
            Items.Clear();
        }
        public void AddBookmark(Bookmark item)
        {
            item.PropertyChanged += BookmarkItem_PropertyChanged;
            // Make sure the bookmark is inserted at the correct position in the list, to keep it sorted
            for (int ii = 0; ii < Items.Count; ii++)
            {
                // The first item after the new one gets it placed in front, so the list runs from
                // the first position to the last. E.g. items at words 10, 30 with a new one at 20:
                // 10 is not after it, 30 is, so the order becomes 10, 20, 30.
                if (Items[ii].CompareTo(item) > 0)
                {
                    // Only a strictly greater item stops the loop, so a new bookmark equal to
                    // existing ones lands after them, and one that nothing exceeds is appended at
                    // the end.
                    Items.Insert(ii, item);
                    return;
                }
            }
            Items.Add(item);
        }
        private void BookmarkItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            vm.FireEventsForBookmarksChanged();
        }
        /// <summary>
        /// Removes every bookmark that starts at exactly the given chapter and word and returns
        /// whether any went; a bookmark starting earlier whose length covers that word stays.
        /// </summary>
        public bool ClearAllOccurrences(WordRef wr)
        {
            if (Items.Count == 0)
                return false;
            else
            {
                // Matches are gathered first and removed afterwards, because removing inside the
                // index loop would shift later items down and skip the one after each removal.
                List<Bookmark> hitList = new List<Bookmark>();
                for (int ii = 0; ii < Items.Count; ii++)
                    if (Items[ii].Chapter == wr.c && Items[ii].Word == wr.w)
                        hitList.Add(Items[ii]);

                if (hitList.Count > 0)
                {
                    foreach (Bookmark b in hitList)
                    {
                        b.PropertyChanged -= BookmarkItem_PropertyChanged;
                        Items.Remove(b);
                    }
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Adds to whatever Items already holds without clearing it; each row goes through
        /// AddBookmark, so it is sorted into place, subscribed and announced to the view model.
        /// </summary>
        public void LoadFromBookmarkRows(IEnumerable<BookmarkRow> rows)
        {
            foreach (BookmarkRow row in rows)
            {
                Bookmark b = new Bookmark(new WordRef(row.ChapterNumber, row.WordNumber), row.WordText, row.Annotation, row.BookmarkLength, row.Colour, row.NumWordsInChapter, row.CfiReference, row.LengthInChars);
                b.SetContextStrings(row.LeftContext, row.RightContext);
                AddBookmark(b);
            }
        }
        /// <summary>
        /// Builds one row per bookmark in chapter ch only, each stamped with bookId; a chapter
        /// without bookmarks gives an empty list.
        /// </summary>
        public List<BookmarkRow> SaveToBookmarkRows(string bookId, int ch)
        {
            List<BookmarkRow> rows = new List<BookmarkRow>();
            if (Items != null)
            {
                foreach (Bookmark highlight in Items)
                    if (highlight.Chapter == ch)
                    {
                        BookmarkRow row = new BookmarkRow();
                        row.BookId = bookId;
                        row.Annotation = highlight.AnnotationText;
                        row.BookmarkLength = highlight.bookmarkLength;
                        row.Colour = highlight.ColourNumber;
                        row.LeftContext = highlight.LeftContext;
                        row.RightContext = highlight.RightContext;
                        row.WordText = highlight.WordText;
                        row.ChapterNumber = highlight.Chapter;
                        row.WordNumber = highlight.Word;
                        row.NumWordsInChapter = highlight.numWordsInChapter;
                        row.CfiReference = highlight.cfiReference;
                        row.LengthInChars = highlight.lengthInChars;

                        rows.Add(row);
                    }
            }
            return rows;
        }
    }
}
