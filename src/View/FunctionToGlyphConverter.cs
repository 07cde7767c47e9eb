/*
 * Value converters for MAUI bindings that turn view-model values into glyphs, localized label
 * text, colours, opacities, booleans and display strings. Each Convert checks the value's runtime
 * type first and falls back to a fixed result when it does not match: the value itself, red for
 * colours, a set opacity, or a marker string. Glyph and text lookups go through FredaView. Most
 * ConvertBack methods return a constant or an approximate inverse, so values written back through
 * a two-way binding generally differ from the originals.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace Freda_Maui.View
{
    public sealed class FunctionToGlyphConverter : IValueConverter
    {
        /// <summary>
        /// Strings are passed to FredaView.GetMenuGlyph as menu function names; anything else,
        /// including null, is returned unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value is string)
            {
                return FredaView.GetMenuGlyph(value as string);
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // Returns the glyph as given; it is not mapped back to a function name.
            return value;
        }
    }

    public sealed class BoolToLayoutGlyphConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // true selects the list glyph and false the grid glyph; a non-bool value, including
            // null, is returned unchanged.
            if (value is bool)
            {
                // bool means in list mode
                if ((bool)value) {
                    return FredaView.GetMenuGlyph("list");
                }
                else {
                    return FredaView.GetMenuGlyph("grid");
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // Always reports true, whatever glyph comes back.
            return true;
        }
    }

    public sealed class FunctionToLabelTextConverter : IValueConverter
    {
        /// <summary>
        /// Fixed per instance, so bracketed and plain labels need separate converter instances.
        /// </summary>
        bool _addSquareBrackets;

        public FunctionToLabelTextConverter(bool addSquareBrackets)
        {
            _addSquareBrackets = addSquareBrackets;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value is string)
            {
                // Looks up the key "menutext_" plus the function name, e.g. "menutext_search" for
                // "search". When the lookup gives null or empty, the raw function name is shown
                // instead.
                string localizedText = FredaView.GetLocalizedString("menutext_" + value?.ToString(), true);
                string desiredText;
                if (String.IsNullOrEmpty(localizedText))
                {
                    desiredText = value as string;
                }
                else
                {
                    desiredText = localizedText;
                }

                // With brackets on, a label "Search" becomes "[Search]".
                if (_addSquareBrackets)
                {
                    // Menu buttons have square brackets around them when not current. Otherwise... nah.
                    return "[" + desiredText + "]";
                }
                else
                {
                    return desiredText;
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            return value;
        }
    }

    public sealed class ColourNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value is int)
            {
                // Only a boxed int is mapped; a long, a numeric string or null falls through to
                // red.
                return FredaView.ColourForColourNumber((int)value);
            }
            return Microsoft.Maui.Graphics.Colors.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            return 0;
        }
    }

    public sealed class TranslucentGrayIfTrueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value is bool)
            {
                if ((bool)value)
                {
                    // Integer channels out of 255, so this is mid gray with alpha 64, about a
                    // quarter opaque, laid over the content.
                    return new Microsoft.Maui.Graphics.Color(128, 128, 128, 64);
                }
                else
                {
                    return Microsoft.Maui.Graphics.Colors.Transparent;
                }
            }
            return Microsoft.Maui.Graphics.Colors.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            return false;	// just don't let them change this
        }
    }

    /// <summary>
    /// Mirror of the previous converter: false gives the gray overlay and true gives transparent.
    /// </summary>
    public sealed class TranslucentGrayIfFalseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value is bool)
            {
                if ((bool)value)
                {
                    return Microsoft.Maui.Graphics.Colors.Transparent;
                }
                else
                {
                    return new Microsoft.Maui.Graphics.Color(128, 128, 128, 64);
                }
            }
            return Microsoft.Maui.Graphics.Colors.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            return false;	// just don't let them change this
        }
    }

    public sealed class DoubleRoundedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value is double)
            {
                // Formats with no decimal places under en-US rules, independent of the device
                // culture: 2.7 gives "3" and 1234.4 gives "1234", with no group separator.
                return ((double)value).ToString("0", new CultureInfo("en-US"));
            }
            // Any non-double value, such as an int or null, shows this marker.
            return "???";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            return 0;	// don't support conversion back
        }
    }

    public sealed class ContrastingForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value is Microsoft.Maui.Graphics.Color)
            {
                Microsoft.Maui.Graphics.Color colour = (Microsoft.Maui.Graphics.Color)value;
                // The three channels each run from 0 to 1, so their sum runs from 0 to 3 and 1.5
                // is the midpoint; alpha is ignored. Yellow (1,1,0) sums to 2.0 and gets black
                // text, while pure blue (0,0,1) sums to 1.0 and gets white.
                double brightnessBinary = colour.Red + colour.Green + colour.Blue;
                if (brightnessBinary > (3.0 / 2.0))
                {
                    return Microsoft.Maui.Graphics.Colors.Black;
                }
                else
                {
                    return Microsoft.Maui.Graphics.Colors.White;
                }
            }
            return Microsoft.Maui.Graphics.Colors.Red;
        }

        public object ConvertBack(Object value, Type targetType, object parameter, CultureInfo ci)
        {
            return Microsoft.Maui.Graphics.Colors.White;    // Don't support this...
        }
    }

    public sealed class ProgressOpacityConverter : IValueConverter
    {
        public object Convert(Object value, Type targetType, object parameter, CultureInfo ci)
        {
            // Null text, empty text and non-string values all give full opacity; only non-empty
            // progress text dims the item to 0.5.
            if (value == null)
            {
                return 1.0;
            }

            if (value is string)
            {
                String progressText = (String)value;
                if (progressText == null || progressText == "")
                {
                    return 1.0;
                }
                else
                {
                    return 0.5;
                }
            }
            else
            {
                return 1.0;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // Only 1.0 maps back to empty text; the dimmed value cannot recover the original
            // progress text.
            if (value is double)
            {
                if ((double)value == 1.0)
                {
                    return "";
                }
                else
                {
                    return "???";  // this case should never happen
                }
            }
            else
            {
                return "";	// should never get this, but in any case, undefined.
            }
        }
    }

    public sealed class OpaqueIfTrueOpacityConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // Non-bool values, including null, count as false and so give 0.0.
            return (value is bool && (bool)value) ? 1.0 : 0.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // Only exactly 1.0 reads back as true; any partial opacity reads back as false.
            return (value is double && (double)value == 1.0) ? true : false;
        }
    }

    public sealed class OpaqueIfFalseOpacityConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // The inverse of the previous converter: true hides (0.0), while false or a non-bool
            // value shows (1.0).
            return (value is bool && (bool)value) ? 0.0 : 1.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // Only exactly 0.0 maps back to true.
            return (value is double && (double)value == 0.0) ? true : false;
        }
    }

    public sealed class DimmedIfTrueOpacityConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // true dims to half opacity; false and non-bool values stay fully opaque.
            return (value is bool && (bool)value) ? 0.5 : 1.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // Any double other than 1.0, e.g. 0.5 or 0.8, reads back as true.
            return (value is double && (double)value != 1.0) ? true : false;
        }
    }

    public sealed class DimmedIfFalseOpacityConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            // Only true is fully opaque; false and non-bool values dim to 0.5.
            return (value is bool && (bool)value) ? 1.0 : 0.5;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            return (value is double && (double)value == 1.0) ? true : false;
        }
    }

    public sealed class BooleanNegationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            // A non-bool or null value counts as false and so converts to true; the same rule
            // applies in both directions.
            return !((value is bool) && (bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            return !((value is bool) && (bool)value);
        }
    }

    // This converter converts blanks to zeros and reverses that too

    public sealed class IntBlankIfZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value is int)
            {
                if ((int)value == 0)
                {
                    // Zero becomes a single space, not empty text, and ConvertBack tests for
                    // exactly that space: 0 becomes " " and back to 0, while 42 becomes "42" and
                    // back to 42.
                    return " ";
                }
                else
                {
                    return ((int)value).ToString();
                }
            }
            else
            {
                // This empty text, like any other text that is not a single space, goes through
                // the parse below on the way back.
                return ""; // also apropos
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo ci)
        {
            if (value is string)
            {
                if ((string)value == " ")
                {
                    return 0;
                }
                else
                {
                    try
                    {
                        // Empty or unparsable text such as "abc" makes Convert.ToInt32 throw, and
                        // it is read back as 0.
                        return System.Convert.ToInt32(value);
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }
            else
            {
                return 0;
            }
        }
    }

    public sealed class VisibleIfTextExistsVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            // Returns a bool rather than a platform visibility value, so it fits IsVisible
            // bindings; null, empty and non-string values all give false.
            return !(String.IsNullOrEmpty(value as string));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            // Always empty text, since a visibility flag cannot restore the text.
            return "";
        }
    }

    public sealed class BoolToFriendlyValueStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo language)
        {
            if (value is bool)
            {
                if ((bool)value == true)
                {
                    // Shows the localized Yes or No text for the setting.
                    return (FredaView.GetLocalizedString("Setting_Value_Yes", false));
                }
                else
                {
                    return (FredaView.GetLocalizedString("Setting_Value_No", false));
                }
            }
            // Marks a value that is not a bool.
            return "INVALID";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo language)
        {
            // The comparison is exact and case-sensitive against the localized Yes text; the No
            // text, a differently cased Yes, or any non-string gives false.
            if ((value is string) && ((value as string) == (FredaView.GetLocalizedString("Setting_Value_Yes", false))))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
