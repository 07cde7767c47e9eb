using Freda_Maui.Model;

namespace Freda_Maui.View;

public partial class FredaView
{
	/// <summary>Tells the user the outcome of a licence action.</summary>
	public static void ShowLicenceMessagePopup(string text)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			ShowButtonsPopup(GetLocalizedString("PremiumFeature_Caption"), null, new[] { NewLicenceLabel(text) }, ("close", () => { }));
		});
	}

	private static Label NewLicenceLabel(string text) => new Label { Text = text, TextColor = Instance.UiForegroundBrush, LineBreakMode = LineBreakMode.WordWrap };

	/// <summary>The e-mail address entry and the consent box, with the texts asking for them.</summary>
	private static (Entry user, CheckBox consent, Microsoft.Maui.Controls.View[] views) NewSignInAndConsentViews(string signInKey, string consentKey)
	{
		var user = new Entry { Text = LicenceManager.UserName, Placeholder = "e-mail", TextColor = Instance.UiForegroundBrush };
		var consent = new CheckBox { IsChecked = LicenceManager.LicenceSharingConsented }.SetDefaultsForPage(null);
		return (user, consent, new Microsoft.Maui.Controls.View[] { NewLicenceLabel(GetLocalizedString(signInKey)), user, NewLicenceLabel(GetLocalizedString(consentKey)), consent });
	}

	/// <summary>Keeps the address and the consent given; says what is missing when either is.</summary>
	private static bool SignedInAndConsented(Entry user, CheckBox consent)
	{
		LicenceManager.UserName = user.Text?.Trim() ?? "";
		LicenceManager.SetLicenceSharingConsented(consent.IsChecked);
		if (string.IsNullOrEmpty(LicenceManager.UserName) || !consent.IsChecked)
		{
			ShowLicenceMessagePopup(GetLocalizedString(string.IsNullOrEmpty(LicenceManager.UserName) ? "PremiumFeature_RequestSignIn" : "PremiumFeature_RequestConsent"));
			return false;
		}
		return true;
	}

	/// <summary>
	/// Shares this device's licence through the licence server under the user's e-mail address, or,
	/// without a licence here, looks for one shared from another device; only with the user's consent.
	/// </summary>
	public static void ShowLicenceSharingPopup(object? showAt)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			bool licencedLocally = LicenceManager.GetLocalPurchaseState() is LicenceManager.LocalPurchaseState.Paid or LicenceManager.LocalPurchaseState.Grandfathered;
			var (user, consent, views) = NewSignInAndConsentViews("PremiumFeature_RequestSignIn", "PremiumFeature_RequestConsent");
			ShowButtonsPopup(GetMenuText("sharing"), showAt,
				views.Prepend(NewLicenceLabel(GetLocalizedString(licencedLocally ? "PremiumFeature_LicencedLocally" : "PremiumFeature_NotLicencedLocally"))),
				("sharing", () =>
				{
					if (!SignedInAndConsented(user, consent)) return;
					if (!licencedLocally)
					{
						LicenceManager.CheckPremiumFeaturesLicence(showFailureAlert: true);
						return;
					}
					LicenceManager.QueryLicenceServer("sharelicence", "", LicenceManager.UserName, App.MyDeviceId, (ok, result) =>
						ShowLicenceMessagePopup(!ok ? GetLocalizedString("PremiumFeature_NetworkError") + "\n" + result : GetLocalizedString(result.Trim() == "alreadyshared" ? "PremiumFeature_LicenceAlreadyShared" : "PremiumFeature_LicenceNowShared")));
				}),
				("cancel", () => { }));
		});
	}

	/// <summary>
	/// Buys premium features through PayPal, for an app not installed from the store: under the user's
	/// e-mail address and with their consent, an order is made and PayPal's page to approve it opens in
	/// the browser. The licence server grants the licence once the order is paid; Check finds it.
	/// </summary>
	public static Task ShowSideloadedLicencePurchasePopupAsync(object? showAt)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var (user, consent, views) = NewSignInAndConsentViews("PremiumFeature_PurchaseSideloadedRequestSignIn", "PremiumFeature_PurchaseSideloadedRequestConsent");
			ShowButtonsPopup(GetMenuText("buy"), showAt, views,
				("buy", () =>
				{
					if (!SignedInAndConsented(user, consent)) return;
					DispatcherHelper.RunAsyncOnUI(async () =>
					{
						string orderId = await PayPalConnector.CreateOrderAsync(LicenceManager.UserName, App.MyDeviceId, CancellationToken.None);
						App.LogMessage("INFO: FredaView.ShowSideloadedLicencePurchasePopupAsync: PayPal order " + (orderId ?? "not made"));
						ShowLicenceMessagePopup(GetLocalizedString(orderId != null ? "PremiumFeature_ConfirmPurchaseSideloaded" : "PremiumFeature_NetworkError"));
					});
				}),
				("cancel", () => { }));
		});
		return Task.CompletedTask;
	}
}
