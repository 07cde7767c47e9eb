/*
 * Hides a source by running EditSourceCommand with an IsHidden assignment of true. CanExecute
 * allows only an existing source that is not already hidden. Execute does not repeat that check.
 */
using FredaCommon;
using System.Collections.Generic;
using System.Linq;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel
{

    public class HideSourceCommand : FredaCommand
    {
        private MainViewModel vm;

        public HideSourceCommand(MainViewModel mvm, CommandSource src)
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
                // This is false for an unknown name and for a source that is already hidden.
                if ((sourceVM != null) && (sourceVM.IsHidden == false))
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


                // Going through MainViewModel.Instance.EditSourceCommand means the change is
                // applied with that command's commandSource. That value, not this command's,
                // decides whether the edit counts as a user action.
                MainViewModel.Instance.EditSourceCommand.Execute(new List<object> { sourceName, "IsHidden", true } );
                });
            }
        }
    }
}
