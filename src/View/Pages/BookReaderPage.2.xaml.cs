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
            if (Static != null)
            {
                // The stamp is set before dispatch so a tick arriving during the UI call sees a
                // recent call time.
                _ThrottledReinitialiseLastCalled = DateTime.Now;
                
                DispatcherHelper.RunAsyncOnUI(async () =>
                {
                    try
                    {
                        await Static.ReinitialiseAsync(_ThrottledReinitialiseBlankScreen, _ThrottledReinitialiseWordRef);

                        // The stamp is set again after completion, so the throttle interval counts
                        // from the end of the work.
                        _ThrottledReinitialiseLastCalled = DateTime.Now;
                        
                        // The stored arguments are reset only after a successful run; if it throws
                        // they stay for the next tick.
                        _ThrottledReinitialiseBlankScreen = false;
                        _ThrottledReinitialiseWordRef = null;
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
