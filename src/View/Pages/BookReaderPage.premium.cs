using Freda_Maui.ViewModel;

namespace Freda_Maui.View.Pages;

public partial class BookReaderPage
{
	/// <summary>The reader commands that are premium features, with the key of the message that says so.</summary>
	private static readonly Dictionary<string, string> _PremiumFeatureMessageKeys = new()
	{
		["bookmark"] = "PremiumFeature_BookmarkMessage", ["addbookmark"] = "PremiumFeature_BookmarkMessage", ["note"] = "PremiumFeature_BookmarkMessage", ["addannotation"] = "PremiumFeature_BookmarkMessage",
		["highlight"] = "PremiumFeature_HighlightMessage", ["search"] = "PremiumFeature_SearchMessage", ["find"] = "PremiumFeature_SearchMessage",
		["read"] = "PremiumFeature_AutoReadMessage", ["readaloud"] = "PremiumFeature_AutoReadMessage", ["autoscroll"] = "PremiumFeature_AutoReadMessage", ["speedread"] = "PremiumFeature_AutoReadMessage",
	};

	/// <summary>
	/// True when the command is a premium feature and premium features are locked: the nagging message
	/// then says so, and the command is not carried out.
	/// </summary>
	public static bool PremiumFeatureIsLocked(string command)
	{
		if (!MainViewModel.Instance.PremiumFeaturesLocked || !_PremiumFeatureMessageKeys.TryGetValue(command, out string? key))
		{
			return false;
		}
		ShowPremiumFeaturesNaggingMessage(FredaView.GetLocalizedString(key));
		return true;
	}

	/// <summary>Shows the feature's message and the nagging message, one at a time, with a way to the licence popup.</summary>
	internal static void ShowPremiumFeaturesNaggingMessage(string featureMessage)
	{
		if (_ShowPremiumFeaturesNaggingMessageIsRunning) return;
		_ShowPremiumFeaturesNaggingMessageIsRunning = true;
		FredaPopupBox? pop = null;
		var text = new Label { Text = featureMessage + "\n\n" + FredaView.GetLocalizedString("PremiumFeature_NaggingMessage"), TextColor = FredaView.Instance.UiForegroundBrush, LineBreakMode = LineBreakMode.WordWrap, HeightRequest = FredaView.Instance.LayoutUnit * 3 };
		pop = FredaView.ShowScrollableContentPopup(null, text, FredaView.GetLocalizedString("PremiumFeature_Caption"),
			closefn: () => _ShowPremiumFeaturesNaggingMessageIsRunning = false,
			moreText: "licence", moreFn: () => { pop?.Dismiss(); FredaView.ShowLicenceManagementPopup(); });
	}
}
