using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;

/// <summary>
/// Command to remove one or more tags from the tags associated with a book.
/// </summary>
public class RemoveTagsCommand : FredaCommand
{
	MainViewModel vm;

	// execute argument is a List of strings, the first being the book id, the following items being tags to be removed if in the tags string
	public RemoveTagsCommand(MainViewModel mvm, CommandSource src)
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
		if (!this.vm.isInitialised) return;
		if (arg is not List<string>)
		{
			App.LogMessage("ERROR: AddTagsCommand.Execute: bad argument - should be called with a list of strings.");
			return;
		}
		var ss = (List<string>)arg;
		if (ss.Count < 2)
		{
			App.LogMessage("ERROR: RemoveTagsCommand.Execute: bad argument - should be called with a list of two or more strings.");
			return;
		}
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			BookViewModel? bvm = this.vm.LibraryList.FirstOrDefault(b => b.BookId == ss[0]);  // try to find book in available list
			if (bvm == null)
			{
				App.LogMessage("ERROR: RemoveTagsCommand.Execute: bad argument - list should begin with a valid bookId; no book found for id " + ss[0]);
				return;
			}
			// The book id is removed from the caller's list so only the tags remain.
			ss.RemoveAt(0);
			bool removedTags = false;
			foreach (string s in ss)
			{
				if (bvm.Tags.Contains(s)) removedTags = true;
			}
			// All given tags are passed, but nothing is changed or journaled unless at least one
			// is present.
			if (removedTags)   // only when at least one tag is present
			{
				this.vm.ApplyBookTagChanges(bvm, new List<string>(), ss, commandSource == CommandSource.UserAction);
			}
		});

	}

}
