// Stand-in for the cloud services the app's OneDrive, Dropbox and Synology sources reach: routes of the local
// server (LocalServer) that serve its folder as the signed-in user's OneDrive (Microsoft Graph under /graph/v1.0,
// its sign-in under /graph/oauth2), as the user's Dropbox (API v2 and its sign-in under /dropbox) and as a
// Synology NAS whose shares are the folder's sub-folders (File Station web API under /webapi, user and password
// the server's). The sign-in pages answer at once, as a user who agrees: /authorize sends the browser back to
// the app's callback with a code, which /token turns into bearer tokens (PKCE checked). The tokens issued, with
// their expiry, are kept in the folder's .tokens file (left out of its listings), so that a server started again
// on the same folder still knows them. Called routes only.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Freda_Maui.Stubs.Servers;

public sealed class CloudRoutes
{
	readonly LocalServer _server;
	readonly ConcurrentDictionary<string, string> _codes = new(), _sids = new();
	readonly ConcurrentDictionary<string, (string kind, DateTime expires)> _tokens = new();

	string TokensFile => Path.Combine(_server.Folder, ".tokens");

	CloudRoutes(LocalServer server)
	{
		_server = server;
		if (System.IO.File.Exists(TokensFile))
			foreach (string[] t in System.IO.File.ReadAllLines(TokensFile).Select(l => l.Split(' ')))
				_tokens[t[0]] = (t[1], new DateTime(long.Parse(t[2]), DateTimeKind.Utc));
		server.Routes["graph"] = Graph;
		server.Routes["dropbox"] = Dropbox;
		server.Routes["webapi"] = Synology;
	}

	/// <summary>Adds the Graph, Dropbox and Synology routes to the server.</summary>
	public static CloudRoutes AddTo(LocalServer server) => new(server);

	static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

	static void Json(HttpListenerContext ctx, object value, int status = 200)
	{
		byte[] body = JsonSerializer.SerializeToUtf8Bytes(value);
		ctx.Response.StatusCode = status;
		ctx.Response.ContentType = "application/json";
		ctx.Response.ContentLength64 = body.Length;
		ctx.Response.OutputStream.Write(body);
	}

	static void File(HttpListenerContext ctx, string path)
	{
		using var f = System.IO.File.OpenRead(path);
		ctx.Response.ContentType = "application/octet-stream";
		ctx.Response.ContentLength64 = f.Length;
		f.CopyTo(ctx.Response.OutputStream);
	}

	static string Body(HttpListenerContext ctx) => new StreamReader(ctx.Request.InputStream).ReadToEnd();

	/// <summary>The full path of a path within the folder, or null when it leads outside.</summary>
	string? Full(string relative)
	{
		string full = Path.GetFullPath(Path.Combine(_server.Folder, relative.TrimStart('/')));
		return full.StartsWith(_server.Folder) ? full.TrimEnd('/') : null;
	}

	/// <summary>The folder's entries, without the tokens file.</summary>
	string[] Entries(string folder) => Directory.GetFileSystemEntries(folder).Where(e => e != TokensFile).ToArray();

	string Relative(string full) => Path.GetRelativePath(_server.Folder, full).Replace('\\', '/') is var r && r == "." ? "" : r;

	/// <summary>The sign-in service: the authorize page (agreed at once) and the token endpoint; true when it answered.</summary>
	bool OAuth(HttpListenerContext ctx, string rest)
	{
		var q = ctx.Request.QueryString;
		if (rest == "oauth2/authorize" && q["client_id"] is { Length: > 0 } && q["redirect_uri"] is { } redirect && q["code_challenge"] is { } challenge)
		{
			string code = NewSecret();
			_codes[code] = challenge + " " + redirect;
			ctx.Response.Redirect(redirect + "?code=" + code + "&state=" + Uri.EscapeDataString(q["state"] ?? ""));
			return true;
		}
		if (rest != "oauth2/token" || ctx.Request.HttpMethod != "POST") return false;
		var form = System.Web.HttpUtility.ParseQueryString(Body(ctx));
		bool granted = form["grant_type"] switch
		{
			"authorization_code" => _codes.TryRemove(form["code"] ?? "", out string? expected)
				&& expected == Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_') + " " + form["redirect_uri"],
			"refresh_token" => _tokens.TryGetValue(form["refresh_token"] ?? "", out var token) && token.kind == "refresh",
			_ => false,
		};
		if (!granted)
		{
			Json(ctx, new { error = "invalid_grant" }, 400);
			return true;
		}
		string access = NewSecret(), refresh = NewSecret();
		_tokens[access] = ("access", DateTime.UtcNow.AddSeconds(3600));
		_tokens[refresh] = ("refresh", DateTime.MaxValue);
		lock (_tokens) System.IO.File.WriteAllLines(TokensFile, _tokens.Select(t => $"{t.Key} {t.Value.kind} {t.Value.expires.Ticks}"));
		Json(ctx, new { token_type = "Bearer", access_token = access, refresh_token = refresh, expires_in = 3600, scope = form["scope"] ?? "" });
		return true;
	}

	bool Authorised(HttpListenerContext ctx) =>
		ctx.Request.Headers["Authorization"] is string h && h.StartsWith("Bearer ") && _tokens.TryGetValue(h.Substring(7), out var token) && token.kind == "access" && token.expires > DateTime.UtcNow;

	// ---- Microsoft Graph: the drive is the folder; an item's id is its path from the folder, hex-coded, and "root" for the folder.

	static string Id(string relative) => relative == "" ? "root" : Convert.ToHexStringLower(Encoding.UTF8.GetBytes(relative));

	static string FromId(string id) => id == "root" ? "" : Encoding.UTF8.GetString(Convert.FromHexString(id));

	object Item(string full)
	{
		string rel = Relative(full);
		bool dir = Directory.Exists(full);
		var info = dir ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
		return new Dictionary<string, object?>
		{
			["id"] = Id(rel),
			["name"] = rel == "" ? "root" : info.Name,
			["size"] = dir ? 0 : ((FileInfo)info).Length,
			["lastModifiedDateTime"] = info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
			["parentReference"] = rel == "" ? null : new { driveId = "local", id = Id(Relative(Path.GetDirectoryName(full)!)) },
			[dir ? "folder" : "file"] = dir ? new { childCount = Entries(full).Length } : new { mimeType = "application/octet-stream" },
		};
	}

	void Graph(HttpListenerContext ctx, string rest)
	{
		if (OAuth(ctx, rest)) return;
		if (!Authorised(ctx))
		{
			Json(ctx, new { error = new { code = "InvalidAuthenticationToken", message = "Access token is empty or invalid." } }, 401);
			return;
		}
		if (rest == "v1.0/me/drive")
		{
			Json(ctx, new { id = "local", driveType = "personal" });
			return;
		}
		var m = Regex.Match(rest, "^v1\\.0/drives/[^/]+/(?:items/(?<id>[^/:]+)|root)(?::/?(?<path>.*):)?(?<sub>/children|/content)?$");
		string? full = m.Success ? Full(FromId(m.Groups["id"].Success ? m.Groups["id"].Value : "root") + "/" + m.Groups["path"].Value) : null;
		string sub = m.Groups["sub"].Value;
		if (full != null && sub == "/content" && ctx.Request.HttpMethod == "PUT")
		{
			Directory.CreateDirectory(Path.GetDirectoryName(full)!);
			using (var f = System.IO.File.Create(full)) ctx.Request.InputStream.CopyTo(f);
			Json(ctx, Item(full), 201);
		}
		else if (full == null || !Path.Exists(full))
			Json(ctx, new { error = new { code = "itemNotFound", message = "The resource could not be found." } }, 404);
		else if (sub == "/children")
			Json(ctx, new { value = Entries(full).Order().Select(Item) });
		else if (sub == "/content")
			File(ctx, full);
		else
			Json(ctx, Item(full));
	}

	// ---- Dropbox API v2: paths from the folder ("" is the folder), listings in pages of the server's page size.

	object DropboxEntry(string full)
	{
		string path = "/" + Relative(full);
		if (Directory.Exists(full))
			return new Dictionary<string, object> { [".tag"] = "folder", ["name"] = Path.GetFileName(full), ["path_display"] = path, ["path_lower"] = path.ToLowerInvariant(), ["id"] = "id:" + Id(path) };
		string time = System.IO.File.GetLastWriteTimeUtc(full).ToString("yyyy-MM-ddTHH:mm:ssZ");
		return new Dictionary<string, object> { [".tag"] = "file", ["name"] = Path.GetFileName(full), ["path_display"] = path, ["path_lower"] = path.ToLowerInvariant(),
			["id"] = "id:" + Id(path), ["client_modified"] = time, ["server_modified"] = time, ["size"] = new FileInfo(full).Length };
	}

	void DropboxPage(HttpListenerContext ctx, string path, int offset)
	{
		string? full = Full(path);
		if (full == null || !Directory.Exists(full))
		{
			Json(ctx, new { error_summary = "path/not_found/..", error = new { tag = "path" } }, 409);
			return;
		}
		var all = Entries(full).Order().ToList();
		int end = Math.Min(all.Count, offset + _server.PageSize);
		string cursor = Convert.ToBase64String(Encoding.UTF8.GetBytes(end + "|" + path));
		Json(ctx, new { entries = all.Skip(offset).Take(end - offset).Select(DropboxEntry), cursor, has_more = end < all.Count });
	}

	void Dropbox(HttpListenerContext ctx, string rest)
	{
		if (OAuth(ctx, rest)) return;
		if (!Authorised(ctx))
		{
			Json(ctx, new { error_summary = "invalid_access_token/" }, 401);
			return;
		}
		if (rest == "2/files/list_folder")
			DropboxPage(ctx, JsonDocument.Parse(Body(ctx)).RootElement.GetProperty("path").GetString() ?? "", 0);
		else if (rest == "2/files/list_folder/continue")
		{
			string[] cursor = Encoding.UTF8.GetString(Convert.FromBase64String(JsonDocument.Parse(Body(ctx)).RootElement.GetProperty("cursor").GetString()!)).Split('|', 2);
			DropboxPage(ctx, cursor[1], int.Parse(cursor[0]));
		}
		else if (rest == "2/files/download"
			&& Full(JsonDocument.Parse(ctx.Request.Headers["Dropbox-API-Arg"] ?? "{}").RootElement.GetProperty("path").GetString() ?? "") is string full && System.IO.File.Exists(full))
		{
			ctx.Response.AddHeader("Dropbox-API-Result", JsonSerializer.Serialize(DropboxEntry(full)));
			File(ctx, full);
		}
		else
			Json(ctx, new { error_summary = "path/not_found/.." }, 409);
	}

	// ---- Synology File Station: the shares are the folder's sub-folders; paths are "/share/...".

	static object Failed(int code) => new { success = false, error = new { code } };

	void Synology(HttpListenerContext ctx, string rest)
	{
		var q = ctx.Request.QueryString;
		string api = q["api"] ?? "", method = q["method"] ?? "";
		if (rest == "query.cgi" && api == "SYNO.API.Info")
		{
			Json(ctx, new { success = true, data = new Dictionary<string, object>
			{
				["SYNO.API.Auth"] = new { path = "auth.cgi", minVersion = 1, maxVersion = 6 },
				["SYNO.FileStation.List"] = new { path = "entry.cgi", minVersion = 1, maxVersion = 2 },
				["SYNO.FileStation.Download"] = new { path = "entry.cgi", minVersion = 1, maxVersion = 2 },
			} });
		}
		else if (rest == "auth.cgi" && api == "SYNO.API.Auth" && method == "login")
		{
			if (q["account"] != _server.User || q["passwd"] != _server.Password)
			{
				Json(ctx, Failed(400));
				return;
			}
			string sid = NewSecret();
			_sids[sid] = q["account"]!;
			Json(ctx, new { success = true, data = new { sid } });
		}
		else if (rest != "entry.cgi")
			Json(ctx, Failed(102), 404);
		else if (!_sids.ContainsKey(q["_sid"] ?? ""))
			Json(ctx, Failed(119));
		else if (api == "SYNO.FileStation.List" && method == "list_share")
		{
			var shares = Directory.GetDirectories(_server.Folder).Order().Select(d => new { isdir = true, name = Path.GetFileName(d), path = "/" + Path.GetFileName(d) }).ToList();
			Json(ctx, new { success = true, data = new { shares, offset = 0, total = shares.Count } });
		}
		else if (api == "SYNO.FileStation.List" && method == "list" && Full(q["folder_path"] ?? "") is string folder && Directory.Exists(folder) && q["folder_path"]!.Trim('/') != "")
		{
			var files = Directory.GetFileSystemEntries(folder).Select(f => new
			{
				isdir = Directory.Exists(f),
				name = Path.GetFileName(f),
				path = "/" + Relative(f),
				additional = new { size = Directory.Exists(f) ? 0 : new FileInfo(f).Length, time = new { mtime = new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(f)).ToUnixTimeSeconds() } },
			});
			files = q["sort_by"] == "mtime" ? files.OrderBy(f => f.additional.time.mtime) : files.OrderBy(f => f.name, StringComparer.Ordinal);
			if (q["sort_direction"] == "desc") files = files.Reverse();
			var list = files.ToList();
			Json(ctx, new { success = true, data = new { files = list, offset = 0, total = list.Count } });
		}
		else if (api == "SYNO.FileStation.Download" && method == "download" && Full(q["path"] ?? "") is string file && System.IO.File.Exists(file))
			File(ctx, file);
		else
			Json(ctx, Failed(408));
	}
}
