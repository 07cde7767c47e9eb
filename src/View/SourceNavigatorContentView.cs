/*
 * Builds the browser for the current source's folder: a button bar, three status labels and a
 * CollectionView of SourceCatalogEntry rows. Every binding path starts at CurrentSource, so the
 * view follows whichever SourceViewModel MainViewModel holds without being rebuilt. Navigation
 * buttons run CurrentSource.NavigateCommand with a target string. A row tap goes through
 * EntryTapped, which opens a folder, toggles the entry's selection in multi-select mode, or
 * downloads the book. DownloadSelected downloads every selected book, then clears the selections
 * and leaves multi-select mode.
 */
using Freda_Maui.Model;
using Freda_Maui.ViewModel;

namespace Freda_Maui.View;

/// <summary>
/// The current source's folder: its entries, the back, up, home, refresh and stop buttons, sort by
/// date and multi-select. A tap on a folder opens it; on a book, downloads it (and opens it, as the
/// booksourceitembehaviour setting says) or, in multi-select mode, selects it.
/// </summary>
public class SourceNavigatorContentView : ContentView, IFredaContentView
{
	/// <summary>
	/// Each tuple gives the menu text key, the string passed to NavigateCommand as its parameter,
	/// and the CurrentSource property that enables the button. Stop is enabled by IsBusy, so it can
	/// be pressed only while the source is working.
	/// </summary>
	public static readonly (string function, string target, string canPath)[] NavigateButtons =
	{
		("goback", "back", nameof(SourceViewModel.CanNavigateBack)), ("up", "up", nameof(SourceViewModel.CanNavigateUp)),
		("home", "home", nameof(SourceViewModel.CanNavigateHome)), ("refresh", "refresh", nameof(SourceViewModel.CanNavigateRefresh)),
		("stop", "stop", nameof(SourceViewModel.IsBusy)),
	};

	public SourceNavigatorContentView()
	{
		var buttons = new HorizontalStackLayout { Spacing = 2 };
		foreach (var (function, target, canPath) in NavigateButtons)
		{
			var b = new Button { Text = FredaView.GetMenuText(function), FontSize = 10, Padding = 2, CommandParameter = target };
			// Binding by path means the command and the enabled state switch along with
			// CurrentSource.
			b.SetBinding(Button.CommandProperty, "CurrentSource.NavigateCommand");
			b.SetBinding(IsEnabledProperty, "CurrentSource." + canPath);
			buttons.Children.Add(b);
		}
		var byDate = new Button { Text = FredaView.GetMenuText("date"), AutomationId = "source/date", FontSize = 10, Padding = 2 };
		byDate.SetBinding(IsVisibleProperty, "CurrentSource.CanSortByDate");
		// CurrentSource is checked at click time; with no current source the click does nothing.
		// The multi-select button below works the same way.
		byDate.Clicked += (o, e) => { if (MainViewModel.Instance.CurrentSource is { } s) s.SortByDate = !s.SortByDate; };
		var multi = new Button { Text = FredaView.GetMenuText("multiselect"), AutomationId = "source/multiselect", FontSize = 10, Padding = 2 };
		multi.SetBinding(IsVisibleProperty, "CurrentSource.SupportsMultiSelect");
		multi.Clicked += (o, e) => { if (MainViewModel.Instance.CurrentSource is { } s) s.IsInMultiSelectMode = !s.IsInMultiSelectMode; };
		var download = new Button { Text = FredaView.GetMenuText("downloadselected"), AutomationId = "source/downloadselected", FontSize = 10, Padding = 2 };
		// Visible only in multi-select mode. When DownloadSelected turns that mode off, the button
		// hides again.
		download.SetBinding(IsVisibleProperty, "CurrentSource.IsInMultiSelectMode");
		download.Clicked += (o, e) => DownloadSelected();
		buttons.Children.Add(byDate);
		buttons.Children.Add(multi);
		buttons.Children.Add(download);
		var labels = new VerticalStackLayout();
		// The three labels are, top to bottom, the source's name, the current entry's label and
		// its status message.
		foreach (string path in new[] { "CurrentSource.SourceName", "CurrentSource.CurrentEntryLabel", "CurrentSource.StatusMessage" })
		{
			var l = SourceListContentView.Coloured(new Label { FontSize = 12 });
			l.SetBinding(Label.TextProperty, path);
			labels.Children.Add(l);
		}
		var list = new CollectionView { ItemTemplate = new DataTemplate(CreateRow), SelectionMode = SelectionMode.None };
		list.SetBinding(ItemsView.ItemsSourceProperty, "CurrentSource.Items");
		Content = new Grid
		{
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
			Children = { buttons, labels, list },
		};
		Grid.SetRow(labels, 1);
		// The buttons stay in row 0 by default; the Star row gives the list the remaining height.
		Grid.SetRow(list, 2);
	}

	private static Microsoft.Maui.Controls.View CreateRow()
	{
		// The columns hold a 32-wide icon, the title and author in the remaining width, and a
		// 24-wide file type label.
		var g = new Grid { ColumnDefinitions = { new ColumnDefinition(32), new ColumnDefinition(GridLength.Star), new ColumnDefinition(24) }, Padding = 4, ColumnSpacing = 4 };
		var icon = new Image { HeightRequest = 24 };
		icon.SetBinding(Image.SourceProperty, nameof(SourceCatalogEntry.ThumbnailImageSource));
		var title = SourceListContentView.Coloured(new Label { FontSize = 14, LineBreakMode = LineBreakMode.TailTruncation });
		title.SetBinding(Label.TextProperty, nameof(SourceCatalogEntry.Title));
		var author = SourceListContentView.Coloured(new Label { FontSize = 10 });
		author.SetBinding(Label.TextProperty, nameof(SourceCatalogEntry.Author));
		var type = new Label { FontSize = 8, TextColor = Colors.Green };
		type.SetBinding(Label.TextProperty, nameof(SourceCatalogEntry.FileTypeLabel));
		// This binding replaces the Green set above: green when downloaded, the UI foreground
		// colour otherwise.
		type.SetBinding(Label.TextColorProperty, new Binding(nameof(SourceCatalogEntry.IsDownloaded), converter: new DownloadedColourConverter()));
		// Selected entries are highlighted using the bookshelf's converter, so selections made in
		// multi-select mode are visible.
		g.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(SourceCatalogEntry.IsSelected), converter: new BookListContentView.SelectedColourConverter()));
		g.Add(icon, 0);
		g.Add(new VerticalStackLayout { Children = { title, author } }, 1);
		g.Add(type, 2);
		var tap = new TapGestureRecognizer();
		// The tap covers the whole row. The entry is read from the binding context at tap time, as
		// rows are reused.
		tap.Tapped += (o, e) => EntryTapped((SourceCatalogEntry)g.BindingContext);
		g.GestureRecognizers.Add(tap);
		return g;
	}

	/// <summary>
	/// Any value but boolean true, including null, gives the foreground brush. The converter is
	/// one-way: ConvertBack throws NotSupportedException.
	/// </summary>
	private class DownloadedColourConverter : IValueConverter
	{
		public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
			value is true ? Colors.Green : FredaView.Instance.UiForegroundBrush;

		public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
	}

	/// <summary>What a tap on an entry of the current source does.</summary>
	public static void EntryTapped(SourceCatalogEntry entry)
	{
		var vm = MainViewModel.Instance;
		var svm = vm.CurrentSource;
		// The folder test comes before the multi-select test, so a folder still opens in
		// multi-select mode instead of being selected.
		if (svm == null || entry.UiActionIsDisabled) return;
		if (entry.IsFolderEntry)
		{
			// The entry itself is the parameter here, while the navigation buttons pass strings
			// such as "up".
			svm.NavigateCommand.Execute(entry);
		}
		else if (svm.IsInMultiSelectMode)
		{
			entry.IsSelected = !entry.IsSelected;
		}
		else
		{
			// The source model turns the entry into library rows. For each one, the
			// booksourceitembehaviour setting is read again: only the exact string "Open" also
			// opens the book; any other value, or none, just downloads it.
			foreach (var row in svm.SourceModel.BookIdsAndAttributesForEntries(new[] { entry }))
			{
				(vm.GetSettingValue("booksourceitembehaviour") as string == "Open" ? vm.DownloadAndOpenBookCommand : vm.DownloadBookCommand).Execute(row);
			}
		}
	}

	/// <summary>Downloads the selected books of the current source and leaves multi-select mode.</summary>
	public static void DownloadSelected()
	{
		var vm = MainViewModel.Instance;
		var svm = vm.CurrentSource;
		if (svm == null) return;
		// Folders are skipped even when selected. ToList takes a snapshot, so clearing the
		// selections below walks a fixed list.
		var selected = svm.Items.Where(e => e.IsSelected && !e.IsFolderEntry).ToList();
		foreach (var row in svm.SourceModel.BookIdsAndAttributesForEntries(selected))
		{
			// Multi-select only downloads and never opens a book, whatever booksourceitembehaviour
			// says.
			vm.DownloadBookCommand.Execute(row);
		}
		selected.ForEach(e => e.IsSelected = false);
		svm.IsInMultiSelectMode = false;
	}
}
