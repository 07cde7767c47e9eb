using Freda_Maui.Model;
using Freda_Maui.Stubs.Servers;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Tests;

/// <summary>Books downloaded from the local server through the download commands, with and without credentials.</summary>
public class DownloadTests
{
	static readonly Lazy<LocalServer> _Server = new(() =>
	{
		_ = TestApp.App;
		string folder = Path.Combine(Path.GetTempPath(), "freda-server-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(folder, "Shelf"));
		File.WriteAllBytes(Path.Combine(folder, "Shelf", "one.epub"), Epub("First Book", "Ann One"));
		File.WriteAllBytes(Path.Combine(folder, "Shelf", "two.epub"), Epub("Second Book", "Bob Two"));
		File.WriteAllBytes(Path.Combine(folder, "big.epub"), new byte[1 << 20]);
		return LocalServer.Start(folder);
	});

	internal static LocalServer Server => _Server.Value;

	internal static byte[] Epub(string title, string author) => OpenBookTests.Zip(("mimetype", "application/epub+zip"),
		("META-INF/container.xml", "<container xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"content.opf\"/></rootfiles></container>"),
		("content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><metadata><dc:title>" + title + "</dc:title><dc:creator>" + author + "</dc:creator></metadata>" +
			"<manifest><item id=\"a\" href=\"a.xhtml\" media-type=\"application/xhtml+xml\"/></manifest><spine><itemref idref=\"a\"/></spine></package>"),
		("a.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><p>" + title + " text</p></body></html>"));

	static BookViewModel Book(string id) => TestApp.VM.LibraryList.FirstOrDefault(b => b.BookId == id);

	/// <summary>Adds a book at the server's path, from the source given, not downloaded.</summary>
	static BookViewModel AddRemoteBook(string id, string path, string source = "")
	{
		string uri = Server.BaseUrl + path;
		TestApp.OnUI(() => TestApp.VM.AddBook(new BookViewModel { BookId = id, BookTitle = id },
			new List<object> { "BookURI", uri, "FileExt", ".epub", "Source", source }, false));
		return Book(id);
	}

	/// <summary>Runs the command on the book and waits until its download has ended.</summary>
	static FredaDownloadEventArgs Download(DownloadBookCommand command, BookViewModel bvm)
	{
		FredaDownloadEventArgs ended = null;
		EventHandler<FredaDownloadEventArgs> h = (o, e) => ended = e;
		bvm.DownloadTerminated += h;
		TestApp.OnUI(() => command.Execute(bvm.BookId));
		TestApp.WaitFor(() => ended != null);
		bvm.DownloadTerminated -= h;
		TestApp.WaitFor(() => true);
		return ended;
	}

	[Fact]
	public void DigestAndBasicCredentialsDownloadIntoTheBookCacheAndAWrongPasswordFails()
	{
		_ = Server;
		StorageHelper.StoreSetting("HttpUserName_locked", Server.User, true);
		StorageHelper.StoreSetting("HttpPassword_locked", Server.Password, true);
		StorageHelper.StoreSetting("HttpUserName_wrong", Server.User, true);
		StorageHelper.StoreSetting("HttpPassword_wrong", "not the password", true);
		var digest = AddRemoteBook("dl-digest", "digest/Shelf/one.epub", "locked");
		var basic = AddRemoteBook("dl-basic", "basic/Shelf/two.epub", "locked");
		var wrong = AddRemoteBook("dl-wrong", "digest/Shelf/two.epub", "wrong");
		var anonymous = AddRemoteBook("dl-anon", "basic/Shelf/two.epub");

		Assert.Equal(DownloadTask.State.Succeeded, Download(TestApp.VM.DownloadBookCommand, digest).state);
		Assert.Equal(DownloadTask.State.Succeeded, Download(TestApp.VM.DownloadBookCommand, basic).state);
		TestApp.WaitFor(() => basic.BookTitle == "Second Book");
		Assert.Equal(("First Book", "Ann One"), (digest.BookTitle, digest.Author));
		Assert.StartsWith(App.CachedBookFilesFolder, digest.LocalFileName);
		Assert.Equal(new FileInfo(digest.LocalFileName).Length, digest.TotalBytes);
		Assert.Contains(MainViewModel.ReadJournal(), e => e.actionType == FredaJournalEntry.ActionType.DownloadBook && e.args[0] == "dl-basic");

		Assert.Equal(DownloadTask.State.Failed, Download(TestApp.VM.DownloadBookCommand, wrong).state);
		Assert.Equal(DownloadTask.State.Failed, Download(TestApp.VM.DownloadBookCommand, anonymous).state);
		Assert.Equal(("", -1), (wrong.LocalFileName, wrong.DownloadedSoFar));
	}

	[Fact]
	public void OpenBookOnABookNotDownloadedDownloadsAndOpensIt()
	{
		var bvm = AddRemoteBook("dl-open", "Shelf/two.epub");
		TestApp.OnUI(() => TestApp.VM.OpenBookCommand.Execute(bvm.BookId));
		TestApp.WaitFor(() => FredaModel.Book?.loadedBookId == "dl-open");
		Assert.Equal("Second Book", FredaModel.Book.title);
		Assert.Contains("bookcache", bvm.LocalFileName);
		Assert.Null(Freda_Maui.View.FredaView.GetTopPopup(null));
	}

	[Fact]
	public void AnAbortedDownloadLeavesNoFile()
	{
		var bvm = AddRemoteBook("dl-abort", "big.epub");
		string cache = Directory.CreateDirectory(Path.Combine(App.TempFolder, "uricache")).FullName;
		Server.ChunkDelayMs = 50;
		try
		{
			FredaDownloadEventArgs ended = null;
			bvm.DownloadTerminated += (o, e) => ended = e;
			TestApp.OnUI(() => TestApp.VM.DownloadBookCommand.Execute(bvm.BookId));
			TestApp.WaitFor(() => DownloadManager.DownloadIsOngoing(bvm.BookId) && Directory.GetFiles(cache, "*.part").Length > 0);
			DownloadManager.AbortOngoingDownloads(bvm.BookId);
			TestApp.WaitFor(() => ended != null);
			Assert.Equal(DownloadTask.State.Aborted, ended.state);
			TestApp.WaitFor(() => Directory.GetFiles(cache, "*.part").Length == 0, 5);
			Assert.Equal("", bvm.LocalFileName);
			Assert.False(URICache.LocalFileExistsForUri(bvm.BookURI));
		}
		finally
		{
			Server.ChunkDelayMs = 0;
		}
	}
}
