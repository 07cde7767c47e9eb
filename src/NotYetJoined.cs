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

namespace Freda_Maui.Model
{
	// SynologyBookSource.cs (the cloud sources issue): what the sources list keeps of a Synology source
	public partial class SynologyBookSource : BookSource
	{
		public const string SourceTypeName = "Synology";
		private string _host, _currentEntryPath;
		private int _port;
		private bool _isHttps;
		private long _lastDownloadTicks;

		public SynologyBookSource(string name, bool isHidden, string host, int port, bool isHttps, string currentEntryPath, long lastDownloadTicks) : base(name, isHidden)
		{
			(_host, _port, _isHttps, _currentEntryPath, _lastDownloadTicks) = (host, port, isHttps, currentEntryPath, lastDownloadTicks);
		}

		public override string CreateStringFromSource() => Line(_host, _port, _isHttps, _currentEntryPath, _lastDownloadTicks);
		public override string GetSourceTypeName() => SourceTypeName;
		public string GetHost() => _host;
		public int GetPort() => _port;
		public bool GetIsHttps() => _isHttps;
		public void SetHost(string h) => _host = h;
		public void SetPort(int p) => _port = p;
		public void SetIsHttps(bool i) => _isHttps = i;
	}
}
