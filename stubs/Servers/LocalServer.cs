// Stand-in for the servers the app's sources reach over HTTP: one small HTTP server on 127.0.0.1 that
// serves a folder as an OPDS catalogue (as an OPDS catalogue or a Calibre content server would). A file
// is served as it is (feeds written by hand included); a folder is served as a generated Atom/OPDS feed
// of its sub-folders and book files, in pages with next/previous links. The same folder is served under
// /digest/ behind Digest authentication (qop=auth) and under /basic/ behind Basic authentication. Other
// services add their routes to Routes, keyed by the first segment of the path.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Freda_Maui.Stubs.Servers;

public sealed class LocalServer : IDisposable
{
	public string Folder { get; }
	public int Port { get; }
	public string BaseUrl => "http://127.0.0.1:" + Port + "/";
	/// <summary>Entries in one page of a generated feed.</summary>
	public int PageSize { get; set; } = 25;
	/// <summary>A pause after each 16 KB of a file, to make downloads slow.</summary>
	public int ChunkDelayMs { get; set; }
	/// <summary>The credentials of the /digest/ and /basic/ paths.</summary>
	public string User { get; set; } = "reader";
	public string Password { get; set; } = "secret";
	/// <summary>Further services: the first path segment, and the handler given the request and the rest of the path.</summary>
	public ConcurrentDictionary<string, Action<HttpListenerContext, string>> Routes { get; } = new();

	const string Realm = "books";
	readonly HttpListener _listener = new();
	readonly ConcurrentDictionary<string, bool> _nonces = new();

	LocalServer(string folder, int port)
	{
		Folder = Path.GetFullPath(folder);
		Port = port;
	}

	/// <summary>Starts serving the folder on the port, or on a free port when it is 0.</summary>
	public static LocalServer Start(string folder, int port = 0)
	{
		if (port == 0)
		{
			var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			l.Start();
			port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
		}
		var server = new LocalServer(folder, port);
		server._listener.Prefixes.Add(server.BaseUrl);
		server._listener.Start();
		Task.Run(server.Listen);
		return server;
	}

	public void Dispose() => _listener.Close();

	async Task Listen()
	{
		while (_listener.IsListening)
		{
			HttpListenerContext ctx;
			try { ctx = await _listener.GetContextAsync(); }
			catch (Exception) { return; }
			_ = Task.Run(() => Handle(ctx));
		}
	}

	void Handle(HttpListenerContext ctx)
	{
		try
		{
			string path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath);
			string[] parts = path.TrimStart('/').Split('/', 2);
			string rest = parts.Length > 1 ? parts[1] : "";
			if (Routes.TryGetValue(parts[0], out var route))
				route(ctx, rest);
			else if (parts[0] == "digest" || parts[0] == "basic")
			{
				if (parts[0] == "digest" ? DigestAuthorised(ctx.Request) : BasicAuthorised(ctx.Request))
					ServeFolder(ctx, "/" + parts[0] + "/", rest);
				else
				{
					ctx.Response.StatusCode = 401;
					ctx.Response.AddHeader("WWW-Authenticate", parts[0] == "digest" ? DigestChallenge() : "Basic realm=\"" + Realm + "\"");
				}
			}
			else
				ServeFolder(ctx, "/", path.TrimStart('/'));
		}
		catch (Exception ex)
		{
			Console.WriteLine("[LocalServer] " + ctx.Request.Url + ": " + ex.Message);
			try { ctx.Response.StatusCode = 500; } catch (Exception) { }
		}
		try { ctx.Response.Close(); } catch (Exception) { }
	}

	bool BasicAuthorised(HttpListenerRequest request)
	{
		string? h = request.Headers["Authorization"];
		return h != null && h.StartsWith("Basic ")
			&& Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6))) == User + ":" + Password;
	}

	string DigestChallenge()
	{
		string nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
		_nonces[nonce] = true;
		return "Digest realm=\"" + Realm + "\", nonce=\"" + nonce + "\", qop=\"auth,auth-int\", opaque=\"" + Md5(Realm) + "\", algorithm=MD5";
	}

	/// <summary>Checks a Digest answer (RFC 2617, qop=auth) to a nonce this server gave.</summary>
	bool DigestAuthorised(HttpListenerRequest request)
	{
		string? h = request.Headers["Authorization"];
		if (h == null || !h.StartsWith("Digest ")) return false;
		var p = System.Text.RegularExpressions.Regex.Matches(h.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^,]*))")
			.ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value.Trim());
		string V(string k) => p.TryGetValue(k, out var v) ? v : "";
		if (!_nonces.ContainsKey(V("nonce")) || V("username") != User || V("qop") != "auth" || V("uri") != request.RawUrl)
			return false;
		string ha1 = Md5(User + ":" + Realm + ":" + Password);
		string ha2 = Md5(request.HttpMethod + ":" + V("uri"));
		return V("response") == Md5(ha1 + ":" + V("nonce") + ":" + V("nc") + ":" + V("cnonce") + ":auth:" + ha2);
	}

	static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

	void ServeFolder(HttpListenerContext ctx, string prefix, string relative)
	{
		if (relative.Trim('/') == "opds") relative = "";   // where a Calibre content server has its catalogue
		string full = Path.GetFullPath(Path.Combine(Folder, relative));
		if (!full.StartsWith(Folder))
			ctx.Response.StatusCode = 403;
		else if (Directory.Exists(full))
			ServeFeed(ctx, prefix, relative.Trim('/'), full);
		else if (File.Exists(full))
			ServeFile(ctx.Response, full);
		else
			ctx.Response.StatusCode = 404;
	}

	void ServeFile(HttpListenerResponse response, string path)
	{
		response.ContentType = ContentType(path);
		using var f = File.OpenRead(path);
		response.ContentLength64 = f.Length;
		byte[] buffer = new byte[16384];
		int n;
		while ((n = f.Read(buffer, 0, buffer.Length)) > 0)
		{
			response.OutputStream.Write(buffer, 0, n);
			if (ChunkDelayMs > 0) Thread.Sleep(ChunkDelayMs);
		}
	}

	static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
	{
		".epub" => "application/epub+zip",
		".fb2" => "application/x-fictionbook+xml",
		".pdf" => "application/pdf",
		".mobi" => "application/x-mobipocket-ebook",
		".txt" => "text/plain",
		".htm" or ".html" => "text/html",
		".xml" or ".atom" or ".opds" => "application/atom+xml",
		".jpg" or ".jpeg" => "image/jpeg",
		".png" => "image/png",
		_ => "application/octet-stream",
	};

	/// <summary>A feed of the folder's sub-folders (navigation entries) and book files (acquisition entries), one page of it.</summary>
	void ServeFeed(HttpListenerContext ctx, string prefix, string relative, string full)
	{
		XNamespace atom = "http://www.w3.org/2005/Atom";
		string self = prefix + (relative == "" ? "" : string.Join("/", relative.Split('/').Select(Uri.EscapeDataString)) + "/");
		var items = Directory.GetDirectories(full).Order().Select(d => (dir: true, path: d))
			.Concat(Directory.GetFiles(full).Order().Where(f => !ContentType(f).StartsWith("application/atom") && !ContentType(f).StartsWith("image/")).Select(f => (dir: false, path: f)))
			.ToList();
		int.TryParse(ctx.Request.QueryString["page"], out int page);
		page = Math.Max(page, 1);
		int pages = Math.Max(1, (items.Count + PageSize - 1) / PageSize);
		var feed = new XElement(atom + "feed",
			new XElement(atom + "id", "urn:freda-local:" + self),
			new XElement(atom + "title", relative == "" ? "Books" : Path.GetFileName(full.TrimEnd('/'))),
			new XElement(atom + "updated", Directory.GetLastWriteTimeUtc(full).ToString("o")),
			new XElement(atom + "link", new XAttribute("rel", "self"), new XAttribute("type", "application/atom+xml;profile=opds-catalog"), new XAttribute("href", self + "?page=" + page)));
		if (page < pages)
			feed.Add(new XElement(atom + "link", new XAttribute("rel", "next"), new XAttribute("type", "application/atom+xml;profile=opds-catalog"), new XAttribute("href", self + "?page=" + (page + 1))));
		if (page > 1)
			feed.Add(new XElement(atom + "link", new XAttribute("rel", "previous"), new XAttribute("type", "application/atom+xml;profile=opds-catalog"), new XAttribute("href", self + "?page=" + (page - 1))));
		foreach (var (dir, path) in items.Skip((page - 1) * PageSize).Take(PageSize))
		{
			string href = self + Uri.EscapeDataString(Path.GetFileName(path)) + (dir ? "/" : "");
			var (title, author) = dir ? (Path.GetFileName(path), "") : BookTitleAndAuthor(path);
			var entry = new XElement(atom + "entry",
				new XElement(atom + "title", title),
				new XElement(atom + "id", "urn:freda-local:" + href),
				new XElement(atom + "updated", File.GetLastWriteTimeUtc(path).ToString("o")));
			if (author != "")
				entry.Add(new XElement(atom + "author", new XElement(atom + "name", author)));
			entry.Add(dir
				? new XElement(atom + "link", new XAttribute("rel", "subsection"), new XAttribute("type", "application/atom+xml;profile=opds-catalog;kind=navigation"), new XAttribute("href", href))
				: new XElement(atom + "link", new XAttribute("rel", "http://opds-spec.org/acquisition"), new XAttribute("type", ContentType(path)), new XAttribute("href", href)));
			if (!dir && new[] { ".jpg", ".png" }.Select(x => Path.ChangeExtension(path, x)).FirstOrDefault(File.Exists) is string cover)
				entry.Add(new XElement(atom + "link", new XAttribute("rel", "http://opds-spec.org/image/thumbnail"), new XAttribute("type", ContentType(cover)), new XAttribute("href", self + Uri.EscapeDataString(Path.GetFileName(cover)))));
			feed.Add(entry);
		}
		byte[] body = Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "utf-8", null), feed).ToString());
		ctx.Response.ContentType = "application/atom+xml;profile=opds-catalog";
		ctx.Response.ContentLength64 = body.Length;
		ctx.Response.OutputStream.Write(body);
	}

	/// <summary>The title and author an EPUB's package document gives, else the file name and no author.</summary>
	static (string, string) BookTitleAndAuthor(string path)
	{
		try
		{
			if (Path.GetExtension(path).Equals(".epub", StringComparison.OrdinalIgnoreCase))
			{
				using var zip = ZipFile.OpenRead(path);
				XNamespace container = "urn:oasis:names:tc:opendocument:xmlns:container";
				string opf = XDocument.Load(zip.GetEntry("META-INF/container.xml")!.Open()).Descendants(container + "rootfile").First().Attribute("full-path")!.Value;
				var doc = XDocument.Load(zip.GetEntry(opf)!.Open());
				string Dc(string name) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
				if (Dc("title") != "") return (Dc("title"), Dc("creator"));
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("[LocalServer] " + path + ": " + ex.Message);
		}
		return (Path.GetFileNameWithoutExtension(path), "");
	}
}
