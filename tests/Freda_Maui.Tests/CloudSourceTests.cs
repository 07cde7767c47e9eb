/*
 * Tests the OneDrive, Dropbox and Synology sources against files placed in the cloud server's
 * folder. Each test shows its source through TestApp.ShowSource, then taps into a folder and
 * downloads and opens a book through BrowseDownloadAndOpen, which checks that the book is filed
 * under the source and cached locally. The Dropbox test first sees a cancelled sign-in, then lists
 * in small pages; the Synology test first fails with a wrong password. Changes to the shared host,
 * SignInCancelled and PageSize, are reset in finally blocks.
 */
using Freda_Maui.Model;
using Freda_Maui.Stubs.Host;
using Freda_Maui.View;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Tests;

/// <summary>The cloud sources against the device host's cloud server, which serves its folder as OneDrive, Dropbox and a Synology NAS.</summary>
public class CloudSourceTests
{
	/// <summary>
	/// Creates any missing directories and returns the full path of the written file.
	/// </summary>
	static string Cloud(string relative, byte[] content)
	{
		string path = Path.Combine(DeviceHost.CloudServer.Folder, relative);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllBytes(path, content);
		return path;
	}

	/// <summary>Taps the folder, then downloads and opens the book of that title in it, as a tap does when items open.</summary>
	static void BrowseDownloadAndOpen(SourceViewModel svm, string folder, string title)
	{
		TestApp.OnUI(() => SourceNavigatorContentView.EntryTapped(svm.Items.Single(e => e.Title == folder)));
		// Waits until loading ends and the label shows the folder; being able to navigate up
		// proves the folder was entered.
		TestApp.WaitFor(() => !svm.IsBusy && svm.CurrentEntryLabel.EndsWith(folder));
		Assert.True(svm.CanNavigateUp);
		var book = svm.Items.Single(e => e.Title == title);
		// Turns the entry into book ids and attributes and runs download-and-open for each.
		TestApp.OnUI(() => svm.SourceModel.BookIdsAndAttributesForEntries(new[] { book }).ForEach(TestApp.VM.DownloadAndOpenBookCommand.Execute));
		// The test EPUBs are titled by their file name plus " Book", so "Drive" opens as "Drive
		// Book".
		TestApp.WaitFor(() => FredaModel.Book?.title == title + " Book");
		var bvm = TestApp.VM.LibraryList.Single(b => b.BookId == FredaModel.Book.loadedBookId);
		Assert.Equal(svm.SourceName, bvm.Source);
		Assert.Contains("bookcache", bvm.LocalFileName);
	}

	[Fact]
	public void OneDriveSourceBrowsesAFolderAndDownloadsAndOpensABook()
	{
		_ = TestApp.App;
		Cloud("Drive Shelf/Drive.epub", DownloadTests.Epub("Drive Book", "Dee"));
		var svm = TestApp.ShowSource("OneDrive").source;
		Assert.Contains(svm.Items, e => e.Title == "Drive Shelf" && e.IsFolderEntry);
		BrowseDownloadAndOpen(svm, "Drive Shelf", "Drive");
	}

	[Fact]
	public void DropboxSourceReportsACancelledSignInThenSignsInPagesAndDownloads()
	{
		_ = TestApp.App;
		// Three extra files plus the EPUB make four entries; with a page size of 2, the count of 4
		// checked later proves the following pages were fetched.
		for (int i = 0; i < 3; i++) Cloud($"Box Shelf/extra{i}.txt", new byte[] { 120 });
		Cloud("Box Shelf/Box.epub", DownloadTests.Epub("Box Book", "Bo"));
		DeviceHost.SignInCancelled = true;
		try
		{
			Assert.Equal(FredaView.GetLocalizedString("BookSource_NavigationCancelledText"), TestApp.ShowSource("Dropbox").source.StatusMessage);
		}
		finally
		{
			// Reset in finally so a failed check leaves sign-in working for other tests.
			DeviceHost.SignInCancelled = false;
		}
		DeviceHost.CloudServer.PageSize = 2;
		try
		{
			var svm = TestApp.ShowSource("Dropbox").source;
			Assert.Equal("", svm.StatusMessage);
			BrowseDownloadAndOpen(svm, "Box Shelf", "Box");
			Assert.Equal(4, svm.Items.Count);
		}
		finally
		{
			// Sets the page size back to 25 for later tests.
			DeviceHost.CloudServer.PageSize = 25;
		}
	}

	[Fact]
	public void SynologySourceReportsAWrongPasswordThenListsSharesAndDownloads()
	{
		_ = TestApp.App;
		Cloud("nas/Shelf/Nas.epub", DownloadTests.Epub("Nas Book", "Na"));
		var vm = TestApp.VM;
		TestApp.OnUI(() => vm.AddSourceCommand.Execute("Synology"));
		string name = vm.SourcesList.Last().SourceName;
		// the source tells its views of each change on the UI thread, a failed sign-in too
		bool offUI = false;
		// Flags any property change that is raised while a dispatch is required, that is, off the
		// UI thread.
		vm.SourcesList.Last().PropertyChanged += (o, e) => offUI |= DeviceHost.Dispatcher.IsDispatchRequired;
		var server = new Uri(DeviceHost.CloudServer.BaseUrl);
		// Points the source at the server's host and port with a wrong password, whose status
		// mentions "(login)".
		TestApp.OnUI(() => vm.EditSourceCommand.Execute(new List<object> { name, "host", server.Host, "port", server.Port.ToString(), "username", "reader", "password", "wrong" }));
		Assert.Contains("(login)", TestApp.ShowSource(name).source.StatusMessage);
		// Only the password is changed; host, port and user name stay as set before.
		TestApp.OnUI(() => vm.EditSourceCommand.Execute(new List<object> { name, "password", DeviceHost.CloudServer.Password }));
		var svm = TestApp.ShowSource(name).source;
		Assert.Contains(svm.Items, e => e.Title == "nas");
		TestApp.OnUI(() => SourceNavigatorContentView.EntryTapped(svm.Items.Single(e => e.Title == "nas")));
		// The share list is the top level, so entering "nas" gives the label "/nas".
		TestApp.WaitFor(() => !svm.IsBusy && svm.CurrentEntryLabel == "/nas");
		BrowseDownloadAndOpen(svm, "Shelf", "Nas");
		Assert.False(offUI);
	}
}
