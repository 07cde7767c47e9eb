/*
 * Hosts the settings content view inside the lyPage absolute layout and forwards each page and
 * content-view lifecycle event to the shared FredaView.Instance. A Shell query can pick the
 * section to show through ApplyQueryAttributes. If no section has been loaded by the time the page
 * loads, a second Loaded handler falls back to the textappearance section. Pressing back queues
 * SettingsContentView.OnExitedContainingPage on the UI thread before the normal back handling
 * runs.
 */
using Freda_Maui.ViewModel;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using static Freda_Maui.Model.DispatcherHelper;

namespace Freda_Maui.View.Pages;

public partial class SettingsPage : ContentPage, IQueryAttributable
{
    #region Public properties

    public AbsoluteLayout baseLayout => lyPage;

    #endregion

    #region Constructor and event handlers and similar

    public void ApplyQueryAttributes(IDictionary<string, object> shellUriQuery)
    {
        try
        {
            var paramName = "section";

            // The calling code can choose the section to show through the 'section' query parameter.
            if (shellUriQuery.ContainsKey(paramName))
            {
                var sectionName = shellUriQuery[paramName] as string;
                cvSettings.LoadSections(sectionName);
            }
            else
            {
                Freda_Maui.App.LogMessage($"DEBUG: {nameof(SettingsPage)}.ApplyQueryAttributes: " +
                    $"'{paramName}' attribute was not supplied.");
            }

        }
        catch (Exception ex)
        {
            Freda_Maui.App.LogMessage($"ERROR: {nameof(SettingsPage)}.ApplyQueryAttributes: " +
                "exception when reading attributes: ", ex);
        }
    }

    public SettingsPage()
	{
        // This handler is attached before InitializeComponent but only runs on load, when lyPage
        // already holds its children. The content view is reported as loaded before the page
        // itself.
        Loaded += (o, e) =>
        {
            var cv = lyPage.Children.Where(c => c is SettingsContentView).FirstOrDefault() as SettingsContentView;
            if (cv == null)
            {
                Freda_Maui.App.LogMessage($"ERROR: {nameof(SettingsPage)}.Loaded: can't find content view");
            }
            else
            {
                FredaView.Instance.FredaOnContentViewLoaded(cv, this);
            }

            FredaView.Instance.FredaOnPageLoaded(this);
        };

        // Unloading reverses the load order: the page is reported as unloaded first. If the
        // content view can't be found, its unload notice is skipped.
        Unloaded += (o, e) =>
        {
            FredaView.Instance.FredaOnPageUnloaded(this);

            var cv = lyPage.Children.Where(c => c is SettingsContentView).FirstOrDefault() as SettingsContentView;
            if (cv == null)
            {
                Freda_Maui.App.LogMessage($"ERROR: {nameof(SettingsPage)}.Unloaded: can't find content view");
                return;
            }

            FredaView.Instance.FredaOnContentViewUnloaded(cv);
        };

        // Set before InitializeComponent so that XAML bindings resolve against the shared view
        // model as soon as they are created.
        BindingContext = MainViewModel.Instance;
        InitializeComponent();

        FredaView.Instance.FredaInitializeComponent(this);

        Loaded += (o, e) =>
        {
            if (cvSettings.NoSectionLoaded())
            {
                cvSettings.LoadSections("textappearance");
            }
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        FredaView.Instance.FredaOnPageAppearing(this);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        FredaView.Instance.FredaOnPageDisappearing(this);
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        FredaView.Instance.FredaOnPageNavigatedTo(this);
    }

    protected override bool OnBackButtonPressed()
    {
        // The call is queued without awaiting, so the base back handling below runs and its result
        // is returned straight away.
        RunAsyncOnUI(SettingsContentView.OnExitedContainingPage);
        return base.OnBackButtonPressed();
    }

    #endregion
}
