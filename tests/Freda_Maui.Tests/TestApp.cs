using Freda_Maui;
using Freda_Maui.Stubs.Host;
using Freda_Maui.ViewModel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Freda_Maui.Tests;

/// <summary>
/// Starts the app once per test run as the host does: the device host in a fresh data folder, the
/// MAUI app at a phone size, and a wait until MainViewModel is initialised.
/// </summary>
public static class TestApp
{
	private static readonly Lazy<Application> _App = new(() =>
	{
		string data = Path.Combine(Path.GetTempPath(), "freda-tests-" + Guid.NewGuid().ToString("N"));
		DeviceHost.Install(data);
		new MainActivity();
		var app = DeviceHost.StartApp(MauiProgram.CreateMauiApp);
		WaitFor(() => MainViewModel.Instance?.isInitialised ?? false);
		return app;
	});

	public static Application App => _App.Value;

	public static MainViewModel VM => App != null ? MainViewModel.Instance : null;

	/// <summary>Runs on the UI thread and waits for the queued work that follows.</summary>
	public static T OnUI<T>(Func<T> f)
	{
		var r = DeviceHost.Dispatcher.Invoke(f);
		DeviceHost.Dispatcher.Drain();
		return r;
	}

	public static void OnUI(Action a) => OnUI(() => { a(); return 0; });

	public static void WaitFor(Func<bool> condition, int seconds = 30)
	{
		var until = DateTime.UtcNow.AddSeconds(seconds);
		while (!condition())
		{
			if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
			Thread.Sleep(20);
		}
		DeviceHost.Dispatcher.Drain();
	}
}
