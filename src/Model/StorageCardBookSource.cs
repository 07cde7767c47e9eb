namespace Freda_Maui.Model;

/// <summary>
/// A storage card (here: a local folder) browsed in the source navigator: its sub-folders and book
/// files as StorageCardDirEntry items, with back, up, home, refresh, stop and sort by date.
/// </summary>
public class StorageCardBookSource : CloudFolderBookSource
{
	public const string SourceTypeName = "StorageCard";

	private string _home;

	public StorageCardBookSource(string name, bool isHidden, string folder) : base(name, isHidden, folder)
	{
		_home = _currentPath;
	}

	public override string CreateStringFromSource() => Line(_home);

	public override string GetSourceTypeName() => SourceTypeName;

	public override string[] DetailNames => new[] { "folder" };

	public override string GetDetail(string name) => name == "folder" ? _home : base.GetDetail(name);

	public override void SetDetail(string name, string value)
	{
		if (name != "folder") { base.SetDetail(name, value); return; }
		_home = _currentPath = value;
		_backStack.Clear();
	}

	/// <summary>The folder above the path, or "" when the path is a root.</summary>
	public static string GetDotDotPath(string path, int sdNumber)
	{
		return Path.GetDirectoryName(path.TrimEnd('/', '\\')) ?? "";
	}

	public override string GetSubtitleLabel() => _currentPath;

	public override List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries) =>
		StorageCardDirEntry.BookIdsAndAttributesForEntries(entries.Where(e => !e.IsFolderEntry), _name);

	protected override string HomePath => _home;
	protected override Task<bool> SignInIsNeededAsync() => Task.FromResult(false);
	protected override Task SignInAsync() => Task.CompletedTask;

	/// <summary>The folder's sub-folders and book files; no parent above the card's own folder.</summary>
	protected override Task<(string? parent, string label, List<SourceCatalogEntry> entries)> ListFolderAsync(string folder, CancellationToken ct)
	{
		var dir = new DirectoryInfo(folder);
		var entries = dir.GetDirectories().Select(d => new StorageCardDirEntry(d.FullName, d.LastWriteTimeUtc.ToString("o"), true))
			.Concat(dir.GetFiles().Where(f => FolderBookSource.BookFileExtensions.Contains(f.Extension.ToLowerInvariant()))
				.Select(f => new StorageCardDirEntry(f.FullName, f.LastWriteTimeUtc.ToString("o"), false)))
			.ToList<SourceCatalogEntry>();
		string? parent = folder != _home && GetDotDotPath(folder, 0) != "" ? GetDotDotPath(folder, 0) : null;
		return Task.FromResult((parent, Path.GetFileName(folder.TrimEnd('/', '\\')), entries));
	}

	protected override string FolderOf(SourceCatalogEntry entry) => ((StorageCardDirEntry)entry).Path;
	protected override string TimeOf(SourceCatalogEntry entry) => ((StorageCardDirEntry)entry).TimeStamp;
	protected override string UriOf(SourceCatalogEntry entry) => ((StorageCardDirEntry)entry).UriStringForEntry(_name);
}
