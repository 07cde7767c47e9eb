using Android.Content.PM;
using Android.Views;
using Freda_Maui.View.Pages;

namespace Freda_Maui.Tests;

/// <summary>The device settings on the activity's window, the keyboard modifiers and the media viewer of a book.</summary>
public class DeviceTests
{
	static Android.Views.Window Window => MainActivity.Instance.Window;

	static bool BarsShown => Window.DecorView.RootWindowInsets.IsVisible(WindowInsets.Type.SystemBars());

	static void Apply(string name, object value) => TestApp.OnUI(() => TestApp.VM.ApplySettingCommand.Execute(new Tuple<string, object>(name, value)));

	[Fact]
	public void DeviceSettingsReachTheWindowWhenChangedAtStartAndByTheMenuToggle()
	{
		_ = TestApp.VM;
		try
		{
			Apply("chosenorientation", "Landscape");
			Apply("fullscreenmode", true);
			Apply("dontsleep", true);
			Assert.Equal(ScreenOrientation.Landscape, MainActivity.Instance.RequestedOrientation);
			Assert.False(BarsShown);
			Assert.True(Window.Attributes.Flags.HasFlag(WindowManagerFlags.Fullscreen));
			Assert.True(Window.Attributes.Flags.HasFlag(WindowManagerFlags.KeepScreenOn));
			Apply("dontsleep", false);
			Assert.False(DeviceDisplay.Current.KeepScreenOn);
			TestApp.OnUI(() => App.SetScreenAlwaysOn());
			Assert.True(DeviceDisplay.Current.KeepScreenOn);
			TestApp.OnUI(() => App.ApplyKeepScreenOnSetting());
			Assert.False(DeviceDisplay.Current.KeepScreenOn);

			// At start-up the stored settings are applied anew.
			MainActivity.Instance.RequestedOrientation = ScreenOrientation.Unspecified;
			TestApp.OnUI(() => Window.InsetsController.Show(WindowInsets.Type.SystemBars()));
			TestApp.Restart();
			Assert.Equal(ScreenOrientation.Landscape, MainActivity.Instance.RequestedOrientation);
			Assert.False(BarsShown);

			var page = ReaderTests.Open();
			TestApp.OnUI(() => page.ObeyCommandText("togglefullscreen", null));
			Assert.True(BarsShown);
			TestApp.OnUI(() => page.ObeyCommandText("togglefullscreen", null));
			Assert.False(BarsShown);
		}
		finally
		{
			Apply("chosenorientation", "Automatic");
			Apply("fullscreenmode", false);
			Apply("dontsleep", false);
		}
		Assert.Equal(ScreenOrientation.User, MainActivity.Instance.RequestedOrientation);
		Assert.True(BarsShown);
	}
}
