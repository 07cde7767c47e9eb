using Freda_Maui.Common;
using Freda_Maui.Model;
using Freda_Maui.View;

namespace Freda_Maui.ViewModel;

/// <summary>
/// The app's one view model: the library, sources, settings and the open book, and the commands
/// that change them. Pages bind to MainViewModel.Instance.
/// </summary>
public partial class MainViewModel : BindableBase
{
	public static MainViewModel Instance { get; private set; }

	/// <summary>Commands do nothing until this is set, at the end of initialisation.</summary>
	public bool isInitialised;

	public FredaView ViewInstance => FredaView.Instance;

	private bool _PremiumFeaturesLocked = true;
	public bool PremiumFeaturesLocked { get => _PremiumFeaturesLocked; set => SetProperty(ref _PremiumFeaturesLocked, value); }

	private static readonly Color DefaultUITheme = Color.FromRgb(0x1E, 0x5A, 0xA0);

	public static Color GetFredaUITheme()
	{
		return Instance?.GetSettingValue("uitheme") as Color ?? DefaultUITheme;
	}

	public static bool GetFredaUIThemeIsDark()
	{
		return Instance?.GetSettingValue("uithemeisdark") is bool b && b;
	}

	/// <summary>
	/// Creates the instance and initialises it off the UI thread; when done, the actions waiting for
	/// the view and model and for the shell run on the UI thread.
	/// </summary>
	public static void CreateAndInitialise()
	{
		Instance = new MainViewModel();
		DispatcherHelper.RunOnNewThread(() =>
		{
			Instance.Initialise();
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				Instance.isInitialised = true;
				App.LogMessage("INFO: MainViewModel: initialised");
				FredaView.Instance.ApplyThemeColours(GetFredaUITheme(), GetFredaUIThemeIsDark());
				FredaView.ViewAndModelInitialised();
				AppShell.Initialised();
			});
		});
	}

	private void Initialise()
	{
		App.LogMessage("INFO: MainViewModel: loading settings, library, sources and presets");
	}

	public object? GetSettingValue(string name)
	{
		return null;
	}
}
