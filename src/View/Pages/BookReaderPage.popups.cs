/*
 * Builds the reader's popups and the actions behind them: choosing a dictionary address template,
 * playing an audio or video item the user taps, and adding or editing bookmarks, notes and
 * highlights made from the selected words. It also lists bookmarks and highlights, and handles
 * searching, copying and looking up text. The bookmark and highlight code reads the selection
 * (SelectedWordStart and SelectedWordEnd) and clears it once used; copy and look-up only read it.
 * Settings and book data change through MainViewModel commands. The search text and hits are
 * static, so every page instance shares them.
 */
using System;
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using System.Collections.Generic;
using Freda_Maui.ViewModel;
using Freda_Maui.Model;
using System.Net.Mail;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core.Primitives;
using System.Security.Cryptography;
using CommunityToolkit.Maui.Markup;
using System.Net.Http.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using static System.Net.Mime.MediaTypeNames;
using System.Linq;

namespace Freda_Maui.View.Pages;

public partial class BookReaderPage
{
    // ==========================================================================================================================================================================
    // Note: this is not asynchronous

    void ShowDictionaryPopup(FredaTextButton lookupButton, FredaPopupBox pop)
    {
        try
        {
            // The popup offers two preset templates and a free-text entry. Each choice saves the
            // setting on a new thread and then updates the lookup button's label back on the UI
            // thread.
            var url = (string)MainViewModel.Instance.GetSettingValue("dictionarysettings");

            var v = new VerticalStackLayout { WidthRequest = 5 * FredaView.Instance.LayoutUnit };

            // A preset click saves off the UI thread, then marshals the label refresh and the
            // popup clear back to the UI, so the popup closes only after the setting is applied.
            v.Children.Add(new FredaTextButton { Text = "Merriam Webster" }.SetDefaultsForPage(this).Invoke(btn => { btn.Clicked += (sender, e) => { DispatcherHelper.RunOnNewThread(() =>
            {
                MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("dictionarysettings", "https://www.merriam-webster.com/dictionary/{0}"));

                DispatcherHelper.RunAsyncOnUI(() => { lookupButton.Text = GetDictionaryLabel(); FredaView.ClearPopup(v); });
            }); }; }));

            v.Children.Add(new FredaTextButton { Text = "Dictionary.com" }.SetDefaultsForPage(this).Invoke(btn => { btn.Clicked += (sender, e) => { DispatcherHelper.RunOnNewThread(() =>
            {
                MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("dictionarysettings", "https://www.dictionary.com/browse/{0}"));
                
                DispatcherHelper.RunAsyncOnUI(() => { lookupButton.Text = GetDictionaryLabel(); FredaView.ClearPopup(v); });
            }); }; }));

            // The entry starts with the stored template. Pressing return runs the view's dismiss
            // command with the stack as its parameter, which is how the popup closes from the
            // keyboard.
            var entry = new Entry { Text = url, ReturnCommandParameter = v, ReturnType = Microsoft.Maui.ReturnType.Done, ReturnCommand = FredaView.Instance.DimissPopupOnReturnPressedCommand }.SetDefaultsForPage(this);
            entry.Completed += (sender, e) =>
            {
                try
                {
                    if (sender is not Entry eSender)
                    {
                        return;
                    }

                    // Only text containing the {0} placeholder is saved; text without it is
                    // ignored, and the previous template stays in force.
                    if (eSender.Text.Contains("{0}"))
                    {
                        DispatcherHelper.RunOnNewThread(() =>
                        {
                            MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("dictionarysettings", eSender.Text));

                            DispatcherHelper.RunAsyncOnUI(() => { lookupButton.Text = GetDictionaryLabel(); });
                        });
                    }
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: BookReaderPage.ShowDictionaryPopup: Handler: Exception: ", ex);
                }
            };
            // Every keystroke that leaves a {0} in the text saves the setting at once, so edits
            // take effect without pressing return; a save that a newer one has followed is
            // dropped, so an older text never overwrites a newer one.
            string newestTemplate = null;
            entry.TextChanged += (sender, e) =>
            {
                try
                {
                    if (e.NewTextValue.Contains("{0}"))
                    {
                        newestTemplate = e.NewTextValue;
                        DispatcherHelper.RunOnNewThread(() =>
                        {
                            lock (entry)
                            {
                                // The newest-check and the save sit under one lock, so two threads
                                // cannot both pass the check and save out of order. The return
                                // leaves the whole thread body, so a dropped save also skips its
                                // label refresh.
                                if (newestTemplate != e.NewTextValue) return;
                                MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("dictionarysettings", e.NewTextValue));
                            }

                            DispatcherHelper.RunAsyncOnUI(() => { lookupButton.Text = GetDictionaryLabel(); });
                        });
                    }
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: BookReaderPage.ShowDictionaryPopup: Handler: Exception: ", ex);
                }
            };
            v.Children.Add(entry);
            FredaView.ShowPopup(v, lookupButton);
        }
        catch (Exception ex)
        {
            App.LogMessage("ERROR: BookReaderPage.ShowDictionaryPopup: Handler: Exception: ", ex);
        }
    }

    /// <summary>
    /// Opens the media viewer when the point is on a word of an audio or video item of the book, with the
    /// file the loader recorded on the item or on a source inside it; false when the point is on none.
    /// </summary>
    bool ShowMediaViewerForPoint(Point p)
    {
        // The tap is converted into the Skia coordinates that the word rectangles use; if the
        // conversion fails, the tap counts as hitting no media.
        if (!XamlToSkiaCoordinates(p, out Point skia, out _)) return false;
        // Word rectangles and word references are parallel lists matched by index; the bound check
        // guards against a reference list shorter than the rectangle list.
        int i = CurrentPageWordLocations.FindIndex(r => r.Contains((float)skia.X, (float)skia.Y));
        if (i < 0 || i >= CurrentPageWordReferences.Count) return false;
        WordRef wr = CurrentPageWordReferences[i];
        var chapters = FredaModel.Book?.chapters;
        // The chapter index is checked against the chapter count, and a chapter without a render
        // result gives a null element. From the word's text run, the loop below climbs to the
        // nearest audio or video ancestor.
        EpubElement e = chapters != null && wr.c < chapters.Count ? ElementOfWord(chapters[wr.c].renderResult?.loadedRootEpubElement, wr.w) : null;
        while (e != null && e.name != "audio" && e.name != "video") e = e.parent;
        // MediaPath looks on the media element first and then depth-first through its children, so
        // a path recorded on a source child is found too.
        string path = e == null ? null : MediaPath(e);
        // A missing attribute or a file that no longer exists on disk returns false, and no viewer
        // opens.
        if (path == null || !File.Exists(path)) return false;
        // The stream is disposed as soon as ShowMediaViewer returns, while the player plays from
        // the file path source. A video gets a height of 2 layout units, and audio gets -1 so it
        // sizes itself.
        using (var stream = File.OpenRead(path))
            ShowMediaViewer(new MediaElement { Source = MediaSource.FromFile(path), HeightRequest = e.name == "video" ? 2 * FredaView.Instance.LayoutUnit : -1 }, stream, path);
        return true;
    }

    /// <summary>
    /// A depth-first search in child order returns the first text run whose contentWords hold a
    /// word with list index w, or null when none does or the root is null.
    /// </summary>
    static EpubElement ElementOfWord(EpubElement e, int w) => e == null ? null : e is EpubTextRunElement t && t.contentWords.Any(r => r.indexInList == w) ? e : e.children.Select(c => ElementOfWord(c, w)).FirstOrDefault(f => f != null);

    static string MediaPath(EpubElement e) => e.GetAttributeStringByName("*media-path") is { Length: > 0 } path ? path : e.children.Select(MediaPath).FirstOrDefault(f => f != null);

    // ==========================================================================================================================================================================
    // Note: this is not asynchronous

    void ShowMediaViewer(CommunityToolkit.Maui.Views.MediaElement mel, Stream theMediaStream, string filePath)
    {
        // Created first so the button handlers below can dismiss it; closing it stops the player, and leaving the reader closes it.
        EventHandler leaving = null;
        var pop = new FredaPopupBox(onDismissed: () => { Disappearing -= leaving; mel.Stop(); });
        Disappearing += leaving = (o, e) => pop.Dismiss();

        ((IElement)mel).Handler?.DisconnectHandler();
        
        // The stack is 3 layout units wide and holds, in order, the player, share, save as, the
        // play/pause/stop row and cancel.
        var v = new VerticalStackLayout { WidthRequest = 3 * FredaView.Instance.LayoutUnit };
        v.Children.Add(mel);
        
        v.Children.Add(new FredaMenuButton { Text = FredaView.GetLocalizedString("menutext_sharemedia") }.SetDefaultsForPage(this).Invoke(btn => { btn.Clicked += (o, e) =>
        {
            // Dismissing first stops playback through onDismissed; the file is then shared by its
            // path, titled with the localized text and the file name.
            pop.Dismiss();

            var fileName = System.IO.Path.GetFileName(filePath);

            Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = FredaView.GetLocalizedString("BookReaderPage_ShareMediaText") + " " + fileName,
                File = new ShareFile(filePath)
            });
        }; }));
        
        v.Children.Add(new FredaMenuButton { Text = FredaView.GetLocalizedString("menutext_savemediaas") }.SetDefaultsForPage(this).Invoke(btn => { btn.Clicked += (o, e) =>
        {
            pop.Dismiss();

            // Save as likewise closes the viewer before handing the path to the save popup.
            FredaView.ShowSaveMediaFilePopup(filePath, "Freda Book Media");
        }; }));

        var controlButtonsRow = new HorizontalStackLayout { HorizontalOptions = LayoutOptions.Center, Spacing = FredaView.Instance.LayoutMargin };

        // Play, pause and stop act directly on the same player. Each logs its exception so that a
        // failing player does not escape the click handler.
        var btnPlay = new FredaImageButton() { Source = FredaView.Instance.MediaPlay }.SetDefaultsForSmallButton().SetDefaultsForPage(this).Invoke(btn => btn.Clicked += (sender, e) =>
        {
            try
            {
                mel.Play();
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: BookReaderPage.ShowMediaViewer: Handler: Exception", ex);
            }
        });
        controlButtonsRow.Add(btnPlay);

        var btnPause = new FredaImageButton() { Source = FredaView.Instance.MediaPause }.SetDefaultsForSmallButton().SetDefaultsForPage(this).Invoke(btn => btn.Clicked += (sender, e) =>
        {
            try
            {
                mel.Pause();
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: BookReaderPage.ShowMediaViewer: Handler: Exception", ex);
            }
        });
        controlButtonsRow.Add(btnPause);

        var btnStop = new FredaImageButton() { Source = FredaView.Instance.MediaStop }.SetDefaultsForSmallButton().SetDefaultsForPage(this).Invoke(btn => btn.Clicked += (sender, e) =>
        {
            try
            {
                mel.Stop();
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: BookReaderPage.ShowMediaViewer: Handler: Exception", ex);
            }
        });
        controlButtonsRow.Add(btnStop);

        v.Children.Add(controlButtonsRow);
        
        // Only the left button of the pair is set up; cancel just dismisses, which stops the
        // player and detaches the page's Disappearing handler.
        var b = new FredaDualChoicePopupButtons();
        b.LeftButton.SetDefaultsForDualChoicePopup(this);
        b.LeftButton.Text = FredaView.GetLocalizedString("alert_button_cancel");
        b.LeftButton.Clicked += (o, e) =>
        {
            pop.Dismiss();
        };

        v.Children.Add(b);
        FredaView.ShowPopup(pop.WithContent(v), null);
    }

    // ==========================================================================================================================================================================
    // Bookmarks and highlights

    /// <summary>A bookmark on the selected words (on the page's first word when nothing valid is selected); a note first shows its popup.</summary>
    void SetBookmarkOnCurrentSelection(bool isNote, Point p)
    {
        // The selection counts as unusable when either end is missing or marked invalid, and the
        // bookmark then falls back to the page's first bookmarkable word.
        if (SelectedWordStart?.wr == null || SelectedWordEnd?.endWordRef == null || SelectedWordStart.wr.isInvalid || SelectedWordEnd.endWordRef.isInvalid)
            SetBookmarkOnCurrentPage(isNote, p);
        else
            SetBookmarkOn(SelectedWordStart.wr, SelectedWordEnd.endWordRef, isNote, p);
    }

    /// <summary>A bookmark on the first word of the page; a note first shows its popup.</summary>
    void SetBookmarkOnCurrentPage(bool isNote, Point p)
    {
        // Without an end word there is nothing to bookmark from the current position, and no
        // bookmark is made.
        var wd = MainViewModel.Instance.GetDetailsForNextBookmarkableWord(CurrentRenderPosition, BookId);
        if (wd.endWordRef != null) SetBookmarkOn(wd.wr, wd.endWordRef, isNote, p);
    }

    void SetBookmarkOn(WordRef from, WordRef to, bool isNote, Point p)
    {
        var vm = MainViewModel.Instance;
        string text = vm.GetText(BookId, from, to);
        int wordsInChapter = vm.NumWordsinChapter(BookId, from.c);
        // The length is counted in words. Within one chapter it is to.w + 1 - from.w, so words 10
        // to 14 give 5. Across chapters it runs to the end of the start chapter, so starting at
        // word 150 of a 200-word chapter gives 50.
        var b = new Bookmark(from, text, "", (to.c == from.c ? to.w + 1 : wordsInChapter) - from.w, FredaView.Instance.DefaultBookmarkColourNumber, wordsInChapter, "", text.Length);
        ClearSelection();
        // A note is not stored here; its popup stores it only when the user saves.
        if (isNote) ShowBookmarkPopup(b, true, p, null);
        else vm.SetBookmarkCommand.Execute(b);
    }

    /// <summary>The bookmark's words, its note (annotation) and colour: save sets them (adding a new bookmark), delete clears the bookmark.</summary>
    void ShowBookmarkPopup(Bookmark b, bool isNew, Point p, object? other)
    {
        var vm = MainViewModel.Instance;
        int colour = b.ColourNumber;
        // pop is assigned by ShowButtonsPopup below, before the user can press return in the
        // entry, so the Completed handler sees it set.
        FredaPopupBox pop = null;
        var entry = new Entry { Text = b.AnnotationText, Placeholder = FredaView.GetLocalizedString("BookReaderPage_AnnotationPlaceholderText") }.SetDefaultsForPage(this, 6);
        // The chooser only records the picked colour in the local variable; nothing is stored
        // until save runs.
        var colours = FredaColourChooser.CreateColourControl(colour, 6 * FredaView.Instance.LayoutUnit, FredaView.Instance.LayoutUnit / 2, (i, l) => colour = i);
        Action save = () =>
        {
            b.AnnotationText = entry.Text ?? "";
            // Saving also makes the chosen colour the default for the next bookmarks.
            b.ColourNumber = FredaView.Instance.DefaultBookmarkColourNumber = colour;
            vm.SetBookmarkCommand.Execute(b);
        };
        entry.Completed += (o, e) => { save(); pop.Dismiss(); };
        var views = new Microsoft.Maui.Controls.View[] { new Label { Text = b.WordText, TextColor = FredaView.Instance.UiForegroundBrush }, entry, colours };
        // A new note offers save and cancel; an existing bookmark also offers delete, which clears
        // it by its start word.
        pop = isNew ? FredaView.ShowButtonsPopup(FredaView.GetMenuText("note"), p, views, ("save", save), ("cancel", () => { }))
            : FredaView.ShowButtonsPopup(FredaView.GetMenuText("bookmark"), p, views, ("save", save), ("delete", () => vm.ClearBookmarkCommand.Execute(b.wr)), ("cancel", () => { }));
    }

    /// <summary>The book's bookmarks, in order: each goes to its place.</summary>
    void ShowBookmarksPopup(object? showAt)
    {
        // Each line is the annotation, a colon and the words, or just the words when there is no
        // annotation, and its value is the bookmark's start word.
        ShowChoicesPopup(showAt, FredaView.GetMenuText("bookmarks"), MainViewModel.Instance.Bookmarks.Items.Select(b => ((string.IsNullOrEmpty(b.AnnotationText) ? "" : b.AnnotationText + ": ") + b.WordText, b.wr)).ToList());
    }

    /// <summary>Highlights the selected words in the last colour chosen; on words already highlighted it shows that highlight's popup.</summary>
    void SetHighlightOnCurrentLocation(bool showPopup)
    {
        var vm = MainViewModel.Instance;
        // Without both selection ends, nothing happens and the selection is kept.
        if (SelectedWordStart?.wr == null || SelectedWordEnd?.endWordRef == null) return;
        WordRef from = SelectedWordStart.wr, to = SelectedWordEnd.endWordRef;
        ClearSelection();
        // An existing highlight is found by its start word only. Its popup then opens at a quarter
        // of the page's width and height, and no new highlight is added.
        if (vm.GetHighlightCopy(from) is { } existing)
        {
            ShowHighlightPopup(existing, new Point(Width / 4, Height / 4));
            return;
        }
        string text = vm.GetText(BookId, from, to);
        int wordsInChapter = vm.NumWordsinChapter(BookId, from.c);
        // The length follows the same rule as bookmarks: for example, words 3 to 7 of one chapter
        // give 5.
        var h = new Highlight(from, (to.c == from.c ? to.w + 1 : wordsInChapter) - from.w, FredaView.Instance.DefaultHighlightColourNumber, wordsInChapter, "", text.Length);
        vm.SetHighlightCommand.Execute(h);
        if (showPopup) ShowHighlightPopup(h, new Point(Width / 4, Height / 4));
    }

    /// <summary>A highlight's colours, a choice recolouring it; delete clears it.</summary>
    void ShowHighlightPopup(Highlight h, Point p)
    {
        var vm = MainViewModel.Instance;
        FredaPopupBox pop = null;
        // Picking a colour stores a new Highlight with the same range and the new colour, makes
        // that colour the default, and closes the popup.
        var colours = FredaColourChooser.CreateColourControl(h.ColourNumber, 6 * FredaView.Instance.LayoutUnit, FredaView.Instance.LayoutUnit / 2, (i, l) =>
        {
            FredaView.Instance.DefaultHighlightColourNumber = i;
            vm.SetHighlightCommand.Execute(new Highlight(h.wr, h.highlightLength, i, h.numWordsInChapter, h.cfiReference, h.lengthInChars));
            pop.Dismiss();
        });
        // Delete clears the highlight by its start word; close changes nothing.
        pop = FredaView.ShowButtonsPopup(FredaView.GetMenuText("highlight"), p, new Microsoft.Maui.Controls.View[] { colours }, ("delete", () => vm.ClearHighlightCommand.Execute(h.wr)), ("close", () => { }));
    }

    /// <summary>The book's highlights as HTML, saved to a file or shared.</summary>
    void ShowHighlightsPopup(object? showAt)
    {
        // The popup has no views of its own, only the save, share and cancel buttons, which call
        // the export actions.
        FredaView.ShowButtonsPopup(FredaView.GetMenuText("highlights"), showAt, Array.Empty<Microsoft.Maui.Controls.View>(), ("save", SaveHighlightsFunc), ("share", ShareHighlightsFunc), ("cancel", () => { }));
    }

    // ==========================================================================================================================================================================
    // Search, copy and look-up

    static string LastSearchText = "";
    /// <summary>
    /// FoundHitIndex is -1 until a hit has been shown; Find resets both fields before each search.
    /// </summary>
    static List<WordRef> FoundHits = new List<WordRef>();
    static int FoundHitIndex = -1;

    /// <summary>
    /// This returns an empty string unless both selection ends exist, and copy and look-up treat
    /// that as nothing selected.
    /// </summary>
    string SelectedText() => SelectedWordStart?.wr == null || SelectedWordEnd?.endWordRef == null ? "" : MainViewModel.Instance.GetText(BookId, SelectedWordStart.wr, SelectedWordEnd.endWordRef);

    /// <summary>
    /// The text to find (the selected words to start with): Enter or find searches the book, the arrows
    /// go to the hit before or after; the dictionary button looks the text up, and held it chooses the dictionary.
    /// </summary>
    void ShowSearchPopup(object? showAt)
    {
        string selected = SelectedText();
        FredaPopupBox pop = null;
        // The selected words take precedence over the previous search text.
        var entry = new Entry { Text = selected != "" ? selected : LastSearchText, Placeholder = FredaView.GetLocalizedString("BookReaderPage_FindTextPlaceholderText") }.SetDefaultsForPage(this, 6);
        entry.Completed += (o, e) => { pop.Dismiss(); Find(entry.Text); };
        var dictionary = new FredaTextButton { Text = GetDictionaryLabel() }.SetDefaultsForPage(this, 6);
        // A primary press closes the popup and looks the text up. A secondary press opens the
        // dictionary chooser anchored on this button, so its label updates after a change.
        dictionary.PrimaryAction += (o, e) => { pop.Dismiss(); LookUp("dictionarysettings", entry.Text); };
        dictionary.SecondaryAction += (o, e) => ShowDictionaryPopup(dictionary, pop);
        pop = FredaView.ShowButtonsPopup(FredaView.GetMenuText("search"), showAt, new Microsoft.Maui.Controls.View[] { entry, dictionary }, ("find", () => Find(entry.Text)), ("previous", () => StepHit(-1)), ("next", () => StepHit(1)));
    }

    /// <summary>Searches the book for the text; an empty text clears the words found.</summary>
    void Find(string? text)
    {
        // The text is trimmed, and null becomes an empty string.
        LastSearchText = text?.Trim() ?? "";
        FoundHits.Clear();
        FoundHitIndex = -1;
        MainViewModel.Instance.FindTextCommand.Execute(LastSearchText);
    }

    /// <summary>Selects the next (or, back, the previous) word found, the first one from the page when none was shown yet.</summary>
    void StepHit(int step)
    {
        if (FoundHits.Count == 0) return;
        // The first step ignores direction and takes the first hit at or after the current
        // position; for example, at (3,40) with hits (2,5), (3,12) and (3,50) it picks index 2.
        // With none after, FindIndex gives -1 and Max turns it into 0. Later steps wrap around:
        // with 3 hits, index 0 and step -1 give (0 - 1 + 3) % 3 = 2.
        if (FoundHitIndex < 0)
            FoundHitIndex = Math.Max(0, FoundHits.FindIndex(h => h.c > CurrentRenderPosition.c || (h.c == CurrentRenderPosition.c && h.w >= CurrentRenderPosition.w)));
        else
            FoundHitIndex = (FoundHitIndex + step + FoundHits.Count) % FoundHits.Count;
        // The hit is selected as a single word.
        var wd = WordAt(FoundHits[FoundHitIndex]);
        SelectWords(wd, wd, wd.wr);
    }

    /// <summary>Puts the selected words on the clipboard.</summary>
    void CopySelection()
    {
        string text = SelectedText();
        if (text == "") return;
        // The clipboard write is not awaited, and only the character count is logged.
        Clipboard.Default.SetTextAsync(text);
        App.LogMessage("INFO: BookReaderPage.CopySelection: " + text.Length + " characters copied");
    }

    /// <summary>Opens the address of the setting's template with the text (or the selected words) in place of {0}.</summary>
    void LookUp(string setting, string? text)
    {
        // Blank text falls back to the selected words.
        text = string.IsNullOrWhiteSpace(text) ? SelectedText() : text.Trim();
        // Nothing opens when the text is empty, the setting is not a string, or its template lacks
        // {0}.
        if (text == "" || MainViewModel.Instance.GetSettingValue(setting) is not string template || !template.Contains("{0}")) return;
        // The text is escaped as URI data before being put in place of {0}; for example, "café au"
        // becomes "caf%C3%A9%20au".
        Browser.Default.OpenAsync(new Uri(template.Replace("{0}", Uri.EscapeDataString(text))), BrowserLaunchMode.SystemPreferred);
    }
}
