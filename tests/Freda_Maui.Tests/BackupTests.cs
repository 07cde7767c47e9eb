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

	static BookViewModel Book() => TestApp.VM.LibraryList.FirstOrDefault(b => b.BookTitle == Title && b.Author == Author);

	/// <summary>A downloaded book with a cover, a series, a tag, a bookmark and a highlight, a changed setting and a preset.</summary>
	static void Setup()
	{
		var vm = TestApp.VM;
		string file = Path.Combine(App.CachedBookFilesFolder, Id + ".epub"), cover = Path.Combine(App.ThumbnailsFolder, Id + ".png");
		File.WriteAllBytes(file, DownloadTests.Epub(Title, Author));
		File.WriteAllBytes(cover, new byte[] { 1, 2, 3 });
		TestApp.OnUI(() =>
		{
			if (Book() == null)
				vm.AddBook(new BookViewModel { BookId = Id, BookTitle = Title, Author = Author },
					new List<object> { "FileExt", ".epub", "LocalFileName", file, "CoverImageString", cover, "Series", "Saga" }, false);
			vm.ApplyBookTagChanges(Book(), new List<string> { "kept" }, new List<string>(), false);
			vm.ApplySetting("linespacing", 170, false);
			vm.SavePresetCommand.Execute(Tuple.Create("Roomy", vm.CopyCurrentSettings()));
		});
		BookmarksStore.UpdateMarkRows<BookmarkRow>(Id, 0, 2, r => new BookmarkRow(Id, 0, 2, "text", "a note", "", "", 1, 2, "", 3, "", 4));
		BookmarksStore.UpdateMarkRows<HighlightRow>(Id, 0, 1, r => new HighlightRow(Id, 0, 1, 2, 3, "", 3, "", 9));
	}

	/// <summary>Runs the backup or restore command and waits for its end; the log lines are gathered.</summary>
	static bool Run(FredaCommand command, BackupParameters p, List<string> log)
	{
		bool? done = null;
		p.OnCompleted = ok => done = ok;
		p.logger = (level, msg) => { lock (log) log.Add(level + ": " + msg); };
		TestApp.OnUI(() => command.Execute(p));
		TestApp.WaitFor(() => done != null);
		TestApp.WaitFor(() => true);
		return done.Value;
	}

	/// <summary>Leaves the app as the other tests expect it: without the book, its preset, the source and the setting.</summary>
	static void Cleanup(string source = null)
	{
		var vm = TestApp.VM;
		TestApp.OnUI(() =>
		{
			if (source != null) vm.Sync_DeleteSourceCommand.Execute(source);
			if (Book() is { } b) vm.Sync_DeleteBookCommand.Execute(b.BookId);
			vm.Sync_DeletePresetCommand.Execute("Roomy");
			vm.ApplySetting("linespacing", new Settings()["linespacing"].value, false);
		});
		TestApp.WaitFor(() => Book() == null && !vm.GetPresetDescriptions().Any());
	}

	static string Folder() => Path.Combine(Path.GetTempPath(), "freda-backup-" + Guid.NewGuid().ToString("N"));

	[Fact]
	public void BackupToALocalFolderWritesTheJournalBookFilesAndCoversLeavingOutUncheckedParts()
	{
		Setup();
		string folder = Folder(), journal = Path.Combine(folder, "backup.jnl"), log = null;
		var lines = new List<string>();
		Assert.True(Run(TestApp.VM.CreateBackupCommand, new BackupParameters { location = journal, includeSources = false }, lines));

		var entries = new List<FredaJournalEntry>();
		using (var r = new BinaryReader(File.OpenRead(journal)))
			while (r.BaseStream.Position < r.BaseStream.Length) entries.Add(FredaJournalEntry.Read(r));
		var mine = entries.Where(e => e.args.Count > 2 && e.args[1] == Title).Select(e => e.actionType).ToList();
		Assert.Equal(new[] { FredaJournalEntry.ActionType.AssignBookAttributes, FredaJournalEntry.ActionType.AddBookTags, FredaJournalEntry.ActionType.LoadBook,
			FredaJournalEntry.ActionType.AddBookmark, FredaJournalEntry.ActionType.AddHighlight }, mine);
		Assert.Contains(entries, e => e.actionType == FredaJournalEntry.ActionType.AddBook && e.args[0] == Id);
		Assert.Contains(entries, e => e.actionType == FredaJournalEntry.ActionType.ApplySettings);
		Assert.Contains(entries, e => e.actionType == FredaJournalEntry.ActionType.SavePreset && e.args[0] == "Roomy");
		Assert.DoesNotContain(entries, e => e.actionType == FredaJournalEntry.ActionType.AddSource);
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
		BookmarksStore.DeleteBookmarkRows(Id);

		Assert.True(Run(vm.LoadBackupCommand, new BackupParameters { location = journal }, log));
		var bvm = Book();
		Assert.NotNull(bvm);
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
		Assert.False(Run(vm.LoadBackupCommand, new BackupParameters { location = Path.Combine(Folder(), "none.jnl") }, log));
		Assert.Contains(log, l => l.StartsWith("ERROR"));

		Cleanup(source);
	}

	[Fact]
	public void BackupToOneDriveAndRestoreFromItBringBackTheBookWithItsFileAndCover()
	{
		Setup();
		var vm = TestApp.VM;
		byte[] epub = File.ReadAllBytes(Book().LocalFileName);
		OneDriveConnector.SignInAsync(false).Wait();
		var log = new List<string>();
		Assert.True(Run(vm.CreateBackupCommand, new BackupParameters { location = "test-backup.jnl", includeSources = false, includeSettings = false }, log));
		string save = Path.Combine(DeviceHost.CloudServer.Folder, "freda", "save");
		Assert.True(File.Exists(Path.Combine(save, "test-backup.jnl")));
		Assert.True(File.Exists(Path.Combine(save, "books", JournalSyncAction.GetSafeFileName(Title, Author, true, ".epub"))));
		Assert.True(File.Exists(Path.Combine(save, "thumbnails", JournalSyncAction.GetSafeFileName(Title, Author, true, ".png"))));

		TestApp.OnUI(() => vm.Sync_DeleteBookCommand.Execute(Id));
		TestApp.WaitFor(() => Book() == null);
		Assert.True(Run(vm.LoadBackupCommand, new BackupParameters { location = "test-backup.jnl" }, log));
		var bvm = Book();
		Assert.StartsWith("skydrive:/", bvm.BookURI);
		TestApp.WaitFor(() => File.Exists(bvm.LocalFileName ?? ""));
		Assert.Equal(epub, File.ReadAllBytes(bvm.LocalFileName));
		Assert.Contains(JournalSyncAction.GetSafeFileName(Title, Author, true, ".png"), bvm.CoverImageString);
		Cleanup();
	}

	[Fact]
	public void TheBackupPageRestoresBookmarksAndHighlightsFromALegacyXmlFile()
	{
		Setup();
		string folder = Folder(), file = Path.Combine(Directory.CreateDirectory(folder).FullName, "bookmarks.xml");
		var backup = new HighlightsAndBookmarksBackup();
		backup.BookmarkEntries.Add(new BookmarkBackupEntry { BookTitle = Title, BookAuthor = Author, ChapterNumber = 1, WordNumber = 7, Annotation = "old note" });
		backup.HighlightEntries.Add(new HighlightBackupEntry { BookTitle = Title, BookAuthor = Author, Chapter = 1, Word = 9, HighlightLength = 3 });
		using (var w = File.Create(file)) new XmlSerializer(typeof(HighlightsAndBookmarksBackup)).Serialize(w, backup);

		var before = Shell.Current.CurrentPage;
		FredaPageNavigation.GoTo("backuprestore");
		TestApp.WaitFor(() => Shell.Current.CurrentPage is BackupRestorePage);
		SettingsTests.Use("backup/location", "1");
		SettingsTests.Use("backup/folder", folder);
		SettingsTests.Use("backup/file", "bookmarks.xml");
		SettingsTests.Use("backup/legacy");
		TestApp.WaitFor(() => BookmarksStore.GetHighlightRows(Id).Count() == 2);
		Assert.Contains(BookmarksStore.GetBookmarkRows(Id), r => r.ChapterNumber == 1 && r.WordNumber == 7 && r.Annotation == "old note");
		TestApp.OnUI(() => Shell.Current.SendBackButtonPressed());
		TestApp.WaitFor(() => Shell.Current.CurrentPage == before);
		Cleanup();
	}
}
