using Freda_Maui.Model;
using System.Windows.Input;

namespace Freda_Maui.View;

public partial class FredaView
{
	/// <summary>FluentSystemIcons-Regular code points of the menu functions; "" for an unknown one.</summary>
	private static readonly Dictionary<string, string> _MenuGlyphs = new()
	{
		["previous"] = "\uf2a0", ["next"] = "\uf2b0", ["list"] = "\uf4a2", ["grid"] = "\uf3f3", ["speed"] = "\uf43e",
		["book"] = "\uf1c2", ["document"] = "\uf378", ["folder"] = "\uf418", ["highlight"] = "\uf429", ["bookmark"] = "\uf1d4",
		["note"] = "\uf5bb", ["search"] = "\uf690", ["copy"] = "\uf32c", ["read"] = "\uf1c5", ["tools"] = "\uf6aa",
		["close"] = "\uf36a", ["minimise"] = "\uf4ea", ["maximise"] = "\uf4da", ["hamburger"] = "\uf4a2", ["goto"] = "\uf3e8", ["contents"] = "\uf4a2",
		["play"] = "\uf610", ["pause"] = "\uf5f4", ["skipforward"] = "\uf6e6", ["skipbackward"] = "\uf6e2", ["stop"] = "\uf75e",
	};

	private int _DefaultHighlightColourNumber = 6, _DefaultBookmarkColourNumber = 4;

	/// <summary>The colour of a new highlight: the one last chosen.</summary>
	public int DefaultHighlightColourNumber { get => _DefaultHighlightColourNumber; set => SetProperty(ref _DefaultHighlightColourNumber, value); }

	/// <summary>The colour of a new bookmark: the one last chosen.</summary>
	public int DefaultBookmarkColourNumber { get => _DefaultBookmarkColourNumber; set => SetProperty(ref _DefaultBookmarkColourNumber, value); }

	public static string GetMenuGlyph(string function) => function != null && _MenuGlyphs.TryGetValue(function, out var g) ? g : "";

	/// <summary>The highlight and bookmark colour of the number (0..7, bits red 4, green 2, blue 1).</summary>
	public static Color ColourForColourNumber(int c)
	{
		var sk = Bookmark.SKColourForColourNumber(c);
		return Color.FromRgba(sk.Red, sk.Green, sk.Blue, sk.Alpha);
	}

	/// <summary>
	/// Shows content that may be longer than the page in a scrolling popup with a caption, a close
	/// button (closefn runs when it closes) and optional "more" and "folder" buttons.
	/// </summary>
	public static FredaPopupBox ShowScrollableContentPopup(object? showAt, Microsoft.Maui.Controls.View content, string title, object? deck = null, string closeText = "close", Action? closefn = null, string? moreText = null, Action? moreFn = null, string? folder = null, Action? folderfn = null)
	{
		FredaPopupBox pop = null;
		pop = new FredaPopupBox(true, title, closefn, Instance.UiForegroundBrush, Instance.UiSolidBackgroundBrush, Instance.UiForegroundBrush);
		var page = GetCurrentPage();
		double h = Math.Min(content.HeightRequest > 0 ? content.HeightRequest : Instance.LayoutUnit * 8, (page?.Height > 0 ? page.Height : 800) - 3 * Instance.LayoutUnit);
		var buttons = new HorizontalStackLayout { Spacing = Instance.LayoutMargin };
		if (moreText != null && moreFn != null) buttons.Children.Add(NewPopupButton(moreText, moreFn));
		if (folder != null && folderfn != null) buttons.Children.Add(NewPopupButton(folder, folderfn));
		buttons.Children.Add(NewPopupButton(closeText, () => pop.Dismiss()));
		var v = new VerticalStackLayout { WidthRequest = content.WidthRequest > 0 ? content.WidthRequest : Instance.LayoutUnit * 6, HeightRequest = h + Instance.LayoutUnit, Children = { new ScrollView { Content = content, HeightRequest = h }, buttons } };
		ShowPopup(pop.WithContent(v), showAt);
		return pop;
	}

	/// <summary>Writes the HTML into the app's data folder ("title.html") and says where.</summary>
	public static void ShowWriteHtmlToFilePopup(string html, string title)
	{
		string path = Path.Combine(App.AppDataFolder, title + ".html");
		File.WriteAllText(path, html);
		App.LogMessage("INFO: FredaView.ShowWriteHtmlToFilePopup: written to " + path);
		ShowScrollableContentPopup(null, new Label { Text = path, TextColor = Instance.UiForegroundBrush }, title);
	}
}

public partial class FredaView
{
	/// <summary>Clears the popup given as the parameter (an Entry's return key closes its popup).</summary>
	public ICommand DimissPopupOnReturnPressedCommand { get; } = new Command(o => { if (o is Microsoft.Maui.Controls.View v) ClearPopup(v); });

	public ImageSource MediaPlay => new FontImageSource { Glyph = "\u25B6", Color = UiForegroundBrush, Size = IconSize };
	public ImageSource MediaPause => new FontImageSource { Glyph = "\u23F8", Color = UiForegroundBrush, Size = IconSize };
	public ImageSource MediaStop => new FontImageSource { Glyph = "\u23F9", Color = UiForegroundBrush, Size = IconSize };

	/// <summary>Saves a copy of the book's media file into the app's data folder ("title.ext") and says where.</summary>
	public static void ShowSaveMediaFilePopup(string path, string title)
	{
		string target = Path.Combine(App.AppDataFolder, title + Path.GetExtension(path));
		File.Copy(path, target, true);
		App.LogMessage("INFO: FredaView.ShowSaveMediaFilePopup: saved to " + target);
		ShowScrollableContentPopup(null, new Label { Text = target, TextColor = Instance.UiForegroundBrush }, title);
	}
}

/// <summary>The two buttons at the foot of a popup (e.g. cancel and OK), left and right.</summary>
public class FredaDualChoicePopupButtons : Grid
{
	public Button LeftButton { get; } = new Button();
	public Button RightButton { get; } = new Button { IsVisible = false };

	public FredaDualChoicePopupButtons()
	{
		ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) };
		this.Add(LeftButton, 0, 0);
		this.Add(RightButton, 1, 0);
	}
}

static class DualChoicePopupButtonExtensions
{
	public static Button SetDefaultsForDualChoicePopup(this Button b, ContentPage? pg = null) => b.SetDefaultsForPage(pg, 2);
}
