/*
 * Adds a book source, either directly from a sync record or in response to the user. The argument
 * shapes are checked in a fixed order. A four-part tuple is a sync record and is applied without
 * involving the user. An empty source type opens a popup where the user picks a type, and that
 * popup calls this command again. A known type name adds a source of that type. The main work runs
 * in a delegate given to DispatcherHelper.CheckBeginInvokeOnUI, and any exception inside it is
 * logged rather than thrown to the caller.
 */
using System;
using FredaCommon;
using Freda_Maui.View;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel
{
    public class AddSourceCommand : FredaCommand
    {
        private MainViewModel vm;

        public AddSourceCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            // Attaching a no-op handler means the event's delegate is never null, so raising it
            // needs no null check.
            CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            // Always true. Readiness is checked inside Execute instead, so invoking the command
            // before initialisation does nothing.
            return true;
        }

        public override void Execute(object arg)
        {
            // This reads the shared MainViewModel.Instance flag, not the vm field, so it gates on
            // whichever main view model is current.
            if (MainViewModel.Instance.isInitialised)
            {
                string sourceType;
                object popupAt;
                ParseArgument(arg, out sourceType, out popupAt);
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
        {
            try
            {
            // The tuple test comes first, so a sync record is handled whatever ParseArgument
            // extracted from it.
            if (arg is Tuple<string, string, string, double>)
            {
                // This is a sync record: do not involve the user.
                if (commandSource != CommandSource.Sync)
                {
                    // The record is still applied after this log; only the mismatch between caller
                    // and argument shape is reported.
                    App.LogMessage("ERROR: AddSourceCommand.Execute: command is being called unexpectedly with sync record arguments.");
                }
                Tuple<string, string, string, double> syncRecord = (Tuple<string, string, string, double>)arg;
                // The four tuple items are passed through unchanged, in order, as the record's
                // fields.
                MainViewModel.AddSourceFromSyncRecord(syncRecord.Item1, syncRecord.Item2, syncRecord.Item3, syncRecord.Item4);
            }
            else if (String.IsNullOrEmpty(sourceType))
            {
                if (commandSource == CommandSource.Sync)
                {
                    App.LogMessage("ERROR: AddSourceCommand.Execute: command is being called unexpectedly with empty source type arguments.");
                }
                else
                {
                    // Add Source command was invoked with no source arguments - we don't know what source type to add, so show the new source type popup which
                    // will call Add Source again to add a source of the type the user selects.
                    FredaView.ShowNewSourceTypePopup(popupAt);
                }
            }
            else
            {
                // Add Source was invoked with a source type, we can add a new source of the type they have selected
                string sourceName = null; // the name of the source we are adding
                // Each case calls a type-specific adder that returns the new source's name. That
                // name is used below to open its details popup.
                switch (sourceType)
                {
                    case "OneDrive":
                        sourceName = MainViewModel.AddSkyDriveSource();
                        break;
                    case "DropBox":
                        sourceName = MainViewModel.AddDropBoxSource();
                        break;
                    case "GoogleDrive":
                        sourceName = MainViewModel.AddGoogleDriveSource();
                        break;
                    case "OpdsCatalog":
                        sourceName = MainViewModel.AddOpdsSource();
                        break;
                    case "Calibre":
                        sourceName = MainViewModel.AddCalibreSource();
                        break;
                    case "Synology":
                        sourceName = MainViewModel.AddSynologySource();
                        break;
                    case "Folder":
                        sourceName = MainViewModel.AddFolderSource();
                        break;
                    case "Website":
                        sourceName = MainViewModel.AddWebsiteSource();
                        break;
                    default:
                        App.LogMessage("ERROR: AddSourceCommand.Execute: bad source type: " + sourceType);
                        // Returning here leaves the whole delegate, so an unknown type adds
                        // nothing and shows no popup.
                        return;
                }
                    // The details popup only opens when a placement was supplied. A type name
                    // given with no placement adds the source silently.
                    if (popupAt != null)
                    {
                        if (commandSource == CommandSource.Sync)
                        {
                            App.LogMessage("ERROR: AddSourceCommand.Execute: command is being called unexpectedly with a placement arguments.");
                        }
                        else
                        {
                            // The two true flags differ from the false, false that
                            // EditSourceCommand passes for an existing source.
                            FredaView.ShowSourceDetailsPopup(sourceName, true, true, popupAt);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                App.LogMessage("ERROR: AddSourceCommand.Execute: exception: ", e);
            }
});
            }
        }
    }
}
