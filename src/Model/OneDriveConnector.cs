using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Authentication;

namespace Freda_Maui.Model;

/// <summary>
/// The user's OneDrive through Microsoft Graph: sign-in (tokens handed to Graph by FredaOneDriveTokenProvider),
/// folder listings, downloads by item id or by path from the drive's root ("freda/save/..."), and uploads.
/// The addresses come from the settings onedrive_graph_url and onedrive_login_url.
/// </summary>
public static class OneDriveConnector
{
	static string GraphUrl => StorageHelper.GetSetting("onedrive_graph_url", "https://graph.microsoft.com/v1.0");
	static string LoginUrl => StorageHelper.GetSetting("onedrive_login_url", "https://login.microsoftonline.com/consumers/oauth2/v2.0");

	static readonly OAuthSignIn _signIn = new("onedrive", "freda-maui", "Files.ReadWrite offline_access", () => LoginUrl + "/authorize", () => LoginUrl + "/token");
	static GraphServiceClient _client;
	static string _clientUrl, _driveId;

	public static Task<bool> SignInIsNeeded() => Task.FromResult(_signIn.IsNeeded);

	/// <summary>Signs in, with the user unless silentOnly; throws OAuthUserCancelledException when the user cancels.</summary>
	public static async Task SignInAsync(bool silentOnly)
	{
		await _signIn.GetTokenAsync(silentOnly);
	}

	public static Task<string> GetTokenForUser(bool silentOnly) => _signIn.GetTokenAsync(silentOnly);

	static async Task<(GraphServiceClient, string)> DriveAsync(CancellationToken ct)
	{
		if (_client == null || _clientUrl != GraphUrl)
		{
			_client = new GraphServiceClient(new HttpClient(), new BaseBearerTokenAuthenticationProvider(new FredaOneDriveTokenProvider()), _clientUrl = GraphUrl);
			_driveId = null;
		}
		_driveId ??= (await _client.Me.Drive.GetAsync(cancellationToken: ct)).Id;
		return (_client, _driveId);
	}

	static OneDriveDirEntry Entry(DriveItem i) =>
		new OneDriveDirEntry(i.Id, i.Folder != null, i.Name, i.ParentReference?.Id ?? "", i.LastModifiedDateTime?.UtcDateTime ?? DateTime.MinValue, i.Size ?? 0);

	/// <summary>The folder of that id ("" for the root), and its files and sub-folders.</summary>
	public static async Task<(OneDriveDirEntry folder, List<OneDriveDirEntry> entries)> ListFolderAsync(string id, CancellationToken ct)
	{
		var (client, drive) = await DriveAsync(ct);
		var item = client.Drives[drive].Items[id == "" ? "root" : id];
		var folder = await item.GetAsync(cancellationToken: ct);
		var entries = new List<OneDriveDirEntry>();
		for (var page = await item.Children.GetAsync(cancellationToken: ct); page != null;
			page = page.OdataNextLink == null ? null : await item.Children.WithUrl(page.OdataNextLink).GetAsync(cancellationToken: ct))
			entries.AddRange(page.Value.Select(Entry));
		return (Entry(folder), entries);
	}

	/// <summary>The id of the file at the path from the drive's root, or "" when there is none.</summary>
	public static async Task<string> GetIdForFileAsync(string path, CancellationToken ct)
	{
		try
		{
			var (client, drive) = await DriveAsync(ct);
			return (await client.Drives[drive].Items["root"].ItemWithPath(path).GetAsync(cancellationToken: ct))?.Id ?? "";
		}
		catch (Microsoft.Graph.Models.ODataErrors.ODataError ex) when (ex.ResponseStatusCode == 404)
		{
			return "";
		}
	}

	/// <summary>The content of the file of that id, or at that path from the root, and its size.</summary>
	public static async Task<(Stream content, long size)> OpenFileAsync(string idOrPath, bool byPath, CancellationToken ct)
	{
		var (client, drive) = await DriveAsync(ct);
		var item = byPath ? client.Drives[drive].Items["root"].ItemWithPath(idOrPath) : null;
		var file = byPath ? await item.GetAsync(cancellationToken: ct) : await client.Drives[drive].Items[idOrPath].GetAsync(cancellationToken: ct);
		return (await client.Drives[drive].Items[file.Id].Content.GetAsync(cancellationToken: ct), file.Size ?? -1);
	}

	/// <summary>Downloads the file at the path from the root into localPath; false when it can't be had.</summary>
	public static async Task<bool> DownloadFileByPathAsync(string path, string localPath, Action<long, long> progress, CancellationToken ct)
	{
		try
		{
			var (content, size) = await OpenFileAsync(path, true, ct);
			using (content)
			using (var output = File.Create(localPath))
			{
				byte[] buffer = new byte[65536];
				long soFar = 0;
				int n;
				while ((n = await content.ReadAsync(buffer, ct)) > 0)
				{
					await output.WriteAsync(buffer.AsMemory(0, n), ct);
					progress?.Invoke(soFar += n, size);
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: OneDriveConnector.DownloadFileByPathAsync: " + path + ": ", ex);
			FredaModel.FileDeleteIfExists(localPath);
			return false;
		}
	}

	/// <summary>Uploads the local file to the path from the root, replacing what is there.</summary>
	public static async Task<bool> UploadFileAsync(string path, string localPath, Action<long, long> progress, CancellationToken ct)
	{
		var (client, drive) = await DriveAsync(ct);
		using var input = File.OpenRead(localPath);
		long length = input.Length; // the upload closes the stream
		await client.Drives[drive].Items["root"].ItemWithPath(path).Content.PutAsync(input, cancellationToken: ct);
		progress?.Invoke(length, length);
		return true;
	}
}
