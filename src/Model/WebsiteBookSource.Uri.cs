using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>Books at a web address: their ids and attributes.</summary>
public partial class WebsiteBookSource
{
	/// <summary>The id of the library's book at that address, or else the address itself.</summary>
	public static string BookIdForUri(Uri uri)
	{
		string uriString = uri.ToString();
		lock (MainViewModel.LibraryListLock)
		{
			return MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookURI == uriString && b.BookId != "")?.BookId ?? uriString;
		}
	}

	/// <summary>The attributes of a new book at that address: its address, file extension and, from its file name, a title.</summary>
	public static List<object> GetBookAttributesForUri(Uri uri)
	{
		string name = Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath));
		string ext = name.ToLowerInvariant().EndsWith(".fb2.zip") ? ".fb2.zip" : Path.GetExtension(name).ToLowerInvariant();
		string title = name.Length > ext.Length ? name.Substring(0, name.Length - ext.Length) : uri.Host;
		return new List<object> { "BookURI", uri.ToString(), "FileExt", ext, "BookTitle", title };
	}
}
