/*
 * Rebuilds the reader page's state after settings or the book change. It reloads render and
 * control settings, resets the selection handles and the cached can-page flags, and picks the word
 * position to use. It then works out page numbers, but only when every chapter is already
 * paginated. Finally it refreshes the info and navigation ribbons and flags the next update. When
 * the book has no chapters yet, it asks ThrottledReinitialise to try again with the same
 * arguments. It returns true when every step runs; on an exception it clears the reinitialising
 * flag, logs and returns false, and the timer handler uses that result to keep its arguments.
 */
using System;
using System.Threading.Tasks;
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
using System.Reflection.Emit;

namespace Freda_Maui.View.Pages;

public partial class BookReaderPage
{
    private enum DisplacementType
    {
        Pan,
        Spin,
        Scroll,
        Slide,
        Turn,
        Push
    }

    private enum ForcePageMovement
    {
        None,
        ScrollToNext,
        ScrollToPrev,
        SpinToNext,
        SpinToPrev,
        PanToNext,
        PanToPrev,
        SlideToNext,
        SlideToPrev,
        TurnToNext,
        TurnToPrev,
        JumpToNext,
        JumpToPrev,
        StepUp,
        StepDown,
        StepLeft,
        StepRight
    }

    private enum RenderTarget
    {
        CurrentPage,
        NextPage,
        Unavailable
    }

    private enum SearchType
    {
        Find,
        Dictionary,
        Translate,
        InternetLookup,
        Undefined
    }

    async Task<bool> ReinitialiseAsync(bool blankScreen, WordRef? currentPositionToUse)
    {
        try
        {
            // The thread check only logs; the method then carries on, on whatever thread called
            // it.
            if (Dispatcher.IsDispatchRequired)
            {
                App.LogMessage("ERROR: BookReaderPage.ReinitialiseAsync: must be called on UI thread!");
            }
            if (blankScreen)
            {
                // Only a blanked reinitialisation sets this flag, and it is always cleared again
                // below, once the ribbons are refreshed, or when a step throws.
                reinitialising = true;
            }
            
            bool fontsCssHasChanged = false;
            FetchRenderSettings(ref fontsCssHasChanged);
            FetchControlSettings();
            
            RefreshSelectionHandlesAndAffordances(true);

            // Both flags go back to null (unknown), because the pagination they came from may have
            // changed with the new settings.
            _canPageBackward = null;
            _canPageForward = null;

            // Position precedence: an explicit argument wins, then a pending
            // SkipToWordRefOnNextUpdate, and otherwise the current render position. An explicit
            // argument that differs from the current position is only logged here.
            if (currentPositionToUse == null)
            {
                if (SkipToWordRefOnNextUpdate != null)
                {
                    currentPositionToUse = SkipToWordRefOnNextUpdate;
                }
                else
                {
                    currentPositionToUse = CurrentRenderPosition;
                }
            }
            else
            {
                if (!CurrentRenderPosition.Equals(currentPositionToUse))
                {
                    App.LogMessage("DEBUG: BookReaderPage.ReinitialiseAsync: overriding current render position with (" + currentPositionToUse.c.ToString() + "," + currentPositionToUse.w.ToString() + ")");
                }
            }

            bool fullyPaginated = true;
            
            // With no chapters, the book counts as not paginated and a throttled retry is
            // scheduled, but this run still goes on to refresh the ribbons and returns true.
            if (MainViewModel.Instance.NumChaptersInBook() == 0)
            {
                fullyPaginated = false;
                
                App.LogMessage("INFO: BookReaderPage.ReinitialiseAsync: There are no chapters in the book: scheduling another reinitialisation...");
                ThrottledReinitialise(blankScreen, currentPositionToUse);
            }
            else
            {
                // A single chapter that still needs paginating is enough to treat the whole book
                // as unpaginated, so the loop stops at the first one.
                for (int chapterIndex = 0; chapterIndex < MainViewModel.Instance.NumChaptersInBook(); chapterIndex++)
                {
                    if (BookLoader.ChapterNeedsPaginating(BookReaderPage.BookId, chapterIndex))
                    {
                        fullyPaginated = false;
                        break;
                    }
                }
            }

            // -1 in all three fields marks the page numbers as unknown until pagination finishes.
            if (fullyPaginated == false)
            {
                BookReaderPage.NumPagesInBook = -1;
                BookReaderPage.PageNumberCurrent = -1;
                BookReaderPage.PageNumberNext = -1;
            }
            else
            {
                BookReaderPage.NumPagesInBook = MainViewModel.Instance.NumPagesInBook(BookReaderPage.BookId);

                // A total below 1, even after full pagination, is treated like the unpaginated
                // case and logged as an error.
                if (BookReaderPage.NumPagesInBook < 1)
                {
                    BookReaderPage.NumPagesInBook = -1;
                    BookReaderPage.PageNumberCurrent = -1;
                    BookReaderPage.PageNumberNext = -1;

                    App.LogMessage("ERROR: BookReaderPage.ReinitialiseAsync: failed to calculate page number.");
                }
                else
                {
                    BookReaderPage.PageNumberCurrent = MainViewModel.Instance.PageNumberForWord(BookReaderPage.BookId, BookReaderPage.CurrentRenderPosition);
                    // The next page is always the current page plus one and is not capped at the
                    // total; for example, page 7 of 7 gives a next page of 8.
                    BookReaderPage.PageNumberNext = BookReaderPage.PageNumberCurrent + 1;
                }
            }

            RefreshInfoRibbon();
            RefreshNavigationRibbon(false, currentPositionToUse);

            reinitialiseOnNextUpdate = true;

            reinitialising = false;

            SetPauseState(false, true);
            return true;
        }
        catch (Exception ex)
        {
            // Clearing the flag here keeps a failed blanked run from leaving the page marked as
            // reinitialising.
            reinitialising = false;
            App.LogMessage("ERROR: BookReaderPage.Reinitialise: Exception: ", ex);
        }

        return false;
    }
}
