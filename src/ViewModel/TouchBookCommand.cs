/*
 * Marks a book as just opened and makes it the current book. It stores the current UTC tick count
 * as the book's LastOpenedTicks through ApplyBookAttributeAssignments, with the user-action flag
 * taken from this command's commandSource. A book id that matches nothing in the library is
 * logged.
 */
using System;
using System.Linq;
using FredaCommon;
using Freda_Maui.Model;
using Freda_Maui.View;
using System.Collections.Generic;
using Microsoft.Maui.Storage;

namespace Freda_Maui.ViewModel
{
    public class TouchBookCommand : FredaCommand
    {
        private MainViewModel vm;

        public TouchBookCommand(MainViewModel mvm, CommandSource src)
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
            string bookId;
            object l;
            ParseArgument(arg, out bookId, out l);
            // Either condition lets the call proceed, but the lookup below always uses the
            // extracted bookId, so a tuple argument only succeeds if ParseArgument yields a
            // matching id from it.
            if (!string.IsNullOrEmpty(bookId) || arg is Tuple<string, FileResult>)
            {
                if (vm.isInitialised)
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        BookViewModel bvm = vm.LibraryList.FirstOrDefault(l => l.BookId == bookId);
                        if (bvm == null)
                        {
                            App.LogMessage("ERROR: TouchBookCommand.Execute: called for a book ID that does not exist: " +
                                                   bookId);
                            return;
                        }
                        // Going through the attribute-assignment path keeps this update the same
                        // as any other book edit, rather than setting the property directly.
                        vm.ApplyBookAttributeAssignments(bvm,
                            new List<object> { "LastOpenedTicks", DateTime.UtcNow.Ticks },
                            commandSource == CommandSource.UserAction);
                        // The book becomes current only after its timestamp is updated, and only
                        // if it was found.
                        vm.CurrentBook = bvm;
                    });
                }
            }
        }
    }
}
