/*
 * A colour-picking button that shows one of eight palette colours as its background. Tapping it
 * opens a popup column of eight colour buttons built by CreateColourControl. Picking one sets
 * ColourNumber, which repaints the button, raises ColourChanged and clears the popup. Pressing and
 * staying down for 500 ms without a release raises Holding instead. Pressed, Released and Clicked
 * share pointerDownTicks to decide whether a pending hold still belongs to the current press.
 */
namespace Freda_Maui.View
{
    using System;
    using Freda_Maui.Model;
    using CommunityToolkit.Maui.Markup;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Graphics;

    public class FredaColourChooser : Button
    {
        private bool _IsMouseOver = false;
        private bool _IsButtonDown = false;
        private int _ColourNumber = 0;
        /// <summary>
        /// Holds the tick count of the press being timed for a hold, or -1 when no hold is pending.
        /// </summary>
        private long pointerDownTicks = -1;

        public FredaColourChooser(int initialColourNumber)
        {
            this.ColourNumber = initialColourNumber;
            base.Pressed += async (sender, e) =>
            {
                this.IsButtonDown = true;
                long pressedStartTicks = DateTime.Now.Ticks;
                this.pointerDownTicks = pressedStartTicks;
                await DispatcherHelper.SleepAsync(500);
                // A release resets the ticks to -1, and a newer press overwrites them. For
                // example, if a press at T1 is followed by a release and a second press at T2
                // within 500 ms, the first wait sees T2 instead of T1 and does not fire.
                if (this.pointerDownTicks != -1 && this.pointerDownTicks == pressedStartTicks)
                {
                    // Clearing the ticks before raising Holding means each press raises it at most
                    // once.
                    this.pointerDownTicks = -1;
                    this.FireEventsForHolding();
                }
            };
            base.Released += (sender, e) => { if (!(sender is FredaColourChooser)) { return; } this.IsButtonDown = false; this.pointerDownTicks = -1; };
            base.Clicked += (sender, e) => { if (!(sender is FredaColourChooser)) { return; } this.IsButtonDown = false; this.pointerDownTicks = -1; FredaView.ShowPopup(
                CreateColourControl(
                    this.ColourNumber,
                    base.Width, base.Height,
                    (int c, VerticalStackLayout vslSender) =>
                    {
                        this.ColourNumber = c;
                        FredaView.ClearPopup(vslSender);
                    }
                ), this, null, null); };
            // The ColourNumber setter acts only on a change, so when initialColourNumber equals
            // the field's default of 0 it does nothing. Setting the field and background directly
            // covers that case.
            this._ColourNumber = initialColourNumber;
            base.BackgroundColor = FredaView.ColourForColourNumber(initialColourNumber);
        }


        public bool IsMouseOver
        {
            get
            {
                return this._IsMouseOver;
            }
            set
            {
                if (value != this._IsMouseOver)
                {
                    this._IsMouseOver = value;
                    this.OnPropertyChanged("IsMouseOver");
                    // Moving the pointer off the button also ends the pressed state, so the
                    // opacity effect does not stay at the pressed level.
                    if (!value)
                    {
                        this.IsButtonDown = false;
                    }
                }
            }
        }

        public bool IsButtonDown
        {
            get
            {
                return this._IsButtonDown;
            }
            set
            {
                if (value != this._IsButtonDown)
                {
                    this._IsButtonDown = value;
                    this.OnPropertyChanged("IsButtonDown");
                }
            }
        }

        public int ColourNumber
        {
            get
            {
                return _ColourNumber;
            }
            set
            {
                if (value != this._ColourNumber)
                {
                    this._ColourNumber = value;
                    this.OnPropertyChanged("ColourNumber");
                    // Handlers of ColourChanged run before the background is repainted to the new
                    // colour.
                    this.ColourChanged?.Invoke(this, new EventArgs());
                    base.BackgroundColor = FredaView.ColourForColourNumber(value);
                }
            }
        }

        protected void FireEventsForHolding()
        {
            // Holding is raised through DispatcherHelper.CheckBeginInvokeOnUI rather than directly
            // from the delayed continuation.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    this.Holding?.Invoke(this, new EventArgs());
                }
            );
        }

        public event EventHandler<EventArgs> ColourChanged;
        public event EventHandler<EventArgs> Holding;

        /// <summary>
        /// Returns this so the call can be chained. Each call adds another handler, and opacity
        /// follows a priority order: disabled gives 0.25, pressed gives 0.5, hovered gives 0.75,
        /// otherwise 1.0.
        /// </summary>
        public FredaColourChooser SetButtonOpacityEffects()
        {
            base.PropertyChanged += (sender, e) =>
            {
                // IsButtonDown and IsMouseOver are reported through this class's own
                // OnPropertyChanged calls, so the opacity updates as soon as those setters change
                // state.
                if (e.PropertyName == "IsEnabled" || e.PropertyName == "IsButtonDown" || e.PropertyName == "IsMouseOver")
                {
                    FredaColourChooser? col = sender as FredaColourChooser;
                    if (col == null)
                    {
                        return;
                    }
                    if (!col.IsEnabled)
                    {
                        col.Opacity = 0.25;
                    }
                    else if (col.IsButtonDown)
                    {
                        col.Opacity = 0.5;
                    }
                    else if (col.IsMouseOver)
                    {
                        col.Opacity = 0.75;
                    }
                    else
                    {
                        col.Opacity = 1.0;
                    }
                }
            };
            return this;
        }

        /// <summary>
        /// Makes the button a square of one layout unit with no padding, and returns this for
        /// chaining.
        /// </summary>
        public FredaColourChooser SetDefaultsForPage(ContentPage? pg = null)
        {
            base.WidthRequest = FredaView.Instance.LayoutUnit;
            base.HeightRequest = FredaView.Instance.LayoutUnit;
            base.Padding = new Thickness(0);
            return this;
        }

        /// <summary>
        /// The column is eight items tall. For example, 40-by-40 items give a 40-wide, 320-tall
        /// layout. The initial colour's button gets full opacity and a thin border, and the others
        /// get half opacity and a border of 4.
        /// </summary>
        public static VerticalStackLayout CreateColourControl(int initialColour, double itemWidth, double itemHeight, Action<int, VerticalStackLayout> itemChosen)
        {
            VerticalStackLayout result = new VerticalStackLayout
            {
                HeightRequest = 8 * itemHeight,
                WidthRequest = itemWidth,
                BackgroundColor = Colors.Gray,
                Spacing = 0,
            };
            for (int i = 0; i < 8; i++)
            {
                result.Children.Add(
                    new Button
                    {
                        BackgroundColor = FredaView.ColourForColourNumber(i),
                        WidthRequest = itemWidth,
                        HeightRequest = itemHeight,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        Opacity = (i == initialColour) ? 1.0 : 0.5,
                        BorderWidth = (i == initialColour) ? 1 : 4,
                        CornerRadius = 0,
                        CommandParameter = i
                    }.Invoke(b => {
                        b.Clicked += (sender, e) =>
                        {
                            if (!(sender is Button clicked)) { return; }
                            // The parent layout is needed to restyle every sibling. The loop below
                            // reads its first eight children as the colour buttons.
                            if (!(clicked.Parent is VerticalStackLayout parent)) { return; }
                            int iChosen = (int)clicked.CommandParameter;
                            for (int j = 0; j < 8; j++)
                            {
                                var child = parent.Children[j] as Button;
                                child.Opacity = (j == iChosen) ? 1.0 : 0.5;
                                child.BorderWidth = (j == iChosen) ? 1 : 4;

                            }
                            // The layout itself is passed to the callback so the caller can
                            // dismiss the popup that contains it.
                            itemChosen(iChosen, parent);
                        };
                    })
                );
            }
            return result;
        }
    }
}
