namespace Freda_Maui.View;

/// <summary>
/// The library: the books of MainViewModel's filtered list, with their group headers.
/// </summary>
public class BookListContentView : ContentView, IFredaContentView
{
	public BookListContentView()
	{
		Content = new CollectionView();
		((CollectionView)Content).SetBinding(ItemsView.ItemsSourceProperty, "LibraryFilteredList");
	}
}
