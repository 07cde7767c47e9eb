using Freda_Maui.Model;
using Freda_Maui.ViewModel;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using static Freda_Maui.Model.Setting;

namespace Freda_Maui.View.Pages;

/// <summary>
/// The reader page's construction, its state, the frame loop and the page movements.
/// </summary>
public partial class BookReaderPage
{
	public static BookReaderPage? Static;

	AbsoluteLayout lyPage;
	FredaGrid gdCanvasAnimatedControl;
	ActivityIndicator acBackgroundProcessingIsOngoing;
	/// <summary>The canvas the pages are painted on; its last frame is what the screen shows.</summary>
	public SKCanvasView canvasView;
	Grid magnifier;
	IDispatcherTimer frameTimer;
	Ribbon navigationRibbon;
	Label navigationLabel;

	public AbsoluteLayout baseLayout => lyPage;
	public FredaGrid canvasGrid => gdCanvasAnimatedControl;

	public static string BookId { get => _BookId; set => _BookId = value; }
	public static WordRef CurrentRenderPosition { get => _CurrentRenderPosition; set => _CurrentRenderPosition = value; }
	public static WordDetails? SelectedWordStart { get => _SelectedWordStart; set => _SelectedWordStart = value; }
	public static WordDetails? SelectedWordEnd { get => _SelectedWordEnd; set => _SelectedWordEnd = value; }
	public static int NumPagesInBook = -1, PageNumberCurrent = -1, PageNumberNext = -1;
	static int NumWordsInChapter;

	// Render settings (FetchRenderSettings)
	static Color FgColour = Colors.Black, BgColour = Colors.White, HrefColour = Colors.Blue, MidColour = Colors.Gray, HighlightColour = Colors.Yellow, ShadowColour = Colors.Gray.WithAlpha(0.3f);
	static bool BookStyleOverridesColours, DisplayBackgroundImages, Lowmemorymode, RecolourMonochromeImages, UseSnakes, Hyphenate, ForceBoldText, SpaceKeyChangesPage = true;
	static string FredaFontName = "";
	static float Pagepaddingbottom;
	static int FredaFontSize = 18;
	static PageNumberStyle PageNumberStyle;
	static int NumColumns = 1;

	// Paint and animation state. The animation runs _D from 0 to 1 (forward) or 1 to 0 (back) by
	// _Ddot a frame; R, XX and YY are _D as an angle, a width and a height.
	static DisplacementType CurrentDisplacement = DisplacementType.Slide;
	static float R, XX, YY;
	static double Ddot => _Ddot;
	static bool InCvaDraw, InCvaUpdate, reinitialising, reinitialiseOnNextUpdate;
	static bool? _canPageBackward, _canPageForward;

	AutoReadController? _AutoReader;

	/// <summary>The reading mode running in the autoread ribbon; when it ends, a page it left scrolled part way goes back to its top.</summary>
	public AutoReadController? AutoReader
	{
		get => _AutoReader;
		set
		{
			_AutoReader = value;
			if (value != null || _Ddot != 0) return;
			_D = 0;
			SetDisplacement();
			SetPauseState(false, true);
		}
	}

	public BookReaderPage()
	{
		Static = this;
		BindingContext = MainViewModel.Instance;
		InitializeComponent();

		canvasView = new SKCanvasView();
		canvasView.PaintSurface += SkiaCanvasView_PaintSurface;
		gdCanvasAnimatedControl.Children.Add(canvasView);

		var magnifierCanvas = new SKCanvasView();
		magnifierCanvas.PaintSurface += MagnifierCanvasView_PaintSurface;
		magnifier = new Grid { IsVisible = false, WidthRequest = 5 * FredaView.Instance.LayoutUnit, HeightRequest = 3 * FredaView.Instance.LayoutUnit, Children = { magnifierCanvas } };
		lyPage.Children.Add(magnifier);

		navigationLabel = new Label { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(8, 0) };
		navigationLabel.SetBinding(Label.TextColorProperty, new Binding("ViewInstance.BookForegroundBrush"));
		navigationRibbon = new Ribbon(RibbonType.NAVIGATION, navigationLabel);
		foreach (var f in new[] { "previous", "goto", "contents", "next", "close" })
		{
			var b = new FredaImageButton().SetButtonGlyph(f, "ViewInstance.BookForegroundBrush", FredaView.Instance.IconSize);
			b.BackgroundColor = Colors.Transparent;
			b.Clicked += (o, e) => { if (f == "close") navigationRibbon.cmd.Execute("close"); else ObeyCommandText(f == "previous" ? "pagebackward" : f == "next" ? "pageforward" : f, o); };
			navigationRibbon.menuLayout.Children.Add(b);
		}
		lyPage.Children.Add(navigationRibbon.layout);

		frameTimer = Dispatcher.CreateTimer();
		frameTimer.Interval = TimeSpan.FromMilliseconds(1000 / FRAMESPERSECOND);
		frameTimer.Tick += FrameTimer_Tick;

		Loaded += (o, e) =>
		{
			FredaView.Instance.FredaOnPageLoaded(this);
			lyPage.Opacity = 1;
			SetRibbonLayoutForSavedState(false);
			ThrottledReinitialise(true);
			SetPauseState(false, true);
		};
		Unloaded += (o, e) => { FredaView.Instance.FredaOnPageUnloaded(this); SetPauseState(true, true); };
		Appearing += (o, e) => { FredaView.Instance.FredaOnPageAppearing(this); SetPauseState(false, true); };
		// Leaving the reader syncs the journal with the other devices' (when autosync is on and premium features unlocked).
		Disappearing += (o, e) => FredaJournal.AutoSyncAsync();
		NavigatedTo += (o, e) => FredaView.Instance.FredaOnPageNavigatedTo(this);
		canvasView.SizeChanged += (o, e) => FetchScreenSizeSettingsFromSkiaSharpView();
		// A changed setting is drawn anew by the page shown.
		MainViewModel.Instance.SettingsChanged += (o, e) => { if (Static == this) ClearSelectionAndReinitialise(); };
	}

	// BOOK AND POSITION *****************************************

	public static void SetBookIdAndPosition(string bookId, WordRef wr)
	{
		BookId = bookId;
		CurrentRenderPosition = new WordRef(wr);
		SkipToWordRefOnNextUpdate = null;
		BackStack.Clear();
		firstTimeRendered = true;
		reinitialiseOnNextUpdate = true;
		_canPageBackward = _canPageForward = null;
		// The pages are drawn again when the bookmarks or highlights of the view model change
		if (MainViewModel.Instance is { } vm && vm != _MarksWatched)
		{
			if (_MarksWatched == null)
			{
				BookLoader.FoundText += (o, e) => FoundHits.Add(e.wr);
				BookLoader.FindTextCompleted += (o, e) => { RedrawPages(); Static?.StepHit(1); };
			}
			_MarksWatched = vm;
			vm.BookmarksChanged += (o, e) => RedrawPages();
			vm.HighlightsChanged += (o, e) => RedrawPages();
		}
	}

	static MainViewModel? _MarksWatched;

	/// <summary>Renders the pages shown again (their bookmarks, highlights and found words).</summary>
	static void RedrawPages()
	{
		reinitialiseOnNextUpdate = true;
		Static?.SetPauseState(false, true);
	}

	public void SwitchToBook(string bookId, WordRef wr)
	{
		SetBookIdAndPosition(bookId, wr);
		ClearSelection();
		ThrottledReinitialise(true, wr);
		SetPauseState(false, true);
	}

	WordRef CurrentPage() => CurrentRenderPosition;

	WordRef NextPage() => MainViewModel.Instance.NextPage(BookId, CurrentRenderPosition);

	bool NextPageExists() => CanPageForward();

	bool CanPageForward()
	{
		if (_canPageForward == null)
		{
			WordRef wr = MainViewModel.Instance.NextPage(BookId, CurrentRenderPosition);
			if (wr.isTBD) return false; // not paginated yet: asked again
			_canPageForward = !wr.isInvalid;
		}
		return _canPageForward.Value;
	}

	bool CanPageBackward()
	{
		if (_canPageBackward == null)
		{
			WordRef wr = MainViewModel.Instance.PreviousPage(BookId, CurrentRenderPosition);
			if (wr.isTBD) return false; // not paginated yet: asked again
			_canPageBackward = !wr.isInvalid;
		}
		return _canPageBackward.Value;
	}

	/// <summary>Shows the word's page on the next frame; the position before it goes onto the back stack when asked.</summary>
	void GoTo(WordRef wr, bool pushOntoBackStack, bool clearSelection)
	{
		if (wr == null || wr.isInvalid || wr.isTBD) return;
		if (pushOntoBackStack) BackStack.Add(new WordRef(CurrentRenderPosition));
		if (clearSelection) ClearSelection();
		SkipToWordRefOnNextUpdate = new WordRef(wr);
		SetPauseState(false, true);
	}

	/// <summary>Goes to the first word on page n (page numbers as PageNumberForWord gives them).</summary>
	void GoToPageNumber(int n)
	{
		var vm = MainViewModel.Instance;
		int chapters = vm.NumChaptersInBook(), c = 0;
		while (c + 1 < chapters && vm.PageNumberForWord(BookId, new WordRef(c + 1, 0)) <= n) c++;
		int lo = 0, hi = Math.Max(0, vm.NumWordsinChapter(BookId, c) - 1);
		while (lo < hi)
		{
			int mid = (lo + hi) / 2;
			if (vm.PageNumberForWord(BookId, new WordRef(c, mid)) >= n) hi = mid; else lo = mid + 1;
		}
		GoTo(new WordRef(c, lo), true, true);
	}

	/// <summary>Goes to where the contents entry points: its chapter file and the label after '#'.</summary>
	void GoToTocEntry(TocEntry entry)
	{
		var book = FredaModel.Book;
		if (book == null || string.IsNullOrEmpty(entry.href)) return;
		string[] parts = entry.href.Split('#', 2);
		int c = book.chapters.FindIndex(ch => ch.chapterName == parts[0] || ch.chapterName.EndsWith("/" + parts[0]));
		if (c < 0) return;
		int w = parts.Length > 1 ? WordCache.GetCacheFile(BookId, c).GetLabelRowForId(parts[1])?.word ?? 0 : 0;
		GoTo(new WordRef(c, w), true, true);
	}

	static IEnumerable<TocEntry> TocEntries(TableOfContents? toc) => toc?.entries.SelectMany(e => TocEntries(e.subEntries).Prepend(e)) ?? Enumerable.Empty<TocEntry>();

	// COMMANDS **************************************************

	/// <summary>
	/// Carries out a reader command (ReaderCommand, keys, taps, menus). Go-to commands take an optional
	/// number, 1 for the first: "gotopage 12", "gotochapter 2", "gotosection 1", "contents 3"; without it
	/// they show their popup. "settings [section]" goes to the settings page at that section.
	/// </summary>
	public void ObeyCommandText(string commandText, object? popupAt)
	{
		string[] parts = commandText.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
		string cmd = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
		int? n = parts.Length > 1 && int.TryParse(parts[1], out int v) ? v : null;
		if (PremiumFeatureIsLocked(cmd)) return;
		switch (cmd)
		{
			case "pageforward": case "nextpage": ObeyPageMovementCommand(MovementForSetting(true)); break;
			case "pagebackward": case "previouspage": ObeyPageMovementCommand(MovementForSetting(false)); break;
			case "goto": ShowGoToPopup(popupAt); break;
			case "gotopage": if (n != null) GoToPageNumber(n.Value); else ShowGoToPagePopup(popupAt); break;
			case "gotochapter": if (n != null) GoTo(new WordRef(Math.Clamp(n.Value - 1, 0, Math.Max(0, MainViewModel.Instance.NumChaptersInBook() - 1)), 0), true, true); else ShowGoToChapterPopup(popupAt); break;
			case "gotosection":
				var sections = MainViewModel.Instance.GetChapterSections(CurrentRenderPosition.c)?.sections;
				if (n != null) { if (sections != null && n > 0 && n <= sections.Count) GoTo(sections[n.Value - 1].sectionStart, true, true); }
				else ShowGoToSectionPopup(popupAt);
				break;
			case "contents": case "toc":
				var entries = TocEntries(FredaModel.Book?.toc).ToList();
				if (n != null) { if (n > 0 && n <= entries.Count) GoToTocEntry(entries[n.Value - 1]); }
				else ShowTableOfContentsPopup(popupAt);
				break;
			case "back": if (BackStack.Count > 0) { var wr = BackStack[^1]; BackStack.RemoveAt(BackStack.Count - 1); GoTo(wr, false, true); } break;
			case "tools": case "openshortcuts": ShowTextActionsMenu(popupAt is Point ? popupAt : new Point(Width / 4, Height / 2), true); break;
			case "menu": OpenAllFloatingRibbons(false); break;
			case "bookmark": case "addbookmark": case "note": case "addannotation":
				Point at = popupAt is Point p ? p : new Point();
				if (SelectedWordStart?.wr != null && MainViewModel.Instance.GetBookmarkCopy(SelectedWordStart.wr) is { } existing) ShowBookmarkPopup(existing, false, at, null);
				else if (SelectedWordStart != null && SelectedWordEnd != null) SetBookmarkOnCurrentSelection(cmd == "note" || cmd == "addannotation", at);
				else SetBookmarkOnCurrentPage(cmd == "note" || cmd == "addannotation", at);
				break;
			case "highlight": SetHighlightOnCurrentLocation(false); break;
			case "highlights": ShowHighlightsPopup(popupAt); break;
			case "bookmarks": ShowBookmarksPopup(popupAt); break;
			case "search": case "find": ShowSearchPopup(popupAt); break;
			case "findagain": if (FoundHits.Count == 0 && LastSearchText != "") Find(LastSearchText); else StepHit(1); break;
			case "copy": CopySelection(); break;
			case "dictionary": LookUp("dictionarysettings", null); break;
			case "translate": LookUp("translatesettings", null); break;
			case "chapterforward": case "chapterbackward":
				int chapter = CurrentRenderPosition.c + (cmd == "chapterforward" ? 1 : -1);
				if (chapter >= 0 && chapter < MainViewModel.Instance.NumChaptersInBook()) GoTo(new WordRef(chapter, 0), true, true);
				break;
			case "stepforward": ObeyPageMovementCommand(ForcePageMovement.StepDown); break;
			case "stepbackward": ObeyPageMovementCommand(ForcePageMovement.StepUp); break;
			case "nextword": case "previousword": case "selectnextword": case "selectpreviousword":
			case "nextparagraph": case "previousparagraph": case "selectnextparagraph": case "selectpreviousparagraph":
			case "nextsection": case "previoussection": case "selectnextsection": case "selectprevioussection":
				MoveSelection(cmd.StartsWith("select"), cmd.Replace("select", ""));
				break;
			case "settings": FredaPageNavigation.GoToSettingsPage(parts.Length > 1 ? parts[1].Trim() : "textappearance"); break;
			case "sync": case "syncandarchive": FredaPageNavigation.GoTo("backuprestore"); break;
			case "read":
				string mode = MainViewModel.Instance.GetSettingValue("readingmode") as string ?? "";
				if (ReadingModes.Contains(mode)) StartReadingMode(mode); else ShowReadingModePopup(popupAt is Point rp ? rp : new Point());
				break;
			case "readaloud": case "autoscroll": case "speedread": StartReadingMode(cmd); break;
			case "togglefullscreen": Services.ExtendedDeviceInfo.SetImmersiveMode(!Services.ExtendedDeviceInfo.InImmersiveMode()); break;
			case "brightnessup": case "brightnessdown":
				int brightness = MainViewModel.Instance.GetSettingValue("brightness") as int? ?? 100;
				MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("brightness", Math.Clamp(brightness + (cmd == "brightnessup" ? 10 : -10), 10, 100)));
				break;
			case "toggleswipeaction":
				string swipe = MainViewModel.Instance.GetSettingValue("swipeaction") as string ?? "SwipeIgnored";
				if (swipe != "SwipeIgnored") SwipeActionBeforeToggle = swipe;
				MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("swipeaction", swipe == "SwipeIgnored" ? SwipeActionBeforeToggle : "SwipeIgnored"));
				break;
			case "tapignored": break;
			default: App.LogMessage("ERROR: BookReaderPage.ObeyCommandText: unknown command '" + commandText + "'"); break;
		}
	}

	/// <summary>The swipe action that the tap action ToggleSwipeAction brings back after SwipeIgnored.</summary>
	static string SwipeActionBeforeToggle = (string)Setting.Catalogue["swipeaction"].defaultValue;

	/// <summary>The movement of the "pagechangemotion" setting, forward or back.</summary>
	ForcePageMovement MovementForSetting(bool forward)
	{
		return (MainViewModel.Instance.GetSettingValue("pagechangemotion") as string) switch
		{
			"Pan" => forward ? ForcePageMovement.PanToNext : ForcePageMovement.PanToPrev,
			"Spin" => forward ? ForcePageMovement.SpinToNext : ForcePageMovement.SpinToPrev,
			"Scroll" => forward ? ForcePageMovement.ScrollToNext : ForcePageMovement.ScrollToPrev,
			"Slide" => forward ? ForcePageMovement.SlideToNext : ForcePageMovement.SlideToPrev,
			"PageTurn" => forward ? ForcePageMovement.TurnToNext : ForcePageMovement.TurnToPrev,
			_ => forward ? ForcePageMovement.JumpToNext : ForcePageMovement.JumpToPrev,
		};
	}

	/// <summary>
	/// Starts a page movement: a jump changes page on the next frame; the others run an animation of
	/// their kind over a third of a second, forward from the current page or back onto the page before.
	/// </summary>
	void ObeyPageMovementCommand(ForcePageMovement m)
	{
		if (_Ddot != 0 || PageForwardOnNextUpdate || PageBackwardOnNextUpdate) return;
		if (m == ForcePageMovement.StepDown || m == ForcePageMovement.StepRight) m = MovementForSetting(true);
		if (m == ForcePageMovement.StepUp || m == ForcePageMovement.StepLeft) m = MovementForSetting(false);
		bool forward = m.ToString().EndsWith("Next");
		if (m == ForcePageMovement.None || (forward ? !CanPageForward() : !CanPageBackward())) return;
		_D = 0;
		CurrentDisplacement = m.ToString().Substring(0, m.ToString().IndexOf("To")) switch
		{
			"Spin" => DisplacementType.Spin, "Pan" => DisplacementType.Push, "Scroll" => DisplacementType.Scroll, "Turn" => DisplacementType.Turn, _ => DisplacementType.Slide,
		};
		_Dstep = 1.0 / Math.Max(1, FRAMESPERSECOND / 3);
		if (m == ForcePageMovement.JumpToNext) PageForwardOnNextUpdate = true;
		else if (m == ForcePageMovement.JumpToPrev) PageBackwardOnNextUpdate = true;
		else if (forward) { _D = 0; _Ddot = _Dstep; AnimationIsActive = true; }
		else { PageBackwardOnNextUpdate = true; _D = 1; _Ddot = -_Dstep; AnimationIsActive = true; }
		SetDisplacement();
		SetPauseState(false, true);
	}

	void SetDisplacement()
	{
		R = (float)(90 * _D);
		XX = (float)(SkiaSharpScreenWidth * _D);
		YY = (float)(SkiaSharpScreenHeight * _D);
	}

	// FRAME LOOP ************************************************

	/// <summary>Runs while the page is animating or not yet drawn: advances the animation and paints.</summary>
	void FrameTimer_Tick(object? sender, EventArgs e)
	{
		if (_Ddot != 0)
		{
			_D += _Ddot;
			if (_Ddot > 0 && _D >= 1)
			{
				// The forward move ends with the next page in place: it becomes the current page.
				// Auto-scroll goes on over that page, while there is a page after it.
				_D = 0; AnimationIsActive = AutoScrollSpeed > 0 && CurrentDisplacement == DisplacementType.Scroll && NextPage() is { isInvalid: false, isTBD: false } wr && MainViewModel.Instance.NextPage(BookId, wr) is { isInvalid: false, isTBD: false };
				if (!AnimationIsActive) _Ddot = 0;
				PageForwardOnNextUpdate = true;
			}
			else if (_Ddot < 0 && _D <= 0)
			{
				_D = 0; _Ddot = 0; AnimationIsActive = false;
			}
			SetDisplacement();
		}
		canvasView.InvalidateSurface();
	}

	/// <summary>Stops the frame loop (paused) or runs it; a pause waits while a move is pending unless forced.</summary>
	void SetPauseState(bool paused, bool force = false)
	{
		if (paused && !force && (_Ddot != 0 || PageForwardOnNextUpdate || PageBackwardOnNextUpdate || SkipToWordRefOnNextUpdate != null || reinitialiseOnNextUpdate)) return;
		_HaltAnimationLoop = paused;
		if (paused) frameTimer.Stop(); else frameTimer.Start();
	}

	// SETTINGS **************************************************

	void FetchRenderSettings(ref bool fontsCssHasChanged)
	{
		var vm = MainViewModel.Instance;
		FgColour = vm.GetSettingValue("fgcolor") as Color ?? Colors.Black;
		BgColour = vm.GetSettingValue("bgcolor") as Color ?? Colors.White;
		HrefColour = vm.GetSettingValue("hrefcolor") as Color ?? Colors.Blue;
		MidColour = new Color((FgColour.Red + BgColour.Red) / 2, (FgColour.Green + BgColour.Green) / 2, (FgColour.Blue + BgColour.Blue) / 2);
		ShadowColour = MidColour.WithAlpha(0.3f);
		HighlightColour = FredaView.ColourForColourNumber(6);
		BookStyleOverridesColours = vm.GetSettingValue("bookstyleoverridescolours") is true;
		DisplayBackgroundImages = vm.GetSettingValue("displaybackgroundimages") is true;
		Lowmemorymode = vm.GetSettingValue("lowmemorymode") is true;
		RecolourMonochromeImages = vm.GetSettingValue("recolourmonochromeimages") is true;
		UseSnakes = vm.GetSettingValue("usesnakes") is true;
		Hyphenate = vm.GetSettingValue("hyphenate") is true;
		ForceBoldText = vm.GetSettingValue("forceboldtext") is true;
		string font = vm.GetSettingValue("fontname") is BookStyleOr<string> f && !f.useBookValue ? f.otherwiseValue : "";
		int size = vm.GetSettingValue("fontsize") is int s ? s : 18;
		fontsCssHasChanged = font != FredaFontName || size != FredaFontSize;
		FredaFontName = font;
		FredaFontSize = size;
		Pagepaddingbottom = (vm.GetSettingValue("pagepaddingbottom") is int pb ? pb : 16) * FredaView.Instance.MainDisplayDensity;
		PageNumberStyle = vm.GetSettingValue("pagenumberstyle") is PageNumberStyle pns ? pns : PageNumberStyle.ChapterAndPage;
		NumColumns = vm.GetSettingValue(SkiaSharpScreenWidth > SkiaSharpScreenHeight ? "textcolumnslandscape" : "textcolumnsportrait") is int nc ? nc : 1;
		FredaView.Instance.BookForegroundBrush = FgColour;
		FredaView.Instance.BookBackgroundBrush = BgColour;
		FredaView.Instance.BookMidBrush = MidColour;
	}

	/// <summary>
	/// The key settings: the built-in keys (page up/down and the arrows turn pages, G goes to, T shows
	/// the contents), then "keysettings" as "code:command,shiftcommand,ctrlcommand;..." over them.
	/// </summary>
	void FetchControlSettings()
	{
		var vm = MainViewModel.Instance;
		SpaceKeyChangesPage = vm.GetSettingValue("spacekeychangespage") is true;
		_AccessibleMenu = vm.GetSettingValue("accessiblemenu") is true;
		KeyMappings = new Dictionary<int, Tuple<string, string, string>>
		{
			[33] = new("pagebackward", "", ""), [34] = new("pageforward", "", ""), [37] = new("pagebackward", "", ""), [38] = new("pagebackward", "", ""),
			[39] = new("pageforward", "", ""), [40] = new("pageforward", "", ""), [71] = new("goto", "", ""), [84] = new("contents", "", ""),
		};
		foreach (string mapping in (vm.GetSettingValue("keysettings") as string ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
		{
			string[] kv = mapping.Split(':', 2);
			string[] cmds = (kv.Length > 1 ? kv[1] : "").Split(',');
			if (int.TryParse(kv[0], out int code)) KeyMappings[code] = new(cmds[0], cmds.Length > 1 ? cmds[1] : "", cmds.Length > 2 ? cmds[2] : "");
		}
	}

	/// <summary>
	/// Takes the render size from the canvas (layout units times the display density). A change of
	/// either size (the paint handler may already have taken the new render size) re-lays the book out,
	/// and pagination follows it.
	/// </summary>
	void FetchScreenSizeSettingsFromSkiaSharpView()
	{
		if (canvasView.Width <= 0 || canvasView.Height <= 0) return;
		int w = (int)Math.Round(canvasView.Width * FredaView.Instance.MainDisplayDensity), h = (int)Math.Round(canvasView.Height * FredaView.Instance.MainDisplayDensity);
		bool changed = (int)canvasView.Width != XamlScreenWidth || (int)canvasView.Height != XamlScreenHeight || Math.Abs(w - SkiaSharpScreenWidth) > 2 || Math.Abs(h - SkiaSharpScreenHeight) > 2;
		XamlScreenWidth = (int)canvasView.Width;
		XamlScreenHeight = (int)canvasView.Height;
		SkiaSharpScreenWidth = w;
		SkiaSharpScreenHeight = h;
		BookLoader.SetScreenSize(w, h);
		if (changed)
		{
			ClearSelection();
			ThrottledReinitialise(true);
		}
	}

	/// <summary>Takes the display density from the device; a change re-lays the book out.</summary>
	void ThrottledSetDisplayDensity()
	{
		if (_SettingDisplayDensity) return;
		_SettingDisplayDensity = true;
		float density = (float)DeviceDisplay.Current.MainDisplayInfo.Density;
		if (density > 0 && density != FredaView.Instance.MainDisplayDensity)
		{
			FredaView.Instance.MainDisplayDensity = density;
			ThrottledReinitialise(true);
		}
		_SettingDisplayDensity = false;
	}

	/// <summary>Reinitialises a quarter of a second after the last of a run of calls (resizing sends many).</summary>
	void ThrottledReinitialise(bool blankScreen, WordRef? wr = null)
	{
		_ThrottledReinitialiseBlankScreen |= blankScreen;
		if (wr != null) _ThrottledReinitialiseWordRef = wr;
		_ThrottledReinitialiseTimer?.Dispose();
		_ThrottledReinitialiseTimer = new Timer(_ => ThrottledReinitialiseTimerHandler(this, EventArgs.Empty), null, 250, Timeout.Infinite);
	}

	// SELECTION *************************************************

	void ClearSelection()
	{
		SelectedWordStart = null;
		SelectedWordEnd = null;
		SelectionHandlesAndAffordancesNeedsDrawing = true;
		if (SelectionHandleStart != null) SelectionHandleStart.IsVisible = false;
		if (SelectionHandleEnd != null) SelectionHandleEnd.IsVisible = false;
		magnifier.IsVisible = false;
	}

	/// <summary>Shows the words selected from start to end's last word, and the page of the word shown when it is not on the page.</summary>
	void SelectWords(WordDetails? start, WordDetails? end, WordRef? shown = null)
	{
		if (end != null) end.endWordRef ??= end.wr;
		if (start?.wr == null || end?.endWordRef == null || start.wr.isInvalid || start.wr.isTBD || end.endWordRef.isInvalid || end.endWordRef.isTBD) return;
		SelectedWordStart = start;
		SelectedWordEnd = end;
		SelectionHandlesAndAffordancesNeedsDrawing = true;
		shown ??= end.endWordRef;
		if (!CurrentPageWordReferences.Any(r => r.Equals(shown))) GoTo(shown, false, false);
		SetPauseState(false, true);
	}

	/// <summary>The whole word that the word (or wordlet) is part of.</summary>
	WordDetails WordAt(WordRef wr)
	{
		var f = WordCache.GetCacheFile(BookId, wr.c);
		int w = wr.w;
		while (w > 0 && w < f.NumWordRows() && f.GetWordRow(w) is { isImage: false, noSpaceBefore: true } && !f.GetWordRow(w - 1).isImage) w--;
		return MainViewModel.Instance.GetDetailsForNextBookmarkableWord(new WordRef(wr.c, w), BookId);
	}

	/// <summary>The word before the word, in this chapter or one before; null at the start of the book.</summary>
	WordDetails? PreviousWord(WordRef wr)
	{
		for (int c = wr.c, w = wr.w - 1; c >= 0; c--, w = MainViewModel.Instance.NumWordsinChapter(BookId, c) - 1)
			for (; w >= 0; w--)
				if (WordAt(new WordRef(c, w)) is { } wd && wd.wr.c == c && wd.wr.w <= w && !wd.wr.isInvalid && !wd.wr.isTBD) return wd;
		return null;
	}

	/// <summary>
	/// Moves the selection (or widens it, when extend) by a word, paragraph or section, forward
	/// ("next...") or back; without a selection the first word of the page is selected.
	/// </summary>
	void MoveSelection(bool extend, string move)
	{
		var vm = MainViewModel.Instance;
		if (SelectedWordStart?.wr == null || SelectedWordEnd?.endWordRef == null)
		{
			var first = vm.GetDetailsForNextBookmarkableWord(CurrentRenderPosition, BookId);
			SelectWords(first, first);
			return;
		}
		bool forward = move.StartsWith("next");
		WordDetails from = null, to = null;
		WordRef edge = forward ? SelectedWordEnd.endWordRef : SelectedWordStart.wr;
		if (move.EndsWith("word"))
		{
			from = to = forward ? (vm.GetNextWord(BookId, edge) is { } n ? vm.GetDetailsForNextBookmarkableWord(n, BookId) : null) : PreviousWord(edge);
		}
		else if (move.EndsWith("paragraph"))
		{
			if (!(forward ? vm.GetNextParagraph(BookId, edge, ref from, ref to) : vm.GetPreviousParagraph(BookId, edge, ref from, ref to))) return;
		}
		else
		{
			// The section after (or before) the edge, up to the word before the next section or the chapter's end
			var starts = vm.GetChapterSections(edge.c)?.sections?.Select(x => x.sectionStart).Where(x => x.c == edge.c).OrderBy(x => x.w).ToList() ?? new List<WordRef>();
			int i = forward ? starts.FindIndex(x => x.w > edge.w) : starts.FindLastIndex(x => x.w < edge.w);
			if (i < 0) return;
			from = vm.GetDetailsForNextBookmarkableWord(starts[i], BookId);
			to = vm.GetWordDetails(new WordRef(edge.c, (i + 1 < starts.Count ? starts[i + 1].w : vm.NumWordsinChapter(BookId, edge.c)) - 1), BookId);
		}
		if (from == null || to == null) return;
		if (extend) SelectWords(forward ? SelectedWordStart : from, forward ? to : SelectedWordEnd, forward ? (to.endWordRef ?? to.wr) : from.wr);
		else SelectWords(from, to, from.wr);
	}

	/// <summary>The word nearest the point of the page (layout units), or null when no word is near.</summary>
	WordRef? WordRefAtPoint(Point p)
	{
		if (!XamlToSkiaCoordinates(p, out Point s, out _)) return null;
		int best = -1;
		double bestDistance = FredaFontSize * FredaView.Instance.MainDisplayDensity;
		for (int i = 0; i < Math.Min(CurrentPageWordLocations.Count, CurrentPageWordReferences.Count); i++)
		{
			var r = CurrentPageWordLocations[i];
			double d = Math.Max(0, Math.Max(r.Left - s.X, s.X - r.Right)) + Math.Max(0, Math.Max(r.Top - s.Y, s.Y - r.Bottom));
			if (d < bestDistance) (best, bestDistance) = (i, d);
		}
		return best >= 0 ? CurrentPageWordReferences[best] : null;
	}

	static bool InSelection(WordRef wr) => SelectedWordStart?.wr != null && SelectedWordEnd?.endWordRef != null
		&& (wr.c > SelectedWordStart.wr.c || (wr.c == SelectedWordStart.wr.c && wr.w >= SelectedWordStart.wr.w))
		&& (wr.c < SelectedWordEnd.endWordRef.c || (wr.c == SelectedWordEnd.endWordRef.c && wr.w <= SelectedWordEnd.endWordRef.w));

	/// <summary>Shades the selected words of the page; gives the top left of the first and the bottom right of the last (render pixels).</summary>
	Tuple<Point?, Point?> DrawSelectionOverlay(SKCanvas canvas, List<WordDetails> images, List<SKRect> locations, List<WordRef> references, SKColor colour)
	{
		Point? first = null, last = null;
		using var paint = new SKPaint { Color = colour };
		for (int i = 0; i < Math.Min(locations.Count, references.Count); i++)
		{
			if (!InSelection(references[i])) continue;
			canvas.DrawRect(locations[i], paint);
			first ??= new Point(locations[i].Left, locations[i].Top);
			last = new Point(locations[i].Right, locations[i].Bottom);
		}
		return new Tuple<Point?, Point?>(first, last);
	}

	/// <summary>
	/// Puts the start handle above the left of the first selected word and the end handle below the right
	/// of the last (render pixels in); a handle whose word is not shown is hidden, and one being dragged stays.
	/// </summary>
	void SetSelectionHandlePositionsAndVisibility(Tuple<Point?, Point?>? current, Tuple<Point?, Point?>? next)
	{
		SelectionHandlesAndAffordancesNeedsDrawing = false;
		double size = FredaView.Instance.LayoutUnit / 2, d = FredaView.Instance.MainDisplayDensity;
		if (SelectionHandleStart?.Parent != lyPage)
		{
			SelectionHandleStart = NewSelectionHandle(true, size);
			SelectionHandleEnd = NewSelectionHandle(false, size);
		}
		Point? first = current?.Item1 ?? next?.Item1, last = current?.Item2 ?? next?.Item2;
		foreach (var (handle, at, offset) in new[] { (SelectionHandleStart, first, -size), (SelectionHandleEnd, last, 0.0) })
		{
			if (handle == _DraggedHandle) continue;
			handle.IsVisible = at != null;
			if (at is Point p) (handle.TranslationX, handle.TranslationY) = (p.X / d + offset, p.Y / d + offset);
		}
	}

	static Grid? _DraggedHandle;

	/// <summary>A selection handle: dragged, it moves its end of the selection to the word under its inner corner, the magnifier showing that place.</summary>
	Grid NewSelectionHandle(bool isStart, double size)
	{
		var handle = new Grid { WidthRequest = size, HeightRequest = size, IsVisible = false, BackgroundColor = MidColour, AutomationId = isStart ? "SelectionHandleStart" : "SelectionHandleEnd" };
		var pan = new PanGestureRecognizer();
		double x0 = 0, y0 = 0;
		pan.PanUpdated += (o, e) =>
		{
			if (e.StatusType == GestureStatus.Started) { (x0, y0, _DraggedHandle) = (handle.TranslationX, handle.TranslationY, handle); return; }
			if (e.StatusType != GestureStatus.Running)
			{
				(_DraggedHandle, magnifier.IsVisible) = (null, false);
				SetPauseState(false, true);
				return;
			}
			(handle.TranslationX, handle.TranslationY) = (x0 + e.TotalX, y0 + e.TotalY);
			var at = new Point(handle.TranslationX + (isStart ? size : 0), handle.TranslationY + (isStart ? size : 0));
			(magnifier.TranslationX, magnifier.TranslationY, magnifier.IsVisible) = (at.X - 5 * FredaFontSize, at.Y - 5 * FredaFontSize, true);
			((SKCanvasView)magnifier.Children[0]).InvalidateSurface();
			if (WordRefAtPoint(at) is not { } wr || SelectedWordStart?.wr == null || SelectedWordEnd?.endWordRef == null) return;
			var wd = WordAt(wr);
			if (isStart && wd.wr.c <= SelectedWordEnd.endWordRef.c && (wd.wr.c < SelectedWordEnd.endWordRef.c || wd.wr.w <= SelectedWordEnd.endWordRef.w)) SelectedWordStart = wd;
			else if (!isStart && wd.endWordRef.c >= SelectedWordStart.wr.c && (wd.endWordRef.c > SelectedWordStart.wr.c || wd.endWordRef.w >= SelectedWordStart.wr.w)) SelectedWordEnd = wd;
			SetPauseState(false, true);
		};
		handle.GestureRecognizers.Add(pan);
		lyPage.Children.Add(handle);
		return handle;
	}

	void RefreshSelectionHandlesAndAffordances(bool force) => SelectionHandlesAndAffordancesNeedsDrawing = true;

	bool XamlToSkiaCoordinates(Point xaml, out Point skia, out RenderTarget rt)
	{
		float d = FredaView.Instance.MainDisplayDensity;
		skia = new Point(xaml.X * d, xaml.Y * d);
		bool inside = skia.X >= 0 && skia.Y >= 0 && skia.X < SkiaSharpScreenWidth && skia.Y < SkiaSharpScreenHeight;
		rt = inside ? RenderTarget.CurrentPage : RenderTarget.Unavailable;
		return inside;
	}

	void EnsureWordCachesLoaded(WordRef wr)
	{
		if (FredaModel.Book != null && wr.c >= 0 && wr.c < FredaModel.Book.chapters.Count) WordCache.GetCacheFile(BookId, wr.c);
	}

	// RIBBONS ***************************************************

	void RefreshInfoRibbon()
	{
		navigationLabel.Text = NumPagesInBook > 0 ? $"{PageNumberCurrent} / {NumPagesInBook}" : $"{CurrentRenderPosition.c + 1} / {MainViewModel.Instance.NumChaptersInBook()}";
	}

	void RefreshNavigationRibbon(bool force, WordRef? position)
	{
		var buttons = navigationRibbon.menuLayout.Children;
		((VisualElement)buttons[0]).IsEnabled = CanPageBackward();
		((VisualElement)buttons[3]).IsEnabled = CanPageForward();
	}

	public void SetRibbonLayoutForSavedState(bool animate)
	{
		string state = navigationRibbon.GetSavedState();
		navigationRibbon.layout.IsVisible = state != "closed";
		navigationRibbon.menuLayout.IsVisible = state == "open";
		RepositionRibbon(navigationRibbon, navigationRibbon.GetSavedPosition(), "bottom");
		if (autoReadRibbon == null) return;
		state = autoReadRibbon.GetSavedState();
		autoReadRibbon.layout.IsVisible = AutoReader != null && state != "closed";
		autoReadRibbon.menuLayout.IsVisible = state == "open";
		RepositionRibbon(autoReadRibbon, "floating", "top");
	}

	public void RepositionRibbon(Ribbon ribbon, string where, string edge)
	{
		ribbon.SavePosition(where);
		AbsoluteLayout.SetLayoutBounds(ribbon.layout, new Rect(0, edge == "top" ? 0 : 1, 1, ribbon.layout.HeightRequest));
		AbsoluteLayout.SetLayoutFlags(ribbon.layout, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.XProportional | Microsoft.Maui.Layouts.AbsoluteLayoutFlags.YProportional | Microsoft.Maui.Layouts.AbsoluteLayoutFlags.WidthProportional);
	}

	void OpenAllFloatingRibbons(bool animate)
	{
		navigationRibbon.SaveState("open");
		RefreshInfoRibbon();
		RefreshNavigationRibbon(false, null);
		SetRibbonLayoutForSavedState(animate);
	}

	/// <summary>Closes the ribbons that float over the page (those the tools item of the text actions menu opened).</summary>
	void CloseAllFloatingRibbons(bool animate)
	{
		if (navigationRibbon.GetSavedPosition() != "floating") return;
		navigationRibbon.SaveState("closed");
		SetRibbonLayoutForSavedState(animate);
	}

	// INPUT *****************************************************

	/// <summary>Where the finger went down last: where a swipe started.</summary>
	Point PointerDownPosition;

	void gdCanvasAnimatedControl_PointerDown(object? sender, FredaPointEventArgs e) => PointerDownPosition = e.position;

	void gdCanvasAnimatedControl_PointerUp(object? sender, FredaPointEventArgs e) { }

	void gdCanvasAnimatedControl_PanStarted(object? sender, FredaPanningEventArgs e) { }

	void gdCanvasAnimatedControl_Panning(object? sender, FredaPanningEventArgs e) { }

	void gdCanvasAnimatedControl_PanCancelled(object? sender, FredaPanningEventArgs e) { }

	/// <summary>
	/// A swipe at least touchsensitivity 25ths of the width long does the swipeaction setting: along its longer
	/// side it turns the page (right to left or bottom to top goes forward), either way or only the one the setting
	/// names; Select selects the words from where it started to where it ended.
	/// </summary>
	void gdCanvasAnimatedControl_PanCompleted(object? sender, FredaPanningEventArgs e)
	{
		string action = MainViewModel.Instance.GetSettingValue("swipeaction") as string ?? "";
		bool sideways = Math.Abs(e.deltaX) >= Math.Abs(e.deltaY);
		double delta = sideways ? e.deltaX : e.deltaY;
		if (Math.Abs(delta) < (MainViewModel.Instance.GetSettingValue("touchsensitivity") as int? ?? 5) * Width / 25) return;
		if (action == "Select" && WordRefAtPoint(PointerDownPosition) is { } from && WordRefAtPoint(PointerDownPosition.Offset(e.deltaX, e.deltaY)) is { } to)
		{
			bool backwards = Before(to, from);
			SelectWords(WordAt(backwards ? to : from), WordAt(backwards ? from : to));
		}
		else if (action == "ChangePage" || action == (sideways ? "ChangePageLeftRightOnly" : "ChangePageUpDownOnly"))
			ObeyCommandText(delta < 0 ? "pageforward" : "pagebackward", null);
	}

	/// <summary>
	/// A tap closes the text actions menu when it is open, opens the media viewer on an audio or video
	/// item, does the taplinkaction setting on a link, else does the action set for where it falls: the
	/// page is three by three, corners, the centres of the edges and the middle.
	/// </summary>
	void gdCanvasAnimatedControl_PrimaryAction(object? sender, FredaPointEventArgs e)
	{
		if (ActionsMenu != null) { ActionsMenu.Dismiss(); return; }
		if (ShowMediaViewerForPoint(e.position) || TapLink(e.position)) return;
		int col = Math.Clamp((int)(3 * e.position.X / Math.Max(1, gdCanvasAnimatedControl.Width)), 0, 2);
		int row = Math.Clamp((int)(3 * e.position.Y / Math.Max(1, gdCanvasAnimatedControl.Height)), 0, 2);
		string[,] zones = { { "tapcornertopleftaction", "tapcentretopaction", "tapcornertoprightaction" }, { "tapcentreleftaction", "tapmiddleaction", "tapcentrerightaction" }, { "tapcornerbottomleftaction", "tapcentrebottomaction", "tapcornerbottomrightaction" } };
		string action = MainViewModel.Instance.GetSettingValue(zones[row, col]) as string ?? "";
		ObeyCommandText(action == "Settings" ? "menu" : action, e.position);
	}

	/// <summary>
	/// A tap on a link of the page: Follow follows it, Ask first shows its target with follow and cancel; false
	/// when the point is on no link, or the setting is Ignored, which leaves the tap to its zone.
	/// </summary>
	bool TapLink(Point p)
	{
		string action = MainViewModel.Instance.GetSettingValue("taplinkaction") as string ?? "";
		if (action == "Ignored" || !XamlToSkiaCoordinates(p, out Point s, out _)) return false;
		var link = CurrentPageHrefs.FirstOrDefault(h => s.X >= h.x1 && s.X <= h.x2 && s.Y >= h.y1 && s.Y <= h.y2);
		if (link == null) return false;
		if (action == "Ask") FredaView.ShowButtonsPopup(link.associatedLabel, p, Array.Empty<Microsoft.Maui.Controls.View>(), ("follow", () => FollowLink(link.associatedLabel)), ("cancel", () => { }));
		else FollowLink(link.associatedLabel);
		return true;
	}

	/// <summary>Opens a web address in the browser and a mail address with the launcher; a place in the book is gone to as a contents entry is.</summary>
	void FollowLink(string href)
	{
		if (href.StartsWith("http://") || href.StartsWith("https://")) Browser.Default.OpenAsync(new Uri(href), BrowserLaunchMode.SystemPreferred);
		else if (href.StartsWith("mailto:")) Launcher.Default.OpenAsync(new Uri(href));
		else GoToTocEntry(new TocEntry { href = href });
	}

	/// <summary>A hold (or secondary click) on a word outside the selection selects it; the text actions menu opens.</summary>
	void gdCanvasAnimatedControl_SecondaryAction(object? sender, FredaPointEventArgs e)
	{
		if (WordRefAtPoint(e.position) is { } wr && !InSelection(wr))
		{
			var wd = WordAt(wr);
			SelectWords(wd, wd);
		}
		ShowTextActionsMenu(e.position, true);
	}

	void lyPage_ChildRemoved(object? sender, ElementEventArgs e)
	{
		if (ActionsMenu != null && e.Element == ActionsMenu.layout) ActionsMenu = null;
	}

	/// <summary>The site of the dictionary setting, e.g. "www.dictionary.com".</summary>
	string GetDictionaryLabel() => Uri.TryCreate((MainViewModel.Instance.GetSettingValue("dictionarysettings") as string ?? "").Replace("{0}", "word"), UriKind.Absolute, out Uri? u) ? u.Host : "";
}

/// <summary>The object the reader's render lock is taken on.</summary>
public class BookLock
{
}
