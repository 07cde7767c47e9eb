/*
 * Static state and event handlers for the book reader page: render sizes, text selection, rendered
 * images and per-page data for a two-page spread, throttling timers and animation flags, all
 * shared across the class. Keyboard input becomes command strings that run through the
 * ReaderCommand of the library entry whose BookId matches the open book. Mouse wheel input becomes
 * a page movement, run on the UI thread. On app resume, the handler waits, reopens the book if
 * needed, resets sizes and selection and forces a full first frame. The magnifier copies a region
 * of the current or next page image, scaled up, into its own canvas. InitializeComponent builds
 * the page layout in code and wires the canvas grid's pointer, pan, key and wheel events to these
 * handlers.
 */
using System.Net;
using System.Xml.Linq;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using Freda_Maui.Model;
using Freda_Maui.ViewModel;
using Freda_Maui.View;

namespace Freda_Maui.View.Pages;

//*****************************************************************************
// Main code-behind which does most of the work of running Freda
//*****************************************************************************

public partial class BookReaderPage : ContentPage
{
    //*************************************************************************
    // Fields
    //*************************************************************************

    private static FredaMenu? ActionsMenu = null;

    //*************************************************************************
    // SkiaSharp render dimensions and the matching XAML dimensions.
    //*************************************************************************
    public static int SkiaSharpScreenWidth = 480;
    public static int SkiaSharpScreenHeight = 800;

    /// <summary>
    /// OnAppResuming resets these from the canvas grid's Width and Height, cast to int, so any
    /// fractional part is dropped.
    /// </summary>
    public static int XamlScreenWidth = 480;
    public static int XamlScreenHeight = 800;

    private static int ScrollStepSize = 50;

    // Key mappings (pageup, pagedown, etc.)
    // This dictionary maps keyCode -> (normalCmd, shiftCmd, ctrlCmd)
    // It is used by gdCanvasAnimatedControl_KeyDown to map key codes to commands.
    private static Dictionary<int, Tuple<String, String, String>> KeyMappings = new Dictionary<int, Tuple<string, string, string>>();

    private static bool _AccessibleMenu = false;

    //*************************************************************************
    // Class variables
    //*************************************************************************
    private static WordDetails? _SelectedWordStart = null;
    /// <summary>
    /// Pairs with _SelectedWordStart. OnAppResuming clears both through SelectedWordStart and
    /// SelectedWordEnd, then sets SelectionHandlesAndAffordancesNeedsDrawing so the handles are
    /// redrawn for the empty selection.
    /// </summary>
    private static WordDetails? _SelectedWordEnd = null;

    public static bool SelectionHandlesAndAffordancesNeedsDrawing = true;
    private static Grid? SelectionHandleStart = null;
    private static Grid? SelectionHandleEnd = null;

    /// <summary>
    /// Holds an HTTP request together with its response, so both can travel as one state object; a
    /// new instance has both set to null.
    /// </summary>
    public class DictionaryRequestState
    {
        public HttpWebRequest? request = null;
        public HttpWebResponse? response = null;

        public DictionaryRequestState()
        {
            request = null;
            response = null;
        }
    }


    //*************************************************************************
    // Render process fields
    //*************************************************************************

    //*************************************************************************
    // BackStack containing pages this user has been on, which we may return
    // to using the back control.
    //*************************************************************************
    private static List<WordRef> BackStack = new List<WordRef>();

    //*************************************************************************
    // The address of the book we are currently displaying
    //*************************************************************************
    private static string _BookId = "";

    //*************************************************************************
    // Number of frames per second we endeavor to achieve
    //*************************************************************************
    private static double FRAMESPERSECOND = 30;

    //*************************************************************************
    // Allow one page only of a two-page spread to render per cycle.
    //*************************************************************************
    public static bool StopAfterOnePage = false;

    //*************************************************************************
    // Displays the first page of a book when set.
    //*************************************************************************
    public static bool firstTimeRendered = true;

    //*************************************************************************
    // The global corresponding to the top-left corner of the canvas
    // on which the whole thing is displayed.
    //*************************************************************************
    private static WordRef _CurrentRenderPosition = new WordRef(0, 0);

    //*************************************************************************
    // Whether animations are running.  False to start with.
    //*************************************************************************
    public static bool AnimationIsActive = false;

    //*************************************************************************
    // Used to tell an animation thread loop that it should stop running.
    // Used to tell it to stop, then checked until it actually stops.
    //*************************************************************************
    private static bool _HaltAnimationLoop = true;
    private static double _D = 0.0;
    private static double _Ddot = 0.0;
    /// <summary>
    /// _Dstep starts as NaN rather than zero, so any arithmetic using it gives NaN until a real
    /// number is stored in it.
    /// </summary>
    private static double _Dstep = Double.NaN;

    //*************************************************************************
    // Used to detect when the layout changed handler is currently executing.
    //*************************************************************************
    private static bool InLayoutChangedHandler = false;


    //*************************************************************************
    // ShowPremiumFeaturesNaggingMessageIsRunning records whether the premium
    // mode nagging message is currently being shown.
    //*************************************************************************
    private static bool _ShowPremiumFeaturesNaggingMessageIsRunning = false;

    //*************************************************************************
    // Whether the display density is currently being set.
    //*************************************************************************
    private static bool _SettingDisplayDensity = false;

    //*************************************************************************
    // Controls the throttled end of reinitialisation while resizing
    //*************************************************************************
    private static bool _ThrottledReinitialiseBlankScreen = false;
    /// <summary>
    /// The ClearSelectionAndReinitialise helpers below reach this throttle through
    /// ThrottledReinitialise(true, null).
    /// </summary>
    private static WordRef? _ThrottledReinitialiseWordRef = null;
    private static DateTime? _ThrottledReinitialiseLastCalled = null;
    private static Timer? _ThrottledReinitialiseTimer = null;

    //*************************************************************************
    // Controls the throttled skip-to-page
    //*************************************************************************
    private static int _ThrottledSkipToPageNumberPg = -1;
    private static DateTime? _ThrottledSkipToPageNumberLastCalled = null;
    private static Timer? _ThrottledSkipToPageNumberTimer = null;

    //*************************************************************************
    // Tracks the current scroll offset of the bookmarks popup.
    //*************************************************************************
    private static int BookmarksGridScrollOffset = 0;

    //*************************************************************************
    // Rendered surface buffers
    //*************************************************************************
    private static SKImage? CurrentPageRenderTarget = null;
    /// <summary>
    /// MagnifierCanvasView_PaintSurface reads both images: a missing current image fills the
    /// magnifier with red, and a point that maps onto the next page while this image is null counts
    /// as invalid.
    /// </summary>
    private static SKImage? NextPageRenderTarget = null;


    //*************************************************************************
    // Ancillary data we keep for the two pages being displayed
    // (current page width page to right of centre).
    //*************************************************************************
    private static List<WordDetails> CurrentPageBookmarks = new List<WordDetails>();
    /// <summary>
    /// Every Current list has a Next partner holding the same kind of data for the page to the
    /// right of centre, matching the two render targets above.
    /// </summary>
    private static List<WordDetails> NextPageBookmarks = new List<WordDetails>();

    private static List<WordDetails> CurrentPageHighlights = new List<WordDetails>();
    private static List<WordDetails> NextPageHighlights = new List<WordDetails>();

    private static List<WordDetails> CurrentPageFoundText = new List<WordDetails>();
    private static List<WordDetails> NextPageFoundText = new List<WordDetails>();

    private static List<WordDetails> CurrentPageHrefs = new List<WordDetails>();
    private static List<WordDetails> NextPageHrefs = new List<WordDetails>();

    private static List<WordDetails> CurrentPageImages = new List<WordDetails>();
    private static List<WordDetails> NextPageImages = new List<WordDetails>();

    private static List<SKRect> CurrentPageWordLocations = new List<SKRect>();
    private static List<SKRect> NextPageWordLocations = new List<SKRect>();

    private static List<WordRef> CurrentPageWordReferences = new List<WordRef>();
    private static List<WordRef> NextPageWordReferences = new List<WordRef>();

    private static bool PageForwardOnNextUpdate = false;
    private static bool PageBackwardOnNextUpdate = false;

    //*************************************************************************
    // When the user wants to jump to the selection,
    // we use this to set the next Rendering pass.
    //*************************************************************************
    private static WordRef? SkipToWordRefOnNextUpdate = null;

    //*************************************************************************
    // A mutex used to stop the graphics rendering code being re-entered,
    // if the tick rate is so fast that it becomes re-entrant.
    //*************************************************************************

    public static BookLock RenderLock = new BookLock();

    private static string PreviewText = "";

    //*************************************************************************
    // A ListView of all the sections in the book.
    //*************************************************************************
    private static ListView? LV_SECTIONS = null;


    //*************************************************************************
    // Keyboard handling
    //*************************************************************************
    private void gdCanvasAnimatedControl_KeyDown(object? sender, FredaKeyDownEventArgs e)
    {
        // Handles space, escape and any key in KeyMappings; other keys do nothing. Every exception
        // is logged and swallowed, so a key press never throws out of the handler.
        try
        {
            // Without a live page instance there is nothing to send commands to.
            if (Static == null)
                return;

            // When InterruptReading returns true, that call consumes the key and no command is
            // issued.
            if (InterruptReading())
                return;

            // Key code 32 is space and 27 is escape. Escape is checked even while a popup is open,
            // because its only job is to dismiss the topmost popup, through its Dismissed path.
            if (e.keyCode == 32 && FredaView.GetTopPopup(null) == null)
            {
                // Shift is tested before Ctrl, so Shift+Ctrl+Space gives "selectnextword". Plain
                // space gives "pageforward" when SpaceKeyChangesPage is set, and "tools"
                // otherwise.
                string command;
                if (e.shiftIsPressed)
                    command = "selectnextword";
                else if (e.ctrlIsPressed)
                    command = "nextword";
                else if (SpaceKeyChangesPage)
                    command = "pageforward";
                else
                    command = "tools";

                // If no library entry matches BookId, the null-conditional makes this a silent
                // no-op.
                MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == BookId)?.ReaderCommand.Execute(command);
            }
            else if (e.keyCode == 27)
            {
                // Popup boxes go through Dismiss, so their dismissal path runs; any other top
                // popup is removed directly with ClearPopup.
                Microsoft.Maui.Controls.View? topPopup = FredaView.GetTopPopup(null);
                if (topPopup is FredaPopupBox popupBox)
                    popupBox.Dismiss();
                else if (topPopup != null)
                    FredaView.ClearPopup(topPopup);
            }
            else if (FredaView.GetTopPopup(null) == null && KeyMappings.ContainsKey(e.keyCode))
            {
                Tuple<string, string, string> mapping = KeyMappings[e.keyCode];
                string command = "";
                // Here Ctrl wins over Shift, the reverse of the space key, so Ctrl+Shift with a
                // mapped key uses the third tuple item.
                if (e.ctrlIsPressed)
                    command = mapping.Item3;
                else if (e.shiftIsPressed)
                    command = mapping.Item2;
                else
                    command = mapping.Item1;

                // An empty string in a mapping slot means that modifier has no command for the
                // key.
                if (!string.IsNullOrEmpty(command))
                    MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == BookId)?.ReaderCommand.Execute(command);
            }
        }
        catch (Exception ex)
        {
            App.LogMessage("DEBUG: BookReaderPage.gdCanvasAnimatedControl_KeyDown: Exception: ", ex);
        }
    }

    //*************************************************************************
    // Mouse wheel moves a page back (wheel up) or forward (wheel down)
    //*************************************************************************
    private void gdCanvasAnimatedControl_MouseWheelMoved(object? sender, FredaMouseWheelEventArgs e)
    {
        try
        {
            // A positive delta (wheel up) goes back a page, and zero or a negative delta goes
            // forward. For example, delta 120 gives JumpToPrev, while -120 or 0 gives JumpToNext.
            ForcePageMovement movement = e.delta > 0 ? ForcePageMovement.JumpToPrev : ForcePageMovement.JumpToNext;

            // The lambda runs later on the UI thread, outside the outer try, so it has its own try
            // and catch to log failures from ObeyPageMovementCommand.
            DispatcherHelper.RunAsyncOnUI(() =>
            {
                try
                {
                    ObeyPageMovementCommand(movement);
                }
                catch (Exception ex)
                {
                    App.LogMessage("DEBUG: BookReaderPage.gdCanvasAnimatedControl_MouseWheelMoved: Exception: ", ex);
                }
            });
        }
        catch (Exception ex)
        {
            App.LogMessage("DEBUG: BookReaderPage.gdCanvasAnimatedControl_MouseWheelMoved: Exception: ", ex);
        }
    }

    /// <summary>
    /// As an async void method its exceptions cannot reach a caller, so both the delayed part and
    /// the UI-thread part catch and log their own.
    /// </summary>
    public static async void OnAppResuming()
    {
        try
        {
            // Give the platform time to recreate the drawing surface
            // before reinitialising.
            await Task.Delay(500);

            // Runs on the UI thread, because it reads control sizes and executes view-model
            // commands.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                try
                {
                    // If the book is still open, it is left to redraw itself. If not,
                    // OpenBookCommand is executed with the remembered BookId.
                    if (MainViewModel.Instance.BookIsOpen(BookReaderPage.BookId))
                        App.LogMessage("INFO: BookReaderPage.OnAppResuming: book " + BookId + " is open; we will just wait for it to display itself");
                    else
                    {
                        App.LogMessage("INFO: BookReaderPage.OnAppResuming: book " + BookId + " is not open.  Executing the open command.");
                        MainViewModel.Instance.OpenBookCommand.Execute(BookId);
                    }

                    // The reset runs only when a page instance exists, whatever the open check
                    // above decided.
                    if (Static != null)
                    {
                        App.LogMessage("DEBUG: BookReaderPage.OnAppResuming Static exists; reinitialising.");

                        // Reset layout dimensions to current canvas size
                        XamlScreenWidth = (int)Static.gdCanvasAnimatedControl.Width;
                        XamlScreenHeight = (int)Static.gdCanvasAnimatedControl.Height;

                        // Clear stale selection state
                        SelectedWordStart = null;
                        SelectedWordEnd = null;
                        SelectionHandlesAndAffordancesNeedsDrawing = true;

                        // Mark the next draw callback as a first frame so that it
                        // repaints both pages, and run the frame loop to draw it.
                        firstTimeRendered = true;
                        Static.SetPauseState(false, true);
                    }
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: BookReaderPage.OnAppResuming: CheckInvoke: Exception", ex);
                }
            });
        }
        catch (Exception ex)
        {
            App.LogMessage("ERROR: BookReaderPage.OnAppResuming: Exception", ex);
        }
    }

    //*************************************************************************
    // Paints a magnified portion of the rendered page lying beneath the grid
    // which holds the canvas view.
    //*************************************************************************
    private void MagnifierCanvasView_PaintSurface(object? sender, SKPaintSurfaceEventArgs args)
    {
        // With no rendered page yet, the magnifier shows solid red instead of an image.
        if (CurrentPageRenderTarget == null)
        {
            args.Surface.Canvas.Clear(new SKColor(255, 0, 0));

            return;
        }

        // The magnifier canvas sits inside a Grid whose translation places it on screen; without
        // that parent Grid nothing is drawn.
        Grid? g = ((sender as SkiaSharp.Views.Maui.Controls.SKCanvasView)?.Parent) as Grid;
        if (g == null)
            return;

        // BgColour and FgColour components are scaled from 0–1 to 0–255 bytes. For example, a Red
        // of 0.5 gives Math.Round(127.5) = 128.
        SKColor bgCol = new SKColor(
            (byte)(Math.Round(255 * BgColour.Red)),
            (byte)(Math.Round(255 * BgColour.Green)),
            (byte)(Math.Round(255 * BgColour.Blue)));

        SKColor fgCol = new SKColor(
            (byte)(Math.Round(255 * FgColour.Red)),
            (byte)(Math.Round(255 * FgColour.Green)),
            (byte)(Math.Round(255 * FgColour.Blue)));

        // The sample point is 2.5 font sizes beyond the grid's translated origin here, plus 2.5
        // more below, so 5 font sizes in all. For example, TranslationX 100 and FredaFontSize 20
        // give X = 150 and X2 = 200.
        double X = g.TranslationX + FredaFontSize * 2.5;
        double Y = g.TranslationY + FredaFontSize * 2.5;
        double gridWidth = g.Width;
        double gridHeight = g.Height;
        float DensityMultiplier = FredaView.Instance.MainDisplayDensity;

        float X2 = (float)(X + 2.5 * FredaFontSize);
        float Y2 = (float)(Y + 2.5 * FredaFontSize);

        Point tapInSkia;
        RenderTarget rt;

        // Maps the XAML point into SkiaSharp pixels and reports which page image it falls on; a
        // false result means no page lies under the point.
        bool pointIsValid = XamlToSkiaCoordinates(new Point(X2, Y2), out tapInSkia, out rt);

        if (rt == RenderTarget.NextPage && NextPageRenderTarget == null)
            pointIsValid = false;


        // An invalid point shows the book background colour, not page content.
        if (!pointIsValid)
        {
            args.Surface.Canvas.Clear(bgCol);
            return;
        }

        float localOriginX = (float)tapInSkia.X;
        float localOriginY = (float)tapInSkia.Y;

        // The source rectangle is half the grid size and the destination is the full grid size,
        // both in device pixels, giving a 2x zoom. For example, a 200×100 grid at density 2
        // samples a 200×100 pixel area centred on the point and draws it at 400×200.
        float analogueRectWidth = (float)(gridWidth / 2 * DensityMultiplier);
        float analogueRectHeight = (float)(gridHeight / 2 * DensityMultiplier);
        float destinationRectWidth = (float)gridWidth * DensityMultiplier;
        float destinationRectHeight = (float)gridHeight * DensityMultiplier;

        args.Surface.Canvas.DrawImage(
            rt == RenderTarget.CurrentPage ? CurrentPageRenderTarget : NextPageRenderTarget,
            SKRect.Create(localOriginX - analogueRectWidth / 2, localOriginY - analogueRectHeight / 2, analogueRectWidth, analogueRectHeight),
            SKRect.Create(0, 0, destinationRectWidth, destinationRectHeight));

        // SkiaSharp centres strokes on the rectangle edge, so the 4-pixel foreground frame at 0
        // shows about 2 pixels inside the canvas. The background frame inset by 4 then covers
        // roughly pixels 2 to 6, giving a thin foreground border with a background-coloured gap
        // before the magnified image.
        using var fgPaint = new SKPaint
            {
                IsStroke = true,
                StrokeWidth = 4,
                Color = fgCol
            };
        args.Surface.Canvas.DrawRect(
            new SKRect(0, 0, destinationRectWidth, destinationRectHeight),
            fgPaint);

        using var bgPaint = new SKPaint
            {
                IsStroke = true,
                StrokeWidth = 4,
                Color = bgCol
            };
        args.Surface.Canvas.DrawRect(
            new SKRect(4, 4, destinationRectWidth - 4, destinationRectHeight - 4),
            bgPaint);
    }

    /// <summary>
    /// Wraps FetchScreenSizeSettingsFromSkiaSharpView so a failure is logged, not thrown. The log
    /// text names SkiaCanvasView_PaintSurface, so these failures appear under that label.
    /// </summary>
    void FetchScreenSizeSettingsSafely()
    {
        try
        {
            FetchScreenSizeSettingsFromSkiaSharpView();
        }
        catch (Exception ex)
        {
            App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface: RunAsync: Exception: ", ex);
        }
    }

    /// <summary>
    /// Clears the selection and then requests a throttled reinitialise; exceptions are logged under
    /// the SkiaCanvasView_PaintSurface label.
    /// </summary>
    void ClearSelectionAndReinitialiseAfterPaint()
    {
        try
        {
            ClearSelection();
            ThrottledReinitialise(true, null);
        }
        catch (Exception ex)
        {
            App.LogMessage("ERROR: BookReaderPage.SkiaCanvasView_PaintSurface RunAsync: Exception", ex);
        }
    }

    /// <summary>
    /// Does the same work as ClearSelectionAndReinitialiseAfterPaint; only the log label differs,
    /// naming CanvasAnimatedControl_Draw.
    /// </summary>
    void ClearSelectionAndReinitialiseAfterDraw()
    {
        try
        {
            ClearSelection();
            ThrottledReinitialise(true, null);
        }
        catch (Exception ex)
        {
            App.LogMessage("ERROR: BookReaderPage.CanvasAnimatedControl_Draw RunAsync: Exception", ex);
        }
    }

    /// <summary>
    /// Unlike the two guarded helpers above, this variant has no try, so exceptions from
    /// ClearSelection or ThrottledReinitialise reach its caller.
    /// </summary>
    void ClearSelectionAndReinitialise()
    {
        ClearSelection();
        ThrottledReinitialise(true, null);
    }

    //*************************************************************************
    // Page layout
    //*************************************************************************
    private void InitializeComponent()
    {
        SetBinding(BackgroundProperty, new Binding("ViewInstance.BookBackgroundBrush"));

        Shell.SetTitleView(this, new Border
        {
            BackgroundColor = Colors.Pink,
            HeightRequest = 20,
            WidthRequest = 300,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start
        });

        lyPage = new AbsoluteLayout
        {
            BackgroundColor = Colors.Transparent
        };
        lyPage.ChildRemoved += lyPage_ChildRemoved;
        lyPage.Opacity = 0;

        gdCanvasAnimatedControl = new FredaGrid
        {
            BackgroundColor = Colors.Transparent
        };
        gdCanvasAnimatedControl.PointerDown += gdCanvasAnimatedControl_PointerDown;
        gdCanvasAnimatedControl.PointerUp += gdCanvasAnimatedControl_PointerUp;
        gdCanvasAnimatedControl.PanStarted += gdCanvasAnimatedControl_PanStarted;
        gdCanvasAnimatedControl.Panning += gdCanvasAnimatedControl_Panning;
        gdCanvasAnimatedControl.PanCompleted += gdCanvasAnimatedControl_PanCompleted;
        gdCanvasAnimatedControl.PanCancelled += gdCanvasAnimatedControl_PanCancelled;
        gdCanvasAnimatedControl.PrimaryAction += gdCanvasAnimatedControl_PrimaryAction;
        gdCanvasAnimatedControl.SecondaryAction += gdCanvasAnimatedControl_SecondaryAction;
        gdCanvasAnimatedControl.KeyDownEventsAreHandled = true;
        gdCanvasAnimatedControl.KeyDown += gdCanvasAnimatedControl_KeyDown;
        gdCanvasAnimatedControl.MouseWheelMoved += gdCanvasAnimatedControl_MouseWheelMoved;
        AbsoluteLayout.SetLayoutBounds(gdCanvasAnimatedControl, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(gdCanvasAnimatedControl, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
        lyPage.Children.Add(gdCanvasAnimatedControl);

        acBackgroundProcessingIsOngoing = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start
        };
        acBackgroundProcessingIsOngoing.SetBinding(ActivityIndicator.ColorProperty, new Binding("ViewInstance.BookForegroundBrush"));
        lyPage.Children.Add(acBackgroundProcessingIsOngoing);

        Content = lyPage;
    }
}
