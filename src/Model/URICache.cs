using System.Net;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// Keeps local copies of what addresses hold: downloads http(s) addresses (with Basic or Digest
/// credentials, cookies, redirects and progress) and copies local and picked files into its cache
/// folder, with an index of the copies and their last use. The oldest copies are purged.
/// </summary>
public static partial class URICache
{
	public delegate void UriCacheCallback(string localFileName, string uri);
	public delegate void UriCacheProgressCallback(string localFileName, string uri, long bytesSoFar, long totalBytes, double pctDone);

	/// <summary>Raised, off the UI thread, for each cached file that is purged.</summary>
	public static event EventHandler<UriCacheFilePurgedEventArgs>? UriCacheFilePurged;

	const int MaxEntries = 200;
	static readonly object _Lock = new();
	static List<URICacheEntry>? _entries;

	/// <summary>The requests whose downloads were aborted: their copies stop at the next chunk.</summary>
	static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HttpWebRequest, object> _Aborted = new();

	static string CacheFolder => Directory.CreateDirectory(Path.Combine(App.TempFolder, "uricache")).FullName;

	static List<URICacheEntry> Entries => _entries ??= FredaStore.Load<URICacheEntry>("uricache");

	/// <summary>The cached copy of the address, or null when there is none; never downloads.</summary>
	public static string? GetLocalFile(string uri)
	{
		lock (_Lock)
		{
			URICacheEntry? e = Entries.FirstOrDefault(x => x.uri == uri);
			if (e == null || !File.Exists(e.cacheFileName)) return null;
			e.lastUsedTime = DateTime.UtcNow.Ticks;
			FredaStore.Save("uricache", Entries);
			return e.cacheFileName;
		}
	}

	public static bool LocalFileExistsForUri(string uri) => GetLocalFile(uri) != null;

	public static void DeleteLocalFile(string uri)
	{
		lock (_Lock)
		{
			foreach (URICacheEntry e in Entries.Where(x => x.uri == uri).ToList())
			{
				FredaModel.FileDeleteIfExists(e.cacheFileName);
				Entries.Remove(e);
			}
			FredaStore.Save("uricache", Entries);
		}
	}

	/// <summary>
	/// Gets a local copy of the address and calls back with its path (null when it could not be had),
	/// from the cache unless ignoreCachedCopy. Returns the web request of an http(s) download, so that
	/// it can be aborted, else null.
	/// </summary>
	public static HttpWebRequest? GetLocalFile(string uri, string extension, UriCacheCallback cb, bool ignoreCachedCopy,
		string user, string pwd, List<Cookie>? cookies, UriCacheProgressCallback progress)
	{
		try
		{
			string? cached = ignoreCachedCopy ? null : GetLocalFile(uri);
			if (cached != null)
			{
				DispatcherHelper.RunOnNewThread(() => cb(cached, uri));
				return null;
			}
			if (uri.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
			{
				// Anonymous requests go straight out; with credentials the digest client asks first and
				// answers the server's challenge, falling back to Basic.
				if (string.IsNullOrEmpty(user))
					return DownloadUsingBasicAuthentication(uri, extension, cb, user, pwd, cookies, progress);
				return DownloadUsingDigestAuthentication(uri, extension, cb, user, pwd, cookies, progress);
			}
			if (DownloadFromCloud(uri, extension, cb, progress))
				return null;
			string? path = uri.StartsWith("folderstorage:") || uri.StartsWith("storagecard:") ? uri.Substring(uri.IndexOf(':') + 1) : null;
			if (path == null)
			{
				App.LogMessage("ERROR: URICache.GetLocalFile: no way to download '" + uri + "'");
				DispatcherHelper.RunOnNewThread(() => cb(null, uri));
				return null;
			}
			DispatcherHelper.RunOnNewThread(() => CopyToCache(uri, extension, () => File.OpenRead(path), cb));
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: URICache.GetLocalFile: " + uri + ": ", ex);
			DispatcherHelper.RunOnNewThread(() => cb(null, uri));
		}
		return null;
	}

	/// <summary>Aborts the request and the copy of what it answered, which leaves no file.</summary>
	public static void AbortDownload(HttpWebRequest request)
	{
		_Aborted.AddOrUpdate(request, request);
		request.Abort();
	}

	/// <summary>Copies the file the user picked into the cache, as the copy of the address.</summary>
	public static void DownloadFromFilePickerResult(string uri, FileResult fr, UriCacheCallback cb)
	{
		DispatcherHelper.RunOnNewThread(() => CopyToCache(uri, Path.GetExtension(fr.FullPath), () => File.OpenRead(fr.FullPath), cb));
	}

	public static HttpWebRequest DownloadUsingDigestAuthentication(string uri, string extension, UriCacheCallback cb, string user, string pwd,
		List<Cookie>? cookies, UriCacheProgressCallback progress)
	{
		var client = new DigestAuthenticationClient(user, pwd, cb, uri, extension, cookies, progress);
		HttpWebRequest? request = null;
		request = client.GetResponseString(new Uri(uri), result =>
		{
			if (result.AsyncState is Stream s)
				SaveResponse(uri, extension, s, -1, cb, progress, request);
			else
				cb(null, uri);
		});
		return request;
	}

	public static HttpWebRequest DownloadUsingBasicAuthentication(string uri, string extension, UriCacheCallback cb, string user, string pwd,
		List<Cookie>? cookies, UriCacheProgressCallback progress)
	{
		var request = (HttpWebRequest)WebRequest.Create(uri);
		request.AllowReadStreamBuffering = false;
		request.CookieContainer = new CookieContainer();
		foreach (Cookie c in cookies ?? new List<Cookie>())
			request.CookieContainer.Add(request.RequestUri, new Cookie(c.Name, c.Value));
		if (!string.IsNullOrEmpty(user))
			request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + pwd));
		request.BeginGetResponse(ar =>
		{
			try
			{
				var response = (HttpWebResponse)request.EndGetResponse(ar);
				if (cookies != null)
					cookies.AddRange(response.Cookies.Where(c => !cookies.Any(k => k.Name == c.Name)));
				SaveResponse(uri, extension, response.GetResponseStream(), response.ContentLength, cb, progress, request);
			}
			catch (Exception ex)
			{
				App.LogMessage("ERROR: URICache: download of '" + uri + "' failed: " + ex.Message);
				cb(null, uri);
			}
		}, null);
		return request;
	}

	static void SaveResponse(string uri, string extension, Stream s, long total, UriCacheCallback cb, UriCacheProgressCallback progress, HttpWebRequest? request = null)
	{
		CopyToCache(uri, extension, () => s, cb, (path, soFar) =>
		{
			if (request != null && _Aborted.TryGetValue(request, out _)) throw new OperationCanceledException("aborted");
			progress?.Invoke(path, uri, soFar, total, total > 0 ? 100.0 * soFar / total : 0);
		});
	}

	/// <summary>
	/// Copies the stream into a new cache file under a temporary name, and calls back with its path once
	/// it is whole; a copy that fails is deleted and called back as null.
	/// </summary>
	static void CopyToCache(string uri, string extension, Func<Stream> open, UriCacheCallback cb, Action<string, long>? progress = null)
	{
		if (string.IsNullOrEmpty(extension)) extension = Path.GetExtension(uri.Split('?')[0]);
		string path = Path.Combine(CacheFolder, Guid.NewGuid().ToString("N") + extension);
		string part = path + ".part";
		try
		{
			using (Stream input = open())
			using (Stream output = File.Create(part))
			{
				byte[] buffer = new byte[16384];
				long soFar = 0;
				int n;
				while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
				{
					output.Write(buffer, 0, n);
					soFar += n;
					progress?.Invoke(path, soFar);
				}
			}
			File.Move(part, path);
			AddEntry(uri, path);
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: URICache: copy of '" + uri + "' failed: " + ex.Message);
			FredaModel.FileDeleteIfExists(part);
			path = null;
		}
		cb(path, uri);
	}

	static void AddEntry(string uri, string path)
	{
		List<URICacheEntry> purged;
		lock (_Lock)
		{
			foreach (URICacheEntry e in Entries.Where(x => x.uri == uri).ToList())
			{
				FredaModel.FileDeleteIfExists(e.cacheFileName);
				Entries.Remove(e);
			}
			Entries.Add(new URICacheEntry { uri = uri, cacheFileName = path, lastUsedTime = DateTime.UtcNow.Ticks });
			purged = Entries.OrderBy(e => e.lastUsedTime).Take(Math.Max(0, Entries.Count - MaxEntries)).ToList();
			foreach (URICacheEntry e in purged)
			{
				FredaModel.FileDeleteIfExists(e.cacheFileName);
				Entries.Remove(e);
			}
			FredaStore.Save("uricache", Entries);
		}
		foreach (URICacheEntry e in purged)
			UriCacheFilePurged?.Invoke(null, new UriCacheFilePurgedEventArgs(e.cacheFileName));
	}
}
