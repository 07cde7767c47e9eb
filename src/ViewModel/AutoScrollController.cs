/*
 * Drives continuous auto-scroll reading on top of the shared auto-read controller. The constructor
 * loads the saved rate, rebuilds the ribbon's centre grid with a speed icon and a slider two-way
 * bound to Speed, and wires the play, pause, skip and stop commands to the reader page's scroll
 * calls. Play first switches both orientations to one text column and keeps the earlier counts in
 * two fields that Stop uses to restore them. Speed changes go through the PropertyChanged handler,
 * which pushes them to the page only while playing and stores them every time.
 */
using CommunityToolkit.Maui.Markup;
using Freda_Maui.Model;
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Globalization;


namespace Freda_Maui.ViewModel;

public class AutoScrollController : AutoReadController
{
    /// <summary>
    /// -1 means the column count has not been captured yet; Play records it once, and later Plays
    /// leave it alone.
    /// </summary>
    int savedColumnsLandscape = -1; // saved column count of reader before play started
    int savedColumnsPortrait = -1;  // saved column count of reader before play started

    public AutoScrollController(Ribbon ribbon, BookViewModel _bvm, BookReaderPage _page)
        : base(ribbon, _bvm, _page)
    {
        var rate = 10.0;
        // Any failure reading the stored rate falls back to the same default of 10.
        try
        {
            rate = StorageHelper.GetSettingDouble("AutoScrollRate", 10);
        }
        catch (Exception)
        {
            rate = 10.0;
        }
        // Assigned before the handler is attached further down, so loading the rate neither stores
        // it again nor pushes it to the page.
        Speed = rate;
        Grid? grid = ribbon.centreMenuLayout as Grid;
        if (grid is null)
        {
            App.LogMessage("ERROR: AutoScrollController ctor: ribbon centre grid can't be found");
            // Returning here means this constructor never sets up the commands below or the Speed
            // handler.
            return;
        }
        // Slider width is the grid's minimum width less its 10-unit side margins and the icon
        // width; for a 300-wide grid and a button height of 40, that is 300 - 20 - 20 = 260.
        double gridWidth = grid.MinimumWidthRequest;
        // The outer star columns share the spare space, so the icon and the slider in the two auto
        // columns sit centred; both are placed in the second half-height row.
        grid.ColumnDefinitions = new ColumnDefinitionCollection() {
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(1, GridUnitType.Auto)),
            new ColumnDefinition(new GridLength(1, GridUnitType.Auto)),
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
        };
        grid.RowDefinitions = new RowDefinitionCollection() {
            new RowDefinition(new GridLength(FredaView.Instance.MenuButtonHeight/2.0)),
            new RowDefinition(new GridLength(FredaView.Instance.MenuButtonHeight/2.0)) };
        // Removes whatever the ribbon had in its centre before this controller's controls are
        // added.
        grid.Children.Clear();
        grid.Children.Add(new Label() { HeightRequest = FredaView.Instance.MenuButtonHeight / 2.0, WidthRequest = FredaView.Instance.MenuButtonHeight/2.0, BackgroundColor=Colors.Transparent, FontSize=FredaView.Instance.IconSize, BindingContext = this, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End, VerticalTextAlignment = TextAlignment.Center, FontFamily = "FluentSystemIcons-Regular",
            Text=FredaView.GetMenuGlyph("speed")}
            .Invoke(s => s.SetBinding(Label.TextColorProperty, new Binding { Source = FredaView.Instance, Path = "BookForegroundBrush", Mode = BindingMode.OneWay }))
            .Row(1).Column(1));

        grid.Children.Add(new Slider() { HeightRequest = FredaView.Instance.MenuButtonHeight/2.0, WidthRequest = gridWidth - 20-FredaView.Instance.MenuButtonHeight/2.0, Margin = new Thickness(10, 0, 10, 0), 
            Maximum = 40, Minimum = 2, BindingContext= this, 
            HorizontalOptions = LayoutOptions.Center, VerticalOptions=LayoutOptions.Start
            }.Invoke( s => { s.SetBinding(Slider.ValueProperty, new Binding { Source = this, Path = "Speed", Mode = BindingMode.TwoWay });
                           s.SetBinding(Slider.MaximumTrackColorProperty, new Binding { Source=FredaView.Instance, Path= "BookForegroundBrush", Mode=BindingMode.OneWay});
                           s.SetBinding(Slider.BackgroundColorProperty, new Binding { Source=FredaView.Instance, Path= "BookBackgroundBrush", Mode=BindingMode.OneWay});
                           s.SetBinding(Slider.MinimumTrackColorProperty, new Binding { Source=FredaView.Instance, Path= "BookMidBrush", Mode=BindingMode.OneWay}); })
            .Row(1).Column(2));
        PropertyChanged += AutoScrollController_PropertyChanged;
        playButton!.IsEnabled = true;
        pauseButton!.IsEnabled = false;

        PlayCommand = new FredaUiCommand(o =>
        {
            if (savedColumnsLandscape == -1)
            {
                var cols = (int)MainViewModel.Instance!.GetSettingValue("textcolumnslandscape");
                // A count of 1 needs no change, so only larger counts are remembered and then
                // switched to a single column.
                if (cols == 1)
                    savedColumnsLandscape = 1;
                else
                {
                    savedColumnsLandscape = cols;
                    DispatcherHelper.RunOnNewThread(() => { MainViewModel.Instance!.ApplySettingCommand.Execute(new Tuple<string, object>("textcolumnslandscape", 1)); });
                }
            }
            if (savedColumnsPortrait == -1)
            {
                var cols = (int)MainViewModel.Instance!.GetSettingValue("textcolumnsportrait");
                if (cols == 1)
                    savedColumnsPortrait = 1;
                else
                {
                    savedColumnsPortrait = cols;
                    DispatcherHelper.RunOnNewThread(() => { MainViewModel.Instance!.ApplySettingCommand.Execute(new Tuple<string, object>("textcolumnsportrait", 1)); });
                }
            }
            // Starts scrolling at the current Speed, then toggles the buttons so that exactly one
            // of play and pause is enabled.
            page.AutoRead_SetScrollSpeed(Speed);
            playButton!.IsEnabled = false;
            pauseButton!.IsEnabled = true;
        });

        PauseCommand = new FredaUiCommand(o =>
        {
            page.AutoRead_SetScrollSpeed(0);
            playButton!.IsEnabled = true;
            pauseButton!.IsEnabled = false;
        });

        SkipForwardCommand = new FredaUiCommand(o =>
        {
            // Skips move the page by a fixed 50 units in either direction.
            page.AutoRead_SetScrollDelta(50.0);
        });

        SkipBackwardCommand = new FredaUiCommand(o =>
        {
            page.AutoRead_SetScrollDelta(-50.0);
        });

        StopCommand = new FredaUiCommand(o =>
        {
            // Stopping zeroes the speed, puts back any column count above 1 that Play replaced,
            // detaches this controller from the page and closes the ribbon.
            page.AutoRead_SetScrollSpeed(0);
            // restore saved value if necessary
            if (savedColumnsLandscape > 1)
            {
                DispatcherHelper.RunOnNewThread(() => { MainViewModel.Instance!.ApplySettingCommand.Execute(new Tuple<string, object>("textcolumnslandscape", savedColumnsLandscape)); });
            }
            if (savedColumnsPortrait > 1)
            {
                DispatcherHelper.RunOnNewThread(() => { MainViewModel.Instance!.ApplySettingCommand.Execute(new Tuple<string, object>("textcolumnsportrait", savedColumnsPortrait)); });
            }
            page.AutoReader = null;
            ribbon.cmd.Execute("close");
        });
    }

    private void AutoScrollController_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Speed")
        {
            // The play button is disabled only while playing, so slider moves during a pause are
            // stored but not applied until the next Play.
            if (!playButton!.IsEnabled)
            {
                page.AutoRead_SetScrollSpeed(Speed);
            }
            // Stored as a whole-number string with en-US formatting, so 12.7 becomes "13" and the
            // text does not depend on the device culture.
            StorageHelper.StoreSetting("AutoScrollRate", Speed.ToString("#",new CultureInfo("en-US")), true);
        }
    }
}
