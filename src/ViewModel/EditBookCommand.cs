/*
 * Handles two argument shapes for editing a book. A book id, with an optional placement, opens the
 * edit popup for that book. A list of odd length starting with a string is treated as an id
 * followed by attribute/value pairs, which are passed to ApplyBookAttributeAssignments. The list
 * form is reached only when ParseArgument yields no id. Any other argument is logged and ignored.
 */
using FredaCommon;
using System.Collections.Generic;
using System.Linq;
using Freda_Maui.Model;
using Freda_Maui.View;


namespace Freda_Maui.ViewModel
{
    public class EditBookCommand : FredaCommand
    {
        private MainViewModel vm;

        public EditBookCommand(MainViewModel mvm, CommandSource src)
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
                object popupAt;
                ParseArgument(arg, out bookId, out popupAt);
                if (!string.IsNullOrEmpty(bookId))
                {
                    // Simple case: EditBook was invoked with a bookId. Show the Edit book popup.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // An unknown id in the popup case returns silently; the list case logs it
                        // instead.
                        BookViewModel bvm = vm.LibraryList.FirstOrDefault(b => b.BookId == bookId);
                        if (bvm == null)
                        {
                            return;
                        }
                        FredaView.ShowEditBookPopup(bvm, popupAt);
                    });
                    return;
                }
                else if ((arg is List<object>) && ((arg as List<object>).Count % 2 == 1) && ((arg as List<object>)[0] is string))
                {
                    // More complex case: true edit command. Assign attributes to the bookId in the first element (a string) of the arg list.
                    // The arg list should be [<string> BookId, "Attribute1", <value for attribute1>, "Attribute2", <value for Attribute2>...]
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // Removing the id changes the caller's own list object, leaving only the
                        // attribute/value pairs for the apply call.
                        bookId = (arg as List<object>)[0] as string;
                        (arg as List<object>).RemoveAt(0);
                        BookViewModel bvm = vm.LibraryList.FirstOrDefault(b => b.BookId == bookId);
                        if (bvm == null)
                        {
                            App.LogMessage("ERROR: EditBookCommand.Execute: Invalid book id: '" + bookId + "'.");
                            return;
                        }
                        // The last argument tells the apply step whether this edit came from the
                        // user, which other commands use as their journal flag.
                        vm.ApplyBookAttributeAssignments(bvm, arg as List<object>, commandSource == CommandSource.UserAction);
                    });
                }
                else
                {
                    App.LogMessage("ERROR: EditBookCommand.Execute: command argument is not recognised.");
                    return;
                }
            }
        }
    }
}
