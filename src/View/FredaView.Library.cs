using Freda_Maui.Model;
using Freda_Maui.ViewModel;

namespace Freda_Maui.View;

public partial class FredaView
{
	/// <summary>The menu text of the function, or the function's name when it has none.</summary>
	public static string GetMenuText(string function)
	{
		string text = GetLocalizedString("menutext_" + function);
		return string.IsNullOrEmpty(text) ? function : text;
	}

	private static Button NewPopupButton(string function, Action action)
	{
		var b = new Button { Text = GetMenuText(function), TextColor = Instance.UiForegroundBrush, BackgroundColor = Instance.UiSolidBackgroundBrush, BorderColor = Instance.UiForegroundBrush, BorderWidth = 1 };
		b.Clicked += (o, e) => action();
		return b;
	}

	/// <summary>Shows a popup of the views above a row of buttons; each button does its action, then closes the popup.</summary>
	internal static FredaPopupBox ShowButtonsPopup(string caption, object? showAt, IEnumerable<Microsoft.Maui.Controls.View> views, params (string function, Action action)[] buttons)
	{
		FredaPopupBox pop = new(true, caption, null, Instance.UiForegroundBrush, Instance.UiSolidBackgroundBrush, Instance.UiForegroundBrush);
		var row = new HorizontalStackLayout { Spacing = Instance.LayoutMargin };
		foreach (var (function, action) in buttons)
		{
			row.Children.Add(NewPopupButton(function, () => { action(); pop.Dismiss(); }));
		}
		var body = new VerticalStackLayout { WidthRequest = Instance.LayoutUnit * 6, Spacing = Instance.LayoutMargin };
		foreach (var v in views.Append(row))
		{
			body.Children.Add(v);
		}
		ShowPopup(pop.WithContent(body), showAt, null, null);
		return pop;
	}

	/// <summary>
	/// Edits a book's title, author and tags (comma separated). The changes go through the edit and
	/// tag commands, so they are journalled and saved.
	/// </summary>
	public static void ShowEditBookPopup(BookViewModel bvm, object? showAt)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var title = new Entry { Text = bvm.BookTitle, Placeholder = GetMenuText("title"), TextColor = Instance.UiForegroundBrush };
			var author = new Entry { Text = bvm.Author, Placeholder = GetMenuText("author"), TextColor = Instance.UiForegroundBrush };
			var tags = new Entry { Text = bvm.TagsAsString, Placeholder = GetMenuText("tag"), TextColor = Instance.UiForegroundBrush };
			ShowButtonsPopup(GetMenuText("edit"), showAt, new[] { title, author, tags },
				("save", () => EditBook(bvm, title.Text, author.Text, tags.Text)), ("cancel", () => { }));
		});
	}

	/// <summary>Applies an edit of the popup: the title and author that changed, then the tags added and removed.</summary>
	public static void EditBook(BookViewModel bvm, string title, string author, string tagsText)
	{
		var vm = MainViewModel.Instance;
		var attributes = new List<object> { bvm.BookId };
		if (title != bvm.BookTitle) attributes.AddRange(new object[] { "BookTitle", title ?? "" });
		if (author != bvm.Author) attributes.AddRange(new object[] { "Author", author ?? "" });
		if (attributes.Count > 1) vm.EditBookCommand.Execute(attributes);
		var tags = (tagsText ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToList();
		var added = tags.Where(t => !bvm.Tags.Contains(t)).ToList();
		var removed = bvm.Tags.Where(t => !tags.Contains(t)).ToList();
		if (added.Count > 0) vm.AddTagsCommand.Execute(new List<string> { bvm.BookId }.Concat(added).ToList());
		if (removed.Count > 0) vm.RemoveTagsCommand.Execute(new List<string> { bvm.BookId }.Concat(removed).ToList());
	}

	/// <summary>Asks whether to delete the books, and deletes each through the delete command.</summary>
	public static void ShowMultipleDeletePopup(IEnumerable<LibraryListItem> items, object? showAt)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var books = items.OfType<BookViewModel>().ToList();
			var message = new Label { Text = string.Format(GetLocalizedString("FredaLibrary_DeleteMultipleMessage"), books.Count), TextColor = Instance.UiForegroundBrush };
			ShowButtonsPopup(GetMenuText("delete"), showAt, new[] { message },
				("delete", () => { foreach (var bvm in books) MainViewModel.Instance.DeleteBookCommand.Execute(bvm.BookId); }), ("cancel", () => { }));
		});
	}

	/// <summary>Asks whether to download the books that are not downloaded yet, and downloads each through the download command.</summary>
	public static void ShowMultipleDownloadPopup(IEnumerable<LibraryListItem> items, string title, object? showAt)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var books = items.OfType<BookViewModel>().Where(b => !b.IsDownloaded).ToList();
			var list = new Label { Text = string.Join("\n", books.Select(b => b.BookTitle)), TextColor = Instance.UiForegroundBrush };
			ShowButtonsPopup(string.IsNullOrEmpty(title) ? GetMenuText("downloadselected") : title, showAt, new[] { list },
				("download", () => { foreach (var bvm in books) MainViewModel.Instance.DownloadBookCommand.Execute(bvm.BookId); }), ("cancel", () => { }));
		});
	}

	/// <summary>Tells the user that the book could not be downloaded and opened.</summary>
	public static void ShowBookFailedToDownloadAndOpenPopup(string title)
	{
		App.LogMessage("INFO: FredaView.ShowBookFailedToDownloadAndOpenPopup: " + title);
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var message = new Label { Text = string.Format(GetLocalizedString("PopupMessage_OpenFailed"), title), TextColor = Instance.UiForegroundBrush };
			ShowButtonsPopup(title, null, new[] { message }, ("close", () => { }));
		});
	}

	/// <summary>Tells the user that the book is being downloaded; the message goes when the download ends.</summary>
	public static void ShowBookDownloadStartedMessage(string bookId)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var bvm = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == bookId);
			if (bvm == null) return;
			var message = new Label { Text = GetLocalizedString("FredaLibrary_DownloadProgressStarted"), TextColor = Instance.UiForegroundBrush };
			var pop = ShowButtonsPopup(bvm.BookTitle, null, new[] { message }, ("close", () => { }));
			EventHandler<FredaDownloadEventArgs>? ended = null;
			ended = (o, e) =>
			{
				bvm.DownloadTerminated -= ended;
				pop.Dismiss();
			};
			bvm.DownloadTerminated += ended;
		});
	}
}
