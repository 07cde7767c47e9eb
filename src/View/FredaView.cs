/*
 * Builds two licence popups, each inside a delegate queued through
 * DispatcherHelper.CheckBeginInvokeOnUI so the controls are created on the UI thread, with
 * exceptions logged rather than thrown. The debug popup lets the user edit user, device, verb and
 * argument, toggle sharing consent, and send a licence-server query or a PayPalConnector order
 * request, showing the reply in one label. The management popup turns LicenceManager's local
 * purchase state into an explanation and a set of action buttons, logs any mismatch with
 * MainViewModel's PremiumFeaturesLocked, and lays the rows out in a grid. Its buttons share one
 * captured popup variable and dismiss it before starting another popup or a licence action.
 */
using Freda_Maui.Model;
using Freda_Maui.ViewModel;
using CommunityToolkit.Maui.Markup;

namespace Freda_Maui.View;

public partial class FredaView : Freda_Maui.Common.BindableBase
{
    /// <summary>
    /// Shows a licence test popup whose fields start from the current user name and device id, and
    /// whose two buttons send the edited values on to LicenceManager or PayPalConnector.
    /// </summary>
    internal static void ShowLicenceDebugPopup(object? showAt = null)
    {
        // Everything below runs inside this UI dispatch, so the controls are created and the popup
        // is shown from the UI thread.
        DispatcherHelper.CheckBeginInvokeOnUI(() =>
        {
            try
            {
                string deviceId = App.MyDeviceId;
                string userName = LicenceManager.UserName;
                FredaPopupBox pop;

                // The popup is created first with the localized licence title and the theme
                // brushes; its content is attached later through WithContent, once the layout is
                // complete.
                pop = new FredaPopupBox(true,
                        GetLocalizedString("menutext_licence", showHints: false),
                        null, Instance.UiForegroundBrush,
                        Instance.UiSolidBackgroundBrush, Instance.UiForegroundBrush);

                // The scroll view requests 6 layout units of height while the stack inside
                // requests 8.5, so the rows below scroll within the popup instead of enlarging it.
                ScrollView scrollView = new()
                {
                    HeightRequest = Instance.LayoutUnit * 6,
                    WidthRequest = Instance.LayoutUnit * 4,
                    Padding = 0.0,
                };

                VerticalStackLayout layout = new()
                {
                    HeightRequest = Instance.LayoutUnit * 8.5,
                    WidthRequest = Instance.LayoutUnit * 4,
                    Padding = 0.0,
                    Spacing = 0.0
                };


                // Prefilled with the current user name; Assign keeps a reference so the click
                // handlers read whatever has been typed at click time, not this initial value.
                layout.Children.Add(new Entry()
                {
                    Text = LicenceManager.UserName,
                    TextColor = Instance.UiForegroundBrush,
                    HeightRequest = Instance.LayoutUnit,
                    WidthRequest = Instance.LayoutUnit * 3,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    Placeholder = "USER",
                    PlaceholderColor = Instance.UiSolidBackgroundBrush,
                    BackgroundColor = Instance.UiMidBrush
                }.Assign(out var eUser));

                // Device id entry, prefilled with App.MyDeviceId and editable in the same way as
                // the user entry.
                layout.Children.Add(new Entry()
                {
                    Text = App.MyDeviceId,
                    TextColor = Instance.UiForegroundBrush,
                    HeightRequest = Instance.LayoutUnit,
                    WidthRequest = Instance.LayoutUnit * 3,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    Placeholder = "DEVICE",
                    PlaceholderColor = Instance.UiSolidBackgroundBrush,
                    BackgroundColor = Instance.UiMidBrush
                }.Assign(out var eDevice));

                // Verb and argument start empty and are passed to the licence server query exactly
                // as typed, including when left empty.
                layout.Children.Add(new Entry()
                {
                    Text = "",
                    TextColor = Instance.UiForegroundBrush,
                    HeightRequest = Instance.LayoutUnit,
                    WidthRequest = Instance.LayoutUnit * 3,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    Placeholder = "VERB",
                    PlaceholderColor = Instance.UiSolidBackgroundBrush,
                    BackgroundColor = Instance.UiMidBrush
                }.Assign(out var eVerb));

                layout.Children.Add(new Entry()
                {
                    Text = "",
                    TextColor = Instance.UiForegroundBrush,
                    HeightRequest = Instance.LayoutUnit,
                    WidthRequest = Instance.LayoutUnit * 3,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    Placeholder = "ARGUMENT",
                    PlaceholderColor = Instance.UiSolidBackgroundBrush,
                    BackgroundColor = Instance.UiMidBrush
                }.Assign(out var eArgument));

                // Consent row: the check box starts from LicenceSharingConsented, and every toggle
                // is written straight back through SetLicenceSharingConsented, with no separate
                // save step.
                layout.Children.Add(new HorizontalStackLayout()
                {
                    HeightRequest = Instance.LayoutUnit,
                    WidthRequest = Instance.LayoutUnit * 3,
                    Padding = 0.0,
                    Spacing = 0.0,
                    Margin = new Thickness(0.0),
                    Children =
                    {
                        new Label()
                        {
                            Text = "Consent",
                            HeightRequest = Instance.LayoutUnit,
                            Margin = new Thickness(0.0),
                            VerticalOptions = LayoutOptions.Center,
                            VerticalTextAlignment = TextAlignment.Center
                        }.SetDefaultsForPage(null, 2),
                        new CheckBox()
                        {
                            VerticalOptions = LayoutOptions.Center,
                            IsChecked = LicenceManager.LicenceSharingConsented
                        }.SetDefaultsForPage(null)
                        .Invoke(cb =>
                        {
                            // The handler is attached inside Invoke, so it is registered before
                            // the check box is added to the layout and can fire on the first
                            // toggle.
                            cb.CheckedChanged += (sender, args) =>
                            {
                                // The cast guards against a sender that is not a CheckBox; such an
                                // event is ignored and the consent setting is left unchanged.
                                CheckBox? cbSender = sender as CheckBox;
                                if (cbSender != null)
                                {
                                    LicenceManager.SetLicenceSharingConsented(cbSender.IsChecked);
                                }
                            };
                        })
                    }
                });


                // Both buttons below get their Clicked handlers only after the popup content is
                // set, and both write their outcome to lblResult.
                layout.Children.Add(new FredaTextButton
                {
                    Text = "query",
                    Margin = new Thickness(0.0)
                }.SetButtonOpacityEffects()
                .SetDefaultsForPage(null, 3)
                .Assign(out var querybutton));

                layout.Children.Add(new FredaTextButton
                {
                    Text = "PayPal test",
                    Margin = new Thickness(0.0)
                }.SetButtonOpacityEffects()
                .SetDefaultsForPage(null, 3)
                .Assign(out var testbutton));

                // Result label in a small 8-point font, empty until a query or order reply
                // arrives.
                layout.Children.Add(new Label()
                {
                    Text = "",
                    FontSize = 8.0,
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    HeightRequest = Instance.LayoutUnit
                }.SetDefaultsForPage(null, 3)
                .Assign(out var lblResult));

                scrollView.Content = layout;
                // WithContent returns the popup to keep, so pop is reassigned here, before closefn
                // captures it.
                pop = pop.WithContent(scrollView);

                // Reads the four entries at click time and passes them in the server call's
                // parameter order: verb, argument, user, device.
                querybutton.Clicked += (o, e) =>
                {
                    string user = eUser.Text;
                    string device = eDevice.Text;
                    string verb = eVerb.Text;
                    string arg = eArgument.Text;

                    LicenceManager.QueryLicenceServer(verb, arg, user, device, (ok, result) =>
                    {
                        // The callback's result string is applied to the label through
                        // RunAsyncOnUI; the ok flag is not used here, so a failure text is shown
                        // the same way as a success text.
                        DispatcherHelper.RunAsyncOnUI(() =>
                        {
                            lblResult.Text = result;
                        });
                    });
                };

                // Requests a PayPal order for the edited user and device and shows the returned
                // string; any exception leaves the label as it was.
                testbutton.Clicked += async (o, e) =>
                {
                    try
                    {
                        string user = eUser.Text;
                        string device = eDevice.Text;
                        string orderResult = await PayPalConnector.CreateOrderAsync(user, device, CancellationToken.None);
                        lblResult.Text = orderResult;
                    }
                    catch (Exception)
                    {
                    }
                };

                // The popup's close action dismisses the same popup instance that received the
                // content above.
                ShowPopup(pop, null, null, closefn: (o, e) => { pop.Dismiss(); });
            }
            catch (Exception ex)
            {
                // Exceptions raised while building or showing the popup are logged, not rethrown;
                // the click handlers run later and are outside this try.
                App.LogMessage("ERROR: FredaPage.ShowLicenceDebugPopup: Exception: ", ex);
            }
        });
    }

    /// <summary>
    /// Tells the user why premium features are locked or unlocked and offers only the actions that
    /// fit the current purchase state; showAt is passed on to the scrollable popup and to the
    /// sharing popup.
    /// </summary>
    internal static void ShowLicenceManagementPopup(object? showAt = null)
    {
        DispatcherHelper.CheckBeginInvokeOnUI(() =>
        {
            try
            {
                // pop stays null until ShowScrollableContentPopup returns at the end; every button
                // handler captures this one variable, so handlers see the shown popup, and each
                // sets it back to null after dismissing so a later click does not dismiss again.
                FredaPopupBox? pop = null;
                string deviceId = App.MyDeviceId;
                string userName = LicenceManager.UserName;
                // This flag chooses the second label's text and is cross-checked against the
                // purchase state below; a mismatch is only logged, and the popup is still shown.
                bool premiumFeaturesLocked = MainViewModel.Instance.PremiumFeaturesLocked;
                string premiumText = premiumFeaturesLocked
                                        ? GetLocalizedString("PremiumFeature_LockedText", showHints: false)
                                        : GetLocalizedString("PremiumFeature_UnlockedText", showHints: false);
                // All four flags start false, so the default case below shows only the two text
                // rows and no buttons.
                bool showBuyButton = false;
                bool showCheckButton = false;
                bool showAbandonButton = false;
                // showApprovedButton controls the sharing label and button.
                bool showApprovedButton = false;
                string reasonText;
                // Buttons per state: Paid and Grandfathered show sharing only; Acquired shows
                // check only; NotPurchased shows sharing, buy and check; PaymentReversed shows
                // check and abandon, the only state that offers abandon.
                switch (LicenceManager.GetLocalPurchaseState())
                {
                    case LicenceManager.LocalPurchaseState.Paid:
                        reasonText = GetLocalizedString("PremiumFeature_ReasonPaidText", showHints: false);
                        showBuyButton = false;
                        showApprovedButton = true; // "showSharingButton"
                        showCheckButton = false;
                        showAbandonButton = false;
                        if (premiumFeaturesLocked)
                        {
                            App.LogMessage("ERROR: FredaView.ShowLicenceManagementPopup: BUG: purchase state is paid, but premium features are locked!");
                        }
                        break;
                    case LicenceManager.LocalPurchaseState.Acquired:
                        reasonText = GetLocalizedString("PremiumFeature_ReasonAcquiredText", showHints: false);
                        // Both values are day counts: today is whole days since DateTime.MinValue,
                        // and the stored setting defaults to 0 when absent, which makes the
                        // difference far above 7 and reports the grace period as expired. For
                        // example, stored 739000 with today 739008 gives 8, so expired; today
                        // 739007 gives 7, still inside.
                        int currentDateYMD = (int)(DateTime.Now.Subtract(DateTime.MinValue).TotalDays);
                        int acquisitionDateYMD = StorageHelper.GetSettingInteger("PremiumFeaturesAcquisitionDate", 0);
                        if (currentDateYMD - acquisitionDateYMD > 7)
                        {
                            reasonText += "  " + GetLocalizedString("PremiumFeature_ReasonGracePeriodExpiredText", showHints: false);
                            if (!premiumFeaturesLocked)
                            {
                                App.LogMessage("ERROR: FredaView.ShowLicenceManagementPopup: BUG: acquired over a week ago: premium features should be locked!");
                            }
                        }
                        else
                        {
                            if (premiumFeaturesLocked)
                            {
                                App.LogMessage("ERROR: FredaView.ShowLicenceManagementPopup: BUG: acquired less than a week ago, but premium features are locked!");
                            }
                        }
                        showBuyButton = false;
                        showApprovedButton = false; // "showSharingButton" 
                        showCheckButton = true;
                        showAbandonButton = false;
                        break;
                    case LicenceManager.LocalPurchaseState.NotPurchased:
                        // With no local purchase, the network licence state decides only the
                        // reason text and the lock state expected; the buttons shown are the same
                        // either way.
                        if (LicenceManager.GetNetworkLicenceState() == LicenceManager.NetworkLicenceState.Granted)
                        {
                            reasonText = GetLocalizedString("PremiumFeature_SharedLicenceFound", showHints: false);
                            if (premiumFeaturesLocked)
                            {
                                App.LogMessage("ERROR: FredaView.ShowLicenceManagementPopup: BUG: a shared licence is being used, but premium features are locked!");
                            }
                        }
                        else
                        {
                            reasonText = GetLocalizedString("PremiumFeature_NoSharedLicenceFound", showHints: false);
                            if (!premiumFeaturesLocked)
                            {
                                App.LogMessage("ERROR: FredaView.ShowLicenceManagementPopup: BUG: no shared licence is available, so premium features should be locked!");
                            }
                        }
                        showBuyButton = true;
                        showApprovedButton = true; // "showSharingButton"
                        showCheckButton = true;
                        showAbandonButton = false;
                        break;
                    case LicenceManager.LocalPurchaseState.Grandfathered:
                        reasonText = GetLocalizedString("PremiumFeature_ReasonGrandfatheredText", showHints: false);
                        if (premiumFeaturesLocked)
                        {
                            App.LogMessage("ERROR: FredaView.ShowLicenceManagementPopup: BUG: a licence has been granted, but premium features are locked!");
                        }
                        showBuyButton = false;
                        showApprovedButton = true; // "showSharingButton"
                        showCheckButton = false;
                        showAbandonButton = false;
                        break;
                    case LicenceManager.LocalPurchaseState.PaymentReversed:
                        reasonText = GetLocalizedString("PremiumFeature_ReasonPaymentReversedText", showHints: false);
                        if (!premiumFeaturesLocked)
                        {
                            App.LogMessage("ERROR: FredaView.ShowLicenceManagementPopup: BUG: payment has been reversed, so premium features should be locked!");
                        }
                        showBuyButton = false;
                        showApprovedButton = false; // "showSharingButton"
                        showCheckButton = true;
                        showAbandonButton = true;
                        break;
                    default:
                        // An unlisted state leaves reasonText empty, so the first row is a blank
                        // label.
                        reasonText = "";
                        break;
                }
                // Each row adds an Auto RowDefinition before its child, and Row(rowNumber++)
                // places the child at the current index, then advances it. Rows therefore stay
                // contiguous whichever optional sections are shown, in the order reason, premium
                // status, sharing, buy, check, abandon.
                int rowNumber = 0;
                var grid = new Grid();

                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                grid.Children.Add(new Label()
                {
                    TextColor = Instance.UiForegroundBrush,
                    BackgroundColor = Instance.UiSolidBackgroundBrush,
                    Text = reasonText
                }.Margin(4, 4)
                .Row(rowNumber ++)
                );

                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                grid.Children.Add(new Label()
                {
                    TextColor = Instance.UiForegroundBrush,
                    BackgroundColor = Instance.UiSolidBackgroundBrush,
                    Text = premiumText
                }.Margin(4, 4)
                .Row(rowNumber ++)
                );


                // To share if possible/needed
                if (showApprovedButton)
                {
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    grid.Children.Add(new Label()
                    {
                        TextColor = Instance.UiForegroundBrush,
                        BackgroundColor = Instance.UiSolidBackgroundBrush,
                        Text = GetLocalizedString("PremiumFeature_SharingText", showHints: false)
                    }.Margin(4, 4)
                    .Row(rowNumber ++));

                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    grid.Children.Add(new FredaTextButton
                    {
                        Text = GetLocalizedString("menutext_sharing", showHints: false),
                        Margin = new Thickness(0.0)
                    }.SetButtonOpacityEffects()
                    .SetDefaultsForPage(null, 3)
                    .Assign(out var approvedbutton)
                    .Row(rowNumber ++));

                    // Closes this popup before opening the sharing popup at the same showAt, so
                    // the two licence popups are not open together.
                    approvedbutton.Clicked += (o, e) =>
                    {
                        if (pop != null)
                        {
                            pop.Dismiss();
                            pop = null;
                        }
                        ShowLicenceSharingPopup(showAt);
                    };
                }

                // To buy if needed
                if (showBuyButton)
                {
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    grid.Children.Add(new Label()
                    {
                        TextColor = Instance.UiForegroundBrush,
                        BackgroundColor = Instance.UiSolidBackgroundBrush,
                        Text = GetLocalizedString("PremiumFeature_BuyText", showHints: false)
                    }.Margin(4, 4)
                    .Row(rowNumber++));

                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    grid.Children.Add(new FredaTextButton
                    {
                        Text = GetLocalizedString("menutext_buy", showHints: false),
                        Margin = new Thickness(0.0)
                    }.SetButtonOpacityEffects()
                    .SetDefaultsForPage(null, 3)
                    .Assign(out var buybutton)
                    .Row(rowNumber++));

                    buybutton.Clicked += (o, e) =>
                    {
                        // The store check is awaited inside the UI dispatch after the popup is
                        // closed; a store install goes to LicenceManager's purchase flow, anything
                        // else gets the sideloaded purchase popup.
                        DispatcherHelper.RunAsyncOnUI(async () =>
                        {
                            if (pop != null)
                            {
                                pop.Dismiss();
                                pop = null;
                            }
                            if (await App.InstalledFromStoreAsync())
                            {
                                LicenceManager.AttemptPremiumFeaturesPurchaseAsync();
                            }
                            else
                            {
                                // Sideloaded app, so show PayPal instead
                                ShowSideloadedLicencePurchasePopupAsync(showAt: null);
                            }
                        });
                    };
                }

                // To check if needed
                if (showCheckButton)
                {
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    grid.Children.Add(new Label()
                    {
                        TextColor = Instance.UiForegroundBrush,
                        BackgroundColor = Instance.UiSolidBackgroundBrush,
                        Text = GetLocalizedString("PremiumFeature_CheckText", showHints: false)
                    }.Margin(4, 4)
                    .Row(rowNumber++));

                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    grid.Children.Add(new FredaTextButton
                    {
                        Text = GetLocalizedString("menutext_check", showHints: false),
                        Margin = new Thickness(0.0)
                    }.SetButtonOpacityEffects()
                    .SetDefaultsForPage(null, 3)
                    .Assign(out var checkbutton)
                    .Row(rowNumber++));

                    // Dismisses first, then asks LicenceManager to recheck the licence, with
                    // showFailureAlert set so a failed check is reported to the user.
                    checkbutton.Clicked += (o, e) =>
                    {
                        DispatcherHelper.RunAsyncOnUI(() =>
                        {
                            if (pop != null)
                            {
                                pop.Dismiss();
                                pop = null;
                            }
                            LicenceManager.CheckPremiumFeaturesLicence(showFailureAlert: true);
                        });
                    };
                }

                // To abandon if needed
                if (showAbandonButton)
                {
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    grid.Children.Add(new Label()
                    {
                        TextColor = Instance.UiForegroundBrush,
                        BackgroundColor = Instance.UiSolidBackgroundBrush,
                        Text = GetLocalizedString("PremiumFeature_AbandonText", showHints: false)
                    }.Margin(4, 4)
                    .Row(rowNumber++));

                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    grid.Children.Add(new FredaTextButton
                    {
                        Text = GetLocalizedString("menutext_abandon", showHints: false),
                        Margin = new Thickness(0.0)
                    }.SetButtonOpacityEffects()
                    .SetDefaultsForPage(null, 3)
                    .Assign(out var abandonbutton)
                    .Row(rowNumber++));

                    // Dismisses first, then starts abandoning the purchase through LicenceManager.
                    abandonbutton.Clicked += (o, e) =>
                    {
                        DispatcherHelper.RunAsyncOnUI(() =>
                        {
                            if (pop != null)
                            {
                                pop.Dismiss();
                                pop = null;
                            }
                            LicenceManager.AbandonPremiumFeaturesPurchaseAsync();
                        });
                    };
                }

                // The returned popup is stored in pop for the button handlers above; the close
                // action passed here does nothing extra.
                pop = ShowScrollableContentPopup(showAt, grid, GetLocalizedString("menutext_licence", showHints: false),
                                                deck: null, closeText: "close", closefn: () => { }, moreText: null,
                                                moreFn: null, folder: null, folderfn: null);
            }
            catch (Exception ex)
            {
                // Exceptions while building or showing the popup are logged and not rethrown;
                // exceptions in the click handlers are outside this try.
                App.LogMessage("ERROR: FredaPage.ShowLicenceManagementPopup: Exception: ", ex);
            }
        });
    }
}
