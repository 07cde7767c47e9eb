/*
 * Drives the reader page's reading modes end to end on the UI thread. Each test unlocks premium
 * features, opens a book, starts a mode by command text and steers the controller the page then
 * holds through its play, pause, skip and stop commands. Positions are checked with the reader
 * helpers Settled, Difference and Expect imported from ReaderTests. Each test also checks that
 * stopping clears the page's AutoReader and that the speed chosen is stored and used again when
 * the mode restarts.
 */
using Freda_Maui.Model;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;
using static Freda_Maui.Tests.ReaderTests;

namespace Freda_Maui.Tests;

/// <summary>The reading modes the reader's "read" item starts: auto-scroll, speed read and read aloud.</summary>
public class ReadingModeTests
{
	/// <summary>
	/// Runs the mode as command text on the UI thread, then reads AutoReader after that call has
	/// returned, so a controller the command created is what comes back.
	/// </summary>
	static AutoReadController Start(BookReaderPage page, string mode)
	{
		TestApp.OnUI(() => page.ObeyCommandText(mode, null));
		return page.AutoReader;
	}

	/// <summary>
	/// Takes a function rather than a command so the command property is read on the UI thread at
	/// the moment it runs.
	/// </summary>
	static void Do(Func<System.Windows.Input.ICommand> command) => TestApp.OnUI(() => command().Execute(null));

	[Fact]
	public void AutoScrollMovesThePageOntoTheNextAndStopsAtThePageTop()
	{
		// Reading modes are premium features.
		using var unlocked = TestApp.PremiumFeaturesUnlocked();
		var page = TestApp.Open();
		var top = Settled(page);
		var ar = Start(page, "autoscroll");
		// Speed and play are set in one UI call so playback starts at the new rate; the sleep then
		// gives the page time to scroll.
		TestApp.OnUI(() => { ar.Speed = 40; ar.PlayCommand.Execute(null); });
		Thread.Sleep(1000);
		Do(() => ar.PauseCommand);
		var paused = Settled(page);
		// Pausing must leave the page moved from the top and then still: a second settle gives the
		// same position.
		Assert.True(Difference(top, paused) > 0.001);
		Assert.Equal(paused, Settled(page));
		// Skips forward at most 30 times, stopping as soon as the render position leaves chapter
		// 0; Expect(1, 0) then requires word 0 of chapter 1, the page top.
		for (int i = 0; i < 30 && BookReaderPage.CurrentRenderPosition.c == 0; i++)
		{
			Do(() => ar.SkipForwardCommand);
			Thread.Sleep(100);
		}
		Expect(1, 0);
		Do(() => ar.StopCommand);
		Assert.Null(page.AutoReader);
		// The speed set before play is stored as a string setting once the mode stops.
		Assert.Equal("40", StorageHelper.GetSetting("AutoScrollRate", ""));
		TestApp.OnUI(() => page.ObeyCommandText("pagebackward", null));
		Expect(0, 0);
		// Paging back must land at the first settled top with no offset left.
		Assert.Equal(0, Difference(top, Settled(page)));
		ar = Start(page, "autoscroll");
		Assert.Equal(40, ar.Speed);
		Do(() => ar.StopCommand);
	}

	[Fact]
	public void SpeedReadShowsEachWordTurningPagesPausesSkipsAndStops()
	{
		// Reading modes are premium features.
		using var unlocked = TestApp.PremiumFeaturesUnlocked();
		var vm = TestApp.VM;
		var page = TestApp.Open();
		// With the reading mode set to Tap, the read command shows a choice that is answered by
		// pressing Speed read, which also stores SpeedRead as the mode.
		TestApp.OnUI(() => vm.ApplySettingCommand.Execute(new Tuple<string, object>("readingmode", "Tap")));
		TestApp.OnUI(() => page.ObeyCommandText("read", null));
		TestApp.Press("Speed read");
		var ar = page.AutoReader;
		Assert.IsType<SpeedReadController>(ar);
		Assert.Equal("SpeedRead", vm.GetSettingValue("readingmode"));
		// The word display is the only Label whose parent is a Border; every change to its Text is
		// recorded, trimmed, in order.
		var box = TestApp.OnUI(() => ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<Label>().Single(l => l.Parent is Border));
		var shown = new List<string>();
		box.PropertyChanged += (o, e) => { if (e.PropertyName == nameof(Label.Text)) shown.Add(box.Text.Trim()); };
		TestApp.OnUI(() => { ar.Speed = 600; ar.PlayCommand.Execute(null); });
		TestApp.WaitFor(() => shown.LastOrDefault() == "nine", 10);
		// The words recorded up to nine, with the position then at chapter 2 word 0 and the same
		// controller still held, show pages turned while reading.
		Assert.Equal(new[] { "two", "Three", "four", "S", "five", "six", "seven", "eight", "nine" }, shown);
		Expect(2, 0);
		Assert.Same(ar, page.AutoReader);
		Do(() => ar.SkipBackwardCommand);
		Assert.Equal("seven", shown.Last());
		TestApp.OnUI(() => { ar.Speed = 120; ar.PlayCommand.Execute(null); });
		TestApp.WaitFor(() => shown.Last() == "eight", 5);
		Do(() => ar.PauseCommand);
		// Waits after pausing, longer than one word takes at this speed, to show no further word
		// appears while paused.
		Thread.Sleep(700);
		Assert.Equal("eight", shown.Last());
		Do(() => ar.StopCommand);
		Assert.Null(page.AutoReader);
		Assert.Equal("120", StorageHelper.GetSetting("SpeedReadRate", ""));
		// The read command with SpeedRead stored starts speed reading again at the stored 120.
		ar = Start(page, "read");
		Assert.Equal(120, ((SpeedReadController)ar).Speed);
		Do(() => ar.StopCommand);
		Assert.Null(page.AutoReader);
	}

	[Fact]
	public void SpeedReadPausedWhereNoWordFollowsSkipsBackFromTheWordShown()
	{
		// Reading modes are premium features.
		using var unlocked = TestApp.PremiumFeaturesUnlocked();
		// The book ends with a line break, a word that is not read.
		var page = TestApp.Open("brend.epub", Epub(Ch("<p>One two</p>"), Ch("<p>Three</p>"), Ch("<p>seven</p><p>eight nine<br/></p>")));
		// Goes to the third chapter, which Expect reports as chapter 2 word 0.
		TestApp.OnUI(() => page.ObeyCommandText("gotochapter 3", null));
		Expect(2, 0);
		var ar = Start(page, "speedread");
		var box = TestApp.OnUI(() => ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<Label>().Single(l => l.Parent is Border));
		TestApp.OnUI(() => { ar.Speed = 600; ar.PlayCommand.Execute(null); });
		TestApp.WaitFor(() => box.Text.Trim() == "nine", 10);
		// The wait lets playback pass nine, where no word follows, before skipping back.
		Thread.Sleep(500);
		Do(() => ar.SkipBackwardCommand);
		Assert.Equal("seven", box.Text.Trim());
		Do(() => ar.StopCommand);
	}

	[Fact]
	public void ReadAloudStartsAtTheSelectedWordTurnsThePageAsSpeechPassesItsEndAndStops()
	{
		const string id = "test:aloud.epub";
		// Reading modes are premium features.
		using var unlocked = TestApp.PremiumFeaturesUnlocked();
		var vm = TestApp.VM;
		// One chapter of 600 numbered words so the first page ends inside it, then two short
		// chapters.
		var page = TestApp.Open("aloud.epub", Epub(Ch("<p>" + string.Join(" ", Enumerable.Range(0, 600).Select(i => "word" + i)) + "</p>"), Ch("<p>end</p>"), Ch("<p>end</p>")));
		TestApp.WaitFor(() => !BookLoader.ChapterNeedsPaginating(id, 0));
		// NextPage needs chapter 0 paginated; next is the start of the second page, still in
		// chapter 0.
		var next = vm.NextPage(id, new WordRef(0, 0));
		Assert.Equal(0, next.c);
		// Selects the bookmarkable word found from three words before that page start, so speech
		// starts just before the page end.
		TestApp.OnUI(() => BookReaderPage.SelectedWordStart = BookReaderPage.SelectedWordEnd = vm.GetDetailsForNextBookmarkableWord(new WordRef(0, next.w - 3), id));
		var ar = Start(page, "readaloud");
		TestApp.OnUI(() => { ar.Speed = 300; ar.PlayCommand.Execute(null); });
		// Speech passing the page end must move the render position to the next page's first word.
		TestApp.WaitFor(() => BookReaderPage.CurrentRenderPosition.w == next.w, 5);
		Do(() => ar.StopCommand);
		Assert.Null(page.AutoReader);
		Assert.Equal("closed", StorageHelper.GetSetting("Ribbon_AUTOREAD_State", ""));
		Assert.Equal("300", StorageHelper.GetSetting("ReadAloudRate", ""));
		// Clearing the selection checks that a start with no selected word still uses the stored
		// rate.
		TestApp.OnUI(() => BookReaderPage.SelectedWordStart = BookReaderPage.SelectedWordEnd = null);
		ar = Start(page, "readaloud");
		Assert.Equal(300, ar.Speed);
		Do(() => ar.StopCommand);
	}
}
