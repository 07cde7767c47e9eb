namespace Freda_Maui.Model;

/// <summary>
/// One book source of the sources list: its name, whether it is hidden, its details (written as one
/// '|'-separated line whose first field is its type tag) and, for the sources that are browsed, the
/// folder shown. Navigate works asynchronously and reports back through the callbacks on the UI thread.
/// </summary>
public abstract class BookSource
{
	public delegate void OnSuccessDelegate();
	public delegate void OnFailureDelegate(string message);

	protected string _name;
	protected bool _isHidden;
	protected string _errorState;
	private bool _sortByDate;

	protected BookSource(string name, bool isHidden)
	{
		_name = name;
		_isHidden = isHidden;
	}

	/// <summary>The source's name, its key in the sources list.</summary>
	public string Label { get => _name; set => _name = value; }

	public string GetLabel() => _name;

	public bool IsHidden { get => _isHidden; set => _isHidden = value; }

	/// <summary>Set while a navigation is under way.</summary>
	public bool IsBusy { get; set; }

	public bool SortByDate
	{
		get => _sortByDate;
		set
		{
			if (_sortByDate == value) return;
			_sortByDate = value;
			OnSortByDateChanged();
		}
	}

	/// <summary>Raised by the one-argument Navigate, for the source's view model to run the navigation.</summary>
	public event Action<object>? NavigateRequested;

	/// <summary>Navigates as the navigator's buttons do ("refresh" reloads the current folder).</summary>
	public void Navigate(object navigateTarget)
	{
		NavigateRequested?.Invoke(navigateTarget);
	}

	/// <summary>The source as one line: its type tag, name, hidden flag, then its details.</summary>
	public abstract string CreateStringFromSource();

	public abstract string GetSourceTypeName();

	/// <summary>The names of the details the details popup edits (each also a menu text key, lower-cased).</summary>
	public virtual string[] DetailNames => Array.Empty<string>();

	/// <summary>The detail's value; the base gives the HTTP user name and password kept for the source.</summary>
	public virtual string GetDetail(string name)
	{
		string user = "", pwd = "";
		FredaModel.LoadHttpUserNameAndPasswordForSource(_name, ref user, ref pwd);
		return name == "username" ? user : name == "password" ? pwd : "";
	}

	public virtual void SetDetail(string name, string value)
	{
		if (name == "username") StorageHelper.StoreSetting("HttpUserName_" + _name, value, true);
		else if (name == "password") StorageHelper.StoreSetting("HttpPassword_" + _name, value, true);
		else App.LogMessage($"ERROR: {GetType().Name}.SetDetail: unknown detail {name}");
	}

	public virtual List<SourceCatalogEntry> GetItems() => new List<SourceCatalogEntry>();

	/// <summary>For each book entry: its book id, then its attribute pairs (DownloadBookCommand's list form).</summary>
	public virtual List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries) => new List<List<object>>();

	public virtual string GetSubtitleLabel() => "";

	public virtual bool CanNavigateUp => false;
	public virtual bool SupportsMultiSelect => false;
	public virtual bool CanNavigateBack => false;
	public virtual bool CanNavigateHome => false;
	public virtual bool CanNavigateRefresh => false;
	public virtual bool CanSortByDate => false;

	public virtual void OnSortByDateChanged()
	{
	}

	public virtual string CurrentEntryLabel => "";

	public virtual string StatusMessage => _errorState ?? "";

	/// <summary>Navigates to the entry, or to "back", "up", "home", "stop", or null for the current folder.</summary>
	public virtual void Navigate(object navigateTarget, OnSuccessDelegate onSuccess, OnFailureDelegate onFailure)
	{
		_errorState = string.Format(View.FredaView.GetLocalizedString("BookSource_StatusSourceCouldntDownload_1"), _name);
		App.LogMessage($"INFO: {GetType().Name}.Navigate: {_name} can't be browsed here");
		DispatcherHelper.CheckBeginInvokeOnUI(() => onFailure(_errorState));
	}

	/// <summary>The fields of the source's line after the type tag, name and hidden flag.</summary>
	protected string Line(params object[] details)
	{
		return string.Join("|", new object[] { GetSourceTypeName().ToLowerInvariant(), _name, _isHidden }.Concat(details));
	}

	/// <summary>The source a line made by CreateStringFromSource stands for, or null when its type is unknown.</summary>
	public static BookSource? CreateSourceFromString(string line)
	{
		string[] f = line.Split('|');
		string Field(int i) => i < f.Length ? f[i] : "";
		string name = Field(1);
		bool hidden = bool.TryParse(Field(2), out bool h) && h;
		switch (Field(0).ToLowerInvariant())
		{
			case "folder": return new FolderBookSource(name, hidden, Field(3));
			case "storagecard": return new StorageCardBookSource(name, hidden, Field(3));
			case "googledrive": return new GoogleDriveBookSource(name, hidden);
			case "website": return new WebsiteBookSource(name, hidden, Field(3));
			case "opdscatalog": return new OpdsCatalogBookSource(name, hidden, Field(3));
			case "calibre": return new CalibreBookSource(name, hidden, Field(3));
			case "dropbox": return new DropBoxBookSource(name, hidden, Field(3));
			case "onedrive": return new SkyDriveBookSource(name, hidden, Field(3));
			case "synology":
				return new SynologyBookSource(name, hidden, Field(3), int.TryParse(Field(4), out int port) ? port : 5000,
					bool.TryParse(Field(5), out bool https) && https, Field(6), long.TryParse(Field(7), out long ticks) ? ticks : 0);
			default:
				App.LogMessage("ERROR: BookSource.CreateSourceFromString: unknown source type in " + line);
				return null;
		}
	}
}
