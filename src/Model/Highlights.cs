/*
 * Models highlights and keeps them in an observable, ordered list tied to the main view model.
 * Highlight holds a start WordRef, a length, a colour and chapter data, and orders itself by
 * chapter then word; HighlightRow is the flat form stored per book and chapter. Highlights inserts
 * each Highlight by that order, listens to its PropertyChanged so colour changes reach the view
 * model, and converts to and from HighlightRow lists one chapter at a time.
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
    public class Highlight : BindableBase, System.IComparable
    {
        private int _colourNumber;

        /// <summary>
        /// A default highlight starts with an invalid WordRef, length 1, colour 7, no
        /// words-in-chapter count and an empty CFI reference until a Fix method supplies real
        /// values.
        /// </summary>
        public Highlight()
        {
            wr = new WordRef(WordRefValidity.Invalid);
            highlightLength = 1;
            this.ColourNumber = 7;
            numWordsInChapter = 0;
            this.cfiReference = "";
            this.lengthInChars = 0;
        }
        public Highlight(Highlight that)
        {
            wr = new WordRef(that.wr);
            highlightLength = that.highlightLength;
            this.ColourNumber = that.ColourNumber;
            numWordsInChapter = that.numWordsInChapter;
            this.cfiReference = that.cfiReference;
            this.lengthInChars = that.lengthInChars;
        }
        public Highlight(WordRef _wr, int _highlightLength, int _colour, int _numWordsInChapter, string _cfiReference, int _lengthInChars)
        {
            wr = new WordRef(_wr);
            highlightLength = _highlightLength;
            this.ColourNumber = _colour;
            numWordsInChapter = _numWordsInChapter;
            cfiReference = _cfiReference;
            lengthInChars = _lengthInChars;
        }

        /// <summary>
        /// Orders by chapter, then by word within a chapter, returning the difference: chapter 2
        /// word 5 against chapter 2 word 9 gives -4, and chapter 3 word 1 against chapter 2 word 9
        /// gives 1. Anything not a Highlight, null included, throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Highlight that)
                if (that.wr.c == wr.c)
                    return wr.w - that.wr.w;
                else
                    return wr.c - that.wr.c;
            else
                throw new ArgumentException("Highlight.CompareTo: Object is not a Highlight");
        }
        public int ColourNumber
        {
            get { return _colourNumber; }
            // PropertyChanged fires only when the value really changes; Highlights relies on it to
            // pass colour edits on, so setting the same colour again is silent.
            set
            {
                if (_colourNumber != value)
                {
                    _colourNumber = value;
                    OnPropertyChanged(nameof(ColourNumber));
                }
            }
        }

        public int Chapter { get { return wr.c; } }
        public int Word { get { return wr.w; } }
        public WordRef wr { get; private set; }
        public int highlightLength { get; private set; }
        public int numWordsInChapter { get; private set; }

        public string cfiReference {get; private set; }

        public int lengthInChars { get; private set; }

        /// <summary>
        /// The Fix methods raise no PropertyChanged, so Highlights is not told of them, and a new
        /// wr from FixWordRef leaves the item where it sat in the ordered list. FixWordRef stores
        /// the given WordRef itself, where the constructors build a new one.
        /// </summary>
        public void FixCfiReference(string s)
        {
            cfiReference = s;
        }
        public void FixNumWordsInChapter(int n)
        {
            numWordsInChapter = n;
        }
        public void FixWordRef(WordRef wr, int length)
        {
            this.wr = wr;
            this.highlightLength = length;
        }

    }
    public class HighlightRow
    {
       public HighlightRow()
        {
        }
       /// <summary>
       /// Fills every column except _id, which nothing here sets.
       /// </summary>
       public HighlightRow(string bookId, int chapter, int word, int highlightLength, int colour, string createdBy, int numWordsInChapter, string cfiReference, int lengthInChars)
        {
            this.BookId = bookId;
            this.Chapter = chapter;
            this.Word = word;
            this.HighlightLength = highlightLength;
            this.Colour = colour;
            this.CreatedBy = createdBy;
            this.NumWordsInChapter = numWordsInChapter;
            this.CfiReference = cfiReference;
            this.LengthInChars = lengthInChars;
        }
        public int _id { get; set; }
        public string BookId { get; set; }
        public int Word { get; set; }
        public int Chapter { get; set; }
        public int HighlightLength {get;set; }
        public int Colour { get; set; }
        public string CreatedBy {  get; set; }
        public int NumWordsInChapter { get; set; }
        public string CfiReference { get; set; }
        public int LengthInChars { get; set; }
    }
    public class Highlights 
    {
        private ObservableCollection<Highlight> _Items;
        private MainViewModel vm;

        /// <summary>
        /// The handler notifies the view model on each insert, removal and Clear of Items.
        /// </summary>
        public Highlights(MainViewModel mainVM) : base()
        {
            _Items = new ObservableCollection<Highlight>();
            vm = mainVM;

            _Items.CollectionChanged += (sender, e) =>
            {
                vm.FireEventsForHighlightsChanged();
            };
        }

        public void ClearAllHighlights()
        {
            Items.Clear();
        }
        public void AddHighlight(Highlight item)
        {
            item.PropertyChanged += HighlightItem_PropertyChanged;
            // Make sure the highlight is inserted at the correct position in the list, to keep it sorted
            for (int ii = 0; ii < Items.Count; ii++)
            {
                // Inserting before the first item that compares less or equal keeps Items in
                // descending order: with [20, 10] and a new 15, 20 is greater so the loop moves
                // on, 10 is smaller so 15 goes in at index 1, giving [20, 15, 10]. Equal items go
                // in front of existing ones.
                if (Items[ii].CompareTo(item) <= 0)
                {
                    Items.Insert(ii, item);
                    return;
                }
            }
            Items.Add(item);
        }
        private void HighlightItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            vm.FireEventsForHighlightsChanged();
        }

        /// <summary>
        /// Removes only highlights starting exactly at the given chapter and word, returning true
        /// if any went; matches are gathered first so removal does not disturb the index loop, and
        /// each is unsubscribed before removal.
        /// </summary>
        public bool ClearAllOccurrences(WordRef wr)
        {
            if (Items.Count == 0)
                return false;
            else
            {
                List<Highlight> hitList = new List<Highlight>();
                for (int ii = 0; ii < Items.Count; ii++)
                    if (Items[ii].Chapter == wr.c && Items[ii].Word == wr.w)
                        hitList.Add(Items[ii]);

                if (hitList.Count > 0)
                {
                    foreach (Highlight h in hitList)
                    {
                        h.PropertyChanged -= HighlightItem_PropertyChanged;
                        Items.Remove(h);
                    }
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Adds to the current Items without clearing; each row's BookId and CreatedBy are not
        /// carried into the Highlight.
        /// </summary>
        public void LoadFromHighlightRows(IEnumerable<HighlightRow> rows)
        {
            foreach (HighlightRow row in rows)
            {
                Highlight h = new Highlight(new WordRef(row.Chapter, row.Word), row.HighlightLength, row.Colour, row.NumWordsInChapter, row.CfiReference, row.LengthInChars);
                AddHighlight(h);
            }
        }
        /// <summary>
        /// Builds rows for chapter ch only, stamped with bookId; CreatedBy and _id stay unset.
        /// </summary>
        public List<HighlightRow> SaveToHighlightRows(string bookId, int ch)
        {
            List<HighlightRow> rows = new List<HighlightRow>();
            if(Items != null)
            {
                foreach (Highlight highlight in Items)
                    if (highlight.wr.c == ch)
                    {
                        HighlightRow row = new HighlightRow();
                        row.BookId = bookId;
                        row.Colour = highlight.ColourNumber;
                        row.HighlightLength = highlight.highlightLength;
                        row.Chapter = highlight.wr.c;
                        row.Word = highlight.wr.w;
                        row.NumWordsInChapter = highlight.numWordsInChapter;
                        row.CfiReference = highlight.cfiReference;
                        row.LengthInChars = highlight.lengthInChars;

                        rows.Add(row);
                    }
            }
            return rows;
        }
        public ObservableCollection<Highlight> Items
        {
            get { return _Items; }
        }
    }
}
