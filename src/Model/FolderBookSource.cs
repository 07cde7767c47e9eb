using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// A folder of the device's storage. Opening it lists the book files of its folder and offers the
/// file picker; a picked file becomes a book whose URI starts with "folderstorage:/".
/// </summary>
public class FolderBookSource : BookSource
{
	public const string SourceTypeName = "Folder";

	/// <summary>The extensions of the files the folder's list shows.</summary>
	public static readonly string[] BookFileExtensions = { ".epub", ".fb2", ".zip", ".txt", ".htm", ".html", ".pdf", ".mobi" };

	private string _folder;

	public FolderBookSource(string name, bool isHidden, string folder) : base(name, isHidden)
	{
		// A new one shows the device's storage, where the app's own data folder is.
		_folder = string.IsNullOrEmpty(folder) ? Path.GetDirectoryName(FileSystem.AppDataDirectory)! : folder;
	}

	public override string CreateStringFromSource() => Line(_folder);

	public override string GetSourceTypeName() => SourceTypeName;

	public override string GetSubtitleLabel() => _folder;

	public override string[] DetailNames => new[] { "folder" };

	public override string GetDetail(string name) => name == "folder" ? _folder : base.GetDetail(name);

	public override void SetDetail(string name, string value)
	{
		if (name == "folder") _folder = value;
		else base.SetDetail(name, value);
	}

	/// <summary>The book files of the folder, by name; none when it can't be read.</summary>
	public List<string> GetBookFiles()
	{
		try
		{
			return Directory.GetFiles(_folder).Where(f => BookFileExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
				.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: FolderBookSource.GetBookFiles: can't read " + _folder, ex);
			return new List<string>();
		}
	}

	public static string UriForFile(string fullPath) => "folderstorage:/" + fullPath;

	/// <summary>The id of the library's book of the file, else its URI.</summary>
	public static string BookIdForFileResult(string fullPath)
	{
		string uri = UriForFile(fullPath);
		lock (MainViewModel.LibraryListLock)
		{
			return MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookURI == uri)?.BookId ?? uri;
		}
	}

	/// <summary>The attribute pairs of a book made from the picked file.</summary>
	public static List<object> GetBookAttributesForFileResult(FileResult fr, string sourceName)
	{
		return new List<object>
		{
			"FileExt", Path.GetExtension(fr.FileName).ToLowerInvariant(),
			"BookURI", UriForFile(fr.FullPath),
			"BookTitle", Path.GetFileNameWithoutExtension(fr.FileName),
			"Source", sourceName,
			"Metadata", fr.FullPath,
		};
	}
}
