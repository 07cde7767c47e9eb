/*
 * Drives the licence flows through the app's own buttons and commands and checks that premium
 * features stay locked whichever path is taken. Each test opens a popup by tapping or by a
 * command, waits until a popup on top shows an expected localized text, presses buttons by their
 * text, and finally closes all popups so the next test starts with none. The app and its view
 * model are shared across tests, so a test that changes the stored purchase state, the installer
 * package name or the unlock resets it in a finally block or a using scope. OpenManagementPopup
 * returns to the root page first, because the banner button is looked up on the start page.
 */
using Freda_Maui.Model;
using Freda_Maui.Stubs.Host;
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Tests;

/// <summary>
/// The licence: premium features stay locked at start and through every popup path, because the licence
/// server stand-in refuses and the store and PayPal stand-ins answer unpaid.
/// </summary>
public class LicenceTests
{
	/// <summary>
	/// Looks up the text for a key in the current language, so assertions match what the UI shows
	/// rather than fixed English.
	/// </summary>
	internal static string Text(string key) => FredaView.GetLocalizedString(key);

	/// <summary>
	/// Polls until a popup is on top and one of its labels contains the text; Contains rather than
	/// equality lets a message with added detail still match, and the null-safe compare skips
	/// labels without text.
	/// </summary>
	internal static void WaitForPopupWith(string text) =>
		TestApp.WaitFor(() => TestApp.OnUI(() => FredaView.GetTopPopup(null) != null && TestApp.InTopPopup<Label>().Any(l => l.Text?.Contains(text) == true)));

	/// <summary>
	/// Dismisses the top popup again and again in one UI action; the loop stops as soon as the top
	/// popup is absent or is not a FredaPopupBox, so popups of other kinds are left in place.
	/// </summary>
	internal static void CloseAllPopups() => TestApp.OnUI(() => { while (FredaView.GetTopPopup(null) is FredaPopupBox p) p.Dismiss(); });

	/// <summary>Taps the start page's banner button, which opens the licence management popup with the reason given.</summary>
	static void OpenManagementPopup(string reason = "PremiumFeature_NoSharedLicenceFound")
	{
		// Reading App makes sure the test application exists before any UI work is queued.
		_ = TestApp.App;
		// The banner is only found on the start page, so any pushed pages are popped first.
		TestApp.OnUI(() => Shell.Current.Navigation.PopToRootAsync());
		CloseAllPopups();
		// Raises the click of the single ImageButton inside the gdPremiumFeaturesLocked element;
		// Single throws if that element holds no image button or several.
		TestApp.OnUI(() => ((IButtonController)((IVisualTreeElement)StartPage.Static.FindByName("gdPremiumFeaturesLocked")).GetVisualTreeDescendants().OfType<ImageButton>().Single()).SendClicked());
		// The popup's message depends on the reason passed in: the default fits a device with no
		// licence, while a paid device shows PremiumFeature_ReasonPaidText instead.
		WaitForPopupWith(Text(reason));
	}

	/// <summary>Fills the address and consent of the top popup, then taps its button.</summary>
	static void SignInAndTap(string button, bool consent)
	{
		TestApp.OnUI(() =>
		{
			// Single fails if the popup has no entry or more than one; the address typed here is
			// checked later against LicenceManager.UserName.
			TestApp.InTopPopup<Entry>().Single().Text = "reader@mail.example";
			TestApp.InTopPopup<CheckBox>().Single().IsChecked = consent;
		});
		// The button is pressed only after both fields are set, so the popup acts on the filled
		// address and consent.
		TestApp.Press(button);
	}

	[Fact]
	public void StartStaysLockedEvenWithAPaidPurchaseStateStored()
	{
		_ = TestApp.App;
		// Stores Paid before the restart so that the start-up check begins from a paid state.
		StorageHelper.StoreObfuscatedSetting("PremiumFeaturesPurchaseState", (long)LicenceManager.LocalPurchaseState.Paid);
		var vm = TestApp.Restart();
		// The start-up check asks the store, which has no purchase: the stored payment counts as reversed.
		TestApp.WaitFor(() => LicenceManager.GetLocalPurchaseState() == LicenceManager.LocalPurchaseState.PaymentReversed
			&& LicenceManager.GetNetworkLicenceState() == LicenceManager.NetworkLicenceState.NotGranted);
		Assert.True(vm.PremiumFeaturesLocked);
		// Abandoning resets the stored state to NotPurchased and shows the purged confirmation,
		// yet the features stay locked.
		TestApp.OnUI(() => LicenceManager.AbandonPremiumFeaturesPurchaseAsync());
		WaitForPopupWith(Text("PremiumFeature_ConfirmPurged"));
		Assert.Equal(LicenceManager.LocalPurchaseState.NotPurchased, LicenceManager.GetLocalPurchaseState());
		Assert.True(vm.PremiumFeaturesLocked);
		CloseAllPopups();
	}

	[Fact]
	public void AnAcquiredPurchaseUnlocksForSevenDaysOnly()
	{
		_ = TestApp.App;
		// The acquisition date is kept as a day count from DateTime.MinValue, so seven days back
		// is today − 7 in the same units.
		int today = (int)DateTime.Now.Subtract(DateTime.MinValue).TotalDays;
		StorageHelper.StoreObfuscatedSetting("PremiumFeaturesPurchaseState", (long)LicenceManager.LocalPurchaseState.Acquired);
		// The test's own call has the store report the payment pending, acquired on the day stored.
		Stubs.Store.StoreBilling.Answer = Stubs.Store.StorePurchaseState.Pending;
		try
		{
			// Seven days back still unlocks and eight days back locks, so the seventh day is the
			// last one inside the window.
			foreach (var (daysAgo, locked) in new[] { (7, false), (8, true) })
			{
				// Writes the acquisition day, re-runs the check without a failure alert, and waits
				// until the lock matches the expected value.
				StorageHelper.StoreSetting("PremiumFeaturesAcquisitionDate", (today - daysAgo).ToString(), true);
				LicenceManager.CheckPremiumFeaturesLicence(showFailureAlert: false);
				TestApp.WaitFor(() => TestApp.VM.PremiumFeaturesLocked == locked);
			}
			// The state is still Acquired after the lock returns, so the relock comes from the
			// date alone and not from a changed state.
			Assert.Equal(LicenceManager.LocalPurchaseState.Acquired, LicenceManager.GetLocalPurchaseState());
		}
		finally
		{
			// Relocks the features for the tests that follow, whether or not the loop passed.
			TestApp.LockPremiumFeatures();
		}
	}

	[Fact]
	public void BannerOpensTheManagementPopupAndCheckIsRefused()
	{
		OpenManagementPopup();
		var buttons = TestApp.OnUI(() => TestApp.InTopPopup<Button>().Select(b => b.Text).ToList());
		Assert.Contains(Text("menutext_buy"), buttons);
		Assert.Contains(Text("menutext_check"), buttons);
		Assert.Contains(Text("menutext_sharing"), buttons);
		// Abandon is only offered once something has been purchased, and nothing has been here.
		Assert.DoesNotContain(Text("menutext_abandon"), buttons);
		// Check asks the licence server, and its refusal shows up as a popup text containing
		// "refused".
		TestApp.Press(Text("menutext_check"));
		WaitForPopupWith("refused");
		Assert.True(TestApp.VM.PremiumFeaturesLocked);
		CloseAllPopups();
	}

	[Fact]
	public void BuyWhenSideloadedMakesAnUnpaidPayPalOrderAndUnlocksNothing()
	{
		// Counts the orders first so the assertion below can require exactly one new order.
		int orders = DeviceHost.Purchases!.Orders.Count;
		OpenManagementPopup();
		TestApp.Press(Text("menutext_buy"));
		WaitForPopupWith(Text("PremiumFeature_PurchaseSideloadedRequestSignIn"));
		SignInAndTap(Text("menutext_buy"), consent: true);
		WaitForPopupWith(Text("PremiumFeature_ConfirmPurchaseSideloaded"));
		Assert.Equal(orders + 1, DeviceHost.Purchases!.Orders.Count);
		// The shared address list is read under its own lock; the checkout address is the PayPal
		// URL followed by /checkoutnow.
		lock (DeviceHost.OpenedAddresses) Assert.Contains(DeviceHost.OpenedAddresses, a => a.StartsWith(DeviceHost.Purchases!.PayPalUrl + "/checkoutnow"));
		Assert.True(TestApp.VM.PremiumFeaturesLocked);
		CloseAllPopups();
	}

	[Fact]
	public void BuyWhenInstalledFromTheStoreGoesToTheStoreWhichAnswersUnpaid()
	{
		int orders = DeviceHost.Purchases!.Orders.Count;
		// With this installer package name the buy path goes to the store instead of making a
		// PayPal order; the finally block clears it so later tests see a sideloaded install again.
		Android.Content.PM.PackageManager.InstallerPackageName = "com.android.vending";
		try
		{
			OpenManagementPopup();
			TestApp.Press(Text("menutext_buy"));
			WaitForPopupWith(Text("PremiumFeature_NotLicencedLocally"));
		}
		finally
		{
			Android.Content.PM.PackageManager.InstallerPackageName = null;
		}
		// An unchanged order count shows that no PayPal order was made.
		Assert.Equal(orders, DeviceHost.Purchases!.Orders.Count);
		Assert.True(TestApp.VM.PremiumFeaturesLocked);
		CloseAllPopups();
	}

	[Fact]
	public void SharingNeedsConsentThenTheLicenceServerRefuses()
	{
		OpenManagementPopup();
		TestApp.Press(Text("menutext_sharing"));
		WaitForPopupWith(Text("PremiumFeature_NotLicencedLocally"));
		// Without consent the sharing request stops at a consent prompt, but the address has
		// already been saved as the user name.
		SignInAndTap(Text("menutext_sharing"), consent: false);
		WaitForPopupWith(Text("PremiumFeature_RequestConsent"));
		Assert.Equal("reader@mail.example", LicenceManager.UserName);

		// A paid device asks the licence server to share its licence, which it refuses.
		using (TestApp.PremiumFeaturesUnlocked())
		{
			// While unlocked the banner gives the paid reason, and sharing offers to share this
			// device's licence; disposing the scope locks the features again.
			OpenManagementPopup("PremiumFeature_ReasonPaidText");
			TestApp.Press(Text("menutext_sharing"));
			WaitForPopupWith(Text("PremiumFeature_LicencedLocally"));
			SignInAndTap(Text("menutext_sharing"), consent: true);
			WaitForPopupWith("refused sharelicence");
			// The consent is recorded even though the server refused to share.
			Assert.True(LicenceManager.LicenceSharingConsented);
		}
		Assert.True(TestApp.VM.PremiumFeaturesLocked);
		CloseAllPopups();
	}

	[Fact]
	public void APremiumReaderCommandShowsTheNagWhichLeadsToTheLicencePopup()
	{
		var page = TestApp.Open();
		CloseAllPopups();
		// Search is a premium command, so while locked it shows a nag popup whose licence button
		// leads to the management popup.
		TestApp.OnUI(() => page.ObeyCommandText("search", null));
		WaitForPopupWith(Text("PremiumFeature_SearchMessage"));
		TestApp.Press(Text("menutext_licence"));
		WaitForPopupWith(Text("PremiumFeature_NoSharedLicenceFound"));
		CloseAllPopups();
		// Returns to the start page so that later tests begin at the root.
		TestApp.OnUI(() => Shell.Current.Navigation.PopToRootAsync());
	}
}
