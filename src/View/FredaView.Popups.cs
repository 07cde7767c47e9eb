/*
 * Lays popups over the current page's AbsoluteLayout and keeps them in _Popups, newest last, each
 * with the layout it went on and its close handler. ShowPopup places a view and records it,
 * ClearPopup takes it off that same layout and runs the handler, and GetTopPopup reads the newest
 * entry. Both ShowPopup and ClearPopup change the list on the UI thread. AffordanceImage turns a
 * pan gesture into step-by-step movement, and the two factory methods build a grip and a close
 * button sized by RibbonAffordanceSize.
 */
using Microsoft.Maui.Layouts;
using Freda_Maui.Model;
using Freda_Maui.ViewModel;

namespace Freda_Maui.View;

public class FredaPanningEventArgs : EventArgs
{
	public double deltaX, deltaY;

	public FredaPanningEventArgs(double deltaX, double deltaY)
	{
		this.deltaX = deltaX;
		this.deltaY = deltaY;
	}
}

/// <summary>A grip that raises Panning as it is dragged.</summary>
public class AffordanceImage : Image
{
	public event EventHandler<FredaPanningEventArgs>? Panning;

	public AffordanceImage()
	{
		var pan = new PanGestureRecognizer();
		double lastX = 0, lastY = 0;
		pan.PanUpdated += (o, e) =>
		{
			// TotalX and TotalY add up from the start of a drag, so the last totals are reset
			// here; otherwise the first step of a new drag would subtract the previous drag's
			// totals.
			if (e.StatusType == GestureStatus.Started) { lastX = 0; lastY = 0; }
			if (e.StatusType != GestureStatus.Running) return;
			// Raises the step since the last update, not the total: totals of 5 then 12 raise 5
			// then 7.
			Panning?.Invoke(this, new FredaPanningEventArgs(e.TotalX - lastX, e.TotalY - lastY));
			lastX = e.TotalX;
			lastY = e.TotalY;
		};
		GestureRecognizers.Add(pan);
	}
}

public partial class FredaView
{
	/// <summary>The popups shown, newest last, each with the page layout it is shown on.</summary>
	private static readonly List<(Microsoft.Maui.Controls.View view, AbsoluteLayout layout, EventHandler? closefn)> _Popups = new();

	/// <summary>
	/// Shows the view over the current page: below the element it is shown at, else centred. closefn
	/// runs when the popup is cleared.
	/// </summary>
	public static void ShowPopup(Microsoft.Maui.Controls.View content, object? showAt, object? third = null, EventHandler? closefn = null)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var page = GetCurrentPage();
			// Every page's content is its AbsoluteLayout (lyPage), which popups are put on.
			if (page?.Content is not AbsoluteLayout layout)
			{
				App.LogMessage("ERROR: FredaView.ShowPopup: the current page has no layout for popups");
				return;
			}
			// Without a place to show at, the proportional position 0.5, 0.5 centres the
			// auto-sized popup on the layout.
			Rect bounds = new Rect(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize);
			AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.PositionProportional;
			// An element not yet laid out has no positive width, so its popup falls back to the
			// centre.
			if (showAt is VisualElement ve && ve.Width > 0)
			{
				Point p = PositionOnPage(ve);
				// Puts the popup just below the element and keeps its left edge within the layout:
				// in a layout 400 wide, a popup requesting 200 shown at x 300 goes to x 200.
				bounds = new Rect(Math.Max(0, Math.Min(p.X, layout.Width - content.WidthRequest)), p.Y + ve.Height, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize);
				flags = AbsoluteLayoutFlags.None;
			}
			else if (showAt is Point pt)
			{
				bounds = new Rect(pt.X, pt.Y, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize);
				flags = AbsoluteLayoutFlags.None;
			}
			AbsoluteLayout.SetLayoutBounds(content, bounds);
			AbsoluteLayout.SetLayoutFlags(content, flags);
			layout.Children.Add(content);
			_Popups.Add((content, layout, closefn));
		});
	}

	private static Point PositionOnPage(VisualElement ve)
	{
		double x = 0, y = 0;
		// Adds each element's offset and translation within its parent, stopping below the page,
		// so the point is in page coordinates.
		for (Element? e = ve; e is VisualElement v && e is not Page; e = e.Parent)
		{
			x += v.X + v.TranslationX;
			y += v.Y + v.TranslationY;
		}
		return new Point(x, y);
	}

	/// <summary>Takes the popup off its page and runs its close function.</summary>
	public static void ClearPopup(Microsoft.Maui.Controls.View popup)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			int i = _Popups.FindIndex(p => p.view == popup);
			// A popup not in the list is ignored, so each entry's close function runs at most
			// once.
			if (i < 0) return;
			var entry = _Popups[i];
			// The entry leaves the list before closefn runs, so a close function that opens
			// another popup sees this one gone.
			_Popups.RemoveAt(i);
			entry.layout.Children.Remove(popup);
			entry.closefn?.Invoke(popup, EventArgs.Empty);
		});
	}

	/// <summary>The newest popup still shown, or null.</summary>
	public static Microsoft.Maui.Controls.View? GetTopPopup(object? scope)
	{
		return _Popups.Count > 0 ? _Popups[^1].view : null;
	}

	public static AffordanceImage CreateHamburgerAffordance(FredaPopupBox owner, object? foreground, Color background)
	{
		return new AffordanceImage
		{
			Source = new FontImageSource { Glyph = "\u2261", Size = Instance.RibbonAffordanceSize, Color = foreground as Color ?? Instance.UiForegroundBrush },
			BackgroundColor = background,
			WidthRequest = Instance.RibbonAffordanceSize,
			HeightRequest = Instance.RibbonAffordanceSize,
		};
	}

	public static FredaImageButton CreateCloseButton(FredaPopupBox owner, object? foreground, Color background)
	{
		return new FredaImageButton
		{
			Source = new FontImageSource { Glyph = "\u2715", Size = Instance.RibbonAffordanceSize * 0.75, Color = foreground as Color ?? Instance.UiForegroundBrush },
			BackgroundColor = background,
			WidthRequest = Instance.RibbonAffordanceSize,
			HeightRequest = Instance.RibbonAffordanceSize,
			Padding = 0,
		};
	}
}
