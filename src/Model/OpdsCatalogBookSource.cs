using System.Net;
using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// Browsing an OPDS catalogue: each feed is fetched through the URI cache with the source's HTTP
/// credentials and read as an OPDSCatalog. Folder entries and the catalogue's previous/next links
/// navigate; book entries are downloaded into the library.
/// </summary>
public partial class OpdsCatalogBookSource
{
	private OPDSCatalog? _catalog;
	private string _currentUri = "";
	private readonly Stack<string> _history = new();
	private HttpWebRequest? _request;
	/// <summary>Counts navigations, so that the answer of one that was stopped or overtaken is dropped.</summary>
	private int _navigation;

	/// <summary>The address of the catalogue's first feed.</summary>
	protected virtual string HomeUri => _address;

	/// <summary>The feed's entries, then its previous and next page links.</summary>
	public override List<SourceCatalogEntry> GetItems()
	{
		var items = new List<SourceCatalogEntry>(_catalog?.entries ?? new List<SourceCatalogEntry>());
		if (_catalog?.relPrevious != null) items.Add(_catalog.relPrevious);
		if (_catalog?.relNext != null) items.Add(_catalog.relNext);
		return items;
	}

	public override List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries) => OPDSEntry.BookIdsAndAttributesForEntries(entries, _name);

	public override bool SupportsMultiSelect => true;
	public override bool CanNavigateBack => _history.Count > 0;
	public override bool CanNavigateHome => true;
	public override bool CanNavigateRefresh => true;
	public override string CurrentEntryLabel => _catalog?.catalogTitle ?? "";

	public override void Navigate(object navigateTarget, OnSuccessDelegate onSuccess, OnFailureDelegate onFailure)
	{
		int navigation = ++_navigation;
		if (navigateTarget as string == "stop")
		{
			_request?.Abort();
			_errorState = FredaView.GetLocalizedString("BookSource_NavigationCancelledText");
			DispatcherHelper.CheckBeginInvokeOnUI(() => onFailure(_errorState));
			return;
		}
		bool forward = navigateTarget is OPDSEntry;
		string uri = navigateTarget is OPDSEntry entry ? entry.href
			: navigateTarget as string == "back" && _history.Count > 0 ? _history.Pop()
			: navigateTarget as string == "home" || _currentUri == "" ? HomeUri
			: _currentUri;
		if (navigateTarget as string == "home") _history.Clear();
		string user = "", pwd = "";
		FredaModel.LoadHttpUserNameAndPasswordForSource(_name, ref user, ref pwd);
		App.LogMessage("INFO: OpdsCatalogBookSource.Navigate: " + _name + " fetches " + uri);
		_request = URICache.GetLocalFile(uri, ".xml", (localFile, u) =>
		{
			OPDSCatalog? catalog = string.IsNullOrEmpty(localFile) ? null : new OPDSCatalog(localFile, uri);
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				if (navigation != _navigation) return;
				if (catalog == null)
				{
					_errorState = string.Format(FredaView.GetLocalizedString("BookSource_StatusSourceCouldntDownload_1"), _name);
					onFailure(_errorState);
					return;
				}
				if (forward && _currentUri != "") _history.Push(_currentUri);
				(_currentUri, _catalog, _errorState) = (uri, catalog, "");
				ShowDownloadedBooksAndThumbnails(catalog, user, pwd);
				onSuccess();
			});
		}, true, user, pwd, new List<Cookie>(), null);
	}

	/// <summary>Marks the book entries that are downloaded in the library, and fetches the thumbnails not yet cached.</summary>
	private static void ShowDownloadedBooksAndThumbnails(OPDSCatalog catalog, string user, string pwd)
	{
		foreach (OPDSEntry e in catalog.entries.OfType<OPDSEntry>().Where(e => e.isBookHref))
		{
			lock (MainViewModel.LibraryListLock)
			{
				e.IsDownloaded = MainViewModel.Instance.LibraryList.Any(b => b.BookURI == e.href && !string.IsNullOrEmpty(b.LocalFileName));
			}
			if (e.thumbnailHref != "" && URICache.GetLocalFile(e.thumbnailHref) == null)
				URICache.GetLocalFile(e.thumbnailHref, "", (f, u) => { if (!string.IsNullOrEmpty(f)) e.NotifyThumbnailImageSourceChanged(); }, false, user, pwd, null, null);
		}
	}
}

/// <summary>A Calibre content server publishes its OPDS catalogue at /opds.</summary>
public partial class CalibreBookSource
{
	protected override string HomeUri => Uri.TryCreate(_address, UriKind.Absolute, out Uri? u) && u.AbsolutePath == "/" ? new Uri(u, "/opds").ToString() : _address;
}
