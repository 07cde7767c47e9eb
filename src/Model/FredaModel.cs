using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// The open book and the helpers the model uses for files and names.
/// </summary>
public static partial class FredaModel
{
	/// <summary>A hash of the string that is the same on every run and every machine (unlike string.GetHashCode).</summary>
	public static int GetHashCodeForString(string s)
	{
		int hash = 0;
		foreach (char ch in s ?? "")
		{
			hash = unchecked(hash * 31 + ch);
		}
		return hash;
	}

	/// <summary>The open book, or null.</summary>
	public static FredaBook? Book { get; set; }

	public static bool BookIsClosed() => Book == null;

	/// <summary>Forgets the open book; loads of its chapters still running stop at their next check.</summary>
	public static void CloseBook()
	{
		var b = Book;
		Book = null;
		if (b != null) WordCache.Forget(b.loadedBookId);
		BookLoader.currentBookId = null;
		BookLoader.currentBook = null;
	}

	public static bool FileExists(string path) => File.Exists(path);
	public static Task<bool> FileExistsAsync(string path) => Task.FromResult(File.Exists(path));
	public static Task<bool> FileExistsWithNonZeroSizeAsync(string path) => Task.FromResult(File.Exists(path) && new FileInfo(path).Length > 0);

	public static void FileDeleteIfExists(string path)
	{
		if (File.Exists(path)) File.Delete(path);
	}

	public static Task FileDeleteIfExistsAsync(string path)
	{
		FileDeleteIfExists(path);
		return Task.CompletedTask;
	}

	/// <summary>Moves a file, replacing any file at the target.</summary>
	public static void FileMove(string from, string to) => File.Move(from, to, true);

	public static async Task FileCopyAsync(string from, string to)
	{
		using var src = File.OpenRead(from);
		using var dst = File.Create(to);
		await src.CopyToAsync(dst);
	}

	public static Stream OpenFileForRead(string path) => File.OpenRead(path);
	public static Task<Stream> OpenFileForReadAsync(string path) => Task.FromResult<Stream>(File.OpenRead(path));

	/// <summary>Creates the file, or empties it, and its folder.</summary>
	public static Stream OpenFileForWrite(string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		return File.Create(path);
	}

	public static Task<Stream> OpenFileForWriteAsync(string path) => Task.FromResult(OpenFileForWrite(path));

	/// <summary>The book's file in the book cache, or "" when it has not been downloaded.</summary>
	public static string GetLocalBookFileForBook(BookViewModel book) => book?.LocalFileName ?? "";

	/// <summary>The user name and password kept for a source's HTTP downloads; leaves them as they are when none are kept.</summary>
	public static void LoadHttpUserNameAndPasswordForSource(string sourceName, ref string user, ref string pwd)
	{
		user = StorageHelper.GetSetting("HttpUserName_" + sourceName, user);
		pwd = StorageHelper.GetSetting("HttpPassword_" + sourceName, pwd);
	}
}
