using System;
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using System.Collections.Generic;
using Freda_Maui.ViewModel;
using Freda_Maui.Model;
using System.Net.Mail;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core.Primitives;
using System.Security.Cryptography;
using CommunityToolkit.Maui.Markup;
using System.Net.Http.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using static System.Net.Mime.MediaTypeNames;
using System.Linq;

namespace Freda_Maui.View.Pages;

public partial class BookReaderPage
{
    // ==========================================================================================================================================================================
    // Note: this is not asynchronous

    void ShowDictionaryPopup(FredaTextButton lookupButton, FredaPopupBox pop)
    {
        try
        {
            // The stored value is a URL template in which {0} stands for the looked-up word, for
            // example ".../dictionary/{0}".
            var url = (string)MainViewModel.Instance.GetSettingValue("dictionarysettings");

            var v = new VerticalStackLayout { WidthRequest = 5 * FredaView.Instance.LayoutUnit };

            // Settings are applied on a worker thread; label and popup updates are sent back to
            // the UI thread.
            v.Children.Add(new FredaTextButton { Text = "Merriam Webster" }.SetDefaultsForPage(this).Invoke(btn => { btn.Clicked += (sender, e) => { DispatcherHelper.RunOnNewThread(() =>
            {
                MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("dictionarysettings", "https://www.merriam-webster.com/dictionary/{0}"));

                DispatcherHelper.RunAsyncOnUI(() => { lookupButton.Text = GetDictionaryLabel(); FredaView.ClearPopup(v); });
            }); }; }));

            v.Children.Add(new FredaTextButton { Text = "Dictionary.com" }.SetDefaultsForPage(this).Invoke(btn => { btn.Clicked += (sender, e) => { DispatcherHelper.RunOnNewThread(() =>
            {
                MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("dictionarysettings", "https://www.dictionary.com/browse/{0}"));
                
                DispatcherHelper.RunAsyncOnUI(() => { lookupButton.Text = GetDictionaryLabel(); FredaView.ClearPopup(v); });
            }); }; }));

            // Pressing return dismisses the popup v through the shared command; Completed below
            // saves the text.
            var entry = new Entry { Text = url, ReturnCommandParameter = v, ReturnType = Microsoft.Maui.ReturnType.Done, ReturnCommand = FredaView.Instance.DimissPopupOnReturnPressedCommand }.SetDefaultsForPage(this);
            entry.Completed += (sender, e) =>
            {
                try
                {
                    if (sender is not Entry eSender)
                    {
                        return;
                    }

                    // Text without the {0} placeholder is ignored, so an unusable template is
                    // never stored.
                    if (eSender.Text.Contains("{0}"))
                    {
                        DispatcherHelper.RunOnNewThread(() =>
                        {
                            MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("dictionarysettings", eSender.Text));

                            DispatcherHelper.RunAsyncOnUI(() => { lookupButton.Text = GetDictionaryLabel(); });
                        });
                    }
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: BookReaderPage.ShowDictionaryPopup: Handler: Exception: ", ex);
                }
            };
            // Every keystroke that leaves a {0} in the text saves the setting at once, so edits
            // take effect without pressing return.
            entry.TextChanged += (sender, e) =>
            {
                try
                {
                    if (e.NewTextValue.Contains("{0}"))
                    {
                        DispatcherHelper.RunOnNewThread(() =>
                        {
                            MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>("dictionarysettings", e.NewTextValue));

                            DispatcherHelper.RunAsyncOnUI(() => { lookupButton.Text = GetDictionaryLabel(); });
                        });
                    }
                }
                catch (Exception ex)
                {
                    App.LogMessage("ERROR: BookReaderPage.ShowDictionaryPopup: Handler: Exception: ", ex);
                }
            };
            v.Children.Add(entry);
            FredaView.ShowPopup(v, lookupButton);
        }
        catch (Exception ex)
        {
            App.LogMessage("ERROR: BookReaderPage.ShowDictionaryPopup: Handler: Exception: ", ex);
        }
    }

    /// <summary>
    /// Opens the media viewer when the point is on a word of an audio or video item of the book, with the
    /// file the loader recorded on the item or on a source inside it; false when the point is on none.
    /// </summary>
    bool ShowMediaViewerForPoint(Point p)
    {
        if (!XamlToSkiaCoordinates(p, out Point skia, out _)) return false;
        int i = CurrentPageWordLocations.FindIndex(r => r.Contains((float)skia.X, (float)skia.Y));
        if (i < 0 || i >= CurrentPageWordReferences.Count) return false;
        WordRef wr = CurrentPageWordReferences[i];
        var chapters = FredaModel.Book?.chapters;
        EpubElement e = chapters != null && wr.c < chapters.Count ? ElementOfWord(chapters[wr.c].renderResult?.loadedRootEpubElement, wr.w) : null;
        while (e != null && e.name != "audio" && e.name != "video") e = e.parent;
        string path = e == null ? null : MediaPath(e);
        if (path == null || !File.Exists(path)) return false;
        using (var stream = File.OpenRead(path))
            ShowMediaViewer(new MediaElement { Source = MediaSource.FromFile(path) }, stream, path);
        return true;
    }

    static EpubElement ElementOfWord(EpubElement e, int w) => e == null ? null : e is EpubTextRunElement t && t.contentWords.Any(r => r.indexInList == w) ? e : e.children.Select(c => ElementOfWord(c, w)).FirstOrDefault(f => f != null);

    static string MediaPath(EpubElement e) => e.GetAttributeStringByName("*media-path") is { Length: > 0 } path ? path : e.children.Select(MediaPath).FirstOrDefault(f => f != null);

    // ==========================================================================================================================================================================
    // Note: this is not asynchronous

    void ShowMediaViewer(CommunityToolkit.Maui.Views.MediaElement mel, Stream theMediaStream, string filePath)
    {
        // Created first so the button handlers below can dismiss it.
        var pop = new FredaPopupBox();

        ((IElement)mel).Handler?.DisconnectHandler();
        
        var v = new VerticalStackLayout { WidthRequest = 3 * FredaView.Instance.LayoutUnit };
        
        // Each action dismisses the popup before acting, so the share or save UI is not stacked
        // over it.
        v.Children.Add(new FredaMenuButton { Text = FredaView.GetLocalizedString("menutext_sharemedia") }.SetDefaultsForPage(this).Invoke(btn => { btn.Clicked += (o, e) =>
        {
            pop.Dismiss();

            var fileName = System.IO.Path.GetFileName(filePath);

            // Shares the file on disk by path; the stream argument is not used for sharing.
            Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = FredaView.GetLocalizedString("BookReaderPage_ShareMediaText") + " " + fileName,
                File = new ShareFile(filePath)
            });
        }; }));
        
        v.Children.Add(new FredaMenuButton { Text = FredaView.GetLocalizedString("menutext_savemediaas") }.SetDefaultsForPage(this).Invoke(btn => { btn.Clicked += (o, e) =>
        {
            pop.Dismiss();

            FredaView.ShowSaveMediaFilePopup(filePath, "Freda Book Media");
        }; }));

        var controlButtonsRow = new HorizontalStackLayout { HorizontalOptions = LayoutOptions.Center, Spacing = FredaView.Instance.LayoutMargin };

        // Play, pause and stop wrap the calls in try blocks, because an exception in an event
        // handler would otherwise go unhandled.
        var btnPlay = new FredaImageButton() { Source = FredaView.Instance.MediaPlay }.SetDefaultsForSmallButton().SetDefaultsForPage(this).Invoke(btn => btn.Clicked += (sender, e) =>
        {
            try
            {
                mel.Play();
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: BookReaderPage.ShowMediaViewer: Handler: Exception", ex);
            }
        });
        controlButtonsRow.Add(btnPlay);

        var btnPause = new FredaImageButton() { Source = FredaView.Instance.MediaPause }.SetDefaultsForSmallButton().SetDefaultsForPage(this).Invoke(btn => btn.Clicked += (sender, e) =>
        {
            try
            {
                mel.Pause();
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: BookReaderPage.ShowMediaViewer: Handler: Exception", ex);
            }
        });
        controlButtonsRow.Add(btnPause);

        var btnStop = new FredaImageButton() { Source = FredaView.Instance.MediaStop }.SetDefaultsForSmallButton().SetDefaultsForPage(this).Invoke(btn => btn.Clicked += (sender, e) =>
        {
            try
            {
                mel.Stop();
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: BookReaderPage.ShowMediaViewer: Handler: Exception", ex);
            }
        });
        controlButtonsRow.Add(btnStop);

        v.Children.Add(controlButtonsRow);
        
        // Only the left (cancel) button is set up; it just dismisses the popup.
        var b = new FredaDualChoicePopupButtons();
        b.LeftButton.SetDefaultsForDualChoicePopup(this);
        b.LeftButton.Text = FredaView.GetLocalizedString("alert_button_cancel");
        b.LeftButton.Clicked += (o, e) =>
        {
            pop.Dismiss();
        };

        v.Children.Add(b);
        FredaView.ShowPopup(pop.WithContent(v), null);
    }
}
