/*
 * Exercises backup, restore and journal sync against the shared test app. Most tests seed a book
 * with its marks, a setting and a preset through Setup, then run CreateBackupCommand or
 * LoadBackupCommand through Run. They check the journal, the copied files and the restored state,
 * and undo their changes through Cleanup so that later tests find the library unchanged. One test
 * restores a legacy XML file through the backup page. The last two tests act as separate devices:
 * one does so by switching data folders with TestApp.Restart, the other by writing device journals
 * by hand.
 */
using Freda_Maui.Model;
using System.Xml.Serialization;
using Freda_Maui.Stubs.Host;
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Tests;

public class BackupTests
{
	const string Id = "backup-test", Title = "Backed Up", Author = "Ann Author";

	/// <summary>
	/// Finds the book by title and author rather than by BookId, so the lookup does not depend on
	/// which id a restore gives the book; Cleanup deletes by the id the found book carries.
	/// </summary>
	static BookViewModel Book() => TestApp.VM.LibraryList.FirstOrDefault(b => b.BookTitle == Title && b.Author == Author);

	/// <summary>A downloaded book with a cover, a series, a tag, a bookmark and a highlight, a changed setting and a preset.</summary>
	static void Setup()
	{
		var vm = TestApp.VM;
		// Both files are named after Id in the app's own book and thumbnail folders, and their
		// paths are handed to AddBook as LocalFileName and CoverImageString.
		string file = Path.Combine(App.CachedBookFilesFolder, Id + ".epub"), cover = Path.Combine(App.ThumbnailsFolder, Id + ".png");
		File.WriteAllBytes(file, DownloadTests.Epub(Title, Author));
		File.WriteAllBytes(cover, new byte[] { 1, 2, 3 });
		TestApp.OnUI(() =>
		{
			// Adds the row only when no earlier run left it in place, so Setup can run twice
			// without a duplicate book; the list pairs each attribute name with its value.
			if (Book() == null)
				vm.AddBook(new BookViewModel { BookId = Id, BookTitle = Title, Author = Author },
					new List<object> { "FileExt", ".epub", "LocalFileName", file, "CoverImageString", cover, "Series", "Saga" }, false);
			// The tag "kept" is what the restore test looks for afterwards.
			vm.ApplyBookTagChanges(Book(), new List<string> { "kept" }, new List<string>(), false);
			// 170 differs from the default, and the restore test sets 100 before restoring, so a
			// value of 170 afterwards can only have come from the journal.
			vm.ApplySetting("linespacing", 170, false);
			// Saves the current settings as the preset "Roomy", which Cleanup deletes again.
			vm.SavePresetCommand.Execute(Tuple.Create("Roomy", vm.CopyCurrentSettings()));
		});
		// The lambda ignores the existing row and writes a fixed bookmark whose annotation, "a
		// note", is checked after restore.
		BookmarksStore.UpdateMarkRows<BookmarkRow>(Id, 0, 2, r => new BookmarkRow(Id, 0, 2, "text", "a note", "", "", 1, 2, "", 3, "", 4));
		// Exactly one highlight is expected back after a restore.
		BookmarksStore.UpdateMarkRows<HighlightRow>(Id, 0, 1, r => new HighlightRow(Id, 0, 1, 2, 3, "", 3, "", 9));
	}

	/// <summary>Runs the backup or restore command and waits for its end; the log lines are gathered.</summary>
	static bool Run(FredaCommand command, BackupParameters p, List<string> log)
	{
		// Stays null until OnCompleted reports, which is what the wait below polls for.
		bool? done = null;
		p.OnCompleted = ok => done = ok;
		// Each line is stored as "level: message", so tests can spot failures with
		// StartsWith("ERROR"); appends happen under a lock on the list.
		p.logger = (level, msg) => { lock (log) log.Add(level + ": " + msg); };
		// The command is executed on the UI thread; completion is reported later through
		// OnCompleted.
		TestApp.OnUI(() => command.Execute(p));
		TestApp.WaitFor(() => done != null);
		TestApp.WaitFor(() => true);
		// True when the command reported success, false when it failed.
		return done.Value;
	}

	/// <summary>Leaves the app as the other tests expect it: without the book, its preset, the source and the setting.</summary>
	static void Cleanup(string source = null)
	{
		var vm = TestApp.VM;
		TestApp.OnUI(() =>
		{
			// A source is deleted only when the test passes its name.
			if (source != null) vm.Sync_DeleteSourceCommand.Execute(source);
			if (Book() is { } b) vm.Sync_DeleteBookCommand.Execute(b.BookId);
			vm.Sync_DeletePresetCommand.Execute("Roomy");
			// Resets linespacing to the value a fresh Settings holds.
			vm.ApplySetting("linespacing", new Settings()["linespacing"].value, false);
		});
		// Waits until the book is gone and no preset descriptions remain at all.
		TestApp.WaitFor(() => Book() == null && !vm.GetPresetDescriptions().Any());
	}

	/// <summary>
	/// Returns a unique path under the temp folder without creating it; the backup writes into it,
	/// and the legacy test creates it itself.
	/// </summary>
	static string Folder() => Path.Combine(Path.GetTempPath(), "freda-backup-" + Guid.NewGuid().ToString("N"));

	[Fact]
	public void BackupToALocalFolderWritesTheJournalBookFilesAndCoversLeavingOutUncheckedParts()
	{
		Setup();
		string folder = Folder(), journal = Path.Combine(folder, "backup.jnl"), log = null;
		var lines = new List<string>();
		// With includeSources false, the journal must hold no AddSource entry.
		Assert.True(Run(TestApp.VM.CreateBackupCommand, new BackupParameters { location = journal, includeSources = false }, lines));

		var entries = new List<FredaJournalEntry>();
		// The journal is a plain run of entries, read one after another until the stream ends.
		using (var r = new BinaryReader(File.OpenRead(journal)))
			while (r.BaseStream.Position < r.BaseStream.Length) entries.Add(FredaJournalEntry.Read(r));
		// Keeps only entries with more than two arguments whose second argument is the title;
		// their action types must appear in exactly this order.
		var mine = entries.Where(e => e.args.Count > 2 && e.args[1] == Title).Select(e => e.actionType).ToList();
		Assert.Equal(new[] { FredaJournalEntry.ActionType.AssignBookAttributes, FredaJournalEntry.ActionType.AddBookTags, FredaJournalEntry.ActionType.LoadBook,
			FredaJournalEntry.ActionType.AddBookmark, FredaJournalEntry.ActionType.AddHighlight }, mine);
		// The AddBook entry carries the book id as its first argument.
		Assert.Contains(entries, e => e.actionType == FredaJournalEntry.ActionType.AddBook && e.args[0] == Id);
		Assert.Contains(entries, e => e.actionType == FredaJournalEntry.ActionType.ApplySettings);
		Assert.Contains(entries, e => e.actionType == FredaJournalEntry.ActionType.SavePreset && e.args[0] == "Roomy");
		Assert.DoesNotContain(entries, e => e.actionType == FredaJournalEntry.ActionType.AddSource);
		// Book files and covers are copied into "books" and "thumbnails" under a name made from
		// title, author and extension.
		Assert.True(File.Exists(Path.Combine(folder, "books", JournalSyncAction.GetSafeFileName(Title, Author, true, ".epub"))));
		Assert.True(File.Exists(Path.Combine(folder, "thumbnails", JournalSyncAction.GetSafeFileName(Title, Author, true, ".png"))));
		log = string.Join("\n", lines);
		Assert.Contains("completed backup actions", log);
		Cleanup();
	}

	[Fact]
	public void RestoreFromALocalFolderBringsBackTheBookItsFileBookmarksSettingsPresetsAndSources()
	{
		Setup();
		var vm = TestApp.VM;
		string source = null;
		// Adds a folder source; because includeSources is left unset here, the journal is expected
		// to carry it back.
		TestApp.OnUI(() => source = MainViewModel.AddFolderSource());
		string journal = Path.Combine(Folder(), "backup.jnl");
		var log = new List<string>();
		Assert.True(Run(vm.CreateBackupCommand, new BackupParameters { location = journal }, log));

		// the device forgets it all
		TestApp.OnUI(() =>
		{
			vm.Sync_DeleteBookCommand.Execute(Id);
			vm.Sync_DeleteSourceCommand.Execute(source);
			vm.Sync_DeletePresetCommand.Execute("Roomy");
			vm.ApplySetting("linespacing", 100, false);
		});
		TestApp.WaitFor(() => Book() == null);
		// The rows are removed directly, so the bookmark found after restore can only have come
		// from the journal.
		BookmarksStore.DeleteBookmarkRows(Id);

		Assert.True(Run(vm.LoadBackupCommand, new BackupParameters { location = journal }, log));
		var bvm = Book();
		Assert.NotNull(bvm);
		// The book file arrives after the command reports completion, so the test waits for it.
		TestApp.WaitFor(() => File.Exists(bvm.LocalFileName ?? ""));
		Assert.Equal("Saga", bvm.Series);
		Assert.Contains("kept", bvm.Tags);
		Assert.Contains(JournalSyncAction.GetSafeFileName(Title, Author, true, ".png"), bvm.CoverImageString);
		Assert.Equal("a note", Assert.Single(BookmarksStore.GetBookmarkRows(bvm.BookId)).Annotation);
		Assert.Single(BookmarksStore.GetHighlightRows(bvm.BookId));
		Assert.Equal(170, Convert.ToInt32(vm.GetSettingValue("linespacing")));
		Assert.Contains(vm.GetPresetDescriptions(), p => p.Name == "Roomy");
		Assert.NotNull(vm.GetSourceViewModel(source));

		// a journal that is not there is reported
		log.Clear();
		// A journal path that does not exist makes Run return false and log at least one ERROR
		// line.
		Assert.False(Run(vm.LoadBackupCommand, new BackupParameters { location = Path.Combine(Folder(), "none.jnl") }, log));
		Assert.Contains(log, l => l.StartsWith("ERROR"));

		Cleanup(source);
	}

	[Fact]
	public void ARestoredTextBookKeepsTheTitleOfItsRowAndItsBookmarks()
	{
		var vm = TestApp.VM;
		const string id = "backup-txt", title = "Plain Notes";
		string file = Path.Combine(App.CachedBookFilesFolder, id + ".txt"), journal = Path.Combine(Folder(), "backup.jnl");
		File.WriteAllText(file, "Some plain notes.");
		TestApp.OnUI(() => vm.AddBook(new BookViewModel { BookId = id, BookTitle = title, Author = Author }, new List<object> { "FileExt", ".txt", "LocalFileName", file }, false));
		BookmarksStore.UpdateMarkRows<BookmarkRow>(id, 0, 1, r => new BookmarkRow(id, 0, 1, "plain", "a note", "", "", 1, 2, "", 3, "", 5));
		var log = new List<string>();
		// Leaves out sources and settings, so only the book and its bookmark are journaled.
		Assert.True(Run(vm.CreateBackupCommand, new BackupParameters { location = journal, includeSources = false, includeSettings = false }, log));
		TestApp.OnUI(() => vm.Sync_DeleteBookCommand.Execute(id));
		BookmarksStore.DeleteBookmarkRows(id);

		Assert.True(Run(vm.LoadBackupCommand, new BackupParameters { location = journal }, log));
		// Looks the book up by author and extension rather than by title, so a wrong restored
		// title is still found and then fails the next check.
		var bvm = Assert.Single(vm.LibraryList, b => b.Author == Author && b.FileExt == ".txt");
		Assert.Equal(title, bvm.BookTitle);
		Assert.Equal("a note", Assert.Single(BookmarksStore.GetBookmarkRows(bvm.BookId)).Annotation);
		// This test seeds no preset or settings, so it deletes its own book instead of calling
		// Cleanup.
		TestApp.OnUI(() => vm.Sync_DeleteBookCommand.Execute(bvm.BookId));
	}

	[Fact]
	public void BackupToOneDriveAndRestoreFromItBringBackTheBookWithItsFileAndCover()
	{
		Setup();
		var vm = TestApp.VM;
		// The original bytes are kept so the downloaded copy can be compared byte for byte.
		byte[] epub = File.ReadAllBytes(Book().LocalFileName);
		OneDriveConnector.SignInAsync(false).Wait();
		var log = new List<string>();
		// After sign-in, a bare file name as the location is expected to land in the cloud
		// server's freda/save folder, as the next checks confirm.
		Assert.True(Run(vm.CreateBackupCommand, new BackupParameters { location = "test-backup.jnl", includeSources = false, includeSettings = false }, log));
		string save = Path.Combine(DeviceHost.CloudServer.Folder, "freda", "save");
		Assert.True(File.Exists(Path.Combine(save, "test-backup.jnl")));
		Assert.True(File.Exists(Path.Combine(save, "books", JournalSyncAction.GetSafeFileName(Title, Author, true, ".epub"))));
		Assert.True(File.Exists(Path.Combine(save, "thumbnails", JournalSyncAction.GetSafeFileName(Title, Author, true, ".png"))));

		TestApp.OnUI(() => vm.Sync_DeleteBookCommand.Execute(Id));
		TestApp.WaitFor(() => Book() == null);
		Assert.True(Run(vm.LoadBackupCommand, new BackupParameters { location = "test-backup.jnl" }, log));
		var bvm = Book();
		// The restored book points at the cloud copy through a skydrive URI.
		Assert.StartsWith("skydrive:/", bvm.BookURI);
		TestApp.WaitFor(() => File.Exists(bvm.LocalFileName ?? ""));
		Assert.Equal(epub, File.ReadAllBytes(bvm.LocalFileName));
		Assert.Contains(JournalSyncAction.GetSafeFileName(Title, Author, true, ".png"), bvm.CoverImageString);

		// an upload that fails on the network ends the backup as failed and leaves no staged journal behind
		string graph = StorageHelper.GetSetting("onedrive_graph_url", "");
		// Snapshot of staged journals in the temp folder before the failing run.
		var staged = Directory.GetFiles(App.TempFolder, "*.jnl");
		// Points Graph calls at port 1 on the loopback address, where nothing answers; the finally
		// block restores the old URL so later tests reach the server.
		StorageHelper.StoreSetting("onedrive_graph_url", "http://127.0.0.1:1/graph/v1.0", true);
		try
		{
			Assert.False(Run(vm.CreateBackupCommand, new BackupParameters { location = "test-backup.jnl", includeSources = false, includeSettings = false }, log));
		}
		finally { StorageHelper.StoreSetting("onedrive_graph_url", graph, true); }
		// The same .jnl files must remain in the temp folder as before the failed run.
		Assert.Equal(staged, Directory.GetFiles(App.TempFolder, "*.jnl"));
		Cleanup();
	}

	[Fact]
	public void TheBackupPageRestoresBookmarksAndHighlightsFromALegacyXmlFile()
	{
		Setup();
		// Unlike the other tests, this one creates the folder itself, since it writes the XML file
		// before anything else runs.
		string folder = Folder(), file = Path.Combine(Directory.CreateDirectory(folder).FullName, "bookmarks.xml");
		var backup = new HighlightsAndBookmarksBackup();
		backup.BookmarkEntries.Add(new BookmarkBackupEntry { BookTitle = Title, BookAuthor = Author, ChapterNumber = 1, WordNumber = 7, Annotation = "old note" });
		backup.HighlightEntries.Add(new HighlightBackupEntry { BookTitle = Title, BookAuthor = Author, Chapter = 1, Word = 9, HighlightLength = 3 });
		// Written with XmlSerializer for the same backup type that the page reads back.
		using (var w = File.Create(file)) new XmlSerializer(typeof(HighlightsAndBookmarksBackup)).Serialize(w, backup);

		var before = Shell.Current.CurrentPage;
		FredaPageNavigation.GoTo("backuprestore");
		TestApp.WaitFor(() => Shell.Current.CurrentPage is BackupRestorePage);
		// Sets the page's location, folder and file as a user would, then triggers the legacy
		// restore.
		SettingsTests.Use("backup/location", "1");
		SettingsTests.Use("backup/folder", folder);
		SettingsTests.Use("backup/file", "bookmarks.xml");
		SettingsTests.Use("backup/legacy");
		// Two highlights are expected: the one from Setup plus the one restored from the file.
		TestApp.WaitFor(() => BookmarksStore.GetHighlightRows(Id).Count() == 2);
		Assert.Contains(BookmarksStore.GetBookmarkRows(Id), r => r.ChapterNumber == 1 && r.WordNumber == 7 && r.Annotation == "old note");

		// a file that is no backup is reported as not restored
		List<SyncLogEntry> Log() => TestApp.OnUI(() => Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<CollectionView>()
			.SelectMany(v => v.ItemsSource.Cast<SyncLogEntry>()).ToList());
		// The page's CollectionViews list SyncLogEntry items; a line ending in "restored" marks
		// the end of the first restore.
		TestApp.WaitFor(() => Log().Any(e => e.message.EndsWith("restored")));
		// Counted before the bad file is tried, so the wait below can notice the new line.
		int lines = Log().Count;
		File.WriteAllText(Path.Combine(folder, "notes.xml"), "not a backup");
		SettingsTests.Use("backup/file", "notes.xml");
		SettingsTests.Use("backup/legacy");
		TestApp.WaitFor(() => Log().Count > lines);
		Assert.Equal("ERROR", Log().Last().level);
		// Going back must return to the page shown before the test.
		TestApp.OnUI(() => Shell.Current.SendBackButtonPressed());
		TestApp.WaitFor(() => Shell.Current.CurrentPage == before);
		Cleanup();
	}

	/// <summary>
	/// Two devices (two data folders) with the same local folder as the panel's location and autosync on: while premium
	/// features are locked nothing syncs; once unlocked, what the first changes reaches the second (the first syncs as its reader is left, the second as it starts),
	/// and only once.
	/// </summary>
	[Fact]
	public void TwoDevicesWithAutosyncOnSyncTheirJournalsThroughTheSameFolder()
	{
		// Makes sure the app is running before the data folder is saved.
		_ = TestApp.App;
		// The original data folder is kept so that the finally block can return to it.
		string home = DeviceHost.DataFolder, folder = Folder();
		var books = new[] { ("sync-1", "Synced", "Ann", new string[0]), ("sync-2", "Gone", "Bob", new string[0]) };
		// what the device left saves after a delay (300 ms) lands in its own folder before the next device starts
		MainViewModel SwitchTo(string data, params (string, string, string, string[])[] b) => TestApp.Restart(() => { Thread.Sleep(400); DeviceHost.Install(data); }, b);
		// Runs an automatic sync on the UI thread and returns its result.
		bool Sync() => TestApp.OnUI(() => FredaJournal.AutoSyncAsync()).Result;
		// Turns autosync on through the command; while premium features are locked, this shows the
		// premium popup.
		void Autosync(MainViewModel vm) => TestApp.OnUI(() => vm.ApplySettingCommand.Execute(Tuple.Create("autosync", (object)true)));
		MainViewModel Device()
		{
			// Each device gets its own new data folder but shares the same sync folder.
			var vm = SwitchTo(Folder(), books);
			FredaPageNavigation.GoTo("backuprestore");
			TestApp.WaitFor(() => Shell.Current.CurrentPage is BackupRestorePage);
			SettingsTests.Use("backup/location", "1");
			SettingsTests.Use("backup/folder", folder);
			TestApp.OnUI(() => Shell.Current.SendBackButtonPressed());
			return vm;
		}

		try
		{
			var first = Device();
			Autosync(first);
			// While locked, autosync shows the premium message, sync reports false, and the shared
			// folder is never created.
			LicenceTests.WaitForPopupWith(LicenceTests.Text("PremiumFeature_AutosyncMessage"));
			LicenceTests.CloseAllPopups();
			Assert.False(Sync());
			Assert.False(Directory.Exists(folder));
			// Premium features are unlocked only for the scope of this block.
			using (TestApp.PremiumFeaturesUnlocked())
			{
				// Opens the reader so that the back press below leaves it.
				TestApp.Open();
				TestApp.OnUI(() =>
				{
					first.ApplyBookTagChanges(first.LibraryList.First(b => b.BookId == "sync-1"), new List<string> { "shared" }, new List<string>(), true);
					first.ApplySettingCommand.Execute(Tuple.Create("linespacing", (object)150));
					first.DeleteBookCommand.Execute("sync-2");
				});
				// leaving the reader syncs: the first device's journal is written to the folder
				TestApp.OnUI(() => Shell.Current.SendBackButtonPressed());
				// The journal is named after the device id; the wait also lets journal work finish
				// before the device is switched.
				TestApp.WaitFor(() => File.Exists(Path.Combine(folder, App.MyDeviceId + ".jnl")) && !FredaJournal.DoingJournalWork);

				var second = Device();
				// The second device must see premium unlocked before its autosync setting takes
				// effect.
				TestApp.WaitFor(() => !second.PremiumFeaturesLocked);
				Autosync(second);
				// Restarting makes the second device sync as it starts.
				second = TestApp.Restart();
				BookViewModel Synced() => second.LibraryList.First(b => b.BookId == "sync-1");
				// All three changes from the first device must arrive: the tag, linespacing 150
				// and the deleted book.
				TestApp.WaitFor(() => Synced().Tags.Contains("shared") && Equals(second.GetSettingValue("linespacing"), 150) && second.LibraryList.All(b => b.BookId != "sync-2"));

				TestApp.OnUI(() => { second.ApplySetting("linespacing", 120, false); second.ApplyBookTagChanges(Synced(), new List<string>(), new List<string> { "shared" }, false); });
				// After its own later changes, the second device syncs again; 120 and the removed
				// tag must survive, showing the first device's entries are not applied a second
				// time.
				Assert.True(Sync());
				Assert.Equal(120, second.GetSettingValue("linespacing"));
				Assert.DoesNotContain("shared", Synced().Tags);
			}
		}
		finally
		{
			// Switches back to the original data folder, even when an assertion failed.
			SwitchTo(home);
		}
	}

	/// <summary>
	/// A sync's merge rules: a deletion from one device is dropped while another device still changes the book, and a
	/// rename from one device amends the later actions of another on the old title.
	/// </summary>
	[Fact]
	public void ASyncDropsADeletionAnotherDeviceStillNeedsAndAmendsActionsOnARenamedBook()
	{
		var vm = TestApp.Restart(("rule-1", "Rule kept", "Ann", new string[0]), ("rule-2", "Rule old", "Bob", new string[0]));
		string folder = Directory.CreateDirectory(Folder()).FullName;
		// Timestamps one second apart fix the order of the entries across both devices.
		var t = DateTime.UtcNow;
		void Journal(string device, params FredaJournalEntry[] entries)
		{
			// Each device's journal is a file named after its device id in the shared folder.
			using var w = new BinaryWriter(File.Create(Path.Combine(folder, device + ".jnl")));
			foreach (var e in entries) e.Write(w);
		}
		// Device A deletes rule-1 and renames rule-2 from "Rule old" to "Rule new".
		Journal("0000000A",
			new(FredaJournalEntry.ActionType.DeleteBook, true, new List<string> { "rule-1", "Rule kept", "Ann" }, t),
			new(FredaJournalEntry.ActionType.AssignBookAttributes, true, new List<string> { "rule-2", "Rule old", "Bob", "BookTitle", "Rule new" }, t.AddSeconds(1)));
		// Device B later tags both books, still using the old title of rule-2.
		Journal("0000000B",
			new(FredaJournalEntry.ActionType.AddBookTags, true, new List<string> { "rule-1", "Rule kept", "Ann", "still-read" }, t.AddSeconds(2)),
			new(FredaJournalEntry.ActionType.AddBookTags, true, new List<string> { "rule-2", "Rule old", "Bob", "renamed" }, t.AddSeconds(3)));

		// Merges the two journals in the folder, using a logger that discards its lines.
		Assert.True(TestApp.OnUI(() => FredaJournal.SyncAsync(folder, (level, msg) => { })).Result);
		// The deletion is dropped because device B still changes the book afterwards.
		Assert.Contains("still-read", vm.LibraryList.First(b => b.BookId == "rule-1").Tags);
		var renamed = vm.LibraryList.First(b => b.BookId == "rule-2");
		// The rename is applied, and B's tag on the old title still reaches the renamed book.
		Assert.Equal("Rule new", renamed.BookTitle);
		Assert.Contains("renamed", renamed.Tags);
		TestApp.OnUI(() => { vm.Sync_DeleteBookCommand.Execute("rule-1"); vm.Sync_DeleteBookCommand.Execute("rule-2"); });
	}
}
