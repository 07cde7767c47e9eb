namespace Freda_Maui.View;

/// <summary>
/// An image button in the app's colours and sizes.
/// </summary>
public class FredaImageButton : ImageButton
{
	public FredaImageButton SetDefaultsForPage(ContentPage? pg = null)
	{
		BackgroundColor = FredaView.Instance.UiSolidBackgroundBrush;
		BorderColor = FredaView.Instance.UiForegroundBrush;
		if (Source is FontImageSource fis) fis.Color = FredaView.Instance.UiForegroundBrush;
		return this;
	}

	/// <summary>Dims the button while it is pressed or disabled.</summary>
	public FredaImageButton SetButtonOpacityEffects()
	{
		Opacity = IsEnabled ? 1.0 : 0.4;
		Pressed += (o, e) => Opacity = 0.6;
		Released += (o, e) => Opacity = 1.0;
		PropertyChanged += (o, e) =>
		{
			if (e.PropertyName == nameof(IsEnabled)) Opacity = IsEnabled ? 1.0 : 0.4;
		};
		return this;
	}

	public FredaImageButton SetDefaultsForSmallButton()
	{
		WidthRequest = FredaView.Instance.LayoutUnit * 0.75;
		HeightRequest = FredaView.Instance.LayoutUnit * 0.75;
		Padding = 4;
		return this;
	}
}
