// Stand-in for the user's finger on the phone's screen: finds a control of a page by its AutomationId and uses it
// as a touch would, with no screen: a button is tapped, a switch or check box turned, a stepper, a picker or an entry given a
// value; and swipes across a view.
namespace Freda_Maui.Stubs.Host;

public static class Touch
{
	/// <summary>
	/// Taps the page's control whose AutomationId is id, or gives it the value: a switch or check box "true" or "false", a
	/// stepper's number, a picker's choice (its text, else its position) or an entry's text, which is then completed.
	/// Returns what was done, or that there is no such control (or no such item in the picker).
	/// </summary>
	public static string Use(Page? page, string id, string? value)
	{
		var control = page?.GetVisualTreeDescendants().OfType<VisualElement>().FirstOrDefault(v => v.AutomationId == id);
		switch (control)
		{
			case Button button: button.SendClicked(); break;
			case Switch sw: sw.IsToggled = bool.Parse(value ?? "true"); break;
			case CheckBox box: box.IsChecked = bool.Parse(value ?? "true"); break;
			case Stepper stepper: stepper.Value = double.Parse(value ?? "0", System.Globalization.CultureInfo.InvariantCulture); break;
			case Picker picker:
				var items = picker.ItemsSource.Cast<object>().Select(i => i.ToString()).ToList();
				int index = items.Contains(value) ? items.IndexOf(value) : int.TryParse(value ?? "0", out int n) && n >= 0 && n < items.Count ? n : -1;
				if (index < 0) return $"no item {value} in {id} on {page?.GetType().Name}";
				picker.SelectedIndex = index;
				break;
			case Entry entry: entry.Text = value ?? ""; entry.SendCompleted(); break;
			default: return $"no control {id} on {page?.GetType().Name}";
		}
		return $"{id} on {page?.GetType().Name} used";
	}

	/// <summary>A finger put down on the view at the point and moved by dx, dy (layout units) before it is lifted: pressed, then a pan that runs and completes.</summary>
	public static void Swipe(View view, Point from, double dx, double dy)
	{
		// MAUI's platform code sends the press through an internal method.
		var press = typeof(PointerGestureRecognizer).GetMethod("SendPointerPressed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
		foreach (var pointer in view.GestureRecognizers.OfType<PointerGestureRecognizer>()) press.Invoke(pointer, new object?[] { view, (Func<IElement?, Point?>)(_ => from), null, ButtonsMask.Primary });
		foreach (IPanGestureController pan in view.GestureRecognizers.OfType<PanGestureRecognizer>())
		{
			pan.SendPanStarted(view, 1);
			pan.SendPan(view, dx / 2, dy / 2, 1);
			pan.SendPan(view, dx, dy, 1);
			pan.SendPanCompleted(view, 1);
		}
	}
}
