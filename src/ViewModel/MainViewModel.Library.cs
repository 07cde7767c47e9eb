using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;

public partial class MainViewModel
{
	public static readonly object LibraryListLock = new();

	private const string LIBRARY = "library", TAGS = "tags";

	/// <summary>Every book of the library.</summary>
	public ObservableCollection<BookViewModel> LibraryList { get; } = new();

	/// <summary>The books as shown: sorted by title, with a group header before each initial letter.</summary>
	public ObservableCollection<LibraryListItem> LibraryFilteredList { get; } = new();

	/// <summary>The ids of the books of each tag, each once.</summary>
	public Dictionary<string, List<string>> BooksPerTag { get; } = new();

	public ObservableCollection<string> AllTags { get; } = new();

	private bool _BookshelfIsInMultiSelectMode;
	public bool BookshelfIsInMultiSelectMode { get => _BookshelfIsInMultiSelectMode; set => SetProperty(ref _BookshelfIsInMultiSelectMode, value); }

	private BookViewModel? _CurrentBook;
	public BookViewModel? CurrentBook { get => _CurrentBook; set => SetProperty(ref _CurrentBook, value); }

	// LOADING AND SAVING ****************************************

	private List<BookViewModel> LoadLibraryAndTags()
	{
		var books = FredaStore.Load<FredaLibraryRow>(LIBRARY).Select(r => new BookViewModel(r)).ToList();
		foreach (var tag in FredaStore.Load<TagRow>(TAGS))
		{
			var bvm = books.FirstOrDefault(b => b.BookId == tag.BookId);
			if (bvm != null && !bvm.Tags.Contains(tag.Tag))
			{
				bvm.Tags.Add(tag.Tag);
			}
		}
		return books;
	}

	private void SetLibrary(List<BookViewModel> books)
	{
		lock (LibraryListLock)
		{
			foreach (var bvm in books)
			{
				LibraryList.Add(bvm);
				bvm.PropertyChanged += OnLibraryListItemChanged;
				AddToTagIndex(bvm, bvm.Tags);
			}
		}
		CurrentBook = LibraryList.OrderByDescending(b => b.LastOpenedTicks).FirstOrDefault();
		RebuildFilteredList();
	}

	private readonly System.Runtime.CompilerServices.StrongBox<int> _SaveIsPending = new();

	/// <summary>Runs save shortly, once for any number of calls made meanwhile while pending is set.</summary>
	private static void DelayedSave(System.Runtime.CompilerServices.StrongBox<int> pending, Action save)
	{
		if (Interlocked.Exchange(ref pending.Value, 1) == 1) return;
		Task.Delay(300).ContinueWith(_ =>
		{
			Interlocked.Exchange(ref pending.Value, 0);
			save();
		});
	}

	/// <summary>Saves the library and tags shortly, once for any number of changes made meanwhile.</summary>
	public void DelayedSaveLibraryAndTags() => DelayedSave(_SaveIsPending, SaveLibraryAndTags);

	public void SaveLibraryAndTags()
	{
		List<FredaLibraryRow> rows;
		List<TagRow> tags;
		lock (LibraryListLock)
		{
			rows = LibraryList.Select(b => new FredaLibraryRow(b)).ToList();
			tags = LibraryList.SelectMany(b => b.Tags.Select(t => new TagRow(b.BookId, t))).ToList();
		}
		FredaStore.Save(LIBRARY, rows);
		FredaStore.Save(TAGS, tags);
	}

	/// <summary>Deletes the files of the book cache that no book of the library refers to.</summary>
	public void PurgeBookCacheOfUnreferencedBookFiles()
	{
		HashSet<string> used;
		lock (LibraryListLock)
		{
			used = LibraryList.Where(b => b.IsDownloaded).Select(b => Path.GetFullPath(b.LocalFileName)).ToHashSet();
		}
		foreach (string file in Directory.GetFiles(App.CachedBookFilesFolder))
		{
			if (!used.Contains(Path.GetFullPath(file)))
			{
				App.LogMessage("INFO: MainViewModel.PurgeBookCacheOfUnreferencedBookFiles: deleting " + file);
				try { File.Delete(file); } catch (Exception ex) { App.LogMessage("ERROR: MainViewModel.PurgeBookCacheOfUnreferencedBookFiles", ex); }
			}
		}
	}

	// BOOKS *****************************************************

	/// <summary>Adds a book with the attributes given, journalling it for other devices when sync is set.</summary>
	public void AddBook(BookViewModel bvm, List<object> nameValuePairs, bool syncToOtherDevices)
	{
		ApplyBookAttributeAssignments(bvm, nameValuePairs, false);
		lock (LibraryListLock)
		{
			LibraryList.Add(bvm);
		}
		bvm.PropertyChanged += OnLibraryListItemChanged;
		AddToTagIndex(bvm, bvm.Tags);
		RebuildFilteredList();
		if (syncToOtherDevices)
		{
			AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.AddBook, true, bvm.BookId, "BookTitle", bvm.BookTitle, "Author", bvm.Author, "FileExt", bvm.FileExt));
		}
		DelayedSaveLibraryAndTags();
	}

	// Attributes that are this device's own (where its file is) or journalled by the reader (the position).
	private static readonly string[] AttributesNotJournalled = { "LocalFileName", "TotalBytes", "DownloadedSoFar", "CurrentPositionChapter", "CurrentPositionWord" };

	/// <summary>
	/// Sets each named attribute of the book to its value, converted to the attribute's type (values
	/// from the journal are strings). A book keeps its title when given an empty one.
	/// </summary>
	public void ApplyBookAttributeAssignments(BookViewModel bvm, List<object> nameValuePairs, bool syncToOtherDevices)
	{
		var journalled = new List<string> { bvm.BookId, bvm.BookTitle, bvm.Author };
		for (int i = 0; i + 1 < nameValuePairs.Count; i += 2)
		{
			string name = nameValuePairs[i] as string;
			object value = nameValuePairs[i + 1];
			var prop = name == null ? null : typeof(BookViewModel).GetProperty(name);
			if (prop == null || !prop.CanWrite)
			{
				App.LogMessage("ERROR: MainViewModel.ApplyBookAttributeAssignments: unknown attribute " + name);
				continue;
			}
			if (name == "BookTitle" && string.IsNullOrWhiteSpace(value as string))
			{
				App.LogMessage("ERROR: MainViewModel.ApplyBookAttributeAssignments: a book's title can't be empty; kept " + bvm.BookTitle);
				continue;
			}
			try
			{
				object converted = value == null ? null : Convert.ChangeType(value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType, CultureInfo.InvariantCulture);
				prop.SetValue(bvm, converted);
				if (!AttributesNotJournalled.Contains(name))
				{
					journalled.Add(name);
					journalled.Add(Convert.ToString(converted, CultureInfo.InvariantCulture) ?? "");
				}
			}
			catch (Exception ex)
			{
				App.LogMessage($"ERROR: MainViewModel.ApplyBookAttributeAssignments: bad value '{value}' for {name}", ex);
			}
		}
		if (syncToOtherDevices && journalled.Count > 3)
		{
			AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.AssignBookAttributes, true, journalled));
		}
	}

	/// <summary>Adds the tags the book lacks and removes those it has, keeping the tag index in step.</summary>
	public void ApplyBookTagChanges(BookViewModel bvm, List<string> added, List<string> removed, bool syncToOtherDevices)
	{
		var reallyAdded = added.Where(t => !string.IsNullOrEmpty(t) && !bvm.Tags.Contains(t)).Distinct().ToList();
		var reallyRemoved = removed.Where(t => bvm.Tags.Contains(t)).Distinct().ToList();
		bvm.Tags.AddRange(reallyAdded);
		bvm.Tags.RemoveAll(t => reallyRemoved.Contains(t));
		AddToTagIndex(bvm, reallyAdded);
		foreach (string tag in reallyRemoved)
		{
			if (BooksPerTag.TryGetValue(tag, out var ids))
			{
				ids.Remove(bvm.BookId);
				if (ids.Count == 0)
				{
					BooksPerTag.Remove(tag);
					AllTags.Remove(tag);
				}
			}
		}
		bvm.TagsChanged();
		if (syncToOtherDevices)
		{
			if (reallyAdded.Count > 0)
				AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.AddBookTags, true, new[] { bvm.BookId, bvm.BookTitle, bvm.Author }.Concat(reallyAdded).ToList()));
			if (reallyRemoved.Count > 0)
				AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.RemoveBookTags, true, new[] { bvm.BookId, bvm.BookTitle, bvm.Author }.Concat(reallyRemoved).ToList()));
		}
	}

	private void AddToTagIndex(BookViewModel bvm, IEnumerable<string> tags)
	{
		foreach (string tag in tags)
		{
			if (!BooksPerTag.TryGetValue(tag, out var ids))
			{
				BooksPerTag[tag] = ids = new List<string>();
				AllTags.Add(tag);
			}
			if (!ids.Contains(bvm.BookId)) ids.Add(bvm.BookId);
		}
	}

	// THE SHOWN LIST ********************************************

	private static string GroupOf(LibraryListItem b)
	{
		string t = (b.BookTitle ?? "").Trim();
		return t.Length > 0 && char.IsLetter(t[0]) ? char.ToUpperInvariant(t[0]).ToString() : "#";
	}

	/// <summary>Rebuilds the shown list from the library, keeping each book's selection.</summary>
	public void RebuildFilteredList()
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			List<BookViewModel> books;
			lock (LibraryListLock)
			{
				books = LibraryList.OrderBy(b => GroupOf(b), StringComparer.Ordinal).ThenBy(b => b.BookTitle, StringComparer.CurrentCultureIgnoreCase).ToList();
			}
			LibraryFilteredList.Clear();
			string? group = null;
			foreach (var b in books)
			{
				if (GroupOf(b) != group)
				{
					group = GroupOf(b);
					LibraryFilteredList.Add(new LibraryGroupHeader(group));
				}
				LibraryFilteredList.Add(b);
			}
			LibraryItemsCommand.TriggerCanExecuteChanged();
		});
	}

	/// <summary>Takes the book's row off the shown list, and its group header when no book is left under it.</summary>
	public void UpdateFilteredLibraryRowDeleted(string bookId, int libraryIndex)
	{
		int i = LibraryFilteredList.ToList().FindIndex(item => item is BookViewModel && item.BookId == bookId);
		if (i < 0) return;
		LibraryFilteredList.RemoveAt(i);
		bool groupIsEmpty = i == LibraryFilteredList.Count || LibraryFilteredList[i].IsGroupHeader;
		if (i > 0 && LibraryFilteredList[i - 1].IsGroupHeader && groupIsEmpty)
		{
			LibraryFilteredList.RemoveAt(i - 1);
		}
		BookshelfIsInMultiSelectMode = LibraryFilteredList.Any(item => item.IsSelectable && item.IsSelected);
		LibraryItemsCommand.TriggerCanExecuteChanged();
	}

	/// <summary>A book changed: re-sort for a new title, update the commands for a new selection, and save.</summary>
	public void OnLibraryListItemChanged(object? sender, PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			case nameof(LibraryListItem.IsSelected):
				LibraryItemsCommand.TriggerCanExecuteChanged();
				return;
			case nameof(LibraryListItem.IsSelectable):
			case nameof(LibraryListItem.UiActionIsDisabled):
			case nameof(LibraryListItem.ProgressMessage):
				return;
			case nameof(LibraryListItem.BookTitle):
				RebuildFilteredList();
				break;
		}
		DelayedSaveLibraryAndTags();
	}
}
