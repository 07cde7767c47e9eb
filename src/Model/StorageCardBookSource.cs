using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// A storage card (here: a local folder) browsed in the source navigator: its sub-folders and book
/// files as StorageCardDirEntry items, with back, up, home, refresh, stop and sort by date.
/// </summary>
public class StorageCardBookSource : BookSource
{
	public const string SourceTypeName = "StorageCard";

	private string _home, _current;
	private readonly List<string> _backStack = new();
	private List<SourceCatalogEntry> _entries = new();

	public StorageCardBookSource(string name, bool isHidden, string folder) : base(name, isHidden)
	{
		_home = _current = folder;
	}

	public override string CreateStringFromSource() => Line(_home);

	public override string GetSourceTypeName() => SourceTypeName;

	public override string[] DetailNames => new[] { "folder" };

	public override string GetDetail(string name) => name == "folder" ? _home : base.GetDetail(name);

	public override void SetDetail(string name, string value)
	{
		if (name != "folder") { base.SetDetail(name, value); return; }
		_home = _current = value;
		_backStack.Clear();
	}

	/// <summary>The folder above the path, or "" when the path is a root.</summary>
	public static string GetDotDotPath(string path, int sdNumber)
	{
		return Path.GetDirectoryName(path.TrimEnd('/', '\\')) ?? "";
	}

	public override List<SourceCatalogEntry> GetItems() => _entries;
	public override string GetSubtitleLabel() => _current;

	public override List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries) =>
		StorageCardDirEntry.BookIdsAndAttributesForEntries(entries.Where(e => !e.IsFolderEntry), _name);
	public override bool CanNavigateUp => !IsBusy && _current != _home && GetDotDotPath(_current, 0) != "";
	public override bool SupportsMultiSelect => true;
	public override bool CanNavigateBack => !IsBusy && _backStack.Count > 0;
	public override bool CanNavigateHome => !IsBusy;
	public override bool CanNavigateRefresh => !IsBusy;
	public override bool CanSortByDate => true;
	public override string CurrentEntryLabel => IsBusy ? "..." : Path.GetFileName(_current.TrimEnd('/', '\\'));

	public override void OnSortByDateChanged()
	{
		base.OnSortByDateChanged();
		Navigate("refresh");
	}

	public override void Navigate(object navigateTarget, OnSuccessDelegate onSuccess, OnFailureDelegate onFailure)
	{
		string target = navigateTarget switch
		{
			null => _current,
			StorageCardDirEntry { IsFolder: true } e => e.Path,
			"back" => _backStack.Count > 0 ? _backStack[^1] : _current,
			"up" => CanNavigateUp ? GetDotDotPath(_current, 0) : _current,
			"home" => _home,
			_ => null,
		};
		if (target == null)
		{
			_errorState = navigateTarget as string == "stop" ? View.FredaView.GetLocalizedString("BookSource_NavigationCancelledText")
				: string.Format(View.FredaView.GetLocalizedString("BookSource_StatusSourceCouldntDownload_1"), navigateTarget);
			_entries = new List<SourceCatalogEntry>();
			DispatcherHelper.CheckBeginInvokeOnUI(() => onFailure(_errorState));
			return;
		}
		if (navigateTarget as string == "back") { if (_backStack.Count > 0) _backStack.RemoveAt(_backStack.Count - 1); }
		else if (target != _current) _backStack.Add(_current);
		_current = target;
		bool byDate = SortByDate;
		DispatcherHelper.RunOnNewThread(() =>
		{
			try
			{
				var dir = new DirectoryInfo(target);
				var files = dir.GetFiles().Where(f => FolderBookSource.BookFileExtensions.Contains(f.Extension.ToLowerInvariant()));
				var items = dir.GetDirectories().OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).Select(d => new StorageCardDirEntry(d.FullName, d.LastWriteTimeUtc.ToString("o"), true))
					.Concat((byDate ? files.OrderByDescending(f => f.LastWriteTimeUtc) : files.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
						.Select(f => new StorageCardDirEntry(f.FullName, f.LastWriteTimeUtc.ToString("o"), false)))
					.ToList<SourceCatalogEntry>();
				DispatcherHelper.CheckBeginInvokeOnUI(() =>
				{
					lock (MainViewModel.LibraryListLock)
					{
						foreach (StorageCardDirEntry e in items)
							e.IsDownloaded = !e.IsFolder && MainViewModel.Instance.LibraryList.Any(b => b.BookURI == e.UriStringForEntry(_name) && b.IsDownloaded);
					}
					_errorState = null;
					_entries = items;
					onSuccess();
				});
			}
			catch (Exception ex)
			{
				App.LogMessage("ERROR: StorageCardBookSource.Navigate: can't list " + target, ex);
				_errorState = string.Format(View.FredaView.GetLocalizedString("BookSource_StatusSourceCouldntDownload_1"), target);
				DispatcherHelper.CheckBeginInvokeOnUI(() =>
				{
					_entries = new List<SourceCatalogEntry>();
					onFailure(_errorState);
				});
			}
		});
	}
}
