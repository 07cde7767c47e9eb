using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;

/// <summary>
/// Command to add one or more tags to the tags associated with a book.
/// </summary>
public class AddTagsCommand : FredaCommand
{
	MainViewModel vm;

	// execute argument is a List of strings, the first being the book id, the following items being tags to be added if not already in the tags string
	public AddTagsCommand(MainViewModel mvm, CommandSource src)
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
		}
		else
		{
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				// The list is changed in place below, so the caller's list loses its first
				// element.
				List<string> ss = (List<string>)arg;
				if (ss.Count < 2)
				{
					App.LogMessage("ERROR: AddTagsCommand.Execute: bad argument - should be called with a list of two or more strings.");
					return;
				}
				BookViewModel? bvm = this.vm.LibraryList.FirstOrDefault(b => b.BookId == ss[0]);  // try to find book in available list
				if (bvm == null)
				{
					App.LogMessage("ERROR: AddTagsCommand.Execute: bad argument - list should begin with a valid bookId; no book found for id " + ss[0]);
					return;
				}
				ss.RemoveAt(0);
				bool newTags = false;
				foreach (string s in ss)
				{
					// Tags is searched by Contains, which may match substrings if Tags is a
					// string.
					if (!bvm.Tags.Contains(s)) newTags = true;
				}
				if (newTags)   // only when at least one tag is not yet present
				{
					// All given tags are passed, including those already present;
					// ApplyBookTagChanges is only called when at least one is new.
					this.vm.ApplyBookTagChanges(bvm, ss, new List<string>(), commandSource == CommandSource.UserAction);
				}
			});
		}
	}

}
