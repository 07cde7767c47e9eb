/*
 * Closes the open book when the view model is initialised and a book is actually open. Otherwise
 * the call does nothing. The close runs in a delegate given to
 * DispatcherHelper.CheckBeginInvokeOnUI, and exceptions from it are logged, not thrown.
 */
using System;
using FredaCommon;
using Freda_Maui.View;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel
{
    public class CloseBookCommand : FredaCommand
    {
        private MainViewModel vm;

        public CloseBookCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            return true;
        }

        public override void Execute(object ignored)
        {
            // Both conditions are tested before dispatching, so no work is queued when there is
            // nothing to close.
            if (vm.isInitialised && !FredaModel.BookIsClosed())
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
            try
            {
                FredaModel.CloseBook();
            }
            catch (Exception e)
            {
                App.LogMessage("ERROR: CloseBookCommand.Execute: exception: ", e);
            }
        });
            }
        }
    }
}
