/*
 * A bordered popup whose background, stroke and caption colour can each be given as a Color, a
 * Binding or a binding path string. On request it adds a title row with a drag handle, a caption
 * and a close button above an empty body slot. WithContent puts a view into that slot, or makes it
 * the whole content when there is no title row, and sizes the popup from the view's requested
 * size. Dismiss raises Dismissed, whose constructor-added handlers run the caller's callback,
 * remove the popup through FredaView.ClearPopup and complete taskCompletionSource with the value
 * stored by SetAsyncResult; SetAsyncException instead removes the popup and faults that task.
 */
using Freda_Maui.Model;
using CommunityToolkit.Maui.Markup;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System;
using System.Threading.Tasks;


namespace Freda_Maui.View
{
    public class FredaPopupBox : Border
    {
        public const int POPUP_BORDER_THICKNESS = 1;
        // The TaskCompletion Source transforms an event based pattern to task based pattern.
        public TaskCompletionSource<object> taskCompletionSource;
        /// <summary>
        /// Value given to the task on dismissal; it stays null unless SetAsyncResult is called
        /// before Dismiss.
        /// </summary>
        private object _asyncResult;

        /// <summary>
        /// Handlers run in the order they were added, so the optional onDismissed callback runs
        /// before the cleanup handler that is added after it in the constructor.
        /// </summary>
        public event EventHandler<EventArgs> Dismissed;

        /// <summary>
        /// A null background or border gives a transparent colour, while a value of any type other
        /// than Color, Binding or string leaves that property unset.
        /// </summary>
        public FredaPopupBox(bool showAffordance = false, string caption = "", Action onDismissed = null, object foreground = null, object background = null, object border = null)
        {
            if (background == null) {
                BackgroundColor = Colors.Transparent;
            } else  {
                if (background is Color) {
                    BackgroundColor = background as Color;
                } else if (background is Binding) {
                    SetBinding(VisualElement.BackgroundColorProperty, background as Binding);
                } else if (background is string) {
                    this.Bind<FredaPopupBox>(
                        Border.BackgroundColorProperty,
                        (string)background,
                        BindingMode.Default
                        );
                }
            }
            this.StrokeThickness = POPUP_BORDER_THICKNESS;
            this.StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle();
            if (border == null) {
                this.Stroke = Colors.Transparent;
            } else  {
                if (border is Color) {
                    this.Stroke = border as Color;
                } else if (border is Binding) {
                    this.SetBinding(Border.StrokeProperty, border as Binding);
                } else if (border is string) {
                    this.Bind<FredaPopupBox>(
                        Border.StrokeProperty,
                        (string)border, 
                        BindingMode.Default
                        );
                }
            }
            // The callback is wrapped and subscribed first, so it runs before the popup is cleared
            // and the task is completed.
            if (onDismissed != null) {
                this.Dismissed += (object o, EventArgs e) => {

                    onDismissed();
                };
            }
            // A task already faulted, for example by SetAsyncException, or canceled is left as it
            // is. TrySetResult returns false on a task that is already complete, for example after
            // a second Dismiss, and that case is only logged.
            this.Dismissed += (object sender, EventArgs e) => {
                FredaView.ClearPopup(this);
                if (taskCompletionSource != null)
                {
                    if (taskCompletionSource.Task.IsFaulted || taskCompletionSource.Task.IsCanceled)
                    {
                        // do nothing
                    } else {
                        if (!taskCompletionSource.TrySetResult(this._asyncResult)) {                            
                            App.LogMessage("ERROR: FredaPopup.Dismissed handler: failed to set task result.");
                        }
                    }
                }
            };

            // Taps on the popup reach this recognizer, which only writes a log message.
            GestureRecognizers.Add(new TapGestureRecognizer().Invoke(t => {
                t.Tapped += (object s, TappedEventArgs e) => {
                    App.LogMessage("DEBUG: FredaPopupBox ctor: Tap Handler: tap gesture handled and ignored.");
                };
            }));

            // action: show an affordance for hamburger panning to move the popup, and the close button for closing the popup
            //
            if (showAffordance) {
                var ham = FredaView.CreateHamburgerAffordance(this, foreground, Colors.Transparent);
                ham.HorizontalOptions = LayoutOptions.Start;
                ham.Panning += (object? sender, FredaPanningEventArgs e) => {
                    AffordanceImage? ai = sender as AffordanceImage;
                    if (ai != null) {
                        // Walks up the tree built below (handle, grip Grid, VerticalStackLayout,
                        // popup). If that nesting changes, the lookup gives null and dragging does
                        // nothing.
                        FredaPopupBox? pop = ((ai.Parent as Grid)?.Parent as VerticalStackLayout)?.Parent as FredaPopupBox;
                        if (pop != null) {
                            // Each pan event adds its delta to the translation, so the offset
                            // builds up across events while the layout position stays the same.
                            pop.TranslationX += e.deltaX;
                            pop.TranslationY += e.deltaY;
                        }
                    }
                };
                var cb = FredaView.CreateCloseButton(this, foreground, Colors.Transparent);
                cb.HorizontalOptions = LayoutOptions.End;
                cb.Clicked += (object? sender, EventArgs e) => {
                    FredaImageButton? fib = sender as FredaImageButton;
                    if (fib != null) {
                        // Same walk up the tree as the drag handle, from the close button to the
                        // popup.
                        FredaPopupBox? pop = ((fib.Parent as Grid)?.Parent as VerticalStackLayout)?.Parent as FredaPopupBox;
                        if (pop != null) {
                            pop.Dismiss();
                        }
                    }
                };
                // The Grid defines no rows or columns, so the caption, handle and button share one
                // cell and are placed by their Center, Start and End horizontal options.
                Label affordanceText = new () {
                    Text = caption,
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center,
                    VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center
                };
                if (foreground != null) {
                    if (foreground is Color) {
                        affordanceText.TextColor = foreground as Color;
                    } else if (foreground is Binding) {
                        affordanceText.SetBinding(Label.TextColorProperty, foreground as Binding);
                    } else if (foreground is string) {
                        affordanceText.Bind<Label>(
                            Label.TextColorProperty,
                            (string)foreground, 
                            BindingMode.Default
                            );
                    }
                }
                // The row height is RibbonAffordanceSize, which WithContent adds to the popup
                // height when a title row exists.
                var gripAffordance = new Grid() {
                    HeightRequest = FredaView.Instance.RibbonAffordanceSize,
                    Padding = 1.0,
                    BackgroundColor = Colors.Transparent,
                    Children = {
                        affordanceText,
                        ham,
                        cb
                    }
                };
                // Child 0 is the title row and child 1 is the empty Border that WithContent fills;
                // WithContent depends on this index.
                var sl = new VerticalStackLayout() {
                    BackgroundColor = Colors.Transparent,
                    Children = {
                        gripAffordance,
                        new Border() {
                            StrokeThickness = 0,
                            StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle(),
                            Stroke = Colors.Transparent,
                            BackgroundColor = Colors.Transparent
                        }
                    }
                };
                this.Content = sl;
            }
        }
        /// <summary>
        /// The view gets left and right margins of twice the border thickness. With a title row, a
        /// view requesting 300 wide and 200 high gives WidthRequest 300+2+4=306 and HeightRequest
        /// 200+2+RibbonAffordanceSize. A request of zero or less leaves that dimension of the popup
        /// unchanged. Returns the popup for chaining.
        /// </summary>
        public FredaPopupBox WithContent(Microsoft.Maui.Controls.View v) {
            v.Margin = new Microsoft.Maui.Thickness(POPUP_BORDER_THICKNESS * 2, 0, POPUP_BORDER_THICKNESS * 2, 0);
            if (this.Content is VerticalStackLayout) {
                ((this.Content as VerticalStackLayout).Children[1] as Border).Content = v;
                if (v.HeightRequest > 0) {
                    HeightRequest = v.HeightRequest + (POPUP_BORDER_THICKNESS * 2) + FredaView.Instance.RibbonAffordanceSize;
                }
                if (v.WidthRequest > 0) {
                    WidthRequest = v.WidthRequest + (POPUP_BORDER_THICKNESS * 2) + 4;
                }
            } else {
                // Without a title row the view replaces the content directly and no row height is
                // added.
                Content = v;
                if (v.HeightRequest > 0) {
                    HeightRequest = v.HeightRequest + (POPUP_BORDER_THICKNESS * 2);
                }
                if (v.WidthRequest > 0) {
                    WidthRequest = v.WidthRequest + (POPUP_BORDER_THICKNESS * 2) + 4;
                }
            }
            return this;
        }
        /// <summary>
        /// Raises Dismissed through DispatcherHelper.CheckBeginInvokeOnUI, because the handlers
        /// change the visual tree.
        /// </summary>
        public void Dismiss() { 
            DispatcherHelper.CheckBeginInvokeOnUI(()=> {
                this.Dismissed?.Invoke(this, new EventArgs());
                });
        }

        /// <summary>
        /// The value is only read when the Dismissed handler runs, so it must be set before Dismiss
        /// is called.
        /// </summary>
        public void SetAsyncResult(object? o) {
            this._asyncResult = o;
        }

        /// <summary>
        /// Removes the popup without raising Dismissed, so the onDismissed callback does not run. A
        /// later Dismiss finds the task faulted and does not try to set a result.
        /// </summary>
        public void SetAsyncException(Exception ex) {
            FredaView.ClearPopup(this);
            if (this.taskCompletionSource != null) {
                this.taskCompletionSource.TrySetException(ex);
            }
        }
    }
}
