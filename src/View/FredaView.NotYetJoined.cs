namespace Freda_Maui.View;

// Not yet joined: FredaView.cs (the licence popups) needs the popup host, Ribbon.cs and the reader page,
// which later issues join. Until then this placeholder answers for it; it goes when FredaView.cs joins.
public partial class FredaView
{
	internal static void ShowLicenceManagementPopup(object? showAt = null)
	{
		App.LogMessage("INFO: FredaView.ShowLicenceManagementPopup: the licence popups are not joined yet");
	}
}
