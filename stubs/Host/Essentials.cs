// Stand-in for the phone's device host: the MAUI Essentials platform services an Android phone gives
// (Preferences, FileSystem, Share, Browser, Launcher, Clipboard, Connectivity, DeviceInfo, DeviceDisplay, FilePicker,
// WebAuthenticator), backed by folders under the host's data folder. Installed by DeviceHost.Install.
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Authentication;

namespace Freda_Maui.Stubs.Host;

/// <summary>Preferences in a JSON file (&lt;dataFolder&gt;/preferences.json), written on every change.</summary>
sealed class HostPreferences : IPreferences
{
    readonly object _lock = new();
    Dictionary<string, string>? _values;
    string? _loadedFrom;

    static string FilePath => Path.Combine(DeviceHost.DataFolder, "preferences.json");

    static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

    Dictionary<string, string> Values()
    {
        if (_values is null || _loadedFrom != FilePath)
        {
            _loadedFrom = FilePath;
            _values = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        return _values;
    }

    void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values(), new JsonSerializerOptions { WriteIndented = true }));

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_lock) return Values().ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_lock) { if (Values().Remove(Key(key, sharedName))) Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_lock)
        {
            var values = Values();
            if (sharedName is null)
                values.Clear();
            else
                foreach (var k in values.Keys.Where(k => k.StartsWith(sharedName + "/")).ToList()) values.Remove(k);
            Save();
        }
    }

    /// <summary>
    /// Values of any type are stored as text here, with no check, unlike MAUI's Preferences, which
    /// throws NotSupportedException for types it does not support.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_lock)
        {
            if (value is null) Values().Remove(Key(key, sharedName));
            else Values()[Key(key, sharedName)] = value switch
            {
                DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            };
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text;
        lock (_lock)
            if (!Values().TryGetValue(Key(key, sharedName), out text)) return defaultValue;
        try
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object value = type == typeof(string) ? text
                : type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : type.IsEnum ? Enum.Parse(type, text)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return (T)value;
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            return defaultValue;
        }
    }
}

sealed class HostFileSystem : IFileSystem
{
    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(DeviceHost.DataFolder, "appdata")).FullName;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(DeviceHost.DataFolder, "cache")).FullName;

    static string? Find(string filename)
    {
        var folders = new[] { Path.Combine(AppContext.BaseDirectory, "Resources", "Raw"), AppContext.BaseDirectory };
        return folders.Select(f => Path.Combine(f, filename.Replace('\\', '/'))).FirstOrDefault(File.Exists);
    }

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Find(filename) is { } path
            ? Task.FromResult<Stream>(File.OpenRead(path))
            : Task.FromException<Stream>(new FileNotFoundException($"App package file not found: {filename}", filename));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(Find(filename) is not null);
}

/// <summary>Share: what the user would share is written into &lt;dataFolder&gt;/outbox/.</summary>
sealed class HostShare : IShare
{
    static string Outbox => Directory.CreateDirectory(Path.Combine(DeviceHost.DataFolder, "outbox")).FullName;

    public Task RequestAsync(ShareTextRequest request)
    {
        var path = Path.Combine(Outbox, $"share-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
        File.WriteAllText(path, string.Join(Environment.NewLine,
            new[] { request.Title, request.Subject, request.Text, request.Uri }.Where(s => !string.IsNullOrEmpty(s))));
        DeviceHost.Log($"[Share] text -> {path}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request) => ShareFiles(request.Title, [request.File]);

    public Task RequestAsync(ShareMultipleFilesRequest request) => ShareFiles(request.Title, request.Files ?? []);

    static Task ShareFiles(string? title, IEnumerable<ShareFile?> files)
    {
        foreach (var file in files.OfType<ShareFile>())
        {
            var target = Path.Combine(Outbox, Path.GetFileName(file.FullPath));
            File.Copy(file.FullPath, target, overwrite: true);
            DeviceHost.Log($"[Share] file '{title}' {file.FullPath} -> {target}");
        }
        return Task.CompletedTask;
    }
}

sealed class HostBrowser : IBrowser, ILauncher
{
    /// <summary>
    /// Nothing is opened here: the address is only recorded and logged, and the result is always
    /// true, as is CanOpenAsync's, unlike MAUI's Browser and Launcher, which hand the address to
    /// another app.
    /// </summary>
    static Task<bool> Opened(string kind, string address)
    {
        lock (DeviceHost.OpenedAddresses) DeviceHost.OpenedAddresses.Add(address);
        DeviceHost.Log($"[{kind}] open {address}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Opened("Browser", uri.ToString());
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Opened("Launcher", uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Opened("Launcher", request.File?.FullPath ?? "");
    public Task<bool> TryOpenAsync(Uri uri) => Opened("Launcher", uri.ToString());
}

/// <summary>Clipboard: the text last put on it, which the host's log shows.</summary>
sealed class HostClipboard : IClipboard
{
    string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        DeviceHost.Log($"[Clipboard] {text}");
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

sealed class HostConnectivity : IConnectivity
{
    /// <summary>
    /// The network is always Wi-Fi with internet, and subscribing to ConnectivityChanged does
    /// nothing, so the event never fires, unlike MAUI, which reports the device's network changes.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

sealed class HostDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// Fixed values: the app always sees a virtual Android 14 phone, whatever machine runs it.
    /// </summary>
    public string Model => "Host";
    public string Manufacturer => "Host";
    public string Name => "host";
    public string VersionString => "14.0";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

/// <summary>DeviceDisplay: keeping the screen on sets or clears the KeepScreenOn flag of the activity's window, as on Android.</summary>
sealed class HostDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn
    {
        get => Android.App.Activity.Current?.Window.Attributes.Flags.HasFlag(Android.Views.WindowManagerFlags.KeepScreenOn) == true;
        set
        {
            if (value) Android.App.Activity.Current?.Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
            else Android.App.Activity.Current?.Window.ClearFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
            DeviceHost.Log($"[Window] keep screen on {value}");
        }
    }
    /// <summary>
    /// A fixed 1080 by 2340 portrait display whose change event never fires, unlike MAUI, which
    /// reports rotation and other display changes.
    /// </summary>
    public DisplayInfo MainDisplayInfo { get; } = new(1080, 2340, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

/// <summary>FilePicker: returns DeviceHost.FileToPick, or null (user cancelled) when unset.</summary>
sealed class HostFilePicker : IFilePicker
{
    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var path = DeviceHost.FileToPick;
        DeviceHost.Log($"[FilePicker] pick -> {path ?? "(cancelled)"}");
        return Task.FromResult(path is null ? null : new FileResult(path));
    }

    /// <summary>
    /// The options' file types are ignored, and the result is at most one file, FileToPick, unlike
    /// MAUI's picker, which lets the user choose several.
    /// </summary>
    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        await PickAsync(options) is { } file ? [file] : null;
}

/// <summary>
/// Sign-in stand-in, the browser and the user at the sign-in page: unless DeviceHost.SignInCancelled, it opens the
/// address and follows the page's answer back to the app's callback address, whose query (a code and the state)
/// it returns; else the user closes the page.
/// </summary>
sealed class HostWebAuthenticator : IWebAuthenticator
{
    public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions webAuthenticatorOptions) =>
        AuthenticateAsync(webAuthenticatorOptions, CancellationToken.None);

    public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions webAuthenticatorOptions, CancellationToken cancellationToken)
    {
        var url = webAuthenticatorOptions?.Url?.ToString() ?? "";
        lock (DeviceHost.OpenedAddresses) DeviceHost.OpenedAddresses.Add(url);
        if (DeviceHost.SignInCancelled)
        {
            DeviceHost.Log($"[WebAuthenticator] sign-in at {url} -> cancelled by user");
            throw new TaskCanceledException("User canceled authentication");
        }
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var page = await http.GetAsync(url, cancellationToken);
        var back = page.Headers.Location;
        DeviceHost.Log($"[WebAuthenticator] sign-in at {url} -> {(int)page.StatusCode} {back}");
        if (back == null || !back.ToString().StartsWith(webAuthenticatorOptions!.CallbackUrl.ToString()))
            throw new HttpRequestException("the sign-in page did not send the browser back to " + webAuthenticatorOptions!.CallbackUrl);
        return new WebAuthenticatorResult(back);
    }
}
