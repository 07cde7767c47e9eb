/*
 * Represents one file or folder on a storage card, identified by Path. Its file type is the raw
 * extension. The icon is chosen through FredaBook.FileTypeForPath. Parent navigation is delegated
 * to StorageCardBookSource together with the card number. A book is keyed by "storagecard:/" plus
 * Path, and its id is looked up in the shared library list under LibraryListLock, falling back to
 * the URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Freda_Maui.ViewModel;
using Freda_Maui.View;

namespace Freda_Maui.Model
{
    public class StorageCardDirEntry : SourceCatalogEntry
    {
        public StorageCardDirEntry(string path, string timeStamp, bool isFolder)
        {
            Path = path;
            TimeStamp = timeStamp;
            IsFolder = isFolder;
        }

        /// <summary>
        /// Cached on the first read from the file name without its extension.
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
        /// Returns the extension with its dots trimmed and its case unchanged. For example,
        /// "Dune.EPUB" gives "EPUB" and a path without an extension gives "". Because it never
        /// returns ".?.", the icon test below uses FredaBook.FileTypeForPath instead.
        /// </summary>
        protected override string GetFileType()
        {
            return System.IO.Path.GetExtension(Path).Trim('.');
        }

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
                            Glyph = FredaBook.FileTypeForPath(Path) == FileTypeForHref.Unknown ? FredaView.GetMenuGlyph("document") : FredaView.GetMenuGlyph("book"),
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
        /// Returns "" for files. For folders, the parent path is worked out by
        /// StorageCardBookSource.GetDotDotPath using the given card number.
        /// </summary>
        public string DotDotPath(int sdNumber)
        {
            if(!IsFolder)
                return "";
            return StorageCardBookSource.GetDotDotPath(Path, sdNumber);
        }

        public override bool GetIsFolder()
        {
            return IsFolder;
        }

        /// <summary>
        /// Returns "" for folders. Otherwise it returns the matching library BookId, or the
        /// "storagecard:/" URI when there is no match or the id is empty.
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
        /// Returns five name/value pairs with the extension lower-cased and the dot kept, and
        /// Metadata set to the full Path. Folders are not excluded.
        /// </summary>
        public List<object> GetBookAttributes(string sourceName)
        {
            List<object> ids = new List<object>();
            string uri = this.UriStringForEntry(sourceName);
            string title = System.IO.Path.GetFileNameWithoutExtension(this.Path);
            string ext = System.IO.Path.GetExtension(this.Path).ToLower();
            ids.Add( "FileExt");
            ids.Add( ext);
            ids.Add( "BookURI");
            ids.Add( uri);
            ids.Add( "BookTitle");
            ids.Add( title);
            ids.Add( "Source");
            ids.Add( sourceName);
            ids.Add( "Metadata");
            ids.Add( this.Path);
            return ids;
        }

        /// <summary>
        /// A null input gives an empty list, and entries of another type are logged and skipped.
        /// Each row starts with the resolved book id followed by the same five pairs as
        /// GetBookAttributes.
        /// </summary>
        public static List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries, string sourceName)
        {
            if (entries == null)
            {
                return new List<List<object>>();
            }

            List<List<object>> ids = new List<List<object>>();

            foreach (SourceCatalogEntry sce in entries)
            {
                StorageCardDirEntry de = sce as StorageCardDirEntry;
                if (de == null)
                {
                    App.LogMessage("ERROR: StorageCardDirEntry.BookIdsAndAttributesForEntries: catalog entry of incorrect type: " + sce.ToString());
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
            // sourceName is unused, and Path is appended unchanged after "storagecard:/".
            return "storagecard:/" + this.Path;
        }
    }
}
