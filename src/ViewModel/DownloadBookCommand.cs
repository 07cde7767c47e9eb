using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Freda_Maui.Model;
using Freda_Maui.View;

namespace Freda_Maui.ViewModel;

/// <summary>
/// Command to download a book, and, optionally, open it in the reader display when the download is complete.
/// </summary>
public class DownloadBookCommand : FredaCommand
{
	MainViewModel vm;
	bool openAfterDownloading;

	// The parameter for the Execute command may be one of:
	// - an argument from which ParseArgument obtains a book id
	// - a List&lt;object> whose first element is the book id, followed by book attributes as described for the AddBook command;
	//       in this case the book will be added to the library list before downloading, if it is not already present
	// - a FileResult (as used by .MAUI for file accesses)
	// - a tuple <string, FileResult>, where the first element is the book id and the second a FileResult (as used by .MAUI for file accesses)
	// - a Uri, that is the actual book source
	// - a tuple <FileResult, SourceViewModel>, where the first element is the FileResult of the actual book source and
	//   the second is the source it belongs to
	// During download, the book's attributes will be updated after each chunk of data has been downloaded,
	// and at the end of the download.
	public DownloadBookCommand(MainViewModel mvm, CommandSource src, bool openAfterDownloading)
	{
		this.vm = mvm;
		this.commandSource = src;
		this.openAfterDownloading = openAfterDownloading;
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
		if (!string.IsNullOrEmpty(bookId) || (arg is Tuple<string, FileResult>))
		{
			// We use the arg to start the download
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				FileResult? fileToDownload = null;
				if (arg is Tuple<string, FileResult>)
				{
					bookId = (arg as Tuple<string, FileResult>)!.Item1;
					fileToDownload = (arg as Tuple<string, FileResult>)!.Item2;
				}

				// The Tuple branch sets bookId here, on the UI thread, so the lookup below uses
				// the tuple's id rather than whatever ParseArgument produced.
				BookViewModel? bvm = this.vm.LibraryList.FirstOrDefault(l => l.BookId == bookId);  // try to find book in available list
				if (bvm == null)
				{
					App.LogMessage("ERROR: DownloadBookCommand.Execute: called for a book ID that does not exist: " + bookId);
					return;
				}
				if (string.IsNullOrEmpty(bvm.BookURI))
				{
					App.LogMessage("ERROR: DownloadBookCommand.Execute: called for a book that has no download URI; book ID: " + bookId);
					return;
				}
				// One download of a book at a time: none starts while the book is downloading or queued, but a download
				// to open it takes over from one in the background, which it aborts, once that one has ended.
				if (DownloadManager.DownloadIsOngoing(bookId!) || DownloadManager.DownloadIsWaiting(bookId!))
				{
					if (this.openAfterDownloading)
					{
						EventHandler<FredaDownloadEventArgs>? ended = null;
						ended = (o, e) =>
						{
							bvm.DownloadTerminated -= ended;
							if (e.state == DownloadTask.State.Aborted) this.Execute(arg);
						};
						bvm.DownloadTerminated += ended;
						DownloadManager.AbortOngoingDownloads(bookId!);
					}
					return;
				}
				// A storage-folder book without a FileResult cannot be copied, so only its stale
				// data files are cleared and no download is started.
				if (bvm.BookURI.StartsWith("folderstorage:") && fileToDownload == null)
				{
					// this is a book in a storage folder with no file given; just remove any persistent data files for the book
					DispatcherHelper.RunOnNewThread(() =>
					{
						FredaBook.DeleteBookDatFiles(bookId);
					});
				}
				else
				{
					// this is from a remote website or a file that is already available; download or copy it into internal storage
					DispatcherHelper.RunOnNewThread(() =>
					{
						// The old local copy and data files are deleted off the UI thread before
						// the attributes are reset, so the book never points at a half-replaced
						// file.
						URICache.DeleteLocalFile(bvm.BookURI);
						FredaBook.DeleteBookDatFiles(bookId);  // ensures that any existing persistent data files are removed
						DispatcherHelper.RunAsyncOnUI(() =>
						{
							// DownloadedSoFar of -1 marks the book as not downloaded until the
							// DownloadStarted handler sets it to 0.
							List<object> newBookAttributes =
								new() { "LocalFileName", "", "TotalBytes", 0, "DownloadedSoFar", -1 };
							vm.ApplyBookAttributeAssignments(bvm, newBookAttributes, false);
							// Handlers must be attached before DownloadBook starts, otherwise an
							// early DownloadStarted event could be missed.
							this.AddEventHandlersToBook(bvm);  // the event handlers are removed again when the download terminates
							if (this.openAfterDownloading)
							{
								DownloadManager.DownloadBook(bvm, fileToDownload, doItImmediately: true);
							}
							else
							{
								DownloadManager.DownloadBook(bvm, fileToDownload, doItImmediately: false);
							}
						});
					});
				}
			});
		}
		else if (arg is List<object> && (arg as List<object>)!.Count % 2 == 1 && (arg as List<object>)![0] is string)
		{
			// We add the book to the available list then try again to download the book
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				bookId = (arg as List<object>)![0] as string;
				(arg as List<object>)!.RemoveAt(0);
				BookViewModel? bvm = this.vm.LibraryList.FirstOrDefault(l => l.BookId == bookId);  // try to find book in available list
				if (bvm == null)
				{
					bvm = new BookViewModel() { BookId = bookId! };
					vm.AddBook(bvm, (List<object>)arg, commandSource == CommandSource.UserAction);
				}
				// at last we know the book exists already; try again to download it
				this.Execute(bvm.BookId);
			});
		}
		else if (arg is FileResult || arg is Tuple<FileResult, SourceViewModel>)
		{
			// We need to resolve the FileResult to a book id and this must be done on the UI thread.
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				FileResult? fr = arg as FileResult;
				SourceViewModel? svm = null;
				if (fr == null)
				{
					svm = (arg as Tuple<FileResult, SourceViewModel>)!.Item2;
					fr = (arg as Tuple<FileResult, SourceViewModel>)!.Item1;
				}
				// The same file path always yields the same book id, so a file already in the
				// library is matched rather than added twice.
				bookId = FolderBookSource.BookIdForFileResult(fr.FullPath);
				BookViewModel? bvm = vm.LibraryList.FirstOrDefault(l => l.BookId == bookId);  // try to find book in available list
				if (bvm == null)  // a new book
				{
					// We add the book to the library list
					bvm = new BookViewModel() { BookId = bookId };
					List<object> bookAttributes;
					if (svm == null)
					{
						// Without a SourceViewModel the book is recorded as coming from "storage".
						bookAttributes = FolderBookSource.GetBookAttributesForFileResult(fr, "storage");
					}
					else
					{
						bookAttributes = FolderBookSource.GetBookAttributesForFileResult(fr, svm.SourceName);
					}
					vm.AddBook(bvm, bookAttributes, commandSource == CommandSource.UserAction);
				}
				// Passing the tuple keeps the FileResult, so a folder-storage book is copied
				// instead of only having its data files cleared.
				this.Execute(new Tuple<string, FileResult>(bvm.BookId, fr));
			});
		}
		else if (arg is Uri uri)
		{
			// We need to resolve the URI to a book id and this must be done on the UI thread.
			DispatcherHelper.CheckBeginInvokeOnUI(() =>
			{
				bookId = WebsiteBookSource.BookIdForUri(uri);
				BookViewModel? bvm = this.vm.LibraryList.FirstOrDefault(l => l.BookId == bookId);  // try to find book in available list
				if (bvm == null)  // a new book
				{
					// We add the book to the library list
					bvm = new BookViewModel() { BookId = bookId };
					List<object> bookAttributes = WebsiteBookSource.GetBookAttributesForUri(uri);
					vm.AddBook(bvm, bookAttributes, commandSource == CommandSource.UserAction);
				}
				// Re-entry with the id now finds the book, so this recursion happens at most once.
				this.Execute(bookId);
			});
		}
		else
		{
			App.LogMessage("ERROR: DownloadBookCommand.Execute: command argument is not recognised.");
		}
	}

	/// <summary>
	/// Add a set of event handlers to a BookViewModel object so the changes to its attributes, during the book download, are recorded for persistence.
	/// </summary>
	/// <param name="bvm"></param>
	void AddEventHandlersToBook(BookViewModel bvm)
	{
		// we run this on the UI thread so the event handlers can be run always on the UI thread
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			bvm.DownloadStarted += this.Bvm_DownloadStarted;
			bvm.DownloadProgress += this.Bvm_DownloadProgress;
			bvm.DownloadTerminated += this.Bvm_DownloadTerminated;
			if (this.openAfterDownloading)
			{
				bvm.DownloadStarted += this.Bvm_ShowDownloadStartedMessage;
			}
		});
	}

	private void Bvm_DownloadTerminated(object sender, FredaDownloadEventArgs e)
	{
		BookViewModel? bvm = sender as BookViewModel;
		if (bvm == null) return;
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			// the task that generated the download event is terminated; we shouldn't expect any further events on this BookViewModel.
			// we don't have to wait until all the handlers have been run - we can remove them now.
			bvm.DownloadStarted -= this.Bvm_DownloadStarted;
			bvm.DownloadProgress -= this.Bvm_DownloadProgress;
			bvm.DownloadTerminated -= this.Bvm_DownloadTerminated;
			bvm.DownloadStarted -= this.Bvm_ShowDownloadStartedMessage;
			if (e.state == DownloadTask.State.Succeeded)
			{
				this.vm.AddToJournal(new FredaJournalEntry(
					FredaJournalEntry.ActionType.DownloadBook,
					commandSource == CommandSource.UserAction,
					bvm.BookId, bvm.BookURI, e.pathToDownloadedFile
					));
				// Whichever of the byte counts is larger is recorded as the total, so a size of -1
				// with 5000 bytes received gives 5000; both negative gives 0.
				int totalBytes = Math.Max(e.soFar, e.size);
				if (totalBytes < 0) totalBytes = 0;
				List<object> tempBookAttributes = new() {
					"LocalFileName", e.pathToDownloadedFile,
					"TotalBytes", totalBytes,
					"DownloadedSoFar", totalBytes
				};
				if (commandSource == CommandSource.UserAction)
				{
					// Only a user-initiated download counts as opening the book and updates
					// LastOpenedTicks.
					tempBookAttributes.AddRange(new List<object>() { "LastOpenedTicks", DateTime.UtcNow.Ticks });
				}
				this.vm.ApplyBookAttributeAssignments(bvm, tempBookAttributes, false);
				if (openAfterDownloading)
				{
					this.vm.OpenBookCommand.Execute(bvm.BookId);
				}
				else
				{
					// read the metadata attributes from the book file, off the UI thread
					DispatcherHelper.RunOnNewThread(() =>
					{
						FredaBook.ReadBookAttributesFromBookFile(bvm, e.pathToDownloadedFile!, commandSource == CommandSource.UserAction);
					});
				}
			}
			else
			{
				// A failed download resets the book to the not-downloaded state, with TotalBytes
				// of -1 for an unknown size.
				List<object> tempBookAttributes = new() {
					"LocalFileName", "",
					"TotalBytes", -1,
					"DownloadedSoFar", -1
				};
				if (commandSource == CommandSource.UserAction)
				{
					tempBookAttributes.AddRange(new List<object>() { "LastOpenedTicks", DateTime.UtcNow.Ticks });
				}
				this.vm.ApplyBookAttributeAssignments(bvm, tempBookAttributes, false);
				if (openAfterDownloading)
				{
					FredaView.ShowBookFailedToDownloadAndOpenPopup(bvm.BookTitle);
				}
			}
		});
	}

	private void Bvm_DownloadProgress(object sender, FredaDownloadEventArgs e)
	{
		BookViewModel? bvm = sender as BookViewModel;
		if (bvm == null) return;
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			// e.size may be unknown during the download; it is stored as given and corrected at
			// termination.
			List<object> newBookAttributes =
				new() { "TotalBytes", e.size, "DownloadedSoFar", e.soFar };
			// LastOpenedTicks is unchanged so it doesn't need to be included
			this.vm.ApplyBookAttributeAssignments(bvm, newBookAttributes, false);
		});
	}

	private void Bvm_DownloadStarted(object sender, FredaDownloadEventArgs e)
	{
		BookViewModel? bvm = sender as BookViewModel;
		if (bvm == null) return;
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			List<object> newBookAttributes =
				new() { "LocalFileName", "", "TotalBytes", -1, "DownloadedSoFar", 0, "LastOpenedTicks", DateTime.UtcNow.Ticks };
			// LastOpenedTicks is assigned the current time when the download starts
			this.vm.ApplyBookAttributeAssignments(bvm, newBookAttributes, false);
		});
	}

	private void Bvm_ShowDownloadStartedMessage(object sender, FredaDownloadEventArgs e)
	{
		BookViewModel? bvm = sender as BookViewModel;
		if (bvm == null) return;
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			// the message is shown only once per download
			bvm.DownloadStarted -= this.Bvm_ShowDownloadStartedMessage;
			FredaView.ShowBookDownloadStartedMessage(bvm.BookId);
		});
	}

}
