/*
 * Hosts the source list content view in the lyPage layout, uses MainViewModel.Instance as its
 * binding context and reports page and content-view lifecycle events to FredaView.Instance. This
 * page takes no Shell query parameters.
 */
using Freda_Maui.ViewModel;

namespace Freda_Maui.View.Pages;

public partial class SourceListPage : ContentPage
{
    #region Public properties

    public AbsoluteLayout baseLayout => lyPage;

    #endregion

    #region Constructor and and event handlers

    public SourceListPage()
    {
        Loaded += (o, e) =>
        {
            // Only the direct children of lyPage are searched, and the first SourceListContentView
            // found is used. Without one, the page is still reported as loaded.
            var cv = lyPage.Children.Where(c => c is SourceListContentView).FirstOrDefault() as SourceListContentView;
            if (cv == null)
            {
                Freda_Maui.App.LogMessage($"ERROR: {nameof(SourceListPage)}.Loaded: can't find content view");
            }
            else
            {
                FredaView.Instance.FredaOnContentViewLoaded(cv, this);
            }

            FredaView.Instance.FredaOnPageLoaded(this);
        };

        Unloaded += (o, e) =>
        {
            // The page is reported before the content view, the reverse of the load order. A
            // missing content view ends the handler after logging.
            FredaView.Instance.FredaOnPageUnloaded(this);

            var cv = lyPage.Children.Where(c => c is SourceListContentView).FirstOrDefault() as SourceListContentView;
            if (cv == null)
            {
                Freda_Maui.App.LogMessage($"ERROR: {nameof(SourceListPage)}.Unloaded: can't find content view");
                return;
            }

            FredaView.Instance.FredaOnContentViewUnloaded(cv);
        };

        BindingContext = MainViewModel.Instance;
        InitializeComponent();

        // Called after InitializeComponent, so the page it receives already holds the elements
        // created from XAML.
        FredaView.Instance.FredaInitializeComponent(this);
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
