/*
 * Drives the app's device settings through the view model's apply-setting command on the UI
 * thread, then checks what they do to the Android activity's window: requested orientation, system
 * bar visibility, window flags and screen brightness. Each test changes settings inside try and
 * resets them in finally. This matters because the settings are stored and applied again at
 * restart, so a value left behind would reach later tests. The media test wraps the host's log
 * delegate to record player states, then restores it and clears every popup still open.
 */
using Android.Content.PM;
using Android.Views;
using Freda_Maui.Stubs.Host;
using Freda_Maui.View;

namespace Freda_Maui.Tests;

/// <summary>The device settings on the activity's window and the media viewer of a book.</summary>
public class DeviceTests
{
	/// <summary>
	/// Looked up through MainActivity.Instance on each access rather than cached.
	/// </summary>
	static Android.Views.Window Window => MainActivity.Instance.Window;

	/// <summary>
	/// True only when the decor view's current root insets report the system bars visible. This
	/// reads the window's live state, not the fullscreen setting.
	/// </summary>
	static bool BarsShown => Window.DecorView.RootWindowInsets.IsVisible(WindowInsets.Type.SystemBars());

	/// <summary>
	/// Wraps the setting as a (name, value) tuple for the apply-setting command. The tests read the
	/// window right after calling this, so they depend on OnUI having run the action by the time it
	/// returns.
	/// </summary>
	internal static void Apply(string name, object value) => TestApp.OnUI(() => TestApp.VM.ApplySettingCommand.Execute(new Tuple<string, object>(name, value)));

	[Fact]
	public void DeviceSettingsReachTheWindowWhenChangedAtStartAndByTheMenuToggle()
	{
		// Evaluated only to obtain the view model, and outside the try, so the finally block's
		// resets run only once the view model exists.
		_ = TestApp.VM;
		try
		{
			Apply("chosenorientation", "Landscape");
			Apply("fullscreenmode", true);
			Apply("dontsleep", true);
			// Each setting has its own window effect: landscape sets the requested orientation,
			// fullscreen hides the system bars and sets the Fullscreen flag, and don't-sleep sets
			// KeepScreenOn.
			Assert.Equal(ScreenOrientation.Landscape, MainActivity.Instance.RequestedOrientation);
			Assert.False(BarsShown);
			Assert.True(Window.Attributes.Flags.HasFlag(WindowManagerFlags.Fullscreen));
			Assert.True(Window.Attributes.Flags.HasFlag(WindowManagerFlags.KeepScreenOn));
			Apply("dontsleep", false);
			// Turning don't-sleep off is checked through DeviceDisplay rather than through the
			// window flags.
			Assert.False(DeviceDisplay.Current.KeepScreenOn);

			// At start-up the stored settings are applied anew.
			MainActivity.Instance.RequestedOrientation = ScreenOrientation.Unspecified;
			// With the orientation reset and the bars shown by hand, the next two asserts can pass
			// only if the restart applies the stored settings again.
			TestApp.OnUI(() => Window.InsetsController.Show(WindowInsets.Type.SystemBars()));
			TestApp.Restart();
			Assert.Equal(ScreenOrientation.Landscape, MainActivity.Instance.RequestedOrientation);
			Assert.False(BarsShown);

			var page = TestApp.Open();
			// Each togglefullscreen flips the current window state, so the first call shows the
			// bars and the second hides them again.
			TestApp.OnUI(() => page.ObeyCommandText("togglefullscreen", null));
			Assert.True(BarsShown);
			TestApp.OnUI(() => page.ObeyCommandText("togglefullscreen", null));
			Assert.False(BarsShown);
		}
		finally
		{
			// Automatic is the value that maps to ScreenOrientation.User, as the asserts after the
			// block show.
			Apply("chosenorientation", "Automatic");
			Apply("fullscreenmode", false);
			Apply("dontsleep", false);
		}
		// These asserts come after finally so that the resets themselves are checked.
		Assert.Equal(ScreenOrientation.User, MainActivity.Instance.RequestedOrientation);
		Assert.True(BarsShown);
	}

	[Fact]
	public void TapActionsStepTheWindowBrightnessAndToggleTheSwipeAction()
	{
		var page = TestApp.Open();
		// Point (1,1) lies in the canvas's top left corner, the area whose tap action comes from
		// tapcornertopleftaction.
		void TapTopLeft() => TestApp.OnUI(() => page.canvasGrid.RaiseTap(new Point(1, 1)));
		try
		{
			Apply("brightness", 50);
			Apply("tapcornertopleftaction", "BrightnessUp");
			TapTopLeft();
			Assert.Equal(60, TestApp.VM.GetSettingValue("brightness"));
			// Starting from 50, one BrightnessUp tap gives 60. The window's ScreenBrightness is
			// that percentage over 100, so 0.6, compared to three decimal places.
			Assert.Equal(0.6f, Window.Attributes.ScreenBrightness, 3);
			Apply("tapcornertopleftaction", "ToggleSwipeAction");
			// ToggleSwipeAction switches swipeaction between ChangePage and SwipeIgnored, so two
			// taps bring it back to ChangePage.
			TapTopLeft();
			Assert.Equal("SwipeIgnored", TestApp.VM.GetSettingValue("swipeaction"));
			TapTopLeft();
			Assert.Equal("ChangePage", TestApp.VM.GetSettingValue("swipeaction"));
		}
		finally
		{
			Apply("brightness", 100);
			// The corner goes back to PageBackward. swipeaction needs no reset, because the two
			// toggles left it at ChangePage.
			Apply("tapcornertopleftaction", "PageBackward");
		}
	}

	[Fact]
	public void TappingAnAudioItemOpensTheViewerWhosePlayerPlaysUntilItClosesAndThatSharesAndSavesIt()
	{
		// These bytes only have to round-trip: each later check compares them with a file written
		// from the book.
		byte[] sound = System.Text.Encoding.UTF8.GetBytes("not really a song");
		// Builds a one-chapter EPUB whose single page holds an audio element pointing at bird.mp3.
		// Its fallback text supplies the page's first words.
		byte[] epub = TestApp.Zip(("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"content.opf\"/></rootfiles></container>"),
			("content.opf", "<package><metadata/><manifest><item id=\"a\" href=\"a.xhtml\"/></manifest><spine><itemref idref=\"a\"/></spine></package>"),
			("a.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><p><audio controls=\"controls\"><source src=\"bird.mp3\"/>Listen to the bird</audio></p></body></html>"),
			("bird.mp3", sound));
		var page = TestApp.Open("media.epub", epub);
		var log = new List<string>();
		var hostLog = DeviceHost.Log;
		// The host log is wrapped, not replaced, so every line still reaches the previous handler.
		// The list is locked on each access.
		DeviceHost.Log = line => { lock (log) log.Add(line); hostLog(line); };
		try
		{
			// The first word of the page, "Listen", sits at its top left, inside the padding of 16.
			TestApp.WaitFor(() => { TestApp.OnUI(() => page.canvasGrid.RaiseTap(new Point(30, 28))); return FredaView.GetTopPopup(null) != null; }, 10);
			// The player, which plays only on the page shown: ▶ ⏸ ⏹ ▶, then closing the viewer stops it.
			var imageButtons = TestApp.InTopPopup<ImageButton>();
			// Clicks every image button and then the first one again, which gives play, pause,
			// stop and play. This depends on the popup listing its buttons in that order.
			foreach (var b in imageButtons.Append(imageButtons[0])) TestApp.OnUI(() => ((IButtonController)b).SendClicked());
			// Closing the viewer logs the final Stopped.
			TestApp.Press("Cancel");
			string[] played;
			// A player line reads "[MediaElement] state path". The second word is the state, and
			// the third part of a three-way split is the media file path.
			lock (log) played = log.Where(l => l.StartsWith("[MediaElement]")).ToArray();
			Assert.Equal(new[] { "Playing", "Paused", "Stopped", "Playing", "Stopped" }, played.Select(l => l.Split(' ')[1]));
			string media = played[0].Split(' ', 3)[2];
			// The player was given a file extracted from the book, and that file must hold the
			// audio bytes exactly.
			Assert.Equal(sound, File.ReadAllBytes(media));
			TestApp.OnUI(() => page.canvasGrid.RaiseTap(new Point(30, 28)));
			TestApp.OnUI(() => ((IButtonController)TestApp.InTopPopup<FredaMenuButton>().First()).SendClicked());
			// The host puts shared files into an outbox folder under its data folder, under the
			// extracted file's name. WaitFor polls because the file appears only after sharing
			// finishes.
			string shared = Path.Combine(DeviceHost.DataFolder, "outbox", Path.GetFileName(media));
			TestApp.WaitFor(() => File.Exists(shared));
			Assert.Equal(sound, File.ReadAllBytes(shared));
			TestApp.OnUI(() => page.canvasGrid.RaiseTap(new Point(30, 28)));
			// The second menu button saves the media into the app data folder under a fixed name.
			TestApp.OnUI(() => ((IButtonController)TestApp.InTopPopup<FredaMenuButton>().ElementAt(1)).SendClicked());
			Assert.Equal(sound, File.ReadAllBytes(Path.Combine(App.AppDataFolder, "Freda Book Media.mp3")));
			// Leaving the reader with the player playing closes the viewer, which stops it.
			int before;
			// The log length taken here lets the final assertion look only at states logged after
			// this point.
			lock (log) before = log.Count;
			TestApp.OnUI(() => page.canvasGrid.RaiseTap(new Point(30, 28)));
			TestApp.OnUI(() => ((IButtonController)TestApp.InTopPopup<ImageButton>()[0]).SendClicked());
			// Going back from the reader while the player plays must close the viewer, and that
			// must log Stopped.
			TestApp.OnUI(() => Shell.Current.SendBackButtonPressed());
			lock (log) Assert.Equal(new[] { "Playing", "Stopped" }, log.Skip(before).Where(l => l.StartsWith("[MediaElement]")).Select(l => l.Split(' ')[1]));
		}
		finally
		{
			// The log is restored first so no later test writes into this list. Then popups left
			// open by a failed assertion are cleared from the top down.
			DeviceHost.Log = hostLog;
			TestApp.OnUI(() => { while (FredaView.GetTopPopup(null) is { } top) FredaView.ClearPopup(top); });
		}
	}
}
