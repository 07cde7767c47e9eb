// Stand-in for the phone's device host: what Android and the MAUI platform layer give an app (the UI
// thread's dispatcher, the Essentials services, a window of phone size and the page lifecycle:
// size/SizeChanged, Loaded, Appearing/Disappearing, NavigatedTo), for plain net10.0 without a screen.
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Authentication;
using Freda_Maui.Stubs.Servers;

namespace Freda_Maui.Stubs.Host;

public static class DeviceHost
{
    static readonly object s_lock = new();
    static readonly ConditionalWeakTable<Window, Page> s_shownPage = new();
    static readonly List<string> s_installed = new();

    /// <summary>Where the host writes its log lines (default: standard output).</summary>
    public static Action<string> Log { get; set; } = Console.WriteLine;

    /// <summary>The one UI thread (null before Install).</summary>
    public static UiDispatcher Dispatcher { get; private set; }

    public static string DataFolder { get; private set; }

    /// <summary>The file the FilePicker returns; null = the user cancels the picker.</summary>
    public static string? FileToPick { get; set; }

    /// <summary>Addresses handed to Browser, Launcher and WebAuthenticator (lock it when reading from another thread).</summary>
    public static List<string> OpenedAddresses { get; } = new();

    /// <summary>Starts the UI thread, sets it as MAUI's dispatcher and installs the Essentials stand-ins.
    /// A second call only switches the data folder.</summary>
    public static void Install(string dataFolder)
    {
        lock (s_lock)
        {
            DataFolder = Directory.CreateDirectory(dataFolder).FullName;
            Directory.CreateDirectory(Path.Combine(DataFolder, "appdata"));
            Directory.CreateDirectory(Path.Combine(DataFolder, "cache"));
            if (Dispatcher is not null)
            {
                Log($"[DeviceHost] data folder now {DataFolder}");
                PointAtLocalServers();
                return;
            }

            Dispatcher = new UiDispatcher();
            DispatcherProvider.SetCurrent(new UiDispatcherProvider(Dispatcher));

            var browser = new HostBrowser();
            TryInstall(typeof(Preferences), "SetDefault", new HostPreferences());
            TryInstall(typeof(FileSystem), "SetCurrent", new HostFileSystem());
            TryInstall(typeof(Share), "SetDefault", new HostShare());
            TryInstall(typeof(Browser), "SetDefault", browser);
            TryInstall(typeof(Launcher), "SetDefault", browser);
            TryInstall(typeof(Clipboard), "SetDefault", new HostClipboard());
            TryInstall(typeof(Connectivity), "SetCurrent", new HostConnectivity());
            TryInstall(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
            TryInstall(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
            TryInstall(typeof(FilePicker), "SetDefault", new HostFilePicker());
            TryInstall(typeof(WebAuthenticator), "SetDefault", new HostWebAuthenticator());
            Log($"[DeviceHost] data folder {DataFolder}; installed: {string.Join(", ", s_installed)}");
            PointAtLocalServers();
        }
    }

    /// <summary>
    /// The local server (stubs/Servers) serving &lt;data&gt;/cloud as the user's OneDrive, Dropbox and Synology NAS, with
    /// the licence server and PayPal stand-ins (Purchases).
    /// </summary>
    public static LocalServer? CloudServer { get; private set; }
    public static PurchaseRoutes? Purchases { get; private set; }

    /// <summary>True: the user cancels the next sign-ins; false: the user signs in.</summary>
    public static bool SignInCancelled { get; set; }

    /// <summary>Points the app's server settings at the stand-ins, so that no run reaches an outside address; a data
    /// folder installed later (another device) uses the same server, as devices share one cloud.</summary>
    static void PointAtLocalServers()
    {
        if (CloudServer is null)
        {
            CloudServer = LocalServer.Start(Directory.CreateDirectory(Path.Combine(DataFolder, "cloud")).FullName);
            CloudRoutes.AddTo(CloudServer);
            Purchases = PurchaseRoutes.AddTo(CloudServer);
        }
        Preferences.Default.Set("LicenceServerUrl", Purchases.LicenceUrl);
        Preferences.Default.Set("paypal_base_url", Purchases.PayPalUrl);
        Preferences.Default.Set("onedrive_graph_url", CloudServer.BaseUrl + "graph/v1.0");
        Preferences.Default.Set("onedrive_login_url", CloudServer.BaseUrl + "graph/oauth2");
        foreach (string service in new[] { "dropbox_api_url", "dropbox_content_url", "dropbox_login_url" })
            Preferences.Default.Set(service, CloudServer.BaseUrl + "dropbox");
        Log($"[DeviceHost] local server {CloudServer.BaseUrl} on {CloudServer.Folder}: cloud, licence and PayPal routes");
    }

    static void TryInstall(Type facade, string hook, object implementation)
    {
        var method = facade.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == hook && m.GetParameters() is [var p] && p.ParameterType.IsInstanceOfType(implementation));
        if (method is null)
        {
            Log($"[DeviceHost] no {facade.Name}.{hook} hook; {facade.Name} not installed");
            return;
        }
        method.Invoke(null, [implementation]);
        s_installed.Add(facade.Name);
    }

    /// <summary>Builds the MAUI app on the UI thread, as the phone's launcher does, and shows it.</summary>
    public static Application StartApp(Func<MauiApp> createMauiApp, double width = 412, double height = 915)
    {
        if (Dispatcher is null) throw new InvalidOperationException("DeviceHost.Install first.");
        var app = Dispatcher.Invoke(() => (Application)createMauiApp().Services.GetService(typeof(IApplication))!);
        ShowApp(app, width, height);
        return app;
    }

    /// <summary>Creates the app's window on the UI thread, gives it and its page(s) the phone size, and sends
    /// the window's Created/Activated and the shown page's Appearing and NavigatedTo.</summary>
    public static Window ShowApp(Application app, double width = 412, double height = 915)
    {
        if (Dispatcher is null) throw new InvalidOperationException("DeviceHost.Install first.");
        return Dispatcher.Invoke(() =>
        {
            var window = app.Windows.FirstOrDefault();
            if (window is null)
            {
                window = (Window)((IApplication)app).CreateWindow(null);
                ((IWindow)window).Created();
                ((IWindow)window).Activated();
                // As a device's shell renderer does, each navigation lays out and shows the new page.
                if (window.Page is Shell shell) shell.Navigated += (o, e) => Show(window);
            }
            ((IWindow)window).FrameChanged(new Rect(0, 0, width, height));
            if (window.Page is { } root)
            {
                Arrange(root, width, height);
                root.SendAppearing();
            }
            Show(window);
            return window;
        });
    }

    static void Show(Window window)
    {
        var page = TopPage(window);
        if (page is null) return;
        double width = window.Width > 0 ? window.Width : 412, height = window.Height > 0 ? window.Height : 915;
        Arrange(page, width, height);
        if (s_shownPage.TryGetValue(window, out var previous) && previous != page)
            previous.SendDisappearing();
        s_shownPage.AddOrUpdate(window, page);
        page.SendAppearing();
        SendNavigatedTo(page, previous);
    }

    static void Arrange(Page page, double width, double height)
    {
        var view = (IView)page;
        view.Measure(width, height);
        view.Arrange(new Rect(0, 0, width, height));
        ArrangeChildren(page, width, height);
    }

    // On a device the platform views lay out their children; here each cross-platform layout is run by hand.
    static void ArrangeChildren(object view, double width, double height)
    {
        if (view is ICrossPlatformLayout layout)
        {
            layout.CrossPlatformMeasure(width, height);
            layout.CrossPlatformArrange(new Rect(0, 0, width, height));
        }
        foreach (var child in (view as IVisualTreeElement)?.GetVisualChildren() ?? [])
            if (child is IView v && v.Frame.Width > 0 && v.Frame.Height > 0)
                ArrangeChildren(v, v.Frame.Width, v.Frame.Height);
    }

    static Page? TopPage(Window window) =>
        window.Navigation.ModalStack.LastOrDefault() is { } modal ? Inner(modal) : Inner(window.Page);

    static Page? Inner(Page? page) => page switch
    {
        Shell shell => ShellPage(shell) ?? shell,
        NavigationPage nav => Inner(nav.CurrentPage) ?? nav,
        FlyoutPage flyout => Inner(flyout.Detail) ?? flyout,
        TabbedPage tabs => Inner(tabs.CurrentPage) ?? tabs,
        _ => page,
    };

    // On a device the Shell renderer makes the current ShellContent create its page; here it is done by hand.
    static Page? ShellPage(Shell shell)
    {
        if (shell.CurrentPage is { } page) return page;
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
        return shell.CurrentPage;
    }

    static readonly MethodInfo? s_sendNavigatedTo =
        typeof(Page).GetMethod("SendNavigatedTo", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly PropertyInfo? s_hasNavigatedTo =
        typeof(Page).GetProperty("HasNavigatedTo", BindingFlags.Instance | BindingFlags.NonPublic);

    static void SendNavigatedTo(Page page, Page? previous)
    {
        if (s_sendNavigatedTo is null || s_hasNavigatedTo?.GetValue(page) is true) return;
        var args = Activator.CreateInstance(typeof(NavigatedToEventArgs), BindingFlags.Instance | BindingFlags.NonPublic,
            null, [previous, NavigationType.Push], null);
        s_sendNavigatedTo.Invoke(page, [args]);
    }
}
