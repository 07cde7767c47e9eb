/*
 * Opens a source, choosing the action by the type of its model. A folder source shows a popup to
 * pick and open a book file. A Google Drive source opens the Google Drive site in the system
 * browser. A website source opens its home URL. Any other source navigates from the sources list
 * page to the source navigator page. A null name or unknown source does nothing, and exceptions
 * are logged.
 */
using System;
using FredaCommon;
using Freda_Maui.View;
using Freda_Maui.Model;
using Microsoft.Maui.ApplicationModel;

namespace Freda_Maui.ViewModel
{
    public class OpenSourceCommand : FredaCommand
    {
        private MainViewModel vm;

        public OpenSourceCommand(MainViewModel mvm, CommandSource src)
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
                object ignored;
                ParseArgument(arg, out sourceName, out ignored);
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
        {
            try
            {
                if (sourceName == null)
                {
                    return;
                }
                SourceViewModel svm = MainViewModel.Instance.GetSourceViewModel(sourceName);
                if (svm == null)
                {
                    return;
                }

                // These type tests run before the navigation at the end, so those three source
                // kinds never reach the source navigator page.
                if (svm.SourceModel is FolderBookSource)
                {
                    FredaView.ShowPickAndOpenBookFilePopup(svm);
                    return;
                }
                if (svm.SourceModel is GoogleDriveBookSource)
                {
                    // A failure to start the browser is caught here, so it is logged with its own
                    // message instead of the outer one.
                    try
                    {
                        Browser.Default.OpenAsync("https://drive.google.com", BrowserLaunchMode.SystemPreferred);
                        return;
                    }
                    catch (Exception e)
                    {
                        App.LogMessage("ERROR: OpenSourceCommand.Execute: failed to navofate Google Drive URL: ", e);
                        return;
                    }
                }

                if (svm.SourceModel is WebsiteBookSource)
                {
                    // The URL is read before the try block so that the catch can include it in the
                    // log.
                    string url = (svm.SourceModel as WebsiteBookSource).GetHomeUrl();
                    try
                    {
                        Browser.Default.OpenAsync(url, BrowserLaunchMode.SystemPreferred);
                        return;
                    }
                    catch (Exception e)
                    {
                        App.LogMessage("ERROR: OpenSourceCommand.Execute: invalid external URL " + url, e);
                        return;
                    }
                }

                // Only sources that none of the type tests matched reach this point.
                FredaPageNavigation.GoFromSourcesListPageToSourceNavigatorPage(sourceName);
            }
            catch (Exception e)
            {
                App.LogMessage("ERROR: OpenSourceCommand.Execute: Exception thrown: ", e);
            }
        });
            }
        }
    }
}
