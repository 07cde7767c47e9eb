/*
 * Runs the backup and restore panel. The user picks OneDrive or a local folder, and that choice
 * and the folder are kept in settings. The chosen backup, restore or legacy bookmark merge then
 * runs with the option switches, and its messages stream into an on-screen log. A static repeating
 * timer, started and stopped from outside, re-checks network and OneDrive sign-in on the UI thread
 * for the newest instance. The three action buttons stay disabled from the start of a run until
 * the command's OnCompleted callback, or the legacy merge itself, turns them back on.
 */
using Freda_Maui.Events;
using Freda_Maui.Model;
using Freda_Maui.ViewModels;
using Freda_Maui.ViewModel;
using Freda_Maui.Resources;

namespace Freda_Maui.View;

public partial class BackupRestoreContentView : ContentView, IFredaContentView
{
    /// <summary>The view shown last (the page's, or the start page's panel), whose OneDrive status is kept up to date.</summary>
    public static BackupRestoreContentView Instance { get; private set; }
    /// <summary>
    /// Shared by all instances; its callback reaches a view only through Instance, so ticks before
    /// any view is built do nothing.
    /// </summary>
    private static System.Threading.Timer _monitor;
    private readonly System.Collections.ObjectModel.ObservableCollection<SyncLogEntry> log = new();

    public BackupRestoreContentView()
    {
        InitializeComponent();
        // Set here so the monitor always updates the most recently built panel.
        Instance = this;
        pkLocation.ItemsSource = new List<string> { Localization.BackupRestorePage_Location_OneDrive, Localization.BackupRestorePage_Location_ChooseLocalFolder };
        // The index is stored as text and read back as an integer; 0, the default, is OneDrive,
        // matching the item order above.
        pkLocation.SelectedIndex = StorageHelper.GetSettingInteger("backuplocation", 0);
        enFolder.Text = StorageHelper.GetSetting("backupfolder", "");
        // Subscribed after the initial Text is assigned, so loading the saved folder does not
        // trigger the handler.
        enFolder.TextChanged += (o, e) => StorageHelper.StoreSetting("backupfolder", enFolder.Text ?? "", true);
        cvLog.ItemsSource = log;
        cvLog.ItemTemplate = new DataTemplate(() => new LogEntryTemplate().LoadDataTemplate());
        // Fills the status label at once instead of waiting for the first timer tick.
        UpdateOneDriveStatus();
    }

    public static void StartMonitoringOneDriveConnection()
    {
        // The tick may arrive off the UI thread, so the status update is marshalled to it.
        DispatcherHelper.StartRepeatingTimer(ref _monitor, 5000, () => DispatcherHelper.CheckBeginInvokeOnUI(() => Instance?.UpdateOneDriveStatus()));
    }

    public static void StopMonitoringOneDriveConnection()
    {
        DispatcherHelper.StopTimer(ref _monitor);
    }

    private async void UpdateOneDriveStatus()
    {
        bool online = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        // Short-circuits so the sign-in check runs only with internet access, giving three states:
        // no network, connected or logged out.
        bool signedIn = online && !await OneDriveConnector.SignInIsNeeded();
        lbOneDriveStatus.Text = !online ? Localization.BackupRestorePage_StatusNoNetwork : signedIn ? Localization.BackupRestorePage_StatusConnected : Localization.BackupRestorePage_StatusLoggedOut;
        btConnect.Text = signedIn ? Localization.BackupRestorePage_Reconnect : Localization.BackupRestorePage_Connect;
        // Connecting is offered only online; its caption becomes Reconnect when already signed in.
        btConnect.IsVisible = online;
    }

    private async void Connect_Clicked(object sender, EventArgs e)
    {
        try
        {
            await OneDriveConnector.SignInAsync(false);
        }
        catch (Exception ex)
        {
            // A failed sign-in is logged, and the status below is refreshed either way.
            Log("ERROR", "OneDrive sign-in failed: " + ex.Message);
        }
        UpdateOneDriveStatus();
    }

    private void Location_Changed(object sender, EventArgs e)
    {
        // The folder entry matters only for the local location, index 1.
        enFolder.IsVisible = pkLocation.SelectedIndex == 1;
        StorageHelper.StoreSetting("backuplocation", pkLocation.SelectedIndex.ToString(), true);
    }

    /// <summary>The place of journal syncs, kept from the last use of the panel: its local folder, "" for OneDrive, or null when no folder is chosen.</summary>
    public static string SyncFolder => StorageHelper.GetSettingInteger("backuplocation", 0) == 0 ? "" : StorageHelper.GetSetting("backupfolder", "") is { Length: > 0 } folder ? folder : null;

    private async void ChooseFile_Clicked(object sender, EventArgs e)
    {
        var result = await FilePicker.Default.PickAsync();
        // A cancelled pick returns null and leaves the panel unchanged.
        if (result == null) return;
        pkLocation.SelectedIndex = 1;
        // Assigning the folder also stores it in settings through the TextChanged handler.
        enFolder.Text = Path.GetDirectoryName(result.FullPath);
        enFileName.Text = result.FileName;
    }

    /// <summary>A bare file name in OneDrive's freda/save folder, or the full path of the local journal file.</summary>
    private string Location => pkLocation.SelectedIndex == 0 ? enFileName.Text ?? "" : Path.Combine(enFolder.Text ?? "", enFileName.Text ?? "");

    /// <summary>Adds the line to the log list (DEBUG lines only with debug logging on) and to the app's log.</summary>
    private void Log(string level, string message)
    {
        // Every line reaches the app log; the debug switch filters DEBUG lines only from the
        // on-screen list.
        App.LogMessage(level + ": " + message);
        if (level == "DEBUG" && !swDebugLogging.IsToggled) return;
        // Commands may log from background threads, so the collection change is marshalled to the
        // UI thread.
        DispatcherHelper.CheckBeginInvokeOnUI(() => log.Add(new SyncLogEntry(level, message)));
    }

    private void Run(FredaCommand command)
    {
        // Only the local location is validated; a blank folder there stops the run before the
        // buttons are disabled.
        if (pkLocation.SelectedIndex == 1 && string.IsNullOrWhiteSpace(enFolder.Text))
        {
            Log("ERROR", Localization.BackupRestorePage_Location_ChooseLocalFolder);
            return;
        }
        SetBusy(true);
        // With OneDrive and name "a.bak", location is "a.bak"; with local folder "/x" it is
        // "/x/a.bak". Buttons come back only when the command calls OnCompleted, whatever its
        // result.
        command.Execute(new BackupParameters
        {
            location = Location,
            logger = Log,
            OnCompleted = ok => DispatcherHelper.CheckBeginInvokeOnUI(() => SetBusy(false)),
            includeBookData = swBookDetails.IsToggled,
            includeBookFiles = swBookFiles.IsToggled,
            includeCoverImages = swCoverImages.IsToggled,
            includeBookmarksAndHighlights = swBookmarksAndHighlights.IsToggled,
            includeSources = swSources.IsToggled,
            includeSettings = swSettings.IsToggled,
        });
    }

    private void SetBusy(bool busy)
    {
        btBackup.IsEnabled = btRestore.IsEnabled = btLegacy.IsEnabled = !busy;
    }

    private void Backup_Clicked(object sender, EventArgs e) => Run(MainViewModel.Instance.CreateBackupCommand);

    private void Restore_Clicked(object sender, EventArgs e) => Run(MainViewModel.Instance.LoadBackupCommand);

    /// <summary>Merges the bookmarks and highlights of an older XML backup: OneDrive's freda/save/bookmarks.xml, or the local file.</summary>
    private async void Legacy_Clicked(object sender, EventArgs e)
    {
        SetBusy(true);
        try
        {
            var backup = new HighlightsAndBookmarksBackup();
            // Index 0 reads from OneDrive; any other index loads the full local path from
            // Location.
            bool ok = pkLocation.SelectedIndex == 0
                ? await backup.LoadFromOneDriveAsync(m => Log("INFO", m), CancellationToken.None)
                : await backup.LoadFromFilePathAsync(Location);
            // Applying runs only after a successful load.
            ok = ok && await backup.ApplyToDatabaseAsync(false, m => Log("INFO", m), CancellationToken.None);
            Log(ok ? "INFO" : "ERROR", ok ? "bookmarks and highlights restored" : "the bookmarks and highlights backup could not be restored");
        }
        catch (OneDriveAuthenticationException)
        {
            // An authentication failure is reported with the logged-out status text.
            Log("ERROR", Localization.BackupRestorePage_StatusLoggedOut);
        }
        // Reached after success, a failed load or apply, or an authentication error.
        SetBusy(false);
    }

    private sealed partial class LogEntryTemplate
    {
        internal object LoadDataTemplate()
        {
            // One row per log entry, in three columns: time stamp, level and message.
            var grid = new Grid
            {
                Margin = new Thickness(0, 2, 0, 0),
                Padding = new Thickness(4, 0, 2, 0)
            };

            var timeStampColumn = new ColumnDefinition();
            // The time stamp width comes from ViewInstance.ListViewLabelWidth on each entry.
            timeStampColumn.SetBinding(ColumnDefinition.WidthProperty, new Binding("ViewInstance.ListViewLabelWidth"));
            grid.ColumnDefinitions.Add(timeStampColumn);
            // The level column is fixed at 80; the message takes the rest and wraps by character.
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(80)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var timeStampLabel = CreateLabel("timeStamp");
            grid.Add(timeStampLabel, 0, 0);

            var levelLabel = CreateLabel("level");
            grid.Add(levelLabel, 1, 0);

            var messageLabel = CreateLabel("message");
            messageLabel.LineBreakMode = LineBreakMode.CharacterWrap;
            grid.Add(messageLabel, 2, 0);

            return grid;
        }

        private static Label CreateLabel(string textPath)
        {
            var label = new Label
            {
                FontSize = 15,
                FontFamily = "FiraMonoRegular",
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            };
            label.SetBinding(Label.TextProperty, new Binding(textPath));
            // Text is bound to the entry's property, while colour follows
            // ViewInstance.UiForegroundBrush.
            label.SetBinding(Label.TextColorProperty, new Binding("ViewInstance.UiForegroundBrush"));
            return label;
        }
    }
}
