using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// A shared folder, folder or file of a Synology NAS, keyed by its full path ("/share/folder/file"; "/" is
/// the list of shares). Its address, synology:/source|path, names the source, whose host and sign-in
/// fetch it.
/// </summary>
public class SynologyDirEntry : SourceCatalogEntry
{
	public SynologyDirEntry(bool isFolder, string name, string fullPath)
	{
		IsFolder = isFolder;
		Name = name;
		FullPath = fullPath;
	}

	public bool IsFolder { get; }
	public string Name { get; }
	public string FullPath { get; }
	public bool IsBook => !IsFolder;

	public override string Title => IsFolder ? Name : Path.GetFileNameWithoutExtension(Name);

	public override string Author => "";

	protected override string GetFileType() => Name.ToLowerInvariant().EndsWith(".fb2.zip") ? "FB2" : Path.GetExtension(Name).ToLowerInvariant() switch
	{
		".epub" => "EPUB",
		".txt" => "TXT",
		".mobi" or ".azw" => "MOBI",
		".pdf" => "PDF",
		".fb2" => "FB2",
		".htm" or ".html" or ".xhtml" => "HTML",
		_ => ".?.",
	};

	ImageSource _thumbnailImageSource;
	public override ImageSource ThumbnailImageSource => _thumbnailImageSource ??= new FontImageSource()
	{
		Glyph = FredaView.GetMenuGlyph(IsFolder ? "folder" : GetFileType() == ".?." ? "document" : "book"),
		FontAutoScalingEnabled = false,
		FontFamily = "FluentSystemIcons-Regular",
		Size = 24,
		Color = FredaView.Instance.UiForegroundBrush,
	};

	public override bool GetIsFolder() => IsFolder;

	/// <summary>The folder above, or the list of shares above a share.</summary>
	public SynologyDirEntry CreateParentEntry()
	{
		string parent = FullPath.TrimEnd('/');
		parent = parent.Substring(0, Math.Max(0, parent.LastIndexOf('/')));
		return parent == "" ? SynologyConnector.GetRootDirEntry() : new SynologyDirEntry(true, Path.GetFileName(parent), parent);
	}

	public string UriStringForEntry(string sourceLabel) => "synology:/" + sourceLabel + "|" + FullPath;

	/// <summary>The id of the library book with this entry's address, else the address itself.</summary>
	public string BookIdForEntry(string sourceLabel)
	{
		string uri = UriStringForEntry(sourceLabel);
		lock (MainViewModel.LibraryListLock)
		{
			string id = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookURI == uri)?.BookId;
			return string.IsNullOrEmpty(id) ? uri : id;
		}
	}

	public List<object> GetBookAttributes(string sourceLabel) => new List<object>
	{
		"FileExt", Path.GetExtension(Name).ToLowerInvariant(), "BookURI", UriStringForEntry(sourceLabel), "BookTitle", Title, "Source", sourceLabel, "Metadata", FullPath,
	};

	/// <summary>For each book entry: its book id, then its attribute pairs.</summary>
	public static List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries, string sourceLabel) =>
		entries.OfType<SynologyDirEntry>().Where(e => e.IsBook).Select(e => new List<object> { e.BookIdForEntry(sourceLabel) }.Concat(e.GetBookAttributes(sourceLabel)).ToList()).ToList();
}
