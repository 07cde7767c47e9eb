using Freda_Maui.Model;
using Freda_Maui.Stubs.Host;

namespace Freda_Maui.Tests;

/// <summary>The cloud sources against the device host's cloud server, which serves its folder as OneDrive, Dropbox and a Synology NAS.</summary>
public class CloudSourceTests
{
	static string Cloud(string relative, byte[] content)
	{
		string path = Path.Combine(DeviceHost.CloudServer.Folder, relative);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllBytes(path, content);
		return path;
	}

	[Fact]
	public void OneDriveSignsInAfterACancelThenUploadsFindsAndDownloadsByPath()
	{
		_ = TestApp.App;
		DeviceHost.SignInCancelled = true;
		try
		{
			Assert.True(OneDriveConnector.SignInIsNeeded().Result);
			Assert.IsType<OAuthUserCancelledException>(Assert.ThrowsAny<AggregateException>(() => OneDriveConnector.SignInAsync(false).Wait()).InnerException);
		}
		finally
		{
			DeviceHost.SignInCancelled = false;
		}
		OneDriveConnector.SignInAsync(false).Wait();
		Assert.False(OneDriveConnector.SignInIsNeeded().Result);
		string local = Path.GetTempFileName();
		File.WriteAllText(local, "journal");
		Assert.True(OneDriveConnector.UploadFileAsync("freda/save/backup.jnl", local, null, default).Result);
		Assert.Equal("journal", File.ReadAllText(Path.Combine(DeviceHost.CloudServer.Folder, "freda", "save", "backup.jnl")));
		Assert.NotEqual("", OneDriveConnector.GetIdForFileAsync("freda/save/backup.jnl", default).Result);
		Assert.Equal("", OneDriveConnector.GetIdForFileAsync("freda/save/none.jnl", default).Result);
		var progress = new List<long>();
		Assert.True(OneDriveConnector.DownloadFileByPathAsync("freda/save/backup.jnl", local + ".copy", (n, total) => progress.Add(total), default).Result);
		Assert.Equal("journal", File.ReadAllText(local + ".copy"));
		Assert.Equal(7, progress.Last());
	}
}
