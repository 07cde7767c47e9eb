/*
 * Menu actions that export the current book's highlights as HTML through the view model. One
 * action hands the HTML to the save-to-file popup; the other sends it to the platform share sheet
 * under the localized highlights title. Both do nothing without a page instance and log any
 * exception.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Freda_Maui.ViewModel;
using Freda_Maui.Model;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Markup;
using CommunityToolkit.Maui.Core.Primitives;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Freda_Maui.View.Pages;

public partial class BookReaderPage
{
    protected virtual async void SaveHighlightsFunc()
    {
        try
        {
            if (Static == null)
            {
                return;
            }

            var htmlStr = MainViewModel.Instance.ExportHighlightsAsHtml(BookReaderPage.BookId);

            FredaView.ShowWriteHtmlToFilePopup(htmlStr, "Freda Highlights");
        }
        catch (Exception ex)
        {
            App.LogMessage("ERROR: BookReaderPage.SaveHighlights: Exception", ex);
        }
    }

    protected virtual async void ShareHighlightsFunc()
    {
        try
        {
            if (Static == null)
            {
                return;
            }

            var htmlStr = MainViewModel.Instance.ExportHighlightsAsHtml(BookReaderPage.BookId);

            // The share request is started without being awaited, so the method returns while the
            // share sheet is still open.
            Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = FredaView.GetLocalizedString("menutext_highlights"),
                Text = htmlStr
            });
        }
        catch (Exception ex)
        {
            App.LogMessage("ERROR: BookReaderPage.ShareHighlights: Exception", ex);
        }
    }
}
