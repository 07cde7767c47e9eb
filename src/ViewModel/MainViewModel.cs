/*
 * Holds the app's single view model instance and builds its commands. It loads settings, library,
 * sources and presets in a fixed order, and keeps this device's journal. CreateAndInitialise
 * constructs the instance on the calling thread and loads everything on a new thread. It then
 * fills the library and sources on the UI thread, sets isInitialised, applies the theme and device
 * settings, starts the licence check and journal sync, and reopens the last book. The journal is
 * an append-only binary file. Adding, reading and copying entries share one lock. Bookmarks and
 * highlights are saved per chapter, and their listeners are told through the Changed events.
 */
using System.Collections.ObjectModel;
using Freda_Maui.Common;
using Freda_Maui.Model;
using Freda_Maui.View;
using static Freda_Maui.ViewModel.FredaCommand;

namespace Freda_Maui.ViewModel;

/// <summary>
/// The app's one view model: the library, sources, settings and the open book, and the commands
/// that change them. Pages bind to MainViewModel.Instance.
/// </summary>
public partial class MainViewModel : BindableBase
{
	/// <summary>
	/// Set once, by CreateAndInitialise, before any loading starts.
	/// </summary>
	public static MainViewModel Instance { get; private set; }

	/// <summary>Commands do nothing until this is set, at the end of initialisation.</summary>
	public bool isInitialised;

	/// <summary>
	/// Forwards to the view's single instance.
	/// </summary>
	public FredaView ViewInstance => FredaView.Instance;

	/// <summary>
	/// Starts locked. Auto-sync stays off while it is locked, until something unlocks it.
	/// </summary>
	private bool _PremiumFeaturesLocked = true;
	public bool PremiumFeaturesLocked { get => _PremiumFeaturesLocked; set => SetProperty(ref _PremiumFeaturesLocked, value); }

	public Bookmarks Bookmarks { get; }
	public Highlights Highlights { get; }

	public event EventHandler<BookmarkEventArgs>? BookmarksChanged;
	public event EventHandler<HighlightEventArgs>? HighlightsChanged;

	// COMMANDS **************************************************

	public TouchBookCommand TouchBookCommand { get; }
	/// <summary>
	/// Each command with a Sync_ name is built with CommandSource.Sync; the others use
	/// CommandSource.UserAction.
	/// </summary>
	public TouchBookCommand Sync_TouchBookCommand { get; }
	public EditBookCommand EditBookCommand { get; }
	public EditBookCommand Sync_EditBookCommand { get; }
	public AddTagsCommand AddTagsCommand { get; }
	public AddTagsCommand Sync_AddTagsCommand { get; }
	public RemoveTagsCommand RemoveTagsCommand { get; }
	public RemoveTagsCommand Sync_RemoveTagsCommand { get; }
	public DeleteBookCommand DeleteBookCommand { get; }
	public DeleteBookCommand Sync_DeleteBookCommand { get; }
	public LibraryItemsCommand LibraryItemsCommand { get; }
	public ApplySettingCommand ApplySettingCommand { get; }
	public ApplySettingCommand Sync_ApplySettingCommand { get; }
	public SavePresetCommand SavePresetCommand { get; }
	public SavePresetCommand Sync_SavePresetCommand { get; }
	public DeletePresetCommand DeletePresetCommand { get; }
	public DeletePresetCommand Sync_DeletePresetCommand { get; }
	public SetPresetOrderCommand SetPresetOrderCommand { get; }
	public SetPresetOrderCommand Sync_SetPresetOrderCommand { get; }
	public SetHighlightCommand SetHighlightCommand { get; }
	public SetHighlightCommand Sync_SetHighlightCommand { get; }
	public ClearHighlightCommand ClearHighlightCommand { get; }
	public ClearHighlightCommand Sync_ClearHighlightCommand { get; }
	public FindTextCommand FindTextCommand { get; }
	public SetBookmarkCommand SetBookmarkCommand { get; }
	public ClearBookmarkCommand ClearBookmarkCommand { get; }
	public ReaderPageChangePositionCommand ReaderPageChangePositionCommand { get; }
	public OpenBookCommand OpenBookCommand { get; }
	public OpenBookCommand Sync_OpenBookCommand { get; }
	public CloseBookCommand CloseBookCommand { get; }
	public DownloadBookCommand DownloadBookCommand { get; }
	/// <summary>
	/// The same command type as DownloadBookCommand, built with its last flag true rather than
	/// false.
	/// </summary>
	public DownloadBookCommand DownloadAndOpenBookCommand { get; }
	public CreateBackupCommand CreateBackupCommand { get; }
	public LoadBackupCommand LoadBackupCommand { get; }

	public MainViewModel()
	{
		Bookmarks = new Bookmarks(this);
		Highlights = new Highlights(this);
		TouchBookCommand = new TouchBookCommand(this, CommandSource.UserAction);
		Sync_TouchBookCommand = new TouchBookCommand(this, CommandSource.Sync);
		EditBookCommand = new EditBookCommand(this, CommandSource.UserAction);
		Sync_EditBookCommand = new EditBookCommand(this, CommandSource.Sync);
		AddTagsCommand = new AddTagsCommand(this, CommandSource.UserAction);
		Sync_AddTagsCommand = new AddTagsCommand(this, CommandSource.Sync);
		RemoveTagsCommand = new RemoveTagsCommand(this, CommandSource.UserAction);
		Sync_RemoveTagsCommand = new RemoveTagsCommand(this, CommandSource.Sync);
		DeleteBookCommand = new DeleteBookCommand(this, CommandSource.UserAction);
		Sync_DeleteBookCommand = new DeleteBookCommand(this, CommandSource.Sync);
		LibraryItemsCommand = new LibraryItemsCommand(this, CommandSource.UserAction);
		ApplySettingCommand = new ApplySettingCommand(this, CommandSource.UserAction);
		Sync_ApplySettingCommand = new ApplySettingCommand(this, CommandSource.Sync);
		SavePresetCommand = new SavePresetCommand(this, CommandSource.UserAction);
		Sync_SavePresetCommand = new SavePresetCommand(this, CommandSource.Sync);
		DeletePresetCommand = new DeletePresetCommand(this, CommandSource.UserAction);
		Sync_DeletePresetCommand = new DeletePresetCommand(this, CommandSource.Sync);
		SetPresetOrderCommand = new SetPresetOrderCommand(this, CommandSource.UserAction);
		Sync_SetPresetOrderCommand = new SetPresetOrderCommand(this, CommandSource.Sync);
		SetHighlightCommand = new SetHighlightCommand(this, CommandSource.UserAction);
		Sync_SetHighlightCommand = new SetHighlightCommand(this, CommandSource.Sync);
		ClearHighlightCommand = new ClearHighlightCommand(this, CommandSource.UserAction);
		Sync_ClearHighlightCommand = new ClearHighlightCommand(this, CommandSource.Sync);
		FindTextCommand = new FindTextCommand(this, CommandSource.UserAction);
		SetBookmarkCommand = new SetBookmarkCommand(this, CommandSource.UserAction);
		ClearBookmarkCommand = new ClearBookmarkCommand(this, CommandSource.UserAction);
		ReaderPageChangePositionCommand = new ReaderPageChangePositionCommand(this);
		OpenBookCommand = new OpenBookCommand(this, CommandSource.UserAction);
		Sync_OpenBookCommand = new OpenBookCommand(this, CommandSource.Sync);
		CloseBookCommand = new CloseBookCommand(this, CommandSource.UserAction);
		DownloadBookCommand = new DownloadBookCommand(this, CommandSource.UserAction, false);
		DownloadAndOpenBookCommand = new DownloadBookCommand(this, CommandSource.UserAction, true);
		CreateBackupCommand = new CreateBackupCommand(this, CommandSource.UserAction);
		LoadBackupCommand = new LoadBackupCommand(this, CommandSource.UserAction);
		// Source commands are built last, in their own partial file.
		CreateSourceCommands();
	}

	public static Color GetFredaUITheme()
	{
		// Falls back to the catalogue's default when there is no instance yet or the stored value
		// is not a Color.
		return Instance?.GetSettingValue("uitheme") as Color ?? (Color)Setting.Catalogue["uitheme"].defaultValue;
	}

	public static bool GetFredaUIThemeIsDark()
	{
		// False unless the setting holds the boolean true.
		return Instance?.GetSettingValue("uithemeisdark") is bool b && b;
	}

	/// <summary>
	/// Creates the instance and initialises it off the UI thread; when done, the actions waiting for
	/// the view and model and for the shell run on the UI thread.
	/// </summary>
	public static void CreateAndInitialise()
	{
		// The instance exists before the loading thread starts, so the loaders and the queued UI
		// work can reach it through Instance.
		Instance = new MainViewModel();
		DispatcherHelper.RunOnNewThread(() =>
		{
			App.LogMessage("INFO: MainViewModel: loading settings, library, sources and presets");
			// Settings are loaded first, since the theme and device settings applied later read
			// them.
			Instance.LoadSettings();
			var library = Instance.LoadLibraryAndTags();
			var sources = Instance.LoadSources();
			Instance.LoadPresetDescriptions();
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				// Library and sources are loaded off the UI thread but set on it, because pages
				// are bound to their collections.
				Instance.SetLibrary(library);
				Instance.SetSources(sources);
				// Commands start acting only from here, after the library and sources are in
				// place.
				Instance.isInitialised = true;
				App.LogMessage($"INFO: MainViewModel: initialised with {Instance.LibraryList.Count} book(s)");
				FredaView.Instance.ApplyThemeColours(GetFredaUITheme(), GetFredaUIThemeIsDark());
				App.ApplyDeviceSettings(new[] { "chosenorientation", "fullscreenmode", "dontsleep", "brightness" });
				FredaView.ViewAndModelInitialised();
				// Once the licence is checked, the journal syncs with the other devices' (when autosync is on and premium features unlocked).
				LicenceManager.CheckPremiumFeaturesLicence(showFailureAlert: false).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() => FredaJournal.AutoSyncAsync()));
				// The book that was open when the app last stopped opens again at its position.
				string lastBookId = StorageHelper.GetSetting("CurrentBookId", "");
				if (Instance.LibraryList.Any(b => b.BookId == lastBookId))
				{
					App.LogMessage("INFO: MainViewModel: reopening the last book " + lastBookId);
					Instance.OpenBookCommand.Execute(lastBookId);
				}
			});
		});
	}

	// JOURNAL ***************************************************

	private static readonly object _JournalLock = new();

	/// <summary>
	/// This device's journal file, kept in the app data folder.
	/// </summary>
	public static string JournalFileName => Path.Combine(App.AppDataFolder, "journal.jnl");

	/// <summary>Appends the entry to this device's journal file.</summary>
	public void AddToJournal(FredaJournalEntry entry)
	{
		try
		{
			// The shared lock keeps ReadJournal and CopyJournal from running while an entry is
			// being appended in this process.
			lock (_JournalLock)
			{
				// Append mode creates the file when it is missing and keeps earlier entries.
				using var f = new FileStream(JournalFileName, FileMode.Append, FileAccess.Write);
				using var w = new BinaryWriter(f);
				entry.Write(w);
			}
		}
		catch (Exception ex)
		{
			// A failed write is logged and swallowed, so the change that caused it still stands,
			// without its journal entry.
			App.LogMessage("ERROR: MainViewModel.AddToJournal: can't write the journal", ex);
		}
	}

	/// <summary>The entries of this device's journal, or of the journal file given, oldest first.</summary>
	public static List<FredaJournalEntry> ReadJournal(string path = null)
	{
		var entries = new List<FredaJournalEntry>();
		// With no path given, this device's journal is read.
		path ??= JournalFileName;
		lock (_JournalLock)
		{
			if (!File.Exists(path)) return entries;
			using var f = File.OpenRead(path);
			using var r = new BinaryReader(f);
			// Entries are read back to back until the end of the file. A read that fails throws to
			// the caller, and the entries read so far are lost.
			while (f.Position < f.Length)
			{
				entries.Add(FredaJournalEntry.Read(r));
			}
		}
		return entries;
	}

	/// <summary>Copies this device's journal to the path; false when it has none.</summary>
	public static bool CopyJournal(string path)
	{
		lock (_JournalLock)
		{
			if (!File.Exists(JournalFileName)) return false;
			// An existing file at the path is overwritten.
			File.Copy(JournalFileName, path, true);
			return true;
		}
	}

	// BOOKMARKS AND HIGHLIGHTS **********************************

	public void SaveBookmarksToDB(string bookId, Bookmarks bookmarks, int chapter)
	{
		// Only the given chapter's rows are saved.
		BookmarksStore.SaveBookmarkRows(bookId, chapter, bookmarks.SaveToBookmarkRows(bookId, chapter));
	}

	public void SaveHighlightsToDB(string bookId, Highlights highlights, int chapter)
	{
		BookmarksStore.SaveHighlightRows(bookId, chapter, highlights.SaveToHighlightRows(bookId, chapter));
	}

	public void FireEventsForBookmarksChanged()
	{
		// Listeners get no details of the change and must re-read what they show.
		BookmarksChanged?.Invoke(this, new BookmarkEventArgs());
	}

	public void FireEventsForHighlightsChanged()
	{
		HighlightsChanged?.Invoke(this, new HighlightEventArgs());
	}
}
