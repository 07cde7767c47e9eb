/*
 * Reorders all sources to match a list of source names. CanExecute and Execute accept only a list
 * that covers exactly the current sources. Execute builds a name-to-position map, sorts the
 * sources by it, and moves each one into place under SourcesListLock while resetting its
 * SourceIndex. It then schedules a save and refreshes the filtered view. No journal entry is
 * written, and any caller other than Sync is logged as an error.
 */
using FredaCommon;
using System.Collections.Generic;
using System.Linq;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel
{
    public class SetSourceOrderCommand : FredaCommand
    {
        private MainViewModel vm;

        public SetSourceOrderCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            if (vm.isInitialised)
            {
                if (!(arg is List<string>))
                {
                    return false;
                }
                List<string> newOrder = arg as List<string>;
                // if newOrder is not a permutation of SourcesList, return false
                if (vm.SourcesList.Count != newOrder.Count)
                {
                    return false;
                }
                foreach (string nn in newOrder)
                {
                    if (!vm.SourcesList.Any(x => x.SourceName == nn))
                    {
                        return false;
                    }
                }
                foreach (SourceViewModel svm in vm.SourcesList)
                {
                    if (!newOrder.Any(nn => svm.SourceName == nn))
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
                if (!(arg is List<string>))
                {
                    return;
                }

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    List<string> newOrder = arg as List<string>;
                    // If newOrder is not a permutation of SourcesList, return
                    if (vm.SourcesList.Count != newOrder.Count)
                    {
                        return;
                    }
                    foreach (string nn in newOrder)
                    {
                        if (!vm.SourcesList.Any(x => x.SourceName == nn))
                        {
                            return;
                        }
                    }
                    foreach (SourceViewModel svm in vm.SourcesList)
                    {
                        if (!newOrder.Any(a => svm.SourceName == a))
                        {
                            return;
                        }
                    }

                    Dictionary<string, int> newOrdering = new Dictionary<string, int>();
                    for (int n = 0; n < newOrder.Count; n++)
                    {
                        // Example: the list [C, A, B] gives the map C→0, A→1, B→2.
                        newOrdering[newOrder[n]] = n;
                    }

                    lock (MainViewModel.SourcesListLock)
                    {
                        // The sorted copy is the target order. The live list is then changed in
                        // place with Move rather than replaced, so the same collection object is
                        // kept.
                        List<SourceViewModel> sortedSources = vm.SourcesList.OrderBy(x => newOrdering[x.SourceName]).ToList();

                        // go through all the items from i equaling 0..n
                        for (int i = 0; i < sortedSources.Count(); i++)
                        {
                            // Example: with [A, B, C] and the target [C, A, B], step 0 moves C
                            // from position 2 to 0, giving [C, A, B]. Later steps move items onto
                            // their own positions. Each item's SourceIndex is set to its final
                            // position.
                            vm.SourcesList.Move(vm.SourcesList.IndexOf(sortedSources[i]), i);
                            vm.SourcesList[i].SourceIndex = i;
                        }
                    }
                    vm.DelayedSaveSourceInfoRows();
                    vm.UpdateFilteredSourceViewRowsMoved();
                    // The error is logged after the reorder has already been applied and saved.
                    if (commandSource != CommandSource.Sync)
                    {
                        App.LogMessage("ERROR: SetSourceOrderCommand.Execute: command has been invoked with source==UserAction, which is a problem because this command does not know how to write itself to the journal, for synchronisation with other devices.");
                    }
                });
            }
        }
    }
}
