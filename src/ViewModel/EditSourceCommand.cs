/*
 * Handles the same two argument shapes for sources that EditBookCommand handles for books. A
 * source name opens the source details popup. An odd-length list starting with a name applies
 * attribute/value pairs through ApplySourceAttributeAssignments. HideSourceCommand and
 * UnhideSourceCommand route their changes through the list form, for example ["S", "IsHidden",
 * true].
 */
using FredaCommon;
using System.Collections.Generic;
using System.Linq;
using Freda_Maui.Model;
using Freda_Maui.View;


namespace Freda_Maui.ViewModel
{

    public class EditSourceCommand : FredaCommand
    {
        private MainViewModel vm;

        public EditSourceCommand(MainViewModel mvm, CommandSource src)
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
                string sourceName;
                object popupAt;
                ParseArgument(arg, out sourceName, out popupAt);
                // Simple case: EditSource was invoked with a sourceName. Show the Edit source popup.
                if (!string.IsNullOrEmpty(sourceName))
                {
                    // In the popup case the lookup happens before dispatching, so an unknown name
                    // returns without queuing anything.
                    SourceViewModel sr = vm.SourcesList.FirstOrDefault(s => s.SourceName == sourceName);
                    if (sr == null)
                    {
                        return;
                    }

                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // The false, false flags differ from the true, true that AddSourceCommand
                        // passes for a newly added source.
                        FredaView.ShowSourceDetailsPopup(sr.SourceName, false, false, popupAt);
                    });
                }

                // More complex case: true edit command. Assign attributes to the sourceName in the first element (a string) of the arg list.
                // The arg list should be [<string> SourceName, "Attribute1", <value for attribute1>, "Attribute2", <value for Attribute2>...]
                else if ((arg is List<object>) && ((arg as List<object>).Count % 2 == 1) && ((arg as List<object>)[0] is string))
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        // Removing the name changes the caller's list in place. This leaves pairs
                        // such as ["IsHidden", true] for the apply call.
                        sourceName = (arg as List<object>)[0] as string;
                        (arg as List<object>).RemoveAt(0);
                        SourceViewModel sr = vm.SourcesList.FirstOrDefault(s => s.SourceName == sourceName);
                        if (sr == null)
                        {
                            App.LogMessage("ERROR: EditSourceCommand.Execute: Invalid source name: '" + sourceName + "'.");
                            return;
                        }
                        // The user-action flag comes from this command's own commandSource, not
                        // from whichever command built the list.
                        vm.ApplySourceAttributeAssignments(sr, arg as List<object>, commandSource == CommandSource.UserAction);
                    });

                }
                else
                {
                    App.LogMessage("ERROR: EditSourceCommand.Execute: command argument is not recognised.");
                    return;
                }
            }
        }
    }
}
