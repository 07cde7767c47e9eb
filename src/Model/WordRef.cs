/*
 * Defines the small records used for bookshelf entries, book tags and tag backups, together with
 * WordRef. A WordRef names a word by chapter and word index and carries a validity state that
 * takes part in equality.
 */
namespace Freda_Maui.Model;

/// <summary>
/// The constructor copies the given WordRef, so later changes to the caller's instance do not reach
/// this entry; a null _wr throws.
/// </summary>
internal class BookshelfEntry
{
    public long lastOpenedTicks;
    public string id;
    public WordRef wr;

    public BookshelfEntry(string _id, long _lastOpenedTicks, WordRef _wr)
    {
        id = _id;
        lastOpenedTicks = _lastOpenedTicks;
        wr = new(_wr);
    }
}

public class TagRow
{
    public TagRow()
    {
        BookId = "";
        Tag = "";
    }

    public TagRow(string id, string tag)
    {
        BookId = id;
        Tag = tag;
    }

    public TagRow(TagRow that)
    {
        BookId = that.BookId;
        Tag = that.Tag;
    }

    public int _id { get; set; }
    public string BookId { get; set; }
    public string Tag { get; set; }
}

/// <summary>
/// Names the book by title and author, not by BookId, and its properties are serialized as XML
/// elements.
/// </summary>
public class TagBackupEntry
{
    public TagBackupEntry()
    {
        BookTitle = "";
        Author = "";
        Tag = "";
    }

    public TagBackupEntry(string bookTitle, string author, string tag)
    {
        BookTitle = bookTitle;
        Author = author;
        Tag = tag;
    }

    [System.Xml.Serialization.XmlElement]
    public string BookTitle { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string Author { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string Tag { get; set; }
}

public enum WordRefValidity
{
    Valid,
    Invalid,
    TBD
}

/// <summary>
/// Names a word by chapter and word index in that chapter. An invalid reference names no word; a
/// "to be determined" one names a word not yet known, e.g. the next page of a chapter not yet paginated.
/// </summary>
public class WordRef
{
    public int c;
    public int w;
    private WordRefValidity validity;

    public WordRef(int c, int w)
    {
        this.c = c;
        this.w = w;
        validity = WordRefValidity.Valid;
    }

    public WordRef(WordRef that)
    {
        c = that.c;
        w = that.w;
        validity = that.validity;
    }

    /// <summary>
    /// Invalid and TBD references both use -1:-1, so the validity field is what tells them apart.
    /// </summary>
    public WordRef(WordRefValidity v)
    {
        c = -1;
        w = -1;
        validity = v;
    }

    public bool isInvalid => validity == WordRefValidity.Invalid;
    public bool isTBD => validity == WordRefValidity.TBD;

    public override bool Equals(object? obj)
    {
        // Validity is compared too, so an Invalid and a TBD reference are not equal even though
        // both hold -1:-1.
        return obj is WordRef that && that.c == c && that.w == w && that.validity == validity;
    }

    public override int GetHashCode() => HashCode.Combine(c, w, validity);

    /// <summary>
    /// A valid reference to chapter 3, word 17 prints "3:17".
    /// </summary>
    public override string ToString() => isInvalid ? "invalid" : isTBD ? "tbd" : $"{c}:{w}";
}
