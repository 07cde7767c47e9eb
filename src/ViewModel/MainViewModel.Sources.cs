/*
 * Keeps the ordered list of book sources and the list the view shows, which leaves out hidden
 * sources unless they are included. At start-up, LoadSources reads the stored sources or makes the
 * defaults, and SetSources fills the list on the UI thread. After that, changes come from the user
 * through ApplySourceAttributeAssignments and AddSource, or from another device through
 * AddSourceFromSyncRecord. Each of them edits SourcesList under SourcesListLock, writes a journal
 * entry, rebuilds the shown list on the UI thread and asks for a delayed save of every source's
 * details. The commands come in pairs, one for user actions and one for sync.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Freda_Maui.Model;
using Freda_Maui.View;
using static Freda_Maui.ViewModel.FredaCommand;

namespace Freda_Maui.ViewModel;

public partial class MainViewModel
{
	/// <summary>
	/// Guards SourcesList against changes from other threads; it is static, so static helpers such
	/// as AddSource can use it.
	/// </summary>
	public static readonly object SourcesListLock = new();

	private const string SOURCES = "sources";

	/// <summary>Every book source, in the user's order; each one's SourceIndex is its place here.</summary>
	public ObservableCollection<SourceViewModel> SourcesList { get; } = new();

	/// <summary>The sources as shown: without the hidden ones unless they are included.</summary>
	public ObservableCollection<SourceViewModel> SourcesFilteredList { get; } = new();

	private bool _SourcesListIncludesHidden;
	public bool SourcesListIncludesHidden
	{
		get => _SourcesListIncludesHidden;
		set
		{
			// SetProperty returns false when the value is unchanged, which skips the message
			// update and the rebuild.
			if (!SetProperty(ref _SourcesListIncludesHidden, value)) return;
			OnPropertyChanged(nameof(SourcesListMessage));
			UpdateFilteredSourceViewRowsMoved();
		}
	}

	public string SourcesListMessage => FredaView.GetLocalizedString(SourcesListIncludesHidden ? "SourcesList_MsgHiddenAreIncluded" : "SourcesList_MsgHiddenAreExcluded");

	private SourceViewModel? _CurrentSource;
	public SourceViewModel? CurrentSource { get => _CurrentSource; set => SetProperty(ref _CurrentSource, value); }

	public AddSourceCommand AddSourceCommand { get; private set; }
	public AddSourceCommand Sync_AddSourceCommand { get; private set; }
	public EditSourceCommand EditSourceCommand { get; private set; }
	public EditSourceCommand Sync_EditSourceCommand { get; private set; }
	public HideSourceCommand HideSourceCommand { get; private set; }
	public UnhideSourceCommand UnhideSourceCommand { get; private set; }
	public DeleteSourceCommand DeleteSourceCommand { get; private set; }
	public DeleteSourceCommand Sync_DeleteSourceCommand { get; private set; }
	public MoveSourceUpCommand MoveSourceUpCommand { get; private set; }
	public MoveSourceUpCommand Sync_MoveSourceUpCommand { get; private set; }
	public MoveSourceDownCommand MoveSourceDownCommand { get; private set; }
	public MoveSourceDownCommand Sync_MoveSourceDownCommand { get; private set; }
	public SetSourceOrderCommand Sync_SetSourceOrderCommand { get; private set; }
	public OpenSourceCommand OpenSourceCommand { get; private set; }

	/// <summary>
	/// Called at the end of the constructor; each command with a Sync_ name is built with
	/// CommandSource.Sync, and the rest with CommandSource.UserAction.
	/// </summary>
	private void CreateSourceCommands()
	{
		AddSourceCommand = new AddSourceCommand(this, CommandSource.UserAction);
		Sync_AddSourceCommand = new AddSourceCommand(this, CommandSource.Sync);
		EditSourceCommand = new EditSourceCommand(this, CommandSource.UserAction);
		Sync_EditSourceCommand = new EditSourceCommand(this, CommandSource.Sync);
		HideSourceCommand = new HideSourceCommand(this, CommandSource.UserAction);
		UnhideSourceCommand = new UnhideSourceCommand(this, CommandSource.UserAction);
		DeleteSourceCommand = new DeleteSourceCommand(this, CommandSource.UserAction);
		Sync_DeleteSourceCommand = new DeleteSourceCommand(this, CommandSource.Sync);
		MoveSourceUpCommand = new MoveSourceUpCommand(this, CommandSource.UserAction);
		Sync_MoveSourceUpCommand = new MoveSourceUpCommand(this, CommandSource.Sync);
		MoveSourceDownCommand = new MoveSourceDownCommand(this, CommandSource.UserAction);
		Sync_MoveSourceDownCommand = new MoveSourceDownCommand(this, CommandSource.Sync);
		Sync_SetSourceOrderCommand = new SetSourceOrderCommand(this, CommandSource.Sync);
		OpenSourceCommand = new OpenSourceCommand(this, CommandSource.UserAction);
	}

	// LOADING AND SAVING ****************************************

	/// <summary>The stored sources, or on a first run the default ones: a device folder and the cloud drives.</summary>
	private List<BookSource> LoadSources()
	{
		// The default sources are returned only when no sources file exists. An existing file with
		// no rows gives an empty list.
		if (!File.Exists(FredaStore.FileName(SOURCES)))
		{
			return new List<BookSource>
			{
				new FolderBookSource("Device", false, ""),
				new SkyDriveBookSource("OneDrive", false, ""),
				new DropBoxBookSource("Dropbox", false, ""),
				new GoogleDriveBookSource("Google Drive", false),
			};
		}
		// Each stored row is one source's details string; rows that do not parse are dropped.
		return FredaStore.Load<string>(SOURCES).Select(BookSource.CreateSourceFromString).Where(s => s != null).ToList()!;
	}

	private void SetSources(List<BookSource> sources)
	{
		lock (SourcesListLock)
		{
			SourcesList.Clear();
			foreach (var s in sources)
			{
				// Each source's SourceIndex is its position as it is added, so the indices run 0,
				// 1, 2 and so on.
				SourcesList.Add(new SourceViewModel(s, SourcesList.Count));
			}
		}
		// The first source becomes current, or null when there are none.
		CurrentSource = SourcesList.FirstOrDefault();
		UpdateFilteredSourceViewRowsMoved();
	}

	private readonly System.Runtime.CompilerServices.StrongBox<int> _SourcesSaveIsPending = new();

	/// <summary>Saves the sources shortly, once for any number of changes made meanwhile.</summary>
	public void DelayedSaveSourceInfoRows() => DelayedSave(_SourcesSaveIsPending, () =>
	{
		List<string> rows;
		lock (SourcesListLock)
		{
			// The details are copied under the lock and written after it, so the file write does
			// not hold up list changes.
			rows = SourcesList.Select(s => s.Details).ToList();
		}
		FredaStore.Save(SOURCES, rows);
	});

	// THE SHOWN LIST ********************************************

	public void UpdateFilteredSourceViewRowDeleted(string sourceName, int oldIndex) => UpdateFilteredSourceViewRowsMoved();

	/// <summary>
	/// Like the deleted-row variant above, this ignores its arguments and rebuilds the whole shown
	/// list.
	/// </summary>
	public void UpdateFilteredSourceViewRowMoved(SourceViewModel svm, int from, int to) => UpdateFilteredSourceViewRowsMoved();

	/// <summary>Rebuilds the shown list from the sources list.</summary>
	public void UpdateFilteredSourceViewRowsMoved()
	{
		// Queued on the UI thread, because the shown collection is cleared and refilled in place.
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			SourcesFilteredList.Clear();
			foreach (var svm in SourcesList.Where(s => SourcesListIncludesHidden || !s.IsHidden))
			{
				SourcesFilteredList.Add(svm);
			}
			App.LogMessage("INFO: MainViewModel: the sources list shows " + string.Join(", ", SourcesFilteredList.Select(s => s.SourceName)));
		});
	}

	// SOURCES ***************************************************

	public SourceViewModel? GetSourceViewModel(string sourceName)
	{
		lock (SourcesListLock)
		{
			return SourcesList.FirstOrDefault(s => s.SourceName == sourceName);
		}
	}

	/// <summary>
	/// Sets the source's attributes: "SourceName", "IsHidden", or one of its details (its
	/// DetailNames, e.g. "website", "username"). A user's change is journalled as the source added
	/// again with its new details (after its old name deleted, for a new name). A name that is empty or taken
	/// refuses the whole change, which journals nothing.
	/// </summary>
	public void ApplySourceAttributeAssignments(SourceViewModel svm, List<object> nameValuePairs, bool syncToOtherDevices)
	{
		string oldName = svm.SourceName;
		// Pairs are read two items at a time, name then value; an unpaired last item is ignored.
		for (int i = 0; i + 1 < nameValuePairs.Count; i += 2)
		{
			string name = nameValuePairs[i] as string;
			// Values are turned into text with the invariant culture, so true becomes "True",
			// which bool.TryParse accepts.
			string value = Convert.ToString(nameValuePairs[i + 1], CultureInfo.InvariantCulture) ?? "";
			if (name == "SourceName")
			{
				// The source may keep its own name, but an empty name or another source's name
				// stops at once. No later pair is applied, and nothing is journalled, shown or
				// saved.
				if (string.IsNullOrWhiteSpace(value) || (value != svm.SourceName && GetSourceViewModel(value) != null))
				{
					App.LogMessage($"ERROR: MainViewModel.ApplySourceAttributeAssignments: can't name source '{svm.SourceName}' '{value}'");
					return;
				}
				// Non-empty username and password are carried across the relabel: they are read
				// before Label is set and set again after it.
				string user = svm.SourceModel.GetDetail("username"), pwd = svm.SourceModel.GetDetail("password");
				svm.SourceModel.Label = value;
				if (user != "") svm.SourceModel.SetDetail("username", user);
				if (pwd != "") svm.SourceModel.SetDetail("password", pwd);
			}
			else if (name == "IsHidden")
			{
				// Anything other than text that parses as true unhides the source.
				svm.SourceModel.IsHidden = bool.TryParse(value, out bool hidden) && hidden;
			}
			else
			{
				svm.SourceModel.SetDetail(name, value);
			}
		}
		svm.DetailsChanged();
		if (CurrentSource == svm) OnPropertyChanged(nameof(CurrentSource));
		if (syncToOtherDevices)
		{
			// A rename is journalled as a delete of the old name followed by an add under the new
			// one. An unrenamed source is journalled as an add with its current details and index.
			if (oldName != svm.SourceName) AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.DeleteSource, true, oldName));
			AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.AddSource, true, svm.SourceName, svm.SourceTypeName, svm.Details, svm.SourceIndex.ToString()));
		}
		UpdateFilteredSourceViewRowsMoved();
		DelayedSaveSourceInfoRows();
	}

	/// <summary>Adds the source at the end of the list, saved and journalled; returns its name.</summary>
	private static string AddSource(BookSource source)
	{
		var vm = Instance;
		string name = source.Label;
		// Taken names get a number, starting at 2. For example, with "Folder" and "Folder 2"
		// present, a new "Folder" becomes "Folder 3". Each try builds from the original name, so
		// numbers are not chained.
		for (int n = 2; vm.GetSourceViewModel(source.Label) != null; n++)
		{
			source.Label = name + " " + n;
		}
		SourceViewModel svm;
		lock (SourcesListLock)
		{
			// Being appended, its SourceIndex is the list's count before the add.
			svm = new SourceViewModel(source, vm.SourcesList.Count);
			vm.SourcesList.Add(svm);
		}
		// Added sources are always journalled for syncing.
		vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.AddSource, true, svm.SourceName, svm.SourceTypeName, svm.Details, svm.SourceIndex.ToString()));
		vm.UpdateFilteredSourceViewRowsMoved();
		vm.DelayedSaveSourceInfoRows();
		App.LogMessage("INFO: MainViewModel: added source " + svm.SourceName);
		return svm.SourceName;
	}

	/// <summary>
	/// Each of these adds a source of its kind with a default label and returns the name it ends up
	/// with, which may carry a number.
	/// </summary>
	public static string AddSkyDriveSource() => AddSource(new SkyDriveBookSource("OneDrive", false, ""));
	public static string AddDropBoxSource() => AddSource(new DropBoxBookSource("Dropbox", false, ""));
	public static string AddGoogleDriveSource() => AddSource(new GoogleDriveBookSource("Google Drive", false));
	public static string AddOpdsSource() => AddSource(new OpdsCatalogBookSource("OPDS catalog", false, ""));
	public static string AddCalibreSource() => AddSource(new CalibreBookSource("Calibre", false, ""));
	public static string AddSynologySource() => AddSource(new SynologyBookSource("Synology", false, "", 5000, false, "", 0));
	public static string AddFolderSource() => AddSource(new FolderBookSource("Folder", false, ""));
	public static string AddWebsiteSource() => AddSource(new WebsiteBookSource("Website", false, ""));

	/// <summary>
	/// Applies a source record from another device or a backup: the source of that name gets the
	/// details, or is added at the index. The record is journalled for this device only.
	/// </summary>
	public static void AddSourceFromSyncRecord(string sourceName, string sourceTypeName, string details, double sourceIndex)
	{
		var vm = Instance;
		var source = BookSource.CreateSourceFromString(details);
		// A record is refused when its details do not parse or name a different source than
		// sourceName.
		if (source == null || source.Label != sourceName)
		{
			App.LogMessage($"ERROR: MainViewModel.AddSourceFromSyncRecord: bad record for {sourceName} ({sourceTypeName}): {details}");
			return;
		}
		lock (SourcesListLock)
		{
			var old = vm.GetSourceViewModel(sourceName);
			if (old != null) vm.SourcesList.Remove(old);
			// The index is truncated and clamped into the list. For example, 7.9 with three
			// remaining sources gives 7, which is clamped to 3, so the source is appended at the
			// end.
			int index = Math.Max(0, Math.Min(vm.SourcesList.Count, (int)sourceIndex));
			vm.SourcesList.Insert(index, new SourceViewModel(source, index));
			for (int i = 0; i < vm.SourcesList.Count; i++)
			{
				// Every source is renumbered after the removal and the insert, so each SourceIndex
				// matches its position again.
				vm.SourcesList[i].SourceIndex = i;
			}
			// A replaced source that was current is swapped for its new view model, at the index
			// it was inserted at.
			if (old != null && vm.CurrentSource == old) vm.CurrentSource = vm.SourcesList[index];
		}
		vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.AddSource, false, sourceName, sourceTypeName, details, ((int)sourceIndex).ToString()));
		vm.UpdateFilteredSourceViewRowsMoved();
		vm.DelayedSaveSourceInfoRows();
	}
}
