/*
 * Exercises selection, bookmarks, highlights, search, copying, export and dictionary look-up on
 * the reader page of the shared three-chapter test book. Commands are run by their text through
 * ObeyCommandText on the UI thread, and results are read back from the view model, the bookmark
 * store, the journal, the clipboard and the drawn frames. Selected turns the current selection
 * into its text, so most checks compare words, while Frame samples the last painted frame to show
 * whether a mark changed the drawing. Premium features are unlocked inside each test that needs
 * them, and most tests end by checking that no popup is left open.
 */
using Freda_Maui.Model;
using Freda_Maui.Stubs.Host;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;
using SkiaSharp;

namespace Freda_Maui.Tests;

/// <summary>Selection, bookmarks, highlights, search, copy, export and look-up on the reader page (the book of ReaderTests).</summary>
public class MarksTests
{
	/// <summary>
	/// The same book id as in ReaderTests; every store, cache and text lookup here is keyed by it.
	/// </summary>
	const string Id = "test:reader.epub";

	static MainViewModel VM => TestApp.VM;

	/// <summary>
	/// Runs a reader command by its text against the page's static instance, as a key or menu
	/// would.
	/// </summary>
	static void Do(string command) => TestApp.OnUI(() => BookReaderPage.Static.ObeyCommandText(command, null));

	/// <summary>
	/// Fills the first entry of the top popup and raises Completed, which is what submits the
	/// popup's value.
	/// </summary>
	static void Type(string text) => TestApp.OnUI(() =>
	{
		var e = TestApp.InTopPopup<Entry>().First();
		e.Text = text;
		e.SendCompleted();
	});

	/// <summary>
	/// Empty when nothing is selected; otherwise the text from the start word's ref to the end
	/// word's end ref, so a two-word selection reads "One two".
	/// </summary>
	internal static string Selected => BookReaderPage.SelectedWordStart == null ? "" : VM.GetText(Id, BookReaderPage.SelectedWordStart.wr, BookReaderPage.SelectedWordEnd.endWordRef);

	/// <summary>Opens the book at its start, with nothing selected.</summary>
	static BookReaderPage OpenAtStart()
	{
		var page = TestApp.Open();
		// Chapter numbers in this command start at 1, so "gotochapter 1" is chapter index 0 in
		// CurrentRenderPosition.
		Do("gotochapter 1");
		// Waits for word 0 of chapter 0 and for pagination to finish, because word moves and drawn
		// positions depend on settled pages; the sleep below then leaves time for drawing.
		TestApp.WaitFor(() => BookReaderPage.CurrentRenderPosition.c == 0 && BookReaderPage.CurrentRenderPosition.w == 0 && !BookLoader.ChapterNeedsPaginating(Id, 0));
		Thread.Sleep(300);
		return page;
	}

	/// <summary>Opens the book at its start with the first word selected.</summary>
	static BookReaderPage OpenAndSelectFirstWord()
	{
		var page = OpenAtStart();
		Do("selectnextword");
		return page;
	}

	/// <summary>The selection handle of that name, once the page shows it.</summary>
	static Grid Handle(BookReaderPage page, string name)
	{
		Grid handle = null;
		// Polls on the UI thread for a visible Grid with that AutomationId among the base layout's
		// children; the assignment inside the condition keeps the handle once it is found.
		TestApp.WaitFor(() => (handle = TestApp.OnUI(() => page.baseLayout.Children.OfType<Grid>().FirstOrDefault(g => g.AutomationId == name && g.IsVisible))) != null);
		Thread.Sleep(200);
		return handle;
	}

	static FredaJournalEntry LastJournalEntry() => MainViewModel.ReadJournal().Last();

	static SKColor[] Frame(BookReaderPage page)
	{
		// Waits for painting to settle, then copies the last frame on the dispatcher and keeps
		// every seventh pixel, which is enough to tell a marked frame from a plain one.
		Thread.Sleep(600);
		return DeviceHost.Dispatcher.Invoke(() =>
		{
			using var bmp = SKBitmap.FromImage(page.canvasView.LastFrame);
			return bmp.Pixels.Where((c, i) => i % 7 == 0).ToArray();
		});
	}

	[Fact]
	public void HoldSelectsAWordAndKeysWidenAndMoveTheSelection()
	{
		var page = OpenAndSelectFirstWord();
		var start = Handle(page, "SelectionHandleStart");
		// A point 3 units past the start handle's bottom-right corner, which lies on the first
		// word; it is reused below to hold and to drag onto that word.
		var onFirstWord = TestApp.OnUI(() => new Point(start.TranslationX + start.WidthRequest + 3, start.TranslationY + start.HeightRequest + 3));
		Do("nextword");
		Assert.Equal("two", Selected);
		// The secondary action (a hold) reselects the word under the point, replacing the "two"
		// selection.
		TestApp.OnUI(() => page.canvasGrid.RaiseSecondaryAction(onFirstWord));
		Assert.Equal("One", Selected);
		// Key 32 with shift widens the selection by one word instead of turning the page.
		TestApp.OnUI(() => page.canvasGrid.RaiseKeyDown(32, shift: true));
		Assert.Equal("One two", Selected);
		TestApp.Press("copy");
		Assert.Equal("One two", Clipboard.Default.GetTextAsync().Result);
		var handle = Handle(page, "SelectionHandleEnd");
		// The cast and Single rely on the pan recognizer being the handle's only gesture
		// recognizer.
		var pan = (IPanGestureController)handle.GestureRecognizers.Single();
		bool magnified = false;
		TestApp.OnUI(() =>
		{
			// Drags the end handle by the offset from its own position to the first word; a
			// visible grid other than the canvas that holds an SKCanvasView during the drag is
			// taken as the magnifier.
			pan.SendPanStarted(handle, 1);
			pan.SendPan(handle, onFirstWord.X - handle.TranslationX, onFirstWord.Y - handle.TranslationY, 1);
			magnified = page.baseLayout.Children.OfType<Grid>().Any(g => g.IsVisible && g != page.canvasGrid && g.Children.FirstOrDefault() is SkiaSharp.Views.Maui.Controls.SKCanvasView);
			pan.SendPanCompleted(handle, 1);
		});
		Assert.True(magnified);
		Assert.Equal("One", Selected);
		// nextparagraph selects the whole next paragraph, here crossing into chapter index 1.
		Do("nextparagraph");
		Assert.Equal("Three four", Selected);
		Assert.Equal(1, BookReaderPage.SelectedWordStart.wr.c);
		// previousword from the start of chapter 1 gives "two", the last word of chapter 0.
		Do("previousword");
		Assert.Equal("two", Selected);
		TestApp.WaitFor(() => true);
		Assert.Null(Freda_Maui.View.FredaView.GetTopPopup(null));
	}

	[Fact]
	public void ABookmarkWithANoteIsAddedEditedAndClearedAndSurvivesARestart()
	{
		// Kept in a variable instead of a using declaration so it can be disposed before the
		// restart, as the comment below explains.
		var unlocked = TestApp.PremiumFeaturesUnlocked();
		var page = OpenAtStart();
		// The frame before any mark, so that the bookmark's drawing can be told apart.
		var plain = Frame(page);
		Do("selectnextword");
		TestApp.OnUI(() => page.ShowTextActionsMenu(new Point(10, 10), true));
		TestApp.Press("note");
		Type("first note");
		Assert.Equal("first note", VM.Bookmarks.Items.Single().AnnotationText);
		Assert.Equal(FredaJournalEntry.ActionType.AddBookmark, LastJournalEntry().actionType);
		Assert.NotEqual(plain, Frame(page));
		unlocked.Dispose(); // a restart while unlocked would leave the old view model unlocked
		TestApp.Restart();
		using var unlockedAgain = TestApp.PremiumFeaturesUnlocked();
		// After the restart the bookmark is read back from storage and is on the first word.
		page = OpenAndSelectFirstWord();
		Assert.Equal("One", VM.Bookmarks.Items.Single().WordText);
		TestApp.OnUI(() => page.ShowTextActionsMenu(new Point(10, 10), true));
		// On a word that already has a bookmark, the bookmark action edits its note instead of
		// adding another one.
		TestApp.Press("bookmark");
		Type("second note");
		// Checked in the store rather than the view model, so the edited note is shown to be
		// saved.
		Assert.Equal("second note", BookmarksStore.GetBookmarkRows(Id).Single().Annotation);
		Assert.Equal(FredaJournalEntry.ActionType.EditBookmark, LastJournalEntry().actionType);
		Do("nextword");
		Do("bookmark");
		// The bookmark command on an unmarked word adds it straight away, giving two bookmarks in
		// word order.
		Assert.Equal(new[] { "One", "two" }, VM.Bookmarks.Items.Select(b => b.WordText));
		Do("nextparagraph");
		Do("nextparagraph");
		Do("bookmark");
		// The third bookmark was set after two paragraph steps, and the page is then on chapter
		// index 1.
		TestApp.WaitFor(() => BookReaderPage.CurrentRenderPosition.c == 1);
		Do("previousword");
		Do("previousword");
		Do("selectnextword");
		// The selection spans the chapter break, from the last word of chapter 0 to the first word
		// of chapter 1.
		Assert.Equal("two Three", Selected);
		TestApp.OnUI(() => page.ShowTextActionsMenu(new Point(10, 10), true));
		TestApp.Press("note");
		// A note on a selection that includes bookmarked words offers Delete; Cancel leaves the
		// bookmarks as they are.
		Assert.Contains(TestApp.InTopPopup<Button>(), b => b.Text == "Delete");
		TestApp.Press("Cancel");
		// Clears the bookmark at word 0 of chapter 1 through the command, leaving the bookmarks on
		// "One" and "two".
		TestApp.OnUI(() => VM.ClearBookmarkCommand.Execute(new WordRef(1, 0)));
		Do("previousword");
		// The bookmark command on a marked word opens its popup, where Delete removes the
		// bookmark.
		Do("bookmark");
		TestApp.Press("Delete");
		Do("nextword");
		Do("bookmark");
		TestApp.Press("Delete");
		Assert.Empty(VM.Bookmarks.Items);
		Assert.Empty(BookmarksStore.GetBookmarkRows(Id));
		Assert.Equal(FredaJournalEntry.ActionType.DeleteBookmark, LastJournalEntry().actionType);
		TestApp.WaitFor(() => true);
		Assert.Null(Freda_Maui.View.FredaView.GetTopPopup(null));
	}

	[Fact]
	public void AHighlightIsSetRecolouredExportedAndCleared()
	{
		using var unlocked = TestApp.PremiumFeaturesUnlocked();
		var page = OpenAtStart();
		var plain = Frame(page);
		Do("selectnextword");
		// Two selectnextword steps select "One two", so the highlight covers two words.
		Do("selectnextword");
		Do("highlight");
		Assert.Equal(2, VM.Highlights.Items.Single().highlightLength);
		Assert.Equal(FredaJournalEntry.ActionType.AddHighlight, LastJournalEntry().actionType);
		var yellow = Frame(page);
		Assert.NotEqual(plain, yellow);
		Do("selectnextword");
		// Highlighting words that are already highlighted offers a colour choice; button "2" sets
		// colour number 2 and journals an edit.
		Do("highlight");
		TestApp.Press("2");
		Assert.Equal(2, VM.Highlights.Items.Single().ColourNumber);
		Assert.Equal(FredaJournalEntry.ActionType.EditHighlight, LastJournalEntry().actionType);
		Assert.NotEqual(yellow, Frame(page));
		Do("highlights");
		TestApp.Press("share");
		// Share writes an HTML file to the outbox; the newest one by write time is the file just
		// made, and the highlighted words end a span.
		Assert.Contains("One two</span>", File.ReadAllText(Directory.GetFiles(Path.Combine(DeviceHost.DataFolder, "outbox")).OrderBy(File.GetLastWriteTimeUtc).Last()));
		Do("highlights");
		TestApp.Press("Save");
		// Save writes the same HTML under a fixed file name in the app data folder.
		Assert.Contains("One two</span>", File.ReadAllText(Path.Combine(App.AppDataFolder, "Freda Highlights.html")));
		TestApp.Press("Close");
		Do("selectnextword");
		Do("highlight");
		TestApp.Press("Delete");
		Assert.Empty(BookmarksStore.GetHighlightRows(Id));
		Assert.Equal(FredaJournalEntry.ActionType.DeleteHighlight, LastJournalEntry().actionType);
		// Once the highlight is deleted the frame is again identical to the unmarked one.
		Assert.Equal(plain, Frame(page));
		TestApp.WaitFor(() => true);
		Assert.Null(Freda_Maui.View.FredaView.GetTopPopup(null));
	}

	[Fact]
	public void SearchDrawsItsHitsAndStepsBetweenThemAndAnEmptySearchClearsThem()
	{
		using var unlocked = TestApp.PremiumFeaturesUnlocked();
		var page = OpenAndSelectFirstWord();
		Do("search");
		// Searching "f" from the first word finds "four" first; findagain then gives "five" and
		// wraps back to "four".
		Type("f");
		TestApp.WaitFor(() => Selected == "four");
		Do("findagain");
		TestApp.WaitFor(() => Selected == "five");
		var found = Frame(page);
		Do("findagain");
		TestApp.WaitFor(() => Selected == "four");
		Do("search");
		// The popup's previous button steps backwards, from "four" round to "five".
		TestApp.Press("previous");
		TestApp.WaitFor(() => Selected == "five");
		Do("search");
		// An empty search clears the drawn hits, so the frame changes, but findagain leaves the
		// selection on "five".
		Type("");
		Assert.NotEqual(found, Frame(page));
		Do("findagain");
		Assert.Equal("five", Selected);
		TestApp.WaitFor(() => true);
		Assert.Null(Freda_Maui.View.FredaView.GetTopPopup(null));
	}

	[Fact]
	public void SearchFindsAWholeWordThatIsStoredInHyphenationPieces()
	{
		using var unlocked = TestApp.PremiumFeaturesUnlocked();
		// Per the test's name, the long word is kept in hyphenation pieces, so the search has to
		// join them to match the whole word.
		TestApp.Open("search.epub", ReaderTests.Epub(ReaderTests.Ch("<p>My grandfather kept many notebooks</p>"), ReaderTests.Ch("<p>Two</p>"), ReaderTests.Ch("<p>Three</p>")));
		Do("search");
		Type("grandfather");
		TestApp.WaitFor(() => BookReaderPage.SelectedWordStart?.text == "grandfather");
	}

	[Fact]
	public void TheDictionaryOpensTheChosenSiteWithTheSelectedWord()
	{
		using var unlocked = TestApp.PremiumFeaturesUnlocked();
		var page = OpenAndSelectFirstWord();
		Do("search");
		// The first FredaTextButton in the search popup is the look-up site button; pressing it
		// opens the site list as a VerticalStackLayout popup.
		var lookup = TestApp.OnUI(() => TestApp.InTopPopup<Freda_Maui.View.FredaTextButton>().First());
		TestApp.OnUI(() => ((IButtonController)lookup).SendPressed());
		TestApp.WaitFor(() => Freda_Maui.View.FredaView.GetTopPopup(null) is VerticalStackLayout);
		TestApp.Press("Dictionary.com");
		// Choosing a site saves its address pattern, with {0} for the word, and the button then
		// shows the site's host.
		TestApp.WaitFor(() => (string)VM.GetSettingValue("dictionarysettings") == "https://www.dictionary.com/browse/{0}" && lookup.Text == "www.dictionary.com");
		TestApp.WaitFor(() => Freda_Maui.View.FredaView.GetTopPopup(null) is Freda_Maui.View.FredaPopupBox);
		// Key 27 (escape) closes the popup.
		TestApp.OnUI(() => page.canvasGrid.RaiseKeyDown(27));
		Assert.Null(Freda_Maui.View.FredaView.GetTopPopup(null));
		Thread.Sleep(500); // a changed setting may have the page laid out anew, without the selection
		TestApp.WaitFor(() => true);
		// nextword and then previousword return to the first word, and selectnextword widens the
		// selection to "One two".
		Do("nextword");
		Do("previousword");
		Do("selectnextword");
		Do("dictionary");
		// The selected words are put into {0} as they stand, with the space kept.
		Assert.Contains("https://www.dictionary.com/browse/One two", DeviceHost.OpenedAddresses);
		TestApp.WaitFor(() => true);
		Assert.Null(Freda_Maui.View.FredaView.GetTopPopup(null));
	}
}
