/*
 * Unhides a source by running EditSourceCommand with an IsHidden assignment of false, the reverse
 * of HideSourceCommand. CanExecute allows only an existing source that is currently hidden.
 * Execute does not repeat that check.
 */
using FredaCommon;
using System.Collections.Generic;
using System.Linq;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel
{

    public class UnhideSourceCommand : FredaCommand
    {
        private MainViewModel vm;

        public UnhideSourceCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            if (vm.isInitialised)
            {
                string sourceName;
                object l;
                ParseArgument(arg, out sourceName, out l);
                SourceViewModel sourceVM = vm.SourcesList.FirstOrDefault(s => s.SourceName == sourceName);
                // This is false for an unknown name and for a source that is already visible.
                if ((sourceVM != null) && (sourceVM.IsHidden == true))
                {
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
                string sourceName;
                object l;
                ParseArgument(arg, out sourceName, out l);
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                // The edit runs through MainViewModel.Instance.EditSourceCommand, so that
                // command's commandSource decides the user-action flag, and its argument checks
                // and logging apply.
                MainViewModel.Instance.EditSourceCommand.Execute(new List<object> { sourceName, "IsHidden", false });
        });
            }
        }
    }
}
