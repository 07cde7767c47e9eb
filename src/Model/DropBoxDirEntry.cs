/*
 * Represents one file or folder in a Dropbox listing as a catalog entry that the UI can display
 * and the library can match. Title, file type and icon all come from Path. A book is keyed by a
 * "dropbox:/" URI built from Path. BookIdForEntry and BookIdsAndAttributesForEntries look that URI
 * up in the shared library list, holding MainViewModel.LibraryListLock, and fall back to the URI
 * itself as the id. Attributes are returned as flat lists of alternating name and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Freda_Maui.ViewModel;
using Freda_Maui.View;

namespace Freda_Maui.Model
{
    public class DropBoxDirEntry : SourceCatalogEntry
    {
        public DropBoxDirEntry(string path, string timeStamp, bool isFolder)
        {
            Path = path;
            TimeStamp = timeStamp;
            IsFolder = isFolder;
        }

        /// <summary>
        /// Holds the title once it has been computed, so a later change to Path does not change
        /// Title. If Path is null, the title stays null and is recomputed on each read.
        /// </summary>
        string _title;
        public override string Title
        {
            get
            {
                if (_title == null)
                {
                    _title = System.IO.Path.GetFileNameWithoutExtension(Path);
                    return _title;
                }
                else
                    return _title;
            }
        }

        public override string Author
        {
            get { return ""; }
        }

        /// <summary>
        /// Matches the lower-cased end of Path against known extensions. For example,
        /// "Books/Novel.AZW" gives "MOBI". Anything unmatched gives ".?.", and ThumbnailImageSource
        /// tests for exactly that value.
        /// </summary>
        protected override string GetFileType()
        {
            if (Path.ToLowerInvariant().EndsWith(".epub"))                        
                return "EPUB";                        
            if (Path.ToLowerInvariant().EndsWith(".txt"))                        
                return "TXT";                        
            if (Path.ToLowerInvariant().EndsWith(".mobi") ||
                    Path.ToLowerInvariant().EndsWith(".azw"))                        
                return "MOBI";                        
            if (Path.ToLowerInvariant().EndsWith(".pdf"))                        
                return "PDF";                        
            // "x.fb2.zip" does not end with ".fb2", so it needs its own test.
            if (Path.ToLowerInvariant().EndsWith(".fb2") ||
                    Path.ToLowerInvariant().EndsWith(".fb2.zip"))                        
                return "FB2";                        
            if (Path.ToLowerInvariant().EndsWith(".html") ||
                    Path.ToLowerInvariant().EndsWith(".xhtml") ||
                    Path.ToLowerInvariant().EndsWith(".htm"))                        
                return "HTML";
            else
                return ".?.";            
        }

        /// <summary>
        /// Built on the first read and reused afterwards, so the foreground colour is the one in
        /// effect at that first read.
        /// </summary>
        Microsoft.Maui.Controls.ImageSource _thumbnailImageSource;
        public override Microsoft.Maui.Controls.ImageSource ThumbnailImageSource
        {
            get
            {
                if (_thumbnailImageSource == null)
                {
                    if (IsFolder)
                        _thumbnailImageSource = new Microsoft.Maui.Controls.FontImageSource()
                        {
                            Glyph = FredaView.GetMenuGlyph("folder"),
                            FontAutoScalingEnabled = false,
                            FontFamily = "FluentSystemIcons-Regular",
                            Size = 24,
                            Color = FredaView.Instance.UiForegroundBrush,
                        };
                    else
                        _thumbnailImageSource = new Microsoft.Maui.Controls.FontImageSource()
                        {
                            Glyph = GetFileType() == ".?." ? FredaView.GetMenuGlyph("document") : FredaView.GetMenuGlyph("book"),
                            FontAutoScalingEnabled = false,
                            FontFamily = "FluentSystemIcons-Regular",
                            Size = 24,
                            Color = FredaView.Instance.UiForegroundBrush,
                        };
                    return _thumbnailImageSource;
                }
                return _thumbnailImageSource;
            }
        }

        public string Path { get; set; }
        public bool IsFolder { get; set; }
        public string TimeStamp { get; set; }
              
        /// <summary>
        /// Returns the parent folder path with a leading slash and no trailing slash. Files return
        /// "", and a null, empty or "/" Path returns "/". Example: "Books/Fiction" becomes
        /// "/Books/Fiction/", then "/Books/Fiction", and is cut at the last '/' to give "/Books". A
        /// top-level "/Books" gives "".
        /// </summary>
        public string DotDotPath()
        {
            if(!IsFolder)
                return "";
            if(Path == null || Path == "" || Path == "/")
                return "/";
            
            string p = "";
            if(Path.StartsWith("/"))
                p = Path;
            else p = "/" + Path;
            // A trailing slash is added here and one character is dropped below, so "A/B" and
            // "A/B/" give the same result.
            if(!Path.EndsWith("/"))
                p += "/";
            p = p.Substring(0, p.Length-1);
            int index = p.LastIndexOf('/');
            return p.Substring(0, index);
        }

        public override bool GetIsFolder()
        {
            return IsFolder;
        }

        /// <summary>
        /// Returns "" for folders. For files it returns the BookId of the library item whose
        /// BookURI equals this entry's URI, or the URI itself when no item matches or the id is
        /// empty.
        /// </summary>
        public string BookIdForEntry(string sourceName)
        {
            if(IsFolder)
            {
                return "";
            }

            string uri = this.UriStringForEntry(sourceName);
            string bookId = null;
            BookViewModel bvm = null;
            // LibraryList is shared, so it is searched only while holding LibraryListLock.
            lock (MainViewModel.LibraryListLock)
            {
                bvm = MainViewModel.Instance.LibraryList.FirstOrDefault(item => item.BookURI == uri);
            }
            if(bvm != null)
                bookId = bvm.BookId;
            if(bookId == null || bookId == "")
                bookId = uri;
            return bookId;
        }

        /// <summary>
        /// Returns five name/value pairs with no leading id, and it does not check IsFolder.
        /// Example: "Books/Dune.EPUB" gives FileExt ".epub" (lower-cased, dot kept), BookTitle
        /// "Dune", and Metadata set to the full Path.
        /// </summary>
        public List<object> GetBookAttributes(string sourceName)
        {
            List<object> ids = new List<object>();
            string uri = this.UriStringForEntry(sourceName);
            string title = System.IO.Path.GetFileNameWithoutExtension(this.Path);
            string ext = System.IO.Path.GetExtension(this.Path).ToLower();
            ids.Add("FileExt");
            ids.Add(ext);
            ids.Add("BookURI");
            ids.Add(uri);
            ids.Add("BookTitle");
            ids.Add(title);
            ids.Add("Source");
            ids.Add(sourceName);
            ids.Add("Metadata");
            ids.Add(this.Path);
            return ids;
        }

        /// <summary>
        /// A null input gives an empty list. Entries that are not DropBoxDirEntry are logged and
        /// skipped. Each inner list has 11 items: the book id, resolved as in BookIdForEntry,
        /// followed by the same pairs as GetBookAttributes.
        /// </summary>
        public static List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries, string sourceName)
        {
            if(entries == null)
            {
                return new List<List<object>>();
            }

            List<List<object>> ids = new List<List<object>>();

            foreach(SourceCatalogEntry sce in entries)
            {
                DropBoxDirEntry de = sce as DropBoxDirEntry;
                if(de == null)
                {
                    App.LogMessage("ERROR: DropBoxDirEntry.BookIdsForEntries: catalog entry of incorrect type: " + sce.ToString());
                    continue;
                }
                string uri = de.UriStringForEntry(sourceName);
                string title = System.IO.Path.GetFileNameWithoutExtension(de.Path);
                string ext = System.IO.Path.GetExtension(de.Path).ToLower();
                
                string bookId = null;
                BookViewModel bvm = null;
                lock (MainViewModel.LibraryListLock)
                {
                    bvm = MainViewModel.Instance.LibraryList.FirstOrDefault(item => item.BookURI == uri);
                }
                if(bvm != null)
                    bookId = bvm.BookId;
                if(bookId == null || bookId == "")
                    bookId = uri;

                List<object> pair = new List<object>();
                pair.Add(bookId);
                pair.Add( "FileExt");
                pair.Add( ext);
                pair.Add( "BookURI");
                pair.Add( uri);
                pair.Add( "BookTitle");
                pair.Add( title);
                pair.Add( "Source");
                pair.Add( sourceName);
                pair.Add( "Metadata");
                pair.Add( de.Path);
                ids.Add(pair);
            }
            return ids;
        }

        public string UriStringForEntry(string sourceName)
        {
            return "dropbox:/" + this.Path;
        }
    }
}
