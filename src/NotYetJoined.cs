// Not yet joined: placeholders for members that joined code calls and whose own code comes with a later
// issue (the licence popups, downloads and sources, bookmarks and highlights). Each goes when its own
// code joins; none of them does the work it stands for.
using Freda_Maui.Model;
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
	}
}

namespace Freda_Maui.View.Pages
{
	// The bookmarks, highlights and reading-modes issues
	public partial class BookReaderPage
	{
		void ShowHighlightPopup(Highlight h, Point p) => App.LogMessage("INFO: BookReaderPage: highlights are not joined yet");
		void SetHighlightOnCurrentLocation(bool showPopup) => App.LogMessage("INFO: BookReaderPage: highlights are not joined yet");
		void SetBookmarkOnCurrentSelection(bool isNote, Point p) => App.LogMessage("INFO: BookReaderPage: bookmarks are not joined yet");
		void SetBookmarkOnCurrentPage(bool isNote, Point p) => App.LogMessage("INFO: BookReaderPage: bookmarks are not joined yet");
		void ShowBookmarkPopup(Bookmark b, bool isNew, Point p, object? other) => App.LogMessage("INFO: BookReaderPage: bookmarks are not joined yet");
		void ShowReadingModePopup(Point p) => App.LogMessage("INFO: BookReaderPage: reading modes are not joined yet");
	}
}

namespace Freda_Maui.ViewModel
{
	// The sources issue: SourceViewModel.cs
	public class SourceViewModel
	{
		public string SourceName => "";
	}
}

namespace Freda_Maui.Model
{
	// The sources issue: FolderBookSource.cs
	public static class FolderBookSource
	{
		public static string BookIdForFileResult(string fullPath) => fullPath;
		public static List<object> GetBookAttributesForFileResult(FileResult fr, string sourceName) => new List<object>();
	}
}
