/*
 * Hosts the backup and restore content view and passes the page's lifecycle events to the shared
 * FredaView singleton. On load the content view is reported before the page, and on unload the
 * page is reported first, so teardown runs in the reverse order of setup. OneDrive connection
 * monitoring is started when the page appears and stopped when it disappears.
 */
using Freda_Maui.View;
using Freda_Maui.ViewModel;
using Microsoft.Maui.Controls;
using System.Linq;

namespace Freda_Maui.View.Pages;

public partial class BackupRestorePage : ContentPage
{
    public BackupRestorePage()
    {
        // Only the direct children of lyPage are searched for the content view. If none is found,
        // the error is logged and the page-level notification still goes out.
        Loaded += (o, e) =>
        {
            var contentView = lyPage.Children.FirstOrDefault((c) => c is BackupRestoreContentView) as BackupRestoreContentView;
            if (contentView == null)
            {
                App.LogMessage("ERROR: BackupRestorePage.Loaded: can't find content view");
            }
            else
            {
                FredaView.Instance.FredaOnContentViewLoaded(contentView, this);
            }
            FredaView.Instance.FredaOnPageLoaded(this);
        };
        Unloaded += (o, e) =>
        {
            // The page is reported unloaded before its content view. A missing content view is
            // logged and ends the handler early.
            FredaView.Instance.FredaOnPageUnloaded(this);
            var contentView = lyPage.Children.FirstOrDefault((c) => c is BackupRestoreContentView) as BackupRestoreContentView;
            if (contentView == null)
            {
                App.LogMessage("ERROR: BackupRestorePage.Unloaded: can't find content view");
                return;
            }
            else
            {
                FredaView.Instance.FredaOnContentViewUnloaded(contentView);
            }
        };

        // The binding context is set before InitializeComponent, so the XAML is built against the
        // shared MainViewModel. FredaInitializeComponent runs only once the XAML tree, including
        // lyPage, exists.
        BindingContext = MainViewModel.Instance;
        InitializeComponent();
        FredaView.Instance.FredaInitializeComponent(this);
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        FredaView.Instance.FredaOnPageAppearing(this);
        // Monitoring is a static member of the content view type, and OnDisappearing pairs this
        // start with a stop.
        BackupRestoreContentView.StartMonitoringOneDriveConnection();
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        FredaView.Instance.FredaOnPageDisappearing(this);
        BackupRestoreContentView.StopMonitoringOneDriveConnection();
    }
    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        FredaView.Instance.FredaOnPageNavigatedTo(this);
    }


    /// <summary>
    /// Exposes the XAML root layout under a fixed name for callers outside the page.
    /// </summary>
    public AbsoluteLayout baseLayout => lyPage;
}
