using System.Xml.Serialization;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// The app's stored data: XML files of row lists in the app data folder, each read and written
/// whole under one lock.
/// </summary>
public static class FredaStore
{
	/// <summary>The type of the objects that guard store files.</summary>
	public class FredaStoreLock
	{
	}

	private static readonly FredaStoreLock _Lock = new();

	public static string FileName(string name) => Path.Combine(App.AppDataFolder, name + ".xml");

	/// <summary>The rows in the file, or an empty list when there is none or it cannot be read.</summary>
	public static List<T> Load<T>(string name)
	{
		string path = FileName(name);
		lock (_Lock)
		{
			try
			{
				if (!File.Exists(path)) return new List<T>();
				using var f = File.OpenRead(path);
				return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(f)!;
			}
			catch (Exception ex)
			{
				App.LogMessage("ERROR: FredaStore.Load: can't read " + path, ex);
				return new List<T>();
			}
		}
	}

	/// <summary>Writes the rows to a new file that then replaces the old one.</summary>
	public static void Save<T>(string name, List<T> rows)
	{
		string path = FileName(name);
		lock (_Lock)
		{
			try
			{
				using (var f = File.Create(path + ".new"))
				{
					new XmlSerializer(typeof(List<T>)).Serialize(f, rows);
				}
				File.Move(path + ".new", path, true);
			}
			catch (Exception ex)
			{
				App.LogMessage("ERROR: FredaStore.Save: can't write " + path, ex);
			}
		}
	}
}

/// <summary>The settings and presets: rows of ("" = current, "#" + book id = a book's own, else a preset).</summary>
public class SettingsStore
{
	public static SettingsStore Instance { get; } = new();

	private const string SETTINGS = "settings", PRESET_ORDER = "presetorder";

	/// <summary>The rows of the preset, or null when it has none.</summary>
	public List<SettingsRow> GetSettingsRows(string presetName)
	{
		var rows = FredaStore.Load<SettingsRow>(SETTINGS).Where(r => r.PresetName == presetName).ToList();
		return rows.Count > 0 ? rows : null;
	}

	/// <summary>Replaces the stored rows of each preset the rows name.</summary>
	public void SaveSettingsRows(IEnumerable<SettingsRow> rows)
	{
		var presets = rows.Select(r => r.PresetName).ToHashSet();
		var all = FredaStore.Load<SettingsRow>(SETTINGS);
		all.RemoveAll(r => presets.Contains(r.PresetName));
		all.AddRange(rows);
		FredaStore.Save(SETTINGS, all);
	}

	public void DeletePresetRows(string presetName)
	{
		var all = FredaStore.Load<SettingsRow>(SETTINGS);
		all.RemoveAll(r => r.PresetName == presetName);
		FredaStore.Save(SETTINGS, all);
		SetPresetOrder(GetPresetOrder().Where(p => p != presetName).ToList());
	}

	/// <summary>The names of the user's presets in the user's order (not "" nor the books' own).</summary>
	public List<string> GetPresetOrder()
	{
		var names = FredaStore.Load<string>(PRESET_ORDER);
		var stored = FredaStore.Load<SettingsRow>(SETTINGS).Select(r => r.PresetName).Where(p => p != "" && !p.StartsWith('#')).Distinct();
		names.AddRange(stored.Where(p => !names.Contains(p)).ToList());
		return names;
	}

	public void SetPresetOrder(List<string> order)
	{
		FredaStore.Save(PRESET_ORDER, order.Where(p => !p.StartsWith('#')).ToList());
	}
}

/// <summary>The bookmarks and highlights of every book.</summary>
public static class BookmarksStore
{
	private const string BOOKMARKS = "bookmarks", HIGHLIGHTS = "highlights";

	public static IEnumerable<BookmarkRow> GetBookmarkRows(string bookId) => FredaStore.Load<BookmarkRow>(BOOKMARKS).Where(r => r.BookId == bookId).ToList();

	public static IEnumerable<HighlightRow> GetHighlightRows(string bookId) => FredaStore.Load<HighlightRow>(HIGHLIGHTS).Where(r => r.BookId == bookId).ToList();

	/// <summary>Replaces the stored bookmarks of one chapter of the book with the rows.</summary>
	public static void SaveBookmarkRows(string bookId, int chapter, List<BookmarkRow> rows)
	{
		var all = FredaStore.Load<BookmarkRow>(BOOKMARKS);
		all.RemoveAll(r => r.BookId == bookId && r.ChapterNumber == chapter);
		all.AddRange(rows);
		FredaStore.Save(BOOKMARKS, all);
	}

	public static void SaveHighlightRows(string bookId, int chapter, List<HighlightRow> rows)
	{
		var all = FredaStore.Load<HighlightRow>(HIGHLIGHTS);
		all.RemoveAll(r => r.BookId == bookId && r.Chapter == chapter);
		all.AddRange(rows);
		FredaStore.Save(HIGHLIGHTS, all);
	}

	public static void DeleteBookmarkRows(string bookId)
	{
		var all = FredaStore.Load<BookmarkRow>(BOOKMARKS);
		if (all.RemoveAll(r => r.BookId == bookId) > 0) FredaStore.Save(BOOKMARKS, all);
	}

	public static void DeleteHighlightRows(string bookId)
	{
		var all = FredaStore.Load<HighlightRow>(HIGHLIGHTS);
		if (all.RemoveAll(r => r.BookId == bookId) > 0) FredaStore.Save(HIGHLIGHTS, all);
	}

	/// <summary>Replaces the bookmark (or highlight) at that place of the book with change(the old one or null); null removes it.</summary>
	public static void UpdateMarkRows<T>(string bookId, int chapter, int word, Func<T, T> change) where T : class
	{
		string name = typeof(T) == typeof(BookmarkRow) ? BOOKMARKS : HIGHLIGHTS;
		var all = FredaStore.Load<T>(name);
		var old = all.FirstOrDefault(r => r switch
		{
			BookmarkRow b => (b.BookId, b.ChapterNumber, b.WordNumber) == (bookId, chapter, word),
			HighlightRow h => (h.BookId, h.Chapter, h.Word) == (bookId, chapter, word),
			_ => false,
		});
		all.Remove(old);
		if (change(old) is T row) all.Add(row);
		FredaStore.Save(name, all);
		ReloadOpenBook(bookId);
	}

	/// <summary>The open book shows the stored bookmarks and highlights again.</summary>
	static void ReloadOpenBook(string bookId)
	{
		var vm = MainViewModel.Instance;
		if (vm == null || !vm.BookIsOpen(bookId)) return;
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			LoadStoredMarks(vm, bookId);
			vm.FireEventsForBookmarksChanged();
			vm.FireEventsForHighlightsChanged();
		});
	}

	/// <summary>The view model's bookmarks and highlights become the book's stored ones (on the UI thread).</summary>
	internal static void LoadStoredMarks(MainViewModel vm, string bookId)
	{
		vm.Bookmarks.ClearAllBookmarks();
		vm.Bookmarks.LoadFromBookmarkRows(GetBookmarkRows(bookId));
		vm.Highlights.ClearAllHighlights();
		vm.Highlights.LoadFromHighlightRows(GetHighlightRows(bookId));
	}

	public static Task DeleteAllBookmarksAndHighlightsAsync()
	{
		FredaStore.Save(BOOKMARKS, new List<BookmarkRow>());
		FredaStore.Save(HIGHLIGHTS, new List<HighlightRow>());
		if (FredaModel.Book is { } b) ReloadOpenBook(b.loadedBookId);
		return Task.CompletedTask;
	}

	/// <summary>Adds each entry to the books of its title and author, replacing the one at the same place.</summary>
	public static Task<bool> MergeBookmarkBackupEntriesAsync(List<BookmarkBackupEntry> entries, Action<string> progressCallback)
	{
		foreach (var e in entries)
		{
			foreach (var bvm in BooksCalled(e.BookTitle, e.BookAuthor, progressCallback))
			{
				UpdateMarkRows<BookmarkRow>(bvm.BookId, e.ChapterNumber, e.WordNumber, r => new BookmarkRow(bvm.BookId, e.ChapterNumber, e.WordNumber, e.WordText, e.Annotation, e.LeftContext, e.RightContext, e.BookmarkLength, e.Colour, e.CreatedBy, e.NumWordsInChapter, e.CfiReference, e.LengthInChars));
			}
		}
		return Task.FromResult(true);
	}

	public static Task<bool> MergeHighlightBackupEntriesAsync(List<HighlightBackupEntry> entries, Action<string> progressCallback)
	{
		foreach (var e in entries)
		{
			foreach (var bvm in BooksCalled(e.BookTitle, e.BookAuthor, progressCallback))
			{
				UpdateMarkRows<HighlightRow>(bvm.BookId, e.Chapter, e.Word, r => new HighlightRow(bvm.BookId, e.Chapter, e.Word, e.HighlightLength, e.Colour, e.CreatedBy, e.NumWordsInChapter, e.CfiReference, e.LengthInChars));
			}
		}
		return Task.FromResult(true);
	}

	static List<BookViewModel> BooksCalled(string title, string author, Action<string> progressCallback)
	{
		var books = MainViewModel.Instance.LibraryList.Where(b => b.BookTitle == title && b.Author == author).ToList();
		if (books.Count == 0) progressCallback("No book '" + title + "' by " + author + " in the library");
		return books;
	}
}

