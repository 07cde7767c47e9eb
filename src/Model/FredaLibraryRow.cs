/*
 * Holds one book's library record: identity, where the book and its cover come from, series
 * details, metadata, login details, local file, reading position and download progress. Rows are
 * built from explicit values, from another row or from a BookViewModel, and every property is
 * public read/write, so XmlSerializer can write rows out and rebuild them through the
 * parameterless constructor. Download byte counts are set by the value and copy constructors only
 * for rows with a non-empty BookId.
 */
using System.Collections.Generic;

namespace Freda_Maui.Model;

public class FredaLibraryRow
{
    private string _thumbnailURI;
    private string _bookTitle;
    private string _author;
    private string _series;
    private int _seriesNumber;
    /// <summary>
    /// Backs SeriesNumberDouble, which no constructor sets, so it stays 0 until assigned through
    /// the property.
    /// </summary>
    private double _seriesNumberDouble;
    private string _metadata;
    private int _totalBytes;
    private int _downloadedSoFar;

    /// <summary>
    /// No constructor sets or copies this, so a new or copied row starts at 0 until a caller
    /// assigns it.
    /// </summary>
    public int _id { get; set; }
    /// <summary>
    /// Parameters share names with the backing fields, so this._thumbnailURI and this._metadata
    /// write the fields while bare names refer to the parameters.
    /// </summary>
    public FredaLibraryRow(string _bookId, string _bookURI, string _thumbnailURI,
        string _title, string _author, string _series, int _seriesNumber, string _source, string _language,
        string _metadata, string _userName, string _password,
        string _lastUpdated, string _fileExt, string _localFileName,
        long _lastOpenedTicks, bool _isFavourite, int _currentPositionChapter, int _currentPositionWord,
        int _totalBytes, int _downloadedSoFar)
    {
        // _metadata must not be null here, because Length is read on it. A 3000-character value is
        // cut to its first 2200 characters plus the 11-character marker, giving 2211 characters.
        if (_metadata.Length > 2200)
        {
            _metadata = _metadata.Remove(2200) + "[truncated]";
        }
        BookId = _bookId;
        BookURI = _bookURI;
        this._thumbnailURI = _thumbnailURI;
        BookTitle = _title;
        Author = _author;
        Series = _series;
        SeriesNumber = _seriesNumber;
        Source = _source;
        Language = _language;
        this._metadata = _metadata;
        UserName = _userName;
        Password = _password;
        LastUpdated = _lastUpdated;
        FileExt = _fileExt;
        LocalFileName = _localFileName;
        LastOpenedTicks = _lastOpenedTicks;
        IsFavourite = _isFavourite;
        CurrentPositionChapter = _currentPositionChapter;
        CurrentPositionWord = _currentPositionWord;
        // A row with a null or empty BookId keeps TotalBytes and DownloadedSoFar at 0, whatever
        // values were passed in.
        if (BookId != null && BookId != "")
        {
            TotalBytes = _totalBytes;
            DownloadedSoFar = _downloadedSoFar;
        }
    }

    /// <summary>
    /// BookId is "", so the -1 passed for downloadedSoFar is dropped by the BookId check and both
    /// byte counts stay 0.
    /// </summary>
    public FredaLibraryRow() : this("", "", "", "", "", "", 0, "", "", "", "", "", "", "", "", -1, false, 0, 0, 0, -1)
    {
    }

    /// <summary>
    /// Copies without the 2200-character metadata limit, and leaves _id, SeriesNumberDouble and
    /// SpareColumn1 at their defaults.
    /// </summary>
    public FredaLibraryRow(FredaLibraryRow that)
    {
        BookId = that.BookId;
        BookURI = that.BookURI;
        _thumbnailURI = that._thumbnailURI;
        BookTitle = that.BookTitle;
        Author = that.Author;
        Series = that.Series;
        SeriesNumber = that.SeriesNumber;
        Source = that.Source;
        Language = that.Language;
        _metadata = that._metadata;
        UserName = that.UserName;
        Password = that.Password;
        LastUpdated = that.LastUpdated;
        FileExt = that.FileExt;
        LocalFileName = that.LocalFileName;
        LastOpenedTicks = that.LastOpenedTicks;
        IsFavourite = that.IsFavourite;
        CurrentPositionChapter = that.CurrentPositionChapter;
        CurrentPositionWord = that.CurrentPositionWord;
        // BookId has just been copied from that, so this checks the source row's id.
        if (BookId != null && BookId != "")
        {
            TotalBytes = that.TotalBytes;
            DownloadedSoFar = that.DownloadedSoFar;
        }
    }

    /// <summary>
    /// Takes the download counts without any BookId check and does not truncate Metadata.
    /// </summary>
    public FredaLibraryRow(Freda_Maui.ViewModel.BookViewModel bvm)
    {
        BookId = bvm.BookId;
        BookURI = bvm.BookURI;
        _thumbnailURI = bvm.CoverImageString;
        BookTitle = bvm.BookTitle;
        Author = bvm.Author;
        Series = bvm.Series;
        SeriesNumber = bvm.SeriesNumber;
        Source = bvm.Source;
        Language = bvm.Language;
        _metadata = bvm.Metadata;
        // Credentials and the favourite flag are not taken from the view model; they are reset to
        // empty and false.
        UserName = "";
        Password = "";
        LastUpdated = bvm.LastUpdated;
        FileExt = bvm.FileExt;
        LocalFileName = bvm.LocalFileName;
        LastOpenedTicks = bvm.LastOpenedTicks;
        IsFavourite = false;
        CurrentPositionChapter = bvm.CurrentPositionChapter;
        CurrentPositionWord = bvm.CurrentPositionWord;
        TotalBytes = bvm.TotalBytes;
        DownloadedSoFar = bvm.DownloadedSoFar;
    }

    /// <summary>
    /// XmlElement makes XmlSerializer write each such property as a child element named after the
    /// property.
    /// </summary>
    [System.Xml.Serialization.XmlElement]
    public string BookId { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string BookURI { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string ThumbnailURI
    {
        get => _thumbnailURI;
        // The inequality check changes nothing observable; assigning an equal value has the same
        // result.
        set
        {
            if (_thumbnailURI != value)
            {
                _thumbnailURI = value;
            }
        }
    }
    [System.Xml.Serialization.XmlElement]
    public string BookTitle
    {
        get => _bookTitle;
        set
        {
            if (_bookTitle != value)
            {
                _bookTitle = value;
            }
        }
    }
    [System.Xml.Serialization.XmlElement]
    public string Author
    {
        get => _author;
        set
        {
            if (_author != value)
            {
                _author = value;
            }
        }
    }
    [System.Xml.Serialization.XmlElement]
    public string Series
    {
        // Null is returned as "", so readers never get null even when the constructor or
        // serializer stored null.
        get => _series == null ? "" : _series;
        set
        {
            if (_series != value)
            {
                _series = value;
            }
        }
    }
    [System.Xml.Serialization.XmlElement]
    public int SeriesNumber
    {
        get => _seriesNumber;
        set
        {
            if (_seriesNumber != value)
            {
                _seriesNumber = value;
            }
        }
    }
    [System.Xml.Serialization.XmlElement]
    public double SeriesNumberDouble
    {
        get => _seriesNumberDouble;
        set
        {
            if (_seriesNumberDouble != value)
            {
                _seriesNumberDouble = value;
            }
        }
    }
    [System.Xml.Serialization.XmlElement]
    public string Source { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string Language { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string Metadata
    {
        get => _metadata;
        set
        {
            if (_metadata != value)
            {
                _metadata = value;
            }
        }
    }
    [System.Xml.Serialization.XmlElement]
    public string UserName { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string Password { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string LastUpdated { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string FileExt { get; set; }
    [System.Xml.Serialization.XmlElement]
    public string LocalFileName { get; set; }
    [System.Xml.Serialization.XmlElement]
    public long LastOpenedTicks { get; set; }
    [System.Xml.Serialization.XmlElement]
    public bool IsFavourite { get; set; }
    [System.Xml.Serialization.XmlElement]
    public int CurrentPositionChapter { get; set; }
    [System.Xml.Serialization.XmlElement]
    public int CurrentPositionWord { get; set; }
    [System.Xml.Serialization.XmlElement]
    public int TotalBytes
    {
        get => _totalBytes;
        set
        {
            if (_totalBytes != value)
            {
                _totalBytes = value;
            }
        }
    }
    [System.Xml.Serialization.XmlElement]
    public int DownloadedSoFar
    {
        get => _downloadedSoFar;
        set
        {
            if (_downloadedSoFar != value)
            {
                _downloadedSoFar = value;
            }
        }
    }
    /// <summary>
    /// No constructor sets or copies this, so it is null unless assigned directly.
    /// </summary>
    [System.Xml.Serialization.XmlElement]
    public string SpareColumn1 { get; set; }
}
