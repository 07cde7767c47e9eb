/*
 * Exercises the main view model's library operations on books seeded through TestApp.Restart, each
 * given as an id, a title, an author and tags. Each action runs through a command on the UI
 * thread. It is then checked in the view model and in the journal, and, once the store has written
 * the library or tags table, again after a fresh restart. Other tests drive the book list's tap
 * handler, the detail page, and the edit and delete-selected popups.
 */
using Freda_Maui.Model;
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;
using static Freda_Maui.Model.FredaJournalEntry;

namespace Freda_Maui.Tests;

public class LibraryTests
{
	private static BookViewModel Book(MainViewModel vm, string id) => vm.LibraryList.FirstOrDefault(b => b.BookId == id);

	/// <summary>
	/// Journal entries of one action type whose first argument is the book id.
	/// </summary>
	private static List<FredaJournalEntry> Journal(ActionType type, string id) =>
		MainViewModel.ReadJournal().Where(e => e.actionType == type && e.args[0] == id).ToList();

	/// <summary>
	/// Polls the stored library rows, so the restart that follows reads what was saved.
	/// </summary>
	private static void WaitForStored(Func<List<FredaLibraryRow>, bool> condition) =>
		TestApp.WaitFor(() => condition(FredaStore.Load<FredaLibraryRow>("library")));

	[Fact]
	public void LibraryListsStoredBooksWithTagsUnderGroupHeaders()
	{
		var vm = TestApp.Restart(("list-1", "Zebra days", "Ann", new[] { "fun", "zoo" }), ("list-2", "zoology", "Bob", new[] { "zoo" }));
		var shown = vm.LibraryFilteredList.ToList();
		int header = shown.FindIndex(i => i.IsGroupHeader && i.GroupHeaderLabel == "Z");
		Assert.True(header >= 0);
		// zoology starts with a lower-case z and must still be grouped under the Z header, between
		// it and the next header.
		Assert.Contains(shown.Skip(header + 1).TakeWhile(i => !i.IsGroupHeader), i => i.BookId == "list-2");
		Assert.Equal("fun, zoo", Book(vm, "list-1").TagsAsString);
		// TagsAsString joins the tags with a comma and a space. BooksPerTag maps each tag to the
		// ids of its books.
		Assert.Equal(new[] { "list-1", "list-2" }, vm.BooksPerTag["zoo"].OrderBy(s => s));
	}

	[Fact]
	public void EditChangesTitleAndAuthorJournalsAndSurvivesRestartButKeepsATitleForAnEmptyOne()
	{
		var vm = TestApp.Restart(("edit-1", "Old title", "Old author", new string[0]));
		TestApp.OnUI(() => vm.EditBookCommand.Execute(new List<object> { "edit-1", "BookTitle", "New title", "Author", "New author" }));
		Assert.Equal("New title", Book(vm, "edit-1").BookTitle);
		var entry = Assert.Single(Journal(ActionType.AssignBookAttributes, "edit-1"));
		// The edit list is the book id followed by name/value pairs. The journal records the id,
		// the old title and author, then the pairs as given.
		Assert.Equal(new[] { "edit-1", "Old title", "Old author", "BookTitle", "New title", "Author", "New author" }, entry.args);

		// An empty title is ignored, so the previous title stays.
		TestApp.OnUI(() => vm.EditBookCommand.Execute(new List<object> { "edit-1", "BookTitle", "" }));
		Assert.Equal("New title", Book(vm, "edit-1").BookTitle);

		WaitForStored(rows => rows.Any(r => r.BookId == "edit-1" && r.Author == "New author"));
		// The restart waits until the store holds the new author, so the reload includes the edit.
		Assert.Equal("New title", Book(TestApp.Restart(), "edit-1").BookTitle);
	}

	[Fact]
	public void TagsAreAddedAndRemovedOnceEachJournalledAndSurviveRestart()
	{
		var vm = TestApp.Restart(("tags-1", "Tagged", "Ann", new[] { "old" }));
		TestApp.OnUI(() => vm.AddTagsCommand.Execute(new List<string> { "tags-1", "new", "old", "new" }));
		// The repeated tag and the tag the book already has are dropped. Only new is added, once,
		// and the journal lists just that tag after id, title and author.
		Assert.Equal(new[] { "old", "new" }, Book(vm, "tags-1").Tags);
		Assert.Equal(new[] { "tags-1", "Tagged", "Ann", "new" }, Assert.Single(Journal(ActionType.AddBookTags, "tags-1")).args);
		Assert.Equal(new[] { "tags-1" }, vm.BooksPerTag["new"]);

		TestApp.OnUI(() => vm.RemoveTagsCommand.Execute(new List<string> { "tags-1", "old", "absent" }));
		// Removing a tag the book lacks does nothing. A tag that no book carries any more leaves
		// AllTags.
		Assert.Equal(new[] { "new" }, Book(vm, "tags-1").Tags);
		Assert.Single(Journal(ActionType.RemoveBookTags, "tags-1"));
		Assert.DoesNotContain("old", vm.AllTags);

		TestApp.WaitFor(() => FredaStore.Load<TagRow>("tags").Where(t => t.BookId == "tags-1").Select(t => t.Tag).SequenceEqual(new[] { "new" }));
		Assert.Equal(new[] { "new" }, Book(TestApp.Restart(), "tags-1").Tags);
	}

	[Fact]
	public void TouchMakesTheBookCurrentAndRecentAndJournalsIt()
	{
		var vm = TestApp.Restart(("touch-1", "Touched", "Ann", new string[0]));
		// Ticks are taken before the touch so LastOpenedTicks can be checked as not earlier.
		long before = DateTime.UtcNow.Ticks;
		TestApp.OnUI(() => vm.TouchBookCommand.Execute("touch-1"));
		Assert.Same(Book(vm, "touch-1"), vm.CurrentBook);
		Assert.True(Book(vm, "touch-1").LastOpenedTicks >= before);
		// The journal entry's fourth argument names the attribute that was set.
		Assert.Equal("LastOpenedTicks", Assert.Single(Journal(ActionType.AssignBookAttributes, "touch-1")).args[3]);
		WaitForStored(rows => rows.Any(r => r.BookId == "touch-1" && r.LastOpenedTicks >= before));
		// After a restart the touched book comes back as the current one.
		Assert.Equal("touch-1", TestApp.Restart().CurrentBook.BookId);
	}

	[Fact]
	public void DeleteRemovesTheBookItsEmptyGroupAndItsTagsJournalsAndSurvivesRestart()
	{
		// Qwerty is the only title in group Q, and only-here is on no other book, so deleting the
		// book must remove both the group header and the tag.
		var vm = TestApp.Restart(("del-1", "Qwerty", "Ann", new[] { "only-here" }));
		TestApp.OnUI(() => vm.DeleteBookCommand.Execute("del-1"));
		Assert.Null(Book(vm, "del-1"));
		Assert.DoesNotContain(vm.LibraryFilteredList, i => i.BookId == "del-1" || i.GroupHeaderLabel == "Q");
		Assert.DoesNotContain("only-here", vm.AllTags);
		Assert.Single(Journal(ActionType.DeleteBook, "del-1"));
		WaitForStored(rows => !rows.Any(r => r.BookId == "del-1"));
		Assert.Null(Book(TestApp.Restart(), "del-1"));
	}

	[Fact]
	public void SelectAllAndNoneSwitchMultiSelectModeAndTheCommandsThatNeedASelection()
	{
		var vm = TestApp.Restart(("sel-1", "Selected", "Ann", new string[0]));
		var cmd = vm.LibraryItemsCommand;
		TestApp.OnUI(() => cmd.Execute("selectall"));
		Assert.All(vm.LibraryFilteredList.Where(i => !i.IsGroupHeader), i => Assert.True(i.IsSelected));
		Assert.True(vm.BookshelfIsInMultiSelectMode);
		Assert.True(cmd.CanExecute("deleteselected"));
		// After selectall every book row is selected and multi-select is on, so deleteselected can
		// run and selectall cannot.
		Assert.False(cmd.CanExecute("selectall"));
		TestApp.OnUI(() => cmd.Execute("selectnone"));
		Assert.False(vm.BookshelfIsInMultiSelectMode);
		Assert.False(cmd.CanExecute("deleteselected"));
	}

	[Fact]
	public void ATapOnABookRowShowsItsDetailPageAndInMultiSelectModePicksOrDropsIt()
	{
		var vm = TestApp.Restart(("tap-1", "Tapped", "Ann", new string[0]), ("tap-2", "Also there", "Bob", new string[0]));
		// The grid is built on the UI thread and carries the book in ActionParameter, which is
		// what BookTapped is handed.
		var row = TestApp.OnUI(() => new FredaGrid { ActionParameter = Book(vm, "tap-1") });
		var before = Shell.Current.CurrentPage;
		TestApp.OnUI(() => BookListContentView.BookTapped(row));
		// Outside multi-select mode a tap opens the detail page bound to that book, and back
		// returns to the page shown before.
		TestApp.WaitFor(() => Shell.Current.CurrentPage is BookDetailPage page && ((BookDetailContentView)page.FindByName("cvBookDetail")).BindingContext == Book(vm, "tap-1"));
		TestApp.OnUI(() => Shell.Current.SendBackButtonPressed());
		TestApp.WaitFor(() => Shell.Current.CurrentPage == before);

		TestApp.OnUI(() => vm.LibraryItemsCommand.Execute("selectall"));
		TestApp.OnUI(() => BookListContentView.BookTapped(row));
		// In multi-select mode, with every book selected, each tap toggles the row's selection
		// instead. selectnone then resets the state for later tests.
		Assert.False(Book(vm, "tap-1").IsSelected);
		TestApp.OnUI(() => BookListContentView.BookTapped(row));
		Assert.True(Book(vm, "tap-1").IsSelected);
		TestApp.OnUI(() => vm.LibraryItemsCommand.Execute("selectnone"));
	}

	[Fact]
	public void DetailPageGivenNoBookShowsNothingWithoutACurrentBook()
	{
		var vm = TestApp.Restart();
		var before = Shell.Current.CurrentPage;
		TestApp.OnUI(() => vm.CurrentBook = null);
		TestApp.OnUI(() => FredaPageNavigation.GoTo("bookdetail"));
		TestApp.WaitFor(() => Shell.Current.CurrentPage is BookDetailPage);
		// With no current book, the detail page opened without a book reports NoBookLoaded.
		Assert.True(((BookDetailContentView)Shell.Current.CurrentPage.FindByName("cvBookDetail")).NoBookLoaded());
		TestApp.OnUI(() => Shell.Current.SendBackButtonPressed());
		TestApp.WaitFor(() => Shell.Current.CurrentPage == before);
	}

	[Fact]
	public void EditPopupAndDeleteSelectedPopupGoThroughTheCommands()
	{
		var vm = TestApp.Restart(("pop-1", "Popup book", "Ann", new[] { "a" }));
		// Given only an id, the edit command opens the popup. Its first entry is the title and its
		// third the tags as comma-separated text, which Save splits into separate tags.
		TestApp.OnUI(() => vm.EditBookCommand.Execute("pop-1"));
		TestApp.OnUI(() =>
		{
			var entries = TestApp.InTopPopup<Entry>();
			entries[0].Text = "Edited";
			entries[2].Text = "b, c";
		});
		TestApp.Press("Save");
		Assert.Equal("Edited", Book(vm, "pop-1").BookTitle);
		Assert.Equal(new[] { "b", "c" }, Book(vm, "pop-1").Tags);
		Assert.Null(FredaView.GetTopPopup(null));

		TestApp.OnUI(() => vm.LibraryItemsCommand.Execute(new Tuple<string, object>("selectplus", Book(vm, "pop-1"))));
		TestApp.OnUI(() => vm.LibraryItemsCommand.Execute("deleteselected"));
		// Delete on the confirmation popup removes the selected book.
		TestApp.Press("Delete");
		Assert.Null(Book(vm, "pop-1"));
	}
}
