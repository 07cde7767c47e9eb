// Placeholders for the library area, dropped at merge: the members of the view-model and settings classes
// that the book model calls, with the signatures of shared/gaps/viewmodel.md 2.1-2.3 and library-data.md
// and trivial bodies. The real classes are written on the main branch.
using Freda_Maui.Common;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel
{
	public class BookViewModel : BindableBase
	{
		public string BookId { get; set; } = "";
		public string BookTitle { get; set; } = "";
		public string Author { get; set; } = "";
		public string Language { get; set; } = "";
		public string LocalFileName { get; set; } = "";
		public string FileExt { get; set; } = "";
		public string Source { get; set; } = "";
	}

	public partial class MainViewModel
	{
		public Bookmarks Bookmarks { get; set; }
		public Highlights Highlights { get; set; }

		public void ApplyBookAttributeAssignments(BookViewModel bvm, List<object> nameValuePairs, bool syncToOtherDevices)
		{
			for (int i = 0; i + 1 < nameValuePairs.Count; i += 2)
				typeof(BookViewModel).GetProperty((string)nameValuePairs[i])?.SetValue(bvm, nameValuePairs[i + 1]);
		}

		public void FireEventsForBookmarksChanged() { }
		public void FireEventsForHighlightsChanged() { }
	}
}

namespace Freda_Maui.Model
{
	public class Setting
	{
		public enum RTL { LTR, RTL }
		public enum PageNumberStyle { None, Page, Percent, ChapterAndPage, ChapterAndPageFromTotal }

		public static object ParseSettingValueForType(string settingName, Type t, string value) => t == typeof(string) ? value : t.IsEnum ? (Enum.TryParse(t, value, out object? e) ? e : null) : t == typeof(bool) ? (bool.TryParse(value, out bool b) ? b : null) : null;
		public static string SettingValueToString(object value, string settingName, bool friendly) => value?.ToString() ?? "";
		public static string SettingValueToKey(object value, string settingName) => value?.ToString() ?? "";
	}

	public class FredaStore
	{
		public class FredaStoreLock { }
	}
}
