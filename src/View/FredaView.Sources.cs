using Freda_Maui.Model;
using Freda_Maui.ViewModel;

namespace Freda_Maui.View;

public partial class FredaView
{
	/// <summary>The source types the new source popup offers, as AddSourceCommand takes them.</summary>
	public static readonly string[] NewSourceTypes = { "Folder", "OneDrive", "DropBox", "GoogleDrive", "OpdsCatalog", "Calibre", "Synology", "Website" };

	/// <summary>Asks for the type of a new source; the type picked goes to AddSourceCommand, which then shows its details.</summary>
	public static void ShowNewSourceTypePopup(object? showAt)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var types = new VerticalStackLayout { Spacing = Instance.LayoutMargin };
			foreach (string type in NewSourceTypes)
			{
				types.Children.Add(NewPopupButton(type, () =>
				{
					ClearPopup(GetTopPopup(null)!);
					MainViewModel.Instance.AddSourceCommand.Execute(new Tuple<string, object>(type, showAt ?? new Point(0, 0)));
				}));
			}
			ShowButtonsPopup(GetMenuText("source"), showAt, new[] { types }, ("cancel", () => { }));
		});
	}

	/// <summary>
	/// Edits a source's name, hidden state and details. Save hands the changes to EditSourceCommand;
	/// cancel deletes the source when deleteOnCancel is set (a source just added).
	/// </summary>
	public static void ShowSourceDetailsPopup(string sourceName, bool isNew, bool deleteOnCancel, object? showAt)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var svm = MainViewModel.Instance.GetSourceViewModel(sourceName);
			if (svm == null) return;
			var views = new List<Microsoft.Maui.Controls.View>();
			Entry NewEntry(string key, string text)
			{
				var e = new Entry { Text = text, Placeholder = GetMenuText(key), IsPassword = key == "password", TextColor = Instance.UiForegroundBrush };
				views.Add(new Label { Text = GetMenuText(key), TextColor = Instance.UiForegroundBrush });
				views.Add(e);
				return e;
			}
			var name = NewEntry("sourcename", svm.SourceName);
			var details = svm.SourceModel.DetailNames.Select(d => (d, NewEntry(d, svm.SourceModel.GetDetail(d)))).ToList();
			var hidden = new CheckBox { IsChecked = svm.IsHidden, Color = Instance.UiForegroundBrush };
			views.Add(new HorizontalStackLayout { Children = { hidden, new Label { Text = GetMenuText("hidden"), TextColor = Instance.UiForegroundBrush, VerticalOptions = LayoutOptions.Center } } });
			ShowButtonsPopup(svm.SourceTypeName + (isNew ? " +" : ""), showAt, views, ("save", () =>
			{
				var changes = new List<object> { svm.SourceName };
				if (name.Text != svm.SourceName) changes.AddRange(new object[] { "SourceName", name.Text ?? "" });
				if (hidden.IsChecked != svm.IsHidden) changes.AddRange(new object[] { "IsHidden", hidden.IsChecked });
				foreach (var (d, e) in details.Where(x => (x.Item2.Text ?? "") != svm.SourceModel.GetDetail(x.d)))
				{
					changes.AddRange(new object[] { d, e.Text ?? "" });
				}
				if (changes.Count > 1) MainViewModel.Instance.EditSourceCommand.Execute(changes);
			}), ("cancel", () =>
			{
				if (deleteOnCancel) MainViewModel.Instance.DeleteSourceCommand.Execute(svm.SourceName);
			}));
		});
	}

	/// <summary>
	/// Lists the book files of a folder source's folder and offers the file picker; the file picked
	/// goes to DownloadBookCommand with the source, which adds it to the library.
	/// </summary>
	public static void ShowPickAndOpenBookFilePopup(SourceViewModel svm)
	{
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			var files = ((FolderBookSource)svm.SourceModel).GetBookFiles();
			App.LogMessage($"INFO: FredaView: folder source {svm.SourceName} lists {files.Count} book file(s): {string.Join(", ", files.Select(Path.GetFileName))}");
			var list = new VerticalStackLayout { Spacing = Instance.LayoutMargin };
			foreach (string file in files)
			{
				list.Children.Add(NewPopupButton(Path.GetFileName(file), () =>
				{
					ClearPopup(GetTopPopup(null)!);
					MainViewModel.Instance.DownloadBookCommand.Execute(new Tuple<FileResult, SourceViewModel>(new FileResult(file), svm));
				}));
			}
			ShowButtonsPopup(svm.SourceName, null, new[] { new ScrollView { Content = list, MaximumHeightRequest = Instance.LayoutUnit * 8 } },
				("open", () => PickBookFile(svm)), ("cancel", () => { }));
		});
	}

	private static async void PickBookFile(SourceViewModel svm)
	{
		try
		{
			var fr = await FilePicker.Default.PickAsync();
			if (fr != null)
			{
				MainViewModel.Instance.DownloadBookCommand.Execute(new Tuple<FileResult, SourceViewModel>(fr, svm));
			}
		}
		catch (Exception ex)
		{
			App.LogMessage("ERROR: FredaView.PickBookFile", ex);
		}
	}
}
