using Freda_Maui.Stubs.Store;
using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// The premium features licence. The purchase state of this device is kept in an obfuscated setting
/// and follows what the app store reports; a licence bought elsewhere (PayPal) or shared from another
/// device is granted by the licence server. Premium features are unlocked only while the store reports
/// the purchase paid (or acquired, for seven days) or the licence server grants a licence.
/// </summary>
public static class LicenceManager
{
	public enum LocalPurchaseState { NotPurchased, Acquired, Paid, Grandfathered, PaymentReversed }

	public enum NetworkLicenceState { Unknown, Granted, NotGranted }

	private const string PurchaseStateSetting = "PremiumFeaturesPurchaseState";
	private const string AcquisitionDateSetting = "PremiumFeaturesAcquisitionDate";
	private const string ProductId = "premiumfeatures";

	private static NetworkLicenceState _NetworkLicenceState = NetworkLicenceState.Unknown;

	/// <summary>The e-mail address the licence is kept under on the licence server.</summary>
	public static string UserName
	{
		get => StorageHelper.GetSetting("LicenceUserName", "");
		set => StorageHelper.StoreSetting("LicenceUserName", value ?? "", true);
	}

	/// <summary>Whether the user agreed that the licence server keeps the licence under their address.</summary>
	public static bool LicenceSharingConsented => StorageHelper.GetSettingBoolean("LicenceSharingConsented", false);

	public static void SetLicenceSharingConsented(bool consented)
	{
		StorageHelper.StoreSetting("LicenceSharingConsented", consented.ToString(), true);
	}

	private static string LicenceServerUrl => StorageHelper.GetSetting("LicenceServerUrl", "https://licensing.example");

	public static LocalPurchaseState GetLocalPurchaseState()
	{
		long state = StorageHelper.GetObfuscatedSetting(PurchaseStateSetting, (long)LocalPurchaseState.NotPurchased);
		return Enum.IsDefined(typeof(LocalPurchaseState), (int)state) ? (LocalPurchaseState)state : LocalPurchaseState.NotPurchased;
	}

	public static NetworkLicenceState GetNetworkLicenceState() => _NetworkLicenceState;

	/// <summary>
	/// Asks the licence server: GET {LicenceServerUrl}/api/Licence?version=1&function=verb&argument=..&user=..&device=..
	/// The callback gets whether the server answered with success, and its answer (or the error).
	/// </summary>
	public static void QueryLicenceServer(string verb, string argument, string user, string device, Action<bool, string> callback)
	{
		_ = Task.Run(async () =>
		{
			var (ok, result) = await QueryLicenceServerAsync(verb, argument, user, device);
			callback(ok, result);
		});
	}

	private static async Task<(bool ok, string result)> QueryLicenceServerAsync(string verb, string argument, string user, string device)
	{
		try
		{
			using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
			string url = LicenceServerUrl + "/api/Licence?version=1&function=" + Uri.EscapeDataString(verb ?? "")
				+ "&argument=" + Uri.EscapeDataString(argument ?? "") + "&user=" + Uri.EscapeDataString(user ?? "")
				+ "&device=" + Uri.EscapeDataString(device ?? "");
			var response = await client.GetAsync(url);
			string text = await response.Content.ReadAsStringAsync();
			App.LogMessage($"INFO: LicenceManager.QueryLicenceServer: {verb}: {(int)response.StatusCode} {text}");
			return (response.IsSuccessStatusCode, text);
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: LicenceManager.QueryLicenceServer: " + verb + ": ", ex);
			return (false, ex.Message);
		}
	}

	/// <summary>
	/// Checks the licence (the store's purchase state, then the licence server) and locks or unlocks
	/// premium features by the result; when they stay locked and showFailureAlert, says why.
	/// </summary>
	public static Task CheckPremiumFeaturesLicence(bool showFailureAlert)
	{
		return Task.Run(async () =>
		{
			try
			{
				SetLocalPurchaseState(await StoreBilling.QueryPurchaseAsync(ProductId));
				var (ok, result) = await QueryLicenceServerAsync("checklicence", "", LicenceSharingConsented ? UserName : "", App.MyDeviceId);
				_NetworkLicenceState = ok && result.Trim() == "granted" ? NetworkLicenceState.Granted : NetworkLicenceState.NotGranted;
				bool locked = UpdatePremiumFeaturesLock();
				if (locked && showFailureAlert)
				{
					FredaView.ShowLicenceMessagePopup(FredaView.GetLocalizedString(ok ? "PremiumFeature_NoSharedLicenceFound" : "PremiumFeature_NetworkError") + (ok ? "" : "\n" + result));
				}
			}
			catch (Exception ex)
			{
				App.LogMessage("ERROR: LicenceManager.CheckPremiumFeaturesLicence: ", ex);
			}
		});
	}

	/// <summary>Buys premium features through the app store; the store's answer sets the purchase state.</summary>
	public static async Task AttemptPremiumFeaturesPurchaseAsync()
	{
		try
		{
			SetLocalPurchaseState(await StoreBilling.PurchaseAsync(ProductId));
			bool locked = UpdatePremiumFeaturesLock();
			FredaView.ShowLicenceMessagePopup(FredaView.GetLocalizedString(locked ? "PremiumFeature_NotLicencedLocally" : "PremiumFeature_LicencedLocally"));
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: LicenceManager.AttemptPremiumFeaturesPurchaseAsync: ", ex);
		}
	}

	/// <summary>Gives up a purchase whose payment was reversed: this device counts as never having bought.</summary>
	public static Task AbandonPremiumFeaturesPurchaseAsync()
	{
		StorageHelper.StoreObfuscatedSetting(PurchaseStateSetting, (long)LocalPurchaseState.NotPurchased);
		StorageHelper.RemoveSetting(AcquisitionDateSetting);
		UpdatePremiumFeaturesLock();
		FredaView.ShowLicenceMessagePopup(FredaView.GetLocalizedString("PremiumFeature_ConfirmPurged"));
		return Task.CompletedTask;
	}

	/// <summary>
	/// The purchase state from the store's answer: paid; acquired (payment pending) from the day first
	/// seen; none is a reversed payment where one was made, else not purchased.
	/// </summary>
	private static void SetLocalPurchaseState(StorePurchaseState answer)
	{
		var previous = GetLocalPurchaseState();
		var state = answer switch
		{
			StorePurchaseState.Purchased => LocalPurchaseState.Paid,
			StorePurchaseState.Pending => LocalPurchaseState.Acquired,
			_ => previous == LocalPurchaseState.Paid || previous == LocalPurchaseState.Acquired || previous == LocalPurchaseState.PaymentReversed
				? LocalPurchaseState.PaymentReversed : LocalPurchaseState.NotPurchased,
		};
		if (state == LocalPurchaseState.Acquired && previous != LocalPurchaseState.Acquired)
		{
			StorageHelper.StoreSetting(AcquisitionDateSetting, ((int)DateTime.Now.Subtract(DateTime.MinValue).TotalDays).ToString(), true);
		}
		StorageHelper.StoreObfuscatedSetting(PurchaseStateSetting, (long)state);
	}

	/// <summary>Sets MainViewModel.PremiumFeaturesLocked from the purchase and licence states; returns it.</summary>
	private static bool UpdatePremiumFeaturesLock()
	{
		int today = (int)DateTime.Now.Subtract(DateTime.MinValue).TotalDays;
		bool unlocked = GetLocalPurchaseState() switch
		{
			LocalPurchaseState.Paid => true,
			LocalPurchaseState.Acquired => today - StorageHelper.GetSettingInteger(AcquisitionDateSetting, 0) <= 7,
			_ => _NetworkLicenceState == NetworkLicenceState.Granted,
		};
		App.LogMessage("INFO: LicenceManager: premium features " + (unlocked ? "unlocked" : "locked"));
		DispatcherHelper.CheckBeginInvokeOnUI(() => MainViewModel.Instance.PremiumFeaturesLocked = !unlocked);
		return !unlocked;
	}
}
