/*
 * Handles the throttling timer's tick for reinitialisation. When a reader page instance exists, it
 * stamps the call time and queues a run of ReinitialiseAsync on the UI thread. That run uses the
 * blank-screen flag and word position stored in the shared throttling fields. The time is stamped
 * again once the run ends, and every exception is logged rather than thrown out of the async void
 * handler.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Freda_Maui.ViewModel;
using Freda_Maui.Model;
using System.Net.Mail;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core.Primitives;
using System.Security.Cryptography;
using CommunityToolkit.Maui.Markup;
using System.Net.Http.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Reflection.Emit;

namespace Freda_Maui.View.Pages;

public partial class BookReaderPage
{
    private async void ThrottledReinitialiseTimerHandler(object sender, EventArgs e)
    {
        try
        {
            // Without a page instance the tick does nothing, and the stored arguments stay as they
            // are.
            if (Static != null)
            {
                _ThrottledReinitialiseLastCalled = DateTime.Now;
                
                DispatcherHelper.RunAsyncOnUI(async () =>
                {
                    try
                    {
                        // The stored arguments are taken and reset before the run, so that a
                        // reinitialisation the run itself asks for keeps its own arguments; a
                        // failed run puts its own back for the next one.
                        bool blankScreen = _ThrottledReinitialiseBlankScreen;
                        WordRef? wordRef = _ThrottledReinitialiseWordRef;
                        _ThrottledReinitialiseBlankScreen = false;
                        _ThrottledReinitialiseWordRef = null;
                        if (!await Static.ReinitialiseAsync(blankScreen, wordRef))
                        {
                            // Merge rule after a failure: a blank-screen request from either run
                            // wins (OR), and a position stored in the meantime takes precedence
                            // over the failed run's one.
                            _ThrottledReinitialiseBlankScreen |= blankScreen;
                            _ThrottledReinitialiseWordRef ??= wordRef;
                        }

                        // The stamp is set again after the run, so a long reinitialisation counts
                        // from its end rather than its start.
                        _ThrottledReinitialiseLastCalled = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        App.LogMessage("ERROR: BookReaderPage.ThrottledReinitialise: Timer (invoke): Exception: ", ex);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            App.LogMessage("ERROR: BookReaderPage.ThrottledReinitialise: Timer: Exception: ", ex);
        }
    }
}
