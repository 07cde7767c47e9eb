/*
 * Tests the list of book sources held by the main view model: adding, editing, renaming, hiding,
 * moving, syncing, deleting and opening sources. Changes go through the view model's commands on
 * the UI thread, and through popups by pressing localized menu text. Results are checked in
 * SourcesList, the filtered list, the journal of actions and, after RestartWhenSaved, in the
 * sources reloaded from the store. FirstRunWith deletes the stored sources file inside a restart,
 * so a test using it starts from the first-run list plus one source of the given type, added last.
 */
using Freda_Maui.Model;
using Freda_Maui.Stubs.Host;
using Freda_Maui.View;
using Freda_Maui.ViewModel;
using static Freda_Maui.Model.FredaJournalEntry;

namespace Freda_Maui.Tests;

public class SourceTests
{
	private static List<string> Names(IEnumerable<SourceViewModel> sources) => sources.Select(s => s.SourceName).ToList();

	/// <summary>
	/// The argument lists of journal entries of one action type, in the order ReadJournal gives
	/// them.
	/// </summary>
	private static List<List<string>> Journal(ActionType type) => MainViewModel.ReadJournal().Where(e => e.actionType == type).Select(e => e.args).ToList();

	/// <summary>Starts again from the stored sources once the list in the view model has been saved.</summary>
	private static MainViewModel RestartWhenSaved(MainViewModel vm)
	{
		var details = vm.SourcesList.Select(s => s.Details).ToList();
		// Waits until the stored sources equal each source's Details in list order, so the restart
		// reads the latest list rather than an earlier save.
		TestApp.WaitFor(() => FredaStore.Load<string>("sources").SequenceEqual(details));
		return TestApp.Restart();
	}

	/// <summary>A first run's sources and the source given, added by its type.</summary>
	private static MainViewModel FirstRunWith(string type, out string name)
	{
		var vm = TestApp.Restart(() => File.Delete(FredaStore.FileName("sources")));
		// A plain type string adds a source of that type at once, with no popup, at the end of the
		// list.
		TestApp.OnUI(() => vm.AddSourceCommand.Execute(type));
		name = vm.SourcesList.Last().SourceName;
		return vm;
	}

	[Fact]
	public void AFirstRunListsTheDefaultSourcesWithAFolderSource()
	{
		var vm = FirstRunWith("Folder", out _);
		TestApp.OnUI(() => vm.DeleteSourceCommand.Execute(vm.SourcesList.Last().SourceName));
		// Removing the added folder leaves the four default sources; the first is a folder source
		// and is current.
		Assert.Equal(new[] { "Device", "OneDrive", "Dropbox", "Google Drive" }, Names(vm.SourcesFilteredList));
		Assert.True(vm.SourcesList[0].IsFolderBookSource);
		Assert.Same(vm.SourcesList[0], vm.CurrentSource);
	}

	[Fact]
	public void EachTypeIsAddedThroughTheTypePopupJournalledAndSurvivesRestart()
	{
		var vm = FirstRunWith("Folder", out _);
		foreach (string type in FredaView.NewSourceTypes)
		{
			// A Point opens the type popup; each type is picked by its menu text and then saved.
			TestApp.OnUI(() => vm.AddSourceCommand.Execute(new Point(1, 1)));
			TestApp.Press(FredaView.GetMenuText(type));
			TestApp.Press(FredaView.GetMenuText("save"));
		}
		// Skip(5) passes the four defaults and the folder FirstRunWith added.
		var added = vm.SourcesList.Skip(5).ToList();
		Assert.Equal(new[] { "Folder", "OneDrive", "DropBox", "GoogleDrive", "OpdsCatalog", "Calibre", "Synology", "Website" }, added.Select(s => s.SourceTypeName));
		// A default name already in the list gets " 2" added, as with Folder 2; names not yet
		// used, such as Calibre, stay as they are.
		Assert.Equal(new[] { "Folder 2", "OneDrive 2", "Dropbox 2", "Google Drive 2", "OPDS catalog", "Calibre", "Synology", "Website" }, Names(added));
		Assert.Equal(new[] { "Website", "Website", "website|Website|False|", "12" }, Journal(ActionType.AddSource).Last());
		Assert.Equal(Names(vm.SourcesList), Names(RestartWhenSaved(vm).SourcesFilteredList));
		// Source types, not just names, must survive the restart.
		Assert.Equal(added.Select(s => s.SourceTypeName), TestApp.VM.SourcesList.Skip(5).Select(s => s.SourceTypeName));
	}

	[Fact]
	public void TheDetailsPopupRenamesAndSetsDetailsJournalledAndKeptOverRestart()
	{
		var vm = FirstRunWith("Synology", out _);
		// A type-and-point tuple opens the details popup for that type; its first three entries
		// are filled as name, address and user name.
		TestApp.OnUI(() => vm.AddSourceCommand.Execute(new Tuple<string, object>("OpdsCatalog", new Point(1, 1))));
		var entries = TestApp.InTopPopup<Entry>();
		TestApp.OnUI(() => { entries[0].Text = "My feeds"; entries[1].Text = "http://127.0.0.1:8080/opds"; entries[2].Text = "ann"; });
		TestApp.Press(FredaView.GetMenuText("save"));
		var svm = vm.GetSourceViewModel("My feeds");
		// Details join the type key, name, hidden flag and address with '|'.
		Assert.Equal("opdscatalog|My feeds|False|http://127.0.0.1:8080/opds", svm.Details);
		// Saving under a new name is journalled as deleting the default-named source and adding
		// the renamed one.
		Assert.Equal(new[] { "OPDS catalog" }, Journal(ActionType.DeleteSource).Last());
		Assert.Equal(new[] { "My feeds", "OpdsCatalog", svm.Details, "5" }, Journal(ActionType.AddSource).Last());
		string user = "", pwd = "";
		// The user name is kept apart from the details and read back by source name.
		FredaModel.LoadHttpUserNameAndPasswordForSource("My feeds", ref user, ref pwd);
		Assert.Equal("ann", user);

		// EditSourceCommand takes a source name followed by property and value pairs; host, port
		// and the https flag all show in the details.
		TestApp.OnUI(() => vm.EditSourceCommand.Execute(new List<object> { "Synology", "host", "nas.local", "port", "5001", "https", true }));
		Assert.Equal("synology|Synology|False|nas.local|5001|True||0", vm.GetSourceViewModel("Synology").Details);
		// Renaming to a name already in use is not applied: Synology keeps its name and My feeds
		// its details.
		TestApp.OnUI(() => vm.EditSourceCommand.Execute(new List<object> { "Synology", "SourceName", "My feeds" }));
		Assert.NotNull(vm.GetSourceViewModel("Synology"));
		Assert.Equal(svm.Details, RestartWhenSaved(vm).GetSourceViewModel("My feeds").Details);
	}

	[Fact]
	public void ANewSourceGivenATakenNameIsRefusedAndJournalsNothing()
	{
		var vm = TestApp.VM;
		TestApp.OnUI(() => vm.AddSourceCommand.Execute(new Tuple<string, object>("OpdsCatalog", new Point(1, 1))));
		var svm = vm.SourcesList.Last();
		int entries = MainViewModel.ReadJournal().Count;
		var fields = TestApp.InTopPopup<Entry>();
		TestApp.OnUI(() => { fields[0].Text = vm.SourcesList[0].SourceName; fields[1].Text = "http://127.0.0.1:8080/opds"; });
		TestApp.Press(FredaView.GetMenuText("save"));
		// Saving a new source under the first source's name adds no journal entry and sets no
		// detail; the test deletes the source afterwards.
		Assert.Equal(entries, MainViewModel.ReadJournal().Count);
		Assert.Equal("", svm.SourceModel.GetDetail("website"));
		TestApp.OnUI(() => vm.DeleteSourceCommand.Execute(svm.SourceName));
	}

	[Fact]
	public void HiddenSourcesLeaveTheListUntilIncludedOrUnhiddenAndStayHiddenOverRestart()
	{
		var vm = FirstRunWith("Website", out string name);
		// Unhide is unavailable for a source that is not hidden.
		Assert.False(vm.UnhideSourceCommand.CanExecute(name));
		TestApp.OnUI(() => vm.HideSourceCommand.Execute(name));
		Assert.DoesNotContain(name, Names(vm.SourcesFilteredList));
		// Hiding is journalled as an AddSource whose details carry True as the hidden flag.
		Assert.Equal("True", Journal(ActionType.AddSource).Last()[2].Split('|')[2]);
		// Including hidden sources shows it again, but only the hidden flag, not that choice, is
		// kept over the restart.
		TestApp.OnUI(() => vm.SourcesListIncludesHidden = true);
		Assert.Contains(name, Names(vm.SourcesFilteredList));
		vm = RestartWhenSaved(vm);
		Assert.DoesNotContain(name, Names(vm.SourcesFilteredList));
		TestApp.OnUI(() => vm.UnhideSourceCommand.Execute(name));
		Assert.Contains(name, Names(vm.SourcesFilteredList));
	}

	[Fact]
	public void MovesSwapNeighboursJournalTheNewOrderAndSurviveRestart()
	{
		var vm = FirstRunWith("Calibre", out _);
		// The first source cannot move up.
		Assert.False(vm.MoveSourceUpCommand.CanExecute("Device"));
		TestApp.OnUI(() => vm.MoveSourceUpCommand.Execute("Dropbox"));
		TestApp.OnUI(() => vm.MoveSourceDownCommand.Execute("Device"));
		var order = new[] { "Dropbox", "Device", "OneDrive", "Google Drive", "Calibre" };
		Assert.Equal(order, Names(vm.SourcesFilteredList));
		// Indexes are renumbered from 0 after each move.
		Assert.Equal(new[] { 0, 1, 2, 3, 4 }, vm.SourcesList.Select(s => s.SourceIndex));
		// Each move entry holds the moved source's name followed by the whole new order.
		Assert.Equal(new[] { "Dropbox", "Device", "Dropbox", "OneDrive", "Google Drive", "Calibre" }, Journal(ActionType.MoveSourceUp).Last());
		Assert.Equal(order, Journal(ActionType.MoveSourceDown).Last().TakeLast(5));
		Assert.Equal(order, Names(RestartWhenSaved(vm).SourcesList));
	}

	[Fact]
	public void SyncRecordsReplaceASourceInPlaceAndSetTheWholeOrderWithoutJournalling()
	{
		var vm = FirstRunWith("Website", out string name);
		int entries = MainViewModel.ReadJournal().Count;
		// A sync record for an existing name replaces that source at the index given, 1, with the
		// new address, and its journal entry is not marked to sync to other devices.
		TestApp.OnUI(() => vm.Sync_AddSourceCommand.Execute(new Tuple<string, string, string, double>(name, "Website", $"website|{name}|False|https://x.example/", 1)));
		Assert.Equal(new[] { "Device", name, "OneDrive", "Dropbox", "Google Drive" }, Names(vm.SourcesList));
		Assert.Equal("https://x.example/", ((WebsiteBookSource)vm.SourcesList[1].SourceModel).GetHomeUrl());
		Assert.False(Assert.Single(MainViewModel.ReadJournal().Skip(entries)).syncToOtherDevices);
		var order = new List<string> { "Google Drive", "Dropbox", "OneDrive", name, "Device" };
		// An order that leaves out a source cannot be applied.
		Assert.False(vm.Sync_SetSourceOrderCommand.CanExecute(order.Skip(1).ToList()));
		TestApp.OnUI(() => vm.Sync_SetSourceOrderCommand.Execute(order));
		Assert.Equal(order, Names(vm.SourcesFilteredList));
		Assert.Equal(new[] { 0, 1, 2, 3, 4 }, vm.SourcesList.Select(s => s.SourceIndex));
		// Setting the order adds no journal entry beyond the one from the sync add.
		Assert.Equal(entries + 1, MainViewModel.ReadJournal().Count);
	}

	[Fact]
	public void DeletingJournalsAndSurvivesRestartButTheLastFolderSourceStays()
	{
		var vm = FirstRunWith("Folder", out string second);
		TestApp.OnUI(() => vm.DeleteSourceCommand.Execute("Device"));
		Assert.Equal(new[] { "Device" }, Journal(ActionType.DeleteSource).Last());
		// Deleting the current first source makes the next one current.
		Assert.Equal("OneDrive", vm.CurrentSource.SourceName);
		// With Device gone the added folder is the last folder source, so it cannot be deleted and
		// executing the command anyway leaves it in place.
		Assert.False(vm.DeleteSourceCommand.CanExecute(second));
		TestApp.OnUI(() => vm.DeleteSourceCommand.Execute(second));
		Assert.Equal(new[] { "OneDrive", "Dropbox", "Google Drive", second }, Names(vm.SourcesFilteredList));
		Assert.Equal(new[] { 0, 1, 2, 3 }, vm.SourcesList.Select(s => s.SourceIndex));
		Assert.Equal(new[] { "OneDrive", "Dropbox", "Google Drive", second }, Names(RestartWhenSaved(vm).SourcesList));
	}

	[Fact]
	public void AFolderSourceListsItsBookFiles()
	{
		string folder = Directory.CreateTempSubdirectory("freda-folder").FullName;
		// Two book files and an image in a temporary folder; the popup must list the books first,
		// in name order, and leave out the image.
		foreach (string f in new[] { "a.txt", "cover.jpg", "b.epub" }) File.WriteAllText(Path.Combine(folder, f), "x");
		var vm = FirstRunWith("Folder", out string name);
		TestApp.OnUI(() => vm.EditSourceCommand.Execute(new List<object> { name, "folder", folder }));
		TestApp.OnUI(() => vm.OpenSourceCommand.Execute(name));
		var texts = TestApp.InTopPopup<Button>().Select(b => b.Text).ToList();
		Assert.Equal(new[] { "a.txt", "b.epub" }, texts.Take(2));
		Assert.DoesNotContain("cover.jpg", texts);
		TestApp.OnUI(() => FredaView.ClearPopup(FredaView.GetTopPopup(null)));
	}

	[Fact]
	public void GoogleDriveAndWebsitesOpenInTheBrowser()
	{
		var vm = FirstRunWith("Website", out string name);
		TestApp.OnUI(() => vm.EditSourceCommand.Execute(new List<object> { name, "website", "https://books.example/" }));
		TestApp.OnUI(() => vm.OpenSourceCommand.Execute(name));
		TestApp.OnUI(() => vm.OpenSourceCommand.Execute("Google Drive"));
		// Reads the host stub's list of opened addresses under its lock; the last two must be the
		// website's home address and the drive address, in the order opened.
		lock (DeviceHost.OpenedAddresses)
		{
			Assert.Equal(new[] { "https://books.example/", "https://drive.google.com/" }, DeviceHost.OpenedAddresses.TakeLast(2));
		}
	}

	[Fact]
	public void TheNavigatorBrowsesAStorageCardsFoldersSortsThemByDateAndGoesUpAndBack()
	{
		string card = Directory.CreateTempSubdirectory("freda-card").FullName;
		Directory.CreateDirectory(Path.Combine(card, "Sub"));
		File.WriteAllText(Path.Combine(card, "a.epub"), "x");
		File.WriteAllText(Path.Combine(card, "c.epub"), "x");
		// a.epub gets an older write time than c.epub, so sorting by date puts c first.
		File.SetLastWriteTime(Path.Combine(card, "a.epub"), new DateTime(2020, 1, 1));
		File.WriteAllText(Path.Combine(card, "Sub", "b.fb2"), "x");
		var vm = FirstRunWith("Folder", out _);
		// Added from a sync record at index 1, so Card is the second source.
		TestApp.OnUI(() => MainViewModel.AddSourceFromSyncRecord("Card", "StorageCard", "storagecard|Card|False|" + card, 1));
		Assert.Equal("Card", vm.SourcesList[1].SourceName);
		var page = TestApp.ShowSource("Card").page;
		// The folder comes first, then the files by title without extension.
		Assert.Equal(new[] { "Sub", "a", "c" }, vm.CurrentSource.Items.Select(e => e.Title));
		TestApp.OnUI(() => Touch.Use(page, "source/date", null));
		// The first tap on the date sort puts the newer file first; the second tap goes back to
		// name order.
		TestApp.WaitFor(() => !vm.CurrentSource.IsBusy && vm.CurrentSource.Items.Select(e => e.Title).SequenceEqual(new[] { "Sub", "c", "a" }));
		TestApp.OnUI(() => Touch.Use(page, "source/date", null));
		TestApp.WaitFor(() => !vm.CurrentSource.IsBusy && vm.CurrentSource.Items.Select(e => e.Title).SequenceEqual(new[] { "Sub", "a", "c" }));
		Assert.False(vm.CurrentSource.CanNavigateUp);
		// Tapping the folder entry opens it; the collection view must show the same items as the
		// view model.
		TestApp.OnUI(() => SourceNavigatorContentView.EntryTapped(vm.CurrentSource.Items[0]));
		TestApp.WaitFor(() => !vm.CurrentSource.IsBusy && vm.CurrentSource.CurrentEntryLabel == "Sub");
		Assert.Equal(new[] { "b" }, vm.CurrentSource.Items.Select(e => e.Title));
		var shown = ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<CollectionView>().Single().ItemsSource;
		Assert.Equal(new[] { "b" }, shown.Cast<SourceCatalogEntry>().Select(e => e.Title));
		Assert.True(vm.CurrentSource.CanNavigateUp && vm.CurrentSource.CanNavigateBack);
		// Back returns to the card's own folder, after which there is no further back.
		TestApp.OnUI(() => vm.CurrentSource.NavigateCommand.Execute("back"));
		TestApp.WaitFor(() => !vm.CurrentSource.IsBusy && vm.CurrentSource.CurrentEntryLabel == Path.GetFileName(card));
		Assert.False(vm.CurrentSource.CanNavigateBack);
	}
}
