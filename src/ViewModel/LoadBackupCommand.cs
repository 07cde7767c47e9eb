/*
 * Restores a backup from a journal, either downloaded from OneDrive into a temporary file or read
 * from a local path. On the UI thread it waits for running journal work to finish, then claims the
 * shared FredaJournal.DoingJournalWork flag. It reads every entry, keeps those whose action type
 * matches the selected flags, turns them into sync actions and replays them in order. The flag,
 * the temporary file and the keep-screen-on setting are released in a finally block. Cancellation
 * through parameters.cts is polled between steps, and results go to OnCompleted.
 */
using CommunityToolkit.Maui.Core;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;

/// <summary>
/// Command that loads a backup described by a BackupParameters argument; it always reports itself
/// executable.
/// </summary>
public class LoadBackupCommand : FredaCommand
{
    /// <summary>
    /// Only the initialised flag of the view model is consulted by this command.
    /// </summary>
    private MainViewModel vm;

    public LoadBackupCommand(MainViewModel mvm, CommandSource src) : base()
    {
        vm = mvm;
        commandSource = src;

        // Keeping a handler attached means the event is never null when it is raised.
        CanExecuteChanged += (sender, e) => { };
    }

    public override bool CanExecute(object arg)
    {
        return true;
    }

    /// <summary>
    /// All work runs inside a lambda queued on the UI thread; Execute itself only validates the
    /// argument and queues that lambda.
    /// </summary>
    public override void Execute(object arg)
    {
        if (vm.isInitialised)
        {
            // A null argument fails this type test as well, so parameters is non-null inside the
            // lambda.
            if (arg is not BackupParameters) { App.LogMessage("ERROR: LoadBackupCommand.Execute - invalid parameter"); return; }
            BackupParameters parameters = (BackupParameters)arg;

            DispatcherHelper.RunAsyncOnUI(async () =>
            {
                // Set only once this command has claimed the shared flag, so the finally block
                // never clears a flag taken by other journal work, for example when cancelled
                // while waiting.
                bool ownsJournalWork = false;
                // Stays null unless a OneDrive download is staged, which tells the finally block
                // whether there is a temporary file to remove.
                string localReadPath = null;
                try
                {
                    if (parameters.logger == null)
                        parameters.logger = (level, msg) => { };

                    if (parameters.cts == null)
                    {
                        parameters.cts = new CancellationTokenSource();
                    }

                    parameters.logger("INFO", $"*** load backup command: starting load actions");

                    // The screen is held on before the wait starts, and the finally block restores
                    // the setting on every exit.
                    App.SetScreenAlwaysOn();

                    // Polls until other journal work finishes, sleeping a random interval between
                    // the two bounds on each pass and checking for cancellation after each sleep.
                    while (FredaJournal.DoingJournalWork)
                    {
                        parameters.logger("INFO", "load backup command is waiting for a running journal sync to complete ...");

                        await DispatcherHelper.SleepRandomAsync(1000, 2000);

                        if (parameters.cts.IsCancellationRequested)
                        {
                            parameters.logger("INFO", $"*** load backup command: cancelled.");
                            parameters.OnCompleted?.Invoke(false);
                            return;
                        }
                    }

                    // The flag is claimed right after the loop sees it clear, and it stays set for
                    // the whole load.
                    FredaJournal.DoingJournalWork = true;
                    ownsJournalWork = true;

                    // location is either a OneDrive path (meaning the app must download
                    // its journal from OneDrive) or a local file path (on the device) 

                    bool fetchFromOneDrive = true;

                    // Uses the same rule as backup creation: a location without '/' or '\' is a
                    // file name under "freda/save/" on OneDrive.
                    if (parameters.location.Contains('/') || parameters.location.Contains('\\'))
                        fetchFromOneDrive = false;

                    string filePath;

                    if (fetchFromOneDrive)
                    {
                        // on Android, we download the file to the app's package storage folder
                        // (otherwise I get into problems at time of download)

                        localReadPath = System.IO.Path.Combine(App.TempFolder, $"{Guid.NewGuid():N}.jnl");

                        string oneDrivePath = "freda/save/" + parameters.location;

                        parameters.logger("INFO", $"load backup command: downloading backup journal from OneDrive location {oneDrivePath}");

                        bool success = await OneDriveConnector.DownloadFileByPathAsync(
                            oneDrivePath, localReadPath, (l1, l2) => { }, parameters.cts.Token);

                        // Cancellation is checked before the success flag, so a cancelled download
                        // is reported as cancelled, not as an access failure.
                        if (parameters.cts.IsCancellationRequested)
                        {
                            parameters.logger("INFO", $"*** load backup command: cancelled.");
                            parameters.OnCompleted?.Invoke(false);
                            return;
                        }

                        if (!success)
                        {
                            parameters.logger("ERROR", $"*** load backup command: failed to access file.");
                            parameters.OnCompleted?.Invoke(false);
                            return;
                        }

                        filePath = localReadPath;

                        parameters.logger("INFO", $"load backup command: completed download of backup journal from OneDrive location {oneDrivePath} to {localReadPath}");
                    }
                    else
                    {
                        filePath = parameters.location;
                    }

                    parameters.logger("INFO", $"load backup command: backup journal will be loaded from {filePath}");

                    List<FredaJournalEntry> backupJournal = new List<FredaJournalEntry>();

                    // Entries are read until the stream position reaches its length; any exception
                    // from Read ends in the catch block with a failure.
                    using (Stream storageStream = FredaModel.OpenFileForRead(filePath))
                    {
                        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(storageStream))
                        {
                            while (reader.BaseStream.Position != reader.BaseStream.Length)
                            {
                                FredaJournalEntry entry = FredaJournalEntry.Read(reader);

                                backupJournal.Add(entry);

                                // On a cancelled read, the using blocks close the stream before
                                // the finally block deletes the temporary file.
                                if (parameters.cts.IsCancellationRequested)
                                {
                                    parameters.logger("INFO", $"*** load backup command: cancelled.");
                                    parameters.OnCompleted?.Invoke(false);
                                    return;
                                }
                            }
                        }
                    }

                    // The downloaded temp copy is deleted after a full read; the finally block
                    // deletes it when the read is cancelled or fails.
                    if (fetchFromOneDrive)
                        await FredaModel.FileDeleteIfExistsAsync(filePath);

                    // Cancellation is checked after the temporary copy is removed and before any
                    // action is derived.
                    if (parameters.cts.IsCancellationRequested)
                    {
                        parameters.logger("INFO", $"*** load backup command: cancelled.");
                        parameters.OnCompleted?.Invoke(false);
                        return;
                    }

                    parameters.logger("INFO", $"load backup command: {backupJournal.Count} journal entries have been loaded from {filePath}");

                    // create journal-sync actions for the indicated journal entries

                    List<JournalSyncAction> toDo = new List<JournalSyncAction>();

                    foreach (FredaJournalEntry fje in backupJournal)
                    {
                        if (parameters.cts.IsCancellationRequested)
                        {
                            parameters.logger("INFO", $"*** load backup command: cancelled.");
                            parameters.OnCompleted?.Invoke(false);
                            return;
                        }

                        bool wantEntry = false;

                        // Maps each entry type to a selection flag. AddBook is kept for either
                        // book files or book data, since both need the book record. With only book
                        // files chosen, AddBook, LoadBook and OpenBook are kept and attribute
                        // entries are dropped.
                        switch (fje.actionType)
                        {
                            case FredaJournalEntry.ActionType.AddBook:
                                wantEntry = parameters.includeBookFiles || parameters.includeBookData;
                                break;

                            case FredaJournalEntry.ActionType.LoadBook:
                                wantEntry = parameters.includeBookFiles;
                                break;

                            case FredaJournalEntry.ActionType.OpenBook:
                                wantEntry = parameters.includeBookFiles;
                                break;

                            case FredaJournalEntry.ActionType.ChangeCoverImage:
                                wantEntry = parameters.includeCoverImages;
                                break;

                            case FredaJournalEntry.ActionType.AssignBookAttributes:
                                wantEntry = parameters.includeBookData;
                                break;

                            case FredaJournalEntry.ActionType.AddBookTags:
                                wantEntry = parameters.includeBookData;
                                break;

                            case FredaJournalEntry.ActionType.AddBookmark:
                                wantEntry = parameters.includeBookmarksAndHighlights;
                                break;

                            case FredaJournalEntry.ActionType.AddHighlight:
                                wantEntry = parameters.includeBookmarksAndHighlights;
                                break;

                            case FredaJournalEntry.ActionType.AddSource:
                                wantEntry = parameters.includeSources;
                                break;

                            case FredaJournalEntry.ActionType.ApplySettings:
                                wantEntry = parameters.includeSettings;
                                break;

                            case FredaJournalEntry.ActionType.SavePreset:
                                wantEntry = parameters.includeSettings;
                                break;

                            // These types, and any type not listed, leave wantEntry false and are
                            // never replayed from a backup.
                            case FredaJournalEntry.ActionType.DownloadBook: break;
                            case FredaJournalEntry.ActionType.DeleteBook: break;
                            case FredaJournalEntry.ActionType.RemoveBookTags: break;
                            case FredaJournalEntry.ActionType.ChangePosition: break;
                            case FredaJournalEntry.ActionType.EditBookmark: break;
                            case FredaJournalEntry.ActionType.DeleteBookmark: break;
                            case FredaJournalEntry.ActionType.EditHighlight: break;
                            case FredaJournalEntry.ActionType.DeleteHighlight: break;
                        }

                        if (wantEntry)
                        {
                            parameters.logger("DEBUG", $":: actions must be generated to load the journal entry ({fje.actionType})");

                            List<JournalSyncAction> newActions =
                                JournalSyncAction.CreateActionsForJournalEntry(fje,
                                    "*NEWDEVICE*", true, false, parameters.logger);

                            // An entry that yields no actions is logged and skipped; the rest of
                            // the load continues.
                            if (newActions == null)
                            {
                                parameters.logger("DEBUG", $":: action generation failed for the journal entry ({fje.actionType})");
                            }
                            else
                                toDo.AddRange(newActions);
                        }
                    }

                    // perform each of the required journal sync actions

                    // content folder is in OneDrive, or as a local file path on the device (Desktop and Android.) 

                    string contentFolder = "";

                    // The content folder is the journal's directory for a local path, and empty
                    // for OneDrive.
                    if (parameters.location.Contains('/') || parameters.location.Contains('\\'))
                        contentFolder = System.IO.Path.GetDirectoryName(parameters.location);

                    if (string.IsNullOrEmpty(contentFolder))
                        parameters.logger("INFO", $"load backup command: {toDo.Count} actions must be performed to load the backup from OneDrive");
                    else
                        parameters.logger("INFO", $"load backup command: {toDo.Count} actions must be performed to load the backup from {contentFolder}");

                    foreach (JournalSyncAction action in toDo)
                    {
                        parameters.logger("INFO", $":: load backup command: applying action of type {action.GetType().ToString()}");

                        // Actions replay strictly in journal order, with cancellation checked
                        // after each one.
                        await action.ReplayAsync(parameters.logger, parameters.cts, contentFolder);

                        if (parameters.cts.IsCancellationRequested)
                        {
                            parameters.logger("INFO", $"*** load backup command: cancelled.");
                            parameters.OnCompleted?.Invoke(false);
                            return;
                        }
                    }

                    parameters.logger("INFO", $"*** load backup command: completed load actions");

                    parameters.OnCompleted?.Invoke(true);
                }
                catch (Exception ex)
                {
                    // Failures are logged twice: to the app log with the exception and to the
                    // caller's logger with its message.
                    App.LogMessage("ERROR: LoadBackupCommand.Execute: Exception thrown: ", ex);
                    parameters.logger("ERROR", $"*** load backup command: failed: {ex.Message}");
                    parameters.OnCompleted?.Invoke(false);
                    return;
                }
                finally
                {
                    // Runs on every exit, including the cancellation returns, so the shared flag
                    // never stays set because of this command.
                    if (ownsJournalWork)
                        FredaJournal.DoingJournalWork = false;
                    // Deleting again after a successful read is harmless; this covers cancelled
                    // and failed reads that left the downloaded copy behind.
                    if (localReadPath != null)
                        FredaModel.FileDeleteIfExists(localReadPath);
                    App.ApplyKeepScreenOnSetting();
                }
            });
        }
        else { App.LogMessage("ERROR: LoadBackupCommand.Execute - invalid parameter"); }
    }
}
