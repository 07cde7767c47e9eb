/*
 * Command objects that carry library, reading and settings actions from the UI to the
 * MainViewModel, plus an options bag for backup and restore. Each command stores the view model
 * (and usually a CommandSource) from its constructor, checks the type of its argument in Execute,
 * and ignores or logs arguments of any other type. Most commands pass their work to
 * DispatcherHelper.CheckBeginInvokeOnUI, and inside that callback they update state, add a
 * FredaJournalEntry flagged as a user action when commandSource is UserAction, and then persist
 * through the view model or SettingsStore. ApplySettingCommand makes no dispatcher call, and the
 * reading-position command writes its settings before dispatching.
 */
using Freda_Maui.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunityToolkit.Maui.Alerts;
using System.Net.NetworkInformation;
using Freda_Maui.View;

namespace Freda_Maui.ViewModel
{
    #region Reading view commands

    /// <summary>
    /// Command to set a highlight
    /// </summary>
    public class SetHighlightCommand : FredaCommand
    {
        /// <summary>
        /// View model that owns the Highlights collection, the journal and the database save. It is
        /// set once in the constructor and never reassigned.
        /// </summary>
        private MainViewModel vm;

        public SetHighlightCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            // Attaches a no-op handler, so CanExecuteChanged always has at least one subscriber.
            this.CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            // Always enabled, so Execute does its own filtering: an argument that is not a
            // Highlight is silently ignored.
            return true;
        }

        public override void Execute(object arg)
        {
            if (arg is Highlight)
            {
                var hl = (Highlight)arg;

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    try
                    {
                        // Existing highlights are matched on their word reference (wr). Both
                        // branches of the match break out of the loop, so at most one existing
                        // entry is handled.
                        bool occurrenceFound = false;
                        foreach (var oldhl in vm.Highlights.Items)
                        {
                            if (oldhl.wr.Equals(hl.wr))
                            {
                                occurrenceFound = true;
                                // If the colour is the same, nothing changes and no journal entry
                                // is written. occurrenceFound is still true, so the database save
                                // below runs anyway.
                                if (oldhl.ColourNumber == hl.ColourNumber)
                                    break;

                                // Recolours the existing entry in place. The EditHighlight journal
                                // args are book id, title, author, chapter (c), word (w) and the
                                // new colour number.
                                oldhl.ColourNumber = hl.ColourNumber;

                                var args = new List<string> { BookLoader.currentBookId, BookLoader.currentBook.BookTitle, BookLoader.currentBook.Author, hl.wr.c.ToString(), hl.wr.w.ToString(), hl.ColourNumber.ToString() };
                                vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.EditHighlight, commandSource == CommandSource.UserAction, args));
                                break;
                            }
                        }
                        // No highlight exists at this word reference yet. The new one is added and
                        // journaled as AddHighlight, with a longer arg list that also carries
                        // length, word count in chapter, CFI reference and character length.
                        if (!occurrenceFound)
                        {
                            vm.Highlights.AddHighlight(hl);

                            var args = new List<string> { BookLoader.currentBookId, BookLoader.currentBook.BookTitle, BookLoader.currentBook.Author, hl.wr.c.ToString(),
                                hl.wr.w.ToString(), hl.ColourNumber.ToString(), hl.highlightLength.ToString(), hl.numWordsInChapter.ToString(), hl.cfiReference, hl.lengthInChars.ToString() };
                            vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.AddHighlight, commandSource == CommandSource.UserAction, args));
                        }

                        // Reached after every path through the loop, including the
                        // unchanged-colour case, so the highlight set for this chapter is always
                        // written back.
                        var id = BookLoader.currentBookId;
                        vm.SaveHighlightsToDB(id, vm.Highlights, hl.Chapter);
                    }
                    catch (System.Exception ex)
                    {
                        // Exceptions are logged and not rethrown. Because this runs inside the
                        // dispatched callback, the caller of Execute never sees them.
                        App.LogMessage("ERROR: SetHighlightCommand.Execute - exception: ", ex);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Command to clear all occurrences of a highlight
    /// </summary>
    public class ClearHighlightCommand : FredaCommand
    {
        private MainViewModel vm;

        public ClearHighlightCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            this.CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            return true;
        }

        public override void Execute(object arg)
        {
            if (arg is WordRef)
            {
                // Only WordRef arguments are handled. Anything else returns without effect or log.
                var wr = (WordRef)arg;
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    try
                    {
                        var id = BookLoader.currentBookId;
                        // ClearAllOccurrences reports whether anything was removed. Clearing a
                        // word that has no highlight therefore neither saves nor journals.
                        if (vm.Highlights.ClearAllOccurrences(wr))
                        {
                            vm.SaveHighlightsToDB(id, vm.Highlights, wr.c);

                            // This entry passes its args individually rather than as a list: book
                            // id, title, author, chapter and word of the cleared reference.
                            vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.DeleteHighlight, commandSource == CommandSource.UserAction,
                                BookLoader.currentBookId, BookLoader.currentBook.BookTitle, BookLoader.currentBook.Author, wr.c.ToString(), wr.w.ToString()));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        App.LogMessage("ERROR: ClearHighlightCommand.Execute - exception: ", ex);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Command to find text
    /// </summary>
    public class FindTextCommand : FredaCommand
    {
        private MainViewModel vm;

        public FindTextCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            this.CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            return true;
        }

        public override void Execute(object arg)
        {
            // Only string arguments are searched. An empty string is not filtered here and is
            // passed straight to StartSearch.
            if (arg is string)
            {
                string searchText = (string)arg;

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    try
                    {
                        // With no book loaded, the search is silently skipped.
                        if (FredaModel.Book == null)
                            return;

                        BookLoader.StartSearch(searchText);
                    }
                    catch (System.Exception ex)
                    {
                        App.LogMessage("ERROR: FindTextCommand.Execute - exception: ", ex);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Command sent as a result of a page change to store the position in the book
    /// </summary>
    public class ReaderPageChangePositionCommand : FredaCommand
    {
        private MainViewModel vm;

        /// <summary>
        /// This constructor takes no CommandSource, so commandSource keeps whatever value the base
        /// class holds. That value decides the user-action flag passed below.
        /// </summary>
        public ReaderPageChangePositionCommand(MainViewModel vm)
        {
            this.vm = vm;
            this.CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="arg"></param>
        public override void Execute(object arg)
        {
            if (vm == null)
                return;

            // Expects a (book id, chapter number, word number) tuple. Any other shape returns
            // before anything is stored.
            if (!(arg is Tuple<string, int, int>))
            {
                return;
            }

            string bookId = (arg as Tuple<string, int, int>).Item1;
            int chapterNumber = (arg as Tuple<string, int, int>).Item2;
            int wordNumber = (arg as Tuple<string, int, int>).Item3;
            // UTC ticks (100-nanosecond units). The same value goes to both the stored setting and
            // the book attribute, so the two timestamps agree.
            var lastOpenedTicks = System.DateTime.UtcNow.Ticks;

            // The position is stored synchronously on the calling thread, before the dispatch. It
            // is saved even when the book is not found in the library list below.
            StorageHelper.StoreSetting("CurrentBookId", bookId, true);
            StorageHelper.StoreSetting("CurrentBookChapter", chapterNumber.ToString(), true);
            StorageHelper.StoreSetting("CurrentBookWord", wordNumber.ToString(), true);
            StorageHelper.StoreSetting("CurrentBookTicks", lastOpenedTicks.ToString(), true);

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                try
                {
                    // Looks the book up in the full LibraryList, not the filtered list. A book id
                    // that is not there leaves only the stored settings updated.
                    var book = vm.LibraryList.FirstOrDefault(b => b.BookId == bookId);
                    if (book == null)
                        return;

                    // A flat list of alternating attribute names and values. Chapter 3, word 120
                    // gives ["CurrentPositionChapter", 3, "CurrentPositionWord", 120,
                    // "LastOpenedTicks", ticks].
                    var attrs = new List<object> { "CurrentPositionChapter", chapterNumber, "CurrentPositionWord", wordNumber, "LastOpenedTicks", lastOpenedTicks };
                    vm.ApplyBookAttributeAssignments(book, attrs, commandSource == CommandSource.UserAction);
                }
                catch (System.Exception ex)
                {
                    App.LogMessage("ERROR: ReaderPageChangePositionCommand.Execute - exception: ", ex);
                }
            });
        }
    }
    #endregion

    /// <summary>
    /// Library view commands
    /// </summary>
    #region Library view commands

    /// <summary>
    /// Command to select library list item(s), or request actions on selected library list items
    /// </summary>
    public class LibraryItemsCommand : FredaCommand
    {
        private MainViewModel vm;

        public LibraryItemsCommand(MainViewModel vm, CommandSource src)
        {
            this.vm = vm;
            commandSource = src;
            this.CanExecuteChanged += (sender, e) => { };
        }

        /// <summary>
        /// Splits the argument into a command word and an optional target. Enablement depends on
        /// the current selection in LibraryFilteredList, and a null view model or an unrecognised
        /// command is disabled.
        /// </summary>
        public override bool CanExecute(object arg)
        {
            if (vm == null)
                return false;

            ParseArgument(arg, out string command, out object target);

            // These three commands need at least one selectable item that is selected.
            // Unselectable items never count, even if their IsSelected is set.
            if (command == "selectnone" || command == "downloadselected" || command == "deleteselected")
            {
                var oneIsSelected = vm.LibraryFilteredList.Any(item => item.IsSelectable && item.IsSelected);
                if (oneIsSelected)
                    return true;
                else
                    return false;
            }

            // Select-all is enabled only while some selectable item is still unselected, so it
            // disables itself once everything is selected.
            if (command == "selectall")
            {
                var oneIsNotSelected = vm.LibraryFilteredList.Any(item => item.IsSelectable && !item.IsSelected);
                if (oneIsNotSelected)
                    return true;
                else
                    return false;
            }

            // The target is either the list item itself or a FredaGrid whose ActionParameter holds
            // the item. Any other target disables the command.
            if (command == "selectplus" || command == "selectminus")
            {
                LibraryListItem source = null;
                if (target is LibraryListItem)
                {
                    source = (LibraryListItem)target;
                }
                else if (target is FredaGrid)
                {
                    source = ((FredaGrid)target).ActionParameter as LibraryListItem;
                }

                if (source == null)
                    return false;

                if (!source.IsSelectable)
                    return false;

                // Reports false for a no-op: select-plus on an item that is already selected, or
                // select-minus on one that is not.
                if (command == "selectplus" && source.IsSelected)
                    return false;

                if (command == "selectminus" && !source.IsSelected)
                    return false;

                return true;
            }

            if (command == "selectmissing")
            {
                // Enabled only when some selectable book has IsDownloaded false. Items that are
                // not BookViewModel do not enable it here, although Execute selects them.
                var missingItemExists = vm.LibraryFilteredList.Any(item => item.IsSelectable && item is BookViewModel && !((BookViewModel)item).IsDownloaded);
                if (missingItemExists)
                    return true;
                else
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Execute does not call CanExecute. It repeats the relevant guards itself, so a disabled
        /// command still does nothing harmful when invoked.
        /// </summary>
        public override void Execute(object arg)
        {
            if (vm == null)
                return;

            ParseArgument(arg, out string command, out object target);

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                try
                {
                    // Every command starting with "select" ends with the multi-select mode
                    // recalculation. An unknown "select…" word changes no items but still
                    // recalculates the mode.
                    if (command.StartsWith("select"))
                    {
                        // A null or empty list returns before the mode recalculation, so
                        // BookshelfIsInMultiSelectMode keeps its previous value.
                        if (vm.LibraryFilteredList == null || vm.LibraryFilteredList.Count == 0)
                            return;

                        if (command == "selectall")
                        {
                            foreach (var item in vm.LibraryFilteredList)
                            {
                                if (item.IsSelectable)
                                    item.IsSelected = true;
                            }
                        }
                        else if (command == "selectnone")
                        {
                            foreach (var item in vm.LibraryFilteredList)
                            {
                                if (item.IsSelectable)
                                    item.IsSelected = false;
                            }
                        }
                        else if (command == "selectmissing")
                        {
                            foreach (var item in vm.LibraryFilteredList)
                            {
                                // Replaces the selection rather than adding to it. A selectable
                                // non-book item becomes selected, a downloaded book becomes
                                // deselected, and a book not yet downloaded becomes selected.
                                if (item.IsSelectable)
                                    item.IsSelected = !(item is BookViewModel) || (item is BookViewModel && !((BookViewModel)item).IsDownloaded);
                            }
                        }
                        else if (command == "selectplus" || command == "selectminus")
                        {
                            // Resolves the target the same way as CanExecute, either a direct item
                            // or a FredaGrid's ActionParameter.
                            LibraryListItem source = null;
                            if (target is LibraryListItem)
                            {
                                source = (LibraryListItem)target;
                            }
                            else if (target is FredaGrid)
                            {
                                source = ((FredaGrid)target).ActionParameter as LibraryListItem;
                            }

                            if (source == null)
                                return;

                            if (!source.IsSelectable)
                                return;

                            if (command == "selectplus")
                            {
                                if (source.IsSelected)
                                    return;
                                else
                                    source.IsSelected = true;
                            }
                            else
                            {
                                if (!source.IsSelected)
                                    return;
                                else
                                    source.IsSelected = false;
                            }
                        }
                        // Multi-select mode is on exactly when at least one selectable item
                        // remains selected after the change. Deselecting the last one turns it
                        // off.
                        if (vm.LibraryFilteredList.Any(item => item.IsSelectable && item.IsSelected))
                            vm.BookshelfIsInMultiSelectMode = true;
                        else
                            vm.BookshelfIsInMultiSelectMode = false;
                    }
                    else if (command == "downloadselected")
                    {
                        // Where is lazy. Count() runs the query here, and the popup re-runs it
                        // when it enumerates, so the popup sees the selection as it stands then.
                        // This filter does not check IsSelectable.
                        var toDownload = vm.LibraryFilteredList.Where(i => i.IsSelected);
                        if (toDownload.Count() > 0)
                        {
                            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                            {
                                // Reverse also builds a lazy sequence, so the popup receives the
                                // selected items in reverse list order.
                                toDownload = toDownload.Reverse();
                                FredaView.ShowMultipleDownloadPopup(toDownload, "", target);
                            });
                        }
                    }
                    else if (command == "deleteselected")
                    {
                        // Also lazy: the delete popup enumerates the selection when it runs, not
                        // when this line runs.
                        var toDelete = vm.LibraryFilteredList.Where(i => i.IsSelected);
                        if (toDelete.Count() > 0)
                        {
                            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                            {
                                FredaView.ShowMultipleDeletePopup(toDelete, target);
                            });
                        }
                    }
                    else
                    {
                        // Commands that are not "select…", download or delete are only logged.
                        App.LogMessage("ERROR: LibraryItemsCommand.Execute - invalid items command: " + command);
                    }
                }
                catch (System.Exception ex)
                {
                    App.LogMessage("ERROR: LibraryItemsCommand.Execute - invalid items exception: ", ex);
                }
            });
        }
    }
    #endregion

    /// <summary>
    /// Settings view commands
    /// </summary>
    #region Settings view commands

    /// <summary>
    /// Command to apply settings
    /// </summary>
    public class ApplySettingCommand : FredaCommand
    {
        private MainViewModel vm;

        public ApplySettingCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            this.CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// This runs directly on the calling thread with no dispatcher call. Two argument shapes
        /// are accepted: a whole Settings object, or one (name, value) pair.
        /// </summary>
        public override void Execute(object arg)
        {
            if (arg is Settings)
            {
                vm.ApplySettings((Settings)arg, commandSource == CommandSource.UserAction);
            }
            else if (arg is Tuple<string, object>)
            {
                var setting = (Tuple<string, object>)arg;
                vm.ApplySetting(setting.Item1, setting.Item2, commandSource == CommandSource.UserAction);
            }
            else
            {
                App.LogMessage("ERROR: ApplySettingsCommand.Execute - invalid settings paramater");
            }
        }
    }

    /// <summary>
    /// Command to save a preset (add to journal and request DB save)
    /// </summary>
    public class SavePresetCommand : FredaCommand
    {
        private MainViewModel vm;

        public SavePresetCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            this.CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="arg"></param>
        public override void Execute(object arg)
        {
            // Expects a (preset name, Settings) pair. Other argument types are ignored without
            // logging.
            if (arg is Tuple<string, Settings>)
            {
                var argpair = (Tuple<string, Settings>)arg;
                var presetName = argpair.Item1;
                var settings = argpair.Item2;
                // An empty settings collection or an empty preset name ends the command before
                // anything is journaled or saved.
                if (settings.Count == 0 || string.IsNullOrEmpty(presetName))
                    return;

                // Converts the settings into store rows keyed by the preset name. If no rows are
                // produced, the command stops here.
                var rows = settings.SaveToSettingsRows(presetName);
                if (rows.Count() == 0)
                    return;

                // A flat journal payload: the preset name, then alternating setting names and
                // values. Two settings give [name, setting1, value1, setting2, value2].
                List<string> settingsStrings = [ presetName ];
                foreach (var row in rows)
                {
                    settingsStrings.Add(row.SettingName);
                    settingsStrings.Add(row.SettingValue);
                }
                // The journal entry is written on the calling thread, before the dispatched store
                // write runs.
                vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.SavePreset, commandSource == CommandSource.UserAction, settingsStrings));

                List<string> pdNames = null;
                bool orderNeedsSaving = false;

                // Names beginning with '#' are left out of preset ordering. Saving one never
                // touches the order, and any existing '#' names are stripped from the list built
                // here.
                if (!presetName.StartsWith('#'))
                {
                    pdNames = vm.GetPresetDescriptions().ConvertAll(p => p.Name);
                    pdNames.RemoveAll(s => s.StartsWith('#'));
                    // Only a new name is appended to the end of the order. Re-saving an existing
                    // preset keeps its position and writes no SetPresetOrder entry.
                    if (!pdNames.Any(p => p == presetName))
                    {
                        orderNeedsSaving = true;
                        pdNames.Add(presetName);
                        vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.SetPresetOrder, commandSource == CommandSource.UserAction, pdNames));
                    }
                }

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // The rows and the order list are captured by the closure, so the store writes
                    // use the values computed above.
                    SettingsStore.Instance.SaveSettingsRows(rows);
                    if (orderNeedsSaving)
                    {
                        // pdNames is non-null here, because orderNeedsSaving is set only in the
                        // branch that fills it.
                        SettingsStore.Instance.SetPresetOrder(pdNames);
                    }
                    // Reloading after the writes lets the view model's preset list reflect the
                    // saved rows and order.
                    vm.LoadPresetDescriptions();
                });
            }
        }
    }

    /// <summary>
    /// Command to delete a preset (log and request DB save)
    /// </summary>
    public class DeletePresetCommand : FredaCommand
    {
        private MainViewModel vm;

        public DeletePresetCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            this.CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="arg"></param>
        public override void Execute(object arg)
        {
            // Any string is accepted, including an empty one. The deletion is journaled first,
            // then the rows are removed and the descriptions reloaded; the preset order is not
            // edited here.
            if (arg is string)
            {
                var presetName = (string)arg;
               
                vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.DeletePreset, commandSource == CommandSource.UserAction, presetName));

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    SettingsStore.Instance.DeletePresetRows(presetName);
                    vm.LoadPresetDescriptions();
                });
            }
        }
    }

    /// <summary>
    /// Command to set preset order (add to journal and request DB save)
    /// </summary>
    public class SetPresetOrderCommand : FredaCommand
    {
        private MainViewModel vm;

        public SetPresetOrderCommand(MainViewModel mvm, CommandSource src)
        {
            vm = mvm;
            commandSource = src;
            this.CanExecuteChanged += (sender, e) => { };
        }

        public override bool CanExecute(object arg)
        {
            return true;
        }

        public override void Execute(object arg)
        {
            // The list is used as given. It is journaled first, and then the dispatched callback
            // saves it as the new order and reloads the descriptions.
            if (arg is List<string>)
            {
                var order = (List<string>)arg;

                vm.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.SetPresetOrder, commandSource == CommandSource.UserAction, order));

                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    SettingsStore.Instance.SetPresetOrder(order);
                    vm.LoadPresetDescriptions();
                });
            }
        }
    }
    #endregion

    /// <summary>
    /// Backup/Restore commands
    /// </summary>

    #region Backup and Restore commands

    public class BackupParameters
    {
        /// <summary>
        /// Null by default. Callers that want cancellation supply their own source.
        /// </summary>
        public CancellationTokenSource cts = null;
        public string location;
        /// <summary>
        /// Called with true for success and false for failure.
        /// </summary>
        public System.Action<bool> OnCompleted;     // success

        /// <summary>
        /// The default logger joins level and message, so ("INFO", "done") is logged as "INFO:
        /// done".
        /// </summary>
        public Action<string, string> logger = (level, msg) => { App.LogMessage(level +": " + msg); };

        /// <summary>
        /// Every include flag defaults to true, so a new instance asks for everything and callers
        /// turn off the parts they don't want.
        /// </summary>
        public bool includeBookFiles = true;
        public bool includeCoverImages = true;
        public bool includeSettings = true;
        public bool includeBookData = true;
        public bool includeBookmarksAndHighlights = true;
        public bool includeSources = true;
    }

    #endregion
}
