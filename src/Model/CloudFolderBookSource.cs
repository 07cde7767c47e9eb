/*
 * Lists a cloud account's or a card's folders in the background and keeps the browsing state: the
 * saved current path, a back stack of earlier paths, and the parent, label and sorted entries of
 * the folder shown. Navigate turns a target into a folder path and updates the back stack and
 * current path straight away. It then moves off the UI thread to sign in if needed, list the
 * folder through the subclass's ListFolderAsync and sort the result. The shown state is replaced
 * on the UI thread, where onSuccess or onFailure runs. The Dropbox and OneDrive parts supply only
 * the sign-in, the listing and the entry accessors.
 */
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// A source browsed as folders (a cloud account: Dropbox, OneDrive; or a storage card): the folder shown,
/// kept in the source's line, with back, up, home, refresh, stop and sort by date. Each navigation signs in
/// first when the account needs it; a cancelled sign-in is reported as cancelled, any other failure as such.
/// </summary>
public abstract class CloudFolderBookSource : BookSource
{
	/// <summary>
	/// The only browsing state that is saved: CreateStringFromSource writes it as the fourth field,
	/// which CreateSourceFromString reads back as Field(3). It is set before the listing runs, so
	/// after a failed listing it still names the folder that failed.
	/// </summary>
	protected string _currentPath;
	private string? _parentPath;
	private string _folderLabel = "";
	/// <summary>
	/// Paths left by forward moves, the last element being the one "back" returns to and removes.
	/// </summary>
	protected readonly List<string> _backStack = new();
	private List<SourceCatalogEntry> _entries = new();
	/// <summary>
	/// Replaced at each navigation, so "stop" cancels the token of the listing started last.
	/// </summary>
	private CancellationTokenSource _cts = new();

	protected CloudFolderBookSource(string name, bool isHidden, string currentPath) : base(name, isHidden)
	{
		// A null path becomes "", which is the top folder in both the Dropbox and OneDrive parts
		// and also the default HomePath.
		_currentPath = currentPath ?? "";
	}

	public override string CreateStringFromSource() => Line(_currentPath);

	protected abstract Task<bool> SignInIsNeededAsync();
	protected abstract Task SignInAsync();

	/// <summary>The folder's parent (null at the top), its label and its entries.</summary>
	protected abstract Task<(string? parent, string label, List<SourceCatalogEntry> entries)> ListFolderAsync(string folder, CancellationToken ct);

	/// <summary>The folder a folder entry opens.</summary>
	protected abstract string FolderOf(SourceCatalogEntry entry);

	/// <summary>The entry's time of change, in a form that sorts as text.</summary>
	protected abstract string TimeOf(SourceCatalogEntry entry);

	protected abstract string UriOf(SourceCatalogEntry entry);

	/// <summary>The folder "home" shows.</summary>
	protected virtual string HomePath => "";

	/// <summary>
	/// The list itself, not a copy; Navigate swaps in a new list instead of changing this one.
	/// </summary>
	public override List<SourceCatalogEntry> GetItems() => _entries;
	public override bool CanNavigateUp => !IsBusy && _parentPath != null;
	public override bool SupportsMultiSelect => true;
	public override bool CanNavigateBack => !IsBusy && _backStack.Count > 0;
	public override bool CanNavigateHome => !IsBusy;
	public override bool CanNavigateRefresh => !IsBusy;
	public override bool CanSortByDate => true;
	public override string CurrentEntryLabel => IsBusy ? "..." : _folderLabel;

	public override void OnSortByDateChanged()
	{
		base.OnSortByDateChanged();
		// Goes through NavigateRequested with "refresh", so the folder is listed again in the new
		// order.
		Navigate("refresh");
	}

	public override void Navigate(object navigateTarget, OnSuccessDelegate onSuccess, OnFailureDelegate onFailure)
	{
		// A null target re-lists the current folder; "back" with an empty stack and "up" at the
		// top fall back to the current folder; anything else, "stop" included, maps to null.
		string? target = navigateTarget switch
		{
			null => _currentPath,
			SourceCatalogEntry { IsFolderEntry: true } e => FolderOf(e),
			"back" => _backStack.Count > 0 ? _backStack[^1] : _currentPath,
			"up" => _parentPath ?? _currentPath,
			"home" => HomePath,
			_ => null,
		};
		if (target == null)
		{
			// Cancelling makes a listing still under way throw at its token check, and that
			// listing then reports as cancelled through its own onFailure.
			_cts.Cancel();
			// Only "stop" reads as cancelled; any other unknown target is reported as a source
			// that couldn't be downloaded, with the target's text in the message.
			_errorState = navigateTarget as string == "stop" ? View.FredaView.GetLocalizedString("BookSource_NavigationCancelledText")
				: string.Format(View.FredaView.GetLocalizedString("BookSource_StatusSourceCouldntDownload_1"), navigateTarget);
			_entries = new List<SourceCatalogEntry>();
			DispatcherHelper.CheckBeginInvokeOnUI(() => onFailure(_errorState));
			return;
		}
		// At "/a", opening "/a/b" pushes "/a" and makes "/a/b" current; "back" then targets "/a",
		// pops it and leaves the stack empty. A move to the folder already shown pushes nothing.
		if (navigateTarget as string == "back") { if (_backStack.Count > 0) _backStack.RemoveAt(_backStack.Count - 1); }
		else if (target != _currentPath) _backStack.Add(_currentPath);
		_currentPath = target;
		// Any earlier listing keeps its own token, which is not cancelled here.
		_cts = new CancellationTokenSource();
		var ct = _cts.Token;
		// Read before the work leaves this thread, so this listing keeps its order even if
		// SortByDate changes meanwhile.
		bool byDate = SortByDate;
		DispatcherHelper.CheckRunOnNonUIThread(async () =>
		{
			try
			{
				// Inside the try, so a user who cancels the sign-in (OAuthUserCancelledException)
				// gets the cancelled message.
				if (await SignInIsNeededAsync()) await SignInAsync();
				var (parent, label, entries) = await ListFolderAsync(target, ct);
				var files = entries.Where(e => !e.IsFolderEntry);
				// Folders come first, by title ignoring case in the current culture. Files follow,
				// newest first by TimeOf compared ordinally when sorting by date, otherwise by
				// title. For example, folders "B" and "a" and files with times t1 < t2 give a, B,
				// file t2, file t1.
				var items = entries.Where(e => e.IsFolderEntry).OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
					.Concat(byDate ? files.OrderByDescending(TimeOf, StringComparer.Ordinal) : files.OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)).ToList();
				// A stop that lands during the listing or the sort throws here, so a cancelled
				// listing never reaches the shown state.
				ct.ThrowIfCancellationRequested();
				DispatcherHelper.CheckBeginInvokeOnUI(() =>
				{
					// LibraryList is read under its lock. A file is marked downloaded when a
					// downloaded library book has the URI that UriOf gives it; folders never are.
					lock (MainViewModel.LibraryListLock)
					{
						foreach (var e in items)
							e.IsDownloaded = !e.IsFolderEntry && MainViewModel.Instance.LibraryList.Any(b => b.BookURI == UriOf(e) && b.IsDownloaded);
					}
					(_parentPath, _folderLabel, _errorState, _entries) = (parent, label, null, items);
					// Parent, label, error and entries are replaced together on the UI thread
					// before onSuccess runs; a null _errorState makes StatusMessage "".
					onSuccess();
				});
			}
			catch (Exception ex)
			{
				App.LogMessage($"ERROR: {GetType().Name}.Navigate: can't list '{target}': ", ex);
				string msg = ex is OAuthUserCancelledException or OperationCanceledException ? View.FredaView.GetLocalizedString("BookSource_NavigationCancelledText")
					: string.Format(View.FredaView.GetLocalizedString("BookSource_StatusSourceCouldntDownload_1"), target);
				// Only the error and the entries change, to an empty list; the parent and label
				// keep the values of the last folder listed.
				DispatcherHelper.CheckBeginInvokeOnUI(() =>
				{
					(_errorState, _entries) = (msg, new List<SourceCatalogEntry>());
					onFailure(msg);
				});
			}
		});
	}
}

/// <summary>Dropbox: folders by path from the top ("").</summary>
public partial class DropBoxBookSource
{
	protected override Task<bool> SignInIsNeededAsync() => DropBoxConnector.SignInIsNeeded();
	protected override Task SignInAsync() => DropBoxConnector.SignInAsync(false);

	protected override async Task<(string? parent, string label, List<SourceCatalogEntry> entries)> ListFolderAsync(string folder, CancellationToken ct)
	{
		var entries = await DropBoxConnector.ListFolderAsync(folder, ct);
		// Stands for the listed folder itself, used only for its parent path and title; the top
		// ("") has no parent and an empty label.
		var here = new DropBoxDirEntry(folder, "", true);
		return (folder == "" ? null : here.DotDotPath(), folder == "" ? "" : here.Title, entries.ToList<SourceCatalogEntry>());
	}

	/// <summary>
	/// The cast holds for entries made by DropBoxConnector.ListFolderAsync, which gives only
	/// DropBoxDirEntry objects.
	/// </summary>
	protected override string FolderOf(SourceCatalogEntry entry) => ((DropBoxDirEntry)entry).Path;
	protected override string TimeOf(SourceCatalogEntry entry) => ((DropBoxDirEntry)entry).TimeStamp;
	protected override string UriOf(SourceCatalogEntry entry) => ((DropBoxDirEntry)entry).UriStringForEntry(_name);
	public override string GetSubtitleLabel() => _currentPath;

	/// <summary>
	/// Folders are dropped before the book ids are built.
	/// </summary>
	public override List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries) =>
		DropBoxDirEntry.BookIdsAndAttributesForEntries(entries.Where(e => !e.IsFolderEntry), _name);
}

/// <summary>OneDrive: folders by item id ("" for the drive's root).</summary>
public partial class SkyDriveBookSource
{
	protected override Task<bool> SignInIsNeededAsync() => OneDriveConnector.SignInIsNeeded();
	protected override Task SignInAsync() => OneDriveConnector.SignInAsync(false);

	protected override async Task<(string? parent, string label, List<SourceCatalogEntry> entries)> ListFolderAsync(string folder, CancellationToken ct)
	{
		var (here, entries) = await OneDriveConnector.ListFolderAsync(folder, ct);
		// An empty parentId marks the drive's root, which gets no parent and no label. Times are
		// written in the round-trip "o" format for TimeOf's text sort.
		return (here.parentId == "" ? null : here.parentId, here.parentId == "" ? "" : here.name,
			entries.Select(e => new SkyDriveDirEntry(e.id, e.isFolder, e.name, e.parentId, e.lastUpdated.ToString("o"))).ToList<SourceCatalogEntry>());
	}

	protected override string FolderOf(SourceCatalogEntry entry) => ((SkyDriveDirEntry)entry).Id;
	protected override string TimeOf(SourceCatalogEntry entry) => ((SkyDriveDirEntry)entry).LastUpdated;
	protected override string UriOf(SourceCatalogEntry entry) => ((SkyDriveDirEntry)entry).UriStringForEntry(_name);

	public override List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries) =>
		SkyDriveDirEntry.BookIdsAndAttributesForEntries(entries.Where(e => !e.IsFolderEntry), _name);
}
