/*
 * Checks that the shared test app, once back at its root page, shows the start page bound to
 * MainViewModel, with the book list in its panorama and the locked-premium banner visible at the
 * view's banner height.
 */
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Tests;

public class StartTests
{
	[Fact]
	public void AppStartsOnTheStartPageWithItsPanoramaAndTheLockedBanner()
	{
		var app = TestApp.App;
		// Other tests may have opened a book in the reader: back to the start page first.
		TestApp.OnUI(() => Shell.Current.Navigation.PopToRootAsync());
		TestApp.OnUI(() =>
		{
			var shell = Assert.IsType<AppShell>(app.Windows[0].Page);
			var start = Assert.IsType<StartPage>(shell.CurrentPage);
			Assert.IsType<MainViewModel>(start.BindingContext);
			Assert.Contains(start.contentPanorama.Children, c => c is BookListContentView);
			Assert.True(MainViewModel.Instance.PremiumFeaturesLocked);
			var banner = (Grid)start.FindByName("gdPremiumFeaturesLocked");
			Assert.True(banner.IsVisible);
			Assert.Equal(FredaView.Instance.BannerHeight, banner.HeightRequest);
			// A positive width shows the page has been laid out, not only created.
			Assert.True(start.Width > 0);
		});
	}
}
