// Stand-in for the user's finger on the phone's screen: finds a control of a page by its AutomationId and uses it
// as a touch would, with no screen: a button is tapped, a switch or check box turned, a stepper, a picker or an entry given a value.
namespace Freda_Maui.Stubs.Host;

public static class Touch
{
	/// <summary>
	/// Taps the page's control whose AutomationId is id, or gives it the value: a switch or check box "true" or "false", a
	/// stepper's number, a picker's choice (its text, else its position) or an entry's text, which is then completed.
	/// Returns what was done, or that there is no such control.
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
				picker.SelectedIndex = items.Contains(value) ? items.IndexOf(value) : int.Parse(value ?? "0");
				break;
			case Entry entry: entry.Text = value ?? ""; entry.SendCompleted(); break;
			default: return $"no control {id} on {page?.GetType().Name}";
		}
		return $"{id} on {page?.GetType().Name} used";
	}
}
