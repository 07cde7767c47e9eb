/*
 * Builds a two-chapter EPUB with a heading, fifteen long paragraphs, a blue image and a link,
 * opens it, and checks pagination and drawing at the reader's canvas. The first test walks chapter
 * one's page tables and page navigation. It then shows that a larger font gives more pages and a
 * wider window fewer, waiting after each change until every chapter is paginated again, and
 * finally restores font and window. The second test draws page one onto a SkiaSharp surface, saves
 * it as a PNG in the temp folder, and checks fonts, hyphenation, justification, a highlight, the
 * image and the page number by reading pixels back.
 */
using Freda_Maui.Model;
using Freda_Maui.Stubs.Host;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;
using SkiaSharp;

namespace Freda_Maui.Tests;

/// <summary>Paginates an EPUB at the reader's canvas (a phone size, 412 x 915 at density 2.75) and draws its pages.</summary>
public class LayoutTests
{
	static int W => BookReaderPage.SkiaSharpScreenWidth;
	static int H => BookReaderPage.SkiaSharpScreenHeight;

	static FredaBook OpenPaginated()
	{
		string[] vocabulary = "the reader turned another page of understanding while rain kept falling across quiet gardens and remarkable buildings near the river".Split(' ');
		// The vocabulary has 20 words and 7 shares no factor with 20, so (i * 7 + n * 3) % 20
		// visits every word once in each run of 20. Each 60-word paragraph therefore uses every
		// word three times, starting at a point that shifts with n; for n = 0 and i = 1 the index
		// is 7.
		string Para(int n) => "<p>" + string.Join(" ", Enumerable.Range(0, 60).Select(i => vocabulary[(i * 7 + n * 3) % vocabulary.Length])) + ".</p>";
		// The bitmap is solid blue, which is the colour the drawing test expects at the image's
		// centre.
		using var bmp = new SKBitmap(300, 120);
		bmp.Erase(SKColors.Blue);
		string page = "<html><body><h1>Chapter One</h1>" + Para(0) + "<p><img src=\"pic.png\"/></p>" + string.Concat(Enumerable.Range(1, 14).Select(Para)) + "<p>See <a href=\"c2.xhtml\">the end</a>.</p></body></html>";
		TestApp.Open("layout.epub", TestApp.Zip(("mimetype", "application/epub+zip"),
			("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"content.opf\"/></rootfiles></container>"),
			("content.opf", "<package><metadata><dc:language xmlns:dc=\"http://purl.org/dc/elements/1.1/\">en-US</dc:language></metadata><manifest><item id=\"a\" href=\"c1.xhtml\"/><item id=\"b\" href=\"c2.xhtml\"/></manifest><spine><itemref idref=\"a\"/><itemref idref=\"b\"/></spine></package>"),
			("pic.png", bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray()), ("c1.xhtml", page), ("c2.xhtml", "<html><body><p>The end.</p></body></html>")));
		return FredaModel.Book;
	}

	/// <summary>
	/// Polls until no chapter of the loaded book still needs paginating. It is used after each font
	/// or window change.
	/// </summary>
	static void WaitPaginated(FredaBook b) => TestApp.WaitFor(() => Enumerable.Range(0, b.chapters.Count).All(c => !BookLoader.ChapterNeedsPaginating(b.loadedBookId, c)));

	[Fact]
	public void PagesFollowOnWordByWordAndALargerFontMakesMorePages()
	{
		var b = OpenPaginated();
		var vm = TestApp.VM;
		string id = b.loadedBookId;
		var rr = b.chapters[0].renderResult;
		int pages = vm.NumPagesInBook(id);
		// wordNumberForPage holds the first word number of each page in chapter one. The book has
		// one page more than that: chapter two's short text.
		Assert.True(rr.wordNumberForPage.Length > 2 && pages == rr.wordNumberForPage.Length + 1);
		for (int p = 0; p + 1 < rr.wordNumberForPage.Length; p++)
		{
			int last = Array.LastIndexOf(rr.pageNumberForWord, p);
			// The word after the last word mapped to page p must be the first word of page p + 1,
			// so no word is skipped or repeated between pages.
			Assert.Equal(last + 1, rr.wordNumberForPage[p + 1]);
			Assert.Equal(new WordRef(0, last + 1), vm.NextPage(id, new WordRef(0, rr.wordNumberForPage[p])));
			// PageNumberForWord counts from 1, so the first word of the page with index p + 1 is
			// on page p + 2.
			Assert.Equal(p + 2, vm.PageNumberForWord(id, new WordRef(0, last + 1)));
		}
		// Moving to the next page from the chapter's last word crosses into chapter two at word 0.
		Assert.Equal(new WordRef(1, 0), vm.NextPage(id, new WordRef(0, rr.pageNumberForWord.Length - 1)));
		TestApp.OnUI(() => vm.ApplySettingCommand.Execute(Tuple.Create<string, object>("fontsize", 26)));
		WaitPaginated(b);
		int bigger = vm.NumPagesInBook(id);
		TestApp.OnUI(() => vm.ApplySettingCommand.Execute(Tuple.Create<string, object>("fontsize", 18)));
		WaitPaginated(b);
		// The count at 26 is compared with the one taken at 18 before the change. The font is set
		// back to 18 first, so the check leaves the setting as it found it.
		Assert.True(bigger > pages, $"{bigger} pages at 26, {pages} at 18");
		// A wider window paginates anew at its canvas: fewer pages.
		DeviceHost.ShowApp(TestApp.App, 600, 915);
		try
		{
			// The pagination key starts with the canvas width, so it shows when chapter one has
			// been paginated again at 600.
			TestApp.WaitFor(() => b.chapters[0].renderResult.paginationKey?.StartsWith("600|") == true && !BookLoader.ChapterNeedsPaginating(id, 0));
			Assert.True(vm.NumPagesInBook(id) < pages);
		}
		finally
		{
			DeviceHost.ShowApp(TestApp.App, 412, 915);
			TestApp.WaitFor(() => b.chapters[0].renderResult.paginationKey?.StartsWith("412|") == true);
			WaitPaginated(b);
		}
	}

	[Fact]
	public void APageIsDrawnJustifiedWithItsImageHighlightAndPageNumber()
	{
		var b = OpenPaginated();
		var vm = TestApp.VM;
		string id = b.loadedBookId;
		// Words from the first page's single column. The first two are the heading, so only the
		// rest are checked for the body font at 18.
		var words = b.chapters[0].renderResult.pageRenderItems[0].columns.Single().words;
		Assert.All(words.Skip(2), w => Assert.Equal(("Noto Serif", 18f), (w.fontDetails.Item1, w.fontDetails.Item2)));
		Assert.Equal("Noto Serif", Model.FontManager.GetTypefaceForFontName("Noto Serif", null, null, id).FamilyName);
		// A word drawn as a lone hyphen shows that some word was broken across lines.
		Assert.Contains(words, w => w.textToRender == "-");
		Assert.Equal(new[] { "under", "stand", "ing" }, HyphenationRules.BreakAtHyphenationPoints("understanding", "en-US"));
		int hlWord = words.First(w => w.textToRender == "reader").wordNumber;
		// The highlight starts at the word reader. Its drawn colour is checked below against
		// colour number 2.
		TestApp.OnUI(() => vm.SetHighlightCommand.Execute(new Highlight(new WordRef(0, hlWord), 1, 2, vm.NumWordsinChapter(id, 0), "", 6)));
		using var surface = SKSurface.Create(new SKImageInfo(W, H));
		surface.Canvas.Clear(SKColors.White);
		// RenderPage fills these lists by ref. The checks below use hls, images and locations.
		List<WordDetails>? bms = new(), hls = new(), hrefs = new(), found = new(), images = new();
		List<SKRect>? locations = new();
		List<WordRef>? refs = new();
		// 16 * 2.75 = 44 pixels is passed here, and the justification check expects that same
		// distance between the right edge and the line ends.
		Assert.True(b.RenderPage(id, new WordRef(0, 0), surface, false, SKColors.White, SKColors.Black, SKColors.Blue, SKColors.Yellow, SKColors.Gray, true, false, false, false,
			"Noto Serif", 16 * 2.75f, 18, Setting.PageNumberStyle.Page, true, false, W, H, 1, 1, vm.NumPagesInBook(id), ref bms, ref hls, ref hrefs, ref found, ref images, ref locations, ref refs));
		using var png = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);
		// The page is written to the temp folder so it can be looked at, then decoded again to
		// read its pixels.
		File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "freda-layout-page1.png"), png.ToArray());
		using var shot = SKBitmap.Decode(png.ToArray());
		// True when any pixel inside the rectangle meets the condition.
		bool Any(SKRectI r, Func<SKColor, bool> f) => Enumerable.Range(r.Left, r.Width).Any(x => Enumerable.Range(r.Top, r.Height).Any(y => f(shot.GetPixel(x, y))));
		// Full lines end at the right margin: justified.
		var lines = locations.GroupBy(r => r.Top).OrderBy(g => g.Key).Select(g => g.Max(r => r.Right)).ToList();
		// Word rectangles are grouped by their top edge into lines. More than ten lines must end
		// within 3 pixels of W - 44.
		Assert.True(lines.Count(x => Math.Abs(x - (W - 16 * 2.75f)) < 3) > 10);
		// The box of the fourth word must contain dark pixels, since text is drawn in black.
		Assert.True(Any(SKRectI.Round(locations[3]), c => c.Red < 80 && c.Green < 80 && c.Blue < 80));
		var hl = Bookmark.SKColourForColourNumber(2);
		// The highlight must appear at half strength over white: each channel is expected at the
		// midpoint of 255 and the colour's channel, within 4. For a channel of 0 that is 127.
		Assert.True(Any(SKRectI.Round(SKRect.Create(hls.Single().x1, hls.Single().y1, hls.Single().x2 - hls.Single().x1, hls.Single().y2 - hls.Single().y1)),
			c => Math.Abs(c.Red - (255 + hl.Red) / 2) < 4 && Math.Abs(c.Green - (255 + hl.Green) / 2) < 4 && Math.Abs(c.Blue - (255 + hl.Blue) / 2) < 4));
		var img = images.Single();
		// The centre of the image rectangle must show the bitmap's blue.
		Assert.Equal(SKColors.Blue, shot.GetPixel((int)((img.x1 + img.x2) / 2), (int)((img.y1 + img.y2) / 2)));
		// The page number must put pixels with red below 80 into the middle third of the width,
		// between 140 and 40 pixels above the bottom.
		Assert.True(Any(new SKRectI(W / 3, H - 140, 2 * W / 3, H - 40), c => c.Red < 80));
	}
}
