// Not yet joined: placeholders for members that joined code calls and whose own code comes with a later
// issue (downloads and sources, bookmarks and highlights). Each goes when its own
// code joins; none of them does the work it stands for.
using Freda_Maui.Model;
using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.View.Pages
{
	// The bookmarks and highlights issues
	public partial class BookReaderPage
	{
		void ShowHighlightPopup(Highlight h, Point p) => App.LogMessage("INFO: BookReaderPage: highlights are not joined yet");
		void SetHighlightOnCurrentLocation(bool showPopup) => App.LogMessage("INFO: BookReaderPage: highlights are not joined yet");
		void SetBookmarkOnCurrentSelection(bool isNote, Point p) => App.LogMessage("INFO: BookReaderPage: bookmarks are not joined yet");
		void SetBookmarkOnCurrentPage(bool isNote, Point p) => App.LogMessage("INFO: BookReaderPage: bookmarks are not joined yet");
		void ShowBookmarkPopup(Bookmark b, bool isNew, Point p, object? other) => App.LogMessage("INFO: BookReaderPage: bookmarks are not joined yet");
	}
}
