/*
 * Exposes Android device details and window controls through static methods: model, platform text,
 * a hashed device id, package name and a fixed DPI value, plus orientation requests and immersive
 * full-screen switching. Most calls read Android build data or act on MainActivity.Instance, so
 * that activity must exist before they can take effect. The immersive setter records the mode it
 * last applied in a static flag, which InImmersiveMode returns. Package-name and orientation
 * failures are logged rather than thrown.
 */
using Android.Provider;
using Android.Util;
using Android.Views;
using Freda_Maui.Model;
using System;
using static Freda_Maui.Properties.Resources;

namespace Freda_Maui.Services
{
    internal static class ExtendedDeviceInfo
    {
        /// <summary>
        /// Holds the last value passed to SetImmersiveMode that got past its null checks; it stays
        /// false until such a call happens.
        /// </summary>
        private static bool _InImmersiveMode;

        /// <summary>
        /// Maps the running API level to a release name: SdkInt 26 or 27 both give Oreo, and any
        /// level outside 21 to 32 gives Unknown.
        /// </summary>
        private static String AndroidCodename()
        {
            switch((int)Android.OS.Build.VERSION.SdkInt)
            {
                case 21:
                case 22:
                    return "Lollipop";
                case 23:
                    return "Marshmallow";
                case 24:
                case 25:
                    return "Nougat";
                case 26:
                case 27:
                    return "Oreo";
                case 28:
                    return "Pie";
                case 29:
                    return "Q";
                case 30:
                    return "R";
                case 31:
                    return "S";
                case 32:
                    return "Sv2";
                default:
                    return "Unknown";
            }
        }

        private static int AndroidSDK
        {
            get
            {
                return (int)Android.OS.Build.VERSION.SdkInt;
            }
        }
        
        internal static string Model()
        {
            return Android.OS.Build.Model;
        }

        /// <summary>
        /// Combines the release string, the API level and the codename; with Release "12" on API 31
        /// the result reads Android 12 (API 31 - S).
        /// </summary>
        internal static string Platform()
        {
            return $"Android {Android.OS.Build.VERSION.Release} (API {AndroidSDK} - {AndroidCodename()})";
        }

        /// <summary>
        /// Reads the secure Android ID, hashes it through FredaModel.GetHashCodeForString and
        /// formats the hash as uppercase hex padded to at least eight digits, so the raw id itself
        /// is not returned.
        /// </summary>
        internal static string DeviceId()
        {
            String id = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
            return String.Format("{0:X8}", FredaModel.GetHashCodeForString(id));
        }

        internal static string GetApplicationStoreId()
        {
            try
            {
                // Any exception here, including one from a null MainActivity.Instance, yields the
                // literal ERROR instead of propagating.
                return MainActivity.Instance.PackageName;
            }
            catch(Exception e)
            {
                App.LogMessage("ERROR: ExtendedDeviceInfo.GetApplicationStoreId: Exception: ", e);
                return "ERROR";
            }
        }

        internal static int LogicalDpi()
        {
            // Returns the same constant on every device; nothing here queries the display.
            return 96;
        }

        internal enum DeviceInfoOrientation{Landscape, Portrait, User}
        /// <summary>
        /// Maps the enum onto the activity's RequestedOrientation; exceptions, such as one from a
        /// missing activity, are only logged.
        /// </summary>
        internal static void RequestOrientation(DeviceInfoOrientation r)
        {
            try 
            {
                switch (r)
                {
                    case DeviceInfoOrientation.Landscape:
                        MainActivity.Instance.RequestedOrientation = Android.Content.PM.ScreenOrientation.Landscape;
                        break;
                    case DeviceInfoOrientation.Portrait:
                        MainActivity.Instance.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
                        break;
                    case DeviceInfoOrientation.User:
                        MainActivity.Instance.RequestedOrientation = Android.Content.PM.ScreenOrientation.User;
                        break;
                }
            }
            catch(Exception e)
            {
                App.LogMessage("ERROR: ExtendedDeviceInfo.RequestOrientation: Exception thrown: ", e);
            }
        }

        internal static bool InImmersiveMode()
        {
            return _InImmersiveMode;
        }

        internal static void SetImmersiveMode(bool toImmersiveMode)
        {
            // Off the UI thread the problem is logged, but the call still proceeds.
            if (!DispatcherHelper.UIDispatcherHasThreadAccess)
                App.LogMessage("ERROR: ExtendedDeviceInfo.SetImmersiveMode: must be called on UI thread!");

            // Without an activity or a window the method exits before recording the flag, so
            // InImmersiveMode keeps its previous value.
            if (MainActivity.Instance == null || MainActivity.Instance.Window == null)
                return;
            MainActivity mainActivity = MainActivity.Instance;
            if (mainActivity == null || mainActivity.Window == null)
                return;

            _InImmersiveMode = toImmersiveMode;
            // Chooses between the insets-controller path and the legacy SystemUiFlags path based
            // on the major OS version reported by MAUI.
            if (Microsoft.Maui.Devices.DeviceInfo.Current.Version.Major >= 13)
            {
                if (toImmersiveMode)
                {
                    mainActivity?.Window?.AddFlags(WindowManagerFlags.Fullscreen | WindowManagerFlags.LayoutInScreen);
                    mainActivity?.Window?.ClearFlags(WindowManagerFlags.ForceNotFullscreen);

                    // Window flags and the insets controller are both updated, so the status and
                    // navigation bars hide in the same call.
                    mainActivity?.Window?.InsetsController?.Hide(WindowInsets.Type.SystemBars());
                }
                else
                {
                    mainActivity?.Window?.AddFlags(WindowManagerFlags.ForceNotFullscreen);
                    mainActivity?.Window?.ClearFlags(WindowManagerFlags.Fullscreen | WindowManagerFlags.LayoutInScreen);

                    mainActivity?.Window?.InsetsController?.Show(WindowInsets.Type.SystemBars());
                }
            }
            else
            {
                // Starts from the decor view's current flags, so bits not touched below are kept.
                SystemUiFlags uiOptions = (SystemUiFlags)MainActivity.Instance.Window.DecorView.SystemUiFlags;

                if (toImmersiveMode)
                {
                    uiOptions |= SystemUiFlags.Fullscreen;
                    uiOptions |= SystemUiFlags.HideNavigation;
                    uiOptions |= SystemUiFlags.Immersive;
                    uiOptions |= SystemUiFlags.LayoutHideNavigation;
                    uiOptions |= SystemUiFlags.LayoutStable;
                    uiOptions |= SystemUiFlags.LayoutFullscreen;
                    // Writes back only when the combined flags differ, which avoids reassigning
                    // SystemUiFlags when the state is already applied.
                    if ((int)uiOptions != (int)MainActivity.Instance.Window.DecorView.SystemUiFlags)
                    {
                        MainActivity.Instance.Window.DecorView.SystemUiFlags = uiOptions;
                    }
                }
                else
                {
                    // Clears exactly the six bits that the immersive branch sets and leaves any
                    // other flags as they were.
                    uiOptions &= ~SystemUiFlags.Fullscreen;
                    uiOptions &= ~SystemUiFlags.HideNavigation;
                    uiOptions &= ~SystemUiFlags.Immersive;
                    uiOptions &= ~SystemUiFlags.LayoutHideNavigation;
                    uiOptions &= ~SystemUiFlags.LayoutStable;
                    uiOptions &= ~SystemUiFlags.LayoutFullscreen;
                    if ((int)uiOptions != (int)MainActivity.Instance.Window.DecorView.SystemUiFlags)
                    {
                        MainActivity.Instance.Window.DecorView.SystemUiFlags = uiOptions;
                    }
                }
            }
        }
    }
}
