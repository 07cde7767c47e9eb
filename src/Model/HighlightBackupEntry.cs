/*
 * Holds one highlight as a flat record for HighlightsAndBookmarksBackup.HighlightEntries; most
 * values are written as child elements, but CfiReference and LengthInChars as attributes, so a
 * backup file has to keep that mix to load.
 */
using System.Xml.Serialization;

namespace Freda_Maui.Model
{
    public class HighlightBackupEntry
    {
        [XmlElement]
        public string BookTitle { get; set; }
        [XmlElement]
        public string BookAuthor { get; set; }
        [XmlElement]
        public int Word { get; set; }
        [XmlElement]
        public int Chapter { get; set; }
        [XmlElement]
        public int HighlightLength { get; set; }
        [XmlElement]
        public int Colour { get; set; }
        [XmlElement]
        public string CreatedBy { get; set; }
        [XmlElement]
        public int NumWordsInChapter { get; set; }
        [XmlAttribute]
        public string CfiReference { get; set; }
        [XmlAttribute]
        public int LengthInChars { get; set; }
        public HighlightBackupEntry() { } // XmlSerializer needs a default
    }
}
