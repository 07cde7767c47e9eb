/*
 * Deletes one book and everything tied to it. It closes the book if it is open, removes it from
 * the library list, and journals the deletion. It then fixes the filtered view, the current book
 * and the tag index, and deletes the book's bookmarks, highlights and files. Finally it purges the
 * cache on a new thread and schedules a library save. The steps run in one delegate given to
 * DispatcherHelper.CheckBeginInvokeOnUI, and an exception at any step is logged and stops the
 * remaining steps.
 */
using System;
using System.Linq;
using FredaCommon;
using Freda_Maui.Model;
using Freda_Maui.View;
using System.Collections.Generic;

namespace Freda_Maui.ViewModel
{
    public class DeleteBookCommand : FredaCommand
    {
        private MainViewModel vm;

        public DeleteBookCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            return true;
        }

        public override void Execute(object arg)
        {
            if (vm.isInitialised)
            {
                string bookId;
                object l;
                ParseArgument(arg, out bookId, out l);
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    try
                        {
                        // The open book is closed before its files can be deleted, when it is the
                        // book being deleted.
                        if (BookLoader.currentBookId == bookId) FredaModel.CloseBook();
                        // An unknown id ends the command silently, before anything is removed or
                        // journaled.
                        BookViewModel bvm = vm.LibraryList.FirstOrDefault(b => b.BookId == bookId);
                        if (bvm == null)
                        {
                            // should never happen, but ....
                            return;
                        }
                        // The position is captured before removal because
                        // UpdateFilteredLibraryRowDeleted needs the row's old index, which is lost
                        // once the item is gone.
                        int iLib = -1;
                        for (int i = 0; i < vm.LibraryList.Count; ++i)
                        {
                            if (vm.LibraryList[i] == bvm)
                            {
                                iLib = i;
                                break;
                            }
                        }
                        lock (MainViewModel.LibraryListLock)
                        {
                            // If removal fails, the command returns before journaling, so nothing
                            // is recorded for a book that was not removed.
                            if (!vm.LibraryList.Remove(bvm))
                            {
                                App.LogMessage("ERROR: DeleteBookCommand.Execute('" + bvm.BookId +
                                                                   "'): book was not in the list");
                                    return;
                            }
                        }
                            // The journal entry records whether the user caused the deletion, plus
                            // the id, title and author, since these cannot be read back after the
                            // files are gone.
                            vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.DeleteBook, commandSource == CommandSource.UserAction, bvm.BookId, bvm.BookTitle, bvm.Author));
                        vm.UpdateFilteredLibraryRowDeleted(bookId, iLib);


                        // When the deleted book was current, the first remaining book becomes
                        // current, or null when the library is now empty.
                        if (vm.CurrentBook != null && (vm.CurrentBook.BookId == bvm.BookId))
                        {
                            vm.CurrentBook = null;
                            if (vm.LibraryList.Count > 0)
                            {
                                vm.CurrentBook = MainViewModel.Instance.LibraryList.First();
                            }
                        }

                        // BooksPerTag maps each tag to the ids of the books carrying it. Example:
                        // tag "sf" maps to [A, B]. Deleting A leaves [B] and keeps the tag.
                        // Deleting B later empties the list and drops "sf" from AllTags.
                        foreach (string tag in bvm.Tags)
                        {
                            if (vm.BooksPerTag.ContainsKey(tag))
                            {
                                if (vm.BooksPerTag[tag] == null)
                                {
                                    App.LogMessage("ERROR: DeleteBookCommand.Execute: BUG: BooksForTag inversion contains no books for tag " + tag);
                                    vm.AllTags.Remove(tag);
                                }
                                else
                                {
                                    int i = vm.BooksPerTag[tag].RemoveAll(s => s == bvm.BookId);
                                    // Exactly one occurrence is expected. Zero or a duplicate is
                                    // logged, but all occurrences are still removed.
                                    if (i != 1)
                                    {
                                        App.LogMessage("ERROR: DeleteBookCommand.Execute: BUG: tag '" + tag + "' was removed, as book was deleted, but BooksPerTag contained " + i.ToString() + " occurrences of book id '" + bvm.BookId + "': 1 would have been the right number.");
                                    }
                                    if (vm.BooksPerTag[tag].Count == 0)
                                    {
                                        vm.AllTags.Remove(tag);
                                    }
                                }
                            }
                            else
                            {
                                App.LogMessage("ERROR: RemoveTagsCommand.Execute: BUG: tag '" + tag + "' was removed from book, but BooksPerTag did not contain any entry for that tag.");
                            }
                        }

                        // Unsubscribing stops the removed item's property changes from reaching
                        // the main view model's list handler.
                        bvm.PropertyChanged -= vm.OnLibraryListItemChanged;
                        BookmarksStore.DeleteBookmarkRows(bvm.BookId);
                        BookmarksStore.DeleteHighlightRows(bvm.BookId);
                        // delete book files including bitmaps and masks
                        FredaBook.DeleteBookFiles(bvm);
                        // purge cache of unreferenced book bitmaps and masks
                        DispatcherHelper.RunOnNewThread(vm.PurgeBookCacheOfUnreferencedBookFiles);
                        vm.DelayedSaveLibraryAndTags();


                    }
                    catch (Exception e)
                    {
                        App.LogMessage("ERROR: DeleteBookCommand.Execute: exception: ", e);
                    }
                });
            }
        }
    }
}
