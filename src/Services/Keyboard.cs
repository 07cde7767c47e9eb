/*
 * Reports modifier key state to callers; both the Shift and the Control checks always return
 * false.
 */
using Android.Views;

namespace Freda_Maui.Services
{
    internal static class Keyboard
    {
        internal static bool ShiftIsPressed()
        {
            return false;
        }
        internal static bool ControlIsPressed()
        {
            return false;
        }
    }
}
