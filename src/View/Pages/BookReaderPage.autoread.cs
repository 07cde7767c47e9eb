using Freda_Maui.Model;
using Freda_Maui.ViewModel;

namespace Freda_Maui.View.Pages;

/// <summary>
/// The reading modes (read aloud, auto-scroll, speed read): the autoread ribbon at the top of the page
/// that their controller fills, and what the controllers ask of the page.
/// </summary>
public partial class BookReaderPage
{
	static readonly string[] ReadingModes = { "ReadAloud", "AutoScroll", "SpeedRead" };

	Ribbon? autoReadRibbon;

	/// <summary>Layout units a second that auto-scroll moves the page up by; 0 while it is not scrolling.</summary>
	static double AutoScrollSpeed;

	/// <summary>The reading modes to choose from; the choice becomes the readingmode setting and starts.</summary>
	void ShowReadingModePopup(Point p)
	{
		ShowChoicesPopup(p, FredaView.GetLocalizedString("BookReaderPage_ReadingModePopupText"), ReadingModes.Select(m => (FredaView.GetLocalizedString("Setting_Value_" + m), (Action)(() =>
		{
			MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("readingmode", m));
			StartReadingMode(m);
		}))));
	}

	/// <summary>Starts the reading mode (any case of ReadingModes) in the autoread ribbon, after stopping the one running.</summary>
	void StartReadingMode(string mode)
	{
		var bvm = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == BookId);
		if (bvm == null) return;
		AutoReader?.StopCommand?.Execute(null);
		if (autoReadRibbon == null)
		{
			autoReadRibbon = new Ribbon(RibbonType.AUTOREAD, new Grid());
			autoReadRibbon.layout.HeightRequest = 2 * FredaView.Instance.MenuButtonHeight;
			autoReadRibbon.layout.RowDefinitions = new RowDefinitionCollection(new RowDefinition(FredaView.Instance.MenuButtonHeight), new RowDefinition(FredaView.Instance.MenuButtonHeight));
			Grid.SetRow(autoReadRibbon.menuLayout, 1);
			autoReadRibbon.menuLayout.HorizontalOptions = LayoutOptions.Center;
			lyPage.Children.Add(autoReadRibbon.layout);
		}
		autoReadRibbon.centreMenuLayout.MinimumWidthRequest = Math.Max(4 * FredaView.Instance.LayoutUnit, Width - 2 * FredaView.Instance.LayoutMargin);
		autoReadRibbon.SaveState("open");
		AutoReader = mode.ToLowerInvariant() switch
		{
			"autoscroll" => new AutoScrollController(autoReadRibbon, bvm, this),
			"speedread" => new SpeedReadController(autoReadRibbon, bvm, this),
			_ => new ReadAloudController(autoReadRibbon, bvm, this),
		};
		SetRibbonLayoutForSavedState(false);
	}

	/// <summary>The first word of the selection (with the last wordlet of its word), or null with no selection.</summary>
	public WordDetails? AutoRead_GetSelectionFirstWord() =>
		SelectedWordStart?.wr == null || SelectedWordStart.wr.isInvalid || SelectedWordStart.wr.isTBD ? null : MainViewModel.Instance.GetDetailsForNextBookmarkableWord(SelectedWordStart.wr, BookId);

	public WordRef AutoRead_GetCurrentPage() => CurrentPage();

	public bool AutoRead_PageHasBeenClosed() => Static != this || !IsLoaded;

	internal static bool Before(WordRef a, WordRef b) => a.c < b.c || (a.c == b.c && a.w < b.w);

	/// <summary>Shows the page the word is on: the next page turns forward as set, any other is gone to.</summary>
	public void AutoRead_ChangePageIfNecessary(WordRef wr)
	{
		if (wr == null || wr.isInvalid || wr.isTBD || SkipToWordRefOnNextUpdate != null) return;
		WordRef next = NextPage();
		if (!Before(wr, CurrentRenderPosition) && (next.isInvalid || next.isTBD || Before(wr, next))) return;
		WordRef after = next.isInvalid || next.isTBD ? next : MainViewModel.Instance.NextPage(BookId, next);
		if (!Before(wr, CurrentRenderPosition) && (after.isInvalid || after.isTBD || Before(wr, after)))
		{
			ObeyPageMovementCommand(MovementForSetting(true));
			return;
		}
		// The page start is the start of the page before the next one (the word itself on the last page).
		WordRef pageAfter = MainViewModel.Instance.NextPage(BookId, wr);
		WordRef start = pageAfter.isInvalid || pageAfter.isTBD ? wr : MainViewModel.Instance.PreviousPage(BookId, pageAfter);
		GoTo(start.isInvalid || start.isTBD ? wr : start, false, false);
	}

	/// <summary>Scrolls the page up continuously at this many layout units a second, page after page; 0 stops where it is.</summary>
	public void AutoRead_SetScrollSpeed(double speed)
	{
		AutoScrollSpeed = Math.Max(0, speed);
		if (AutoScrollSpeed == 0)
		{
			if (_Ddot > 0 && CurrentDisplacement == DisplacementType.Scroll) _Ddot = 0;
			AnimationIsActive = _Ddot != 0;
			return;
		}
		if (_Ddot == 0 && !CanPageForward()) return;
		if (_Ddot == 0 || CurrentDisplacement == DisplacementType.Scroll)
		{
			CurrentDisplacement = DisplacementType.Scroll;
			_Ddot = AutoScrollSpeed / (FRAMESPERSECOND * Math.Max(1, XamlScreenHeight));
			AnimationIsActive = true;
			SetPauseState(false, true);
		}
	}

	/// <summary>Moves the scrolled page by this many layout units, onto the next or previous page when it goes past one.</summary>
	public void AutoRead_SetScrollDelta(double delta)
	{
		if (_Ddot < 0 || PageForwardOnNextUpdate || PageBackwardOnNextUpdate) return;
		double d = _D + delta / Math.Max(1, XamlScreenHeight);
		CurrentDisplacement = DisplacementType.Scroll;
		if (d >= 1 && CanPageForward()) { d -= 1; PageForwardOnNextUpdate = true; }
		else if (d < 0 && CanPageBackward()) { d += 1; PageBackwardOnNextUpdate = true; }
		_D = Math.Clamp(d, 0, 0.999);
		SetDisplacement();
		SetPauseState(false, true);
	}

	/// <summary>A key press stops the reading mode running (and goes no further); false when none is.</summary>
	bool InterruptReading()
	{
		if (AutoReader == null) return false;
		AutoReader.StopCommand?.Execute(null);
		return true;
	}
}
