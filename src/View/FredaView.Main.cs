using System.Collections.Concurrent;
using Freda_Maui.Model;
using Freda_Maui.Resources;
using Freda_Maui.ViewModel;
using SkiaSharp;

namespace Freda_Maui.View;

/// <summary>
/// The view side of the app: its sizes and colours (bound by path from pages), the page lifecycle
/// hooks, localized text and the background image.
/// </summary>
public partial class FredaView : Freda_Maui.Common.BindableBase
{
	public static FredaView Instance { get; set; }

	private static readonly ConcurrentQueue<Action> _OnceInitialisedActions = new();
	private static bool _ViewAndModelInitialised;
	private static ContentPage? _CurrentPage;

	public FredaView()
	{
		MainDisplayDensity = (float)DeviceDisplay.Current.MainDisplayInfo.Density;
		ApplyThemeColours(MainViewModel.GetFredaUITheme(), MainViewModel.GetFredaUIThemeIsDark());
	}

	// SIZES *****************************************************

	public double LayoutUnit { get; } = 48;
	public double LayoutMargin => LayoutUnit / 8;
	public double IconSize => LayoutUnit / 2;
	public double MenuButtonHeight => LayoutUnit;
	public double MenuButtonWidth => LayoutUnit * 0.75;
	public double BannerHeight => LayoutUnit * 1.5;
	public double DropDownMenuFontSize => LayoutUnit / 3;
	public GridLength ListViewLabelWidth => new GridLength(LayoutUnit * 3);
	public double RibbonAffordanceSize => LayoutUnit / 2;
	public float MainDisplayDensity { get; set; }

	// COLOURS ***************************************************

	private Color _UiForegroundBrush, _UiSolidBackgroundBrush, _UiMidBrush;
	private Color _BookForegroundBrush = Colors.Black, _BookBackgroundBrush = Colors.White, _BookMidBrush = Colors.Gray;

	public Color UiForegroundBrush { get => _UiForegroundBrush; set => SetProperty(ref _UiForegroundBrush, value); }
	public Color UiSolidBackgroundBrush { get => _UiSolidBackgroundBrush; set => SetProperty(ref _UiSolidBackgroundBrush, value); }
	public Color UiMidBrush { get => _UiMidBrush; set => SetProperty(ref _UiMidBrush, value); }
	public Color BookForegroundBrush { get => _BookForegroundBrush; set => SetProperty(ref _BookForegroundBrush, value); }
	public Color BookBackgroundBrush { get => _BookBackgroundBrush; set => SetProperty(ref _BookBackgroundBrush, value); }
	public Color BookMidBrush { get => _BookMidBrush; set => SetProperty(ref _BookMidBrush, value); }

	private ImageSource? _BackgroundImageSource;
	public ImageSource? BackgroundImageSource { get => _BackgroundImageSource; set => SetProperty(ref _BackgroundImageSource, value); }

	/// <summary>Sets the UI colours from the theme colour and whether the theme is dark.</summary>
	public void ApplyThemeColours(Color uiTheme, bool uiThemeIsDark)
	{
		GetViewSettingsForThemeColours(uiTheme, uiThemeIsDark, out Color back, out Color blue, out _, out Color gray, out _);
		UiSolidBackgroundBrush = back;
		UiForegroundBrush = uiThemeIsDark ? Colors.White : Colors.Black;
		UiMidBrush = gray;
	}

	/// <summary>
	/// Derives the view colours from the theme colour: a background close to white (light) or black
	/// (dark) tinted by the theme, the theme colour itself with some transparency, and matching red,
	/// grey and full-strength theme colours.
	/// </summary>
	public static void GetViewSettingsForThemeColours(Color uiTheme, bool uiThemeIsDark, out Color backColor, out Color blueColor, out Color redColor, out Color grayColor, out Color totalBlue)
	{
		float tint = 0.1f;
		backColor = uiThemeIsDark
			? new Color(uiTheme.Red * tint, uiTheme.Green * tint, uiTheme.Blue * tint)
			: new Color(1 - (1 - uiTheme.Red) * tint, 1 - (1 - uiTheme.Green) * tint, 1 - (1 - uiTheme.Blue) * tint);
		blueColor = uiTheme.WithAlpha(0.25f);
		redColor = new Color(0.8f, 0.1f, 0.1f, 0.25f);
		grayColor = uiThemeIsDark ? Color.FromRgb(0x80, 0x80, 0x80) : Color.FromRgb(0x60, 0x60, 0x60);
		totalBlue = uiTheme.WithAlpha(1f);
	}

	// BACKGROUND IMAGE ******************************************

	/// <summary>The app package file of the chosen background ("uibackground"), or null for none.</summary>
	public string? GetBackgroundImageFileName()
	{
		string? name = MainViewModel.Instance?.GetSettingValue("uibackground")?.ToString();
		if (string.IsNullOrEmpty(name) || name == "SourcesBackgroundNone")
		{
			return null;
		}
		return "background_" + name.ToLowerInvariant() + ".png";
	}

	/// <summary>
	/// Makes the page background from the image file scaled to fill the page, blended towards white
	/// (brighter) or black by lightenRatio. No file, or one that cannot be read, gives no background.
	/// </summary>
	public void SetBackgroundImage(string? url, double width, double height, double lightenRatio, bool brighter)
	{
		if (url == null || width <= 0 || height <= 0)
		{
			BackgroundImageSource = null;
			return;
		}
		try
		{
			using Stream s = FileSystem.OpenAppPackageFileAsync(url).GetAwaiter().GetResult();
			using SKBitmap bmp = SKBitmap.Decode(s);
			var info = new SKImageInfo((int)width, (int)height);
			using var surface = SKSurface.Create(info);
			surface.Canvas.DrawBitmap(bmp, new SKRect(0, 0, info.Width, info.Height));
			using var paint = new SKPaint { Color = (brighter ? SKColors.White : SKColors.Black).WithAlpha((byte)(255 * Math.Clamp(lightenRatio, 0, 1))) };
			surface.Canvas.DrawRect(new SKRect(0, 0, info.Width, info.Height), paint);
			string file = Path.Combine(App.TempFolder, $"background_{info.Width}x{info.Height}.png");
			using (var data = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100))
			using (var f = File.Create(file))
			{
				data.SaveTo(f);
			}
			BackgroundImageSource = ImageSource.FromFile(file);
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: FredaView.SetBackgroundImage: can't make the background from " + url, ex);
			BackgroundImageSource = null;
		}
	}

	// TEXT ******************************************************

	/// <summary>The text for the key in the user's language, or "" for an unknown key.</summary>
	public static string GetLocalizedString(string key, bool showHints = false)
	{
		try
		{
			return Localization.ResourceManager.GetString(key, Localization.Culture) ?? "";
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: FredaView.GetLocalizedString: " + key, ex);
			return "";
		}
	}

	// LIFECYCLE *************************************************

	/// <summary>
	/// Runs the action once both the view and MainViewModel are initialised: now, or when
	/// MainViewModel finishes.
	/// </summary>
	public static void OnceViewAndModelInitialised(Action action)
	{
		if (_ViewAndModelInitialised)
		{
			DispatcherHelper.CheckBeginInvokeOnUI(action);
		}
		else
		{
			_OnceInitialisedActions.Enqueue(action);
		}
	}

	/// <summary>Called on the UI thread when MainViewModel is initialised: runs the queued actions.</summary>
	public static void ViewAndModelInitialised()
	{
		_ViewAndModelInitialised = true;
		while (_OnceInitialisedActions.TryDequeue(out Action? action))
		{
			DispatcherHelper.CheckBeginInvokeOnUI(action);
		}
	}

	public static ContentPage? GetCurrentPage() => _CurrentPage ?? StartPage();

	private static ContentPage? StartPage() => Freda_Maui.View.Pages.StartPage.Static;

	public void FredaInitializeComponent(ContentPage page)
	{
		Shell.SetNavBarIsVisible(page, false);
		page.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(UiSolidBackgroundBrush), source: this));
	}

	public void FredaOnPageLoaded(ContentPage page)
	{
		_CurrentPage = page;
		App.LogMessage("DEBUG: FredaView: page loaded " + page.GetType().Name);
	}

	public void FredaOnPageUnloaded(ContentPage page)
	{
		if (_CurrentPage == page) _CurrentPage = null;
		App.LogMessage("DEBUG: FredaView: page unloaded " + page.GetType().Name);
	}

	public void FredaOnPageAppearing(ContentPage page)
	{
		_CurrentPage = page;
	}

	public void FredaOnPageDisappearing(ContentPage page)
	{
	}

	public void FredaOnPageNavigatedTo(ContentPage page)
	{
		_CurrentPage = page;
	}

	public void FredaOnContentViewLoaded(IFredaContentView cv, ContentPage page)
	{
		App.LogMessage("DEBUG: FredaView: content view loaded " + cv.GetType().Name + " on " + page.GetType().Name);
	}

	public void FredaOnContentViewUnloaded(IFredaContentView cv)
	{
		App.LogMessage("DEBUG: FredaView: content view unloaded " + cv.GetType().Name);
	}
}
