/*
 * Downloads books from an in-process HTTP server, started once over a temporary folder of
 * generated EPUB files. The tests cover the library's download command with digest, basic, wrong
 * and missing credentials; the multi-download popup; opening books not yet downloaded; app links;
 * downloads aborted or waiting to retry; OPDS and Calibre sources; and a folder source's file
 * picker. Remote books are added to the view model's library with a URI under the server's base
 * URL and driven through commands on the UI thread, while WaitFor polls for the background work.
 * Tests that change the server's chunk delay or page size put them back in finally.
 */
using Freda_Maui.Model;
using Freda_Maui.Stubs.Host;
using Freda_Maui.Stubs.Servers;
using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Tests;

/// <summary>Books downloaded from the local server through the download commands, with and without credentials.</summary>
public class DownloadTests
{
	/// <summary>
	/// Lazy, so the folder and server are built once, by whichever test first reads Server. Loose
	/// and Shelf each hold the same two books, with an extra file beside the second book in Shelf.
	/// A larger book sits at the root, padded with 1 &lt;&lt; 20 = 1048576 random bytes so that a
	/// chunk delay can hold its download in progress.
	/// </summary>
	static readonly Lazy<LocalServer> _Server = new(() =>
	{
		_ = TestApp.App;
		string folder = Path.Combine(Path.GetTempPath(), "freda-server-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(folder, "Shelf"));
		Directory.CreateDirectory(Path.Combine(folder, "Loose"));
		File.WriteAllBytes(Path.Combine(folder, "Loose", "a.epub"), Epub("First Book", "Ann One"));
		File.WriteAllBytes(Path.Combine(folder, "Loose", "b.epub"), Epub("Second Book", "Bob Two"));
		File.WriteAllBytes(Path.Combine(folder, "Shelf", "one.epub"), Epub("First Book", "Ann One"));
		File.WriteAllBytes(Path.Combine(folder, "Shelf", "two.epub"), Epub("Second Book", "Bob Two"));
		File.WriteAllBytes(Path.Combine(folder, "Shelf", "two.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
		File.WriteAllBytes(Path.Combine(folder, "big.epub"), Epub("Big Book", "Bea Big", ("pad.bin", System.Security.Cryptography.RandomNumberGenerator.GetBytes(1 << 20))));
		return LocalServer.Start(folder);
	});

	internal static LocalServer Server => _Server.Value;

	/// <summary>
	/// The mimetype entry comes first, then any extra entries, then container, package and one
	/// chapter. The package lists a cover item only when an extra entry is named cover.png. Title
	/// and author are spliced into the XML as they are, so they must contain no markup characters.
	/// </summary>
	internal static byte[] Epub(string title, string author, params (string, object)[] more) => TestApp.Zip(more.Prepend(("mimetype", "application/epub+zip")).Concat(new (string, object)[] {
		("META-INF/container.xml", "<container xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"content.opf\"/></rootfiles></container>"),
		("content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><metadata><dc:title>" + title + "</dc:title><dc:creator>" + author + "</dc:creator></metadata>" +
			"<manifest><item id=\"a\" href=\"a.xhtml\" media-type=\"application/xhtml+xml\"/>" +
			(more.Any(m => m.Item1 == "cover.png") ? "<item id=\"c\" href=\"cover.png\" media-type=\"image/png\" properties=\"cover-image\"/>" : "") + "</manifest><spine><itemref idref=\"a\"/></spine></package>"),
		("a.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><p>" + title + " text</p></body></html>") }).ToArray());

	/// <summary>
	/// Returns null when no book has that id.
	/// </summary>
	static BookViewModel Book(string id) => TestApp.VM.LibraryList.FirstOrDefault(b => b.BookId == id);

	/// <summary>Adds a book at the server's path, from the source given, not downloaded.</summary>
	static BookViewModel AddRemoteBook(string id, string path, string source = "")
	{
		// The path is appended to the base URL as given. Its first segment (digest/, basic/,
		// retry/ or none) decides which of the server's handlers answers.
		string uri = Server.BaseUrl + path;
		// The list alternates attribute names and values. Source names the credentials: the first
		// test stores them as HttpUserName_ and HttpPassword_ settings suffixed with that name.
		TestApp.OnUI(() => TestApp.VM.AddBook(new BookViewModel { BookId = id, BookTitle = id },
			new List<object> { "BookURI", uri, "FileExt", ".epub", "Source", source }, false));
		return Book(id);
	}

	/// <summary>Runs the command on the book and waits until its download has ended.</summary>
	static FredaDownloadEventArgs Download(DownloadBookCommand command, BookViewModel bvm)
	{
		FredaDownloadEventArgs ended = null;
		// The handler is attached before the command runs, so a download that ends quickly is not
		// missed. It is detached afterwards, so later downloads of the same book cannot overwrite
		// the result returned.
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
		// The locked source gets the right user and password. The wrong source gets the right user
		// with a bad password. The anonymous book has no source and so no credentials.
		StorageHelper.StoreSetting("HttpUserName_locked", Server.User, true);
		StorageHelper.StoreSetting("HttpPassword_locked", Server.Password, true);
		StorageHelper.StoreSetting("HttpUserName_wrong", Server.User, true);
		StorageHelper.StoreSetting("HttpPassword_wrong", "not the password", true);
		var digest = AddRemoteBook("dl-digest", "digest/Loose/a.epub", "locked");
		var basic = AddRemoteBook("dl-basic", "basic/Loose/b.epub", "locked");
		var wrong = AddRemoteBook("dl-wrong", "digest/Loose/b.epub", "wrong");
		var anonymous = AddRemoteBook("dl-anon", "basic/Loose/b.epub");

		Assert.Equal(DownloadTask.State.Succeeded, Download(TestApp.VM.DownloadBookCommand, digest).state);
		Assert.Equal(DownloadTask.State.Succeeded, Download(TestApp.VM.DownloadBookCommand, basic).state);
		// Title and author are read from the downloaded file, so the later book's title is awaited
		// before both books are checked.
		TestApp.WaitFor(() => basic.BookTitle == "Second Book");
		Assert.Equal(("First Book", "Ann One"), (digest.BookTitle, digest.Author));
		Assert.StartsWith(App.CachedBookFilesFolder, digest.LocalFileName);
		// TotalBytes must equal the size of the file actually written into the book cache.
		Assert.Equal(new FileInfo(digest.LocalFileName).Length, digest.TotalBytes);
		Assert.Contains(MainViewModel.ReadJournal(), e => e.actionType == FredaJournalEntry.ActionType.DownloadBook && e.args[0] == "dl-basic");

		Assert.Equal(DownloadTask.State.Failed, Download(TestApp.VM.DownloadBookCommand, wrong).state);
		Assert.Equal(DownloadTask.State.Failed, Download(TestApp.VM.DownloadBookCommand, anonymous).state);
		// A failed download leaves an empty local file name and DownloadedSoFar at -1.
		Assert.Equal(("", -1), (wrong.LocalFileName, wrong.DownloadedSoFar));
	}

	[Fact]
	public void TheMultipleDownloadPopupDownloadsTheSelectedBooks()
	{
		var vm = TestApp.VM;
		var books = new[] { AddRemoteBook("dl-multi-1", "Shelf/one.epub"), AddRemoteBook("dl-multi-2", "Shelf/two.epub") };
		foreach (var b in books)
			TestApp.OnUI(() => vm.LibraryItemsCommand.Execute(new Tuple<string, object>("selectplus", b)));
		TestApp.OnUI(() => vm.LibraryItemsCommand.Execute("downloadselected"));
		TestApp.Press(FredaView.GetMenuText("download"));
		// Titles start out equal to the ids, so a changed title, an author and a local file
		// together show that each download completed and its metadata was read.
		TestApp.WaitFor(() => books.All(b => b.LocalFileName != "" && b.Author != "" && b.BookTitle != b.BookId));
		Assert.Equal(new[] { "First Book", "Second Book" }, books.Select(b => b.BookTitle));
	}

	[Fact]
	public void OpenBookOnABookNotDownloadedDownloadsAndOpensIt()
	{
		var bvm = AddRemoteBook("dl-open", "Loose/b.epub");
		// Opening a book that is not downloaded downloads it first. No popup should remain once it
		// has opened.
		TestApp.OnUI(() => TestApp.VM.OpenBookCommand.Execute(bvm.BookId));
		TestApp.WaitFor(() => FredaModel.Book?.loadedBookId == "dl-open");
		Assert.Equal("Second Book", FredaModel.Book.title);
		Assert.Contains("bookcache", bvm.LocalFileName);
		Assert.Null(Freda_Maui.View.FredaView.GetTopPopup(null));
	}

	[Fact]
	public void ABookLinkOpenedWithTheAppAddsTheBookDownloadsAndOpensItAndFindsItAgain()
	{
		var vm = TestApp.VM;
		var uri = new Uri(Server.BaseUrl + "Loose/a.epub");
		// The app link adds a book whose id is the URI itself, titled from the file name without
		// its extension.
		TestApp.OnUI(() => TestApp.App.SendOnAppLinkRequestReceived(uri));
		TestApp.WaitFor(() => FredaModel.Book?.loadedBookId == uri.ToString());
		var bvm = vm.LibraryList.Single(b => b.BookURI == uri.ToString());
		Assert.Equal(("a", ".epub"), (bvm.BookTitle, bvm.FileExt));
		Assert.Contains("bookcache", bvm.LocalFileName);
		// Opening the same URI again must find the existing book rather than add a second one.
		TestApp.OnUI(() => vm.OpenBookCommand.Execute(uri));
		Assert.Single(vm.LibraryList, b => b.BookURI == uri.ToString());
	}

	[Fact]
	public void OpeningABookWhileItDownloadsInTheBackgroundAbortsThatDownloadWhichLeavesNoFile()
	{
		var vm = TestApp.VM;
		var bvm = AddRemoteBook("dl-abort", "big.epub");
		// The background download's partial file shows up as *.part in this folder. Creating the
		// folder first lets the polling below run before the download writes into it.
		string cache = Directory.CreateDirectory(Path.Combine(App.TempFolder, "uricache")).FullName;
		// With a 40 ms delay per chunk, the padded book downloads slowly enough to be opened
		// mid-download.
		Server.ChunkDelayMs = 40;
		try
		{
			TestApp.OnUI(() => vm.DownloadBookCommand.Execute(bvm.BookId));
			TestApp.WaitFor(() => DownloadManager.DownloadIsOngoing(bvm.BookId) && Directory.GetFiles(cache, "*.part").Length > 0);
			string queued = Directory.GetFiles(cache, "*.part").Single();
			// Opening the book while its background download runs must delete that partial file
			// within two seconds, and the book must still load.
			TestApp.OnUI(() => vm.OpenBookCommand.Execute(bvm.BookId));
			TestApp.WaitFor(() => !File.Exists(queued), 2);
			TestApp.WaitFor(() => FredaModel.Book?.loadedBookId == bvm.BookId);
		}
		finally
		{
			Server.ChunkDelayMs = 0;
		}
		Assert.Empty(Directory.GetFiles(cache, "*.part"));
		Assert.Contains("bookcache", bvm.LocalFileName);
		Assert.Equal(new FileInfo(bvm.LocalFileName).Length, bvm.TotalBytes);
		// Only one download is journalled for the book even though the background one was aborted.
		Assert.Single(MainViewModel.ReadJournal(), e => e.actionType == FredaJournalEntry.ActionType.DownloadBook && e.args[0] == bvm.BookId);
	}

	[Fact]
	public void OpeningABookAgainWhileItDownloadsStartsNoSecondDownload()
	{
		var vm = TestApp.VM;
		var bvm = AddRemoteBook("dl-twice", "big.epub");
		Server.ChunkDelayMs = 40;
		try
		{
			TestApp.OnUI(() => vm.OpenBookCommand.Execute(bvm.BookId));
			TestApp.WaitFor(() => DownloadManager.DownloadIsOngoing(bvm.BookId));
			// The second open arrives while the first open's download is still running. It must
			// start no new download, and the book must be opened exactly once.
			TestApp.OnUI(() => vm.OpenBookCommand.Execute(bvm.BookId));
			TestApp.WaitFor(() => !DownloadManager.DownloadIsOngoing(bvm.BookId) && TestApp.Opened(bvm.BookId) > 0);
		}
		finally
		{
			Server.ChunkDelayMs = 0;
		}
		TestApp.WaitFor(() => FredaModel.Book?.loadedBookId == bvm.BookId);
		Assert.Single(MainViewModel.ReadJournal(), e => e.actionType == FredaJournalEntry.ActionType.DownloadBook && e.args[0] == bvm.BookId);
		Assert.Equal(1, TestApp.Opened(bvm.BookId));
		// DownloadedSoFar equal to TotalBytes shows that the single download ran to the end.
		Assert.Equal(bvm.TotalBytes, bvm.DownloadedSoFar);
	}

	[Fact]
	public void OpeningABookWhoseDownloadWaitsToRetryOpensItOnceDownloadedOrShowsTheFailure()
	{
		var vm = TestApp.VM;
		// The server misses a file until it is given one: after each miss a background download waits a second to retry.
		var misses = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
		var files = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>();
		// Serves the file when the dictionary has one for the path. Otherwise it answers 404 and
		// counts the miss for that path.
		Server.Routes["retry"] = (ctx, rest) =>
		{
			if (files.TryGetValue(rest, out var f)) { ctx.Response.ContentLength64 = f.Length; ctx.Response.OutputStream.Write(f); }
			else { misses.AddOrUpdate(rest, 1, (k, n) => n + 1); ctx.Response.StatusCode = 404; }
		};
		void OpenInRetryPause(BookViewModel bvm, string file)
		{
			TestApp.OnUI(() => vm.DownloadBookCommand.Execute(bvm.BookId));
			// Waiting for the first miss and then 200 ms more makes the open land during the
			// background download's pause before it retries.
			TestApp.WaitFor(() => misses.ContainsKey(file));
			Thread.Sleep(200);
			TestApp.OnUI(() => vm.OpenBookCommand.Execute(bvm.BookId));
		}
		var missing = AddRemoteBook("dl-missing", "retry/missing.epub");
		OpenInRetryPause(missing, "missing.epub");
		// A file that never appears ends in the open-failed message, which names the book id.
		LicenceTests.WaitForPopupWith(string.Format(LicenceTests.Text("PopupMessage_OpenFailed"), "dl-missing"));
		LicenceTests.CloseAllPopups();
		var late = AddRemoteBook("dl-late", "retry/late.epub");
		OpenInRetryPause(late, "late.epub");
		// The file is added during the retry pause, so the next retry finds it and the pending
		// open loads the book. The 15 second limit leaves room for the retry wait.
		files["late.epub"] = Epub("Late Book", "Lee Late");
		TestApp.WaitFor(() => FredaModel.Book?.loadedBookId == late.BookId, 15);
		Assert.Equal("Late Book", FredaModel.Book.title);
	}

	/// <summary>Adds a source of the type at the address with the credentials, and shows it in the navigator.</summary>
	static SourceViewModel AddAndShowSource(string type, string address, string password)
	{
		var vm = TestApp.VM;
		TestApp.OnUI(() => vm.AddSourceCommand.Execute(type));
		// The new source is the last one in the list. Editing takes its name followed by field
		// name and value pairs, with the user always the server's and only the password varying.
		var svm = vm.SourcesList.Last();
		TestApp.OnUI(() => vm.EditSourceCommand.Execute(new List<object> { svm.SourceName, "website", address, "username", Server.User, "password", password }));
		return TestApp.ShowSource(svm.SourceName).source;
	}

	/// <summary>Taps the entry of the current source that has the title, and waits for the navigation it starts.</summary>
	static void Tap(SourceViewModel svm, string title)
	{
		TestApp.OnUI(() => SourceNavigatorContentView.EntryTapped(svm.Items.First(e => e.Title == title)));
		// Waiting until the source is no longer busy keeps the next assertion from reading the
		// items from before the tap.
		TestApp.WaitFor(() => !svm.IsBusy);
	}

	static string[] Titles(SourceViewModel svm) => svm.Items.Select(e => e.Title).ToArray();

	[Fact]
	public void AnOpdsSourceBehindDigestBrowsesPagesAndDownloadsTwoBooksAndOpensOne()
	{
		// One entry per page makes the feed paginate, so rel links appear as entries titled by
		// their rel. The page size goes back to 25 in finally.
		Server.PageSize = 1;
		try
		{
			var svm = AddAndShowSource("OpdsCatalog", Server.BaseUrl + "digest/", Server.Password);
			Assert.Equal(new[] { "Loose", "[REL: next]" }, Titles(svm));
			Tap(svm, "[REL: next]");
			Assert.Equal(new[] { "Shelf", "[REL: previous]", "[REL: next]" }, Titles(svm));
			Tap(svm, "Shelf");
			Assert.Equal("Shelf", svm.CurrentEntryLabel);
			Assert.Equal(new[] { "First Book", "[REL: next]" }, Titles(svm));
			Tap(svm, "[REL: next]");
			Assert.Equal(new[] { "Second Book", "[REL: previous]" }, Titles(svm));
			var second = (OPDSEntry)svm.Items[0];
			// The wait shows that the entry's thumbnail ends up in the URI cache.
			TestApp.WaitFor(() => URICache.GetLocalFile(second.thumbnailHref) != null);
			Tap(svm, "[REL: previous]");
			Assert.Equal(new[] { "First Book", "[REL: next]" }, Titles(svm));

			svm.IsInMultiSelectMode = true;
			// In multi-select mode this tap selects the entry instead of opening it.
			// DownloadSelected then adds it to the library under the source's name and downloads
			// it.
			Tap(svm, "First Book");
			TestApp.OnUI(SourceNavigatorContentView.DownloadSelected);
			var first = TestApp.VM.LibraryList.Single(b => b.BookURI.EndsWith("/digest/Shelf/one.epub"));
			TestApp.WaitFor(() => first.LocalFileName != "");
			Assert.Equal(("First Book", "Ann One", svm.SourceName), (first.BookTitle, first.Author, first.Source));
			Tap(svm, "[REL: next]");
			Tap(svm, "Second Book");
			// Tapping Second Book opens it, and the loaded book's id is the entry's href.
			TestApp.WaitFor(() => FredaModel.Book?.loadedBookId == second.href);
			Assert.Equal("Second Book", FredaModel.Book.title);
			Assert.Contains("bookcache", TestApp.VM.LibraryList.Single(b => b.BookURI == second.href).LocalFileName);
			TestApp.OnUI(() => svm.NavigateCommand.Execute("back"));
			TestApp.WaitFor(() => !svm.IsBusy);
			// Going back lists the first page again, where the book downloaded earlier is marked
			// as downloaded.
			Assert.True(svm.Items.OfType<OPDSEntry>().Single(e => e.title == "First Book").IsDownloaded);
		}
		finally
		{
			Server.PageSize = 25;
		}
	}

	[Fact]
	public void AnOpdsEntryWithNoTitleOfItsOwnTakesItsLinksTitleNotThePreviousEntrys()
	{
		// A feed for this test alone: the second entry has no title element, only a title
		// attribute on its acquisition link. It must be listed as Beta, not under Alpha carried
		// over from the first entry.
		Server.Routes["feed"] = (ctx, rest) => ctx.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes("<feed xmlns=\"http://www.w3.org/2005/Atom\"><title>Feed</title>" +
			"<entry><title>Alpha</title><link type=\"application/epub+zip\" rel=\"http://opds-spec.org/acquisition\" href=\"/Shelf/one.epub\"/></entry>" +
			"<entry><link type=\"application/epub+zip\" rel=\"http://opds-spec.org/acquisition\" href=\"/Shelf/two.epub\" title=\"Beta\"/></entry></feed>"));
		var svm = AddAndShowSource("OpdsCatalog", Server.BaseUrl + "feed/titles.xml", Server.Password);
		Assert.Equal(new[] { "Alpha", "Beta" }, Titles(svm));
	}

	[Fact]
	public void ACalibreSourceBehindBasicReportsAWrongPasswordAndBrowsesWithTheRightOne()
	{
		// A wrong password leaves the list empty, with a status message naming the source.
		var svm = AddAndShowSource("Calibre", Server.BaseUrl + "basic", "wrong");
		Assert.Empty(svm.Items);
		Assert.Contains(svm.SourceName, svm.StatusMessage);
		TestApp.OnUI(() => TestApp.VM.EditSourceCommand.Execute(new List<object> { svm.SourceName, "password", Server.Password }));
		TestApp.OnUI(() => svm.NavigateCommand.Execute("refresh"));
		TestApp.WaitFor(() => !svm.IsBusy);
		Assert.Equal("", svm.StatusMessage);
		// After the password is corrected, refresh clears the message and lists the two folders
		// and the book at the root.
		Assert.Equal(new[] { "Loose", "Shelf", "Big Book" }, Titles(svm));
	}

	[Fact]
	public void ABookFilePickedFromAFolderSourceLandsInTheLibraryWithItsMetadataAndOpens()
	{
		string folder = Directory.CreateTempSubdirectory("freda-pick").FullName;
		string file = Path.Combine(folder, "picked.epub");
		File.WriteAllBytes(file, Epub("Picked Book", "Pat Picker", ("cover.png", OpenBookTests.Png())));
		var vm = TestApp.VM;
		var svm = vm.SourcesList.First(s => s.IsFolderBookSource);
		// The folder source is pointed at a temporary folder and opened. When open is pressed, the
		// picker returns FileToPick, which is cleared in finally.
		TestApp.OnUI(() => vm.EditSourceCommand.Execute(new List<object> { svm.SourceName, "folder", folder }));
		TestApp.OnUI(() => vm.OpenSourceCommand.Execute(svm.SourceName));
		DeviceHost.FileToPick = file;
		try
		{
			TestApp.Press(FredaView.GetMenuText("open"));
			TestApp.WaitFor(() => vm.LibraryList.Any(b => b.BookURI.EndsWith(file) && b.Author == "Pat Picker"));
		}
		finally
		{
			DeviceHost.FileToPick = null;
		}
		Assert.Null(FredaView.GetTopPopup(null));
		var bvm = vm.LibraryList.Single(b => b.BookURI.EndsWith(file));
		Assert.Equal(("Picked Book", svm.SourceName), (bvm.BookTitle, bvm.Source));
		Assert.Equal(OpenBookTests.Png(), File.ReadAllBytes(bvm.CoverImageString));
		TestApp.OnUI(() => vm.OpenBookCommand.Execute(bvm.BookId));
		TestApp.WaitFor(() => FredaModel.Book?.loadedBookId == bvm.BookId);
		// The book was opened from its own file, which must still exist afterwards.
		Assert.True(File.Exists(file));
	}
}
