/*
 * Moves a named source one place later in the sources list by swapping it with its neighbour.
 * CanExecute and Execute apply the same checks: the view model is initialised, the source exists,
 * it is in the list, and it is not last. Execute swaps the items under SourcesListLock and updates
 * both SourceIndex values. It then schedules a save, updates the filtered view, and journals the
 * move.
 */
using FredaCommon;
using System.Collections.Generic;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel
{
    public class MoveSourceDownCommand : FredaCommand
    {
        private MainViewModel vm;

        public MoveSourceDownCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            if (vm.isInitialised)
            {
                string sName;
                object l;
                ParseArgument(arg, out sName, out l);
                SourceViewModel svm = vm.GetSourceViewModel(sName);
                if (svm != null)
                {
                    int idx = -1;
                    // find index of svm
                    for (int n = 0; n < vm.SourcesList.Count; n++)
                    {
                        if (svm == vm.SourcesList[n])
                        {
                            idx = n;
                            break;
                        }
                    }
                    // if svm is not in the list, return false
                    if (idx == -1)
                    {
                        return false;
                    }
                    // if svm is already at the end of the list, return false
                    if (idx == vm.SourcesList.Count - 1)
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    return false;
                }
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
                string sName;
                object l;
                ParseArgument(arg, out sName, out l);
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    SourceViewModel svm = vm.GetSourceViewModel(sName);
                    if (svm != null)
                    {
                        int idx = -1;
                        // find index of svm
                        for (int n = 0; n < vm.SourcesList.Count; n++)
                        {
                            if (svm == vm.SourcesList[n])
                            {
                                idx = n;
                                break;
                            }
                        }
                        // if svm is not in the list, return
                        if (idx == -1)
                        {
                            return;
                        }
                        // if svm is already at the end of the list, return
                        if (idx == vm.SourcesList.Count - 1)
                        {
                            return;
                        }

                        lock (MainViewModel.SourcesListLock)
                        {
                            // Example: with [A, B, C] and A moved down, idx is 0 and next is B. B
                            // gets SourceIndex 0, A gets 1, and the list becomes [B, A, C].
                            SourceViewModel next = vm.SourcesList[idx + 1];
                            next.SourceIndex = idx;
                            svm.SourceIndex = idx + 1;
                            vm.SourcesList[idx + 1] = svm;
                            vm.SourcesList[idx] = next;
                        }

                        vm.DelayedSaveSourceInfoRows();

                        // Both the old and new positions are passed so the filtered view can move
                        // its own row to match.
                        vm.UpdateFilteredSourceViewRowMoved(svm, idx, idx + 1);

                        // The journal list holds the moved name first, followed by the full new
                        // order. Example: after the move above it is ["A", "B", "A", "C"].
                        List<string> sNames = new List<string>() { sName };
                        foreach (SourceViewModel sourceVM in MainViewModel.Instance.SourcesList)
                        {
                            sNames.Add(sourceVM.SourceName);
                        }
                        MainViewModel.Instance.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.MoveSourceDown, commandSource == CommandSource.UserAction, sNames));
                    }
                });
            }
        }
    }
}
