using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Freda_Maui.Model;

/// <summary>
/// The user's Dropbox over its HTTP API (v2): sign-in, folder listings (with their continuations) and
/// downloads by path. The addresses come from the settings dropbox_api_url, dropbox_content_url and
/// dropbox_login_url.
/// </summary>
public static class DropBoxConnector
{
	static string ApiUrl => StorageHelper.GetSetting("dropbox_api_url", "https://api.dropboxapi.com");
	static string ContentUrl => StorageHelper.GetSetting("dropbox_content_url", "https://content.dropboxapi.com");
	static string LoginUrl => StorageHelper.GetSetting("dropbox_login_url", "https://www.dropbox.com");

	static readonly OAuthSignIn _signIn = new("dropbox", "freda-maui", "files.content.read", () => LoginUrl + "/oauth2/authorize", () => ApiUrl + "/oauth2/token");
	static readonly HttpClient _http = new();

	public static Task<bool> SignInIsNeeded() => Task.FromResult(_signIn.IsNeeded);

	/// <summary>Signs in, with the user unless silentOnly; throws OAuthUserCancelledException when the user cancels.</summary>
	public static async Task SignInAsync(bool silentOnly)
	{
		await _signIn.GetTokenAsync(silentOnly);
	}

	/// <summary>Posts to the API with the user's token: a JSON body, or the argument in the Dropbox-API-Arg header.</summary>
	static async Task<HttpResponseMessage> PostAsync(string url, string json, string apiArg, CancellationToken ct)
	{
		var request = new HttpRequestMessage(HttpMethod.Post, url);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _signIn.GetTokenAsync(false));
		if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
		if (apiArg != null) request.Headers.Add("Dropbox-API-Arg", apiArg);
		var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
		if (!response.IsSuccessStatusCode)
			throw new HttpRequestException($"Dropbox {url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync(ct)}");
		return response;
	}

	/// <summary>The files and folders in the folder at the path ("" for the top).</summary>
	public static async Task<List<DropBoxDirEntry>> ListFolderAsync(string path, CancellationToken ct)
	{
		var entries = new List<DropBoxDirEntry>();
		string url = ApiUrl + "/2/files/list_folder", body = JsonSerializer.Serialize(new { path });
		while (true)
		{
			using var response = await PostAsync(url, body, null, ct);
			using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
			foreach (var e in json.RootElement.GetProperty("entries").EnumerateArray())
			{
				bool folder = e.GetProperty(".tag").GetString() == "folder";
				entries.Add(new DropBoxDirEntry(e.GetProperty("path_display").GetString(), folder ? "" : e.GetProperty("server_modified").GetString(), folder));
			}
			if (!json.RootElement.GetProperty("has_more").GetBoolean())
				return entries;
			url = ApiUrl + "/2/files/list_folder/continue";
			body = JsonSerializer.Serialize(new { cursor = json.RootElement.GetProperty("cursor").GetString() });
		}
	}

	/// <summary>The content of the file at the path, and its size.</summary>
	public static async Task<(Stream content, long size)> OpenFileAsync(string path, CancellationToken ct)
	{
		var response = await PostAsync(ContentUrl + "/2/files/download", null, JsonSerializer.Serialize(new { path }), ct);
		return (await response.Content.ReadAsStreamAsync(ct), response.Content.Headers.ContentLength ?? -1);
	}
}
