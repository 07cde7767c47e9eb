/*
 * Builds two overlays for the reader page: a horizontal actions menu for the current text
 * selection, and a navigation popup made of rows of jump buttons. ShowTextActionsMenu walks the
 * selected words through MainViewModel to find an existing highlight or bookmark, and picks each
 * menu item's action from what it finds. It then keeps the menu inside the page bounds and records
 * it in ActionsMenu, so its Dismissed handler can take it off lyPage. ShowGoToPopup reads the
 * current render position, the printed page list and the chapter's sections, and builds a grid of
 * rows from them. Every handler in that grid dismisses the popup before it acts.
 */
using CommunityToolkit.Maui.Markup;
using Freda_Maui.Model;
using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.View.Pages;

public partial class BookReaderPage : ContentPage
{
    /// <summary>
    /// Shows the selection actions menu at showAt. When includeControlsButton is true, a "tools"
    /// item is added that opens all floating ribbons. The new menu is stored in ActionsMenu, and
    /// its Dismissed handler uses that field to tell whether it is still the current menu.
    /// </summary>
    public void ShowTextActionsMenu(object showAt, bool includeControlsButton)
    {
        // Any showAt that is not a Point, such as a view passed as the sender, places the menu at
        // the page origin (0,0).
        Point ptPage = (showAt is Point) ? (Point)showAt : new Point(0, 0);
        Highlight existingHighlight = null;
        Bookmark existingBookmark = null;
        // A selection counts as valid only when both ends exist and neither word reference is
        // missing, invalid or TBD. Every later step that needs real words is keyed off this flag.
        bool noValidSelection = SelectedWordStart == null || SelectedWordEnd == null || SelectedWordStart.wr == null || SelectedWordStart.wr.isInvalid || SelectedWordStart.wr.isTBD || SelectedWordEnd.endWordRef == null || SelectedWordEnd.endWordRef.isInvalid || SelectedWordEnd.endWordRef.isTBD;
        if (!noValidSelection)
        {
            WordRef wrCurr = new WordRef(SelectedWordStart.wr);
            // This steps from the start word to the end word, into the next chapter where the selection goes on.
            while (wrCurr != null && !wrCurr.isTBD && (wrCurr.c < SelectedWordEnd.endWordRef.c || (wrCurr.c == SelectedWordEnd.endWordRef.c && wrCurr.w <= SelectedWordEnd.endWordRef.w)))
            {
                WordDetails wd = MainViewModel.Instance.GetWordDetails(wrCurr, BookId);
                // Only the first highlighted word met in reading order is kept; the null check
                // skips any highlight found after it.
                if (wd != null && wd.isHighlight && existingHighlight == null)
                {
                    existingHighlight = MainViewModel.Instance.GetHighlightCopy(wd.wr);
                }
                // The same applies to bookmarks: the first bookmarked word found sets
                // existingBookmark and later ones are ignored.
                if (wd != null && wd.isBookmark && existingBookmark == null)
                {
                    existingBookmark = MainViewModel.Instance.GetBookmarkCopy(wd.wr);
                }
                // The loop ends when GetNextWord returns null or a TBD reference, as well as when
                // it passes the selection end.
                wrCurr = MainViewModel.Instance.GetNextWord(BookId, wrCurr);
            }
        }
        // Items are created in the order highlight, bookmark, note, search, copy, read, with an
        // optional tools item appended. A null action is passed for highlight and copy when the
        // selection is not valid. For highlight, a valid selection runs
        // SetHighlightOnCurrentLocation unless PremiumFeatureIsLocked("highlight") returns true.
        // Its colour binding runs the view's default highlight colour number through
        // ColourNumberConverter.
        List<FredaMenuItem> menuItemList = new List<FredaMenuItem>
		{
			new("highlight", false, noValidSelection ? (existingHighlight == null ? null : (object o) => { ShowHighlightPopup(existingHighlight, ptPage); }) : (object o) => { if (!PremiumFeatureIsLocked("highlight")) SetHighlightOnCurrentLocation(false); }, null, false, new Binding("ViewInstance.DefaultHighlightColourNumber", BindingMode.Default, new ColourNumberConverter())),
			new("bookmark", false, (existingBookmark == null) ? (object o) => {
                // If the premium check returns true, the handler stops here and nothing is
                // created.
                if (PremiumFeatureIsLocked("bookmark")) return;
                // Only null checks are made here, not the validity test. A selection with both
                // ends present bookmarks that selection, and otherwise the current page is
                // bookmarked.
                if (SelectedWordStart != null && SelectedWordEnd != null) {
                    SetBookmarkOnCurrentSelection(false, ptPage);
                } else {
                    SetBookmarkOnCurrentPage(false, ptPage);
                }
            } : (object o) => { ShowBookmarkPopup(existingBookmark, false, ptPage, null); }, null, false, new Binding("ViewInstance.DefaultBookmarkColourNumber", BindingMode.Default, new ColourNumberConverter())),
			new("note", false, (existingBookmark == null) ? (object o) => {
                // Note mirrors bookmark: the same branching, but with true as the first argument.
                // When a bookmark already exists in the selection, both items open that bookmark's
                // popup instead.
                if (PremiumFeatureIsLocked("note")) return;
                if (SelectedWordStart != null && SelectedWordEnd != null) {
                    SetBookmarkOnCurrentSelection(true, ptPage);
                } else {
                    SetBookmarkOnCurrentPage(true, ptPage);
                }
            } : (object o) => { ShowBookmarkPopup(existingBookmark, false, ptPage, null); }, null, false, new Binding("ViewInstance.DefaultBookmarkColourNumber", BindingMode.Default, new ColourNumberConverter())),
			new("search", false, (object o) => {
				// Search, copy and read all go through the matching book's ReaderCommand as a
				// (command name, point) tuple. If no library entry has this BookId, the
				// null-conditional call does nothing.
				MainViewModel.Instance.LibraryList.FirstOrDefault((BookViewModel b) => b.BookId == BookId)?.ReaderCommand.Execute(new Tuple<string, Point>("search", ptPage));
			}),
			new("copy", false, noValidSelection ? null : (object o) => {
				MainViewModel.Instance.LibraryList.FirstOrDefault((BookViewModel b) => b.BookId == BookId)?.ReaderCommand.Execute(new Tuple<string, Point>("copy", ptPage));
			}),
			new("read", false, (object o) => {
				// Read has a second handler after the primary one, which opens the reading-mode
				// popup at the same point unless the premium check returns true.
				MainViewModel.Instance.LibraryList.FirstOrDefault((BookViewModel b) => b.BookId == BookId)?.ReaderCommand.Execute(new Tuple<string, Point>("read", ptPage));
			}, (object o) => { if (!PremiumFeatureIsLocked("read")) ShowReadingModePopup(ptPage); })
		};
        if (includeControlsButton)
        {
            menuItemList.Add(new FredaMenuItem("tools", false, (object o) => { OpenAllFloatingRibbons(false); }, null, true));
        }
        FredaMenu menu = new FredaMenu(menuItemList, StackOrientation.Horizontal, "ViewInstance.BookForegroundBrush", "ViewInstance.BookBackgroundBrush", "ViewInstance.BookForegroundBrush");
        // Dismissal has two paths. If the sender is the menu recorded in ActionsMenu, it is
        // removed from lyPage, the field is cleared and the floating ribbons close. Any other
        // FredaMenu is logged as an error and detached from whatever Layout holds it.
        menu.Dismissed += delegate (object sender, EventArgs e)
        {
            if (ActionsMenu == sender)
            {
                lyPage.Remove(ActionsMenu.layout);
                ActionsMenu = null;
                CloseAllFloatingRibbons(false);
                return;
            }
            FredaMenu fm = sender as FredaMenu;
            if (fm == null)
            {
                return;
            }
            // If the stale menu's layout has no parent Layout, there is nothing to remove, so the
            // handler returns without logging.
            Layout parent = fm.layout.Parent as Layout;
            if (parent == null)
            {
                return;
            }
            if (ActionsMenu != null)
            {
                App.LogMessage("ERROR: BookReaderPage.ShowTextActionsMenu menu dismissed handler: wrong menu present.");
            }
            else
            {
                App.LogMessage("ERROR: BookReaderPage.ShowTextActionsMenu menu dismissed handler: no menu present.");
            }
            parent.Children.Remove(fm.layout);
        };
        // Clamps the menu so it stays on the page. With Width 400, WidthRequest 150 and X 300, the
        // result is min(max(0, 250), 300) = 250. A menu wider than the page gets max(0, negative)
        // = 0 and is pinned to the left edge.
        menu.layout.TranslationX = Math.Min(Math.Max(0.0, Width - menu.layout.WidthRequest), ptPage.X);
        menu.layout.TranslationY = Math.Min(Math.Max(0.0, Height - menu.layout.HeightRequest), ptPage.Y);
        lyPage.Children.Add(menu.layout);
        // ActionsMenu is assigned only after the layout has been added to lyPage; the Dismissed
        // handler relies on this field to find it.
        ActionsMenu = menu;
    }

    /// <summary>
    /// Builds the "go to" popup as a grid six layout units wide: a four-unit text column and two
    /// one-unit arrow columns. Rows are page (always), original page (only when a page list is
    /// available), chapter (always) and section (only when the chapter has sections).
    /// </summary>
    private void ShowGoToPopup(object showAt)
    {
        // The rendered page number of the current position. The original-page and section arrows
        // compare against it.
        int pageNumber = MainViewModel.Instance.PageNumberForWord(BookId, CurrentRenderPosition);
        bool pageDataAvailable = MainViewModel.ActualPageListAvailable();
        TableOfSections ccs = MainViewModel.Instance.GetChapterSections(CurrentRenderPosition.c);
        bool chapterDataAvailable = ccs != null && ccs.sections != null && ccs.sections.Count > 0;
        FredaPopupBox pop = new FredaPopupBox(true, FredaView.GetLocalizedString("menutext_goto"), null, FgColour, BgColour, FgColour);
        Grid grid = new Grid
        {
            WidthRequest = 6.0 * FredaView.Instance.LayoutUnit,
            RowDefinitions = new RowDefinitionCollection(),
            ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition(new GridLength(4.0 * FredaView.Instance.LayoutUnit)),
				new ColumnDefinition(new GridLength(FredaView.Instance.LayoutUnit)),
				new ColumnDefinition(new GridLength(FredaView.Instance.LayoutUnit))
			}
        };
        int currRow = 0;
        grid.Children.Add(new FredaTextButton
        {
            Text = FredaView.GetLocalizedString("BookReaderPage_GoToPagePopupText")
        }.SetDefaultsForPage(this, 4).SetButtonOpacityEffects().Invoke(delegate (FredaTextButton b)
        {
            // The popup is dismissed before the page-number popup opens, so only one popup is on
            // screen at a time.
            b.PrimaryAction += delegate (object sender, EventArgs e)
            {
                pop.Dismiss();
                ShowGoToPagePopup(sender);
            };
        }).Column(0).Row(currRow));
        grid.Children.Add(new FredaImageButton().SetButtonGlyph("previous", FgColour, FredaView.Instance.IconSize).SetDefaultsForPage(this).SetButtonOpacityEffects().Invoke(delegate (FredaImageButton b)
        {
            // Disabled arrows get no click handler at all, so a disabled arrow cannot navigate
            // even if it is re-enabled later.
            if (CanPageBackward())
            {
                b.Clicked += delegate (object o, EventArgs e)
                {
                    pop.Dismiss();
                    ObeyPageMovementCommand(BookReaderPage.ForcePageMovement.JumpToPrev);
                };
            }
            else
            {
                b.IsEnabled = false;
            }
        }).Column(1)
            .Row(currRow));
        grid.Children.Add(new FredaImageButton().SetButtonGlyph("next", FgColour, FredaView.Instance.IconSize).SetDefaultsForPage(this).SetButtonOpacityEffects().Invoke(delegate (FredaImageButton b)
        {
            if (CanPageForward())
            {
                b.Clicked += delegate (object o, EventArgs e)
                {
                    pop.Dismiss();
                    ObeyPageMovementCommand(BookReaderPage.ForcePageMovement.JumpToNext);
                };
            }
            else
            {
                b.IsEnabled = false;
            }
        }).Column(2)
            .Row(currRow));
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(FredaView.Instance.LayoutUnit)
        });
        currRow++;
        if (pageDataAvailable)
        {
            // For example, with entries starting at (0,0), (0,120) and (1,0), a position of
            // (0,150) gives currPageIndex 1.
            List<Tuple<string, WordRef>> pageList = MainViewModel.Instance.GetOriginalPageList();
            int currPageIndex = 0;
            // This picks the last printed page whose start word is at or before the current word,
            // chapter first. The index stays 0 when no entry qualifies.
            for (int i = 0; i < pageList.Count; i++)
            {
                if (CurrentRenderPosition.c > pageList[i].Item2.c || (CurrentRenderPosition.c == pageList[i].Item2.c && CurrentRenderPosition.w >= pageList[i].Item2.w))
                {
                    currPageIndex = i;
                }
            }
            bool showPrevPageButton;
            bool showNextPageButton;
            if (pageList.Count > 0)
            {
                WordRef firstPageWordRef = pageList.First().Item2;
                WordRef lastPageWordRef = pageList.Last().Item2;
                // Chapters are compared first. Only when the position shares a chapter with the
                // first entry does the choice fall back to rendered page numbers, so a position in
                // chapter 2 with the first entry in chapter 1 enables "previous".
                if (CurrentRenderPosition.c < firstPageWordRef.c)
                {
                    showPrevPageButton = false;
                }
                else if (CurrentRenderPosition.c > firstPageWordRef.c)
                {
                    showPrevPageButton = true;
                }
                else
                {
                    showPrevPageButton = MainViewModel.Instance.PageNumberForWord(BookId, firstPageWordRef) < pageNumber;
                }
                // This is the mirror test against the last entry, deciding whether a later printed
                // page exists.
                if (CurrentRenderPosition.c > lastPageWordRef.c)
                {
                    showNextPageButton = false;
                }
                else if (CurrentRenderPosition.c < lastPageWordRef.c)
                {
                    showNextPageButton = true;
                }
                else
                {
                    showNextPageButton = MainViewModel.Instance.PageNumberForWord(BookId, lastPageWordRef) > pageNumber;
                }
            }
            else
            {
                showPrevPageButton = false;
                showNextPageButton = false;
            }
            grid.Children.Add(new FredaTextButton
            {
                Text = FredaView.GetLocalizedString("BookReaderPage_GoToOriginalPagePopupText")
            }.SetDefaultsForPage(this, 4).SetButtonOpacityEffects().Invoke(delegate (FredaTextButton b)
            {
                b.PrimaryAction += delegate (object sender, EventArgs e)
                {
                    pop.Dismiss();
                    ShowGoToOriginalPagePopup(sender);
                };
            }).Column(0)
                .Row(currRow));
            grid.Children.Add(new FredaImageButton().SetButtonGlyph("previous", FgColour, FredaView.Instance.IconSize).SetDefaultsForPage(this).SetButtonOpacityEffects().Invoke(delegate (FredaImageButton b)
            {
                // The arrow also needs an earlier entry in the list. A position before every entry
                // leaves currPageIndex at 0, which disables it.
                if (showPrevPageButton && currPageIndex > 0)
                {
                    b.Clicked += delegate (object o, EventArgs e)
                    {
                        pop.Dismiss();
                        // Moves to the printed page just before the one found by the scan, rather
                        // than stepping by rendered pages.
                        GoTo(pageList[currPageIndex - 1].Item2, true, true);
                    };
                }
                else
                {
                    b.IsEnabled = false;
                }
            }).Column(1)
                .Row(currRow));
            grid.Children.Add(new FredaImageButton().SetButtonGlyph("next", FgColour, FredaView.Instance.IconSize).SetDefaultsForPage(this).SetButtonOpacityEffects().Invoke(delegate (FredaImageButton b)
            {
                if (showNextPageButton && currPageIndex + 1 < pageList.Count)
                {
                    b.Clicked += delegate (object o, EventArgs e)
                    {
                        pop.Dismiss();
                        GoTo(pageList[currPageIndex + 1].Item2, true, true);
                    };
                }
                else
                {
                    b.IsEnabled = false;
                }
            }).Column(2)
                .Row(currRow));
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(FredaView.Instance.LayoutUnit)
            });
            currRow++;
        }
        // Chapter indexes start at 0. In a 10-chapter book, chapter 0 has no earlier chapter and
        // chapter 9 has no later one.
        bool earlierChapterExists = CurrentRenderPosition.c > 0;
        bool laterChapterExists = CurrentRenderPosition.c < MainViewModel.Instance.NumChaptersInBook() - 1;
        grid.Children.Add(new FredaTextButton
        {
            Text = FredaView.GetLocalizedString("BookReaderPage_GoToChapterPopupText")
        }.SetDefaultsForPage(this, 4).SetButtonOpacityEffects().Invoke(delegate (FredaTextButton b)
        {
            b.PrimaryAction += delegate (object sender, EventArgs e)
            {
                pop.Dismiss();
                ShowGoToChapterPopup(sender);
            };
        }).Column(0)
            .Row(currRow));
        grid.Children.Add(new FredaImageButton().SetButtonGlyph("previous", FgColour, FredaView.Instance.IconSize).SetDefaultsForPage(this).SetButtonOpacityEffects().Invoke(delegate (FredaImageButton b)
        {
            if (earlierChapterExists)
            {
                b.Clicked += delegate (object o, EventArgs e)
                {
                    pop.Dismiss();
                    // Jumps to word 0 of the adjacent chapter, which is the start of that chapter.
                    GoTo(new WordRef(CurrentRenderPosition.c - 1, 0), true, true);
                };
            }
            else
            {
                b.IsEnabled = false;
            }
        }).Column(1)
            .Row(currRow));
        grid.Children.Add(new FredaImageButton().SetButtonGlyph("next", FgColour, FredaView.Instance.IconSize).SetDefaultsForPage(this).SetButtonOpacityEffects().Invoke(delegate (FredaImageButton b)
        {
            if (laterChapterExists)
            {
                b.Clicked += delegate (object o, EventArgs e)
                {
                    pop.Dismiss();
                    GoTo(new WordRef(CurrentRenderPosition.c + 1, 0), true, true);
                };
            }
            else
            {
                b.IsEnabled = false;
            }
        }).Column(2)
            .Row(currRow));
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(FredaView.Instance.LayoutUnit)
        });
        currRow++;
        if (chapterDataAvailable)
        {
            // Sections are matched on the word index alone, because ccs was fetched for the
            // current chapter only. For sections starting at words 0, 200 and 500, word 250 gives
            // index 1, so "previous" targets word 0 and "next" targets word 500.
            int currSectionIndex = -1;
            for (int j = 0; j < ccs.sections.Count; j++)
            {
                // The last section starting at or before the position; -1 when it is before the
                // first section.
                if (CurrentRenderPosition.w >= ccs.sections[j].sectionStart.w)
                {
                    currSectionIndex = j;
                }
            }
            WordRef sectionStart_First = ccs.sections.First().sectionStart;
            WordRef sectionStart_Last = ccs.sections.Last().sectionStart;
            bool showPrevSectionButton;
            // Both section arrows are decided by rendered page numbers. The previous arrow is
            // enabled only if the first section starts on an earlier page, and the next arrow only
            // if the last section starts on a later page; each also needs a section on its side
            // of the current one (checked where the handler is attached).
            if (MainViewModel.Instance.PageNumberForWord(BookId, sectionStart_First) < pageNumber)
            {
                showPrevSectionButton = true;
            }
            else
            {
                showPrevSectionButton = false;
            }
            bool showNextSectionButton;
            if (MainViewModel.Instance.PageNumberForWord(BookId, sectionStart_Last) > pageNumber)
            {
                showNextSectionButton = true;
            }
            else
            {
                showNextSectionButton = false;
            }
            grid.Children.Add(new FredaTextButton
            {
                Text = FredaView.GetLocalizedString("BookReaderPage_GoToSectionPopupText")
            }.SetDefaultsForPage(this, 4).SetButtonOpacityEffects().Invoke(delegate (FredaTextButton b)
            {
                b.PrimaryAction += delegate (object sender, EventArgs e)
                {
                    pop.Dismiss();
                    ShowGoToSectionPopup(sender);
                };
            }).Column(0)
                .Row(currRow));
            grid.Children.Add(new FredaImageButton().SetButtonGlyph("previous", FgColour, FredaView.Instance.IconSize).SetDefaultsForPage(this).SetButtonOpacityEffects().Invoke(delegate (FredaImageButton b)
            {
                // An index of -1 or 0 disables "previous". An index of -1 can still enable "next",
                // because -1 + 1 = 0 is a valid index.
                if (showPrevSectionButton && currSectionIndex > 0)
                {
                    b.Clicked += delegate (object o, EventArgs e)
                    {
                        pop.Dismiss();
                        GoTo(ccs.sections[currSectionIndex - 1].sectionStart, true, true);
                    };
                }
                else
                {
                    b.IsEnabled = false;
                }
            }).Column(1)
                .Row(currRow));
            grid.Children.Add(new FredaImageButton().SetButtonGlyph("next", FgColour, FredaView.Instance.IconSize).SetDefaultsForPage(this).SetButtonOpacityEffects().Invoke(delegate (FredaImageButton b)
            {
                if (showNextSectionButton && currSectionIndex + 1 < ccs.sections.Count)
                {
                    b.Clicked += delegate (object o, EventArgs e)
                    {
                        pop.Dismiss();
                        GoTo(ccs.sections[currSectionIndex + 1].sectionStart, true, true);
                    };
                }
                else
                {
                    b.IsEnabled = false;
                }
            }).Column(2)
                .Row(currRow));
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(FredaView.Instance.LayoutUnit)
            });
            currRow++;
        }
        // Each row added one layout unit, so the height tracks the row count: two rows when
        // neither optional row is shown, and four units when both are.
        grid.HeightRequest = currRow * FredaView.Instance.LayoutUnit;
        // The grid becomes the popup's content and the popup is anchored at showAt.
        FredaView.ShowPopup(pop.WithContent(grid), showAt);
    }
}
