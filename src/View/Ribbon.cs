/*
 * Lets a ribbon be closed, minimised or restored through a command, and gives the app's controls a
 * shared themed look. RibbonCommand reads and saves the ribbon's state string, then asks the
 * static BookReaderPage to redo the ribbon layout. Its CanExecute decides from whether the ribbon
 * layout and its menu are visible. VisualElementExtensions holds chainable helpers that take
 * colours from FredaView.Instance brushes and sizes from its LayoutUnit. SetStepperColors reaches
 * into the Android native view to recolour a stepper's two child views.
 */
using System;
using System.Runtime.CompilerServices;

using Microsoft.Maui.Graphics.Text;
using System.ComponentModel;
using System.Resources;

using Colors = Microsoft.Maui.Graphics.Colors;
using SkiaSharp;
using CommunityToolkit.Maui.Extensions;

using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;
namespace Freda_Maui.View
{
    /// <summary>
    /// A command acting on one ribbon, where the string argument (close, minimise, maximise or
    /// hamburger) selects the action.
    /// </summary>
    public class RibbonCommand : FredaCommand
    {
        Ribbon ribbon;
        public RibbonCommand(Ribbon r)
        {
            ribbon = r;
        }
        /// <summary>
        /// Each action returns early when the saved state already matches, so repeating a tap
        /// causes no relayout. Otherwise the new state is saved first, and then the reader page is
        /// asked to lay out the ribbons for the saved state. Any other argument, including
        /// hamburger, does nothing here. Errors are logged, not rethrown.
        /// </summary>
        public override void Execute(object arg)
        {
            try
            {
                string savedState = ribbon.GetSavedState();
                if ((arg as string) == "close")
                {
                    if (savedState == "closed") return;
                    ribbon.SaveState("closed");
                    BookReaderPage.Static.SetRibbonLayoutForSavedState(false);
                    if (ribbon.type == RibbonType.AUTOREAD && BookReaderPage.Static.AutoReader != null)
                    {
                        // stop the autoreader if we are closing the autoread ribbon 
                        BookReaderPage.Static.AutoReader.StopCommand.Execute(null);
                    }
                    // Closing a ribbon whose saved position begins with docked also moves it to a
                    // floating position at the top.
                    if (ribbon.GetSavedPosition().StartsWith("docked"))
                    {
                        BookReaderPage.Static.RepositionRibbon(ribbon, "floating", "top");
                    }
                }
                else if ((arg as string) == "minimise")
                {
                    if (savedState == "minimised") return;
                    ribbon.SaveState("minimised");
                    BookReaderPage.Static.SetRibbonLayoutForSavedState(false);
                }
                else if ((arg as string) == "maximise")
                {
                    if (savedState == "open") return;
                    ribbon.SaveState("open");
                    BookReaderPage.Static.SetRibbonLayoutForSavedState(false);
                }
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: RibbonCommand.Execute: Exception thrown: ", ex);
            }
        }
        /// <summary>
        /// Disabled whenever the ribbon or its layout is missing or the layout has no children.
        /// Otherwise hamburger is always allowed. Minimise needs both layout and menu visible,
        /// maximise needs the layout visible with the menu hidden, and close needs only the layout
        /// visible. For example, with the layout visible and the menu hidden, minimise is false,
        /// while maximise and close are true.
        /// </summary>
        public override bool CanExecute(object arg)
        {
            if (ribbon == null || ribbon.layout == null || ribbon.layout.Children.Count == 0) return false;
            if ((arg as string) == "hamburger") return true;
            bool layoutIsShowing = ribbon.layout.IsVisible;
            bool menuIsShowing = ribbon.menuLayout.IsVisible;
            if ((arg as string) == "minimise") return (layoutIsShowing && menuIsShowing);
            if ((arg as string) == "maximise") return (layoutIsShowing && !menuIsShowing);
            if ((arg as string) == "close") return (layoutIsShowing);
            return true;
        }
    }
    /// <summary>
    /// Each helper writes FredaView theme colours and LayoutUnit-based sizes onto the control and
    /// returns the same control, so calls can be chained after construction.
    /// </summary>
    static class VisualElementExtensions
    {
        /// <summary>
        /// Builds a font icon for the named function and sets it as the button's source. The glyph
        /// is sized at iconSize less 4, so a 32 button gets a 28 glyph. foreground may be a Color
        /// applied directly, a Binding, or a string used as a binding path; any other type leaves
        /// the icon colour unset.
        /// </summary>
        public static T SetButtonGlyph<T>(this T btn, string function, object foreground, double iconSize) where T : ImageButton
        {
            FontImageSource fis = new FontImageSource()
            {
                Glyph = FredaView.GetMenuGlyph(function),
                FontAutoScalingEnabled = true,
                FontFamily = "FluentSystemIcons-Regular",
                Size = (iconSize - 4)
            };
            if (foreground is Color)
                fis.Color = (Color)foreground;
            else if (foreground is Binding)
                fis.SetBinding(FontImageSource.ColorProperty, foreground as Binding);
            else if (foreground is string)
                fis.SetBinding(FontImageSource.ColorProperty, foreground as string);

            btn.Source = fis;
            return btn;
        }
        public static CheckBox SetDefaultsForPage(this CheckBox c, ContentPage? pg = null)
        {
            if (pg == null) pg = FredaView.GetCurrentPage();
            c.Color = FredaView.Instance.UiMidBrush;
            c.BackgroundColor = FredaView.Instance.UiSolidBackgroundBrush;
            c.WidthRequest = FredaView.Instance.LayoutUnit;
            c.HeightRequest = FredaView.Instance.LayoutUnit;
            return c;
        }
        /// <summary>
        /// Width is widthScale layout units less 4 and height is one unit less 4, with a margin of
        /// 2 on each side. With a LayoutUnit of 40 and the default scale of 2, that gives 76 by 36,
        /// filling 80 by 40 including margins.
        /// </summary>
        public static Button SetDefaultsForPage(this Button b, ContentPage? pg = null, int widthScale = 2)
        {
            if (pg == null) pg = FredaView.GetCurrentPage();
            b.TextColor = FredaView.Instance.UiForegroundBrush;
            b.BackgroundColor = FredaView.Instance.UiSolidBackgroundBrush;
            b.BorderColor = FredaView.Instance.UiForegroundBrush;
            b.BorderWidth = 1;
            // Only a font icon takes the foreground colour; other image sources keep their own.
            if (b.ImageSource is FontImageSource) ((FontImageSource)b.ImageSource).Color = FredaView.Instance.UiForegroundBrush;
            b.WidthRequest = FredaView.Instance.LayoutUnit * widthScale - 4;
            b.HeightRequest = FredaView.Instance.LayoutUnit - 4;
            b.Margin = 2;
            return b;
        }
        public static Button SetDismissStyle(this Button b, string function)
        {
            return b;
        }
        /// <summary>
        /// Width is widthScale units less 8, matching the 4-wide left and right margins; the height
        /// is left unset.
        /// </summary>
        public static Label SetDefaultsForPage(this Label c, ContentPage? pg = null, int widthScale = 2)
        {
            if (pg == null) pg = FredaView.GetCurrentPage();
            c.TextColor = FredaView.Instance.UiForegroundBrush;
            c.BackgroundColor = FredaView.Instance.UiSolidBackgroundBrush;
            c.WidthRequest = FredaView.Instance.LayoutUnit * widthScale - 8;
            c.Margin = new Thickness(4, 0, 4, 0);
            return c;
        }
        public static Editor SetDefaultsForPage(this Editor c, ContentPage? pg = null, int widthScale = 4)
        {
            if (pg == null) pg = FredaView.GetCurrentPage();
            c.TextColor = FredaView.Instance.UiForegroundBrush;
            c.BackgroundColor = FredaView.Instance.UiSolidBackgroundBrush;
            c.PlaceholderColor = FredaView.Instance.UiMidBrush;
            c.WidthRequest = FredaView.Instance.LayoutUnit * widthScale - 4;
            c.Margin = new Thickness(2, 0, 2, 0);
            return c;
        }
        /// <summary>
        /// Entry and Picker reverse the usual scheme by using the mid brush as the background, and
        /// the entry's placeholder uses the solid background colour. Height is one unit less 8,
        /// balanced by top and bottom margins of 4.
        /// </summary>
        public static Entry SetDefaultsForPage(this Entry c, ContentPage? pg = null, int widthScale = 2)
        {
            if (pg == null) pg = FredaView.GetCurrentPage();
            c.TextColor = FredaView.Instance.UiForegroundBrush;
            c.BackgroundColor = FredaView.Instance.UiMidBrush;
            c.PlaceholderColor = FredaView.Instance.UiSolidBackgroundBrush;

            c.WidthRequest = FredaView.Instance.LayoutUnit * widthScale - 4;
            c.HeightRequest = FredaView.Instance.LayoutUnit - 8;
            c.Margin = new Thickness(2, 4, 2, 4);
            return c;
        }
        public static Picker SetDefaultsForPage(this Picker c, ContentPage? pg = null, int widthScale = 2)
        {
            if (pg == null) pg = FredaView.GetCurrentPage();
            c.TextColor = FredaView.Instance.UiForegroundBrush;
            c.BackgroundColor = FredaView.Instance.UiMidBrush;
            c.WidthRequest = FredaView.Instance.LayoutUnit * widthScale - 4;
            c.HeightRequest = FredaView.Instance.LayoutUnit - 8;
            c.Margin = new Thickness(2, 4, 2, 4);
            return c;
        }


        /// <summary>
        /// Gives the border a plain rectangular stroke 1 wide in the foreground colour.
        /// </summary>
        public static Border SetDefaultsForPage(this Border c, ContentPage? pg = null)
        {
            if (pg == null) pg = FredaView.GetCurrentPage();
            c.Stroke = FredaView.Instance.UiForegroundBrush;
            c.BackgroundColor = FredaView.Instance.UiSolidBackgroundBrush;
            c.StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle();
            c.StrokeThickness = 1;
            return c;
        }

        /// <summary>
        /// The MAUI background is set at once. The child colours are applied only on Loaded, when
        /// the Android native view behind the handler exists.
        /// </summary>
        public static Stepper SetStepperColors(this Stepper c, Color fg,Color bg, Color mid)
        {
            c.BackgroundColor = bg;
            // some Hacky shit here to setbackground colours of the stepper children 
            c.Loaded += (o, e) =>
            {
                try
                {
                    // Changes anything only when the native view is a ViewGroup with exactly two
                    // children and both are TextViews; any other structure is left untouched.
                    if ((o as Stepper).Handler.PlatformView is Android.Views.ViewGroup vg && vg.ChildCount == 2)
                    {
                        // MAUI colour channels run from 0 to 1 and are scaled to 0 to 255 with
                        // full alpha, so a red of 0.5 becomes 127 after truncation. Both
                        // children's backgrounds use the mid colour, not bg.
                        Android.Graphics.Color b = Android.Graphics.Color.Argb(255, (int)(255 * mid.Red), (int)(255 * mid.Green), (int)(255 * mid.Blue));
                        Android.Graphics.Color f = Android.Graphics.Color.Argb(255, (int)(255 * fg.Red), (int)(255 * fg.Green), (int)(255 * fg.Blue));
                        // this checking for a TextView should be OK but it might need further checks
                        if(vg.GetChildAt(0) is Android.Widget.TextView && vg.GetChildAt(1) is Android.Widget.TextView)
                        {
                            // Both children get the same background and text colours.
                            vg.GetChildAt(0).SetBackgroundColor(b);
                            vg.GetChildAt(1).SetBackgroundColor(b);
                            ((Android.Widget.TextView)vg.GetChildAt(0)).SetTextColor(f);
                            ((Android.Widget.TextView)vg.GetChildAt(1)).SetTextColor(f);
                        }
                    }
                }
                catch (Exception)
                {
                    // this lot's probably optional 
                }
            };
            return c; 

        }

    }

}
