using System;
using System.Diagnostics.CodeAnalysis;
using Freda_Maui.Model;
using Freda_Maui.ViewModel;
using Freda_Maui.Resources;
using Microsoft.Maui.Controls;

namespace Freda_Maui.View.Pages
{
	// There must be exactly ONE instance of this class at any time.

	public partial class StartPage : ContentPage
	{
		// There must be exactly ONE instance of this class at any time.
		public static StartPage Static;

		/// <summary>
		/// Pending scroll target, held until OnNavigatedTo runs and then cleared so it is applied
		/// only once.
		/// </summary>
		private static FredaPageNavigation.PageDetails _ScrollToOnceNavigated;

		public StartPage()
		{
			// A second instance is only logged, not rejected; Static then points at the newest
			// page.
			if (Static != null)
			{
				App.LogMessage("ERROR: StartPage ctor: a start page already exists");
			}
			Static = this;
			
			Loaded += (o, e) =>
			{
				// ApplyToStartPage will ensure a content view is created and scrolled into view
				FredaPageNavigation.ApplyToStartPage(this);
				// Raise (deferred) OnPageLoaded events
				FredaView.Instance.FredaOnPageLoaded(this);
			};
			
			// Binding waits for view and model initialisation because MainViewModel.Instance may
			// not exist yet when the page is built.
			FredaView.OnceViewAndModelInitialised(() =>
			{
				// Set the binding for controls (BECAUSE THIS IS THE ONLY INSTANCE OF StartPage ALLOWED)
				BindingContext = MainViewModel.Instance;

				// Register UPDATE events for places where BINDINGS WON'T WORK (and since there is only one instance of
				// this page it doesn't matter whether the handler is deregistered)
				MainViewModel.Instance.PropertyChanged += (sender, args) =>
				{
					if (args.PropertyName == nameof(MainViewModel.PremiumFeaturesLocked))
					{
						// The banner row appears or vanishes with this flag, so the scroll area
						// heights must be recomputed.
						lyPage_SizeChanged(lyPage, new EventArgs());
					}
				};
			});
			
			// Add a ContentPage lifecycle event for when this content page is unloaded
			this.Unloaded += (o, e) =>
			{
				FredaView.Instance.FredaOnPageUnloaded(this);


				// Rases (deferred) OnContentViewUnloaded events for all the unloaded content. 
				foreach (var cContent in hslContentViews.Children)
				{
					// Panels that are not IFredaContentView are logged and skipped so the
					// remaining panels still get their unloaded event.
					var oContent = cContent as IFredaContentView;
					if (oContent == null)
					{
						App.LogMessage("ERROR: StartPage.Unloaded handler: unexpected content in panorama!");
						continue;
					}
					FredaView.Instance.FredaOnContentViewUnloaded(oContent);
				}
			};

			InitializeComponent();
			FredaView.Instance.FredaInitializeComponent(this);
            // The page background follows FredaView's BackgroundImageSource one way;
            // SetBackgroundImage drives the change through FredaView.
            SetBinding(ContentPage.BackgroundImageSourceProperty, new Binding("BackgroundImageSource", source: FredaView.Instance, mode: BindingMode.OneWay));

			// A page can already have a size here; otherwise the first SizeChanged sets the image.
			if (Width > 0 && Height > 0)
            {
                SetBackgroundImage();
            }

            SizeChanged += (o, e) =>
			{
				// Set the image source when we get a size
				// Note this occurs on the main UI thread
				if (o is not ContentPage page)
				{
					return;
				}

				// Skips zero sizes, since the image is built for the current Width and Height.
				if (page.Width > 0 && page.Height > 0)
				{
					SetBackgroundImage();
				}
			};
		}

		public void SetBackgroundImage ()
		{
			// Make the background image
			string? url = FredaView.Instance.GetBackgroundImageFileName();

			Color uiTheme = MainViewModel.GetFredaUITheme();
			bool uiThemeIsDark = MainViewModel.GetFredaUIThemeIsDark();

			Color backColor;
            Color blueColor;
            Color redColor;
            Color grayColor;
            Color totalBlue;
			            
			FredaView.GetViewSettingsForThemeColours(uiTheme, uiThemeIsDark, out backColor, out blueColor, out redColor, out grayColor, out totalBlue);
			// Treats the theme back colour as light only when all three channels exceed 0.5.
			bool brighter = backColor.Red > 0.5 && backColor.Green > 0.5 && backColor.Blue > 0.5;
			double alpha = blueColor.Alpha;
            // Light themes get a partial lighten ratio, e.g. alpha 0.25 gives 0.2 × 0.75 = 0.15;
            // dark themes use 1.
            double lightenBackgroundRatio = brighter ? 0.2 * (1 - alpha) : 1;

			FredaView.Instance.SetBackgroundImage(url, Width, Height, lightenBackgroundRatio, brighter);
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			FredaView.Instance.FredaOnPageAppearing(this);
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			FredaView.Instance.FredaOnPageDisappearing(this);
		}

		protected override void OnNavigatedTo(NavigatedToEventArgs args)
		{
			base.OnNavigatedTo(args);
			FredaView.Instance.FredaOnPageNavigatedTo(this);

			if (_ScrollToOnceNavigated != null)
			{
				// null the once locked-in field because calls to ScrollToContentView cause a call to backend NavigateToPage 
				var capture = _ScrollToOnceNavigated;
				// Cleared before scrolling because the scroll leads back into navigation, which
				// could otherwise repeat it.
				_ScrollToOnceNavigated = null;
				DispatcherHelper.RunAsyncOnUI(() => 
				{
					ScrollToContentView(capture.ContentViewType);
				});
			}
		}

		public static void SetScrollToOnceNavigated(FredaPageNavigation.PageDetails d)
		{
			_ScrollToOnceNavigated = d;
		}

		public AbsoluteLayout baseLayout => lyPage;
		public HorizontalStackLayout contentPanorama => hslContentViews;

		private void lyPage_SizeChanged(object? sender, EventArgs e)
		{
			// Prevent getting called while the page is unloaded,
			// because we can be called when we are unloaded.
			// To detect this we can test .Height is not 0.

			if (lyPage.Height > 0.0 &&
				lyPage.Width > 0.0)
			{
				gdPage.WidthRequest = lyPage.Width;
				gdPage.HeightRequest = lyPage.Height;
                svContentViews.WidthRequest = lyPage.Width;
                // With the banner shown, its height is taken off so the strip does not run under
                // it, e.g. page 800 and banner 60 leaves 740.
                svContentViews.HeightRequest = lyPage.Height - (MainViewModel.Instance.PremiumFeaturesLocked ? FredaView.Instance.BannerHeight : 0);
                gdContentViews.HeightRequest = lyPage.Height - (MainViewModel.Instance.PremiumFeaturesLocked ? FredaView.Instance.BannerHeight : 0);
                hslContentViews.HeightRequest = lyPage.Height - (MainViewModel.Instance.PremiumFeaturesLocked ? FredaView.Instance.BannerHeight : 0);
                // A single panel is stretched to the full page width; with several panels, each
                // keeps its own width.
                if (hslContentViews.Children.Count == 1)
                {
                    if (hslContentViews.Children[0] is ContentView contentView)
                    {
                        // refresh total/+nav width
                        contentView.WidthRequest = lyPage.Width;
                    }
                }
			}
		}

		/// <summary>
		/// Needs Static to be set; a type with no panel gives no scroll.
		/// </summary>
		public static void ScrollToContentView(Type contentViewType)
		{
			var curHorzOffset = 0.0;
			foreach (var cContentView in Static.hslContentViews.Children)
			{
				if (cContentView is ContentView)
				{
					var oContentView = (ContentView)cContentView;
					if (oContentView.GetType() == contentViewType)
					{
						// xScrollToAsync is a 'request'
						Static.svContentViews.ScrollToAsync(curHorzOffset, 0, true);
						return;
					}
					// The offset adds up the widths of the earlier panels and the stack spacing
					// after each.
					curHorzOffset += oContentView.Width + Static.hslContentViews.Spacing;
				}
			}
		}

		// PREMIUM FEATURES *****************************************
		
		private void PremiumFeaturesButton_Clicked(object sender, EventArgs e)
		{
			FredaView.ShowLicenceManagementPopup(sender);
		}
	}
}
