/*
 * Keeps this device's library, sources, settings and presets in step with other devices by
 * exchanging journal files in a shared folder or on OneDrive. SyncAsync writes this device's
 * journal, reads the others, and turns every entry into actions through
 * CreateActionsForJournalEntry. Each action then places itself into a replay list through
 * AddAndCondenseActions, in time order, and only the other devices' actions are replayed. The
 * newest tick read from each device is stored so that later syncs skip those entries. The same
 * action classes also serve backups, where JournalSyncActionBook_EnsureBackupExists copies a
 * book's file and cover beside the backup journal.
 */
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model;

/// <summary>
/// Syncs this device's journal with the other devices'; DoingJournalWork keeps a restore and a journal sync from
/// running at once.
/// </summary>
public static class FredaJournal
{
	/// <summary>
	/// Set when SyncAsync starts and cleared in its finally block, so it is false again after
	/// success, failure or an exception.
	/// </summary>
	public static bool DoingJournalWork { get; set; }

	/// <summary>
	/// With the autosync setting on and premium features unlocked, syncs at the backup panel's location; else does
	/// nothing and gives false.
	/// </summary>
	public static Task<bool> AutoSyncAsync()
	{
		var vm = MainViewModel.Instance;
		string folder = Freda_Maui.View.BackupRestoreContentView.SyncFolder;
		// "is not true" also catches a null view model or a setting that is missing or not a bool.
		// A null folder stops the sync, while "" still selects OneDrive.
		if (vm?.GetSettingValue("autosync") is not true || vm.PremiumFeaturesLocked || folder == null) return Task.FromResult(false);
		// Joins level and message into one app log line, e.g. "INFO: journal sync: completed".
		return SyncAsync(folder, (level, message) => App.LogMessage(level + ": " + message));
	}

	/// <summary>
	/// Writes this device's journal to the folder (OneDrive's freda/save when it is "") as &lt;device id&gt;.jnl, then
	/// reads the other devices' journals there. Their entries for other devices that are newer than the last one
	/// applied from each device, and this device's own entries, become actions that in time order build the replay
	/// list by their rules (the actions still to come are the review list); those of other devices are replayed
	/// as a restore replays them.
	/// </summary>
	public static async Task<bool> SyncAsync(string folder, Action<string, string> logger)
	{
		// A second request returns false at once instead of waiting for the running job.
		if (DoingJournalWork)
		{
			logger("INFO", "*** journal sync: skipped, another journal job is running");
			return false;
		}
		DoingJournalWork = true;
		bool oneDrive = folder == "";
		var cts = new CancellationTokenSource();
		// The Guid in "N" form gives a temp name unique to this call. The same temp file is reused
		// for the upload and for each download, and the finally block deletes it.
		string mine = App.MyDeviceId + ".jnl", temp = Path.Combine(App.TempFolder, $"{Guid.NewGuid():N}.jnl");
		try
		{
			logger("INFO", "*** journal sync: writing this device's journal to " + (oneDrive ? "OneDrive" : folder) + " as " + mine);
			// For a local folder, CreateDirectory makes it when missing and gives its full path.
			// For OneDrive, the upload happens only when CopyJournal reports success.
			if (!oneDrive)
				MainViewModel.CopyJournal(Path.Combine(Directory.CreateDirectory(folder).FullName, mine));
			else if (MainViewModel.CopyJournal(temp))
				await OneDriveConnector.UploadFileAsync("freda/save/" + mine, temp, null, cts.Token);

			var journals = new Dictionary<string, List<FredaJournalEntry>>();
			// saveId "" means OneDrive has no save folder, so no journals are listed; locally
			// saveId stays null and is unused.
			string saveId = oneDrive ? await OneDriveConnector.GetIdForFileAsync("freda/save", cts.Token) : null;
			var names = !oneDrive ? Directory.GetFiles(folder).Select(Path.GetFileName).ToList()
				: saveId == "" ? new List<string>() : (await OneDriveConnector.ListFolderAsync(saveId, cts.Token)).entries.Select(e => e.name).ToList();
			// Only names of exactly eight uppercase hex digits plus ".jnl" pass, and this device's
			// own file is skipped; "0A1B2C3D.jnl" passes, while "0a1b2c3d.jnl" does not.
			foreach (string name in names.Where(n => n != mine && System.Text.RegularExpressions.Regex.IsMatch(n, "^[0-9A-F]{8}\\.jnl$")))
			{
				// A failed download skips that device. Because the device then has no entry in
				// journals, its stored tick is not advanced.
				if (oneDrive && !await OneDriveConnector.DownloadFileByPathAsync("freda/save/" + name, temp, null, cts.Token))
				{
					logger("ERROR", ":: journal sync: can't download the journal " + name);
					continue;
				}
				// Keyed by the eight-digit device id. With OneDrive the temp file is read right
				// after its download, before the next download overwrites it.
				journals[name.Substring(0, 8)] = MainViewModel.ReadJournal(oneDrive ? temp : Path.Combine(folder, name));
			}

			// This device's own entries get needsToBeApplied false, so they shape condensing but
			// are never replayed. "?? new()" covers entries that produce no actions.
			var actions = MainViewModel.ReadJournal().SelectMany(e => JournalSyncAction.CreateActionsForJournalEntry(e, App.MyDeviceId, false, false, logger) ?? new()).ToList();
			foreach (var (device, entries) in journals)
			{
				long last = StorageHelper.GetSettingLong("journalsync_" + device, 0);
				// Only entries flagged for other devices and strictly newer than the stored tick
				// count; with last = 100, entries at 90, 100 and 120 give only 120.
				foreach (var e in entries.Where(e => e.syncToOtherDevices && e.timeStamp.Ticks > last))
					actions.AddRange(JournalSyncAction.CreateActionsForJournalEntry(e, device, true, false, logger) ?? new());
			}
			// OrderBy is stable, so actions with equal times keep their build order, e.g. an
			// OpenBook's file check before its position change.
			var review = actions.OrderBy(a => a.timeStamp).ToList();
			var replay = new List<JournalSyncAction>();
			// Each action is taken from the front and decides itself whether and how it joins
			// replay; review is passed so that it can see the actions still to come.
			while (review.Count > 0)
			{
				var action = review[0];
				review.RemoveAt(0);
				action.AddAndCondenseActions(replay, review, logger);
			}

			// Only other devices' surviving actions are performed.
			var toDo = replay.Where(a => a.needsToBeApplied).ToList();
			logger("INFO", $"journal sync: {toDo.Count} actions of {journals.Count} other devices must be performed");
			foreach (var action in toDo)
			{
				logger("INFO", $":: journal sync: applying action of type {action.GetType()}");
				// If one replay throws, the rest are skipped and no ticks are stored, so the next
				// sync considers the same entries again.
				await action.ReplayAsync(logger, cts, folder);
			}
			// Stores the newest tick of each whole journal, including entries not flagged for
			// sync. Empty journals are skipped because Max would throw on them.
			foreach (var (device, entries) in journals.Where(j => j.Value.Count > 0))
				StorageHelper.StoreSetting("journalsync_" + device, entries.Max(e => e.timeStamp.Ticks).ToString(), true);
			logger("INFO", "*** journal sync: completed");
			return true;
		}
		catch (Exception ex)
		{
			// The failure goes to the app log with the exception and to the caller's logger as a
			// one-line message.
			App.LogMessage("ERROR: FredaJournal.SyncAsync: ", ex);
			logger("ERROR", "*** journal sync: failed: " + ex.Message);
			return false;
		}
		finally
		{
			// Runs even when the temp file was never created, since the delete first checks that
			// it exists.
			FredaModel.FileDeleteIfExists(temp);
			DoingJournalWork = false;
		}
	}
}

/// <summary>
/// One step of replaying a journal entry: on this device (a restore or another device's journal), or,
/// for a backup, putting a book's file and cover beside the backup journal. An empty contentFolder
/// means OneDrive ("freda/save/..."); otherwise a local folder holding books/ and thumbnails/.
/// </summary>
public abstract class JournalSyncAction
{
	/// <summary>
	/// Orders actions in SyncAsync; it comes from the journal entry's UTC time.
	/// </summary>
	public DateTime timeStamp;
	public string deviceId;
	/// <summary>
	/// False for this device's own entries, which are condensed but not replayed.
	/// </summary>
	public bool needsToBeApplied;

	/// <summary>
	/// Puts this action into replay, or leaves it out; review holds the later actions in time
	/// order.
	/// </summary>
	public abstract void AddAndCondenseActions(List<JournalSyncAction> replay, List<JournalSyncAction> review, Action<string, string> logger);

	public abstract Task<bool> ReplayAsync(Action<string, string> logger, CancellationTokenSource cts, string contentFolder);

	/// <summary>The backup file name of a book's file or cover: "title - author", with "#hash" of both when asked, and the extension.</summary>
	public static string GetSafeFileName(string title, string author, bool withHashPart, string extWithDot)
	{
		// Nulls become "", then each invalid or listed character becomes '_'; e.g. title "A:B" and
		// author "C" give "A_B - C".
		string name = (title ?? "") + " - " + (author ?? "");
		foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '\\', ':', '*', '?', '"', '<', '>', '|', '#' }))
		{
			name = name.Replace(c, '_');
		}
		// The name is cut to 100 characters before the hash and extension, so both always survive.
		if (name.Length > 100) name = name.Substring(0, 100);
		// The hash uses the raw title and author, so books whose cleaned or cut names collide
		// still differ. The '|' keeps "ab"+"c" apart from "a"+"bc".
		if (withHashPart) name += "#" + ((uint)FredaModel.GetHashCodeForString((title ?? "") + "|" + (author ?? ""))).ToString("X8");
		return name + extWithDot;
	}

	/// <summary>
	/// The actions that replay the entry (forBackup false), or that copy or upload the book's file and
	/// cover next to a backup journal (forBackup true); null when the entry needs none.
	/// </summary>
	public static List<JournalSyncAction> CreateActionsForJournalEntry(FredaJournalEntry e, string deviceId, bool needsToBeApplied, bool forBackup, Action<string, string> logger)
	{
		var a = e.args;
		DateTime ts = e.timeStamp;
		// Missing arguments read as "" and missing or non-numeric ones as 0, so short entries do
		// not throw here.
		string Arg(int i) => i < a.Count ? a[i] : "";
		int Int(int i) => int.TryParse(Arg(i), out int n) ? n : 0;
		try
		{
			// For backups, only LoadBook (file and cover) and ChangeCoverImage (cover only) yield
			// actions; arguments 0 to 2 are book id, title and author.
			if (forBackup)
			{
				return e.actionType switch
				{
					FredaJournalEntry.ActionType.LoadBook => new() { new JournalSyncActionBook_EnsureBackupExists(ts, deviceId, needsToBeApplied, Arg(0), Arg(1), Arg(2), true) },
					FredaJournalEntry.ActionType.ChangeCoverImage => new() { new JournalSyncActionBook_EnsureBackupExists(ts, deviceId, needsToBeApplied, Arg(0), Arg(1), Arg(2), false) },
					_ => null,
				};
			}
			var vm = MainViewModel.Instance;
			// the name/value pairs that follow the first n arguments
			List<object> Pairs(int n) => a.Skip(n).Cast<object>().ToList();
			// The search starts at index 1, so argument 0 never counts as a name. The result is
			// null when the name is absent or last; with ["id","BookTitle","X","Author","Y"],
			// Value("Author") is "Y".
			string Value(string name) { int i = a.IndexOf(name, 1); return i > 0 && i + 1 < a.Count ? a[i + 1] : null; }
			JournalSyncAction Book(string title, string author, string what, Action<BookViewModel> apply) =>
				new JournalSyncActionBook_Apply(ts, deviceId, needsToBeApplied, title, author, what, apply);
			JournalSyncAction Other(string what, Action apply) => new JournalSyncAction_Apply(ts, deviceId, needsToBeApplied, what, apply);
			// Reads name/value pairs from argument n on as rows of the current preset ""; integer
			// division drops an odd trailing argument, so 5 arguments with n = 0 give 2 rows.
			Settings SettingsFrom(int n)
			{
				var s = new Settings(false);
				s.LoadFromSettingsRows(Enumerable.Range(0, (a.Count - n) / 2).Select(i => new SettingsRow("", a[n + 2 * i], a[n + 2 * i + 1])).ToList());
				return s;
			}
			string coverExt = Path.GetExtension(Arg(4));
			switch (e.actionType)
			{
				case FredaJournalEntry.ActionType.AddBook:
					// Argument 0 is the book's key; title, author and file extension come from the
					// named pairs.
					return new() { new JournalSyncActionBook_EnsureExists(ts, deviceId, needsToBeApplied, Arg(0), Value("BookTitle"), Value("Author"), Value("FileExt") ?? "") };
				case FredaJournalEntry.ActionType.LoadBook:
					return new() { new JournalSyncActionBook_EnsureLocalFileExists(ts, deviceId, needsToBeApplied, Arg(1), Arg(2), Arg(3), coverExt) };
				case FredaJournalEntry.ActionType.OpenBook:
					// The file check comes before the position change; both share one timestamp,
					// so they stay in this order.
					return new()
					{
						new JournalSyncActionBook_EnsureLocalFileExists(ts, deviceId, needsToBeApplied, Arg(1), Arg(2), Arg(3), coverExt),
						Book(Arg(1), Arg(2), "position", b => vm.Sync_EditBookCommand.Execute(new List<object> { b.BookId, "CurrentPositionChapter", Arg(5), "CurrentPositionWord", Arg(6) })),
					};
				case FredaJournalEntry.ActionType.ChangeCoverImage:
					return new() { new JournalSyncActionBook_EnsureLocalFileExists(ts, deviceId, needsToBeApplied, Arg(1), Arg(2), "", Path.GetExtension(Arg(3))) { coverImageOnly = true } };
				case FredaJournalEntry.ActionType.DeleteBook:
					return new() { new JournalSyncActionBook_EnsureDoesntExist(ts, deviceId, needsToBeApplied, Arg(1), Arg(2)) };
				case FredaJournalEntry.ActionType.AssignBookAttributes:
					// The attribute action finds the book by its old title and author.
					var actions = new List<JournalSyncAction> { Book(Arg(1), Arg(2), "attributes", b => vm.Sync_EditBookCommand.Execute(Pairs(3).Prepend(b.BookId).ToList())) };
					string newTitle = Value("BookTitle") ?? Arg(1), newAuthor = Value("Author") ?? Arg(2);
					// A rename action is added only when the pairs change title or author;
					// ["id","T","A","BookTitle","T2"] gives new title "T2" and author "A".
					if (newTitle != Arg(1) || newAuthor != Arg(2))
					{
						actions.Add(new JournalSyncActionBook_ChangeTitleAuthor(ts, deviceId, needsToBeApplied, Arg(1), Arg(2), newTitle, newAuthor));
					}
					return actions;
				case FredaJournalEntry.ActionType.AddBookTags:
				case FredaJournalEntry.ActionType.RemoveBookTags:
					bool add = e.actionType == FredaJournalEntry.ActionType.AddBookTags;
					var tags = a.Skip(3).ToList();
					// One action serves both kinds: the tags go in the added list or the removed
					// list, and the other list stays empty.
					return new() { Book(Arg(1), Arg(2), "tags", b => vm.ApplyBookTagChanges(b, add ? tags : new(), add ? new() : tags, false)) };
				case FredaJournalEntry.ActionType.ChangePosition:
					return new() { Book(Arg(1), Arg(2), "position", b => vm.Sync_EditBookCommand.Execute(new List<object> { b.BookId, "CurrentPositionChapter", Arg(3), "CurrentPositionWord", Arg(4) })) };
				case FredaJournalEntry.ActionType.AddBookmark:
					// Any bookmark already at that chapter and word is replaced. The journal's
					// device id goes where the backup merge passes CreatedBy.
					return new() { Book(Arg(1), Arg(2), "bookmark", b => BookmarksStore.UpdateMarkRows<BookmarkRow>(b.BookId, Int(3), Int(4),
						r => new BookmarkRow(b.BookId, Int(3), Int(4), Arg(7), Arg(5), Arg(8), Arg(9), Int(10), Int(6), deviceId, Int(11), Arg(12), Int(13)))) };
				case FredaJournalEntry.ActionType.EditBookmark:
					return new() { Book(Arg(1), Arg(2), "bookmark", b => BookmarksStore.UpdateMarkRows<BookmarkRow>(b.BookId, Int(3), Int(4),
						r => { if (r != null) { r.Annotation = Arg(5); r.Colour = Int(6); } return r; })) };
				case FredaJournalEntry.ActionType.DeleteBookmark:
					return new() { Book(Arg(1), Arg(2), "bookmark", b => BookmarksStore.UpdateMarkRows<BookmarkRow>(b.BookId, Int(3), Int(4), r => null)) };
				case FredaJournalEntry.ActionType.AddHighlight:
					return new() { Book(Arg(1), Arg(2), "highlight", b => BookmarksStore.UpdateMarkRows<HighlightRow>(b.BookId, Int(3), Int(4),
						r => new HighlightRow(b.BookId, Int(3), Int(4), Int(6), Int(5), deviceId, Int(7), Arg(8), Int(9)))) };
				case FredaJournalEntry.ActionType.EditHighlight:
					return new() { Book(Arg(1), Arg(2), "highlight", b => BookmarksStore.UpdateMarkRows<HighlightRow>(b.BookId, Int(3), Int(4),
						r => { if (r != null) r.Colour = Int(5); return r; })) };
				case FredaJournalEntry.ActionType.DeleteHighlight:
					return new() { Book(Arg(1), Arg(2), "highlight", b => BookmarksStore.UpdateMarkRows<HighlightRow>(b.BookId, Int(3), Int(4), r => null)) };
				case FredaJournalEntry.ActionType.AddSource:
					return new() { Other("add source " + Arg(0), () => MainViewModel.AddSourceFromSyncRecord(Arg(0), Arg(1), Arg(2), Int(3))) };
				case FredaJournalEntry.ActionType.DeleteSource:
					return new() { Other("delete source " + Arg(0), () => vm.Sync_DeleteSourceCommand.Execute(Arg(0))) };
				case FredaJournalEntry.ActionType.MoveSourceUp:
				case FredaJournalEntry.ActionType.MoveSourceDown:
					// For a move down, argument 0 is dropped; the remaining arguments give the
					// full new source order, e.g. [x, s1, s2] becomes [s1, s2].
					var order = a.Skip(e.actionType == FredaJournalEntry.ActionType.MoveSourceDown ? 1 : 0).ToList();
					return new() { Other("source order", () => vm.Sync_SetSourceOrderCommand.Execute(order)) };
				case FredaJournalEntry.ActionType.ApplySettings:
					var settings = SettingsFrom(0);
					// The settings are built now, when the actions are created, and applied only
					// when the action is replayed.
					return new() { Other("apply " + settings.Count + " settings", () => vm.Sync_ApplySettingCommand.Execute(settings)) };
				case FredaJournalEntry.ActionType.SavePreset:
					var preset = SettingsFrom(1);
					return new() { Other("save preset " + Arg(0), () => vm.Sync_SavePresetCommand.Execute(Tuple.Create(Arg(0), preset))) };
				case FredaJournalEntry.ActionType.DeletePreset:
					return new() { Other("delete preset " + Arg(0), () => vm.Sync_DeletePresetCommand.Execute(Arg(0))) };
				case FredaJournalEntry.ActionType.SetPresetOrder:
					var presets = a.ToList();
					return new() { Other("preset order", () => vm.Sync_SetPresetOrderCommand.Execute(presets)) };
				default:
					// DownloadBook names only this device's file, which no other device can use.
					return null;
			}
		}
		catch (Exception ex)
		{
			// Any exception while building is logged and returns null, which the callers treat as
			// no actions.
			logger("ERROR", $":: can't create the actions for a journal entry ({e.actionType}): {ex.Message}");
			return null;
		}
	}
}

/// <summary>Applies a change to the book of that title and author, where this device has it.</summary>
public class JournalSyncActionBook_Apply : JournalSyncActionBook
{
	readonly string what;
	readonly Action<BookViewModel> apply;

	public JournalSyncActionBook_Apply(DateTime _timeStamp, string _deviceid, bool _needsToBeApplied, string _title, string _author, string _what, Action<BookViewModel> _apply)
	{
		(timeStamp, deviceId, needsToBeApplied, title, author, what, apply) = (_timeStamp, _deviceid, _needsToBeApplied, _title, _author, _what, _apply);
	}

	public override void AddAndCondenseActions(List<JournalSyncAction> replay, List<JournalSyncAction> review, Action<string, string> logger)
	{
		// Left out entirely when TitleAuthorUndefined is set.
		if (!TitleAuthorUndefined) replay.Add(this);
	}

	public override Task<bool> ReplayAsync(Action<string, string> logger, CancellationTokenSource cts, string contentFolder)
	{
		// Only the first library book with exactly this title and author gets the change.
		var bvm = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookTitle == title && b.Author == author);
		logger("INFO", ":: book '" + title + " by " + author + "': " + what);
		// A missing book is logged but still reports true, so the sync continues.
		if (bvm == null)
		{
			logger("INFO", ":::: failed to replay the " + what + " action because no such book was found on this device");
			return Task.FromResult(true);
		}
		apply(bvm);
		return Task.FromResult(true);
	}
}

/// <summary>Applies a change to the sources, settings or presets.</summary>
public class JournalSyncAction_Apply : JournalSyncAction
{
	readonly string what;
	readonly Action apply;

	public JournalSyncAction_Apply(DateTime _timeStamp, string _deviceid, bool _needsToBeApplied, string _what, Action _apply)
	{
		(timeStamp, deviceId, needsToBeApplied, what, apply) = (_timeStamp, _deviceid, _needsToBeApplied, _what, _apply);
	}

	/// <summary>
	/// Always appended; nothing is condensed.
	/// </summary>
	public override void AddAndCondenseActions(List<JournalSyncAction> replay, List<JournalSyncAction> review, Action<string, string> logger) => replay.Add(this);

	public override Task<bool> ReplayAsync(Action<string, string> logger, CancellationTokenSource cts, string contentFolder)
	{
		logger("INFO", ":: " + what);
		apply();
		return Task.FromResult(true);
	}
}

/// <summary>
/// For a backup: copies (or uploads to OneDrive) the book's local file to books/ and its local cover to
/// thumbnails/, under the names that a restore looks for.
/// </summary>
public class JournalSyncActionBook_EnsureBackupExists : JournalSyncActionBook
{
	public string bookId;
	public bool includeBookFile;

	public JournalSyncActionBook_EnsureBackupExists(DateTime _timeStamp, string _deviceid, bool _needsToBeApplied, string _bookId, string _title, string _author, bool _includeBookFile)
	{
		(timeStamp, deviceId, needsToBeApplied, bookId, title, author, includeBookFile) = (_timeStamp, _deviceid, _needsToBeApplied, _bookId, _title, _author, _includeBookFile);
	}

	public override void AddAndCondenseActions(List<JournalSyncAction> replay, List<JournalSyncAction> review, Action<string, string> logger) => replay.Add(this);

	public override async Task<bool> ReplayAsync(Action<string, string> logger, CancellationTokenSource cts, string contentFolder)
	{
		// The book is found by id. When it is gone, nothing is backed up and the result is still
		// true.
		var bvm = MainViewModel.Instance.LibraryList.FirstOrDefault(b => b.BookId == bookId);
		logger("INFO", ":: book '" + title + " by " + author + "'");
		if (bvm == null) return true;
		bool ok = true;
		if (includeBookFile)
		{
			// Adds a leading dot when missing, so "epub" becomes ".epub"; null or "" is left as
			// is.
			string ext = string.IsNullOrEmpty(bvm.FileExt) || bvm.FileExt.StartsWith(".") ? bvm.FileExt : "." + bvm.FileExt;
			// Only a non-empty local file is copied. A missing one is just logged and leaves ok
			// true.
			if (await FredaModel.FileExistsWithNonZeroSizeAsync(bvm.LocalFileName ?? ""))
				ok = await SaveAsync(bvm.LocalFileName, "books", GetSafeFileName(title, author, true, ext), contentFolder, cts, logger);
			else
				logger("INFO", ":::: the book has no local file on this device, so no copy of it is backed up");
		}
		string cover = bvm.CoverImageString ?? "";
		// A cover given as an http address is not copied; otherwise a non-empty local file is
		// needed, and ".jpeg" stands in for a missing extension.
		if (!cover.StartsWith("http") && await FredaModel.FileExistsWithNonZeroSizeAsync(cover))
		{
			string ext = Path.GetExtension(cover);
			// "&=" keeps a failed book copy false even when the cover succeeds.
			ok &= await SaveAsync(cover, "thumbnails", GetSafeFileName(title, author, true, string.IsNullOrEmpty(ext) ? ".jpeg" : ext), contentFolder, cts, logger);
		}
		return ok;
	}

	static async Task<bool> SaveAsync(string localPath, string folder, string name, string contentFolder, CancellationTokenSource cts, Action<string, string> logger)
	{
		try
		{
			// A null or empty content folder means OneDrive under freda/save/books or
			// freda/save/thumbnails; otherwise the subfolder is created locally.
			if (string.IsNullOrEmpty(contentFolder))
			{
				string path = "freda/save/" + folder + "/" + name;
				if (!await OneDriveConnector.UploadFileAsync(path, localPath, (l1, l2) => { }, cts.Token))
				{
					logger("ERROR", ":::: failed to upload '" + localPath + "' to OneDrive as " + path);
					return false;
				}
				logger("INFO", ":::: uploaded '" + localPath + "' to OneDrive as " + path);
			}
			else
			{
				string path = Path.Combine(contentFolder, folder, name);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				// Creates or overwrites the target file.
				await FredaModel.FileCopyAsync(localPath, path);
				logger("INFO", ":::: copied '" + localPath + "' to " + path);
			}
			return true;
		}
		catch (Exception ex)
		{
			// Errors are logged and turned into false rather than thrown, so the other copies
			// still run.
			logger("ERROR", ":::: failed to back up '" + localPath + "': " + ex.Message);
			return false;
		}
	}
}
