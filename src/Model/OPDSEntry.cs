/*
 * Holds one entry of an OPDS catalog feed, either a navigable folder or a downloadable book, and
 * turns it into the forms the rest of the app consumes. ToString and the string constructor form a
 * round trip through an eleven-field pipe-separated string. ThumbnailImageSource builds its image
 * on first read and caches it; NotifyThumbnailImageSourceChanged clears that cache on the UI
 * thread so bindings rebuild it. BookIdForEntry and the two attribute builders look the entry up
 * in the shared library list under its lock, then flatten the fields into name-value lists for
 * import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Freda_Maui.ViewModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;

namespace Freda_Maui.Model
{
    /// <summary>
    /// Fields are public and read directly, including by the static BookIdsAndAttributesForEntries
    /// on other instances; the properties below only wrap them.
    /// </summary>
    public class OPDSEntry : SourceCatalogEntry
    {
        /// <summary>
        /// OPDSEntry constructor
        /// </summary>
        public OPDSEntry()
        {
            // Every string field starts empty rather than null, so ToString can call Replace on
            // each field of a freshly built entry.
            title = "";
            author = "";
            href = "";
            rel = "";
            summary = "";
            language = "";
            content = "";
            thumbnailHref = "";
            id = "";
            isBookHref = false;
            fileType = FileTypeForHref.Unknown;
        }

        /// <summary>
        /// OPDSEntry constructor
        /// </summary>
        public OPDSEntry(string s)
        {
            // Defaults are set first so that, if decoding stops part way, the fields not yet
            // reached still hold empty values.
            title = "";
            author = "";
            href = "";
            rel = "";
            summary = "";
            language = "";
            content = "";
            thumbnailHref = "";
            id = "";
            isBookHref = false;
            fileType = FileTypeForHref.Unknown;
            try
            {
                // Expects the layout ToString writes: title, author, href, rel, language, summary,
                // content, thumbnailHref, id, isBookHref, fileType. Language comes before summary
                // here and in ToString, unlike the field declaration order. Example: 'A|B' sets
                // title A and author B, then pieces[2] throws, the error is logged and the other
                // fields keep their defaults.
                var pieces = new List<string>(s.Split('|'));
                title = pieces[0];
                author = pieces[1];
                href = pieces[2];
                rel = pieces[3];
                language = pieces[4];
                summary = pieces[5];
                content = pieces[6];
                thumbnailHref = pieces[7];
                id = pieces[8];
                // Convert.ToBoolean accepts the 'True' or 'False' text that bool.ToString writes,
                // and fileType is read back from its integer value.
                isBookHref = Convert.ToBoolean(pieces[9]);
                fileType = (FileTypeForHref)Convert.ToInt32(pieces[10]);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller gets a partly filled entry rather than
                // an exception.
                App.LogMessage("ERROR: failed to decode string '" + s + "' into an OPDSEntry ", ex);
            }
        }

        /// <summary>
        /// override of ToString method  so the OPDSEntry can be represented optimally in a compact string format.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Pipe is the field separator, so it is replaced in every string field to keep the
            // constructor's split at eleven pieces; backslashes are replaced as well. The
            // replacement is lossy: a title 'A|B' comes back as 'A_B'.
            var titleStr = title.Replace('|', '_').Replace('\\', '_');
            var authorStr = author.Replace('|', '_').Replace('\\', '_');
            var hrefStr = href.Replace('|', '_').Replace('\\', '_');
            var relStr = rel.Replace('|', '_').Replace('\\', '_');
            var languageStr = language.Replace('|', '_').Replace('\\', '_');
            var summaryStr = summary.Replace('|', '_').Replace('\\', '_');
            var contentStr = content.Replace('|', '_').Replace('\\', '_');
            var thumbnailHrefStr = thumbnailHref.Replace('|', '_').Replace('\\', '_');
            var idStr = id.Replace('|', '_').Replace('\\', '_');
            // isBookHref is written as 'True' or 'False' and fileType as its integer, the forms
            // the string constructor converts back.
            return titleStr + "|" + authorStr + "|" + hrefStr + "|" + relStr + "|" + languageStr + "|" + summaryStr + "|" + contentStr + "|" + thumbnailHrefStr + "|" + idStr + "|" + isBookHref.ToString() + "|" + ((int)fileType).ToString();
        }

        /// <summary>
        /// Gets the title of the catalog entry
        /// </summary>
        public override string Title { get { return title; } }

        /// <summary>
        /// Gets the author of the catalog entry
        /// </summary>
        public override string Author { get { return author; } }

        /// <summary>
        /// Gets the URI of the catalog entry
        /// </summary>
        public string Href { get { return href; } }

        /// <summary>
        /// Gets an Image Source for the thumbnail of the catalog entry. If a cached copy of the
        /// OPDS thumbnail is on disk it is used, otherwise an icon glyph is shown.
        /// </summary>
        public override ImageSource ThumbnailImageSource
        {
            // The first read picks the image and stores it in _thumbnailImageSource; later reads
            // return that cache until NotifyThumbnailImageSourceChanged clears it.
            get
            {
                if (_thumbnailImageSource == null)
                {
                    // Entries that are not books are folders and get a folder glyph.
                    if (!isBookHref)
                    {
                        _thumbnailImageSource = new FontImageSource
                        {
                            Glyph = View.FredaView.GetMenuGlyph("folder"),
                            FontAutoScalingEnabled = false,
                            FontFamily = "FluentSystemIcons-Regular",
                            Size = 24,
                            Color = View.FredaView.Instance.UiForegroundBrush,
                        };
                        return _thumbnailImageSource;
                    }
                    else if (string.IsNullOrEmpty(thumbnailHref))
                    {
                        // A book without a thumbnail URI gets a document glyph for EPUB and a book
                        // glyph for every other file type.
                        _thumbnailImageSource = new FontImageSource
                        {
                            Glyph = fileType == FileTypeForHref.Epub ? View.FredaView.GetMenuGlyph("document") : View.FredaView.GetMenuGlyph("book"),
                            FontAutoScalingEnabled = false,
                            FontFamily = "FluentSystemIcons-Regular",
                            Size = 24,
                            Color = View.FredaView.Instance.UiForegroundBrush,
                        };
                        return _thumbnailImageSource;
                    }
                    // A non-empty path from URICache.GetLocalFile is loaded as the image; an empty
                    // or null one falls through to the same glyph choice as above. That glyph is
                    // cached too, so a thumbnail that arrives later is only shown after
                    // NotifyThumbnailImageSourceChanged.
                    var cachedFileLocation = URICache.GetLocalFile(thumbnailHref);
                    if (!string.IsNullOrEmpty(cachedFileLocation))
                    {
                        _thumbnailImageSource = ImageSource.FromFile(cachedFileLocation);
                        return _thumbnailImageSource;
                    }
                    _thumbnailImageSource = new FontImageSource
                    {
                        Glyph = fileType == FileTypeForHref.Epub ? View.FredaView.GetMenuGlyph("document") : View.FredaView.GetMenuGlyph("book"),
                        FontAutoScalingEnabled = false,
                        FontFamily = "FluentSystemIcons-Regular",
                        Size = 24,
                        Color = View.FredaView.Instance.UiForegroundBrush,
                    };
                    return _thumbnailImageSource;
                }
                return _thumbnailImageSource;
            }
        }

        /// <summary>
        /// Gets a string describing the type of the catalog entry
        /// </summary>
        protected override string GetFileType()
        {
            // Unknown, and any value without a case, falls through to the '.?.' label.
            switch (fileType)
            {
                case FileTypeForHref.Epub:
                    return "EPUB";
                case FileTypeForHref.Text:
                    return "TXT";
                case FileTypeForHref.Mobi:
                    return "MOBI";
                case FileTypeForHref.Pdf:
                    return "PDF";
                case FileTypeForHref.Fb2:
                    return "FB2";
                case FileTypeForHref.Html:
                    return "HTML";
                default:
                    break;
            }
            return ".?.";
        }

        /// <summary>
        /// Raise the PropertyChanged event, force
        /// re-evaluation of the image cached for this entry
        /// </summary>
        /// <remarks>
        /// This method has to be called from the UI Thread for the binding to catch it.
        /// </remarks>
        public void NotifyThumbnailImageSourceChanged()
        {
            // Clearing the cache and raising the event run together on the UI thread, so the next
            // binding read of ThumbnailImageSource rebuilds the image, for example picking up a
            // thumbnail now on disk.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    _thumbnailImageSource = null;
                    OnPropertyChanged("ThumbnailImageSource");
                }
            );
        }

        /// <summary>
        /// Gets whether the item should be displayed as a folder (i.e. Not highlightable)
        /// </summary>
        public override bool GetIsFolder()
        {
            return !isBookHref;
        }

        /// <summary>
        /// Gets the book identity
        /// </summary>
        public string BookIdForEntry(string sourceName)
        {
            // Folder entries have no book identity and yield an empty string.
            if (!isBookHref)
                return "";
            var bookUri = href;
            string bookId = null;
            BookViewModel match = null;
            // LibraryList is shared, so it is searched under MainViewModel.LibraryListLock; the
            // first book whose BookURI equals this entry's href supplies the id.
            lock (MainViewModel.LibraryListLock)
            {
                match = MainViewModel.Instance.LibraryList.FirstOrDefault(item => item.BookURI == bookUri);
            }
            if (match != null)
            {
                bookId = match.BookId;
            }
            // With no match, or a match with an empty BookId, the href itself becomes the id, so
            // an entry not yet in the library still gets an identity.
            if (bookId == null || bookId == "")
            {
                bookId = bookUri;
            }
            return bookId;
        }

        /// <summary>
        /// Gets a list of name-value pairs defining book attributes for import
        /// </summary>
        public List<object> GetBookAttributes(string sourceName)
        {
            var atts = new List<object>();
            // Folders return an empty list, not null.
            if (!isBookHref)
                return atts;

            // Maps fileType to a file extension; Unknown leaves it empty.
            string fileExt = "";
            if (fileType == FileTypeForHref.Epub)
                fileExt = ".epub";
            else if (fileType == FileTypeForHref.Text)
                fileExt = ".txt";
            else if (fileType == FileTypeForHref.Html)
                fileExt = ".html";
            else if (fileType == FileTypeForHref.Fb2)
                fileExt = ".fb2";
            else if (fileType == FileTypeForHref.Mobi)
                fileExt = ".mobi";
            else if (fileType == FileTypeForHref.Pdf)
                fileExt = ".pdf";
            // Content and summary are joined with a carriage return and then capped. A
            // 2500-character result keeps its first 2000 characters plus the 11-character
            // '[truncated]' suffix, 2011 in all.
            var metadata = content + "\r" + summary;
            if (metadata.Length > 2000)
                metadata = metadata.Remove(2000) + "[truncated]";

            // The list alternates name and value, so each name added must be followed directly by
            // its value.
            atts.Add("FileExt");
            atts.Add(fileExt); 
            atts.Add("BookURI");
            atts.Add(href);

            atts.Add("CoverImageString");
            atts.Add(thumbnailHref);

            atts.Add("BookTitle");
            atts.Add(title);

            atts.Add("Author");
            atts.Add(author);

            atts.Add("Language");
            atts.Add(language);

            atts.Add("Source");
            atts.Add(sourceName);

            atts.Add("Metadata");
            atts.Add(metadata);

            return atts;
        }

        /// <summary>
        /// Gets a list of name-value pairs defining book attributes for import
        /// </summary>
        public static List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries, string sourceName)
        {
            // A null sequence gives an empty outer list.
            if (entries == null)
                return new List<List<object>>();
            var lol = new List<List<object>>();
            foreach (var catEntry in entries)
            {
                // Entries of other catalog types are logged and skipped, so the result can be
                // shorter than the input.
                if (catEntry is not OPDSEntry entry)
                {
                    App.LogMessage("ERROR: OPDSEntry.BookIdsAndAttributesForEntries: catalog entry of incorrect type: " + catEntry.ToString());
                    continue;
                }
                // There is no isBookHref check here, so folder entries also produce a list. The id
                // lookup repeats BookIdForEntry: a library match by BookURI under the lock,
                // otherwise the href.
                var bookUri = entry.href;
                string bookId = null;
                BookViewModel match = null;
                lock (MainViewModel.LibraryListLock)
                {
                    match = MainViewModel.Instance.LibraryList.FirstOrDefault(item => item.BookURI == bookUri);
                }
                if (match != null)
                {
                    bookId = match.BookId;
                }
                if (bookId == null || bookId == "")
                {
                    bookId = bookUri;
                }
                // Uses the same extension mapping and 2000-character metadata cap as
                // GetBookAttributes.
                string fileExt = "";
                if (entry.fileType == FileTypeForHref.Epub)
                    fileExt = ".epub";
                else if (entry.fileType == FileTypeForHref.Text)
                    fileExt = ".txt";
                else if (entry.fileType == FileTypeForHref.Html)
                    fileExt = ".html";
                else if (entry.fileType == FileTypeForHref.Fb2)
                    fileExt = ".fb2";
                else if (entry.fileType == FileTypeForHref.Mobi)
                    fileExt = ".mobi";
                else if (entry.fileType == FileTypeForHref.Pdf)
                    fileExt = ".pdf";

                var metadata = entry.content + "\r" + entry.summary;
                if (metadata.Length > 2000)
                    metadata = metadata.Remove(2000) + "[truncated]";

                var att = new List<object>();

                // Each inner list starts with the book id, followed by name-value pairs in the
                // same order as GetBookAttributes.
                att.Add(bookId);

                att.Add("FileExt");
                att.Add(fileExt);

                att.Add("BookURI");
                att.Add(entry.href);

                att.Add("CoverImageString");
                att.Add(entry.thumbnailHref);

                att.Add("BookTitle");
                att.Add(entry.title);

                att.Add("Author");
                att.Add(entry.author);

                att.Add("Language");
                att.Add(entry.language);

                att.Add("Source");
                att.Add(sourceName);

                att.Add("Metadata");
                att.Add(metadata);

                lol.Add(att);
            }
            return lol;
        }

        /// <summary>
        /// These public fields are the entry's whole state and are read and written directly from
        /// outside the class.
        /// </summary>
        public string title;
        public string author;
        public string href;
        public bool isBookHref;
        public string rel;
        public string language;
        public string summary;
        public string content;
        public string thumbnailHref;
        public string id;
        public FileTypeForHref fileType;
        /// <summary>
        /// Lazily built thumbnail; null means it is rebuilt on the next read.
        /// </summary>
        private ImageSource _thumbnailImageSource;
    };
}
