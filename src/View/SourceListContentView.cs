/*
 * Builds the sources list screen in code: a header row with an add button, a hidden-sources
 * checkbox and a message label, above a CollectionView of the filtered sources. The header
 * bindings name MainViewModel properties and each row's bindings name SourceViewModel properties,
 * so they resolve against whichever binding context the view and each row inherit. Every row's
 * buttons come from RowActions. A click looks up the command on MainViewModel.Instance at that
 * moment and passes the button itself, whose CommandParameter is bound to the source's name.
 */
using Freda_Maui.ViewModel;

namespace Freda_Maui.View;

/// <summary>
/// The sources list: each shown source with its edit, hide or unhide, move and delete buttons, the
/// add button and the switch that includes the hidden sources. A tap on a source opens it.
/// </summary>
public class SourceListContentView : ContentView, IFredaContentView
{
	public SourceListContentView()
	{
		var add = new Button { Text = FredaView.GetMenuText("source") + " +", FontSize = 10, Padding = 2 };
		// The command is taken from MainViewModel.Instance, not from the binding context, and gets
		// an empty name paired with the add button itself.
		add.Clicked += (o, e) => MainViewModel.Instance.AddSourceCommand.Execute(new Tuple<string, object>("", add));
		var includeHidden = new CheckBox { AutomationId = "sources/includehidden" };
		includeHidden.SetBinding(CheckBox.IsCheckedProperty, nameof(MainViewModel.SourcesListIncludesHidden));
		var message = new Label { FontSize = 10, VerticalOptions = LayoutOptions.Center };
		message.SetBinding(Label.TextProperty, nameof(MainViewModel.SourcesListMessage));
		Coloured(message);
		// Selection is off: a source opens through the tap gesture on its name and subtitle, so
		// taps on a row's buttons don't open it.
		var list = new CollectionView { ItemTemplate = new DataTemplate(CreateRow), SelectionMode = SelectionMode.None };
		list.SetBinding(ItemsView.ItemsSourceProperty, nameof(MainViewModel.SourcesFilteredList));
		Content = new Grid
		{
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
			Children = { new HorizontalStackLayout { Spacing = 2, Children = { add, includeHidden, message } }, list },
		};
		// Without this the list would share row 0 with the header; the header row is Auto and the
		// list takes the remaining height.
		Grid.SetRow(list, 1);
	}

	/// <summary>The source's action buttons: the function of each, and the command it runs with the button.</summary>
	public static readonly (string function, Func<MainViewModel, FredaCommand> command)[] RowActions =
	{
		("edit", vm => vm.EditSourceCommand), ("hide", vm => vm.HideSourceCommand), ("unhide", vm => vm.UnhideSourceCommand),
		("up", vm => vm.MoveSourceUpCommand), ("down", vm => vm.MoveSourceDownCommand), ("delete", vm => vm.DeleteSourceCommand),
	};

	/// <summary>
	/// Called by the DataTemplate for each row it builds; the bindings resolve once the
	/// CollectionView gives the row its SourceViewModel.
	/// </summary>
	private static Microsoft.Maui.Controls.View CreateRow()
	{
		var g = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }, Padding = 4 };
		var name = new Label { FontSize = 14 };
		name.SetBinding(Label.TextProperty, nameof(SourceViewModel.SourceName));
		var subtitle = new Label { FontSize = 10, LineBreakMode = LineBreakMode.TailTruncation };
		subtitle.SetBinding(Label.TextProperty, new MultiBinding { Bindings = { new Binding(nameof(SourceViewModel.SourceTypeName)), new Binding(nameof(SourceViewModel.Subtitle)) }, StringFormat = "{0}  {1}" });
		var open = new TapGestureRecognizer();
		// The binding context is read at tap time, so a recycled row opens the source it shows
		// now, not the one it was first built for.
		open.Tapped += (o, e) => MainViewModel.Instance.OpenSourceCommand.Execute(((SourceViewModel)g.BindingContext).SourceName);
		var text = new VerticalStackLayout { Children = { name, subtitle }, GestureRecognizers = { open } };
		var buttons = new HorizontalStackLayout { Spacing = 2 };
		foreach (var (function, command) in RowActions)
		{
			var b = new Button { Text = FredaView.GetMenuText(function), FontSize = 10, Padding = 2 };
			b.SetBinding(Button.CommandParameterProperty, nameof(SourceViewModel.SourceName));
			if (function == "hide" || function == "unhide")
			{
				// Hide shows only while IsHidden is false (negated) and unhide only while it is
				// true, so exactly one of the two is visible per row.
				b.SetBinding(IsVisibleProperty, new Binding(nameof(SourceViewModel.IsHidden), converter: function == "hide" ? new BooleanNegationConverter() : null));
			}
			b.Clicked += (o, e) =>
			{
				// The button, not the name, is the parameter; the name reaches the command through
				// b.CommandParameter. When CanExecute refuses, the click only logs the function
				// and source name.
				var cmd = command(MainViewModel.Instance);
				if (cmd.CanExecute(b)) cmd.Execute(b);
				else App.LogMessage($"INFO: SourceListContentView: can't {function} {b.CommandParameter}");
			};
			buttons.Children.Add(b);
		}
		Coloured(name);
		Coloured(subtitle);
		g.Add(text, 0, 0);
		g.Add(buttons, 0, 1);
		return g;
	}

	/// <summary>Gives the label the UI's foreground colour.</summary>
	public static Label Coloured(Label l)
	{
		// The binding's source is FredaView.Instance, so the colour follows UiForegroundBrush
		// whatever the label's own binding context is; returning the label lets callers wrap a new
		// Label inline.
		l.SetBinding(Label.TextColorProperty, new Binding(nameof(FredaView.UiForegroundBrush), source: FredaView.Instance));
		return l;
	}
}
