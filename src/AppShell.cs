using Freda_Maui.View;
using Freda_Maui.View.Pages;

namespace Freda_Maui;

/// <summary>
/// The app's shell: the start page as its root and a route for each other page.
/// </summary>
public class AppShell : Shell
{
	public static AppShell? Static { get; private set; }

	public AppShell()
	{
		Static = this;
		FlyoutBehavior = FlyoutBehavior.Disabled;
		Items.Add(new ShellContent { Route = "start", Content = new StartPage() });
		Routing.RegisterRoute("booklist", typeof(BookListPage));
		Routing.RegisterRoute("bookdetail", typeof(BookDetailPage));
		Routing.RegisterRoute("reader", typeof(BookReaderPage));
		Routing.RegisterRoute("settings", typeof(SettingsPage));
		Routing.RegisterRoute("sourcelist", typeof(SourceListPage));
		Routing.RegisterRoute("sourcenavigator", typeof(SourceNavigatorPage));
		Routing.RegisterRoute("backuprestore", typeof(BackupRestorePage));
	}

	/// <summary>Runs the action once the shell and the view model are initialised: now, or then.</summary>
	public static void OnceInitialised(Action action)
	{
		FredaView.OnceViewAndModelInitialised(action);
	}
}
