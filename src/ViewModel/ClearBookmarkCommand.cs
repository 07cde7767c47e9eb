using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;

/// <summary>
/// Command to remove any bookmark whose wordref matches the given Wordref, from the bookmarks for a book.
/// </summary>
public class ClearBookmarkCommand : FredaCommand
{
	MainViewModel vm;

	// execute argument is a Wordref
	public ClearBookmarkCommand(MainViewModel mvm, CommandSource src)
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
		if (arg is WordRef wr)
		{
			DispatcherHelper.CheckBeginInvokeOnUI(() =>  // UI updates should all be performed on the UI thread
			{
				try
				{
					string currentBookId = BookLoader.currentBookId;
					// remove any bookmarks with the same wordref
					if (this.vm.Bookmarks.ClearAllOccurrences(wr))
					{
						// persist the list of bookmarks after the change
						this.vm.SaveBookmarksToDB(currentBookId, this.vm.Bookmarks, wr.c);
						// add an entry to the actions journal
						this.vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.DeleteBookmark, commandSource == CommandSource.UserAction,
							BookLoader.currentBookId, BookLoader.currentBook.BookTitle, BookLoader.currentBook.Author, wr.c.ToString(), wr.w.ToString()));
					}
				}
				catch (Exception e)
				{
					App.LogMessage("ERROR: ClearBookmarkCommand.Execute - exception: ", e);
				}
			});
		}
	}
}
