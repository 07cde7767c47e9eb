/*
 * Moves one named source up one place in the main view model's sources list. CanExecute and
 * Execute each parse the argument into a source name, look the source up by name, then find its
 * position by reference in SourcesList. A source at position 0, or one missing from the list, is
 * left alone. Execute runs on the UI thread: it swaps the source with the one before it under the
 * shared sources lock, then schedules a save, updates the filtered view and writes a journal
 * entry. Nothing happens until the view model reports it is initialised.
 */
using Freda_Maui.Model;
using System.Diagnostics;

namespace Freda_Maui.ViewModel
{
    public class MoveSourceUpCommand : FredaCommand
    {
        private MainViewModel vm;
        public MoveSourceUpCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            // Kept so Execute can mark its journal entry as a user action only when this equals
            // CommandSource.UserAction.
            commandSource = src;
            CanExecuteChanged += (sender, e) =>
            {

            };
        }

        /// <summary>
        /// Method to check whether Command can be executed
        /// </summary>
        public override bool CanExecute(object arg)
        {
            if (vm.isInitialised)
            {
                ParseArgument(arg, out string sourceName, out _);
                SourceViewModel svm = vm.GetSourceViewModel(sourceName);
                if (svm != null)
                {
                    // Position is matched by reference, not by name, so a source found by
                    // GetSourceViewModel but not held in SourcesList ends with -1.
                    int sindex = -1;
                    for (int i = 0; i < vm.SourcesList.Count; i++)
                    {
                        if (svm == vm.SourcesList[i])
                        {
                            sindex = i;
                            break;
                        }
                    }
                    if (sindex == -1)
                    {
                        Debug.WriteLine($"MoveSourceUpCommand=>CanExecute()=>Cannot find svm {sourceName}");
                        return false;
                    }
                    // The first source has nowhere higher to go, so the command is disabled for
                    // it.
                    if (sindex == 0)
                    {
                        return false;
                    }
                    return true;
                }
                Debug.WriteLine($"There is no source {sourceName} in the sources");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Method to execute Command
        /// </summary>
        public override void Execute(object arg)
        {
            if (vm.isInitialised)
            {
                ParseArgument(arg, out string sourceName, out _);
                // The lookup and swap run inside the UI-thread delegate, so the position is found
                // again when the delegate runs rather than when Execute is called.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    SourceViewModel svmToMove = vm.GetSourceViewModel(sourceName);
                    if (svmToMove != null)
                    {
                        int sindex = -1;
                        for (int i = 0; i < vm.SourcesList.Count; i++)
                        {
                            if (svmToMove == vm.SourcesList[i])
                            {
                                sindex = i;
                                break;
                            }
                        }
                        if (sindex == -1)
                        {
                            Debug.WriteLine($"MoveSourceUpCommand=>Execute()=>Cannot find svm {sourceName}");

                            return;
                        }
                        if (sindex == 0)
                        {
                            return;
                        }
                        else
                        {
                            // Both SourceIndex values and both list slots change together under
                            // the lock. For [A,B,C] and moving C (index 2), B gets SourceIndex 2,
                            // C gets 1, and the list becomes [A,C,B].
                            lock (MainViewModel.SourcesListLock)
                            {
                                SourceViewModel previous = vm.SourcesList[sindex - 1];
                                previous.SourceIndex = sindex;
                                svmToMove.SourceIndex = sindex - 1;
                                vm.SourcesList[sindex - 1] = svmToMove;
                                vm.SourcesList[sindex] = previous;
                            }
                            vm.DelayedSaveSourceInfoRows();
                            vm.UpdateFilteredSourceViewRowMoved(svmToMove, sindex, sindex - 1);
                            // The journal list holds the moved name first, then every name in the
                            // new order; the example above gives [C,A,C,B].
                            List<string> sourceNamesAfterMoveSourceUp = new List<string>
                            {
                                sourceName
                            };
                            foreach (SourceViewModel svm in MainViewModel.Instance.SourcesList)
                            {
                                sourceNamesAfterMoveSourceUp.Add(svm.SourceName);
                            }
                            MainViewModel.Instance.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.MoveSourceUp, commandSource == CommandSource.UserAction, sourceNamesAfterMoveSourceUp));
                        }
                    }
                    else
                    {
                        Debug.WriteLine($"MoveSourceUpCommand=>Execute()=>There is no such source as {sourceName}!");
                    }
                });
            }
        }
    };
}
