/*
 * Builds small books of each supported kind in memory (EPUB, HTML, plain text, FB2, PDF and SVG
 * inside an EPUB), opens them through TestApp.Open and checks what the loader made of them. The
 * checks cover metadata, contents entries, word rows read back from the word cache with their
 * styles, links and labels, and images written out as files. Words reads every row of a chapter's
 * cache file, and Text joins the non-image words into one sentence so assertions can compare plain
 * strings. The last two tests check that a broken file shows a failure popup and leaves the
 * current book, the library order and the journal untouched.
 */
using System.Text;
using Freda_Maui.Model;
using Freda_Maui.ViewModel;
using SkiaSharp;

namespace Freda_Maui.Tests;

/// <summary>Opens a book of each kind through OpenBookCommand and checks what the chapters were made into.</summary>
public class OpenBookTests
{
	static List<WordRow> Words(FredaBook b, int ch)
	{
		// Reads every row of the chapter's cache file in order, images and paragraph breaks
		// included.
		var f = WordCache.GetCacheFile(b.loadedBookId, ch);
		return Enumerable.Range(0, f.NumWordRows()).Select(f.GetWordRow).ToList();
	}

	/// <summary>
	/// Image rows are dropped before numbering, so i counts words only; a word with noSpaceBefore
	/// joins the one before it, so "more" and "." read "more.".
	/// </summary>
	static string Text(FredaBook b, int ch) => string.Concat(Words(b, ch).Where(w => !w.isImage).Select((w, i) => (i > 0 && !w.noSpaceBefore ? " " : "") + w.s));

	/// <summary>
	/// A 4 by 4 solid red PNG, small enough to embed in any test book.
	/// </summary>
	internal static byte[] Png()
	{
		using var bmp = new SKBitmap(4, 4);
		bmp.Erase(SKColors.Red);
		return bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
	}

	/// <summary>
	/// Chapter template: {0} is the title and {1} the body, and every chapter links style.css so
	/// its rules reach the words.
	/// </summary>
	const string Xhtml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>{0}</title><link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\"/></head><body>{1}</body></html>";

	[Fact]
	public void EpubGivesWordsLabelsSectionsTocAndMetadataAndIsReadFromTheCacheWhenReopened()
	{
		byte[] epub = TestApp.Zip(("mimetype", "application/epub+zip"),
			("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"OEBPS/content.opf\"/></rootfiles></container>"),
			("OEBPS/content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><metadata><dc:title>Test Book</dc:title><dc:creator>Ann Author</dc:creator><dc:language>fr</dc:language><meta name=\"cover\" content=\"im\"/></metadata>" +
				"<manifest><item id=\"im\" href=\"img.png\" media-type=\"image/png\"/><item id=\"c1\" href=\"ch1.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"c2\" href=\"ch2.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/></manifest>" +
				"<spine toc=\"ncx\"><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>"),
			("OEBPS/toc.ncx", "<ncx><navMap><navPoint id=\"n1\" playOrder=\"1\"><navLabel><text>One</text></navLabel><content src=\"ch1.xhtml\"/></navPoint><navPoint id=\"n2\" playOrder=\"2\"><navLabel><text>Two</text></navLabel><content src=\"ch2.xhtml#s2\"/></navPoint></navMap></ncx>"),
			("OEBPS/style.css", ".big { font-weight: bold } p.note { font-style: italic } h1 + p { margin-top: 2em }"),
			("OEBPS/img.png", Png()),
			("OEBPS/ch1.xhtml", string.Format(Xhtml, "One", "<h1>Chapter One</h1><p class=\"big\">Hello <a href=\"ch2.xhtml#s2\">there</a> &amp; more.</p><section><h2>Part A</h2><p class=\"note\" id=\"n\">Quiet words</p></section><p><img src=\"img.png\" alt=\"red\"/></p>")),
			("OEBPS/ch2.xhtml", string.Format(Xhtml, "Two", "<p>Before<img src=\"missing.png\"/></p><p id=\"s2\">Second chapter text</p>")));
		TestApp.Open("book.epub", epub);
		var b = FredaModel.Book;
		Assert.Equal(("Test Book", "Ann Author", "fr"), (b.title, b.author, b.language));
		Assert.Equal(new[] { "One", "Two" }, b.toc.entries.Select(e => e.text));
		// The contents href is resolved against the OPF folder and keeps its fragment.
		Assert.Equal("OEBPS/ch2.xhtml#s2", b.toc.entries[1].href);
		// Each chapter must be at least loaded; pagination may still be under way.
		Assert.All(b.chapters, c => Assert.Contains(c.renderResult.renderProgress, new[] { RenderResult.RenderProgress.Loaded, RenderResult.RenderProgress.Paginating, RenderResult.RenderProgress.Paginated }));
		var w = Words(b, 0);
		// Heading, paragraph, link text and section flatten into one word stream; &amp; becomes &
		// and the image row is left out by Text.
		Assert.Equal("Chapter One Hello there & more. Part A Quiet words", Text(b, 0));
		Assert.True(w.First(x => x.s.StartsWith("Hel")).bold);
		Assert.True(w.First(x => x.s == "Quiet").italic);
		// A link's href is stored on its word, resolved to the path inside the book.
		Assert.Equal("OEBPS/ch2.xhtml#s2", w.First(x => x.s == "there").a);
		// Paragraph breaks are image rows named parabreak, so they are excluded to find the one
		// real image, whose alt text is kept in a.
		var img = w.Single(x => x.isImage && x.s != "parabreak");
		Assert.True(File.Exists(img.s) && img.a == "red");
		Assert.Equal("One", b.chapters[0].tableOfSections.chapterLabel);
		// Walks the element tree depth first, each element before its children.
		IEnumerable<EpubElement> All(EpubElement e) => e.children.SelectMany(All).Prepend(e);
		var big = All(b.chapters[0].renderResult.loadedRootEpubElement).Single(e => e.className == "big");
		// The "h1 + p" rule supplies margin-top and the class rule supplies bold, both on the same
		// paragraph.
		Assert.Equal(("2em", "bold"), (big.GetAttributeStringByName("margin-top"), big.GetAttributeStringByName("font-weight")));
		Assert.Equal("Part A", b.chapters[0].tableOfSections.sections.Single().label);
		// A missing image becomes placeholder text instead of failing the chapter.
		Assert.Contains("Image cannot be rendered.", Text(b, 1));
		// The label s2 points at the word index of "Second", the first word of its paragraph.
		Assert.Equal(Words(b, 1).FindIndex(x => x.s == "Second"), WordCache.GetCacheFile(b.loadedBookId, 1).GetLabelRowForId("s2").word);
		// The chapter 0 index file in the book's temp folder; its write time shows whether
		// reopening rebuilt the cache.
		string indexFile = Directory.GetFiles(App.BookTempFolder(b.loadedBookId), "WdCh5_*_0_I.dat").Single();
		var written = File.GetLastWriteTimeUtc(indexFile);
		// The short pause makes sure a rewrite would show a different write time.
		Thread.Sleep(50);
		FredaModel.CloseBook();
		TestApp.Open("book.epub", epub);
		var again = FredaModel.Book;
		Assert.Equal(written, File.GetLastWriteTimeUtc(indexFile));
		Assert.Equal("Chapter One Hello there & more. Part A Quiet words", Text(again, 0));
		// Even when read from the cache, the element tree and the sections are restored.
		Assert.NotNull(again.chapters[0].renderResult.loadedRootEpubElement);
		Assert.Equal("Part A", again.chapters[0].tableOfSections.sections.Single().label);
	}

	[Fact]
	public void HtmlIsOneChapterWithItsTitleAndLabels()
	{
		TestApp.Open("page.html", Encoding.UTF8.GetBytes("<html><head><title>Page &amp; Title</title></head><body style=\"page-break-after: always\"><p id=\"top\">Plain <i>html</i> text</p></body></html>"));
		var b = FredaModel.Book;
		Assert.Single(b.chapters);
		Assert.Equal("Plain html text", Text(b, 0));
		// Index 1 is "html", the word inside the i element.
		Assert.True(Words(b, 0)[1].italic);
		// The body's own style ends with it: its page break falls after the last word.
		Assert.True(Words(b, 0).Last().pageBreakAfter);
		Assert.Equal("Page & Title", b.chapters[0].tableOfSections.chapterLabel);
		// A label on the first paragraph points at word 0.
		Assert.Equal(0, WordCache.GetCacheFile(b.loadedBookId, 0).GetLabelRowForId("top").word);
	}

	[Fact]
	public void TxtParagraphsBecomeParagraphs()
	{
		// A single newline keeps lines in one paragraph and a blank line starts a new one; angle
		// brackets stay as text rather than markup.
		TestApp.Open("notes.txt", Encoding.UTF8.GetBytes("First para\nstill first.\n\nSecond <para>."));
		var b = FredaModel.Book;
		Assert.Equal("First para still first. Second <para>.", Text(b, 0));
		Assert.True(Words(b, 0).First(w => w.s == "Second").startOfPara);
	}

	[Fact]
	public void Fb2GivesMetadataStylesImagesAndToc()
	{
		// The image refers to the binary by #pic, and the binary holds the PNG in Base64.
		string fb2 = "<?xml version=\"1.0\" encoding=\"utf-8\"?><FictionBook xmlns=\"http://www.gribuser.ru/xml/fictionbook/2.0\" xmlns:l=\"http://www.w3.org/1999/xlink\"><description><title-info><author><first-name>Lev</first-name><last-name>Tolstoy</last-name></author><book-title>War</book-title><lang>ru</lang></title-info></description>" +
			"<body><section><title><p>Part One</p></title><p>Well, <emphasis>Prince</emphasis>.</p><image l:href=\"#pic\"/></section><section><title><p>Part Two</p></title><p>Peace.</p></section></body>" +
			"<binary id=\"pic\" content-type=\"image/png\">" + Convert.ToBase64String(Png()) + "</binary></FictionBook>";
		TestApp.Open("war.fb2", Encoding.UTF8.GetBytes(fb2));
		var b = FredaModel.Book;
		// The author is built from the first name followed by the last name.
		Assert.Equal(("War", "Lev Tolstoy", "ru"), (b.title, b.author, b.language));
		Assert.Equal(new[] { "Part One", "Part Two" }, b.toc.entries.Select(e => e.text));
		// Chapter 0 is the first section, its title becoming its first words.
		Assert.Equal("Part One Well, Prince.", Text(b, 0));
		Assert.True(Words(b, 0).First(w => w.s.StartsWith("Prince")).italic);
		Assert.Contains(Words(b, 0), w => w.isImage && File.Exists(w.s));
		Assert.Equal("Part One", b.chapters[0].tableOfSections.chapterLabel);
	}

	[Fact]
	public void PdfPagesBecomeImageChapters()
	{
		// Fills a 50 by 50 rectangle at 10,10 in blue (0 0 1 rg) on a 200 by 100 page.
		string content = "0 0 1 rg 10 10 50 50 re f";
		// Both pages share the one content stream, and Length is taken from the content string so
		// the stream's extent is right.
		string pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 5 0 R]/Count 2>>endobj\n" +
			"3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]/Contents 4 0 R>>endobj\n5 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]/Contents 4 0 R>>endobj\n" +
			$"4 0 obj<</Length {content.Length}>>stream\n{content}\nendstream endobj\ntrailer<</Root 1 0 R/Size 6>>\n%%EOF\n";
		TestApp.Open("doc.pdf", Encoding.ASCII.GetBytes(pdf));
		var b = FredaModel.Book;
		Assert.Equal(2, b.chapters.Count);
		var page = Words(b, 1).Single(w => w.isImage);
		using var bmp = SKBitmap.Decode(page.s);
		// "trimpdfmargins" is on by default: the white margins round the 50 x 50 square are cut off.
		Assert.InRange(bmp.Width, 45, 55);
		Assert.InRange(bmp.Height, 45, 55);
		// The centre of the trimmed image falls inside the square.
		Assert.Equal(SKColors.Blue, bmp.GetPixel(bmp.Width / 2, bmp.Height / 2));
	}

	[Fact]
	public void SvgImageAndInlineSvgAreDrawnAsJpegsWithTheImagesTheyName()
	{
		// A blue 40 by 50 rectangle and a green circle centred at 70,25; SKColors.Lime is pure
		// green.
		const string shapes = "<rect width=\"40\" height=\"50\" fill=\"#00f\"/><circle cx=\"70\" cy=\"25\" r=\"20\" fill=\"#0f0\"/>";
		// The same shapes appear once through an img of an SVG file, which also places red.png in
		// its bottom-right corner, and once as inline SVG without that image.
		TestApp.Open("svg.epub", TestApp.Zip(("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"OEBPS/content.opf\"/></rootfiles></container>"),
			("OEBPS/content.opf", "<package><manifest><item id=\"c\" href=\"c.xhtml\"/></manifest><spine><itemref idref=\"c\"/></spine></package>"),
			("OEBPS/c.xhtml", string.Format(Xhtml, "S", "<p><img src=\"img/x.svg\"/></p><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"50\">" + shapes + "</svg>")),
			("OEBPS/img/x.svg", "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"100\" height=\"50\">" + shapes + "<image x=\"90\" y=\"40\" width=\"10\" height=\"10\" xlink:href=\"red.png\"/></svg>"),
			("OEBPS/img/red.png", Png())));
		var b = FredaModel.Book;
		var bitmaps = Words(b, 0).Where(w => w.isImage).Select(w => SKBitmap.Decode(w.s)).ToList();
		Assert.Equal(2, bitmaps.Count);
		// The img comes first in the chapter, so its corner at 95,45 is red, while the inline
		// drawing shows the white background there.
		foreach (var (bmp, corner) in bitmaps.Zip(new[] { SKColors.Red, SKColors.White }))
		{
			Assert.Equal((100, 50), (bmp.Width, bmp.Height));
			foreach (var (x, y, c) in new[] { (20, 25, SKColors.Blue), (70, 25, SKColors.Lime), (95, 45, corner) })
				Assert.True(Math.Abs(bmp.GetPixel(x, y).Red - c.Red) + Math.Abs(bmp.GetPixel(x, y).Green - c.Green) + Math.Abs(bmp.GetPixel(x, y).Blue - c.Blue) < 60, $"{bmp.GetPixel(x, y)} at {x},{y}");
		}
	}

	[Fact]
	public void DamagedEpubShowsTheFailurePopup()
	{
		Freda_Maui.View.FredaPopupBox? Popup() => TestApp.OnUI(() => Freda_Maui.View.FredaView.GetTopPopup(null) as Freda_Maui.View.FredaPopupBox);
		// container.xml is cut short, and the wait condition is a popup appearing instead of the
		// book opening.
		TestApp.Open("broken.epub", TestApp.Zip(("mimetype", "application/epub+zip"), ("META-INF/container.xml", "<container><rootfiles>")), () => Popup() != null);
		Assert.Null(FredaModel.Book);
		var popup = Popup()!;
		Assert.Contains(TestApp.OnUI(() => TestApp.InTopPopup<Label>()), l => l.Text == "The book broken.epub could not be opened.");
		TestApp.OnUI(() => popup.Dismiss());
	}

	[Fact]
	public void AFailedOpenLeavesTheCurrentBookItsTicksAndTheBookToReopen()
	{
		var vm = TestApp.VM;
		TestApp.Open("current.txt", Encoding.UTF8.GetBytes("Still reading this."));
		// Records a reading position for the current book before the failed open.
		TestApp.OnUI(() => vm.ReaderPageChangePositionCommand.Execute(Tuple.Create("test:current.txt", 0, 1)));
		var current = vm.CurrentBook;
		TestApp.Open("damaged.epub", TestApp.Zip(("mimetype", "application/epub+zip")), () => Freda_Maui.View.FredaView.GetTopPopup(null) != null);
		TestApp.OnUI(() => (Freda_Maui.View.FredaView.GetTopPopup(null) as Freda_Maui.View.FredaPopupBox)!.Dismiss());
		// The current book is unchanged, the failed book is listed with older ticks than the
		// current one, it is not journalled, and the stored current book id stays.
		Assert.Equal(("test:current.txt", "test:current.txt"), (current.BookId, vm.CurrentBook.BookId));
		Assert.True(vm.LibraryList.Single(b => b.BookId == "test:damaged.epub").LastOpenedTicks < current.LastOpenedTicks);
		Assert.DoesNotContain(MainViewModel.ReadJournal(), e => e.args[0] == "test:damaged.epub");
		Assert.Equal("test:current.txt", StorageHelper.GetSetting("CurrentBookId", ""));
	}
}
