/*
 * Holds one bookmark as a flat record for the XML backup kept in
 * HighlightsAndBookmarksBackup.BookmarkEntries, with every property written as an attribute of the
 * entry's element. Apart from BookTitle, BookAuthor and CreatedBy, its fields match those that
 * Bookmarks copies to and from BookmarkRow.
 */
using System.Xml.Serialization;

namespace Freda_Maui.Model
{
    public class BookmarkBackupEntry
    {
        [XmlAttribute]
        public string BookTitle { get; set; }
        [XmlAttribute]
        public string BookAuthor { get; set; }
        [XmlAttribute]
        public int ChapterNumber { get; set; }
        [XmlAttribute]
        public int WordNumber { get; set; }
        [XmlAttribute]
        public string WordText { get; set; }
        [XmlAttribute]
        public string Annotation { get; set; }
        [XmlAttribute]
        public string LeftContext { get; set; }
        [XmlAttribute]
        public string RightContext { get; set; }
        [XmlAttribute]
        public int BookmarkLength { get; set; }
        [XmlAttribute]
        public int Colour { get; set; }
        [XmlAttribute]
        public string CreatedBy { get; set; }
        [XmlAttribute]
        public int NumWordsInChapter { get; set; }
        [XmlAttribute]
        public string CfiReference { get; set; }
        [XmlAttribute]
        public int LengthInChars { get; set; }
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild entries when a backup
        /// is read.
        /// </summary>
        public BookmarkBackupEntry() { }

    }
}
