/*
 * Wraps one library row as a bindable book. The row constructor copies each FredaLibraryRow column
 * and turns null strings into "". The setters raise PropertyChanged through SetProperty.
 * IsDownloaded, CoverImageSource, TagsAsString and ProgressMessage are computed, so the setters of
 * the values they read also announce them. Download news arrives through the FireEventsFor
 * methods: each records a private state that ProgressMessage reads, then raises the matching
 * event. Tags is a plain List, so edits made in place reach bindings only through TagsChanged.
 */
using Freda_Maui.Model;
using Freda_Maui.View;

namespace Freda_Maui.ViewModel;

/// <summary>
/// A book of the library: the data of its FredaLibraryRow, its tags and its download state.
/// </summary>
public class BookViewModel : LibraryListItem
{
	/// <summary>
	/// These keep a null from the row, while the strings below are stored as "" in its place.
	/// </summary>
	private string? _bookId, _bookTitle, _author, _series, _metadata;
	private int _seriesNumber;
	private string _bookURI = "", _coverImageString = "", _source = "", _language = "", _lastUpdated = "", _fileExt = "", _localFileName = "";
	private long _lastOpenedTicks = -1;
	private int _currentPositionChapter, _currentPositionWord;
	/// <summary>
	/// -1 when built without a row; ProgressMessage gives a percentage only when TotalBytes is
	/// above 0, so an unknown total shows the started message.
	/// </summary>
	private int _totalBytes = -1, _downloadedSoFar = -1;
	private List<string> _tags = new();

	public BookViewModel()
	{
		// Runs first for the row constructor too, through this(), so every book is selectable and
		// has its own ReaderCommand.
		_isSelectable = true;
		ReaderCommand = new ReaderCommand(this);
	}

	/// <summary>
	/// Fields are assigned directly, so construction raises no PropertyChanged.
	/// </summary>
	public BookViewModel(FredaLibraryRow row) : this()
	{
		_bookId = row.BookId;
		_bookURI = row.BookURI ?? "";
		_coverImageString = row.ThumbnailURI ?? "";
		_bookTitle = row.BookTitle;
		_author = row.Author;
		_series = row.Series;
		_seriesNumber = row.SeriesNumber;
		_source = row.Source ?? "";
		_language = row.Language ?? "";
		_metadata = row.Metadata;
		_lastUpdated = row.LastUpdated ?? "";
		_fileExt = row.FileExt ?? "";
		_localFileName = row.LocalFileName ?? "";
		_lastOpenedTicks = row.LastOpenedTicks;
		_currentPositionChapter = row.CurrentPositionChapter;
		_currentPositionWord = row.CurrentPositionWord;
		_totalBytes = row.TotalBytes;
		_downloadedSoFar = row.DownloadedSoFar;
	}

	public override bool IsGroupHeader => false;
	public override string AutomationText => BookTitle + ", " + Author;

	public override string? BookId { get => _bookId; set => SetProperty(ref _bookId, value); }
	public override string? BookTitle { get => _bookTitle; set => SetProperty(ref _bookTitle, value); }
	public override string? Author { get => _author; set => SetProperty(ref _author, value); }
	public override string? Series { get => _series; set => SetProperty(ref _series, value); }
	public override int SeriesNumber { get => _seriesNumber; set => SetProperty(ref _seriesNumber, value); }
	public override string? Metadata { get => _metadata; set => SetProperty(ref _metadata, value); }
	public string BookURI { get => _bookURI; set => SetProperty(ref _bookURI, value); }
	public string Source { get => _source; set => SetProperty(ref _source, value); }
	public string Language { get => _language; set => SetProperty(ref _language, value); }
	public string LastUpdated { get => _lastUpdated; set => SetProperty(ref _lastUpdated, value); }
	public string FileExt { get => _fileExt; set => SetProperty(ref _fileExt, value); }
	public int CurrentPositionChapter { get => _currentPositionChapter; set => SetProperty(ref _currentPositionChapter, value); }
	public int CurrentPositionWord { get => _currentPositionWord; set => SetProperty(ref _currentPositionWord, value); }

	public string CoverImageString
	{
		get => _coverImageString;
		// CoverImageSource is computed from this string, so it is announced only when SetProperty
		// reports a change.
		set { if (SetProperty(ref _coverImageString, value)) OnPropertyChanged(nameof(CoverImageSource)); }
	}

	public override ImageSource? CoverImageSource =>
		string.IsNullOrEmpty(CoverImageString) ? null
		: CoverImageString.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? ImageSource.FromUri(new Uri(CoverImageString))
		: ImageSource.FromFile(CoverImageString);

	public string LocalFileName
	{
		get => _localFileName;
		// IsDownloaded and ProgressMessage both read LocalFileName, so both are announced.
		set { if (SetProperty(ref _localFileName, value)) { OnPropertyChanged(nameof(IsDownloaded)); OnPropertyChanged(nameof(ProgressMessage)); } }
	}

	/// <summary>
	/// Any non-empty name counts as downloaded; whether the file exists isn't checked.
	/// </summary>
	public bool IsDownloaded => !string.IsNullOrEmpty(LocalFileName);

	public long LastOpenedTicks
	{
		get => _lastOpenedTicks;
		set { if (SetProperty(ref _lastOpenedTicks, value)) OnPropertyChanged(nameof(ProgressMessage)); }
	}

	public int TotalBytes
	{
		get => _totalBytes;
		set { if (SetProperty(ref _totalBytes, value)) OnPropertyChanged(nameof(ProgressMessage)); }
	}

	public int DownloadedSoFar
	{
		get => _downloadedSoFar;
		set { if (SetProperty(ref _downloadedSoFar, value)) OnPropertyChanged(nameof(ProgressMessage)); }
	}

	public List<string> Tags
	{
		get => _tags;
		// A null list becomes an empty one, so Tags is never null.
		set { _tags = value ?? new(); TagsChanged(); }
	}

	/// <summary>Tells the bindings that the tags, changed in place, have changed.</summary>
	public void TagsChanged()
	{
		OnPropertyChanged(nameof(Tags));
		OnPropertyChanged(nameof(TagsAsString));
	}

	/// <summary>
	/// For example, tags ["a", "b"] give "a, b"; no tags give "".
	/// </summary>
	public override string? TagsAsString => string.Join(", ", Tags);

	/// <summary>The download state while one runs or failed, or that the book is not downloaded.</summary>
	public override string? ProgressMessage
	{
		get
		{
			if (_downloadState == DownloadTask.State.Queued || _downloadState == DownloadTask.State.Started)
			{
				// Queued or started first: with TotalBytes 2000 and DownloadedSoFar 500 the text
				// gets 100*500/2000 = 25. A negative DownloadedSoFar counts as 0.
				return TotalBytes > 0
					? string.Format(FredaView.GetLocalizedString("FredaLibrary_DownloadProgressInProgress"), 100 * Math.Max(DownloadedSoFar, 0) / TotalBytes)
					: FredaView.GetLocalizedString("FredaLibrary_DownloadProgressStarted");
			}
			// A failed or aborted download reports failure even when a local file is already
			// recorded.
			if (_downloadState == DownloadTask.State.Failed || _downloadState == DownloadTask.State.Aborted)
			{
				return FredaView.GetLocalizedString("FredaLibrary_DownloadProgressFailed");
			}
			if (!IsDownloaded)
			{
				return FredaView.GetLocalizedString("FredaLibrary_DownloadProgressNotDownloaded");
			}
			// Downloaded with no download running, including after Succeeded.
			return "";
		}
	}

	public ReaderCommand ReaderCommand { get; }

	// DOWNLOAD EVENTS *******************************************

	private DownloadTask.State _downloadState = DownloadTask.State.Unknown;

	public event EventHandler<FredaDownloadEventArgs>? DownloadStarted;
	public event EventHandler<FredaDownloadEventArgs>? DownloadProgress;
	public event EventHandler<FredaDownloadEventArgs>? DownloadTerminated;

	private void SetDownloadState(DownloadTask.State state)
	{
		_downloadState = state;
		// Only ProgressMessage depends on the state, so it is the only notice raised.
		OnPropertyChanged(nameof(ProgressMessage));
	}

	public void FireEventsForDownloadQueued()
	{
		SetDownloadState(DownloadTask.State.Queued);
		// Queuing raises DownloadProgress, not DownloadStarted.
		DownloadProgress?.Invoke(this, new FredaDownloadEventArgs(DownloadTask.State.Queued));
	}

	public void FireEventsForDownloadStarted()
	{
		SetDownloadState(DownloadTask.State.Started);
		DownloadStarted?.Invoke(this, new FredaDownloadEventArgs(DownloadTask.State.Started));
	}

	public void FireEventsForDownloadProgress(string tempPath, int soFar, int total)
	{
		// The fields are written without their setters, so TotalBytes and DownloadedSoFar raise no
		// notices of their own; the ProgressMessage notice from SetDownloadState updates the text.
		// For example, 500 of 2000 gives 25.0 percent, and a total of 0 gives 0.
		_downloadedSoFar = soFar;
		_totalBytes = total;
		SetDownloadState(DownloadTask.State.Started);
		DownloadProgress?.Invoke(this, new FredaDownloadEventArgs(DownloadTask.State.Started, tempPath, soFar, total, total > 0 ? 100.0 * soFar / total : 0));
	}

	public void FireEventsForDownloadCompleted(string localPath)
	{
		// The size is read from the file when it exists, cast to int, and falls back to the last
		// known total. The event reports the larger of that and the bytes so far, at 100 percent.
		// LocalFileName is left unchanged here.
		int size = File.Exists(localPath) ? (int)new FileInfo(localPath).Length : _totalBytes;
		SetDownloadState(DownloadTask.State.Succeeded);
		DownloadTerminated?.Invoke(this, new FredaDownloadEventArgs(DownloadTask.State.Succeeded, localPath, Math.Max(_downloadedSoFar, size), size, 100));
	}

	public void FireEventsForDownloadNotCompleted(DownloadTask.State state)
	{
		// The state given, such as Failed or Aborted, is recorded, and the event carries only that
		// state, with no path or byte counts.
		SetDownloadState(state);
		DownloadTerminated?.Invoke(this, new FredaDownloadEventArgs(state));
	}
}
