/*
 * Builds a backup journal from the library, the downloadable sources, and the settings and
 * presets. It writes the journal either to a temporary file that is uploaded to OneDrive or
 * straight to a local path, then replays the sync actions derived from its entries so the content
 * behind them reaches the same destination. Execute builds the entries on the calling thread from
 * snapshots of the view model's lists; writing, upload and replay are queued on the UI thread
 * through DispatcherHelper.RunAsyncOnUI. A BackupParameters object carries the selection flags,
 * location, logger, cancellation source and completion callback. Cancellation is polled between
 * steps, and the outcome goes to OnCompleted.
 */
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;

/// <summary>
/// Command that starts a backup from a BackupParameters argument; it takes no part in enabling or
/// disabling its trigger.
/// </summary>
public class CreateBackupCommand : FredaCommand
{
    /// <summary>
    /// View model that supplies the library list, the sources list, the current settings, the
    /// preset descriptions and the initialised flag.
    /// </summary>
    private MainViewModel vm;

    public CreateBackupCommand(MainViewModel mvm, CommandSource src) : base()
    {
        vm = mvm;
        // commandSource is inherited from FredaCommand and records where the command was raised
        // from.
        commandSource = src;

        // Keeping a handler attached means the event is never null when it is raised.
        CanExecuteChanged += (sender, e) => { };
    }

    /// <summary>
    /// Always reports executable; readiness is checked inside Execute through vm.isInitialised
    /// instead.
    /// </summary>
    public override bool CanExecute(object arg)
    {
        return true;
    }

    public override void Execute(object arg)
    {
        // Before initialisation nothing is built and OnCompleted is never called; the only effect
        // is a log message.
        if (vm.isInitialised)
        {
            // A null argument fails this type test too, so parameters is never null below.
            if (arg is not BackupParameters) { App.LogMessage("ERROR: LoadBackupCommand.Execute - invalid parameter"); return; }
            BackupParameters parameters = (BackupParameters)arg;

            try
            {
                // The screen is kept on until the backup has ended: OnCompleted, called at each
                // end, including those of the queued UI work, restores the setting first.
                Action<bool> onCompleted = parameters.OnCompleted;
                // The original callback is captured in a local first; if the new lambda read
                // parameters.OnCompleted it would call itself without end.
                parameters.OnCompleted = ok => { App.ApplyKeepScreenOnSetting(); onCompleted?.Invoke(ok); };
                // The screen is forced on only after the wrapper is in place, so any completion
                // that goes through OnCompleted restores the user's setting.
                App.SetScreenAlwaysOn();

                // A no-op logger lets every later logging call be made without a null check.
                if (parameters.logger == null)
                    parameters.logger = (level, msg) => { };

                parameters.logger("INFO", $"*** create backup command: starting backup actions");

                // A source created here is reachable only through parameters.cts, so cancelling
                // requires access to the same parameters object.
                if (parameters.cts == null)
                {
                    parameters.cts = new CancellationTokenSource();
                }

                // construct journal entries of type 'add book' to describe all books 
                // that I want to include in the backup

                List<FredaJournalEntry> backupEntries = new List<FredaJournalEntry>();

                // The library is walked only when at least one book-related flag is set; otherwise
                // only sources and settings can produce entries.
                if (parameters.includeBookData
                    || parameters.includeBookmarksAndHighlights
                    || parameters.includeBookFiles
                    || parameters.includeCoverImages)
                {
                    parameters.logger("INFO", $"create backup command: constructing journal entries for {vm.LibraryList.Count} books.");

                    // make a snapshot of the library list, so that the command can proceed
                    // without worrying about library updates in the main book grid page

                    List<BookViewModel> librarySnapshot = new List<BookViewModel>(vm.LibraryList);

                    foreach (BookViewModel bvm in librarySnapshot)
                    {
                        // A book is skipped only when both title and author are empty; a book with
                        // either one is backed up. Skipped books are not counted in the log line
                        // above.
                        if (string.IsNullOrEmpty(bvm.BookTitle) && string.IsNullOrEmpty(bvm.Author))
                        {
                            parameters.logger("DEBUG", $":: create backup command - skipping book {bvm.BookId} because its title and author are empty");
                            continue;
                        }
                        // Cancellation is checked once per book that is not skipped, so a long
                        // library can stop between books but not within one.
                        if (parameters.cts.IsCancellationRequested)
                        {
                            parameters.logger("INFO", $"*** create backup command: cancelled.");
                            parameters.OnCompleted?.Invoke(false);
                            return;
                        }

                        parameters.logger("DEBUG", $":: create backup command - processing book {bvm.BookId}");
                        parameters.logger("DEBUG", $":::: title: {bvm.BookTitle}");
                        parameters.logger("DEBUG", $":::: author: {bvm.Author}");

                        // Book data yields up to three entries per book: AddBook always,
                        // AssignBookAttributes only if any attribute is set, and AddBookTags only
                        // if the book has tags.
                        if (parameters.includeBookData)
                        {
                            parameters.logger("DEBUG", $":: create backup command - including details for book {bvm.BookId}");

                            // add book

                            backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.AddBook, true,
                                bvm.BookId, "BookTitle", bvm.BookTitle, "Author", bvm.Author, "FileExt", bvm.FileExt));

                            // set attributes
                            // <bookid> <title> <author> <name> <value> <name> <value> ...

                            List<string> attributes = new List<string>();

                            // Attributes are collected as name/value pairs, and empty strings are
                            // left out rather than stored as empty values.
                            if (!string.IsNullOrEmpty(bvm.Language))
                            {
                                attributes.Add("Language");
                                attributes.Add(bvm.Language);
                            }

                            if (!string.IsNullOrEmpty(bvm.Metadata))
                            {
                                attributes.Add("Metadata");
                                attributes.Add(bvm.Metadata);
                            }

                            if (!string.IsNullOrEmpty(bvm.Series))
                            {
                                attributes.Add("Series");
                                attributes.Add(bvm.Series);
                            }

                            // A series number or last-opened tick count of zero is treated as not
                            // set and omitted; SeriesNumber 3 adds "SeriesNumber", "3".
                            if (bvm.SeriesNumber != 0)
                            {
                                attributes.Add("SeriesNumber");
                                attributes.Add(bvm.SeriesNumber.ToString());
                            }

                            if (bvm.LastOpenedTicks != 0)
                            {
                                attributes.Add("LastOpenedTicks");
                                attributes.Add(bvm.LastOpenedTicks.ToString());
                            }

                            // With no attributes set, no AssignBookAttributes entry is added for
                            // the book.
                            if (attributes.Count > 0)
                            {
                                parameters.logger("DEBUG", $":::: attributes: {string.Join(", ", attributes)}");

                                // The book identity goes in front of the pairs. For example, a
                                // book with only Language "en" yields id, title, author,
                                // "Language", "en".
                                attributes.InsertRange(0, new List<string> { bvm.BookId, bvm.BookTitle, bvm.Author });

                                backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.AssignBookAttributes,
                                    true, attributes));
                            }

                            // set tags

                            if (bvm.Tags.Count > 0)
                            {
                                parameters.logger("DEBUG", $":::: tags: {string.Join(", ", bvm.Tags)}");

                                // Tag entries carry the same three identity fields, followed by
                                // one string per tag.
                                List<string> tagList = new List<string>() { bvm.BookId, bvm.BookTitle, bvm.Author };
                                tagList.AddRange(bvm.Tags);

                                backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.AddBookTags,
                                    true, tagList));
                            }
                        }

                        // The LoadBook entry also carries the cover image string, so with book
                        // files included the cover needs no separate entry.
                        if (parameters.includeBookFiles)
                        {
                            parameters.logger("DEBUG", $":: create backup command - including book file for {bvm.BookId}");

                            // load the book file

                            backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.LoadBook, true,
                                bvm.BookId, bvm.BookTitle, bvm.Author, bvm.FileExt, bvm.CoverImageString));
                        }

                        // A ChangeCoverImage entry is written only when covers are wanted and book
                        // files are not, which avoids storing the cover twice.
                        if (parameters.includeCoverImages && !parameters.includeBookFiles)
                        {
                            parameters.logger("DEBUG", $":: create backup command - including cover image for {bvm.BookId}");

                            // change the cover image
                            // (if book files are being backed up, we don't need this, because
                            // the same code will be included in the load file journal entry)

                            backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.ChangeCoverImage, true,
                                bvm.BookId, bvm.BookTitle, bvm.Author, bvm.CoverImageString));
                        }

                        if (parameters.includeBookmarksAndHighlights)
                        {
                            // get the bookmarks for this book

                            IEnumerable<BookmarkRow> bookmarkList = BookmarksStore.GetBookmarkRows(bvm.BookId);

                            if (bookmarkList.Count() > 0)
                            {
                                parameters.logger("DEBUG", $":: create backup command - including " +
                                    $"{bookmarkList.Count()} bookmarks for {bvm.BookId}");

                                foreach (BookmarkRow row in bookmarkList)
                                {
                                    // Each bookmark becomes its own entry with fourteen positional
                                    // strings: identity, chapter, word, annotation, colour, word
                                    // text, both contexts, length, words in chapter, CFI reference
                                    // and length in characters.
                                    backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.AddBookmark, true,
                                         new List<string>
                                         {
                                            bvm.BookId, bvm.BookTitle, bvm.Author,
                                            row.ChapterNumber.ToString(), row.WordNumber.ToString(),
                                            row.Annotation, row.Colour.ToString(), row.WordText,
                                            row.LeftContext, row.RightContext, row.BookmarkLength.ToString(),
                                            row.NumWordsInChapter.ToString(), row.CfiReference, row.LengthInChars.ToString()
                                         }));
                                }
                            }

                            // get the highlights for this book

                            IEnumerable<HighlightRow> highlightList = BookmarksStore.GetHighlightRows(bvm.BookId);

                            if (highlightList.Count() > 0)
                            {
                                parameters.logger("DEBUG", $":: create backup command - including " +
                                    $"{highlightList.Count()} highlights for {bvm.BookId}");

                                foreach (HighlightRow row in highlightList)
                                {
                                    // Highlights use the same identity prefix, followed by
                                    // chapter, word, colour, length, words in chapter, CFI
                                    // reference and length in characters; they carry no annotation
                                    // or context text.
                                    backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.AddHighlight, true,
                                            bvm.BookId, bvm.BookTitle, bvm.Author,
                                            row.Chapter.ToString(), row.Word.ToString(), row.Colour.ToString(),
                                            row.HighlightLength.ToString(), row.NumWordsInChapter.ToString(),
                                            row.CfiReference, row.LengthInChars.ToString()));
                                }
                            }
                        }
                    }
                }

                // if required, add journal entries for the downloadable content

                if (parameters.includeSources)
                {
                    parameters.logger("INFO", $"create backup command: " +
                        $"constructing journal entries for {vm.SourcesList.Count} sources.");

                    // make a snapshot of the sources list, so that the command can proceed
                    // without worrying about changes to the list resulting from 
                    // parallel source sync actions

                    List<SourceViewModel> sourceSnapshot = new List<SourceViewModel>(vm.SourcesList);

                    // Cancellation is checked before each source entry is added.
                    foreach (SourceViewModel svm in sourceSnapshot)
                    {
                        if (parameters.cts.IsCancellationRequested)
                        {
                            parameters.logger("INFO", $"*** create backup command: cancelled.");
                            parameters.OnCompleted?.Invoke(false);
                            return;
                        }

                        parameters.logger("DEBUG", $":: create backup command - " +
                            $"including source {svm.SourceName}");

                        // add source
                        // <sourcename> <sourcetype> <details> <sourceindex>

                        backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.AddSource, true,
                            svm.SourceName, svm.SourceTypeName, svm.Details, svm.SourceIndex.ToString()));
                    }
                }

                // if required, add journal entries for the settings and presets

                if (parameters.includeSettings)
                {
                    // settings

                    Settings settings = vm.CopyCurrentSettings();

                    // Settings are indexed twice: by position for the name, then by that name for
                    // the setting whose valueString is stored.
                    parameters.logger("INFO", $"create backup command: " +
                        $"constructing journal entries for {settings.Count} settings.");

                    // All settings are flattened into one ApplySettings entry of alternating names
                    // and values; two settings give four strings.
                    List<string> settingsParams = new List<string>();

                    for (int i = 0; i < settings.Count; i++)
                    {
                        string name = settings[i];
                        string value = settings[name].valueString;

                        settingsParams.Add(name);
                        settingsParams.Add(value);
                    }

                    backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.ApplySettings, true,
                        settingsParams));

                    // presets

                    List<PresetDescription> presetList = vm.GetPresetDescriptions();

                    foreach (PresetDescription description in presetList)
                    {
                        // Presets whose name contains '#' are left out of the backup entirely.
                        if (description.Name.Contains("#"))
                            continue;

                        parameters.logger("INFO", $"create backup command: " +
                            $"constructing journal entries for preset '{description.Name}', containing {description.Settings.Count} settings.");

                        List<string> presetParams = new List<string>();

                        // The preset name comes first, followed by the same alternating name/value
                        // layout used for the settings entry.
                        presetParams.Add(description.Name);

                        for (int i = 0; i < description.Settings.Count; i++)
                        {
                            string name = description.Settings[i];
                            string value = description.Settings[name].valueString;

                            presetParams.Add(name);
                            presetParams.Add(value);
                        }

                        backupEntries.Add(new FredaJournalEntry(FredaJournalEntry.ActionType.SavePreset, true,
                            presetParams));
                    }
                }

                // Last cancellation check before anything is queued; a cancel here means no file
                // is written and nothing is uploaded.
                if (parameters.cts.IsCancellationRequested)
                {
                    parameters.logger("INFO", $"*** create backup command: cancelled.");
                    parameters.OnCompleted?.Invoke(false);
                    return;
                }

                // With no entries, only a success completion is queued, and no file is written
                // anywhere.
                if (backupEntries.Count > 0)
                {
                    // File writing, upload and replay run in this lambda on the UI thread, after
                    // entry building has finished.
                    DispatcherHelper.RunAsyncOnUI(async () =>
                    {
                        List<JournalSyncAction> toDo = new List<JournalSyncAction>();

                        foreach (FredaJournalEntry entry in backupEntries)
                        {
                            // Actions are derived for every entry before the journal is written,
                            // so a cancel during this loop leaves no file behind.
                            List<JournalSyncAction> newActions =
                                JournalSyncAction.CreateActionsForJournalEntry(entry,
                                    App.MyDeviceId, true, true, parameters.logger);

                            // Entries for which no actions are produced are still written to the
                            // journal; they just add nothing to replay.
                            if (newActions != null)
                            {
                                toDo.AddRange(newActions);

                                if (parameters.cts.IsCancellationRequested)
                                {
                                    parameters.logger("INFO", $"*** create backup command: cancelled.");
                                    parameters.OnCompleted?.Invoke(false);
                                    return;
                                }
                            }
                        }

                        // A location with no '/' or '\' is taken as a OneDrive file name. For
                        // example, "lib.jnl" is uploaded as "freda/save/lib.jnl", while
                        // "D:\Backups\lib.jnl" is written locally.
                        bool usingLocal = true;

                        if (parameters.location.Contains('/') || parameters.location.Contains('\\'))
                            usingLocal = false;

                        if (usingLocal)
                        {
                            // on Android, we use the app's package storage folder
                            // (otherwise I get into problems at time of download)

                            string localWritePath = System.IO.Path.Combine(App.TempFolder, $"{Guid.NewGuid():N}.jnl");

                            // The staging name is a fresh GUID in "N" form plus ".jnl", so
                            // separate backups never share a temporary file.
                            parameters.logger("INFO", $"create backup command: writing backup journal to {localWritePath}");

                            // The using block disposes the stream before the upload starts, so the
                            // file is complete when it is read back.
                            using (Stream storageStream = await FredaModel.OpenFileForWriteAsync(localWritePath))
                            {
                                BinaryWriter writer = new BinaryWriter(storageStream);

                                foreach (FredaJournalEntry entry in backupEntries)
                                {
                                    entry.Write(writer);

                                    if (parameters.cts.IsCancellationRequested)
                                    {
                                        parameters.logger("INFO", $"*** create backup command: cancelled.");
                                        parameters.OnCompleted?.Invoke(false);
                                        return;
                                    }
                                }
                            }

                            // upload the backup journal to OneDrive

                            string oneDrivePath = "freda/save/" + parameters.location;

                            parameters.logger("INFO", $"create backup command: uploading backup journal to OneDrive as {oneDrivePath}");

                            // The staged file is deleted after the upload, and also when the
                            // upload fails or is cancelled.
                            bool uploaded;
                            // Upload progress is ignored, and an exception counts as a failed
                            // upload rather than leaving the lambda.
                            try { uploaded = await OneDriveConnector.UploadFileAsync(oneDrivePath, localWritePath, (l1, l2) => { }, parameters.cts.Token); }
                            catch (Exception ex) { App.LogMessage("ERROR: CreateBackupCommand: upload failed", ex); uploaded = false; }
                            // A failed upload is reported as an error only when it was not caused
                            // by cancellation; a cancelled upload is handled by the check below
                            // instead.
                            if (!uploaded && !parameters.cts.IsCancellationRequested)
                            {
                                parameters.logger("ERROR", $"*** create backup command: failed to upload the backup journal to OneDrive as {oneDrivePath}");
                                // The staged copy is removed on the failure path as well as on
                                // success.
                                await FredaModel.FileDeleteIfExistsAsync(localWritePath);
                                parameters.OnCompleted?.Invoke(false);
                                return;
                            }

                            if (parameters.cts.IsCancellationRequested)
                            {
                                parameters.logger("INFO", $"*** create backup command: cancelled.");
                                await FredaModel.FileDeleteIfExistsAsync(localWritePath);
                                parameters.OnCompleted?.Invoke(false);
                                return;
                            }

                            // delete the temporary file

                            await FredaModel.FileDeleteIfExistsAsync(localWritePath);

                            // Cancellation is checked again after the delete, so a cancel arriving
                            // during the delete still ends the backup as not completed.
                            if (parameters.cts.IsCancellationRequested)
                            {
                                parameters.logger("INFO", $"*** create backup command: cancelled.");
                                parameters.OnCompleted?.Invoke(false);
                                return;
                            }

                            parameters.logger("INFO", $"create backup command: completed upload of backup journal to OneDrive as {oneDrivePath}");
                        }
                        else
                        {
                            // With a path location, the journal is written straight to that path
                            // and nothing goes to OneDrive.
                            string localWritePath = parameters.location;

                            parameters.logger("INFO", $"create backup command: writing backup journal to {localWritePath}");

                            // Write errors are caught here and reported through the logger and
                            // OnCompleted(false), and no content actions are replayed.
                            try
                            {
                                using (Stream storageStream = FredaModel.OpenFileForWrite(localWritePath))
                                {
                                    BinaryWriter writer = new BinaryWriter(storageStream);

                                    foreach (FredaJournalEntry entry in backupEntries)
                                    {
                                        entry.Write(writer);

                                        if (parameters.cts.IsCancellationRequested)
                                        {
                                            parameters.logger("INFO", $"*** create backup command: cancelled.");
                                            parameters.OnCompleted?.Invoke(false);
                                            return;
                                        }
                                    }
                                }

                                parameters.logger("INFO", $"create backup command: finished writing backup journal to {localWritePath}");
                            }
                            catch (Exception ex)
                            {
                                parameters.logger("ERROR", $"*** create backup command: error writing backup journal to {localWritePath} : {ex.Message}");
                                parameters.OnCompleted?.Invoke(false);
                                return;
                            }
                        }

                        // Content actions replay only after the journal itself has been stored.
                        if (toDo.Count > 0)
                        {
                            // perform each of the required journal sync actions

                            // content folder is in OneDrive, or as a local file path on the device (Desktop and Android.) 

                            string contentFolder = "";

                            // For OneDrive the folder stays empty; for a local path it is the
                            // journal's directory, so "D:\Backups\lib.jnl" gives "D:\Backups".
                            if (parameters.location.Contains('/') || parameters.location.Contains('\\'))
                                contentFolder = Path.GetDirectoryName(parameters.location);

                            // GetDirectoryName can return null for a root path, and IsNullOrEmpty
                            // treats that the same as the OneDrive case.
                            if (string.IsNullOrEmpty(contentFolder))
                                parameters.logger("INFO", $"create backup command: {toDo.Count} actions must be performed to upload the backup files to OneDrive");
                            else
                                parameters.logger("INFO", $"create backup command: {toDo.Count} actions must be performed to upload the backup files to {contentFolder}");

                            foreach (JournalSyncAction action in toDo)
                            {
                                // Each action receives the cancellation source, and cancellation
                                // is checked after every action so the replay can stop between
                                // actions.
                                await action.ReplayAsync(parameters.logger, parameters.cts, contentFolder);

                                if (parameters.cts.IsCancellationRequested)
                                {
                                    parameters.logger("INFO", $"*** create backup command: cancelled.");
                                    parameters.OnCompleted?.Invoke(false);
                                    return;
                                }
                            }

                            parameters.logger("INFO", $"*** create backup command: completed backup actions");
                            // Both branches report success, whether or not there were actions to
                            // replay.
                            parameters.OnCompleted?.Invoke(true);
                        }
                        else
                        {
                            parameters.logger("INFO", $"*** create backup command: completed backup actions");
                            parameters.OnCompleted?.Invoke(true);
                        }
                    });
                }
                else
                {
                    // The empty-backup completion is also dispatched to the UI thread, as the
                    // other success paths are.
                    DispatcherHelper.RunAsyncOnUI(() =>
                    {
                        parameters.logger("INFO", $"*** create backup command: completed (no backup actions)");
                        parameters.OnCompleted?.Invoke(true);
                    });
                }
            }
            catch (Exception)
            {
                // This catch covers entry building and queuing; the exception itself is not
                // logged, only a generic message.
                parameters.logger("ERROR", $"*** create backup command - unexpected exception thrown.");
                parameters.OnCompleted?.Invoke(false);
                return;
            }
        }
        else { App.LogMessage("ERROR: CreateBackupCommand.Execute - invalid parameter"); }
    }
}
