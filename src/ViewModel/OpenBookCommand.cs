using Freda_Maui.Model;
using Freda_Maui.View;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui;

namespace Freda_Maui.ViewModel;

/// <summary>
/// Command to navigate to the book reader page and open the indicated book at its current reading position.
/// </summary>
public class OpenBookCommand : FredaCommand
{
	MainViewModel vm;  // keep one reference to avoid fetching it repeatedly


	// execute argument may be anything from which ParseArgument obtains a book id, or a Uri
	public OpenBookCommand(MainViewModel mvm, CommandSource src)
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
		ParseArgument(arg, out string? bookId, out _);
		if (!string.IsNullOrEmpty(bookId))  // ordinary UI operation to open a book in the cache
		{
			// It is important to do all the initial work on the UI thread, because the 
			// event handlers should all be run on the UI thread.
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				BookViewModel? bvm = this.vm.LibraryList.FirstOrDefault(l => l.BookId == bookId);  // try to find book in available list
				if (bvm == null)
				{
					App.LogMessage("ERROR: OpenBookCommand.Execute: called for a book ID that does not exist: " + bookId);
					return;
				}
				// An empty LocalFileName means not downloaded; DownloadAndOpenBookCommand opens
				// the book after the download succeeds.
				if (string.IsNullOrEmpty(bvm.LocalFileName))
				{
					// the book is not downloaded yet; download it and then open it
					this.vm.DownloadAndOpenBookCommand.Execute(bvm.BookId);
				}
				else if (!bvm.LocalFileName.ToLowerInvariant().Contains("bookcache"))
				{
					App.LogMessage("ERROR: OpenBookCommand.Execute: book '" + bvm.BookId + "' has a local file that is not in the book cache folder: " + bvm.LocalFileName);
					// this should not happen - fix it so the local file is corrected, then retry
					DispatcherHelper.CheckRunOnNonUIThread(() =>
					{
						// After the move the command retries itself; if the path still lacks
						// "bookcache" it shows a failure instead, which stops the retry looping.
						string newLocalPath = FredaBook.MoveBookFileToBookCache(bvm.BookId, bvm.LocalFileName);
						DispatcherHelper.CheckBeginInvokeOnUI(() =>
						{
							this.vm.ApplyBookAttributeAssignments(bvm, new List<object> { "LocalFileName", newLocalPath }, false);
							if (!newLocalPath.ToLowerInvariant().Contains("bookcache"))
							{
								FredaView.ShowBookFailedToDownloadAndOpenPopup(bvm.BookTitle);
							}
							else
							{
								this.vm.OpenBookCommand.Execute(bvm.BookId);
							}
						});
					});
				}
				else
				{
					// We check whether the current reading position should be taken from the persisted data or from the Settings store.
					// fetch the most recent book and position from Settings, so we can check if we should use it rather than the one from the database
					string recentBookId = StorageHelper.GetSetting("CurrentBookId", "");
					int recentChapter = StorageHelper.GetSettingInteger("CurrentBookChapter", 0);
					int recentWord = StorageHelper.GetSettingInteger("CurrentBookWord", 0);
					long recentTicks = StorageHelper.GetSettingLong("CurrentBookTicks", 0);
					// The stored id is cleared at once so a later open of the same book cannot
					// reuse this possibly outdated position.
					StorageHelper.StoreSetting("CurrentBookId", "", true); // avoid re-using this one if we come here a second time
					DispatcherHelper.RunOnNewThread(() =>
					{
						WordRef wr = new WordRef(bvm.CurrentPositionChapter, bvm.CurrentPositionWord);
						// use a more recent position if we have one available from Settings
						if (recentBookId == bvm.BookId && recentTicks > bvm.LastOpenedTicks)
						{
							// The position should be updated because it has a later timestamp
							if (bvm.CurrentPositionChapter != recentChapter || bvm.CurrentPositionWord != recentWord)
							{
								App.LogMessage("INFO: OpenBook.Execute: recently saved position for book " + bookId + " has a later update time than the database record (" +
									bvm.CurrentPositionChapter.ToString() + "," + bvm.CurrentPositionWord.ToString() +
									"), with updated position (" + recentChapter.ToString() + "," + recentWord.ToString() + ") - the more recent position will be used");
								wr = new WordRef(recentChapter, recentWord);
							}
						}

						// apply settings, if any, that are held in database
						var settingsRows = SettingsStore.Instance.GetSettingsRows("#" + bvm.BookId);
						if (settingsRows != null && settingsRows.Count > 0)   // may be null when there are no settings
						{
							var bookSettings = new Settings(initialiseDefaults: false);
							bookSettings.LoadFromSettingsRows(settingsRows);
							vm.ApplySettingCommand.Execute(bookSettings);
						}

						vm.FireEventsForPresetsChanged();

						// The hyphenation rules follow the book's language, defaulting to English
						string hyphenationRules = "";
						if (!string.IsNullOrEmpty(bvm.Language) && bvm.Language.Length >= 2)
						{
							// the base tag for the language, restricted to two and converted to upper case
							hyphenationRules = bvm.Language.Substring(0, 2).ToUpperInvariant();
						}
						if (string.IsNullOrEmpty(hyphenationRules)) hyphenationRules = "EN";
						// The setting is applied only when it differs, avoiding needless
						// re-layout.
						if ((vm.GetSettingValue("hyphenationrules") as string) != hyphenationRules)
						{
							vm.ApplySettingCommand.Execute(new Tuple<string, object>("hyphenationrules", hyphenationRules));
						}
						// A book that fails to open leaves the current book, its ticks and the book to reopen as they were.
						if (!BookLoader.OpenBook(bvm, wr, commandSource == CommandSource.UserAction))
						{
							StorageHelper.StoreSetting("CurrentBookId", recentBookId, true);
							FredaView.ShowBookFailedToDownloadAndOpenPopup(bvm.BookTitle);
							return;
						}
						DispatcherHelper.CheckBeginInvokeOnUI(() =>
						{
							this.vm.ApplyBookAttributeAssignments(bvm, new List<object> { "LastOpenedTicks", DateTime.UtcNow.Ticks }, commandSource == CommandSource.UserAction);
							this.vm.CurrentBook = bvm;  // ensure this is up-to-date
						});

						this.vm.AddToJournal(new FredaJournalEntry(
							FredaJournalEntry.ActionType.OpenBook,
							commandSource == CommandSource.UserAction,
							bvm.BookId, bvm.BookTitle, bvm.Author, bvm.FileExt, bvm.CoverImageString, wr.c.ToString(), wr.w.ToString()
							));

						DispatcherHelper.CheckBeginInvokeOnUI(() =>
						{
							// first check whether it is already the current page, in which case we don't need to navigate
							if (FredaView.GetCurrentPage() is View.Pages.BookReaderPage brp)
							{
								App.LogMessage("DEBUG: OpenBookCommand.Execute: current page is book reader page; doing SwitchToBook(" + bookId + ")");
								brp.SwitchToBook(bookId!, wr);
							}
							else if (FredaPageNavigation.NavigationStackIncludesBookReaderPage)
							{
								// switch the existing book reader page to the book, then go back to it
								App.LogMessage("DEBUG: OpenBookCommand.Execute: navigation stack contains book reader page; doing SwitchToBook(" + bookId + ")");
								// The navigation stack may hold the page while Static is null; the
								// app still navigates back without switching.
								if (View.Pages.BookReaderPage.Static != null)
								{
									View.Pages.BookReaderPage.Static.SwitchToBook(bookId!, wr);
								}
								FredaPageNavigation.GoBack();
							}
							else
							{
								App.LogMessage("DEBUG: OpenBookCommand.Execute: navigating to book reader page to read " + bookId);
								// Here we know that there is no current BookReaderPage, so we can initialise it directly.
								// We wait until the app is fully initialised before navigating to it.
								View.Pages.BookReaderPage.SetBookIdAndPosition(bookId!, wr);
								AppShell.OnceInitialised(() => FredaPageNavigation.GoToBookReaderPage());
							}
						});
					});
				}
			});
		}
		else if (arg is Uri uri)
		{
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				bookId = WebsiteBookSource.BookIdForUri(uri);
				BookViewModel? bvm = this.vm.LibraryList.FirstOrDefault(l => l.BookId == bookId);  // try to find book in available list
				// An unknown or undownloaded book is handed to the download-and-open command,
				// which adds it if needed.
				if (bvm == null || string.IsNullOrEmpty(bvm.LocalFileName))
				{
					vm.DownloadAndOpenBookCommand.Execute(uri);
				}
				else
				{
					this.Execute(bookId);
				}
			});
		}
		else
		{
			App.LogMessage("ERROR: OpenBookCommand.Execute: command argument is not recognised.");
		}
	}

}
