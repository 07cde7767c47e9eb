namespace Freda_Maui.Model;

/// <summary>
/// Runs work on the UI thread or off it. The UI dispatcher is the one the App was created with.
/// </summary>
public static class DispatcherHelper
{
	private static IDispatcher? _UIDispatcher;

	private static IDispatcher UIDispatcher => _UIDispatcher ??= Application.Current?.Dispatcher ?? Dispatcher.GetForCurrentThread();

	public static bool UIDispatcherHasThreadAccess => !UIDispatcher.IsDispatchRequired;

	/// <summary>Runs the action now when on the UI thread, else queues it there.</summary>
	public static void CheckBeginInvokeOnUI(Action action)
	{
		if (UIDispatcherHasThreadAccess)
		{
			Run(action);
		}
		else
		{
			UIDispatcher.Dispatch(() => Run(action));
		}
	}

	/// <summary>Queues the action on the UI thread, even when already there.</summary>
	public static void RunAsyncOnUI(Action action)
	{
		UIDispatcher.Dispatch(() => Run(action));
	}

	public static void RunAsyncOnUI(Func<Task> action)
	{
		UIDispatcher.Dispatch(async () =>
		{
			try
			{
				await action();
			}
			catch (Exception ex)
			{
				App.LogMessage("ERROR: DispatcherHelper.RunAsyncOnUI: exception", ex);
			}
		});
	}

	public static Task RunAsyncTaskOnUIAsync(Func<Task> action)
	{
		return UIDispatcher.DispatchAsync(action);
	}

	public static void RunOnNewThread(Action action)
	{
		Task.Run(() => Run(action));
	}

	public static Task RunOnNewThreadAsync(Action action)
	{
		return Task.Run(() => Run(action));
	}

	/// <summary>Runs the action now when off the UI thread, else on a new thread.</summary>
	public static void CheckRunOnNonUIThread(Action action)
	{
		if (UIDispatcherHasThreadAccess)
		{
			RunOnNewThread(action);
		}
		else
		{
			Run(action);
		}
	}

	public static Task SleepAsync(int milliseconds) => Task.Delay(milliseconds);

	public static Task SleepRandomAsync(int minMilliseconds, int maxMilliseconds) => Task.Delay(Random.Shared.Next(minMilliseconds, maxMilliseconds));

	public static void Sleep(int milliseconds) => Thread.Sleep(milliseconds);

	public static void StartRepeatingTimer(ref System.Threading.Timer timer, int intervalMilliseconds, Action tick)
	{
		StopTimer(ref timer);
		timer = new System.Threading.Timer(_ => Run(tick), null, intervalMilliseconds, intervalMilliseconds);
	}

	public static void StopTimer(ref System.Threading.Timer timer)
	{
		timer?.Dispose();
		timer = null;
	}

	private static void Run(Action action)
	{
		try
		{
			action();
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: DispatcherHelper: exception in dispatched action", ex);
		}
	}
}
