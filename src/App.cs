using System.Security.Cryptography;
using System.Text;
using Freda_Maui.Model;
using Freda_Maui.Services;

using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;

namespace Freda_Maui;

public partial class App : Application
{
	private static readonly object _LogLock = new();

	/// <summary>
	/// True between OnSleep and OnResume; the reader draws nothing while it is set.
	/// </summary>
	public static bool ApplicationSuspended { get; set; }

	/// <summary>This device's id, from its Android id.</summary>
	public static string MyDeviceId => ExtendedDeviceInfo.DeviceId();

	public static string AppDataFolder => FileSystem.AppDataDirectory;
	public static string TempFolder => MakeFolder(Path.Combine(FileSystem.CacheDirectory, "temp"));
	public static string ThumbnailsFolder => MakeFolder(Path.Combine(AppDataFolder, "thumbnails"));
	// OpenBookCommand moves any book file whose path does not contain "bookcache" into this folder.
	public static string CachedBookFilesFolder => MakeFolder(Path.Combine(AppDataFolder, "bookcache"));

	public App()
	{
		LogMessage("INFO: App: starting");
		LogMessage($"INFO: App: data folder {AppDataFolder}, device {MyDeviceId}");
		FredaView.Instance = new FredaView();
		LogMessage("INFO: App: view created");
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		var shell = new AppShell();
		LogMessage("INFO: App: shell created with the start page");
		MainViewModel.CreateAndInitialise();
		return new Window(shell);
	}

	/// <summary>A book link that the system opens with the app: the book at that address is downloaded and opened.</summary>
	protected override void OnAppLinkRequestReceived(Uri uri)
	{
		base.OnAppLinkRequestReceived(uri);
		AppShell.OnceInitialised(() => MainViewModel.Instance.OpenBookCommand.Execute(uri));
	}

	protected override void OnSleep()
	{
		base.OnSleep();
		ApplicationSuspended = true;
		LogMessage("INFO: App.OnSleep: suspended");
	}

	protected override void OnResume()
	{
		base.OnResume();
		ApplicationSuspended = false;
		LogMessage("INFO: App.OnResume: resumed");
		BookReaderPage.OnAppResuming();
	}

	public static void LogMessage(string msg)
	{
		lock (_LogLock)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + msg);
		}
	}

	public static void LogMessage(string msg, Exception ex)
	{
		LogMessage(msg + " " + ex?.GetType().Name + ": " + ex?.Message);
	}

	/// <summary>
	/// A folder of its own for each book's extracted files; the book id may be a URI, so the folder is
	/// named from a hash of it.
	/// </summary>
	public static string BookTempFolder(string bookId)
	{
		string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bookId ?? ""))).Substring(0, 16);
		return MakeFolder(Path.Combine(FileSystem.CacheDirectory, "books", name));
	}

	private static string MakeFolder(string path)
	{
		Directory.CreateDirectory(path);
		return path;
	}

	/// <summary>Keeps the screen on whatever the user's setting, e.g. during a backup.</summary>
	public static void SetScreenAlwaysOn()
	{
		DeviceDisplay.Current.KeepScreenOn = true;
	}

	/// <summary>Puts the screen back under the user's keep-screen-on setting.</summary>
	public static void ApplyKeepScreenOnSetting()
	{
		DeviceDisplay.Current.KeepScreenOn = MainViewModel.Instance?.GetSettingValue("dontsleep") is bool b && b;
	}

	/// <summary>
	/// Makes the device settings among the names take effect on the activity: chosenorientation,
	/// fullscreenmode, dontsleep and brightness (the window's); other names are passed over. Runs on the UI thread.
	/// </summary>
	public static void ApplyDeviceSettings(IEnumerable<string> names)
	{
		foreach (string name in names)
		{
			switch (name)
			{
				case "chosenorientation":
					ExtendedDeviceInfo.RequestOrientation((MainViewModel.Instance?.GetSettingValue(name) as string) switch
					{
						"Landscape" => ExtendedDeviceInfo.DeviceInfoOrientation.Landscape,
						"Portrait" => ExtendedDeviceInfo.DeviceInfoOrientation.Portrait,
						_ => ExtendedDeviceInfo.DeviceInfoOrientation.User,
					});
					break;
				case "fullscreenmode":
					ExtendedDeviceInfo.SetImmersiveMode(MainViewModel.Instance?.GetSettingValue(name) is true);
					break;
				case "dontsleep":
					ApplyKeepScreenOnSetting();
					break;
				case "brightness":
					if (MainActivity.Instance?.Window is { } window)
					{
						var attributes = window.Attributes;
						attributes.ScreenBrightness = (MainViewModel.Instance?.GetSettingValue(name) as int? ?? 100) / 100f;
						window.Attributes = attributes;
					}
					break;
			}
		}
	}

	/// <summary>True when the app came from the store, which then handles the purchase; false when sideloaded.</summary>
	public static Task<bool> InstalledFromStoreAsync()
	{
		string? installer = Android.App.Application.Context.PackageManager.GetInstallerPackageName(MainActivity.Instance.PackageName);
		return Task.FromResult(installer == "com.android.vending");
	}
}
