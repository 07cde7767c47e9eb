/*
 * Shows one book's details as labels bound by name to the BookViewModel that LoadBook sets as
 * binding context, with edit and delete buttons below them. LoadBook finds the book by id in
 * MainViewModel's library list and keeps the id, and both buttons read that id when clicked, so
 * they act on whichever book was loaded last.
 */
using Freda_Maui.ViewModel;

namespace Freda_Maui.View;

/// <summary>
/// One book's details, bound to its BookViewModel, with the actions on it: edit, select for deletion
/// and delete.
/// </summary>
public class BookDetailContentView : ContentView, IFredaContentView
{
	/// <summary>
	/// Null while no book is loaded, which is what NoBookLoaded tests.
	/// </summary>
	private string? _BookId;

	public BookDetailContentView()
	{
		var details = new VerticalStackLayout { Padding = 8, Spacing = 4 };
		// Each pair is a BookViewModel property path and its font size; the text colour binds to
		// ViewInstance.UiForegroundBrush through the same binding context.
		foreach (var (path, size) in new[] { (nameof(BookViewModel.BookTitle), 20.0), (nameof(BookViewModel.Author), 16.0), (nameof(BookViewModel.Series), 12.0), (nameof(BookViewModel.TagsAsString), 12.0), (nameof(BookViewModel.ProgressMessage), 12.0), (nameof(BookViewModel.Metadata), 10.0) })
		{
			var l = new Label { FontSize = size };
			l.SetBinding(Label.TextProperty, path);
			l.SetBinding(Label.TextColorProperty, "ViewInstance.UiForegroundBrush");
			details.Children.Add(l);
		}
		var edit = new Button { Text = FredaView.GetLocalizedString("menutext_edit"), AutomationId = "bookdetail/edit" };
		// The id is read at click time and sent with the button itself as the command's tuple.
		edit.Clicked += (o, e) => MainViewModel.Instance.EditBookCommand.Execute(new Tuple<string, object>(_BookId, edit));
		var delete = new Button { Text = FredaView.GetLocalizedString("menutext_delete"), AutomationId = "bookdetail/delete" };
		delete.Clicked += (o, e) =>
		{
			// The book is looked up again on each click, so a book no longer in the list finds
			// nothing and no popup shows.
			var bvm = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == _BookId);
			if (bvm != null) FredaView.ShowMultipleDeletePopup(new[] { bvm }, delete);
		};
		details.Children.Add(new HorizontalStackLayout { Spacing = 4, Children = { edit, delete } });
		Content = new ScrollView { Content = details };
	}

	/// <summary>
	/// Empty string when there is no view model or no current book.
	/// </summary>
	public static string GetCurrentBookId() => MainViewModel.Instance?.CurrentBook?.BookId ?? "";

	/// <summary>Shows the book of that id; an unknown id leaves no book shown.</summary>
	public void LoadBook(string bookId)
	{
		var bvm = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == bookId);
		// An unknown id gives a null book, so _BookId and the binding context both become null and
		// the labels lose their values.
		_BookId = bvm?.BookId;
		BindingContext = bvm;
		if (bvm == null) App.LogMessage("ERROR: BookDetailContentView.LoadBook: no book " + bookId);
	}

	public bool NoBookLoaded() => _BookId == null;
}
