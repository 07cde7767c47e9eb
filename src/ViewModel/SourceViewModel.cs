using System.Windows.Input;
using Freda_Maui.Common;
using Freda_Maui.Model;
using Freda_Maui.View;

namespace Freda_Maui.ViewModel;

/// <summary>
/// A book source as the sources list and the source navigator show it. NavigateCommand takes a
/// folder entry or "back", "up", "home", "refresh" or "stop", navigates the source and then tells
/// the views of its new items, labels and buttons.
/// </summary>
public class SourceViewModel : BindableBase
{
	public SourceViewModel(BookSource model, int index)
	{
		SourceModel = model;
		_SourceIndex = index;
		NavigateCommand = new FredaUiCommand(Navigate);
		model.NavigateRequested += Navigate;
	}

	public BookSource SourceModel { get; }

	public string SourceName => SourceModel.Label;
	public string SourceTypeName => SourceModel.GetSourceTypeName();
	public string Details => SourceModel.CreateStringFromSource();
	public string Subtitle => SourceModel.GetSubtitleLabel();
	public bool IsHidden => SourceModel.IsHidden;
	public bool IsFolderBookSource => SourceModel is FolderBookSource;

	private int _SourceIndex;
	public int SourceIndex { get => _SourceIndex; set => SetProperty(ref _SourceIndex, value); }

	private bool _IsInMultiSelectMode;
	public bool IsInMultiSelectMode { get => _IsInMultiSelectMode; set => SetProperty(ref _IsInMultiSelectMode, value); }

	public bool SortByDate
	{
		get => SourceModel.SortByDate;
		set { SourceModel.SortByDate = value; OnPropertyChanged(); }
	}

	public ICommand NavigateCommand { get; }

	/// <summary>A new list each time, so that a view bound to it sees a source that refills its own list.</summary>
	public List<SourceCatalogEntry> Items => SourceModel.GetItems().ToList();
	public string CurrentEntryLabel => SourceModel.CurrentEntryLabel;
	public string StatusMessage => SourceModel.StatusMessage;
	public bool IsBusy => SourceModel.IsBusy;
	public bool CanNavigateBack => SourceModel.CanNavigateBack;
	public bool CanNavigateUp => SourceModel.CanNavigateUp;
	public bool CanNavigateHome => SourceModel.CanNavigateHome;
	public bool CanNavigateRefresh => SourceModel.CanNavigateRefresh;
	public bool CanSortByDate => SourceModel.CanSortByDate;
	public bool SupportsMultiSelect => SourceModel.SupportsMultiSelect;

	private void Navigate(object target)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			// "stop" must reach a busy source; any other navigation waits for the one under way.
			if (SourceModel.IsBusy && target as string != "stop") return;
			SourceModel.IsBusy = target as string != "stop";
			IsInMultiSelectMode = false;
			OnPropertyChanged(null);
			SourceModel.Navigate(target as string == "refresh" ? null : target, NavigationEnded, m => NavigationEnded());
		});
	}

	private void NavigationEnded()
	{
		SourceModel.IsBusy = false;
		App.LogMessage($"INFO: SourceViewModel: {SourceName} shows '{CurrentEntryLabel}' {StatusMessage}: {string.Join(", ", Items.Select(e => e.Title))}");
		OnPropertyChanged(null);
	}

	/// <summary>Tells the views that the source's name, details or hidden state changed.</summary>
	public void DetailsChanged() => OnPropertyChanged(null);
}
