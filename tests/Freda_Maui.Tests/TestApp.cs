using System.IO.Compression;
using System.Text;
using System.Xml.Serialization;
using Freda_Maui;
using Freda_Maui.Model;
using Freda_Maui.Stubs.Host;
using Freda_Maui.Stubs.Store;
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Freda_Maui.Tests;

/// <summary>
/// Starts the app once per test run as the host does: the device host in a fresh data folder, the
/// MAUI app at a phone size, and a wait until MainViewModel is initialised.
/// </summary>
public static class TestApp
{
	private static readonly Lazy<Application> _App = new(() =>
	{
		string data = Path.Combine(Path.GetTempPath(), "freda-tests-" + Guid.NewGuid().ToString("N"));
		DeviceHost.Install(data);
		new MainActivity();
		var app = DeviceHost.StartApp(MauiProgram.CreateMauiApp);
		WaitFor(() => MainViewModel.Instance?.isInitialised ?? false);
		// The start's licence check ends before a test begins: else it reads a purchase state that a test stores.
		WaitFor(() => LicenceManager.GetNetworkLicenceState() != LicenceManager.NetworkLicenceState.Unknown);
		FirstRunSources = DeviceHost.Dispatcher.Invoke(() => MainViewModel.Instance.SourcesList.Select(s => s.Details).ToList());
		return app;
	});

	public static Application App => _App.Value;

	public static MainViewModel VM => App != null ? MainViewModel.Instance : null;

	/// <summary>Runs on the UI thread and waits for the queued work that follows.</summary>
	public static T OnUI<T>(Func<T> f)
	{
		var r = DeviceHost.Dispatcher.Invoke(f);
		DeviceHost.Dispatcher.Drain();
		return r;
	}

	public static void OnUI(Action a) => OnUI(() => { a(); return 0; });

	/// <summary>
	/// Starts the view model anew from what is stored, as a restart of the app would, after adding
	/// the books given (title, author, tags) to the stored library.
	/// </summary>
	public static MainViewModel Restart(params (string id, string title, string author, string[] tags)[] books) => Restart(() => { }, books);

	/// <summary>Restarts after the change given to what the stopped app stored, and the books given.</summary>
	public static MainViewModel Restart(Action storeChange, params (string id, string title, string author, string[] tags)[] books)
	{
		_ = App;
		WaitForSaved();
		storeChange();
		var rows = FredaStore.Load<FredaLibraryRow>("library");
		var tags = FredaStore.Load<TagRow>("tags");
		foreach (var b in books)
		{
			rows.Add(new FredaLibraryRow { BookId = b.id, BookTitle = b.title, Author = b.author, FileExt = ".epub" });
			tags.AddRange(b.tags.Select(t => new TagRow(b.id, t)));
		}
		FredaStore.Save("library", rows);
		FredaStore.Save("tags", tags);
		string last = StorageHelper.GetSetting("CurrentBookId", "");
		int opened = Opened(last);
		OnUI(() => MainViewModel.CreateAndInitialise());
		WaitFor(() => MainViewModel.Instance.isInitialised);
		// The book last read opens again as the app starts, before a test goes on.
		if (MainViewModel.Instance.LibraryList.Any(b => b.BookId == last))
			WaitFor(() => Opened(last) > opened || FredaView.GetTopPopup(null) != null);
		return MainViewModel.Instance;
	}

	/// <summary>
	/// Waits until the app has stored the library, tags and sources it holds, as an app has once it
	/// stops: else a delayed save of the view model that a restart replaces lands on what follows.
	/// </summary>
	private static void WaitForSaved()
	{
		var vm = VM;
		WaitFor(() => DeviceHost.Dispatcher.Invoke(() => Stored(vm.LibraryList.Select(b => new FredaLibraryRow(b)), vm.LibraryList.SelectMany(b => b.Tags.Select(t => new TagRow(b.BookId, t))), vm.SourcesList.Select(s => s.Details)))
			== Stored(FredaStore.Load<FredaLibraryRow>("library"), FredaStore.Load<TagRow>("tags"),
				File.Exists(FredaStore.FileName("sources")) ? FredaStore.Load<string>("sources").Select(BookSource.CreateSourceFromString).Where(s => s != null).Select(s => s.CreateStringFromSource()) : FirstRunSources));
	}

	/// <summary>The sources of a first run, which are stored once they change.</summary>
	private static List<string> FirstRunSources;

	/// <summary>The books (as a restart reads them), tags and sources (type, name and hidden: a cloud source's line
	/// also holds the folder it shows, which browsing changes without storing it).</summary>
	private static string Stored(IEnumerable<FredaLibraryRow> books, IEnumerable<TagRow> tags, IEnumerable<string> sources)
	{
		var serializer = new XmlSerializer(typeof(List<FredaLibraryRow>));
		StringWriter written = new(), read = new();
		serializer.Serialize(written, books.ToList());
		serializer.Serialize(read, ((List<FredaLibraryRow>)serializer.Deserialize(new StringReader(written.ToString()))).Select(r => new FredaLibraryRow(new BookViewModel(r))).ToList());
		return read + string.Join("\n", tags.Select(t => t.BookId + ":" + t.Tag).Concat(sources.Select(s => string.Join("|", s.Split('|').Take(3)))));
	}

	/// <summary>How many times the book has been opened, by the journal.</summary>
	public static int Opened(string id)
	{
		try { return MainViewModel.ReadJournal().Count(e => e.actionType == FredaJournalEntry.ActionType.OpenBook && e.args[0] == id); }
		catch (Exception) { return -1; } // read while being written
	}

	/// <summary>
	/// Opens the book file given (else the book of ReaderTests) as "test:" and its name through OpenBookCommand, at its
	/// start when the library has it already, and waits until the condition given, else until the reader has painted and paginated it.
	/// </summary>
	public static BookReaderPage Open(string name = "reader.epub", byte[]? data = null, Func<bool>? until = null)
	{
		var vm = VM;
		string id = "test:" + name, path = Path.Combine(Freda_Maui.App.CachedBookFilesFolder, name);
		File.WriteAllBytes(path, data ?? ReaderTests.Epub());
		OnUI(() =>
		{
			if (vm.LibraryList.Any(b => b.BookId == id))
				vm.ReaderPageChangePositionCommand.Execute(new Tuple<string, int, int>(id, 0, 0));
			else
				vm.AddBook(new BookViewModel { BookId = id, BookTitle = name }, new List<object> { "LocalFileName", path, "FileExt", Path.GetExtension(name) }, false);
		});
		WaitFor(() => true);
		int opened = Opened(id);
		OnUI(() => vm.OpenBookCommand.Execute(id));
		if (until != null)
		{
			WaitFor(until);
			return BookReaderPage.Static;
		}
		WaitFor(() => Opened(id) > opened && BookReaderPage.Static?.canvasView?.LastFrame != null);
		WaitFor(() => Enumerable.Range(0, FredaModel.Book.chapters.Count).All(c => !BookLoader.ChapterNeedsPaginating(id, c)));
		Thread.Sleep(300);
		return BookReaderPage.Static;
	}

	/// <summary>Shows the source of that name in a new navigator page, given it as the shell gives its route's query, and waits for the listing.</summary>
	public static (SourceNavigatorPage page, SourceViewModel source) ShowSource(string name)
	{
		var page = OnUI(() => new SourceNavigatorPage());
		OnUI(() => page.ApplyQueryAttributes(new Dictionary<string, object> { ["source"] = name }));
		WaitFor(() => !VM.CurrentSource.IsBusy);
		return (page, VM.CurrentSource);
	}

	/// <summary>A zip of the entries given (text or bytes), as an EPUB is.</summary>
	public static byte[] Zip(params (string name, object content)[] entries)
	{
		var ms = new MemoryStream();
		using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
			foreach (var (n, c) in entries)
				using (var s = z.CreateEntry(n).Open())
					s.Write(c as byte[] ?? Encoding.UTF8.GetBytes((string)c));
		return ms.ToArray();
	}

	/// <summary>The views of that type on the popup on top, else on the reader page (its text actions menu).</summary>
	public static List<T> InTopPopup<T>() => ((IVisualTreeElement)FredaView.GetTopPopup(null) ?? BookReaderPage.Static).GetVisualTreeDescendants().OfType<T>().ToList();

	/// <summary>Taps as a finger does (pressed, released, clicked) the first button whose text, in any case, or function is the name given, on the popup on top, else on the reader page.</summary>
	public static void Press(string name) => OnUI(() =>
	{
		IButtonController b = InTopPopup<Button>().First(b => string.Equals(b.Text, name, StringComparison.OrdinalIgnoreCase) || b.CommandParameter?.ToString() == name);
		b.SendPressed();
		b.SendReleased();
		b.SendClicked();
	});

	/// <summary>
	/// Unlocks premium features the one way a test may: its own call has the store stand-in answer paid,
	/// and the licence check runs. Disposing it locks them again (LockPremiumFeatures).
	/// </summary>
	public static IDisposable PremiumFeaturesUnlocked()
	{
		StoreBilling.Answer = StorePurchaseState.Purchased;
		LicenceManager.CheckPremiumFeaturesLicence(showFailureAlert: false);
		WaitFor(() => !VM.PremiumFeaturesLocked);
		return new Relock();
	}

	private sealed class Relock : IDisposable
	{
		public void Dispose() => LockPremiumFeatures();
	}

	/// <summary>The store stand-in answers unpaid again, on a device that never bought, and the check locks premium features.</summary>
	public static void LockPremiumFeatures()
	{
		StoreBilling.Answer = StorePurchaseState.None;
		StorageHelper.StoreObfuscatedSetting("PremiumFeaturesPurchaseState", (long)LicenceManager.LocalPurchaseState.NotPurchased);
		LicenceManager.CheckPremiumFeaturesLicence(showFailureAlert: false);
		WaitFor(() => VM.PremiumFeaturesLocked);
	}

	public static void WaitFor(Func<bool> condition, int seconds = 30)
	{
		var until = DateTime.UtcNow.AddSeconds(seconds);
		while (!condition())
		{
			if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
			Thread.Sleep(20);
		}
		DeviceHost.Dispatcher.Drain();
	}
}
