using Freda_Maui.Model;

namespace Freda_Maui.View;

public enum RibbonType { NAVIGATION, AUTOREAD }

/// <summary>
/// A bar of the reader page: its buttons (menuLayout) around a centre part (centreMenuLayout), shown
/// "open", "minimised" (centre only) or "closed", at a saved position ("floating" or "docked...").
/// State and position are kept in the app's settings per ribbon type.
/// </summary>
public class Ribbon
{
	public RibbonType type;
	public Grid layout;
	public HorizontalStackLayout menuLayout;
	public Microsoft.Maui.Controls.View centreMenuLayout;
	public RibbonCommand cmd;

	public Ribbon(RibbonType type, Microsoft.Maui.Controls.View centre)
	{
		this.type = type;
		cmd = new RibbonCommand(this);
		centreMenuLayout = centre;
		menuLayout = new HorizontalStackLayout { HorizontalOptions = LayoutOptions.End };
		layout = new Grid { HeightRequest = FredaView.Instance.LayoutUnit, Children = { centre, menuLayout } };
		layout.SetBinding(VisualElement.BackgroundColorProperty, new Binding("ViewInstance.BookBackgroundBrush"));
	}

	public string GetSavedState() => StorageHelper.GetSetting("Ribbon_" + type + "_State", "closed");
	public void SaveState(string state) => StorageHelper.StoreSetting("Ribbon_" + type + "_State", state, true);
	public string GetSavedPosition() => StorageHelper.GetSetting("Ribbon_" + type + "_Position", "floating");
	public void SavePosition(string position) => StorageHelper.StoreSetting("Ribbon_" + type + "_Position", position, true);
}
