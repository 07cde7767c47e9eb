/*
 * Opens the three-chapter reader book and drives the reader page with keys, the wheel, taps,
 * swipes and commands, checking CurrentRenderPosition through Expect, which compares it as
 * chapter:word. Frames are compared by sampling every 16th pixel in each direction, and Settled
 * waits until two samples taken 200 ms apart match. Settled is used after each setting change
 * because the page is drawn anew then. Settings that a test changes are restored in finally
 * blocks, because the tests share one app.
 */
using Freda_Maui.Model;
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;
using SkiaSharp;

namespace Freda_Maui.Tests;

/// <summary>The reader page as OpenBookCommand shows it: turning pages, going to places, coming back.</summary>
public class ReaderTests
{
	const string Id = "test:reader.epub";

	/// <summary>
	/// Per the page-turn tests, each chapter fits on one page, so one turn moves a whole chapter
	/// and positions read c:0; chapter b has a section headed "S", and c has a label x.
	/// </summary>
	internal static byte[] Epub() => Epub(Ch("<p>One two</p>"), Ch("<p>Three <b>four</b></p><section><h2>S</h2><p>five six</p></section>"), Ch("<p>seven</p><p id=\"x\">eight nine</p>"));

	internal static string Ch(string body) => "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body>" + body + "</body></html>";

	/// <summary>An EPUB of three chapters a.xhtml, b.xhtml and c.xhtml, with a contents entry for a and for c#x.</summary>
	internal static byte[] Epub(string a, string b, string c) => TestApp.Zip(
		("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"content.opf\"/></rootfiles></container>"),
		("content.opf", "<package><metadata/><manifest><item id=\"a\" href=\"a.xhtml\"/><item id=\"b\" href=\"b.xhtml\"/><item id=\"c\" href=\"c.xhtml\"/><item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/></manifest><spine toc=\"ncx\"><itemref idref=\"a\"/><itemref idref=\"b\"/><itemref idref=\"c\"/></spine></package>"),
		("toc.ncx", "<ncx><navMap><navPoint><navLabel><text>A</text></navLabel><content src=\"a.xhtml\"/></navPoint><navPoint><navLabel><text>C</text></navLabel><content src=\"c.xhtml#x\"/></navPoint></navMap></ncx>"),
		("a.xhtml", a), ("b.xhtml", b), ("c.xhtml", c));

	static int Opened(string id = Id) => TestApp.Opened(id);

	static WordRef Pos => BookReaderPage.CurrentRenderPosition;

	/// <summary>Waits until the position is the one given (or stays put for a second when it does not change).</summary>
	internal static void Expect(int c, int w)
	{
		// The timeout is caught so that the assertion below reports the actual position as c:w.
		try { TestApp.WaitFor(() => Pos.c == c && Pos.w == w, 5); } catch (TimeoutException) { }
		Assert.Equal($"{c}:{w}", Pos.ToString());
	}

	[Fact]
	public void OpenBookShowsTheReaderPaintingAtThePosition()
	{
		var page = TestApp.Open();
		Assert.Same(page, Shell.Current.CurrentPage);
		Assert.Equal(Id, BookReaderPage.BookId);
		Assert.True(page.canvasView.Width > 0);
		Expect(0, 0);
	}

	static void OnPage(Action<BookReaderPage> a) => TestApp.OnUI(() => a(BookReaderPage.Static));

	[Fact]
	public void KeyWheelAndTapTurnPagesAndTheLastPageStays()
	{
		var vm = TestApp.VM;
		var page = TestApp.Open();
		// Key 39 turns forward, wheel value 1 turns back, a tap five sixths across turns forward,
		// and key 32 turns forward.
		OnPage(p => p.canvasGrid.RaiseKeyDown(39));
		Expect(1, 0);
		// The page reached agrees with the view model's NextPage from the start.
		Assert.Equal(vm.NextPage(Id, new WordRef(0, 0)), Pos);
		OnPage(p => p.canvasGrid.RaiseMouseWheel(1));
		Expect(0, 0);
		OnPage(p => p.canvasGrid.RaiseTap(new Point(p.canvasGrid.Width * 5 / 6, p.canvasGrid.Height / 2)));
		Expect(1, 0);
		OnPage(p => p.canvasGrid.RaiseKeyDown(32));
		Expect(2, 0);
		OnPage(p => p.canvasGrid.RaiseKeyDown(34));
		// Key 34 on the last page must leave it in place; the pause lets any turn finish before
		// the check.
		Thread.Sleep(500);
		Expect(2, 0);
	}

	[Fact]
	public void SwipesTurnPagesOrSelectAsTheSwipeActionAndTouchSensitivitySay()
	{
		var page = TestApp.Open();
		// Swipes start at 30,28, on the first word.
		void Swipe(double dx, double dy) => OnPage(p => Freda_Maui.Stubs.Host.Touch.Swipe(p.canvasGrid, new Point(30, 28), dx, dy));
		// A changed setting draws the page anew, which a page turn meanwhile does not survive.
		void Set(string name, object value) { DeviceTests.Apply(name, value); Settled(page); }
		try
		{
			Set("swipeaction", "Select");
			Set("touchsensitivity", 1);
			// In Select mode a 45-unit swipe across the first line selects its words.
			Swipe(45, 0);
			Assert.Equal("One two", MarksTests.Selected);
			Set("swipeaction", "ChangePage");
			Swipe(-200, 0);
			Expect(1, 0);
			Swipe(200, 0);
			Expect(0, 0);
			// A swipe shorter than the touch sensitivity's 10 25ths of the width does nothing, as a sideways one does when only up and down turn.
			Set("touchsensitivity", 10);
			Swipe(-100, 0);
			Swipe(-200, 0);
			Expect(1, 0);
			Set("swipeaction", "ChangePageUpDownOnly");
			// Sideways swipes are ignored in this mode, and the upward swipe turns forward to 2:0.
			Swipe(-200, 0);
			Swipe(0, -300);
			Expect(2, 0);
		}
		finally
		{
			DeviceTests.Apply("swipeaction", "ChangePage");
			DeviceTests.Apply("touchsensitivity", 5);
		}
	}

	[Fact]
	public void GoToPageChapterSectionAndContentsEntry()
	{
		var vm = TestApp.VM;
		TestApp.Open();
		OnPage(p => p.ObeyCommandText("goto", null));
		TestApp.Press("Go to page");
		TestApp.OnUI(() => { var e = TestApp.InTopPopup<Entry>().Single(); e.Text = "3"; e.SendCompleted(); });
		// Page 3 is reached when the page number at the position is 3.
		TestApp.WaitFor(() => vm.PageNumberForWord(Id, Pos) == 3, 5);
		// The word before, if any, must be on an earlier page, so the position is the first word
		// of page 3.
		Assert.True(Pos.w == 0 || vm.PageNumberForWord(Id, new WordRef(Pos.c, Pos.w - 1)) < 3);
		OnPage(p => p.ObeyCommandText("goto", null));
		TestApp.Press("Go to chapter");
		TestApp.Press("S"); // the second chapter, named by its heading
		Expect(1, 0);
		OnPage(p => p.ObeyCommandText("goto", null));
		TestApp.Press("Go to section");
		TestApp.Press(" S"); // its first section, indented by its depth
		// The section's start is taken from the view model, so the test does not assume its word
		// index.
		var section = vm.GetChapterSections(1).sections[0].sectionStart;
		Expect(section.c, section.w);
		OnPage(p => p.ObeyCommandText("contents", null));
		TestApp.Press("C");
		// Contents entry C points to c.xhtml#x, so the position is the word that label x marks.
		Expect(2, WordCache.GetCacheFile(Id, 2).GetLabelRowForId("x").word);
		// back returns to where the position was before the contents jump.
		OnPage(p => p.ObeyCommandText("back", null));
		Expect(section.c, section.w);
		bool dismissed = false;
		OnPage(p => p.ObeyCommandText("goto", null));
		// Escape (27) must dismiss the goto popup, which the Dismissed event confirms.
		TestApp.OnUI(() => ((FredaPopupBox)FredaView.GetTopPopup(null)).Dismissed += (o, e) => dismissed = true);
		OnPage(p => p.canvasGrid.RaiseKeyDown(27));
		Assert.True(dismissed && FredaView.GetTopPopup(null) == null);
	}

	[Fact]
	public void TapOnALinkFollowsItAsksFirstOrLeavesTheTapToItsZone()
	{
		const string links = "test:links.epub";
		// Three link kinds: to another chapter with a fragment, to a web address, and to a
		// fragment alone.
		var page = TestApp.Open("links.epub", Epub(Ch("<p><a href=\"c.xhtml#x\">Go</a></p>"), Ch("<p><a href=\"https://example.com/\">Web</a></p>"), Ch("<p><a href=\"#x\">seven</a></p><p id=\"x\">eight nine</p>")));
		void TapFirstWord() => OnPage(p => p.canvasGrid.RaiseTap(new Point(30, 28)));
		try
		{
			TapFirstWord();
			Expect(2, WordCache.GetCacheFile(links, 2).GetLabelRowForId("x").word);
			OnPage(p => p.ObeyCommandText("gotochapter 2", null));
			Expect(1, 0);
			DeviceTests.Apply("taplinkaction", "Ask");
			Settled(page);
			TapFirstWord();
			// In Ask mode the tap shows the address and waits for the follow button.
			Assert.Contains(TestApp.InTopPopup<Label>(), l => l.Text == "https://example.com/");
			TestApp.Press("follow");
			lock (Freda_Maui.Stubs.Host.DeviceHost.OpenedAddresses) Assert.Contains("https://example.com/", Freda_Maui.Stubs.Host.DeviceHost.OpenedAddresses);
			// Ignored leaves the tap to the top left corner's action, PageBackward.
			DeviceTests.Apply("taplinkaction", "Ignored");
			Settled(page);
			TapFirstWord();
			Expect(0, 0);
			// A link of a fragment alone goes to its place in the chapter it is in.
			DeviceTests.Apply("taplinkaction", "Follow");
			OnPage(p => p.ObeyCommandText("gotochapter 3", null));
			Expect(2, 0);
			Settled(page);
			TapFirstWord();
			Expect(2, WordCache.GetCacheFile(links, 2).GetLabelRowForId("x").word);
		}
		finally
		{
			DeviceTests.Apply("taplinkaction", "Follow");
		}
	}

	[Fact]
	public void PositionSurvivesSleepAndRestart()
	{
		var page = TestApp.Open();
		OnPage(p => p.ObeyCommandText("gotochapter 2", null));
		Expect(1, 0);
		Settled(page);
		// The chapter is saved as a setting; waiting for it makes sure the restart starts from
		// chapter 1.
		TestApp.WaitFor(() => StorageHelper.GetSettingInteger("CurrentBookChapter", -1) == 1);
		var window = TestApp.App.Windows[0];
		var before = page.canvasView.LastFrame;
		// Stopping the window suspends the app; resuming must clear the flag and paint a new
		// frame.
		TestApp.OnUI(() => ((IWindow)window).Stopped());
		Assert.True(App.ApplicationSuspended);
		TestApp.OnUI(() => ((IWindow)window).Resumed());
		TestApp.WaitFor(() => !App.ApplicationSuspended && page.canvasView.LastFrame != before);
		Thread.Sleep(1000);
		int opened = Opened();
		TestApp.Restart();
		TestApp.WaitFor(() => Opened() > opened);
		// The open journalled at restart records the book id, with the chapter and the word at
		// args 5 and 6.
		var reopened = MainViewModel.ReadJournal().Last(e => e.actionType == FredaJournalEntry.ActionType.OpenBook);
		Assert.Equal(new[] { Id, "1", "0" }, new[] { reopened.args[0], reopened.args[5], reopened.args[6] });
		Expect(1, 0);
	}

	/// <summary>The sampled pixels of the frame.</summary>
	internal static SKColor[] Sample(SKImage frame)
	{
		using var bmp = SKBitmap.FromImage(frame);
		var pixels = new List<SKColor>();
		// Every 16th pixel in each direction, so a 320 by 160 frame gives 20 × 10 = 200 samples.
		for (int y = 0; y < bmp.Height; y += 16)
			for (int x = 0; x < bmp.Width; x += 16)
				pixels.Add(bmp.GetPixel(x, y));
		return pixels.ToArray();
	}

	/// <summary>The share of sampled pixels that differ between two frames.</summary>
	internal static double Difference(SKColor[] a, SKColor[] b) => (double)a.Zip(b).Count(p => p.First != p.Second) / a.Length;

	/// <summary>The frame the page shows once it has stopped changing (read on the UI thread, where frames are made).</summary>
	internal static SKColor[] Settled(BookReaderPage page)
	{
		SKColor[] last = null, now = null;
		TestApp.WaitFor(() =>
		{
			// The first pass only stores a sample, so at least two samples 200 ms apart are
			// compared before returning.
			last = now;
			Thread.Sleep(200);
			// Frames are read on the dispatcher, where they are made.
			now = Freda_Maui.Stubs.Host.DeviceHost.Dispatcher.Invoke(() => Sample(page.canvasView.LastFrame));
			return last != null && Difference(last, now) == 0;
		});
		return now;
	}

	[Theory]
	[InlineData("Slide")]
	[InlineData("Pan")]
	[InlineData("Spin")]
	[InlineData("Scroll")]
	[InlineData("PageTurn")]
	public void EachPageChangeMotionDrawsFramesBetweenThePages(string motion)
	{
		var vm = TestApp.VM;
		var page = TestApp.Open();
		// Applies the motion setting and waits until it reads back.
		TestApp.OnUI(() => vm.ApplySettingCommand.Execute(new Tuple<string, object>("pagechangemotion", motion)));
		TestApp.WaitFor(() => (string)vm.GetSettingValue("pagechangemotion") == motion);
		// All three chapters are paginated first, so the turn is not held up by layout.
		TestApp.WaitFor(() => Enumerable.Range(0, 3).All(c => !BookLoader.ChapterNeedsPaginating(Id, c)));
		var before = Settled(page);
		var frames = new List<SKColor[]>();
		// Samples each frame painted during the turn, in order.
		EventHandler painted = (o, e) => frames.Add(Sample(page.canvasView.LastFrame));
		OnPage(p => { p.canvasView.FramePainted += painted; p.ObeyCommandText("pageforward", null); });
		Expect(1, 0);
		var after = Settled(page);
		OnPage(p => p.canvasView.FramePainted -= painted);
		Assert.True(Difference(before, after) > 0.001);
		// At least one frame differs from both the start and the end, which shows a motion between
		// the pages rather than a cut.
		Assert.Contains(frames, f => Difference(f, before) > 0.001 && Difference(f, after) > 0.001);
		OnPage(p => p.ObeyCommandText("pagebackward", null));
		Expect(0, 0);
	}
}
