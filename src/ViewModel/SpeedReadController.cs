/*
 * Runs a speed-reading mode that shows one word at a time in a box built into the ribbon's centre
 * grid, stepping through the book at a words-per-minute rate. The constructor restores the saved
 * rate and rebuilds the grid with the word box, an icon and a slider bound two-way to Speed. It
 * then picks a starting word from the selection or the current page and wires up the play, pause,
 * skip and stop commands. Play starts a repeating timer whose interval comes from Speed; each tick
 * hops to the UI thread, moves to the next bookmarkable word, shows it and turns the page when
 * needed. Changing Speed restarts a running timer and stores the new rate.
 */
using Freda_Maui.Model;
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using CommunityToolkit.Maui.Markup;
using Label = Microsoft.Maui.Controls.Label;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;

namespace Freda_Maui.ViewModel
{
	public class SpeedReadController : AutoReadController
	{
        /// <summary>
        /// Static, so every instance of this class shares it. It stops a tick from running while an
        /// earlier tick is still queued or running on the UI thread.
        /// </summary>
        private static bool _InSpeedReadTimerHandler = false;

		/// <summary>
		/// Stop sets this to null, and the tick handler stops the mode when it finds it null.
		/// </summary>
		private System.Threading.Timer dtSpeedRead = null;
        /// <summary>
        /// Set through Invoke while the word box is built; it stays null if the constructor returns
        /// before building the grid.
        /// </summary>
        private Label lbWordText = null;
        /// <summary>
        /// The word on show; its endWordRef is where the next tick, skip forward and skip back all
        /// start from.
        /// </summary>
        private WordDetails wdSpeedRead = null;
		public SpeedReadController( Ribbon ribbon, BookViewModel _bvm, BookReaderPage _page )
            : base( ribbon, _bvm, _page )
		{
            // The default of 120 words per minute is also used if reading the stored setting
            // throws.
            double savedSpeed = 120;
            try
            {
                savedSpeed = StorageHelper.GetSettingDouble("SpeedReadRate", 120);
            }
            catch (Exception)
            {
                savedSpeed = 120;
            }
            Speed = savedSpeed;

            // If the grid is missing or has no minimum width, the constructor returns here: the
            // ribbon is left as it was and no commands or start word are set.
            Grid g = this.ribbon.centreMenuLayout as Grid;
            if (g == null)
            {
                App.LogMessage("ERROR: SpeedReadController ctor: ribbon centre grid can't be found");
                return;
            }

            // w sets the width of both the word box and the slider row.
            double w = g.MinimumWidthRequest;

            if (w <= 0)
            {
                App.LogMessage("ERROR: SpeedReadController ctor: ribbon centre grid minimum width is not set");
                return;
            }

            // The two outer star columns centre the two Auto columns; the word box spans both Auto
            // columns in row 0, and the icon and slider share row 1.
            g.ColumnDefinitions = new()
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                };


            // Each row is half a menu button high, which matches the heights given to the word
            // box, icon and slider.
            g.RowDefinitions = new()
            {
                 new RowDefinition(new GridLength(FredaView.Instance.MenuButtonHeight / 2)),
                 new RowDefinition(new GridLength(FredaView.Instance.MenuButtonHeight / 2)),
            };

            g.Children.Clear();

            g.Children.Add(new Grid
            {
                WidthRequest = w, HeightRequest = FredaView.Instance.MenuButtonHeight / 2,
                Children =
                {

                    new Border
                    {
                        // The width is 8 less than the grid to match the 4-unit left and right
                        // margins.
                        WidthRequest = w - 8, HeightRequest = FredaView.Instance.MenuButtonHeight / 2 - 2,
                        HorizontalOptions = LayoutOptions.Center,
                        StrokeThickness = 1,
						StrokeShape = new Rectangle(),
                        Margin = new Thickness(4, 0, 4, 0),
                        Padding = 0,
                        Content = new Label { Text="...", FontSize = FredaView.Instance.MenuButtonHeight/3, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Start, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center, VerticalTextAlignment = Microsoft.Maui.TextAlignment.Start }
                            .Invoke(l => l.SetBinding(Label.TextColorProperty, new Microsoft.Maui.Controls.Binding { Source = FredaView.Instance, Path = nameof(FredaView.BookForegroundBrush), Mode = Microsoft.Maui.Controls.BindingMode.OneWay }))
							.Invoke(l => lbWordText = l)
                    }.Invoke(b => b.SetBinding(VisualElement.BackgroundColorProperty, new Microsoft.Maui.Controls.Binding { Source = FredaView.Instance, Path = nameof(FredaView.BookBackgroundBrush), Mode = Microsoft.Maui.Controls.BindingMode.OneWay }))
                    .Invoke(b => b.SetBinding(Microsoft.Maui.Controls.Border.StrokeProperty, new Microsoft.Maui.Controls.Binding { Source = FredaView.Instance, Path = nameof(FredaView.BookForegroundBrush), Mode = Microsoft.Maui.Controls.BindingMode.OneWay }))
				}
            }.Row(0).Column(1,2));

            // The speed icon sits in column 1 of row 1, right-aligned against the slider.
            g.Children.Add(new Label { HeightRequest = FredaView.Instance.MenuButtonHeight / 2, WidthRequest = FredaView.Instance.MenuButtonHeight / 2, FontSize = FredaView.Instance.IconSize, BindingContext = this, BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.End, VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center,  FontFamily = "FluentSystemIcons-Regular", Text = FredaView.GetMenuGlyph("speed")}
                .Invoke(s => s.SetBinding(Label.TextColorProperty, new Microsoft.Maui.Controls.Binding { Source = FredaView.Instance, Path = nameof(FredaView.BookForegroundBrush), Mode = Microsoft.Maui.Controls.BindingMode.OneWay }))
                .Row(1).Column(1));
            // The width takes off the 10-unit margins on each side and the icon width; for
            // example, w = 300 with a 40 button height gives 300 - (20 + 20) = 260. The two-way
            // binding to Speed means dragging the slider sets Speed, which raises PropertyChanged.
            g.Children.Add(new Slider { HeightRequest = FredaView.Instance.MenuButtonHeight / 2, WidthRequest = w - (20 + FredaView.Instance.MenuButtonHeight / 2), Margin = new Thickness(10, 0, 10, 0), Maximum = 600, Minimum = 60, BindingContext = this, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Start }
                .Invoke(s => s.SetBinding(Slider.ValueProperty, new Microsoft.Maui.Controls.Binding { Source = this, Path = nameof(Speed), Mode = Microsoft.Maui.Controls.BindingMode.TwoWay }))
                .Invoke(s => s.SetBinding(Slider.MaximumTrackColorProperty, new Microsoft.Maui.Controls.Binding { Source = FredaView.Instance, Path = nameof(FredaView.BookForegroundBrush), Mode = Microsoft.Maui.Controls.BindingMode.OneWay }))
                .Invoke(s => s.SetBinding(VisualElement.BackgroundColorProperty, new Microsoft.Maui.Controls.Binding { Source = FredaView.Instance, Path = nameof(FredaView.BookBackgroundBrush), Mode = Microsoft.Maui.Controls.BindingMode.OneWay }))
                .Invoke(s => s.SetBinding(Slider.MinimumTrackColorProperty, new Microsoft.Maui.Controls.Binding { Source = FredaView.Instance, Path = nameof(FredaView.BookMidBrush), Mode = Microsoft.Maui.Controls.BindingMode.OneWay }))
                .Row(1).Column(2));

            PropertyChanged += SpeedReadController_PropertyChanged;

            // The mode starts paused. The speed handler reads an enabled play button to mean "not
            // running".
            playButton.IsEnabled = true;
			pauseButton.IsEnabled = false;

            // Reading starts at the first selected word, or, with no selection, at the next
            // bookmarkable word of the current page.
            if (page.AutoRead_GetSelectionFirstWord() == null)
            {
                wdSpeedRead = MainViewModel.Instance.GetDetailsForNextBookmarkableWord(page.AutoRead_GetCurrentPage(), bvm.BookId);
            }
            else
            {
                wdSpeedRead = page.AutoRead_GetSelectionFirstWord();
            }

			this.PlayCommand = new FredaUiCommand((o) =>
			{
                StartSpeedReadTimer();
				playButton.IsEnabled = false;
				pauseButton.IsEnabled = true;
			}, null);

            this.PauseCommand = new FredaUiCommand((o) =>
            {
                // Pausing keeps wdSpeedRead, so play resumes from the word on show.
                DispatcherHelper.StopTimer(ref dtSpeedRead);
                playButton.IsEnabled = true;
                pauseButton.IsEnabled = false;
            }, null);

            // Skip forward looks for the paragraph after the current word's end and shows its
            // text. If there is none, nothing changes. The timer is left alone, so while playing,
            // the next tick continues from the new position.
            this.SkipForwardCommand = new FredaUiCommand((o) =>
            {
                WordDetails wd = new WordDetails();
                WordDetails wdLast = new WordDetails();

                if (!MainViewModel.Instance.GetNextParagraph(bvm.BookId, wdSpeedRead.endWordRef, ref wd, ref wdLast))
                {
                    return;
                }

                wdSpeedRead = wd;
                lbWordText.Text = wd.text;
            }, null);

            // This mirrors skip forward, asking for the previous paragraph starting from the same
            // endWordRef.
            this.SkipBackwardCommand = new FredaUiCommand((o) =>
            {
                WordDetails wd = new WordDetails();
                WordDetails wdLast = new WordDetails();

                if (!MainViewModel.Instance.GetPreviousParagraph(bvm.BookId, wdSpeedRead.endWordRef, ref wd, ref wdLast))
                {
                    return;
                }

                wdSpeedRead = wd;
                lbWordText.Text = wd.text;
            }, null);

            this.StopCommand = new FredaUiCommand((o) =>
            {
                // A cleared word box marks the mode as stopped already; paused or never played it
                // still stops.
                if (lbWordText == null)
                {
                    return;
                }
                // The timer is stopped before the word state is cleared, so no later tick finds a
                // half-cleared controller.
                DispatcherHelper.StopTimer(ref dtSpeedRead);
                dtSpeedRead = null;
                lbWordText = null;
                wdSpeedRead = null;
                // Detaching from the page and closing the ribbon end the mode.
                page.AutoReader = null;
                ribbon.cmd.Execute("close");
            }, null);
		}

        private void StartSpeedReadTimer()
        {
            // Any existing timer is stopped first, so only one timer ever steps the words.
            if (dtSpeedRead != null)
            {
                DispatcherHelper.StopTimer(ref dtSpeedRead);
            }

            // Resets the guard so a flag left set by an earlier run cannot block the new timer.
            _InSpeedReadTimerHandler = false;

            // The interval is 60000 / Speed milliseconds: 120 words per minute gives 500 ms, 600
            // gives 100 ms and 60 gives 1000 ms.
            DispatcherHelper.StartRepeatingTimer(ref dtSpeedRead, (int)(60000 / Speed), () =>
            {
                // This first check skips queuing work; the check inside repeats it on the UI
                // thread, because several queued callbacks may arrive there one after another.
                if (_InSpeedReadTimerHandler)
                {
                    return;
                }
                DispatcherHelper.RunAsyncOnUI(async () =>
                {
                    try
                    {
                        if (_InSpeedReadTimerHandler) return;

                        _InSpeedReadTimerHandler = true;

                        // A missing timer, label or word, or a closed page, each end the whole
                        // mode through StopCommand.
                        if (dtSpeedRead == null) { StopCommand.Execute(null); return; }

                        if (lbWordText == null)
                        {
                            StopCommand.Execute(null);
                            return;
                        }

                        if (wdSpeedRead == null) { StopCommand.Execute(null); return; }

                        if (page.AutoRead_PageHasBeenClosed()) { StopCommand.Execute(null); return; }

                        // A next word that is missing, TBD or invalid pauses rather than stops, so
                        // play can be tried again later.
                        WordRef wrNext = MainViewModel.Instance.GetNextWord(bvm.BookId, wdSpeedRead.endWordRef);

                        if ((wrNext == null) || wrNext.isTBD || wrNext.isInvalid) { PauseCommand.Execute(null); return; }

                        // The word shown stays the current one until a next word is found, so the
                        // skip buttons and play still work from it after this pause.
                        WordDetails wdNext = MainViewModel.Instance.GetDetailsForNextBookmarkableWord(wrNext, bvm.BookId);

                        if ((wdNext == null) || wdNext.wr.isTBD || wdNext.wr.isInvalid) { PauseCommand.Execute(null); return; }

                        wdSpeedRead = wdNext;

                        // Image entries show a single space in the box.
                        if (wdSpeedRead.isImage)
                        {
                            lbWordText.Text = " ";
                        }
                        else
                        {
                            string s = wdSpeedRead.text;
                            // Adds half of the length beyond three letters as leading spaces, from
                            // 0 up to 10. For example, "reading" (7) gives 2.0, so 2 spaces;
                            // "elephant" (8) gives 2.5, and the loop runs for i = 0, 1 and 2,
                            // giving 3 spaces; "a" gives 0.
                            double padamount = Math.Min(10, Math.Max(0, (s.Length - 3) / 2.0));

                            for (int i = 0; i < padamount; i++)
                            {
                                s = " " + s;
                            }

                            lbWordText.Text = s;
                        }

                        // Turns the page when the new word is not on the page being shown.
                        page.AutoRead_ChangePageIfNecessary(wdSpeedRead.wr);
                    }
                    catch (Exception _e)
                    {
                        // Exceptions are logged; the finally block clears the guard so the next
                        // tick can run.
                        App.LogMessage("ERROR: BookReaderPage.SetUpSpeedReadControl: Timer Handler: Exception", _e);
                    }
                    finally
                    {
                        _InSpeedReadTimerHandler = false;
                    }
                });
            });
        }

        /// <summary>
        /// Only Speed changes are acted on; they come from the slider's two-way binding.
        /// </summary>
        private void SpeedReadController_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Speed))
            {
                // restart the timer only while reading is running
                if (!playButton.IsEnabled)
                {
                    StartSpeedReadTimer();
                }
                // The "#" format with en-US culture stores a whole number with no separators; for
                // example, 237.6 is stored as "238".
                StorageHelper.StoreSetting("SpeedReadRate", Speed.ToString("#", new System.Globalization.CultureInfo("en-US")), true);
            }
        }
    }
}
