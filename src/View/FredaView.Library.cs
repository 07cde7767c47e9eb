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

	private static FredaPopupBox NewPopup(string caption, Microsoft.Maui.Controls.View content)
	{
		var pop = new FredaPopupBox(true, caption, null, Instance.UiForegroundBrush, Instance.UiSolidBackgroundBrush, Instance.UiForegroundBrush);
		return pop.WithContent(content);
	}

	private static Button NewPopupButton(string function, Action action)
	{
		var b = new Button { Text = GetMenuText(function), TextColor = Instance.UiForegroundBrush, BackgroundColor = Instance.UiSolidBackgroundBrush, BorderColor = Instance.UiForegroundBrush, BorderWidth = 1 };
		b.Clicked += (o, e) => action();
		return b;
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
			FredaPopupBox pop = null;
			var ok = NewPopupButton("save", () =>
			{
				EditBook(bvm, title.Text, author.Text, tags.Text);
				pop.Dismiss();
			});
			var cancel = NewPopupButton("cancel", () => pop.Dismiss());
			pop = NewPopup(GetMenuText("edit"), new VerticalStackLayout
			{
				WidthRequest = Instance.LayoutUnit * 6,
				Spacing = Instance.LayoutMargin,
				Children = { title, author, tags, new HorizontalStackLayout { Spacing = Instance.LayoutMargin, Children = { ok, cancel } } },
			});
			ShowPopup(pop, showAt, null, null);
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
			FredaPopupBox pop = null;
			var ok = NewPopupButton("delete", () =>
			{
				foreach (var bvm in books) MainViewModel.Instance.DeleteBookCommand.Execute(bvm.BookId);
				pop.Dismiss();
			});
			var cancel = NewPopupButton("cancel", () => pop.Dismiss());
			var message = new Label { Text = string.Format(GetLocalizedString("FredaLibrary_DeleteMultipleMessage"), books.Count), TextColor = Instance.UiForegroundBrush };
			pop = NewPopup(GetMenuText("delete"), new VerticalStackLayout
			{
				WidthRequest = Instance.LayoutUnit * 6,
				Spacing = Instance.LayoutMargin,
				Children = { message, new HorizontalStackLayout { Spacing = Instance.LayoutMargin, Children = { ok, cancel } } },
			});
			ShowPopup(pop, showAt, null, null);
		});
	}

	/// <summary>Asks whether to download the books that are not downloaded yet, and downloads each through the download command.</summary>
	public static void ShowMultipleDownloadPopup(IEnumerable<LibraryListItem> items, string title, object? showAt)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var books = items.OfType<BookViewModel>().Where(b => !b.IsDownloaded).ToList();
			FredaPopupBox pop = null;
			var ok = NewPopupButton("download", () =>
			{
				foreach (var bvm in books) MainViewModel.Instance.DownloadBookCommand.Execute(bvm.BookId);
				pop.Dismiss();
			});
			var cancel = NewPopupButton("cancel", () => pop.Dismiss());
			var list = new Label { Text = string.Join("\n", books.Select(b => b.BookTitle)), TextColor = Instance.UiForegroundBrush };
			pop = NewPopup(string.IsNullOrEmpty(title) ? GetMenuText("downloadselected") : title, new VerticalStackLayout
			{
				WidthRequest = Instance.LayoutUnit * 6,
				Spacing = Instance.LayoutMargin,
				Children = { list, new HorizontalStackLayout { Spacing = Instance.LayoutMargin, Children = { ok, cancel } } },
			});
			ShowPopup(pop, showAt, null, null);
		});
	}

	/// <summary>Tells the user that the book could not be downloaded and opened.</summary>
	public static void ShowBookFailedToDownloadAndOpenPopup(string title)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			FredaPopupBox pop = null;
			var message = new Label { Text = string.Format(GetLocalizedString("PopupMessage_OpenFailed"), title), TextColor = Instance.UiForegroundBrush };
			var close = NewPopupButton("close", () => pop.Dismiss());
			pop = NewPopup(title, new VerticalStackLayout { WidthRequest = Instance.LayoutUnit * 6, Spacing = Instance.LayoutMargin, Children = { message, close } });
			ShowPopup(pop, null, null, null);
		});
	}
}
