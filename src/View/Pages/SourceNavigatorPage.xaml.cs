/*
 * Hosts the source navigator content view and forwards its page and content-view lifecycle events
 * to FredaView.Instance. Shell navigation supplies a required 'source' query parameter.
 * ApplyQueryAttributes looks up the matching source view model, makes it
 * MainViewModel.Instance.CurrentSource, leaves multi-select mode and runs a refresh navigation on
 * it. Any failure while reading the query is logged and leaves the current source as it was.
 */
using Freda_Maui.ViewModel;

namespace Freda_Maui.View.Pages;

public partial class SourceNavigatorPage : ContentPage, IQueryAttributable
{
    #region Public properties

    public AbsoluteLayout baseLayout => lyPage;

    #endregion

    #region Constructor and and and event handlers

    public SourceNavigatorPage()
    {
        Loaded += (o, e) =>
        {
            // Takes the first direct child of lyPage that has this type. If there is none, only
            // the page-level load is reported.
            var cv = lyPage.Children.Where(c => c is SourceNavigatorContentView).FirstOrDefault() as SourceNavigatorContentView;
            if (cv == null)
            {
                Freda_Maui.App.LogMessage($"ERROR: {nameof(SourceNavigatorPage)}.Loaded: can't find content view");
            }
            else
            {
                FredaView.Instance.FredaOnContentViewLoaded(cv, this);
            }

            FredaView.Instance.FredaOnPageLoaded(this);
        };

        Unloaded += (o, e) =>
        {
            // The page's unload is reported before the content view's, which reverses the load
            // order.
            FredaView.Instance.FredaOnPageUnloaded(this);

            var cv = lyPage.Children.Where(c => c is SourceNavigatorContentView).FirstOrDefault() as SourceNavigatorContentView;
            if (cv == null)
            {
                Freda_Maui.App.LogMessage($"ERROR: {nameof(SourceNavigatorPage)}.Unloaded: can't find content view");
                return;
            }

            FredaView.Instance.FredaOnContentViewUnloaded(cv);
        };

        BindingContext = MainViewModel.Instance;
        InitializeComponent();

        FredaView.Instance.FredaInitializeComponent(this);
    }

    public void ApplyQueryAttributes(IDictionary<string, object> shellUriQuery)
    {
        try
        {
            var paramName = "source";
            // A missing 'source' key throws KeyNotFoundException; it ends in the catch below and
            // leaves CurrentSource unchanged.
            var sourceName = (shellUriQuery[paramName] as string)!;

            // https://github.com/dotnet/maui/issues/10699
            // The calling code passes the source name escaped in the 'source' query parameter,
            // which the shell has already unescaped.
            var vm = MainViewModel.Instance.GetSourceViewModel(sourceName);
            // A null lookup result leaves CurrentSource unchanged and only logs the name.
            if (vm != null)
            {
                // CurrentSource is assigned first, so the next two lines act on the newly chosen
                // source view model rather than the previous one.
                MainViewModel.Instance.CurrentSource = vm;
                MainViewModel.Instance.CurrentSource.IsInMultiSelectMode = false; // for safety
                // This runs on every successful query, even when the same source is named again,
                // so each navigation that names a known source executes the command with
                // "refresh".
                MainViewModel.Instance.CurrentSource.NavigateCommand.Execute("refresh");                
            }
            else
            {
                Freda_Maui.App.LogMessage($"ERROR: {nameof(SourceNavigatorPage)}.ApplyQueryAttributes: error with source name: { sourceName}");
            }

        }
        catch (Exception ex)
        {
            Freda_Maui.App.LogMessage($"ERROR: {nameof(SourceNavigatorPage)}.ApplyQueryAttributes: " +
                "exception when reading attributes: ", ex);
        }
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

    #endregion
}
