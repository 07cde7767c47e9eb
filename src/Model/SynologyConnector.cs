using System.Text.Json;

namespace Freda_Maui.Model;

/// <summary>
/// A Synology NAS through the DSM web API at the source's host and port: the API information query, the
/// File Station sign-in (a session id, with the user name and password kept for the source), the list of
/// shares, folder listings and downloads.
/// </summary>
public static class SynologyConnector
{
	static readonly HttpClient _http = new();

	public static SynologyDirEntry GetRootDirEntry() => new SynologyDirEntry(true, "", "/");

	static string BaseUrl(SynologyBookSource source) => (source.GetIsHttps() ? "https" : "http") + "://" + source.GetHost() + ":" + source.GetPort() + "/webapi/";

	/// <summary>Calls the API and gives its data; an error is thrown, and one of a lost session also forgets the session.</summary>
	static async Task<JsonElement> CallAsync(SynologyBookSource source, string cgi, string query, CancellationToken ct)
	{
		using var json = JsonDocument.Parse(await _http.GetStringAsync(BaseUrl(source) + cgi + "?" + query, ct));
		if (!json.RootElement.GetProperty("success").GetBoolean())
		{
			int code = json.RootElement.GetProperty("error").GetProperty("code").GetInt32();
			if (code is 105 or 106 or 107 or 119) source.SID = null;
			throw new IOException($"Synology {cgi} {query.Split('&').FirstOrDefault(p => p.StartsWith("method="))}: error {code}");
		}
		return json.RootElement.TryGetProperty("data", out var data) ? data.Clone() : default;
	}

	public static Task<bool> SignInIsNeeded(SynologyBookSource source) => Task.FromResult(string.IsNullOrEmpty(source.SID));

	/// <summary>Finds the API's paths and versions, then signs in; a failure is logged and leaves the source signed out.</summary>
	public static async Task SignInAsync(SynologyBookSource source)
	{
		try
		{
			var info = await CallAsync(source, "query.cgi", "api=SYNO.API.Info&version=1&method=query&query=SYNO.API.Auth,SYNO.FileStation.List,SYNO.FileStation.Download", default);
			(string, int) Api(string name, int highest) =>
				(info.GetProperty(name).GetProperty("path").GetString(), Math.Min(highest, info.GetProperty(name).GetProperty("maxVersion").GetInt32()));
			(source.API_Auth, source.API_Version_Auth) = Api("SYNO.API.Auth", 6);
			(source.API_List, source.API_Version_List) = Api("SYNO.FileStation.List", 2);
			(source.API_Download, source.API_Version_Download) = Api("SYNO.FileStation.Download", 2);
			string user = "", pwd = "";
			FredaModel.LoadHttpUserNameAndPasswordForSource(source.GetLabel(), ref user, ref pwd);
			var login = await CallAsync(source, source.API_Auth, $"api=SYNO.API.Auth&version={source.API_Version_Auth}&method=login&account={Uri.EscapeDataString(user)}"
				+ $"&passwd={Uri.EscapeDataString(pwd)}&session=FileStation&format=sid", default);
			source.SID = login.GetProperty("sid").GetString();
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: SynologyConnector.SignInAsync: " + source.GetLabel() + ": ", ex);
		}
	}

	/// <summary>The shares (for the root), or the folder's files and sub-folders, newest first or by name.</summary>
	public static async Task<List<SynologyDirEntry>> ListFolderAsync(SynologyBookSource source, SynologyDirEntry folder, bool sortByDate, CancellationToken ct)
	{
		string list = $"api=SYNO.FileStation.List&version={source.API_Version_List}&_sid={source.SID}";
		bool shares = folder.FullPath.Trim('/') == "";
		var data = await CallAsync(source, source.API_List, list + (shares ? "&method=list_share"
			: $"&method=list&folder_path={Uri.EscapeDataString(folder.FullPath)}&additional=%5B%22time%22%2C%22size%22%5D&sort_by={(sortByDate ? "mtime&sort_direction=desc" : "name&sort_direction=asc")}"), ct);
		return data.GetProperty(shares ? "shares" : "files").EnumerateArray()
			.Select(f => new SynologyDirEntry(f.GetProperty("isdir").GetBoolean(), f.GetProperty("name").GetString(), f.GetProperty("path").GetString())).ToList();
	}

	/// <summary>The content of the file at the path, and its size; signs in first when needed.</summary>
	public static async Task<(Stream content, long size)> OpenFileAsync(SynologyBookSource source, string path, CancellationToken ct)
	{
		if (await SignInIsNeeded(source)) await SignInAsync(source);
		var response = await _http.GetAsync(BaseUrl(source) + source.API_Download + $"?api=SYNO.FileStation.Download&version={source.API_Version_Download}&method=download"
			+ $"&path={Uri.EscapeDataString(path)}&mode=download&_sid={source.SID}", HttpCompletionOption.ResponseHeadersRead, ct);
		response.EnsureSuccessStatusCode();
		if (response.Content.Headers.ContentType?.MediaType == "application/json")
			throw new IOException("Synology download of " + path + ": " + await response.Content.ReadAsStringAsync(ct));
		return (await response.Content.ReadAsStreamAsync(ct), response.Content.Headers.ContentLength ?? -1);
	}
}
