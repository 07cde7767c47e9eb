using Freda_Maui.Model;

namespace Freda_Maui.View;

/// <summary>
/// One item of a FredaMenu: its function (which gives its text), what a tap and a hold do (a null
/// tap action shows the item disabled), whether the menu stays open after it, and an optional
/// binding for the item's colour.
/// </summary>
public class FredaMenuItem
{
	public string function;
	public bool isCurrent;
	public Action<object>? primaryAction, secondaryAction;
	public bool keepOpen;
	public Binding? colourBinding;

	public FredaMenuItem(string function, bool isCurrent, Action<object>? primaryAction, Action<object>? secondaryAction = null, bool keepOpen = false, Binding? colourBinding = null)
	{
		this.function = function;
		this.isCurrent = isCurrent;
		this.primaryAction = primaryAction;
		this.secondaryAction = secondaryAction;
		this.keepOpen = keepOpen;
		this.colourBinding = colourBinding;
	}
}

/// <summary>
/// A row or column of menu buttons in its own layout, which the caller places. Colours are binding
/// paths on MainViewModel.Instance (e.g. "ViewInstance.BookForegroundBrush"), Colors or Bindings.
/// </summary>
public class FredaMenu
{
	public Layout layout;
	public List<FredaMenuButton> buttons = new();
	public event EventHandler? Dismissed;

	public FredaMenu(List<FredaMenuItem> items, StackOrientation orientation, object foreground, object background, object border)
	{
		double unit = FredaView.Instance.LayoutUnit;
		layout = new StackLayout { Orientation = orientation, BindingContext = Freda_Maui.ViewModel.MainViewModel.Instance };
		Bind(layout, VisualElement.BackgroundColorProperty, background);
		foreach (var item in items)
		{
			var b = new FredaMenuButton { Text = FredaView.GetMenuText(item.function), KeepOpen = item.keepOpen, ParentMenu = this, IsEnabled = item.primaryAction != null, WidthRequest = unit * 1.5, HeightRequest = unit, FontSize = FredaView.Instance.DropDownMenuFontSize, Padding = 0, CommandParameter = item.function };
			Bind(b, Button.TextColorProperty, foreground);
			Bind(b, Button.BorderColorProperty, border);
			b.BackgroundColor = Colors.Transparent;
			if (item.colourBinding != null) b.SetBinding(Button.BorderColorProperty, item.colourBinding);
			b.PrimaryAction += (o, e) => item.primaryAction?.Invoke(o);
			b.SecondaryAction += (o, e) => (item.secondaryAction ?? item.primaryAction)?.Invoke(o);
			b.SetButtonOpacityEffects();
			buttons.Add(b);
			layout.Children.Add(b);
		}
		layout.WidthRequest = orientation == StackOrientation.Horizontal ? unit * 1.5 * items.Count : unit * 1.5;
		layout.HeightRequest = orientation == StackOrientation.Horizontal ? unit : unit * items.Count;
	}

	static void Bind(BindableObject target, BindableProperty p, object value)
	{
		if (value is Color c) target.SetValue(p, c);
		else if (value is Binding b) target.SetBinding(p, b);
		else if (value is string path) target.SetBinding(p, new Binding(path));
	}

	public void Dismiss() => DispatcherHelper.CheckBeginInvokeOnUI(() => Dismissed?.Invoke(this, EventArgs.Empty));
}
