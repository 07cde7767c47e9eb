/*
 * Represents one item in a SkyDrive listing. Items are identified by Id, with Name holding the
 * display file name and ParentId the containing folder. Title, file type and icon are derived from
 * Name rather than Id. URIs differ by kind: a folder's URI holds only its Id, while a file's URI
 * joins Id and Name with "|". Book ids are resolved by finding that URI in the shared library list
 * under LibraryListLock, and the URI itself is used when no id is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Freda_Maui.ViewModel;
using Freda_Maui.View;

namespace Freda_Maui.Model
{
	public class SkyDriveDirEntry : SourceCatalogEntry
	{
		/// <summary>
		/// Sets Name and ParentId to "", so Title and GetFileType work without a name; GetFileType
		/// then returns ".?.". LastUpdated stays null.
		/// </summary>
		public SkyDriveDirEntry(string id, bool isFolder)
		{
			Id = id;
			IsFolder = isFolder;
			Name = "";
			ParentId = "";
		}

        /// <summary>
        /// Name is stored as given. A null name would make GetFileType throw when called.
        /// </summary>
        public SkyDriveDirEntry(string id, bool isFolder, string name, string parentId, string lastUpdated)
        {
            Id = id;
            IsFolder = isFolder;
            Name = name;
            ParentId = parentId;
            LastUpdated = lastUpdated;
        }

        /// <summary>
        /// Computed from Name on the first read and reused afterwards.
        /// </summary>
        string _title;
        public override string Title
        {
            get
            {
                if (_title == null)
                {
                    _title = System.IO.Path.GetFileNameWithoutExtension(Name);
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
        /// Uses the same extension table as the other entry types, applied to Name after
        /// lower-casing. For example, "Notes.HTM" gives "HTML" and anything unmatched gives ".?.".
        /// </summary>
        protected override string GetFileType()
        {
            if (Name.ToLowerInvariant().EndsWith(".epub"))                        
                return "EPUB";                        
            if (Name.ToLowerInvariant().EndsWith(".txt"))                        
                return "TXT";                        
            if (Name.ToLowerInvariant().EndsWith(".mobi") ||
                    Name.ToLowerInvariant().EndsWith(".azw"))                        
                return "MOBI";                        
            if (Name.ToLowerInvariant().EndsWith(".pdf"))                        
                return "PDF";                        
            if (Name.ToLowerInvariant().EndsWith(".fb2") ||
                    Name.ToLowerInvariant().EndsWith(".fb2.zip"))                        
                return "FB2";                        
            if (Name.ToLowerInvariant().EndsWith(".html") ||
                    Name.ToLowerInvariant().EndsWith(".xhtml") ||
                    Name.ToLowerInvariant().EndsWith(".htm"))                        
                return "HTML";
            else
                return ".?.";            
        }

        Microsoft.Maui.Controls.ImageSource _thumbnailImageSource;
        /// <summary>
        /// Built once and cached. Folders get the folder glyph; files get the document or book
        /// glyph depending on GetFileType.
        /// </summary>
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

        public string Id { get; set; }
		public bool IsFolder { get; set; }
		public string Name { get; set; }
		public string ParentId { get; set; }
		public string LastUpdated { get; set; }
		/// <summary>
		/// Every non-folder counts as a book here, including files whose type is ".?.".
		/// </summary>
		public bool IsBook
		{
			get { return !IsFolder; }
		}

		public override bool GetIsFolder()
		{
			return IsFolder;
		}

		/// <summary>
		/// Returns "" for folders. Otherwise it returns the library BookId found for this entry's
		/// URI, falling back to the URI.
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
		/// Returns an empty list for folders. Metadata holds Name, not Id, so the Id reaches the
		/// attributes only through BookURI.
		/// </summary>
		public List<object> GetBookAttributes(string sourceName)  
		{
			if(IsFolder)
			{
				return new List<object>();
			}

			List<object> ids = new List<object>();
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
			string title = System.IO.Path.GetFileNameWithoutExtension(this.Name);
			string ext = System.IO.Path.GetExtension(this.Name).ToLower();
			ids.Add("FileExt");
			ids.Add(ext);
			ids.Add("BookURI");
			ids.Add(uri);
			ids.Add("BookTitle");
			ids.Add(title);
			ids.Add("Source");
			ids.Add(sourceName);
			ids.Add("Metadata");
			ids.Add(this.Name);
			return ids;
		}

		/// <summary>
		/// Folders are not filtered out here. A folder produces a row whose id is resolved from its
		/// "skydrive:/Id" URI. Entries of any other type are logged and skipped, and a null input
		/// returns an empty list.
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
				SkyDriveDirEntry de = sce as SkyDriveDirEntry;
				if(de == null)
				{
					App.LogMessage("ERROR: SkyDriveDirEntry.BookIdsForEntries: catalog entry of incorrect type: " + sce.ToString());
					continue;
				}

				string uri = de.UriStringForEntry(sourceName);
				string title = System.IO.Path.GetFileNameWithoutExtension(de.Name);
				string ext = System.IO.Path.GetExtension(de.Name).ToLower();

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
				pair.Add( de.Name);
				ids.Add(pair);
			}
			return ids;
		}

		/// <summary>
		/// sourceName is ignored. Example: Id "f1" and Name "Dune.epub" give
		/// "skydrive:/f1|Dune.epub" for a file, and "skydrive:/f1" for a folder.
		/// </summary>
		public string UriStringForEntry(string sourceName)
		{
			if(IsFolder)
			{
				return "skydrive:/" + this.Id;
			}
			else
			{
				return UriStringForFileEntry(this.Id, this.Name);
			}
		}

        /// <summary>
        /// The static form lets a file URI be built from an id and a name without an entry. It must
        /// produce the same text as UriStringForEntry for library BookURI matches to succeed.
        /// </summary>
        public static string UriStringForFileEntry(string fileId, string fileName)
		{
			return "skydrive:/" + fileId + "|" + fileName;
		}
    }
}
