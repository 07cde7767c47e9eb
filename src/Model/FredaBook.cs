/*
 * Draws one page of a paginated chapter onto a Skia surface and reports where words, bookmarks,
 * highlights, links, found text and images landed, so callers can hit-test taps. RenderPage finds
 * the page that holds a word reference, gathers the bookmark, highlight and found-text words for
 * that page, then walks each column's render items in layer order and ends with an optional
 * page-number footer. DrawWord, DrawBookmark, DrawHighlight and DrawFill do the per-item drawing.
 * Layout positions are in layout units and are multiplied by MainDisplayDensity to get surface
 * pixels. DrawWord keeps paint, font and colour state in static fields that persist between calls;
 * AdvancedRendererClearCachedDisplayObjects resets them, and RenderPage resets the underline and
 * strikethrough continuity fields before each page.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using System.Threading;
using System.Linq;
using Freda_Maui.View;
using Freda_Maui.ViewModel;
using System.Runtime.CompilerServices;
using Freda_Maui;
using static Freda_Maui.Model.Setting;
using SkiaSharp.HarfBuzz;


namespace Freda_Maui.Model
{
    public partial class FredaBook
	{
        /// <summary>
        /// Returns true only when the page was actually drawn. It returns false when another book
        /// is loaded, the chapter index is out of range, the chapter lock is busy, the chapter is
        /// not in the Paginated state, a lookup is out of range, or any exception is thrown. The
        /// word, reference, bookmark, highlight, href and found-text lists are cleared before
        /// refilling. imagesOnPage is only appended to. Rectangles added to the lists are in
        /// surface pixels.
        /// </summary>
        public bool RenderPage(string bookId, WordRef wr, SKSurface ds, bool useBookColours, SKColor bgColour, SKColor fgColour, SKColor hrefColour, SKColor highlightColour, SKColor midColour, bool displayBackgroundImages, bool lowmemorymode, bool recolourMonochromeImages, bool useSnakes, string fontName, float pagepaddingBottomInSkiaPixels, int fontSize, PageNumberStyle pageNumberStyle, bool hyphenate, bool forceBoldText, int screenWidthSkiaPixels, int screenHeightSkiaPixels, int numColumns, int pageNumber, int numPagesInBook, ref List<WordDetails>? bookmarksOnPage, ref List<WordDetails>? highlightsOnPage, ref List<WordDetails>? hrefsOnPage, ref List<WordDetails>? foundTextOnPage, ref List<WordDetails>? imagesOnPage, ref List<SKRect>? wordLocationsOnPage, ref List<WordRef>? wordReferencesOnPage)
        {
            try
            {
                // A request for a book other than the one currently loaded draws nothing.
                if (_loadedBookId != bookId)
                {
                    return false;
                }

                // wr.c must index an existing chapter. For example, with 3 chapters a wr.c of 3
                // gives 3 < 4, so the method returns false.
                if (chapters.Count < wr.c + 1) return false;

                // TryEnter returns true when it gets the lock, so renderLockHeld is true only when
                // the one-second wait timed out. In that case rendering continues without the
                // lock.
                Boolean renderLockHeld = !Monitor.TryEnter(renderLock, 1000);

                if (renderLockHeld) App.LogMessage("ERROR: FredaBook.RenderPage: waited 1s for renderLock but it was never freed.  Carrying on.");

                // This finally releases renderLock only if this call acquired it.
                try
                {

                    // The chapter lock is tried without waiting. If another thread holds it, the
                    // page is skipped at once rather than blocking the render.
                    if (Monitor.TryEnter(FredaModel.Book.chapterLocks[wr.c]))
                    {
                        try
                        {
                            // A chapter with no render result, or one whose load or pagination
                            // failed, has nothing to draw.
                            if (chapters[wr.c].renderResult == null)
                            {
                                return false;
                            }
                            else if (chapters[wr.c].renderResult.renderProgress == RenderResult.RenderProgress.LoadFailed || chapters[wr.c].renderResult.renderProgress == RenderResult.RenderProgress.PaginateFailed)
                            {
                                return false;
                            }
                            else
                            {
                                // Only a fully paginated chapter is drawn. Any other progress
                                // state falls through to the return false further down.
                                if (chapters[wr.c].renderResult.renderProgress == RenderResult.RenderProgress.Paginated)
                                {
                                    int pageNo = -1;

                                    // Density factor that converts layout units into surface
                                    // pixels for every rectangle drawn or reported below.
                                    float md = FredaView.Instance.MainDisplayDensity;

                                    // The page tables and render items are read and drawn under
                                    // this lock, so they stay consistent with each other for the
                                    // whole page.
                                    lock (chapters[wr.c].renderResult.pageRenderItemsLock)
                                    {

                                        // Guards the index into pageNumberForWord against a word
                                        // past the end of the chapter.
                                        if (wr.w >= chapters[wr.c].renderResult.pageNumberForWord.Length) return false;

                                        pageNo = chapters[wr.c].renderResult.pageNumberForWord[wr.w];
                                        // A value of -1 means the word has no page of its own, so
                                        // the code walks back to the nearest earlier word that has
                                        // one. For example, with pageNumberForWord [0,0,-1,-1,1]
                                        // and wr.w = 3, the cursor visits 3 and 2 (both -1) and
                                        // stops at 1, giving page 0.
                                        if (pageNo == -1)
                                        {
                                            // find the end of the page before
                                            int cursor = wr.w;
                                            while ((pageNo = chapters[wr.c].renderResult.pageNumberForWord[cursor]) == -1)
                                                cursor--;
                                        }

                                        // These hold the lowest and highest word indexes on
                                        // pageNo, found by scanning the whole chapter. For
                                        // [0,0,-1,-1,1] and page 0, the first word is 0 and the
                                        // last is 1. The range later bounds the found-text search.
                                        int lastWordNum = -1;
                                        int firstWordNum = -1;
                                        for (int i = 0; i < chapters[wr.c].renderResult.pageNumberForWord.Length; i++)
                                        {
                                            if (chapters[wr.c].renderResult.pageNumberForWord[i] == pageNo)
                                            {
                                                if (i > lastWordNum)
                                                    lastWordNum = i;
                                                if (i < firstWordNum || firstWordNum == -1)
                                                    firstWordNum = i;
                                            }
                                        }

                                        // A page number beyond the prepared render items, or a
                                        // page with no columns, cannot be drawn.
                                        if (chapters[wr.c].renderResult.pageRenderItems == null)
                                            return false;

                                        if (pageNo >= chapters[wr.c].renderResult.pageRenderItems.Length)
                                            return false;

                                        if (chapters[wr.c].renderResult.pageRenderItems[pageNo].columns == null)
                                            return false;

                                        // The caller's lists are reused between pages, so they are
                                        // emptied first to drop the previous page's entries.
                                        if (wordLocationsOnPage != null)
                                            wordLocationsOnPage.Clear();
                                        if (wordReferencesOnPage != null)
                                            wordReferencesOnPage.Clear();
                                        if (bookmarksOnPage != null)
                                            bookmarksOnPage.Clear();
                                        if (highlightsOnPage != null)
                                            highlightsOnPage.Clear();
                                        if (hrefsOnPage != null)
                                            hrefsOnPage.Clear();
                                        if (foundTextOnPage != null)
                                            foundTextOnPage.Clear();

                                        // These are parallel lists for the page. bmWord holds
                                        // bookmark start words, bmWordNum holds every bookmarked
                                        // word, bmWordColourNum holds the colour for the same
                                        // index in bmWordNum, and bmWordTo holds bookmark end
                                        // words.
                                        var bmWord = new List<int>();
                                        var bmWordNum = new List<int>();
                                        var bmWordTo = new List<int>();
                                        var bmWordColourNum = new List<int>();
                                        foreach (var bm in MainViewModel.Instance!.Bookmarks!.Items)
                                        {
                                            // The whole bookmark must fit inside the chapter's
                                            // word table. Math.Max(1, …) keeps bm.Word itself in
                                            // range even when the length is 0. For example, Word
                                            // 10 with length 3 needs a table of at least 13
                                            // entries and covers words 10, 11 and 12.
                                            if (bm.Chapter == wr.c && bm.Word >= 0 && bm.Word + Math.Max(1, bm.bookmarkLength) <= chapters[wr.c].renderResult.pageNumberForWord.Length)
                                            {
                                                // The start marker is drawn only if the bookmark's
                                                // first word falls on this page. A bookmark that
                                                // begins on an earlier page shows no start arrow
                                                // here.
                                                if (chapters[wr.c].renderResult.pageNumberForWord[bm.Word] == pageNo)
                                                    bmWord.Add(bm.Word);

                                                // Only the bookmark words that lie on this page are
                                                // collected, each with the bookmark's colour at the
                                                // matching index.
                                                for (int i = 0; i < bm.bookmarkLength; i++)
                                                {
                                                    if (chapters[wr.c].renderResult.pageNumberForWord[bm.Word + i] == pageNo)
                                                    {
                                                        bmWordNum.Add(bm.Word + i);
                                                        bmWordColourNum.Add(bm.ColourNumber);
                                                    }
                                                }

                                                // The last word of the bookmark is recorded as an
                                                // end only when it lies on this page, so the end
                                                // arrow appears on the page where the bookmark
                                                // finishes.
                                                if (chapters[wr.c].renderResult.pageNumberForWord[bm.Word + bm.bookmarkLength - 1] == pageNo)
                                                    bmWordTo.Add(bm.Word + bm.bookmarkLength - 1);
                                            }
                                        }

                                        // Highlights are collected in the same way as bookmarks:
                                        // ltWord and ltColourNum are parallel, one entry per
                                        // highlighted word on this page.
                                        var ltWord = new List<int>();
                                        var ltColourNum = new List<int>();
                                        foreach (var lt in MainViewModel.Instance!.Highlights!.Items)
                                        {
                                            if (lt.wr.c == wr.c && lt.wr.w >= 0 && lt.wr.w + lt.highlightLength <= chapters[wr.c].renderResult.pageNumberForWord.Length)
                                            {
                                                for (int i = 0; i < lt.highlightLength; i++)
                                                {
                                                    if (chapters[wr.c].renderResult.pageNumberForWord[lt.wr.w + i] == pageNo)
                                                    {
                                                        ltWord.Add(lt.wr.w + i);
                                                        ltColourNum.Add(lt.ColourNumber);
                                                    }
                                                }
                                            }
                                        }

                                        // Word numbers of search hits between the first and last
                                        // word of the page, used to mark found words while
                                        // drawing.
                                        var wrsFound = new List<int>();
                                        foreach (var thisFindRef in ListWordRefsForFoundText(new WordRef(wr.c, firstWordNum), new WordRef(wr.c, lastWordNum)))
                                            wrsFound.Add(thisFindRef.w);

                                        // The underline and strikethrough joining in DrawWord
                                        // compares against the previous word, so it is reset here
                                        // to stop a line joining across pages.
                                        _PriorStrikeThroughWordRect = null;
                                        _PriorUnderlineWordRect = null;
                                        // Each column is drawn completely before the next. Within
                                        // a column the order is fills, frames, background images,
                                        // words, images and outlines, so later layers paint over
                                        // earlier ones.
                                        foreach (ColumnRenderItems column in chapters[wr.c].renderResult.pageRenderItems[pageNo].columns)
                                        {
                                            foreach (FillRenderItem fill in column.fills)
                                                DrawFill(ds, fill, useBookColours, fgColour, bgColour);

                                            foreach (FrameRenderItem frame in column.frames)
                                                DrawFrame(ds, frame, useBookColours, fgColour, bgColour);

                                            // When background images are turned off they are
                                            // neither drawn nor reported in imagesOnPage.
                                            if (displayBackgroundImages)
                                            {
                                                foreach (BackgroundImageRenderItem backgroundImage in column.backgroundImages)
                                                {
                                                    DrawBackgroundImage(ds, backgroundImage, useBookColours, lowmemorymode, recolourMonochromeImages, fgColour, bgColour);

                                                    // Only background images tied to a word number (not
                                                    // -1) are reported. Their clip rectangle is scaled
                                                    // from layout units to pixels.
                                                    if (backgroundImage.wordNumber != -1 && imagesOnPage != null)
                                                    {
                                                        var thisWord = new WordDetails();
                                                        thisWord.text = backgroundImage.path;
                                                        thisWord.isImage = true;
                                                        thisWord.wr = new WordRef(wr.c, backgroundImage.wordNumber);
                                                        thisWord.x1 = backgroundImage.rctRealClip.x1 * md;
                                                        thisWord.y1 = backgroundImage.rctRealClip.y1 * md;
                                                        thisWord.x2 = backgroundImage.rctRealClip.x2 * md;
                                                        thisWord.y2 = backgroundImage.rctRealClip.y2 * md;

                                                        imagesOnPage.Add(thisWord);
                                                    }
                                                }
                                            }

                                            // For each word, the bookmark band is drawn first,
                                            // then the text, then the highlight. A bookmark
                                            // therefore sits under the text and a highlight sits
                                            // over it.
                                            foreach (WordletRenderItem word in column.words)
                                            {
                                                if (bmWordNum.Contains(word.wordNumber))
                                                {
                                                    // Finds the first bmWordNum entry for this word to
                                                    // pick its colour. When bookmarks overlap, the one
                                                    // that appears earliest in Bookmarks.Items decides
                                                    // the colour.
                                                    var ixColour = 0;
                                                    for (ixColour = 0; ixColour < bmWordNum.Count; ixColour++)
                                                        if (bmWordNum[ixColour] == word.wordNumber)
                                                            break;

                                                    var thisBookmarkColour = Bookmark.SKColourForColourNumber(bmWordColourNum[ixColour]);
                                                    // The bookmark colour is reused with alpha 128, so
                                                    // text and fills stay visible through the band.
                                                    var bookmarkColor = new SKColor(thisBookmarkColour.Red, thisBookmarkColour.Green, thisBookmarkColour.Blue, 128);

                                                    // A start arrow is drawn only on a bookmark's first
                                                    // word, and never on a wordlet whose text is "-".
                                                    var start = (bmWord.Contains(word.wordNumber) && word.textToRender != "-");
                                                    var end = bmWordTo.Contains(word.wordNumber);

                                                    DrawBookmark(ds, word, bookmarkColor, start, end);

                                                    if (bookmarksOnPage != null)
                                                    {
                                                        // The reported box takes its left edge from the text
                                                        // and its top, right and bottom from the frame. This
                                                        // is the same box DrawBookmark fills, scaled to
                                                        // pixels.
                                                        var thisWord = new WordDetails();
                                                        thisWord.text = word.textToRender;
                                                        thisWord.isBookmark = true;
                                                        thisWord.wr = new WordRef(wr.c, word.wordNumber);
                                                        thisWord.x1 = word.rctRealText.x1 * md;
                                                        thisWord.y1 = word.rctRealFrame.y1 * md;
                                                        thisWord.x2 = word.rctRealFrame.x2 * md;
                                                        thisWord.y2 = word.rctRealFrame.y2 * md;

                                                        bookmarksOnPage.Add(thisWord);
                                                    }
                                                }

                                                // Both lists are filled together so that index i of
                                                // wordReferencesOnPage describes the rectangle at
                                                // index i of wordLocationsOnPage. Nothing is added
                                                // unless both lists are supplied.
                                                if (wordReferencesOnPage != null && wordLocationsOnPage != null)
                                                {
                                                    wordReferencesOnPage.Add(new WordRef(wr.c, word.wordNumber));
                                                    // SKRect takes left, top, right and bottom. The
                                                    // right edge is x1 + max(0, frame.x2 − text.x1), so
                                                    // it is never left of x1. For example, text.x1 = 50
                                                    // and frame.x2 = 48 give a zero-width box at 50. The
                                                    // bottom edge is frame.y1 + frame.h.
                                                    wordLocationsOnPage.Add(new SKRect(word.rctRealText.x1 * md, word.rctRealFrame.y1 * md, (word.rctRealText.x1 + Math.Max(0f, word.rctRealFrame.x2 - word.rctRealText.x1)) * md, (word.rctRealFrame.y1 + word.rctRealFrame.h) * md));
                                                }

                                                Boolean found = wrsFound.Contains(word.wordNumber);

                                                // DrawWord paints the found-text background itself
                                                // when found is true, before drawing the glyphs.
                                                DrawWord(ds, word, found, useSnakes, bookId, useBookColours, fgColour, bgColour, hrefColour);

                                                if (found && foundTextOnPage != null)
                                                {
                                                    var thisWord = new WordDetails();
                                                    thisWord.text = word.textToRender;
                                                    thisWord.isFoundText = true;
                                                    thisWord.wr = new WordRef(wr.c, word.wordNumber);
                                                    thisWord.x1 = word.rctRealText.x1 * md;
                                                    thisWord.y1 = word.rctRealFrame.y1 * md;
                                                    thisWord.x2 = word.rctRealFrame.x2 * md;
                                                    thisWord.y2 = word.rctRealFrame.y2 * md;

                                                    foundTextOnPage.Add(thisWord);
                                                }

                                                // A word with a non-empty xRef is a link. Its target
                                                // goes into associatedLabel so the caller can follow
                                                // it on tap.
                                                if (!string.IsNullOrEmpty(word.xRef) && hrefsOnPage != null)
                                                {
                                                    var thisWord = new WordDetails();
                                                    thisWord.text = word.textToRender;
                                                    thisWord.isHref = true;
                                                    thisWord.associatedLabel = word.xRef;
                                                    thisWord.wr = new WordRef(wr.c, word.wordNumber);
                                                    thisWord.x1 = word.rctRealText.x1 * md;
                                                    thisWord.y1 = word.rctRealFrame.y1 * md;
                                                    thisWord.x2 = word.rctRealFrame.x2 * md;
                                                    thisWord.y2 = word.rctRealFrame.y2 * md;

                                                    hrefsOnPage.Add(thisWord);
                                                }

                                                if (ltWord.Contains(word.wordNumber))
                                                {
                                                    // Picks the colour of the first highlight covering
                                                    // this word. It is drawn at alpha 128 over the
                                                    // already drawn text.
                                                    var ixColour = 0;

                                                    for (ixColour = 0; ixColour < ltWord.Count; ixColour++)
                                                        if (ltWord[ixColour] == word.wordNumber)
                                                            break;

                                                    var thisHighlightColour = Bookmark.SKColourForColourNumber(ltColourNum[ixColour]);
                                                    var hlColor = new SKColor(thisHighlightColour.Red, thisHighlightColour.Green, thisHighlightColour.Blue, 128);

                                                    DrawHighlight(ds, word, hlColor);

                                                    if (highlightsOnPage != null)
                                                    {
                                                        var thisWord = new WordDetails();
                                                        thisWord.text = word.textToRender;
                                                        thisWord.isHighlight = true;
                                                        thisWord.wr = new WordRef(wr.c, word.wordNumber);
                                                        thisWord.x1 = word.rctRealText.x1 * md;
                                                        thisWord.y1 = word.rctRealFrame.y1 * md;
                                                        thisWord.x2 = word.rctRealFrame.x2 * md;
                                                        thisWord.y2 = word.rctRealFrame.y2 * md;

                                                        highlightsOnPage.Add(thisWord);
                                                    }
                                                }
                                            }

                                            // Inline images are drawn after the words, and every
                                            // one is reported whatever its wordNumber.
                                            foreach (ImageRenderItem image in column.images)
                                            {
                                                DrawImage(ds, image, useBookColours, lowmemorymode, recolourMonochromeImages, fgColour, bgColour);

                                                if (imagesOnPage != null)
                                                {
                                                    var thisWord = new WordDetails();
                                                    thisWord.text = image.path;
                                                    thisWord.isImage = true;
                                                    thisWord.wr = new WordRef(wr.c, image.wordNumber);
                                                    thisWord.x1 = image.rctRealImage.x1 * md;
                                                    thisWord.y1 = image.rctRealImage.y1 * md;
                                                    thisWord.x2 = image.rctRealImage.x2 * md;
                                                    thisWord.y2 = image.rctRealImage.y2 * md;

                                                    imagesOnPage.Add(thisWord);
                                                }
                                            }

                                            // Outlines are drawn last, so they sit above
                                            // everything else in the column.
                                            foreach (OutlineRenderItem outline in column.outlines)
                                                DrawOutline(ds, outline, useBookColours, fgColour, bgColour);
                                        }
                                    }

                                    // The footer is drawn after pageRenderItemsLock is released,
                                    // but still under the chapter lock.
                                    if (pageNumberStyle != PageNumberStyle.None)
                                    {
                                        string pageNoText = "";
                                        // Chapter and page numbers are shown 1-based. The
                                        // chapter's page total is the length of wordNumberForPage.
                                        var chNum = wr.c + 1;
                                        var pgNum = pageNo + 1;
                                        var chTot = chapters.Count;
                                        var pgTot = chapters[wr.c].renderResult.wordNumberForPage.Length;
                                        if (pageNumberStyle == PageNumberStyle.Page || pageNumberStyle == PageNumberStyle.Percent)
                                        {
                                            // Book-wide styles need positive page counts from the
                                            // caller. Otherwise they show a dashed placeholder.
                                            if (pageNumber > 0 && numPagesInBook > 0)
                                            {
                                                if (pageNumberStyle == PageNumberStyle.Page)
                                                    pageNoText = pageNumber.ToString() + "/" + numPagesInBook.ToString();
                                                else
                                                {
                                                    // Integer division truncates the percentage. For
                                                    // example, page 37 of 120 gives 3700 / 120 = 30,
                                                    // shown as "30%".
                                                    var pc = 100 * pageNumber / numPagesInBook;
                                                    pageNoText = pc.ToString() + "%";
                                                }
                                            }
                                            else
                                                if (pageNumberStyle == PageNumberStyle.Page)
                                                    pageNoText = "-/-";
                                                else
                                                    pageNoText = "-%";
                                        }
                                        else
                                        if (pageNumberStyle == PageNumberStyle.ChapterAndPageFromTotal)
                                        {
                                            var chText = chNum.ToString() + "/" + chTot.ToString();
                                            var pgText = pgNum.ToString() + "/" + pgTot.ToString();

                                            // Produces the localized chapter abbreviation followed
                                            // by "2/12", then the localized page abbreviation
                                            // followed by "5/30", for chapter 2 of 12 and page 5
                                            // of 30 in that chapter.
                                            pageNoText = FredaView.GetLocalizedString("BookReaderPage_FooterChapterAbbreviation", false) + " " + chText + " " + FredaView.GetLocalizedString("BookReaderPage_FooterPageAbbreviation", false) + " " + pgText;
                                        }
                                        else
                                        if (pageNumberStyle == PageNumberStyle.ChapterAndPage)
                                        {
                                            var chText = chNum.ToString();
                                            var pgText = pgNum.ToString();

                                            pageNoText = FredaView.GetLocalizedString("BookReaderPage_FooterChapterAbbreviation", false) + " " + chText + " " + FredaView.GetLocalizedString("BookReaderPage_FooterPageAbbreviation", false) + " " + pgText;
                                        }

                                        // Screen size and bottom padding arrive in pixels and are
                                        // divided by density into the layout units used for the
                                        // footer position.
                                        float sw = screenWidthSkiaPixels / md;
                                        float sh = screenHeightSkiaPixels / md;

                                        var bottomPadding = pagepaddingBottomInSkiaPixels / md;

                                        EpubElement.EpubMeasureText(pageNoText, fontName, fontSize, null!, bookId, null, out Single w, out Single h, out Single b);
                                        // The footer text is centred horizontally. For example, sw
                                        // = 400 and w = 60 give x = 170. Its y sits half a text
                                        // height plus the padding above the bottom edge. With book
                                        // colours the footer is drawn in black.
                                        DrawPlainText(ds, pageNoText, fontName, fontSize, sw / 2f - w / 2f, sh - (h * 0.5f + bottomPadding), useBookColours ? SKColors.Black : fgColour, bookId);
                                    }

                                    return true;
                                }
                                // The chapter has a render result but is not yet paginated.
                                return false;
                            }
                        }
                        finally
                        {
                            // Runs on every exit from the inner block, including the early
                            // returns, so the chapter lock is never left held.
                            Monitor.Exit(FredaModel.Book.chapterLocks[wr.c]);
                        }
                    }
                    else
                        return false;
                }
                finally
                {
                    // Exit is only valid when TryEnter succeeded. On a timeout this thread does
                    // not own renderLock.
                    if (!renderLockHeld)
                        Monitor.Exit(renderLock);
                }
            }
            catch (System.Exception)
            {
                // Any exception is logged and reported as not drawn. The output lists may already
                // be partly filled at that point.
                App.LogMessage("DEBUG: FredaBook.RenderPage failed.");
                return false;
            }
        }


        /// <summary>
        /// Resets the static text-drawing cache so the next DrawWord rebuilds its paint. A null
        /// name and a NaN size read as unset. The colour string and colours are set as matched
        /// pairs, so a later word whose colour string is "red" still gets the matching red colour.
        /// </summary>
        public static void AdvancedRendererClearCachedDisplayObjects()
        {
            _TxtPaint = null;
            _TxtFontSettings = null;
            _TxtFontName = null;
            _TxtFontSize = float.NaN;
            _TxtColourString = "red";
            _TxtColor = SKColors.Red;
            _TextColourBg = SKColors.Green;
            _TextColourFg = SKColors.Blue;
        }

        /// <summary>
        /// Draws one wordlet in several steps. It updates the cached paint only when the font name,
        /// size or settings change, and picks the book or reader colour. It then paints the
        /// found-text background, falls back to other typefaces for missing glyphs, and shapes
        /// complex scripts. Finally it adds strikethrough, underline and an optional snake.
        /// Exceptions are logged and swallowed, so one bad word does not stop the page.
        /// </summary>
        private void DrawWord(SKSurface ds, WordletRenderItem word, Boolean showFoundIndication, Boolean useSnakes, string bookId, Boolean useBookColours, SKColor fgColour, SKColor bgColour, SKColor hrefColour)
        {
            try
            {
                float md = FredaView.Instance.MainDisplayDensity;

                // A word without font details inherits the previous word's cached font and colour.
                // Defaults are filled in only for values that were never set. Clearing _TxtPaint
                // forces a rebuild with the new values.
                if (word.fontDetails == null)
                {
                    if (_TxtFontSettings == null)
                    {
                        _TxtFontSettings = new();
                        _TxtPaint = null;
                    }

                    if (string.IsNullOrEmpty(_TxtFontName))
                    {
                        _TxtFontName = "normal";
                        _TxtPaint = null;
                    }

                    if (float.IsNaN(_TxtFontSize))
                    {
                        // The default size is in layout units; the paint multiplies by density.
                        _TxtFontSize = 20;
                        _TxtPaint = null;
                    }
                }
                else
                {
                    // Any difference in font name, size or settings invalidates the cached paint.
                    // A run of words in the same font therefore reuses a single SKPaint.
                    if (word.fontDetails.Item1 != _TxtFontName)
                    {
                        _TxtFontName = word.fontDetails.Item1;
                        _TxtPaint = null;
                    }

                    if (word.fontDetails.Item2 != _TxtFontSize)
                    {
                        _TxtFontSize = word.fontDetails.Item2;
                        _TxtPaint = null;
                    }

                    if (word.fontDetails.Item3 != _TxtFontSettings)
                    {
                        _TxtFontSettings = word.fontDetails.Item3;
                        _TxtPaint = null;
                    }

                    if (useBookColours)
                    {
                        // The parsed colour is cached against its source string, so the same
                        // colour string is not parsed again for each word.
                        if (_TxtColourString != word.fontDetails.Item3.color)
                        {
                            _TxtColourString = word.fontDetails.Item3.color;
                            var fc = new FColour(word.fontDetails.Item3.color, 127, 127, 127);
                            _TxtColor = new SKColor(fc.R, fc.G, fc.B, fc.A);
                        }
                    }
                    else
                    {
                        // In reader colours the result depends on the foreground and background as
                        // well as the word colour, so all three form the cache key.
                        if (_TextColourBg != bgColour || _TextColourFg != fgColour || _TxtColourString != word.fontDetails.Item3.color)
                        {
                            _TxtColourString = word.fontDetails.Item3.color;
                            var fc = new FColour(word.fontDetails.Item3.color, 127, 127, 127);
                            fc = fc.Monochrome(fgColour, bgColour);
                            _TxtColor = new SKColor(fc.R, fc.G, fc.B, fc.A);
                            _TextColourBg = bgColour;
                            _TextColourFg = fgColour;
                        }
                    }
                }

                // TextSize is in pixels. Small text uses 80 % of the size. For example, size 20,
                // small, at density 2 gives 20 × 0.8 × 2 = 32.
                if (_TxtPaint == null)
                {
                    _TxtPaint = new SKPaint
                    {
                        TextSize = (_TxtFontSettings!.small ? (_TxtFontSize * 0.8f) : _TxtFontSize) * FredaView.Instance.MainDisplayDensity,
                        Typeface = FontManager.GetTypefaceForFontName(_TxtFontName!, _TxtFontSettings!.bold ? "bold" : null, _TxtFontSettings!.italic ? "italic" : null, bookId),
                        Color = _TxtColor,
                        IsAntialias = true,
                        IsDither = true,
                        HintingLevel = SKPaintHinting.NoHinting
                    };
                }

                var paint = _TxtPaint;

                // _TxtPaint is modified in place here. Links get hrefColour only when reader
                // colours are in use, and every call sets this colour afresh.
                paint.Color = !useBookColours && !string.IsNullOrEmpty(word.xRef) ? hrefColour : _TxtColor;

                // When added to text.y1 below, this places the baseline at frame.y1 +
                // lineBaselineOffset. For example, frame.y1 = 100 and an offset of 16 give a
                // baseline at 116 before scaling.
                float wordY = word.lineBaselineOffset - word.rctRealText.y1 + word.rctRealFrame.y1;

                float superOrSuboffset = 0;

                // Superscript lifts the glyphs by half the text height and subscript lowers them
                // by the same amount. For example, h = 20 moves the text by 10.
                if (_TxtFontSettings!.superscript)
                    superOrSuboffset = -word.rctRealText.h / 2f;
                else
                if (_TxtFontSettings!.subscript)
                    superOrSuboffset = word.rctRealText.h / 2f;


                if (showFoundIndication)
                {
                    // Light text, where R + G + B > 384 (white is 765), gets a darker olive box.
                    // Dark text gets bright yellow. Both are drawn before the glyphs so the text
                    // stays on top.
                    if (_TxtColor.Red + _TxtColor.Green + _TxtColor.Blue > 384)
                        using (var found = new SKPaint { IsStroke = false, Color = new SKColor(128, 128, 0, 192) })
                            ds.Canvas.DrawRect(word.rctRealText.x1 * md, word.rctRealText.y1 * md, word.rctRealText.w * md, word.rctRealText.h * md, found);
                    else
                        using (var found = new SKPaint { IsStroke = false, Color = new SKColor(255, 255, 0, 192) })
                            ds.Canvas.DrawRect(word.rctRealText.x1 * md, word.rctRealText.y1 * md, word.rctRealText.w * md, word.rctRealText.h * md, found);
                }

                // Fallback order for missing glyphs: the book font, then Noto Sans, then a system
                // typeface matched to the word's first code point. If the system match still lacks
                // glyphs, the original typeface is put back.
                Boolean changedTypeface = !_TxtPaint.ContainsGlyphs(word.textToRender);

                if (changedTypeface)
                {
                    var originalTypeface = _TxtPaint.Typeface;

                    _TxtPaint.Typeface = FontManager.GetTypefaceForFontName("Noto Sans", _TxtFontSettings!.bold ? "bold" : null, _TxtFontSettings!.italic ? "italic" : null, bookId);

                    if (!_TxtPaint.ContainsGlyphs(word.textToRender))
                    {
                        int charCode = Char.ConvertToUtf32(word.textToRender, 0);
                        SKTypeface tf = SKFontManager.Default.MatchCharacter(charCode);

                        if (tf != null)
                        {
                            _TxtPaint.Typeface = tf;
                            if (!_TxtPaint.ContainsGlyphs(word.textToRender))
                                _TxtPaint.Typeface = originalTypeface;
                        }
                    }
                }

                // Arabic, Hebrew and Devanagari text is drawn through HarfBuzz shaping so that
                // joining and reordering apply. Other text uses plain DrawText.
                if (FontMeasurer.SmellsLikeArabic(word.textToRender) || FontMeasurer.SmellsLikeHebrew(word.textToRender) || FontMeasurer.SmellsLikeDevanagari(word.textToRender))
                {
                    using var shaper = new SKShaper(_TxtPaint.Typeface);
                    SkiaSharp.HarfBuzz.CanvasExtensions.DrawShapedText(ds.Canvas, shaper, _TxtFontSettings!.allCaps ? word.textToRender.ToUpperInvariant() : word.textToRender, word.rctRealText.x1 * md, (word.rctRealText.y1 + superOrSuboffset + wordY) * md, paint!);
                }
                else
                    ds.Canvas.DrawText(_TxtFontSettings!.allCaps ? word.textToRender.ToUpperInvariant() : word.textToRender, word.rctRealText.x1 * md, (word.rctRealText.y1 + superOrSuboffset + wordY) * md, paint);

                // The cached paint outlives this call, so the book typeface is looked up again.
                // The next word in the same font would otherwise keep the fallback.
                if (changedTypeface)
                    _TxtPaint.Typeface = FontManager.GetTypefaceForFontName(_TxtFontName!, _TxtFontSettings!.bold ? "bold" : null, _TxtFontSettings!.italic ? "italic" : null, bookId);

                // When the previous struck word is on the same line (tops within 0.01) and ends
                // where this word's text starts, this line begins at the frame's left edge.
                // Adjacent words then show one continuous stroke.
                if (_TxtFontSettings!.strikethrough != EpubFontSettings.NoneSingleDouble.None)
                {
                    Boolean draw = false;

                    if (_PriorStrikeThroughWordRect != null)
                    {
                        if (Math.Abs(_PriorStrikeThroughWordRect.y1 - word.rctRealFrame.y1) < 0.01f &&
                            Math.Abs(_PriorStrikeThroughWordRect.x2 - word.rctRealText.x1) < 0.01f)
                            draw = true;
                    }

                    // The frame is recorded whether or not it joined, so the next word compares
                    // against this one.
                    _PriorStrikeThroughWordRect = word.rctRealFrame;

                    // The strikethrough position is a fraction of the font size, defaulting to
                    // 0.7. Metrics are cached per font name. If the lookup throws, the default is
                    // kept and the cache is not updated.
                    float position = 0.7f;

                    try
                    {
                        if (_TxtFontName == _FontLookedUpForStrikeThrough)
                        {
                            position = _FontStrikeThrough;
                        }
                        else
                        {
                            var fm = FontManager.GetFontMetricsForFontName(_TxtFontName!, null, null, bookId);
                            if (fm != null)
                                position = fm.StrikethroughPosition;
                            _FontStrikeThrough = position;
                            _FontLookedUpForStrikeThrough = _TxtFontName!;
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    float thisFromX;
                    if (draw)
                        thisFromX = word.rctRealFrame.x1;
                    else
                        thisFromX = word.rctRealText.x1;

                    var thisToX = word.rctRealText.x2;
                    // Example: text.y1 = 100, size 20 and position 0.7 give y = 114 in layout
                    // units, plus any super or subscript offset.
                    var thisY = superOrSuboffset + word.rctRealText.y1 + (_TxtFontSettings!.small ? _TxtFontSize * 0.8f : _TxtFontSize) * position;

                    // Single draws two lines one pixel apart. Double draws two such pairs, one
                    // layout unit above and one below thisY.
                    if (_TxtFontSettings!.strikethrough == EpubFontSettings.NoneSingleDouble.Single)
                    {
                        ds.Canvas.DrawLine(thisFromX * md, thisY * md, thisToX * md, thisY * md, paint);
                        ds.Canvas.DrawLine(thisFromX * md, thisY * md + 1, thisToX * md, thisY * md + 1, paint);
                    }
                    else
                    if (_TxtFontSettings!.strikethrough == EpubFontSettings.NoneSingleDouble.Double)
                    {
                        ds.Canvas.DrawLine(thisFromX * md, (thisY - 1) * md - 1, thisToX * md, (thisY - 1) * md - 1, paint);
                        ds.Canvas.DrawLine(thisFromX * md, (thisY - 1) * md, thisToX * md, (thisY - 1) * md, paint);

                        ds.Canvas.DrawLine(thisFromX * md, (thisY + 1) * md, thisToX * md, (thisY + 1) * md, paint);
                        ds.Canvas.DrawLine(thisFromX * md, (thisY + 1) * md + 1, thisToX * md, (thisY + 1) * md + 1, paint);
                    }
                }


                // Underlines follow the same joining rule and caching as strikethrough, with a
                // default position of 0.9 of the font size.
                if (_TxtFontSettings!.underline != EpubFontSettings.NoneSingleDouble.None)
                {
                    Boolean draw = false;

                    if (_PriorUnderlineWordRect != null)
                    {
                        if (Math.Abs(_PriorUnderlineWordRect.y1 - word.rctRealFrame.y1) < 0.01f &&
                            Math.Abs(_PriorUnderlineWordRect.x2 - word.rctRealText.x1) < 0.01f)
                            draw = true;
                    }

                    _PriorUnderlineWordRect = word.rctRealFrame;

                    float position = 0.9f;

                    try
                    {
                        if (_TxtFontName == _FontLookedUpForUnderline)
                        {
                            position = _FontUnderline;
                        }
                        else
                        {
                            var fm = FontManager.GetFontMetricsForFontName(_TxtFontName!, null, null, bookId);
                            if (fm != null)
                                position = fm.UnderlinePosition;
                            _FontUnderline = position;
                            _FontLookedUpForUnderline = _TxtFontName!;
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    float thisFromX;
                    if (draw)
                        thisFromX = word.rctRealFrame.x1;
                    else
                        thisFromX = word.rctRealText.x1;

                    var thisToX = word.rctRealText.x2;
                    var thisY = superOrSuboffset + word.rctRealText.y1 + (_TxtFontSettings!.small ? _TxtFontSize * 0.8f : _TxtFontSize) * position;

                    if (_TxtFontSettings!.underline == EpubFontSettings.NoneSingleDouble.Single)
                    {
                        ds.Canvas.DrawLine(thisFromX * md, thisY * md, thisToX * md, thisY * md, paint);
                        ds.Canvas.DrawLine(thisFromX * md, thisY * md + 1, thisToX * md, thisY * md + 1, paint);
                    }
                    else
                    if (_TxtFontSettings!.underline == EpubFontSettings.NoneSingleDouble.Double)
                    {
                        ds.Canvas.DrawLine(thisFromX * md, (thisY - 1) * md - 1, thisToX * md, (thisY - 1) * md - 1, paint);
                        ds.Canvas.DrawLine(thisFromX * md, (thisY - 1) * md, thisToX * md, (thisY - 1) * md, paint);

                        ds.Canvas.DrawLine(thisFromX * md, (thisY + 1) * md, thisToX * md, (thisY + 1) * md, paint);
                        ds.Canvas.DrawLine(thisFromX * md, (thisY + 1) * md + 1, thisToX * md, (thisY + 1) * md + 1, paint);
                    }
                }

                // A snake is drawn only for left-to-right words whose appended length exceeds
                // three text heights. For example, h = 20 needs more than 60. It starts at the
                // text's right edge in the text colour.
                if (useSnakes && word.appendedSnakeLength > 3 * word.rctRealText.h && word.direction == WordRow.Direction.LTR)
                {
                    RenderSnakeSkiaSharp(ds, word.rctRealText.x2 * md, word.rctRealText.y1 * md, word.appendedSnakeLength * md, word.rctRealText.h * md, _TxtColor, SKColors.Transparent);
                }
            }
            catch (System.Exception ex)
            {
                App.LogMessage("ERROR: FredaBook.DrawWord: Exception thrown: ", ex);
            }
        }

        /// <summary>
        /// Draws the translucent bookmark band behind a word. The band runs from the text's left
        /// edge to the frame's right edge and covers the full frame height. Left-to-right words can
        /// also get a notched start flag and a pointed end, each sized from the frame height.
        /// Right-to-left words get only the band.
        /// </summary>
        private void DrawBookmark(SKSurface surf, WordletRenderItem word, SKColor col, Boolean start, Boolean end)
        {
            var md = FredaView.Instance.MainDisplayDensity;

            float wordX = word.rctRealText.x1 * md;
            float wordY = word.rctRealFrame.y1 * md;
            float wordHeight = word.rctRealFrame.h * md;
            float wordWidth = (word.rctRealFrame.x2 - word.rctRealText.x1) * md;

            if (word.direction == WordRow.Direction.LTR & start)
            {
                // The start flag is a notched tab one word-height wide, drawn to the left of the
                // text. Its notch point sits half a height in at mid-height.
                SKPoint[] points = new SKPoint[]
                {
                    new(wordX, wordY),
                    new(wordX - wordHeight, wordY),
                    new(wordX - wordHeight / 2, wordY + wordHeight / 2),
                    new(wordX - wordHeight, wordY + wordHeight),
                    new(wordX, wordY + wordHeight)
                };
                using var bookmarkPath = new SKPath();
                bookmarkPath.AddPoly(points, true);
                using var paint = new SKPaint { IsStroke = false, Color = col };
                surf.Canvas.DrawPath(bookmarkPath, paint);

            }

            using var bodyPaint = new SKPaint { IsStroke = false, Color = col };
            surf.Canvas.DrawRect(wordX, wordY, wordWidth, wordHeight, bodyPaint);

            if (word.direction == WordRow.Direction.LTR & end)
            {
                // The end marker is a triangle pointing right, half a word-height deep, starting
                // at the band's right edge.
                SKPoint[] points = new SKPoint[]
                {
                    new(wordX + wordWidth, wordY),
                    new(wordX + wordWidth + wordHeight / 2, wordY + wordHeight / 2),
                    new(wordX + wordWidth, wordY + wordHeight)
                };
                using var bookmarkPath = new SKPath();
                bookmarkPath.AddPoly(points, true);
                using var paint = new SKPaint { IsStroke = false, Color = col };
                surf.Canvas.DrawPath(bookmarkPath, paint);

            }
        }

        /// <summary>
        /// Fills the same box as the bookmark band, from text.x1 to frame.x2 and over the frame
        /// height. It adds no end markers. RenderPage calls it after the text, so its translucent
        /// colour tints the glyphs.
        /// </summary>
        private void DrawHighlight(SKSurface surf, WordletRenderItem word, SKColor col)
        {
            var wordX = word.rctRealText.x1;
            var wordY = word.rctRealFrame.y1;
            var wordHeight = word.rctRealFrame.h;
            var wordWidth = word.rctRealFrame.x2 - word.rctRealText.x1;

            var md = FredaView.Instance.MainDisplayDensity;

            using var paint = new SKPaint { IsStroke = false, Color = col };
            surf.Canvas.DrawRect(wordX * md, wordY * md, wordWidth * md, wordHeight * md, paint);
        }

        /// <summary>
        /// With book colours the fill keeps its own colour. Otherwise it is passed through
        /// Monochrome with the reader's foreground and background. The rectangle is scaled from
        /// layout units to pixels.
        /// </summary>
        private void DrawFill(SKSurface surf, FillRenderItem fill, Boolean useBookColours, SKColor fgColour, SKColor bgColour)
        {
            SKColor col;
            var fc = fill.fillColour;

            if (useBookColours)
            {
                col = new SKColor(fc.R, fc.G, fc.B, fc.A);
            }
            else
            {
                fc = fc.Monochrome(fgColour, bgColour);
                col = new SKColor(fc.R, fc.G, fc.B, fc.A);
            }

            var md = FredaView.Instance.MainDisplayDensity;

            using var paint = new SKPaint { IsStroke = false, Color = col };
            surf.Canvas.DrawRect(fill.rctRealFill.x1 * md, fill.rctRealFill.y1 * md, fill.rctRealFill.w * md, fill.rctRealFill.h * md, paint);
        }
    }
}
