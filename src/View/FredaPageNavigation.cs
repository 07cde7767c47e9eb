using Freda_Maui.Model;
using Freda_Maui.View.Pages;

namespace Freda_Maui.View;

/// <summary>
/// Moves between the app's pages through the shell, and lays out the start page's panorama of
/// content views.
/// </summary>
public static class FredaPageNavigation
{
	public class PageDetails
	{
		public PageDetails(Type contentViewType)
		{
			ContentViewType = contentViewType;
		}

		public Type ContentViewType { get; }
	}

	/// <summary>The content views of the start page's panorama, left to right.</summary>
	private static readonly PageDetails[] StartPagePanels =
	{
		new PageDetails(typeof(BookListContentView)),
		new PageDetails(typeof(SettingsContentView)),
		new PageDetails(typeof(SourceListContentView)),
		new PageDetails(typeof(BackupRestoreContentView)),
	};

	private static Shell? AppShellInstance => Shell.Current ?? AppShell.Static;

	/// <summary>Puts each panel that is not there yet into the start page's panorama.</summary>
	public static void ApplyToStartPage(StartPage page)
	{
		foreach (var details in StartPagePanels)
		{
			if (page.contentPanorama.Children.Any(c => c.GetType() == details.ContentViewType))
			{
				continue;
			}
			var view = (ContentView)Activator.CreateInstance(details.ContentViewType)!;
			page.contentPanorama.Children.Add(view);
			FredaView.Instance.FredaOnContentViewLoaded((IFredaContentView)view, page);
		}
		App.LogMessage($"INFO: FredaPageNavigation: start page panorama has {page.contentPanorama.Children.Count} content view(s)");
	}

	public static bool NavigationStackIncludesBookReaderPage =>
		AppShellInstance?.Navigation.NavigationStack.Any(p => p?.GetType().Name == "BookReaderPage") ?? false;

	public static void GoBack()
	{
		GoTo("..");
	}

	public static void GoToBookReaderPage()
	{
		GoTo("reader");
	}

	/// <summary>The settings page at the section of that key (its menu function, e.g. "textappearance").</summary>
	public static void GoToSettingsPage(string section)
	{
		GoTo("settings?section=" + Uri.EscapeDataString(section));
	}

	public static void GoToBookDetailPage(string bookId)
	{
		GoTo("bookdetail?bookid=" + Uri.EscapeDataString(bookId));
	}

	public static void GoFromSourcesListPageToSourceNavigatorPage(string sourceName)
	{
		GoTo("sourcenavigator?source=" + Uri.EscapeDataString(sourceName));
	}

	/// <summary>Goes to the route on the UI thread; the shell unescapes the query values it hands to the page.</summary>
	public static void GoTo(string route)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(async () =>
		{
			try
			{
				App.LogMessage("INFO: FredaPageNavigation: going to " + route);
				await AppShellInstance!.GoToAsync(route);
			}
			catch (Exception ex)
			{
				App.LogMessage("ERROR: FredaPageNavigation.GoTo: can't go to " + route, ex);
			}
		});
	}
}
