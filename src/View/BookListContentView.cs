/*
 * Builds the library view: a row of selection buttons above a CollectionView bound to
 * LibraryFilteredList. Each button binds to LibraryItemsCommand and passes its action name as the
 * command parameter. A template selector picks a header row or a book row from each item's
 * IsGroupHeader. Book rows are FredaGrids that carry their item in ActionParameter, and a tap
 * hands the row to BookTapped. BookTapped then either toggles the book's selection through
 * LibraryItemsCommand or makes the book current and opens its detail page.
 */
using Freda_Maui.ViewModel;

namespace Freda_Maui.View;

/// <summary>
/// The library: the books of MainViewModel's shown list under their group headers, with the
/// selection buttons. A tap on a book makes it current and shows its details, or, while books are
/// selected, selects or deselects it.
/// </summary>
public class BookListContentView : ContentView, IFredaContentView
{
	/// <summary>
	/// Each name is both the key of the button's menu text and the parameter the button sends to
	/// LibraryItemsCommand.
	/// </summary>
	public static readonly string[] SelectionActions = { "selectall", "selectnone", "selectmissing", "downloadselected", "deleteselected" };

	public BookListContentView()
	{
		var buttons = new HorizontalStackLayout { Spacing = 2 };
		foreach (string action in SelectionActions)
		{
			var b = new Button { Text = FredaView.GetMenuText(action), CommandParameter = action, FontSize = 10, Padding = 2 };
			b.SetBinding(Button.CommandProperty, nameof(MainViewModel.LibraryItemsCommand));
			buttons.Children.Add(b);
		}
		// The CollectionView's own selection is off; books are selected through their IsSelected
		// flag, which taps change.
		var list = new CollectionView { ItemTemplate = new LibraryItemTemplateSelector(), SelectionMode = SelectionMode.None };
		list.SetBinding(ItemsView.ItemsSourceProperty, nameof(MainViewModel.LibraryFilteredList));
		Content = new Grid
		{
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
			Children = { buttons, list },
		};
		// Row 0 takes the buttons at their natural height, and the list fills the rest.
		Grid.SetRow(list, 1);
	}

	/// <summary>Header rows show their label; book rows their cover, title, author, tags and state.</summary>
	private class LibraryItemTemplateSelector : DataTemplateSelector
	{
		private readonly DataTemplate header = new(() =>
		{
			var l = new Label { FontAttributes = FontAttributes.Bold, Padding = new Thickness(4, 8, 4, 2) };
			l.SetBinding(Label.TextProperty, nameof(LibraryListItem.GroupHeaderLabel));
			l.SetBinding(Label.TextColorProperty, "ViewInstance.UiForegroundBrush");
			return l;
		});

		private readonly DataTemplate book = new(() =>
		{
			var g = new FredaGrid { ColumnDefinitions = { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star) }, Padding = 4, ColumnSpacing = 4 };
			// Copies the item into ActionParameter each time the row's binding context changes, so
			// BookTapped acts on the item the row currently shows.
			g.BindingContextChanged += (o, e) => g.ActionParameter = g.BindingContext;
			var cover = new Image { HeightRequest = 56, Aspect = Aspect.AspectFit };
			cover.SetBinding(Image.SourceProperty, nameof(LibraryListItem.CoverImageSource));
			var text = new VerticalStackLayout();
			foreach (var (path, size) in new[] { (nameof(LibraryListItem.BookTitle), 14.0), (nameof(LibraryListItem.Author), 12.0), (nameof(LibraryListItem.TagsAsString), 10.0), (nameof(LibraryListItem.ProgressMessage), 10.0) })
			{
				var l = new Label { FontSize = size, LineBreakMode = LineBreakMode.TailTruncation };
				l.SetBinding(Label.TextProperty, path);
				l.SetBinding(Label.TextColorProperty, "ViewInstance.UiForegroundBrush");
				text.Children.Add(l);
			}
			// The row's background follows IsSelected through SelectedColourConverter.
			g.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(LibraryListItem.IsSelected), converter: new SelectedColourConverter()));
			g.Add(cover, 0);
			g.Add(text, 1);
			var tap = new TapGestureRecognizer();
			tap.Tapped += (o, e) => BookTapped(g);
			g.GestureRecognizers.Add(tap);
			return g;
		});

		/// <summary>
		/// Every item must be a LibraryListItem, because any other type fails the cast.
		/// </summary>
		protected override DataTemplate OnSelectTemplate(object item, BindableObject container) => ((LibraryListItem)item).IsGroupHeader ? header : book;
	}

	internal class SelectedColourConverter : IValueConverter
	{
		/// <summary>
		/// Only a boxed true gives UiMidBrush; false, null or any other value gives transparent.
		/// </summary>
		public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
			value is true ? FredaView.Instance.UiMidBrush : Colors.Transparent;

		/// <summary>
		/// One-way only: a call to convert back throws.
		/// </summary>
		public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
	}

	/// <summary>What a tap on a book row does.</summary>
	public static void BookTapped(FredaGrid row)
	{
		var vm = MainViewModel.Instance;
		// A row whose item is not a BookViewModel, or is null, does nothing.
		if (row.ActionParameter is not BookViewModel bvm) return;
		if (vm.BookshelfIsInMultiSelectMode)
		{
			// Toggles the selection: a selected book sends "selectminus" and an unselected one
			// sends "selectplus", together with the row, and only if CanExecute allows it.
			var arg = new Tuple<string, object>(bvm.IsSelected ? "selectminus" : "selectplus", row);
			if (vm.LibraryItemsCommand.CanExecute(arg)) vm.LibraryItemsCommand.Execute(arg);
			return;
		}
		// Outside multi-select mode, a tap on book "b1" runs TouchBookCommand("b1") first and then
		// navigates to the route "bookdetail?bookid=b1".
		vm.TouchBookCommand.Execute(bvm.BookId);
		FredaPageNavigation.GoToBookDetailPage(bvm.BookId);
	}
}
