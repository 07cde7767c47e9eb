/*
 * Deletes a book source by name, but never the last remaining folder source. CanExecute and
 * Execute apply the same checks, and Execute repeats them inside its dispatched delegate. After
 * removal, each remaining source's SourceIndex is renumbered to match its list position. The
 * deletion is then journaled, the filtered view is updated from the old row index, a save is
 * scheduled, and the current source is reassigned if it was the one deleted. Exceptions in the
 * delegate are logged.
 */
using System.Linq;
using FredaCommon;
using Freda_Maui.Model;
using Freda_Maui.View;
using System.Collections.Generic;

namespace Freda_Maui.ViewModel
{

    public class DeleteSourceCommand : FredaCommand
    {
        private MainViewModel vm;

        public DeleteSourceCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            // This returns false when the view model is not initialised, when the name matches no
            // source, or when the match is the only folder source.
            if (vm.isInitialised)
            {
                string sourceName;
                object l;
                ParseArgument(arg, out sourceName, out l);
                SourceViewModel svm = vm.SourcesList.FirstOrDefault(s => s.SourceName == sourceName);
                if (svm == null)
                {
                    return false;
                }
                if (svm.IsFolderBookSource)
                {
                    // Example: with folder sources A and B, deleting A is allowed because the
                    // count is 2. B then becomes the last folder source and is refused because the
                    // count is 1.
                    int cnt = vm.SourcesList.Count(s => s.IsFolderBookSource);
                    if (cnt <= 1)
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public override void Execute(object arg)
        {
            if (vm.isInitialised)
            {
                string sourceName;
                object l;
                ParseArgument(arg, out sourceName, out l);
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    try
                    {
                        SourceViewModel svm = vm.SourcesList.FirstOrDefault(s => s.SourceName == sourceName);
                        if (svm == null)
                        {
                        return;
                        }
                        if (svm.IsFolderBookSource)
                        {
                            int cnt = vm.SourcesList.Count(s => s.IsFolderBookSource);
                            if (cnt <= 1)
                            {
                                App.LogMessage("ERROR: DeleteSourceCommand.Execute('" + svm.SourceName +
                                                       "'): source is the last remaining folder source - It will not be removed.");
                                return;
                            }
                        }

                        // The loop has no break, so if the same item appeared more than once,
                        // iSource would be its last position.
                        int iSource = -1;
                        for(int i=0;i<vm.SourcesList.Count; ++i)
                        {
                            if (vm.SourcesList[i] == svm)
                            {
                                iSource = i;
                            }
                        }

                        lock (MainViewModel.SourcesListLock)
                        {
                            if (!vm.SourcesList.Remove(svm))
                            {
                                App.LogMessage("ERROR: DeleteSourceCommand.Execute('" + svm.SourceName +
                                                       "'): source was not in the list");
                                return;
                            }
                            // Renumbering closes the gap left by the removal. Example: [X, Y, Z]
                            // with Y removed leaves Z at position 1, so its SourceIndex changes
                            // from 2 to 1. Only items whose index changed are assigned.
                            for (int i = 0; i < vm.SourcesList.Count; i++)
                            {
                                SourceViewModel tvm = vm.SourcesList[i];
                                if (tvm.SourceIndex != i)
                                {
                                    tvm.SourceIndex = i;
                                }
                            }
                        }
                        // The flag is true only for user actions. This is the same distinction the
                        // other commands use when they journal.
                        vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.DeleteSource, commandSource == CommandSource.UserAction, sourceName));

                        // The old position captured above is passed because the item is no longer
                        // in SourcesList.
                        vm.UpdateFilteredSourceViewRowDeleted(svm.SourceName, iSource);

                        vm.DelayedSaveSourceInfoRows();

                        // A deleted current source is replaced by the first remaining source, or
                        // by null if none remain.
                        if (vm.CurrentSource != null && (vm.CurrentSource.SourceName == svm.SourceName))
                        {
                            vm.CurrentSource = null;
                            if (vm.SourcesList.Count > 0)
                        {
                                vm.CurrentSource = MainViewModel.Instance.SourcesList.First();
                            }
                        }

                    }
                    catch (System.Exception e)
                    {
                        App.LogMessage("ERROR: DeleteSourceCommand.Execute: exception: ", e);

                    }
                });
            }
        }
    }
}
