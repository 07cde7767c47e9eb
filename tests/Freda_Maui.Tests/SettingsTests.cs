/*
 * Exercises the settings page through Touch.Use, which acts on controls by automation id, and
 * checks results in the view model, the settings store and the reader's last drawn frame. Tests
 * that change settings run in try/finally and call Reset, which applies a fresh Settings and pops
 * back to the start page so later tests start from defaults. OpenReaderAndSettings opens a reader
 * before showing the settings page, so the reader is still there to redraw when a test goes back
 * to it.
 */
using Freda_Maui.Model;
using Freda_Maui.Stubs.Host;
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;
using SkiaSharp;

namespace Freda_Maui.Tests;

/// <summary>The settings page as the user uses it: its sections, changes that the reader draws, presets, the theme.</summary>
public class SettingsTests
{
	/// <summary>
	/// Uses the control with the given id on the current page, with an optional value, on the UI
	/// thread, and returns Touch.Use's string result.
	/// </summary>
	internal static string Use(string id, string? value = null) => TestApp.OnUI(() => Touch.Use(Shell.Current.CurrentPage, id, value));

	/// <summary>
	/// Returns the first descendant of type T with that AutomationId; the cast through object lets
	/// T be any type, First throws if none matches, and it does not switch threads, so callers run
	/// it inside OnUI.
	/// </summary>
	static T Control<T>(string id) => Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<T>().First(v => ((VisualElement)(object)v).AutomationId == id);

	/// <summary>
	/// Polls with object Equals, so boxed numbers and colours compare by value, until the view
	/// model holds the value or the timeout runs out.
	/// </summary>
	static void WaitForSetting(string name, object value) => TestApp.WaitFor(() => Equals(TestApp.VM.GetSettingValue(name), value), 5);

	static void ShowPage<T>(Action go) where T : Page
	{
		// Reading TestApp.App first makes sure the app, and so Shell.Current, exists before the
		// navigation runs.
		_ = TestApp.App;
		TestApp.OnUI(go);
		TestApp.WaitFor(() => Shell.Current.CurrentPage is T);
	}

	/// <summary>Opens the reader on a page of its own (which watches the view model of now) and goes to the settings page.</summary>
	static BookReaderPage OpenReaderAndSettings(string section)
	{
		_ = TestApp.App;
		// Popping to the root first removes pages left by earlier tests.
		TestApp.OnUI(() => Shell.Current.Navigation.PopToRootAsync());
		var reader = TestApp.Open();
		ShowPage<SettingsPage>(() => reader.ObeyCommandText("settings " + section, null));
		return reader;
	}

	/// <summary>The settings back to their defaults and the start page shown, for the tests after.</summary>
	static void Reset()
	{
		TestApp.VM.ApplySettings(new Settings(), false);
		TestApp.OnUI(() => Shell.Current.Navigation.PopToRootAsync());
		TestApp.WaitFor(() => Shell.Current.CurrentPage is StartPage);
	}

	/// <summary>
	/// Counts pixels unlike the background on every second row and column, a quarter of the frame:
	/// a 100 by 100 frame checks 2,500 pixels.
	/// </summary>
	static int Ink(SKBitmap frame, SKColor background)
	{
		int n = 0;
		for (int y = 0; y < frame.Height; y += 2)
			for (int x = 0; x < frame.Width; x += 2)
				if (frame.GetPixel(x, y) != background) n++;
		return n;
	}

	/// <summary>
	/// Copies the reader canvas's last frame into a bitmap on the UI thread.
	/// </summary>
	static SKBitmap Frame(BookReaderPage reader) => TestApp.OnUI(() => SKBitmap.FromImage(reader.canvasView.LastFrame));

	[Fact]
	public void TheSettingsPageShowsItsSectionsFromTheReaderAndTheStartPage()
	{
		try
		{
			OpenReaderAndSettings("textappearance");
			// The start page's panorama also holds a settings view.
			Assert.Contains(TestApp.OnUI(() => StartPage.Static.contentPanorama.Children.ToList()), v => v is SettingsContentView);
			// Text typed but not yet entered is applied when the page is left.
			Use("section/controls");
			// Sets the Entry's text directly, without completing it, before leaving with the back
			// button.
			TestApp.OnUI(() => Control<Entry>("dictionarysettings").Text = "https://example.org/{0}");
			ShowPage<BookReaderPage>(() => Shell.Current.SendBackButtonPressed());
			WaitForSetting("dictionarysettings", "https://example.org/{0}");
		}
		finally { Reset(); }
	}

	[Fact]
	public void ChangesOnThePageAreStoredAndDrawnByTheReader()
	{
		try
		{
			var reader = OpenReaderAndSettings("textappearance");
			// Ink on the white page before any change is the baseline for the check after going
			// back.
			int ink = Ink(Frame(reader), SKColors.White);
			Use("bookstyleoverridescolours", "false");
			// The test requires chooser colour 2 to store opaque green, which the frame check
			// later reads as Lime.
			TestApp.OnUI(() => Control<FredaColourChooser>("bgcolor").ColourNumber = 2);
			WaitForSetting("bgcolor", Color.FromArgb("#FF00FF00"));
			// A value out of the stepper's range given on it becomes the range's end...
			Use("fontsize", "200");
			WaitForSetting("fontsize", 72);
			// The clamped 72 is also what the store holds, as a string.
			Assert.Contains(SettingsStore.Instance.GetSettingsRows(""), r => r.SettingName == "fontsize" && r.SettingValue == "72");
			// ... and one set elsewhere stays as it is, shown as the end.
			TestApp.VM.ApplySetting("fontsize", 100, false);
			TestApp.WaitFor(() => true);
			// The stepper shows its end, 72, while the view model keeps the 100 applied without
			// the page.
			Assert.Equal(72, TestApp.OnUI(() => Control<Stepper>("fontsize").Value));
			Assert.Equal(100, TestApp.VM.GetSettingValue("fontsize"));
			ShowPage<BookReaderPage>(() => Shell.Current.SendBackButtonPressed());
			// Back in the reader, the frame must turn Lime at (2,2) and carry more than twice the
			// earlier ink, counted against the new background, as the larger font draws more.
			TestApp.WaitFor(() => Frame(reader).GetPixel(2, 2) == SKColors.Lime && Ink(Frame(reader), SKColors.Lime) > 2 * ink);
		}
		finally { Reset(); }
	}

	[Fact]
	public void ASettingThatChangesTheWordsOpensTheBookAgain()
	{
		try
		{
			OpenReaderAndSettings("bookprocessing");
			var book = FredaModel.Book;
			Use("logogrammode/book", "false");
			Use("logogrammode", "true");
			// Changing logogrammode makes the model load a new Book object; the test waits until
			// it differs from the one captured and has three chapters.
			TestApp.WaitFor(() => FredaModel.Book != book && FredaModel.Book?.chapters.Count == 3);
		}
		finally
		{
			// Reset puts the setting back, which reloads the book again; waiting for that keeps
			// the reload out of later tests.
			var book = FredaModel.Book;
			Reset();
			TestApp.WaitFor(() => FredaModel.Book != book && FredaModel.Book?.chapters.Count == 3);
		}
	}

	static List<string> Presets() => TestApp.VM.GetPresetDescriptions().Select(p => p.Name).ToList();

	[Fact]
	public void PresetsAreSavedAppliedReorderedAndDeletedAndKeptOverARestart()
	{
		try
		{
			// Goes straight to the presets section without a reader.
			ShowPage<SettingsPage>(() => FredaPageNavigation.GoToSettingsPage("presets"));
			Use("preset/name", "Mine");
			Use("preset/save");
			TestApp.WaitFor(() => Presets().SequenceEqual(new[] { "Mine" }));
			Use("section/textappearance");
			Use("fontsize", "25");
			WaitForSetting("fontsize", 25);
			Use("section/presets");
			Use("preset/apply/Mine");
			// Applying Mine brings fontsize back to 18, its value when Mine was saved.
			WaitForSetting("fontsize", 18);
			Use("preset/name", "Mine");
			Use("preset/save");
			// Saving under a taken name is refused with the message shown as the page's last
			// label, and no second Mine is listed.
			Assert.Equal(FredaView.GetLocalizedString("SettingsPage_MessagePresetNameInUse"), TestApp.OnUI(() => Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<Label>().Last().Text));
			Use("preset/name", "Other");
			Use("preset/save");
			TestApp.WaitFor(() => Presets().SequenceEqual(new[] { "Mine", "Other" }));
			Use("preset/up/Other");
			TestApp.WaitFor(() => Presets().SequenceEqual(new[] { "Other", "Mine" }));
			Use("preset/delete/Mine");
			TestApp.WaitFor(() => Presets().SequenceEqual(new[] { "Other" }));
			Use("preset/name", "Third");
			Use("preset/save");
			// Third is added after Other, as the move up next shows.
			TestApp.WaitFor(() => Presets().Count == 2);
			Use("preset/up/Third");
			TestApp.WaitFor(() => Presets().SequenceEqual(new[] { "Third", "Other" }));
			TestApp.Restart();
			// The saved order must be reloaded after a restart.
			Assert.Equal(new[] { "Third", "Other" }, Presets());
			Use("section/presets");
			Use("preset/down/Third");
			TestApp.WaitFor(() => Presets().SequenceEqual(new[] { "Other", "Third" }));
		}
		finally
		{
			// Deletes every preset left, however far the test got, before Reset.
			foreach (var name in Presets()) TestApp.VM.DeletePresetCommand.Execute(name);
			TestApp.WaitFor(() => Presets().Count == 0);
			Reset();
		}
	}

	[Fact]
	public void ABooksOwnPresetAppliesWhenItOpens()
	{
		try
		{
			OpenReaderAndSettings("textappearance");
			Use("fontsize", "26");
			WaitForSetting("fontsize", 26);
			Use("section/presets");
			// The book's preset is stored under "#" and the book id and is not listed with named
			// presets.
			Use("preset/addpresetforthisbook");
			TestApp.WaitFor(() => SettingsStore.Instance.GetSettingsRows("#test:reader.epub") != null);
			Assert.Empty(Presets());
			// Sets 18 without the page, so only the book's preset can bring 26 back when the book
			// opens.
			TestApp.VM.ApplySetting("fontsize", 18, false);
			ShowPage<BookReaderPage>(() => Shell.Current.SendBackButtonPressed());
			TestApp.Open();
			WaitForSetting("fontsize", 26);
		}
		finally
		{
			TestApp.VM.DeletePresetCommand.Execute("#test:reader.epub");
			TestApp.WaitFor(() => SettingsStore.Instance.GetSettingsRows("#test:reader.epub") == null);
			Reset();
		}
	}

	[Fact]
	public void AnUnreadableColourTypedIsRefusedAndTheSettingKeepsItsValue()
	{
		try
		{
			ShowPage<SettingsPage>(() => FredaPageNavigation.GoToSettingsPage("textappearance"));
			Use("fgcolor/rgb", "#FF202020");
			WaitForSetting("fgcolor", Color.FromArgb("#FF202020"));
			Use("fgcolor/rgb", "notacolour");
			Use("hrefcolor/rgb", "");
			TestApp.WaitFor(() => true);
			Assert.Equal(Color.FromArgb("#FF202020"), TestApp.VM.GetSettingValue("fgcolor"));
			// An unreadable colour and an empty one are both refused: fgcolor keeps its typed
			// value and hrefcolor keeps the default of a new Settings.
			Assert.Equal(new Settings()["hrefcolor"].value, TestApp.VM.GetSettingValue("hrefcolor"));
		}
		finally { Reset(); }
	}

	[Fact]
	public void TheUIThemeFollowsTheThemeSettings()
	{
		try
		{
			ShowPage<SettingsPage>(() => FredaPageNavigation.GoToSettingsPage("behaviour"));
			Use("uitheme/rgb", "#FF008000");
			Use("uithemeisdark", "true");
			WaitForSetting("uithemeisdark", true);
			// The typed colour becomes the UI theme colour once the dark flag is on.
			Assert.Equal(Color.FromArgb("#FF008000"), MainViewModel.GetFredaUITheme());
			// A dark theme's background is the theme colour at a tenth of its strength: green 0x80 gives 0x0C.
			Assert.Equal("#FF000C00", FredaView.Instance.UiSolidBackgroundBrush.ToArgbHex(true));
			Assert.Equal(Colors.White, FredaView.Instance.UiForegroundBrush);
		}
		finally { Reset(); }
	}
}
