/*
 * Holds a bookmark on a word position in a book: its word text, annotation, surrounding context,
 * colour and location data. Changes to the colour, annotation or context raise property-change
 * notifications through BindableBase. Bookmarks order by chapter, then by word, so a sorted list
 * follows reading order. BookmarkRow carries the same data as plain settable properties, plus a
 * book id and a creator. SKColourForColourNumber turns the colour number into a SkiaSharp colour
 * for drawing.
 */
using Freda_Maui.Common;
using SkiaSharp;
using System;

namespace Freda_Maui.Model
{
    public class Bookmark : BindableBase, IComparable
    {
        /// <summary>
        /// Copy constructor. It builds a new WordRef from the source's instead of sharing the same
        /// object, and it also copies the context strings, which the other constructor leaves
        /// unset.
        /// </summary>
        public Bookmark(Bookmark that)
        {
            wr = new WordRef(that.wr);
            WordText = that.WordText;
            AnnotationText = that.AnnotationText;
            LeftContext = that.LeftContext;
            RightContext = that.RightContext;
            bookmarkLength = that.bookmarkLength;
            ColourNumber = that.ColourNumber;
            numWordsInChapter = that.numWordsInChapter;
            cfiReference = that.cfiReference;
            lengthInChars = that.lengthInChars;
        }

        /// <summary>
        /// Context strings are not set here. They stay null, which LeftContext and RightContext
        /// read back as "", until SetContextStrings is called.
        /// </summary>
        public Bookmark(WordRef _wr, string _word, string _annotation, int _bookmarkLength, int _colour, int _numWordsInChapter, string _cfiReference, int _lengthInChars)
        {
            wr = new WordRef(_wr);
            WordText = _word;
            AnnotationText = _annotation;
            bookmarkLength = _bookmarkLength;
            ColourNumber = _colour;
            numWordsInChapter = _numWordsInChapter;
            cfiReference = _cfiReference;
            lengthInChars = _lengthInChars;
        }

        int _colourNumber;
        string _annotationText;
        string _leftContext;
        string _rightContext;

        /// <summary>
        /// Orders by chapter, then by word within the chapter, by subtracting the numbers. Chapter
        /// 3 word 10 against chapter 3 word 4 gives 6, so this bookmark sorts later; chapter 2
        /// against chapter 5 gives -3 whatever the words are. Any argument that is not a Bookmark,
        /// null included, throws ArgumentException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj is Bookmark)
            {
                Bookmark that = (Bookmark)obj;
                if (that.wr.c == wr.c) // same chapter
                {
                    return wr.w - that.wr.w;
                }
                else
                {
                    return wr.c - that.wr.c;
                }
            }
            else
            {
                throw new ArgumentException("Bookmark.CompareTo: Object is not a Bookmark");
            }
        }
        public int ColourNumber
        {
            get { return _colourNumber; }
            set
            {
                // Notifies only when the value actually differs, so setting the same colour again
                // raises nothing.
                if (_colourNumber != value)
                {
                    _colourNumber = value;
                    OnPropertyChanged("ColourNumber");
                }
            }
        }
        public string AnnotationText
        {
            get
            {
                if (_annotationText == null)
                {
                    return "";
                }
                else
                {
                    return _annotationText;
                }
            }
            set
            {
                if (_annotationText != value)
                {
                    // Null and "" count as the same annotation. The getter reports both as "", and
                    // switching between them stores the new value without a notification, so bound
                    // views see no change.
                    bool makeSilent = false;
                    if (value == null && _annotationText == "")
                    {
                        makeSilent = true;
                    }
                    if (value == "" && _annotationText == null)
                    {
                        makeSilent = true;
                    }
                    _annotationText = value;
                    if (!makeSilent)
                    {
                        OnPropertyChanged("AnnotationText");
                    }
                }
            }
        }
        /// <summary>
        /// Handles null and "" the same way as AnnotationText. It is set only inside the class,
        /// through SetContextStrings or the copy constructor.
        /// </summary>
        public string LeftContext
        {
            get
            {
                if (_leftContext == null)
                {
                    return "";
                }
                else
                {
                    return _leftContext;
                }
            }
            private set
            {
                if (_leftContext != value)
                {
                    bool makeSilent = false;
                    if (value == null && _leftContext == "")
                    {
                        makeSilent = true;
                    }
                    if (value == "" && _leftContext == null)
                    {
                        makeSilent = true;
                    }
                    _leftContext = value;
                    if (!makeSilent)
                    {
                        OnPropertyChanged("LeftContext");
                    }
                }
            }
        }
        public string RightContext
        {
            get
            {
                if (_rightContext == null)
                {
                    return "";
                }
                else
                {
                    return _rightContext;
                }
            }
            private set
            {
                if (_rightContext != value)
                {
                    bool makeSilent = false;
                    if (value == null && _rightContext == "")
                    {
                        makeSilent = true;
                    }
                    if (value == "" && _rightContext == null)
                    {
                        makeSilent = true;
                    }
                    _rightContext = value;
                    if (!makeSilent)
                    {
                        OnPropertyChanged("RightContext");
                    }
                }
            }
        }

        /// <summary>
        /// Each of the two assignments raises its own notification, unless that string only moves
        /// between null and "".
        /// </summary>
        public void SetContextStrings(String l, String r)
        {
            LeftContext = l;
            RightContext = r;
        }
        public String WordText { get; }

        public int Chapter
        {
            get { return wr.c; }
        }

        public int Word
        {
            get { return wr.w; }
        }

        public WordRef wr { get; private set; }
        public int bookmarkLength { get; private set; }
        public int numWordsInChapter { get; private set; }
        public String cfiReference { get; private set; }
        public int lengthInChars { get; private set; }
        /// <summary>
        /// This method and the two below overwrite values the constructors set, and none of them
        /// raises a property-change notification.
        /// </summary>
        public void FixCfiReference(string s)
        {
            cfiReference = s;
        }
        public void FixNumWordsInChapter(int n)
        {
            numWordsInChapter = n;
        }
        /// <summary>
        /// Stores the given WordRef object itself, unlike the constructors, which create a new one
        /// from it. The bookmark length is replaced along with it.
        /// </summary>
        public void FixWordRef(WordRef wr, int length)
        {
            this.wr = wr;
            bookmarkLength = length;
        }

        /// <summary>
        /// Reads the low three bits of c as red (4), green (2) and blue (1), each fully on or off.
        /// For example, 6 gives (255, 255, 0), 7 gives white and 0 gives black. Higher bits are
        /// ignored, so 12 gives the same red as 4.
        /// </summary>
        public static SKColor SKColourForColourNumber(int c)
        {
            byte r = 0;
            byte g = 0;
            byte b = 0;
            if ((c & 4) == 4)
            {
                r = 255;
            }
            if ((c & 2) == 2)
            {
                g = 255;
            }
            if ((c & 1) == 1)
            {
                b = 255;
            }
            return new SKColor(r, g, b);
        }
    }
    /// <summary>
    /// Flat form of a bookmark with every field settable and a parameterless constructor. It splits
    /// the WordRef into ChapterNumber and WordNumber and adds BookId and CreatedBy.
    /// </summary>
    public class BookmarkRow
    {
        public BookmarkRow()
        {

        }
        public BookmarkRow(string bookId, int chapterNumber, int wordNumber, string wordText, string annotation, string leftContext, string rightContext, int bookmarkLength, int colour, string createdBy, int numWordsInChapter, string cfiReference, int lengthInChars)
        {
            BookId = bookId;
            ChapterNumber = chapterNumber;
            WordNumber = wordNumber;
            WordText = wordText;
            Annotation = annotation;
            LeftContext = leftContext;
            RightContext = rightContext;
            BookmarkLength = bookmarkLength;
            Colour = colour;
            CreatedBy = createdBy;
            NumWordsInChapter = numWordsInChapter;
            CfiReference = cfiReference;
            LengthInChars = lengthInChars;
        }
        /// <summary>
        /// Neither constructor sets _id.
        /// </summary>
        public int _id { get; set; }
        public string BookId { get; set; }
        public int ChapterNumber { get; set; }
        public int WordNumber { get; set; }
        public string WordText { get; set; }
        public string Annotation { get; set; }
        public string LeftContext { get; set; }
        public string RightContext { get; set; }
        public int BookmarkLength { get; set; }
        public int Colour { get; set; }
        public string CreatedBy { get; set; }
        public int NumWordsInChapter { get; set; }
        public string CfiReference { get; set; }
        public int LengthInChars { get; set; }
    }
}
