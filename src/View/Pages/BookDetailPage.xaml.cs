/*
 * Shows one book's details and passes the page's lifecycle events to the FredaView singleton. The
 * shell calls ApplyQueryAttributes with the navigation query, and the page loads the book named by
 * its bookid value, or the current book id when that key is absent. A second Loaded handler loads
 * MainViewModel's current book if the content view still reports none. Load and unload notify
 * FredaView about both the page and its BookDetailContentView, in opposite orders.
 */
using Freda_Maui.View;
using Freda_Maui.ViewModel;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Freda_Maui.View.Pages;

public partial class BookDetailPage : ContentPage,IQueryAttributable
{
    /// <summary>
    /// A missing bookid falls back to the current book rather than failing. The shell has already
    /// unescaped the id. Errors are logged, not rethrown.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> shellUriQuery)
    {
        try
        {
            // Only whether the key is present is tested here; its value is not checked.
            if (!shellUriQuery.ContainsKey("bookid")) // borky, but not the "end of the world"
            {
                // get the current book 
                string bookId = BookDetailContentView.GetCurrentBookId();
                App.LogMessage("INFO: BookDetailPage.ApplyQueryAttributes: bookid attribute was not supplied; falling back to " + bookId);
                cvBookDetail.LoadBook(bookId);
            }
            else
            {
                // For example, navigating with bookid=42 gives the string 42 here, which goes
                // straight to the content view's LoadBook.
                string bookId = shellUriQuery["bookid"] as string;
                cvBookDetail.LoadBook(bookId);
            }
        }
        catch (Exception e)
        {
            // Any exception from the id lookup or from LoadBook is caught and logged, so it never
            // propagates back to the shell's navigation call.
            App.LogMessage("ERROR: BookDetailPage.ApplyQueryAttributes: exception when reading attributes: ", e);
        }
    }
    public BookDetailPage()
    {
        // Uses the same wiring as the other pages: the content view is reported before the page on
        // load, and the page before the content view on unload.
        Loaded += (o, e) =>
        {
            var contentView = lyPage.Children.FirstOrDefault((c) => c is BookDetailContentView) as BookDetailContentView;
            if (contentView == null)
            {
                App.LogMessage("ERROR: BookDetailPage.Loaded: can't find content view");
            }
            else
            {
                FredaView.Instance.FredaOnContentViewLoaded(contentView, this);
            }

            FredaView.Instance.FredaOnPageLoaded(this);
        };
        Unloaded += (o, e) =>
        {
            FredaView.Instance.FredaOnPageUnloaded(this);
            var contentView = lyPage.Children.FirstOrDefault((c) => c is BookDetailContentView) as BookDetailContentView;
            if (contentView == null)
            {
                App.LogMessage("ERROR: BookDetailPage.Unloaded: can't find content view");
                return;
            }
            else
            {
                FredaView.Instance.FredaOnContentViewUnloaded(contentView);
            }
        };


        // No BindingContext is assigned in this constructor, unlike the list and backup pages.
        InitializeComponent();
        FredaView.Instance.FredaInitializeComponent(this);

        // Handlers run in the order they were added, so this one runs after FredaView has heard of
        // the load. It fills an empty view with MainViewModel's current book and does nothing when
        // there is no current book.
        Loaded += (o, e) =>
        {
            // the book detail page, if loaded, should have some book in view always
            if (cvBookDetail.NoBookLoaded() && MainViewModel.Instance.CurrentBook != null)
            {
                cvBookDetail.LoadBook(MainViewModel.Instance.CurrentBook.BookId);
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

    /// <summary>
    /// Exposes the root layout under a fixed name for callers outside the page.
    /// </summary>
    public AbsoluteLayout baseLayout => lyPage;

}
