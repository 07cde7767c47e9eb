using Freda_Maui.Model;
using Freda_Maui.View.MyControls;
using Freda_Maui.ViewModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static Freda_Maui.Model.FredaModel;

namespace Freda_Maui.View.Pages;

public partial class BookReaderPage : ContentPage
{
	/// <summary>
	/// Paint handler for the reader canvas. Each pass applies at most one pending position change
	/// (jump, forward, back), rebuilds any missing page images under RenderLock, then draws the
	/// next page underneath and the current page on top, each with the transform for the current
	/// displacement.
	/// </summary>
	private void SkiaCanvasView_PaintSurface(object sender, SKPaintSurfaceEventArgs args)
	{
		// InCvaUpdate also blocks drawing, so nothing is painted while the update path holds
		// the page state. Checked before the try, so a paint turned away here leaves the guard
		// of the one still drawing alone.
		if (InCvaDraw || InCvaUpdate)
		{
			// Already in this routine, II think because the frame rate fell behind the duration of a frame
			return;
		}

		try
		{
			// Cleared only in the finally block, so every early return inside the try still
			// releases the re-entry guard.
			InCvaDraw = true;

			// While suspended both cached page images are dropped, so the first paint after
			// resuming renders them again at the current size.
			if (App.ApplicationSuspended)
			{
				if (CurrentPageRenderTarget != null)
				{
					CurrentPageRenderTarget.Dispose();
				}

				CurrentPageRenderTarget = null;

				if (NextPageRenderTarget != null)
				{
					NextPageRenderTarget.Dispose();
				}

				NextPageRenderTarget = null;

				// No point running this, it eats up the battery
				return;
			}

			SKImageInfo info = args.Info;
			int width = info.Size.Width;
			int height = info.Size.Height;

			bool changeDevicePixelDimensions = false;
			// A difference of up to 2 pixels either way is treated as rounding noise. Without this
			// tolerance a one-pixel wobble would trigger a full re-layout and re-render.
			if (Math.Abs(width - SkiaSharpScreenWidth) > 2 || Math.Abs(height - SkiaSharpScreenHeight) > 2)
			{
				changeDevicePixelDimensions = true;
				double displayDensity = FredaView.Instance.MainDisplayDensity;
				// The view's Bounds are in device-independent units, so they are scaled by display
				// density to compare with the pixel size of the paint surface. For example, a
				// density of 2.625 and a width of 411.43 gives 1080 pixels.
				int actualWidth = (int)Math.Round(displayDensity * (sender as SKCanvasView).Bounds.Width);
				int actualHeight = (int)Math.Round(displayDensity * (sender as SKCanvasView).Bounds.Height);

				if (Math.Abs(width - actualWidth) > 2 || Math.Abs(height - actualHeight) > 2)
				{
					App.LogMessage("DEBUG: BookReaderPage.SkiaCanvasView_PaintSurface: dimensions of paint area (" +
						width + ", " + height + ") do not match the scaled size of the animated control (" +
						actualWidth + ", " + actualHeight + ").");

					// When the surface and the scaled control disagree, the scaled control size
					// wins.
					width = actualWidth;
					height = actualHeight;

					// After that correction the size may match the stored one after all, in which
					// case nothing needs resizing.
					if (Math.Abs(width - SkiaSharpScreenWidth) <= 2 && Math.Abs(height - SkiaSharpScreenHeight) <= 2)
					{
						changeDevicePixelDimensions = false;
					}
				}

				if (changeDevicePixelDimensions)
				{
					// The stored size is updated here, before the queued UI work runs, so that
					// later paints do not queue the same resize again.
					SkiaSharpScreenWidth = width;
					SkiaSharpScreenHeight = height;

					// These two are queued separately, so an exception in the first does not stop
					// the second.
					DispatcherHelper.RunAsyncOnUI(() =>
					{
						try
						{
							FetchScreenSizeSettingsFromSkiaSharpView();
						}
						catch (Exception e)
						{
							App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: RunAsync: Exception: ", e);
						}
					});

					DispatcherHelper.RunAsyncOnUI(() =>
					{
						try
						{
							ThrottledSetDisplayDensity();
						}
						catch (Exception e)
						{
							App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: RunAsync: Exception: ", e);
						}
					});

				}
			}

			// NB need to async dispose render targets for those pages from the old size - that's done in those RunAsync methods, above.
			// N.B. I didn't think that was necessary if we're resetting this on the UI thread as above, but empirically it is.

			if (SkipToWordRefOnNextUpdate != null)
			{
				// An unusable jump target is dropped, so it is not tried again on every frame.
				if (SkipToWordRefOnNextUpdate.isInvalid || SkipToWordRefOnNextUpdate.isTBD)
				{
					App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: SkipToWord: reference is invalid.");
					SkipToWordRefOnNextUpdate = null;
				}
				else if (SkipToWordRefOnNextUpdate.c == CurrentRenderPosition.c && SkipToWordRefOnNextUpdate.w == CurrentRenderPosition.w)
				{
					// A jump to the word already shown is a no-op and keeps the cached page
					// images.
					SkipToWordRefOnNextUpdate = null;
				}
				else
				{
					// The wait is capped at 0.1s to keep the frame moving. If the lock is not
					// obtained, the page state is changed without it, and the finally block only
					// exits a lock that was actually entered.
					bool lockObtained = Monitor.TryEnter(RenderLock, 100);
					if (!lockObtained)
					{
						App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: waited 0.1s for RenderLock but it was never freed.  Carrying on.");
					}

					try
					{
						if (CurrentPageRenderTarget != null)
						{
							CurrentPageRenderTarget.Dispose();
						}

						CurrentPageRenderTarget = null;

						if (NextPageRenderTarget != null)
						{
							NextPageRenderTarget.Dispose();
						}

						NextPageRenderTarget = null;

						// Fresh lists are assigned rather than cleared, because RenderPage
						// receives them by ref and may replace them.
						CurrentPageBookmarks = new List<WordDetails>();
						CurrentPageHighlights = new List<WordDetails>();
						CurrentPageFoundText = new List<WordDetails>();
						CurrentPageHrefs = new List<WordDetails>();
						CurrentPageImages = new List<WordDetails>();
						CurrentPageWordLocations = new List<SKRect>();
						CurrentPageWordReferences = new List<WordRef>();
						NextPageBookmarks = new List<WordDetails>();
						NextPageHighlights = new List<WordDetails>();
						NextPageFoundText = new List<WordDetails>();
						NextPageHrefs = new List<WordDetails>();
						NextPageImages = new List<WordDetails>();
						NextPageWordLocations = new List<SKRect>();
						NextPageWordReferences = new List<WordRef>();

						// Null marks the cached "can page" answers as stale, so they are worked
						// out again for the new position.
						_canPageBackward = null;
						_canPageForward = null;

						CurrentRenderPosition = SkipToWordRefOnNextUpdate;
						NumWordsInChapter = MainViewModel.Instance.NumWordsinChapter(BookId, CurrentRenderPosition.c);
						// The next page number is always current plus one, which is the numbering
						// RenderPage is given for the next page image.
						PageNumberCurrent = MainViewModel.Instance.PageNumberForWord(BookId, CurrentRenderPosition, true);
						PageNumberNext = PageNumberCurrent + 1;
					}
					finally
					{
						if (lockObtained)
						{
							Monitor.Exit(RenderLock);
						}
					}

					// Cleared after the lock is released, whether or not the lock was obtained.
					SkipToWordRefOnNextUpdate = null;

					BookViewModel book = null;
					lock (MainViewModel.LibraryListLock)
					{
						book = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == BookId);
					}
					if (book != null)
					{
						// Only a real change of stored position is sent to the view model, which
						// avoids a feedback loop with position updates coming from the model.
						if (book.CurrentPositionChapter != CurrentRenderPosition.c
							|| book.CurrentPositionWord != CurrentRenderPosition.w)
						{
							Tuple<string, int, int> tup =
								new Tuple<string, int, int>(BookId, CurrentRenderPosition.c, CurrentRenderPosition.w);
							// The command runs on the UI thread because the paint handler may not
							// be on it.
							DispatcherHelper.CheckBeginInvokeOnUI(() =>
							{
								MainViewModel.Instance.ReaderPageChangePositionCommand.Execute(tup);
							});
						}
					}
				}
			}
			else
			{
				// Code to alter the attributes of the drawing based on which image we want

				if (PageForwardOnNextUpdate && CanPageForward())
				{
					bool lockObtained = Monitor.TryEnter(RenderLock, 100);
					if (!lockObtained)
					{
						App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: waited 0.1s for RenderLock but it was never freed.  Carrying on.");
					}

					try
					{
						WordRef newRef = MainViewModel.Instance.NextPage(BookId, CurrentRenderPosition);
						// The flag is cleared on failure, so the request is not retried on the
						// next frame.
						if (newRef.isTBD || newRef.isInvalid)
						{
							// This can happen, if e.g. the "next page" doesn't know where the next chapter is (because it hasn't been loaded) and so returns -1.
							// When that happens we were trying to get round it by pretending it had worked, but it really hasn't!
							App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: NextPage isn't valid - page forward failed.");
							PageForwardOnNextUpdate = false;
						}
						else
						{
							// On a page forward, the old current image is disposed and the
							// ready-rendered next image becomes the current one. The next page is
							// then rendered again later in this pass.
							if (CurrentPageRenderTarget != null)
							{
								CurrentPageRenderTarget.Dispose();
							}

							CurrentPageRenderTarget = NextPageRenderTarget;
							NextPageRenderTarget = null;

							// The word lists move across together with the image, so hit-testing
							// and selection still match the pixels being shown.
							CurrentPageBookmarks = NextPageBookmarks;
							CurrentPageHighlights = NextPageHighlights;
							CurrentPageFoundText = NextPageFoundText;
							CurrentPageHrefs = NextPageHrefs;
							CurrentPageImages = NextPageImages;
							CurrentPageWordLocations = NextPageWordLocations;
							CurrentPageWordReferences = NextPageWordReferences;

							NextPageBookmarks = new List<WordDetails>();
							NextPageHighlights = new List<WordDetails>();
							NextPageFoundText = new List<WordDetails>();
							NextPageHrefs = new List<WordDetails>();
							NextPageImages = new List<WordDetails>();
							NextPageWordLocations = new List<SKRect>();
							NextPageWordReferences = new List<WordRef>();

							_canPageBackward = null;
							_canPageForward = null;

							// A page count of -1 means page numbers are not known, so both numbers
							// are set to -1 instead of being counted.
							if (NumPagesInBook != -1) // .EpubReader2 format book
							{
								PageNumberCurrent++;
								PageNumberNext++;
							}
							else // Advanced format book
							{
								PageNumberCurrent = -1;
								PageNumberNext = -1;
							}

							CurrentRenderPosition = newRef;
							NumWordsInChapter = MainViewModel.Instance.NumWordsinChapter(BookId, CurrentRenderPosition.c);

							BookViewModel book = null;
							lock (MainViewModel.LibraryListLock)
							{
								book = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == BookId);
							}
							if (book != null)
							{
								if (book.CurrentPositionChapter != CurrentRenderPosition.c
										|| book.CurrentPositionWord != CurrentRenderPosition.w)
								{
									Tuple<string, int, int> tup =
										new Tuple<string, int, int>(BookId, CurrentRenderPosition.c, CurrentRenderPosition.w);
									DispatcherHelper.CheckBeginInvokeOnUI(() =>
									{
										MainViewModel.Instance.ReaderPageChangePositionCommand.Execute(tup);
									});

									// Unlike the jump branch, a page turn that changes the stored
									// position is also added to the journal.
									MainViewModel.Instance.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.ChangePosition, true, BookLoader.currentBookId, BookLoader.currentBook.BookTitle, BookLoader.currentBook.Author, CurrentRenderPosition.c.ToString(), CurrentRenderPosition.w.ToString()));
								}
							}
						}
					}
					finally
					{
						if (lockObtained)
						{
							Monitor.Exit(RenderLock);
						}
					}
				}
				else if (PageBackwardOnNextUpdate && CanPageBackward())
				{
					bool lockObtained = Monitor.TryEnter(RenderLock, 100);
					if (!lockObtained)
					{
						App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: waited 0.1s for RenderLock but it was never freed.  Carrying on.");
					}

					try
					{
						WordRef newRef = MainViewModel.Instance.PreviousPage(BookId, CurrentRenderPosition);
						if (newRef.isTBD || newRef.isInvalid)
						{
							// This can happen, if e.g. the "next page" doesn't know where the next chapter is (because it hasn't been loaded) and so returns -1.
							// When that happens we were trying to get round it by pretending it had worked, but it really hasn't!
							App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: PreviousPage isn't valid - page backward failed.");
							PageBackwardOnNextUpdate = false;
						}
						else
						{
							// On a page back, the current image becomes the next one and the
							// current image is left null, so the new current page is rendered
							// later in this pass.
							if (NextPageRenderTarget != null)
							{
								NextPageRenderTarget.Dispose();
							}

							NextPageRenderTarget = CurrentPageRenderTarget;
							CurrentPageRenderTarget = null;

							NextPageBookmarks = CurrentPageBookmarks;
							NextPageHighlights = CurrentPageHighlights;
							NextPageFoundText = CurrentPageFoundText;
							NextPageHrefs = CurrentPageHrefs;
							NextPageImages = CurrentPageImages;
							NextPageWordLocations = CurrentPageWordLocations;
							NextPageWordReferences = CurrentPageWordReferences;

							CurrentPageBookmarks = new List<WordDetails>();
							CurrentPageHighlights = new List<WordDetails>();
							CurrentPageFoundText = new List<WordDetails>();
							CurrentPageHrefs = new List<WordDetails>();
							CurrentPageImages = new List<WordDetails>();
							CurrentPageWordLocations = new List<SKRect>();
							CurrentPageWordReferences = new List<WordRef>();

							_canPageBackward = null;
							_canPageForward = null;

							if (NumPagesInBook != -1) // .EpubReader2 format book
							{
								PageNumberCurrent--;
								PageNumberNext--;
							}
							else // Advanced format book
							{
								PageNumberCurrent = -1;
								PageNumberNext = -1;
							}

							CurrentRenderPosition = newRef;
							NumWordsInChapter = MainViewModel.Instance.NumWordsinChapter(BookId, CurrentRenderPosition.c);

							BookViewModel book = null;
							lock (MainViewModel.LibraryListLock)
							{
								book = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == BookId);
							}
							if (book != null)
							{
								if (book.CurrentPositionChapter != CurrentRenderPosition.c
										|| book.CurrentPositionWord != CurrentRenderPosition.w)
								{
									Tuple<string, int, int> tup =
										new Tuple<string, int, int>(BookId, CurrentRenderPosition.c, CurrentRenderPosition.w);
									// This branch queues the change with RunAsyncOnUI, where page
									// forward uses CheckBeginInvokeOnUI.
									DispatcherHelper.RunAsyncOnUI(() =>
									{
										MainViewModel.Instance.ReaderPageChangePositionCommand.Execute(tup);
									});

									MainViewModel.Instance.AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.ChangePosition, true, BookLoader.currentBookId, BookLoader.currentBook.BookTitle, BookLoader.currentBook.Author, CurrentRenderPosition.c.ToString(), CurrentRenderPosition.w.ToString()));
								}
							}
						}
					}
					finally
					{
						if (lockObtained)
						{
							Monitor.Exit(RenderLock);
						}
					}
				}
			}

			// One-shot requests. They are cleared even when the move was not possible, so a
			// blocked turn is not replayed later.
			PageForwardOnNextUpdate = false;
			PageBackwardOnNextUpdate = false;

			var canvas = args.Surface.Canvas;

			

			// Set up a transparency of the selection colour
			SKColor bgColourSK = new SKColor((byte)Math.Round(255 * BgColour.Red), (byte)Math.Round(255 * BgColour.Green), (byte)Math.Round(255 * BgColour.Blue));
			SKColor fgColourSK = new SKColor((byte)Math.Round(255 * FgColour.Red), (byte)Math.Round(255 * FgColour.Green), (byte)Math.Round(255 * FgColour.Blue));
			// This is the per-channel midpoint of the foreground and background colours at alpha
			// 64, about 25% opacity. For example, black text on white gives grey 128 at alpha 64.
			// The (byte) casts assume the colour components are between 0 and 1.
			SKColor selectionColourSK = new SKColor((byte)Math.Round((255 * FgColour.Red + 255 * BgColour.Red) / 2),
				(byte)Math.Round((255 * FgColour.Green + 255 * BgColour.Green) / 2),
				(byte)Math.Round((255 * FgColour.Blue + 255 * BgColour.Blue) / 2), (byte)64);

			// Erase the background
			canvas.Clear(bgColourSK);

			// While reinitialising, or while the book is not the one loaded, only a blank page is painted and no render is attempted.
			if (reinitialising || FredaModel.Book?.loadedBookId != BookId)
			{
				if (BookStyleOverridesColours)
				{
					canvas.DrawRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight, new SKPaint() { Color = SKColors.White });
				}
				else
				{
					canvas.DrawRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight, new SKPaint() { Color = bgColourSK });
				}

				// We're all ready to draw the necessary next step when we come back in here without the "reinitialising" flag, which someone else needs to

				return;
			}
			else if (reinitialiseOnNextUpdate)
			{
				// This waits up to 1s, longer than the 0.1s used for page moves, because clearing
				// the caches must not race an ongoing render.
				bool lockObtained = Monitor.TryEnter(RenderLock, 1000);
				if (!lockObtained)
				{
					App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: waited 1s for RenderLock but it was never freed.  Carrying on.");
				}

				try
				{
					// Back to square one, as far as drawing these pages goes.
					
					// None of these pages will match the current dimensions any more
					FredaBook.AdvancedRendererClearCachedDisplayObjects();

					// Howvever, we also want to clear down all the page images we've got cached
					// Note the async method to clear this down had to run locally for the page sizing
					// to take effect - otherwise it would happen later and pointlessly - so we do it locally here too for consistency.
					if (NextPageRenderTarget != null)
					{
						NextPageRenderTarget.Dispose();
						NextPageRenderTarget = null;
					}
					NextPageBookmarks = new List<WordDetails>();
					NextPageHighlights = new List<WordDetails>();
					NextPageFoundText = new List<WordDetails>();
					NextPageHrefs = new List<WordDetails>();
					NextPageImages = new List<WordDetails>();
					NextPageWordLocations = new List<SKRect>();
					NextPageWordReferences = new List<WordRef>();

					if (CurrentPageRenderTarget != null)
					{
						CurrentPageRenderTarget.Dispose();
						CurrentPageRenderTarget = null;
					}

					CurrentPageBookmarks = new List<WordDetails>();
					CurrentPageHighlights = new List<WordDetails>();
					CurrentPageFoundText = new List<WordDetails>();
					CurrentPageHrefs = new List<WordDetails>();
					CurrentPageImages = new List<WordDetails>();
					CurrentPageWordLocations = new List<SKRect>();
					CurrentPageWordReferences = new List<WordRef>();

					reinitialiseOnNextUpdate = false;
				}
				finally
				{
					if (lockObtained)
					{
						Monitor.Exit(RenderLock);
					}
				}
			}

			// We deal with the selection overlay of highlights and find text results after the
			// rendering of the page itself has been sorted out, as the "draw image" function
			// doesn't want a SKPaint to determine highlighting, so we need to sort that out manually.
			Tuple<Point?, Point?> nextHighlightedWords = null;
			Tuple<Point?, Point?> currentHighlightedWords = null;

            // Drawing starts here

            bool renderFailed = true;

			// The next page is drawn first so that the current page, drawn afterwards, lies on top
			// of it during transitions.
			if (NextPageExists())
			{
				if (NextPageRenderTarget == null)
				{
					bool lockObtained = Monitor.TryEnter(RenderLock, 1000);
					if (!lockObtained)
					{
						App.LogMessage("ERROR: BookReaderPage.CanvasAnimatedControl_Draw: waited 1s for RenderLock but it was never freed.  Carrying on.");
					}

					try
					{
						// Returning here leaves the page half drawn, but InCvaDraw is still reset
						// by the outer finally block.
						if (App.ApplicationSuspended)
						{
							// No point running this, it eats up the battery
							return;
						}

						// Page images are always made at the stored screen size, not the surface
						// size, so the sizing logic above decides their dimensions.
						SKImageInfo renderInfo = new SKImageInfo
						{
							Width = SkiaSharpScreenWidth,
							Height = SkiaSharpScreenHeight,
							ColorType = SKImageInfo.PlatformColorType,
							AlphaType = SKAlphaType.Premul
						};

						using (SKSurface surface = SKSurface.Create(renderInfo))
						{
							// Set up the correct background colours
							if (BookStyleOverridesColours)
							{
								// BookStyleOverridesColours means the page background is white and
								// the book's own colours apply, rather than the user's background
								// colour.
								surface.Canvas.DrawRect(
									0,
									0,
									SkiaSharpScreenWidth,
									SkiaSharpScreenHeight,
									new SKPaint() { Color = SKColors.White });
							}
							else
							{
								surface.Canvas.DrawRect(
									0,
									0,
									SkiaSharpScreenWidth,
									SkiaSharpScreenHeight,
									new SKPaint() { Color = bgColourSK });
							}

							SKColor hrefColourSK = new SKColor((byte)Math.Round(255 * HrefColour.Red), (byte)Math.Round(255 * HrefColour.Green), (byte)Math.Round(255 * HrefColour.Blue));
							SKColor midColourSK = new SKColor((byte)Math.Round(255 * MidColour.Red), (byte)Math.Round(255 * MidColour.Green), (byte)Math.Round(255 * MidColour.Blue));
							SKColor highlightColourSK = new SKColor((byte)Math.Round(255 * HighlightColour.Red), (byte)Math.Round(255 * HighlightColour.Green), (byte)Math.Round(255 * HighlightColour.Blue));
							renderFailed = !FredaModel.Book.RenderPage(
								BookId,
								NextPage(),
								surface,
								BookStyleOverridesColours,
								bgColourSK,
								fgColourSK,
								hrefColourSK,
								highlightColourSK,
								midColourSK,
								DisplayBackgroundImages,
								Lowmemorymode,
								RecolourMonochromeImages,
								UseSnakes,
								FredaFontName,
								Pagepaddingbottom,
								FredaFontSize,
								PageNumberStyle,
								Hyphenate,
								ForceBoldText,
								SkiaSharpScreenWidth,
								SkiaSharpScreenHeight,
								NumColumns,
								PageNumberNext,
								NumPagesInBook,
								ref NextPageBookmarks,
								ref NextPageHighlights,
								ref NextPageHrefs,
								ref NextPageFoundText,
								ref NextPageImages,
								ref NextPageWordLocations,
								ref NextPageWordReferences);

							// This return value is discarded.
							NextPage();

							if (!renderFailed)
							{
								// Snapshot copies the surface's pixels, so the image is still
								// valid after the surface is disposed by the using block.
								NextPageRenderTarget = surface.Snapshot();
							}
						}

						// On failure the image and all word lists are reset together, so no stale
						// hit-test data is left over from an earlier page.
						if (renderFailed)
						{
							if (NextPageRenderTarget != null)
							{
								NextPageRenderTarget.Dispose();
							}
							NextPageRenderTarget = null;

							NextPageBookmarks = new List<WordDetails>();
							NextPageHighlights = new List<WordDetails>();
							NextPageFoundText = new List<WordDetails>();
							NextPageHrefs = new List<WordDetails>();
							NextPageImages = new List<WordDetails>();
							NextPageWordLocations = new List<SKRect>();
							NextPageWordReferences = new List<WordRef>();
						}
						else
						{
							WordRef wordRef = NextPage();
							// Word caches are warmed only after a successful render.
							EnsureWordCachesLoaded(wordRef);
						}
					}
					finally
					{
						if (lockObtained)
						{
							Monitor.Exit(RenderLock);
						}
					}
				}

				if (NextPageRenderTarget != null)
				{
					try
					{
						if (App.ApplicationSuspended)
						{
							// No point running this, it eats up the battery
							return;
						}

						if (CurrentDisplacement == DisplacementType.Spin)
						{
							// Spin: the next page is scaled horizontally by sin(R), growing from
							// zero width as R goes from 0 to 90 degrees. The current page below
							// uses cos(R), so one page shrinks as the other grows.
							canvas.SetMatrix(SKMatrix.CreateScale((float)(Math.Sin(R * Math.PI / 180.0)), 1));
						}
						else if (CurrentDisplacement == DisplacementType.Push)
						{
							// Push: the next page enters from the right edge. At XX = 0 it sits
							// fully off-screen, and at XX = width it is in place.
							canvas.SetMatrix(SKMatrix.CreateTranslation((float)(SkiaSharpScreenWidth - XX), 0));
						}
						else if (CurrentDisplacement == DisplacementType.Slide)
						{
							// Slide and Turn leave the next page still. Only the current page
							// moves over it.
							canvas.SetMatrix(SKMatrix.CreateTranslation(0, 0));
						}
						else if (CurrentDisplacement == DisplacementType.Turn)
						{
							// This one is handled separately
							canvas.SetMatrix(SKMatrix.CreateTranslation(0, 0));
						}
						else // tumble
						{
							// Tumble: the next page rises from the bottom as YY grows.
							canvas.SetMatrix(SKMatrix.CreateTranslation(0, SkiaSharpScreenHeight - YY));
						}

						// Notice that following the advance of the page, the drawing source for the canvas
						// is now the former "next page", and not the "current page", so this image always
						// represents the page that we're advancing to (so that when we transition between the
						// two, we move to the already-rendered image)
						canvas.DrawImage(NextPageRenderTarget, new SKRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight), null);

						// Draw the highlighting overlay, and store it for later use
						nextHighlightedWords = DrawSelectionOverlay(canvas, NextPageImages, NextPageWordLocations, NextPageWordReferences, selectionColourSK);

						if (CurrentDisplacement == DisplacementType.Spin)
						{
							// A black veil darkens the next page during a spin, fading from alpha
							// 255 at R = 0 to 0 at R = 90.
							canvas.DrawRect(
								new SKRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight),
								new SKPaint
								{
									Color = new SKColor(0, 0, 0, (byte)(255 * (90 - R) / 90))
								});
						}
					}
					catch (Exception) // Defensive programming, see issue 778
					{
						// The image is disposed and dropped, and a full reinitialise is
						// queued so the next frames render again from scratch.
						NextPageRenderTarget?.Dispose();
						NextPageRenderTarget = null;

						DispatcherHelper.RunAsyncOnUI(() =>
						{
							try
							{
								ClearSelection();
								ThrottledReinitialise(true);
							}
							catch (Exception e)
							{
								App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface RunAsync: Exception", e);
							}
						});
					}
				}
			}

			// Reset, because the next-page pass can leave this true even when the next page is
			// simply not needed.
			renderFailed = false;

			if (CurrentPageRenderTarget == null)
			{
				// These colours are built again here, as the ones above are local to the next-page
				// block.
				SKColor hrefColourSK = new SKColor((byte)Math.Round(255 * HrefColour.Red), (byte)Math.Round(255 * HrefColour.Green), (byte)Math.Round(255 * HrefColour.Blue));
				SKColor midColourSK = new SKColor((byte)Math.Round(255 * MidColour.Red), (byte)Math.Round(255 * MidColour.Green), (byte)Math.Round(255 * MidColour.Blue));
				SKColor highlightColourSK = new SKColor((byte)Math.Round(255 * HighlightColour.Red), (byte)Math.Round(255 * HighlightColour.Green), (byte)Math.Round(255 * HighlightColour.Blue));

				bool lockObtained = Monitor.TryEnter(RenderLock, 1000);
					if (!lockObtained)
					{
					App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: waited 1s for RenderLock but it was never freed.  Carrying on.");
					}

				try
				{
					if (App.ApplicationSuspended)
					{
						// No point running this, it eats up the battery
						return;
					}

					SKImageInfo info2 = new SKImageInfo
					{
						Width = SkiaSharpScreenWidth,
						Height = SkiaSharpScreenHeight,
						ColorType = SKImageInfo.PlatformColorType,
						AlphaType = SKAlphaType.Premul
					};

					using (SKSurface surface = SKSurface.Create(info2))
					{
						// Set up the correct background colours
						if (BookStyleOverridesColours)
						{
							surface.Canvas.DrawRect(
								0,
								0,
								SkiaSharpScreenWidth,
								SkiaSharpScreenHeight,
								new SKPaint() { Color = SKColors.White });
						}
						else
						{
							surface.Canvas.DrawRect(
								0,
								0,
								SkiaSharpScreenWidth,
								SkiaSharpScreenHeight,
								new SKPaint() { Color = bgColourSK });
						}

						renderFailed = !FredaModel.Book.RenderPage(
							BookId,
							CurrentPage(),
							surface,
							BookStyleOverridesColours,
							bgColourSK,
							fgColourSK,
							hrefColourSK,
							highlightColourSK,
							midColourSK,
							DisplayBackgroundImages,
							Lowmemorymode,
							RecolourMonochromeImages,
							UseSnakes,
							FredaFontName,
							Pagepaddingbottom,
							FredaFontSize,
							PageNumberStyle,
							Hyphenate,
							ForceBoldText,
							SkiaSharpScreenWidth,
							SkiaSharpScreenHeight,
							NumColumns,
							PageNumberCurrent,
							NumPagesInBook,
							ref CurrentPageBookmarks,
							ref CurrentPageHighlights,
							ref CurrentPageHrefs,
							ref CurrentPageFoundText,
							ref CurrentPageImages,
							ref CurrentPageWordLocations,
							ref CurrentPageWordReferences);

						if (!renderFailed)
						{
							CurrentPageRenderTarget = surface.Snapshot();
						}
					}

					if (renderFailed)
					{
						if (CurrentPageRenderTarget != null)
						{
							CurrentPageRenderTarget.Dispose();
						}
						CurrentPageRenderTarget = null;

						CurrentPageBookmarks = new List<WordDetails>();
						CurrentPageHighlights = new List<WordDetails>();
						CurrentPageFoundText = new List<WordDetails>();
						CurrentPageHrefs = new List<WordDetails>();
						CurrentPageImages = new List<WordDetails>();
						CurrentPageWordLocations = new List<SKRect>();
						CurrentPageWordReferences = new List<WordRef>();

						// A failed render may come from an out-of-date size, so the size settings
						// are fetched again.
						FetchScreenSizeSettingsFromSkiaSharpView();
					}
					else
					{
						// Reset the flag now we have a valid render - see issue 795
						if (firstTimeRendered)
						{
							firstTimeRendered = false;
						}

						// But we need to load up the caches for the current page, as that one re-displays a lot more often.
						WordRef wordRef = CurrentPage();
						EnsureWordCachesLoaded(wordRef);

						// At the first word of a chapter, paging back will start in the previous
						// chapter, so that chapter's caches are loaded now.
						if (wordRef.w == 0)
						{
							if (wordRef.c > 0)
							{
								// To improve page forward performance later, we pre-prime the caches for the last paragraph of the previous chapter
								// because that's where this page will start (if our current position is the first page of a chapter), so we will have
								// to go there when we move backwards a page.
								WordRef oldWordRef = new WordRef(wordRef.c - 1, 0);
								EnsureWordCachesLoaded(oldWordRef);
							}
						}
					}
				}
				finally
				{
					if (lockObtained)
					{
						Monitor.Exit(RenderLock);
					}
				}
			}

			if (CurrentPageRenderTarget != null)
			{

				try
				{
					if (App.ApplicationSuspended)
					{
						// No point running this, it eats up the battery
						return;
					}

					if (CurrentDisplacement == DisplacementType.Spin)
					{
						// Current page spin: horizontal scale cos(R). For example, R = 60 gives a
						// width factor of 0.5.
						canvas.SetMatrix(SKMatrix.CreateScale((float)(Math.Cos(R * Math.PI / 180.0)), 1));
					}
					else if (CurrentDisplacement == DisplacementType.Push)
					{
						// Push and Slide both move the current page left by XX, so it is fully
						// off-screen when XX equals the width.
						canvas.SetMatrix(SKMatrix.CreateTranslation(-XX, 0));
					}
					else if (CurrentDisplacement == DisplacementType.Slide)
					{
						canvas.SetMatrix(SKMatrix.CreateTranslation(-XX, 0));
					}
					else if (CurrentDisplacement == DisplacementType.Turn)
					{
						// This one is handled separately
						canvas.SetMatrix(SKMatrix.CreateTranslation(0, 0));
					}
					else // tumble
					{
						canvas.SetMatrix(SKMatrix.CreateTranslation(0, -YY));
					}

					// Notice that following the advance of the page, the drawing source for the canvas
					// has changed to the former "current page"
					if (CurrentDisplacement == DisplacementType.Turn)
					{
						canvas.SetMatrix(SKMatrix.CreateTranslation(0, 0));
						canvas.Save();

						// theta is the page-curl angle in radians. It is largest when XX is
						// mid-screen and falls to 0 at either edge, capped at 0.1. For example,
						// with width 1000 and XX = 500, 0.5*500/1000 = 0.25 is capped to 0.1. With
						// XX = 100, it is 0.5*100/1000 = 0.05.
						float theta = (float)Math.Min(0.1, 0.5 * (SkiaSharpScreenWidth / 2 - Math.Abs(XX - SkiaSharpScreenWidth / 2)) / SkiaSharpScreenWidth);

						float tan = (float)Math.Tan(theta);
						float D = SkiaSharpScreenWidth;
						float L = SkiaSharpScreenHeight;
						float x1 = XX;

						// Used in dimensioning the next page curl region whilst we're animating
						float x2 = x1 + L * tan;

						// Left of the fold: the unturned part of the page, drawn flat.
						SKPoint[] points1 = new[]
						{
							new SKPoint(0, 0),
							new SKPoint(D - x1, 0),
							new SKPoint(D - x2, L),
							new SKPoint(0, L)
						};

						SKPath path1 = new SKPath();
						path1.AddPoly(points1, true);

						// Restrict the clipping region to the new page
						canvas.ClipPath(path1, SKClipOperation.Intersect);

						// Create an image of the new page bent along a quadratic curve
						SKRect sourceRect1 = new SKRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight);
						canvas.DrawImage(CurrentPageRenderTarget, sourceRect1, sourceRect1);

						canvas.Restore();

						// Save the state of affairs
						canvas.Save();

						// Right of the fold: the part being turned over, drawn mirrored.
						SKPoint[] points2 = new[]
						{
							new SKPoint(D - x1, 0),
							new SKPoint(D, 0),
							new SKPoint(D, L),
							new SKPoint(D - x2, L)
						};

						SKPath path2 = new SKPath();
						path2.AddPoly(points2, true);

						// Rotation with flip: https://stackoverflow.com/questions/34692277/rotate-and-flip-image-in-existing-canvas-using-matrix-transform
						// Note of warning: in this we do the operations in reverse order to how they appear
						var mRotate = SKMatrix.CreateScale(-1, 1);;
						mRotate = mRotate.PostConcat(SKMatrix.CreateTranslation(2 * (D - x2), 0));
						mRotate = mRotate.PostConcat(SKMatrix.CreateRotation(2 * theta, D - x2, L));

						canvas.SetMatrix(mRotate);

						// Restrict the clipping region to the former page
						// Notice that we don't need to clip any subsequent rendering, because we don't render anything else before we
						// restore the state of the canvas (to go back to the new page)
						// Note that the kind of subtraction doesn't affect the path we're doing clipping with - it's a path only, of no exended region
						canvas.ClipPath(path2, SKClipOperation.Intersect);

						// Produce the slightly offset image
						SKRect sourceRect2 = new SKRect(0, 0, D, L);

						// It would also be nice to visualise the thickness of the page being turned, perhaps by showing the background between
						// the bent and non-bent parts of the page, but e.g. I can't figure out how to make the non-bent part come out white.
						// isAntialias doesn't remove the problem.
						// Following advice at https://stackoverflow.com/a/45963031 I'm conscripting Microsoft Copilot to construct me an
						// ImageAttributes type that I can use to do a  Multiply blend for the "inImage.Draw" below, rather than the
						// (default, in this case) SourceOver blend of the two images with full alpha.
						// I have no idea how this "SKBlendMode" works or what all of its choices are, but this combination of colour filter
						// and blender produces an alpha blend (with partial alpha, 50% in this case) of the two images, so we can see the
						// curved edge of the front (unturned) page against the background of the curved next page which ends up underneath.
						// (The whole thing isn't quite as clear as I'd hoped, but it's still a bit more like what happens with a real page.)
						if (BookStyleOverridesColours)
						{
							// The fill underneath lets the half-alpha image below show the
							// background colour rather than the next page.
							canvas.DrawRect(sourceRect2, new SKPaint() { Color = SKColors.White });
						}
						else
						{
							canvas.DrawRect(sourceRect2, new SKPaint() { Color = bgColourSK });
						}
						// DstIn with white at alpha 127 keeps the image's colours at roughly 50%
						// of its alpha, so the flipped page is drawn translucent.
						canvas.DrawImage(
							CurrentPageRenderTarget,
							sourceRect2,
							sourceRect2,
							new SKPaint() {
								ColorFilter = SKColorFilter.CreateBlendMode(
									SKColors.White.WithAlpha(127),
									SKBlendMode.DstIn) });


						// Draw the highlighting overlay, and store it for later use
						currentHighlightedWords = DrawSelectionOverlay(canvas, CurrentPageImages, CurrentPageWordLocations, CurrentPageWordReferences, selectionColourSK);

						// This is the thin dark line that's visible when the page is bent
						SKColor shadowColourSK = new SKColor((byte)Math.Round(255 * MidColour.Red), (byte)Math.Round(255 * MidColour.Green), (byte)Math.Round(255 * MidColour.Blue));
						// These edge lines are drawn in the flipped and rotated space, so they
						// land on the outline of the turned flap.
						canvas.DrawLine(D, 0, D, L, new SKPaint() { Color = shadowColourSK });
						canvas.DrawLine(D - x2, L, D, L, new SKPaint() { Color = shadowColourSK });

						// Restore the state of affairs
						canvas.Restore();

						// When the page is unbent (no call to "Save") it needs this
						// This draws the drop-shadow far side of the book page, to give it a bit of 3-Dness
						canvas.SetMatrix(SKMatrix.CreateTranslation(0, 0));

						SKPoint[] pointsShadow =
						{
							// We restrict the broadening of the shadow to 2% of the page width, hence the 1.02f below.
							// "Points" are two dimensional vectors, so this initialisation is: top left, top right, bottom right, bottom left
							new SKPoint(D - x1, 0),
							new SKPoint(1.02f * D - x1, 0),
							new SKPoint(1.02f * D - x2, L),
							new SKPoint(D - x2, L)
						};
						SKPath pathShadow = new SKPath();
						pathShadow.AddPoly(pointsShadow, true);
						SKColor shadowColourSK2 = new SKColor((byte)Math.Round(255 * ShadowColour.Red), (byte)Math.Round(255 * ShadowColour.Green), (byte)Math.Round(255 * ShadowColour.Blue), (byte)Math.Round(255 * ShadowColour.Alpha));
						canvas.DrawPath(pathShadow, new SKPaint() { IsStroke = false, Color = shadowColourSK2 });
						canvas.DrawLine(D - x1, 0, D - x2, L, new SKPaint() { Color = shadowColourSK });
					}
					else // Not a turn
					{
						canvas.DrawImage(CurrentPageRenderTarget, new SKRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight));

						// Draw the highlighting overlay, and store it for later use
						currentHighlightedWords = DrawSelectionOverlay(canvas, CurrentPageImages, CurrentPageWordLocations, CurrentPageWordReferences, selectionColourSK);
					}

					// A spin also washes the current page towards the page colour as R increases.
					// It uses white, the background colour or the text colour, whichever is
					// lighter, and that wash reaches half strength at 90 degrees. With a
					// text-colour wash it reaches only a quarter.
					if (CurrentDisplacement == DisplacementType.Spin)
					{
						if (BookStyleOverridesColours)
						{
							canvas.DrawRect(
								new SKRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight),
								new SKPaint { Color = SKColors.White.WithAlpha((byte)(127 * R / 90)) });
						}
						else if (BgColour.Red + BgColour.Green + BgColour.Blue > FgColour.Red + FgColour.Green + FgColour.Blue)
						{
							canvas.DrawRect(
								new SKRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight),
								new SKPaint { Color = bgColourSK.WithAlpha((byte)(127 * R / 90)) });
						}
						else
						{
							canvas.DrawRect(
								new SKRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight),
								new SKPaint { Color = new SKColor(fgColourSK.Red, fgColourSK.Green, fgColourSK.Blue, (byte)(63 * R / 90)) });
						}
					}

					// The selection handles are placed from both pages' overlay results. The next
					// page's result stays null when that page was not drawn.
					SetSelectionHandlePositionsAndVisibility(currentHighlightedWords, nextHighlightedWords);
				}
				catch (Exception)  // Defensive programming, see issue 778
				{
					CurrentPageRenderTarget?.Dispose();
					CurrentPageRenderTarget = null;

					DispatcherHelper.RunAsyncOnUI(() =>
					{
						try
						{
							ClearSelection();
							ThrottledReinitialise(true);
						}
						catch (Exception e)
						{
							App.LogMessage("ERROR: BookReaderPage.CanvasAnimatedControl_Draw RunAsync: Exception", e);
						}
					});
				}
			}
			else
			{
				// No current image: a blank page is drawn instead, so stale pixels are not left on
				// screen.
				if (App.ApplicationSuspended)
				{
					// No point running this, it eats up the battery
					return;
				}
				// This will flash if we show it after a fontsize change, but we do avoid showing it after rotation etc.
				if (BookStyleOverridesColours)
				{
					canvas.DrawRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight, new SKPaint() { Color = SKColors.White });
				}
				else
				{
					canvas.DrawRect(0, 0, SkiaSharpScreenWidth, SkiaSharpScreenHeight, new SKPaint() { Color = bgColourSK });
				}
			}
		}
		catch (Exception e) // Defensive programming, see issue 778
		{
			App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: Exception: ", e);

			DispatcherHelper.RunAsyncOnUI(() =>
			{
				ClearSelection();
				ThrottledReinitialise(true);
			});
		}
		finally
		{
			// The pause decision below runs outside the guard, and it also runs after the early
			// returns above.
			InCvaDraw = false;
		}

		// This needs to happen when we're either in this state on entry here,
		//   or we've just moved into this state because we've changed position by scrolling.
		// So we run code to determine when the user has come to rest and then round to the line/dot-pair boundary,
		// in there - this handles underway manual scrolling, for example.
		if (Ddot == 0 && CurrentPageRenderTarget != null)
		{
			SetPauseState(true);
			return;
		}
		else
		{
			SetPauseState(false);
		}
	}

}
