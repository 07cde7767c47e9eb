/*
 * A Button that splits each press into a short press, which raises PrimaryAction, or a hold of 500
 * ms or more, which raises SecondaryAction. The Pressed and Released handlers share
 * pointerDownTicks to decide which one fires. It also has change-notifying hover and content
 * alignment properties, opt-in opacity feedback and chainable styling defaults taken from
 * FredaView.Instance. Both actions are raised through the UI dispatcher helper.
 */
using Freda_Maui.Model;
using System;

namespace Freda_Maui.View
{
    public class FredaTextButton : Button
    {
        private bool _IsMouseOver = false;
        private LayoutAlignment _HorizontalContentAlignment = Microsoft.Maui.Controls.LayoutAlignment.Center;
        private LayoutAlignment _VerticalContentAlignment = Microsoft.Maui.Controls.LayoutAlignment.Center;
/// <summary>
/// While true, a short press raises SecondaryAction instead of PrimaryAction; every release resets
/// it to false.
/// </summary>
public bool secondaryActionButtonIsDown = false;
        /// <summary>
        /// -1 means no press is pending; otherwise it holds the ticks of the latest Pressed.
        /// Whichever of the delayed check or Released first sees a value other than -1 claims the
        /// press and resets it, so one press fires at most one action.
        /// </summary>
        private long pointerDownTicks  = -1;
        public event EventHandler<EventArgs> PrimaryAction;
        public event EventHandler<EventArgs> SecondaryAction;

        public FredaTextButton() {
            this.Pressed += async (object sender, EventArgs eventArgs) => {

                // This local identifies the press, so that if a newer press overwrites
                // pointerDownTicks during the delay, this check does nothing. Example: released at
                // 300 ms, Released clears the ticks and fires the primary action, and the check at
                // 500 ms sees -1. Held for 800 ms, the check fires the secondary action at 500 ms,
                // and the release at 800 ms sees -1 and fires nothing.
                var pressedStartTicks = DateTime.Now.Ticks;

                pointerDownTicks = pressedStartTicks;

                await DispatcherHelper.SleepAsync(500);

                if (
                    pointerDownTicks != -1
                    &&
                    pointerDownTicks == pressedStartTicks
                ) {
                    pointerDownTicks = -1;
                    FireEventsForSecondaryAction();
                }
            }; 
            this.Released += (object sender, EventArgs eventArgs) => {
                // The flag is captured before it is reset, so this release can still use it.
                var wasSecondaryActionButtonIsDown = this.secondaryActionButtonIsDown;
                this.secondaryActionButtonIsDown = false;
                if (pointerDownTicks != -1) {
                    var pointerDownDateTime = new DateTime(pointerDownTicks);
                    var span = (DateTime.Now).Subtract(pointerDownDateTime).TotalMilliseconds;
                    pointerDownTicks = -1;
                    // A release at 500 ms or later, before the delayed check runs, is a long
                    // press: it fires the secondary action here, since the ticks are cleared.
                    if (span < 500) {
                        if (wasSecondaryActionButtonIsDown) {
                            FireEventsForSecondaryAction();
                        } else {
                            FireEventsForPrimaryAction();
                        }
                    } else {
                        FireEventsForSecondaryAction();
                    }
                }
            };
        }

        /// <summary>
        /// PropertyChanged is raised only on a real change, which the SetButtonOpacityEffects
        /// handler listens for; this class never sets the value itself.
        /// </summary>
        public bool IsMouseOver {
            get => _IsMouseOver;
            set
            {
                if (value != _IsMouseOver)
                {
                    _IsMouseOver = value;
                    OnPropertyChanged("IsMouseOver");
                }
            }
        }

        public LayoutAlignment HorizontalContentAlignment {
            get => _HorizontalContentAlignment;
            set
            {
                if (value != _HorizontalContentAlignment)
                {
                    _HorizontalContentAlignment = value;
                    OnPropertyChanged("HorizontalContentAlignment");
                }
            }
        }
     
        public LayoutAlignment VerticalContentAlignment {
            get => _VerticalContentAlignment;
            set
            {
                if (value != _VerticalContentAlignment)
                {
                    _VerticalContentAlignment = value;
                    OnPropertyChanged("VerticalContentAlignment");
                }
            }
        }

        /// <summary>
        /// The null check runs inside the dispatched lambda, so it uses the subscribers present
        /// when the lambda runs.
        /// </summary>
        protected void FireEventsForPrimaryAction() {
            DispatcherHelper.CheckBeginInvokeOnUI(()=> {
                if (PrimaryAction != null) {
                    PrimaryAction(this, new EventArgs());
                } 
            });
        }

        protected void FireEventsForSecondaryAction() {
			DispatcherHelper.CheckBeginInvokeOnUI(()=> {
                if (SecondaryAction != null) {
                    SecondaryAction(this, new EventArgs());
                }
			});
        }

        /// <summary>
        /// Order of checks: disabled 0.25, pressed 0.5, hovered 0.75, otherwise 1. Opacity changes
        /// only after one of the watched properties changes, and each call adds one more handler.
        /// </summary>
        public FredaTextButton SetButtonOpacityEffects() {
            PropertyChanged += (sender, eventArgs) => {
                if (eventArgs.PropertyName == "IsEnabled" || eventArgs.PropertyName == "IsPressed" || eventArgs.PropertyName == "IsMouseOver") {
                    var btn = sender as FredaTextButton;
                    if (btn == null) {
                        return;
                    }
                    if (!btn.IsEnabled) {
                        btn.Opacity = 0.25;
                    } else if (btn.IsPressed) {
                        btn.Opacity = 0.5;
                    } else if (btn.IsMouseOver) {
                        btn.Opacity = 0.75;
                    } else {
                        btn.Opacity = 1;
                    }
                }
            };
            return this;
        }

        /// <summary>
        /// Width is widthScale layout units and height is one, so the default gives a button
        /// 2×LayoutUnit wide.
        /// </summary>
        public FredaTextButton SetDefaultsForPage(ContentPage? pg = null, int widthScale = 2) {
            if (pg == null) {
                pg = FredaView.GetCurrentPage();
            }

            this.TextColor = FredaView.Instance.UiForegroundBrush;
            this.BackgroundColor = FredaView.Instance.UiSolidBackgroundBrush;
            this.BorderColor = FredaView.Instance.UiForegroundBrush;

            this.LineBreakMode = LineBreakMode.WordWrap;
            this.WidthRequest = widthScale * FredaView.Instance.LayoutUnit;
            this.HeightRequest = FredaView.Instance.LayoutUnit;
            this.Padding = 0d;
            this.BorderWidth = 1;
            this.FontSize = FredaView.Instance.DropDownMenuFontSize;

            return this; // so we can chain: btn.SetDefaultsForPage().SetButtonOpacityEffects()
        }
    }
}
