using System.Collections.Concurrent;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>The addresses of the cloud sources: dropbox:/path, skydrive:/id|name (or skydrive:/path from the root) and synology:/source|path.</summary>
public static partial class URICache
{
	/// <summary>Downloads a cloud address through its connector into the cache; false when the address is not a cloud one.</summary>
	static bool DownloadFromCloud(string uri, string extension, UriCacheCallback cb, UriCacheProgressCallback progress)
	{
		string rest = uri.Substring(uri.IndexOf(':') + 2);
		Func<Task<(Stream, long)>> open;
		if (uri.StartsWith("dropbox:/"))
			open = () => DropBoxConnector.OpenFileAsync(rest, default);
		else if (uri.StartsWith("skydrive:/"))
			open = () => OneDriveConnector.OpenFileAsync(rest.Split('|')[0], !rest.Contains('|'), default);
		else if (uri.StartsWith("synology:/") && MainViewModel.Instance.GetSourceViewModel(rest.Split('|')[0])?.SourceModel is SynologyBookSource nas)
			open = () => SynologyConnector.OpenFileAsync(nas, rest.Substring(rest.IndexOf('|') + 1), default);
		else
			return false;
		DispatcherHelper.RunOnNewThread(() =>
		{
			try
			{
				var (content, size) = open().GetAwaiter().GetResult();
				SaveResponse(uri, extension, content, size, cb, progress);
			}
			catch (Exception ex)
			{
				App.LogMessage("ERROR: URICache: download of '" + uri + "' failed: ", ex);
				cb(null, uri);
			}
		});
		return true;
	}

	static readonly ConcurrentDictionary<string, CancellationTokenSource> _synologyListings = new();

	/// <summary>Lists the Synology folder off the UI thread and calls back with its entries, or null when it could not be listed.</summary>
	public static void DownloadFolderFromSynologyAsync(SynologyBookSource source, SynologyDirEntry folder, bool sortByDate, Action<List<SynologyDirEntry>, string> callback)
	{
		string key = source.GetLabel() + "|" + folder.FullPath;
		var cts = _synologyListings[key] = new CancellationTokenSource();
		DispatcherHelper.RunOnNewThread(() =>
		{
			List<SynologyDirEntry> entries = null;
			try
			{
				entries = SynologyConnector.ListFolderAsync(source, folder, sortByDate, cts.Token).GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				App.LogMessage("ERROR: URICache.DownloadFolderFromSynologyAsync: " + key + ": ", ex);
			}
			_synologyListings.TryRemove(key, out _);
			callback(entries, folder.UriStringForEntry(source.GetLabel()));
		});
	}

	public static void AbortSynologyFolderDownload(string sourceLabel, string folderPath)
	{
		if (_synologyListings.TryGetValue(sourceLabel + "|" + folderPath, out var cts))
			cts.Cancel();
	}
}
