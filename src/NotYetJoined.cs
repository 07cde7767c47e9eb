// Not yet joined: placeholders for members whose own files do not compile yet (the book model, downloads,
// the licence popups), so that the parts that call them can join the build. Each goes
// when its own file joins; none of them does the work it stands for.
using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.View
{
	public partial class FredaView
	{
		// FredaView.cs
		internal static void ShowLicenceManagementPopup(object? showAt = null)
		{
			App.LogMessage("INFO: FredaView.ShowLicenceManagementPopup: the licence popups are not joined yet");
		}

		// The downloads issue
		public static void ShowMultipleDownloadPopup(IEnumerable<LibraryListItem> items, string title, object? showAt)
		{
			App.LogMessage("INFO: FredaView.ShowMultipleDownloadPopup: downloads are not joined yet");
		}
	}
}

namespace Freda_Maui.ViewModel
{
	// The downloads and sources issues: DownloadBookCommand.cs, WebsiteBookSource
	public partial class MainViewModel
	{
		public FredaUiCommand DownloadAndOpenBookCommand { get; } = new FredaUiCommand(o => App.LogMessage("INFO: MainViewModel.DownloadAndOpenBookCommand: downloads are not joined yet"));
	}

	public static class WebsiteBookSource
	{
		public static string BookIdForUri(Uri uri) => uri.ToString();
	}
}

namespace Freda_Maui.Model
{
	// DownloadManager.cs
	public class DownloadTask
	{
		public enum State { Unknown, Queued, Started, Aborted, Failed, Succeeded }
	}
}
