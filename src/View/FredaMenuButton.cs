/*
 * A button that tells a short tap from a long press and sends each to its own event: a release
 * within 500 ms raises PrimaryAction, and holding for 500 ms raises SecondaryAction. The Pressed
 * and Released handlers share pointerDownTicks, and whichever acts first resets it to -1 so the
 * other does nothing. Key presses map onto the same two events. After a primary action the parent
 * menu is dismissed unless KeepOpen is set.
 */
using System;
using System.Linq;
using Freda_Maui.Model;
using Microsoft.Maui.Controls;

namespace Freda_Maui.View
{
    /// <summary>
    /// Buttons, but they say menu so they're Freda mobile-friendly/look-a-like buttons
    /// </summary>
    public class FredaMenuButton : Button
    {
        bool _IsMouseOver = false;
        LayoutAlignment _HorizontalContentAlignment = LayoutAlignment.Center;
        LayoutAlignment _VerticalContentAlignment = LayoutAlignment.Center;
        bool _KeepOpen = false;

        FredaMenu _ParentMenu = default;
        /// <summary>
        /// Released reads this flag and then clears it. When it is set, a short tap raises
        /// SecondaryAction instead of PrimaryAction.
        /// </summary>
        public bool secondaryActionButtonIsDown = false;

        /// <summary>
        /// Each property setter raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsMouseOver
        {
            get { return _IsMouseOver; }
            set
            {
                if (value != _IsMouseOver) { _IsMouseOver = value; OnPropertyChanged("IsMouseOver"); }
            }
        }

        public LayoutAlignment HorizontalContentAlignment
        {
            get { return _HorizontalContentAlignment; }
            set
            {
                if (value != _HorizontalContentAlignment) { _HorizontalContentAlignment = value; OnPropertyChanged("HorizontalContentAlignment"); }
            }
        }

        public LayoutAlignment VerticalContentAlignment
        {
            get { return _VerticalContentAlignment; }
            set
            {
                if (value != _VerticalContentAlignment) { _VerticalContentAlignment = value; OnPropertyChanged("VerticalContentAlignment"); }
            }
        }

        public bool KeepOpen
        {
            get { return _KeepOpen; }
            set
            {
                if (value != _KeepOpen) { _KeepOpen = value; OnPropertyChanged("KeepOpen"); }
            }
        }

        public FredaMenu ParentMenu
        {
            get { return _ParentMenu; }
            set
            {
                if (value != _ParentMenu) { _ParentMenu = value; OnPropertyChanged("ParentMenu"); }
            }
        }

        /// <summary>
        /// Holds -1 while no press is pending; otherwise it holds the DateTime tick stamp of the
        /// latest press.
        /// </summary>
        long pointerDownTicks = -1;
        public event EventHandler<EventArgs> PrimaryAction;
        public event EventHandler<EventArgs> SecondaryAction;

        public FredaMenuButton()
        {
            Pressed += async (sender, e) =>
            {
                long pressedStartTicks = DateTime.Now.Ticks;
                pointerDownTicks = pressedStartTicks;

                // The stamp still matches only if no release and no newer press happened during
                // the wait. For example, a press released at 200 ms has already reset the stamp to
                // -1, so nothing fires here. A press held for 600 ms fires the secondary action
                // here, and its later release finds -1.
                await DispatcherHelper.SleepAsync(500);
                if (pointerDownTicks != -1
                    && pointerDownTicks == pressedStartTicks)
                {
                    pointerDownTicks = -1;
                    FireEventsForSecondaryAction();
                }
            };
            Released += (sender, e) =>
            {
                bool wasSecondaryActionButtonIsDown = secondaryActionButtonIsDown;
                secondaryActionButtonIsDown = false;

                if (pointerDownTicks != -1)
                {
                    DateTime pointerDownTime = new DateTime(pointerDownTicks);
                    double diff = DateTime.Now.Subtract(pointerDownTime).TotalMilliseconds;
                    pointerDownTicks = -1;

                    // If the release comes at 500 ms or later while the stamp is still set, the
                    // stamp is cleared here and no event is raised.
                    if (diff < 500)
                    {
                        if (wasSecondaryActionButtonIsDown)
                        {
                            FireEventsForSecondaryAction();
                        }
                        else
                        {
                            FireEventsForPrimaryAction();
                        }
                    }
                }
            };
        }

        /// <summary>
        /// 13 and 27 are the Enter and Escape key codes. Escape only dismisses the parent menu.
        /// With Enter, the events are invoked directly, while Space goes through the dispatcher.
        /// </summary>
        public void FireEventsForKeyDown(int keyCode, bool shiftIsPressed, bool ctrlIsPressed)
        {
            if (keyCode == 32) // Space
            {
                DispatcherHelper.CheckBeginInvokeOnUI(() => { SecondaryAction?.Invoke(this, new EventArgs()); });
            }
            else if (keyCode == 13) // Enter
            {
                if (shiftIsPressed || ctrlIsPressed) { SecondaryAction?.Invoke(this, new EventArgs()); }
                else
                {
                    PrimaryAction?.Invoke(this, new EventArgs());

                    if (!_KeepOpen && !(_ParentMenu == null)) { _ParentMenu.Dismiss(); }
                }
            }
            else if (keyCode == 27)
            {
                if (!(ParentMenu == null)) { ParentMenu.Dismiss(); }
            }
        }

        protected void FireEventsForPrimaryAction()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                PrimaryAction?.Invoke(this, new EventArgs());

                if (!_KeepOpen
                        && !(_ParentMenu == null))
                {
                    _ParentMenu.Dismiss();
                }
            });
        }

        protected void FireEventsForSecondaryAction()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() => { SecondaryAction?.Invoke(this, new EventArgs()); });
        }

        /// <summary>
        /// Returns this so the call can be chained. The opacity is set only when IsEnabled,
        /// IsPressed or IsMouseOver changes, in priority order: disabled 0.25, pressed 0.5, hovered
        /// 0.75, otherwise 1. Each call adds one more handler.
        /// </summary>
        public FredaMenuButton SetButtonOpacityEffects()
        {
            PropertyChanged += (sender, e) =>
            {
                if (new string[] { "IsEnabled", "IsPressed", "IsMouseOver" }.Contains(e.PropertyName))
                {
                    FredaMenuButton button = sender as FredaMenuButton;
                    if (button == null) { return; }

                    if (!button.IsEnabled) { button.Opacity = 0.25; }
                    else if (button.IsPressed) { button.Opacity = 0.5; }
                    else if (button.IsMouseOver) { button.Opacity = 0.75; }
                    else { button.Opacity = 1; }
                }
            };
            return this;
        }
    }
}
