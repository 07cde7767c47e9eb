using System.IO.Compression;
using System.Text;
using Freda_Maui.Model;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Tests;

/// <summary>The reader page as OpenBookCommand shows it: turning pages, going to places, coming back.</summary>
public class ReaderTests
{
	const string Id = "test:reader.epub";

	static byte[] Epub()
	{
		string Ch(string body) => "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body>" + body + "</body></html>";
		var ms = new MemoryStream();
		using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
			foreach (var (n, c) in new[] {
				("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"content.opf\"/></rootfiles></container>"),
				("content.opf", "<package><metadata/><manifest><item id=\"a\" href=\"a.xhtml\"/><item id=\"b\" href=\"b.xhtml\"/><item id=\"c\" href=\"c.xhtml\"/><item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/></manifest><spine toc=\"ncx\"><itemref idref=\"a\"/><itemref idref=\"b\"/><itemref idref=\"c\"/></spine></package>"),
				("toc.ncx", "<ncx><navMap><navPoint><navLabel><text>A</text></navLabel><content src=\"a.xhtml\"/></navPoint><navPoint><navLabel><text>C</text></navLabel><content src=\"c.xhtml#x\"/></navPoint></navMap></ncx>"),
				("a.xhtml", Ch("<p>One two</p>")), ("b.xhtml", Ch("<p>Three <b>four</b></p><section><h2>S</h2><p>five six</p></section>")), ("c.xhtml", Ch("<p>seven</p><p id=\"x\">eight nine</p>")) })
				using (var s = z.CreateEntry(n).Open()) s.Write(Encoding.UTF8.GetBytes(c));
		return ms.ToArray();
	}

	/// <summary>Opens the book at its start (or where it was left) and waits for the reader to paint.</summary>
	internal static BookReaderPage Open(bool atStart = true)
	{
		var vm = TestApp.VM;
		string path = Path.Combine(App.CachedBookFilesFolder, "reader.epub");
		File.WriteAllBytes(path, Epub());
		TestApp.OnUI(() =>
		{
			if (!vm.LibraryList.Any(b => b.BookId == Id))
				vm.AddBook(new BookViewModel { BookId = Id, BookTitle = "Reader" }, new List<object> { "LocalFileName", path, "FileExt", ".epub" }, false);
			if (atStart) vm.ReaderPageChangePositionCommand.Execute(new Tuple<string, int, int>(Id, 0, 0));
		});
		TestApp.WaitFor(() => true);
		BookReaderPage.Static = null;
		TestApp.OnUI(() => vm.OpenBookCommand.Execute(Id));
		TestApp.WaitFor(() => BookReaderPage.Static?.canvasView.LastFrame != null && FredaModel.Book?.loadedBookId == Id);
		return BookReaderPage.Static;
	}

	static WordRef Pos => BookReaderPage.CurrentRenderPosition;

	/// <summary>Waits until the position is the one given (or stays put for a second when it does not change).</summary>
	static void Expect(int c, int w)
	{
		try { TestApp.WaitFor(() => Pos.c == c && Pos.w == w, 5); } catch (TimeoutException) { }
		Assert.Equal($"{c}:{w}", Pos.ToString());
	}

	[Fact]
	public void OpenBookShowsTheReaderPaintingAtThePosition()
	{
		var page = Open();
		Assert.Same(page, Shell.Current.CurrentPage);
		Assert.Equal(Id, BookReaderPage.BookId);
		Assert.True(page.canvasView.Width > 0);
		Expect(0, 0);
	}
}
