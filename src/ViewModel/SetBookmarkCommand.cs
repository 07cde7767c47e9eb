using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;

/// <summary>
/// Command to add a bookmark to the bookmarks for the current book.
/// If there is an existing bookmark for the same position, its annotation text and colour will be replaced.
/// </summary>
public class SetBookmarkCommand : FredaCommand
{
	MainViewModel vm;

	// execute argument is a Bookmark
	public SetBookmarkCommand(MainViewModel mvm, CommandSource src)
	{
		this.vm = mvm;
		this.commandSource = src;
		this.CanExecuteChanged += (sender, e) => { };
	}

	public override bool CanExecute(object? arg)
	{
		return true;
	}

	public override void Execute(object? arg)
	{
		if (arg is Bookmark b)
		{
			DispatcherHelper.CheckBeginInvokeOnUI(() =>   // UI changes should all be on the UI thread
			{
				try
				{
					// find a bookmark matching the new one
					bool found = false;
					// Only the first bookmark at the same word position is considered; a match
					// stops the search.
					foreach (var o in this.vm.Bookmarks.Items)
					{
						if (o.wr.Equals(b.wr))
						{
							found = true;
							// Only record an edit when the annotation text or colour differ.
							if (o.AnnotationText != b.AnnotationText || o.ColourNumber != b.ColourNumber)
							{
								// they are different, so update the existing bookmark with the b version
								o.AnnotationText = b.AnnotationText;
								o.ColourNumber = b.ColourNumber;
								List<string> attrs = new() {
									BookLoader.currentBookId, BookLoader.currentBook.BookTitle, BookLoader.currentBook.Author,
									o.wr.c.ToString(), o.wr.w.ToString(), o.AnnotationText, o.ColourNumber.ToString()
								};
								this.vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.EditBookmark, commandSource == CommandSource.UserAction, attrs));
							}
							break;
						}
					}
					if (!found)
					{
						// a new bookmark; get the text for the bookmark and surrounding words
						this.vm.FillInBookmarkContextStrings(b);
						// add it to the viewmodel Bookmarks collection
						this.vm.Bookmarks.AddBookmark(b);
						// add an entry to the actions journal
						List<string> attrs = new() {
							BookLoader.currentBookId, BookLoader.currentBook.BookTitle, BookLoader.currentBook.Author,
							b.wr.c.ToString(), b.wr.w.ToString(), b.AnnotationText, b.ColourNumber.ToString(),
							b.WordText, b.LeftContext, b.RightContext, b.bookmarkLength.ToString(),
							b.numWordsInChapter.ToString(), b.cfiReference, b.lengthInChars.ToString()
						};
						this.vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.AddBookmark, commandSource == CommandSource.UserAction, attrs));
					}
					string currentBookId = BookLoader.currentBookId;
					// persist the new list of bookmarks for the book
					this.vm.SaveBookmarksToDB(currentBookId, this.vm.Bookmarks, b.Chapter);
				}
				catch (Exception e)
				{
					App.LogMessage("ERROR: SetBookmarkCommand.Execute - exception: ", e);
				}
			});
		}
	}
}
