/*
 * Static helpers that measure the pixel size of an image file, list and sort the available font
 * family names, and guess a string's script by comparing character codes against fixed ranges. The
 * methods do not depend on each other and need no set-up order. Two static fields carry state
 * between calls: the font list, which keeps the last list fetched, and a bitmap slot that is only
 * filled during image measurement. Instances have only the standard dispose/finalizer pairing.
 */
using Android.Graphics;
using Android.Icu.Text;
using Android.Provider;
using Java.Util;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Path = System.IO.Path;

namespace Freda_Maui.Model
{
    public class FontMeasurer : IDisposable
    {
        private static string _MonospacedFont;
        private static List<string> _AvailableFonts;
        private static SkiaSharp.SKBitmap STATICBITMAP;
   
        public static string GetMonospacedFont()
        {
            try
            {
                return _MonospacedFont;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FontMeasurer.GetMonospacedFont: Exception", ex);
                return null;
            }
        }

        public static List<string> GetAvailableFonts()
        {
            try
            {
                // Whatever ListFontFamilyAssets returns is stored in the cache before sorting. If
                // it returns null, Sort throws, the catch returns an empty list, and the cache is
                // left null.
                _AvailableFonts = FontManager.ListFontFamilyAssets();
                // Sorts in place using the default culture-aware string comparison. The caller
                // gets the same list object as the cache, so any change the caller makes also
                // changes the cache.
                _AvailableFonts.Sort();
                return _AvailableFonts;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FontMeasurer.GetAvailableFonts: Exception: ", ex);
                return new List<string>();
            }
        }

        public static void D3DPrepare(string fontName)
        {
        }

        public static bool SmellsLikeArabic(string s)
        {
            if (s == null || s.Length <= 0)
                return false;

            char c = s[0];
            if (c >= 1536 && c <= 1791)
                return true;

            if (c >= 1872 && c <= 1919)
                return true;

            if (c >= 2208 && c <= 2303)
                return true;

            if (c >= 64336 && c <= 65023)
                return true;

            if (c >= 65136 && c <= 65279)
                return true;

            return false;
        }

        public static bool SmellsLikeDevanagari(string s)
        {
            if (s == null || s.Length <= 0)
                return false;

            char c = s[0];
            if (c >= 2304 && c <= 2388)
                return true;

            return false;
        }

        public static bool SmellsLikeChinese(string s)
        {
            if (s == null || s.Length <= 0)
                return false;

            // Unlike the other script checks, this one scans every character and returns on the
            // first match.
            foreach (char c in s)
            {
                if (c >= 0x4E00 && c <= 0x9FFF)
                    return true;

                if (c >= 0x3400 && c <= 0x4DBF)
                    return true;

                if (c >= 0xF900 && c <= 0xFAFF)
                    return true;
            }

            return false;
        }

        public static bool SmellsLikeHebrew(string s)
        {
            if (s == null || s.Length <= 0)
                return false;

            char c = s[0];
            if (c >= 1425 && c <= 1524)
                return true;

            return false;
        }

        public static SizeF D3DMeasureImage(string fileName)
        {
            try
            {
                // Disposes any bitmap left in the slot before decoding a new one, so the native
                // memory held by a previous bitmap is released.
                if (STATICBITMAP != null)
                    STATICBITMAP.Dispose();

                STATICBITMAP = SkiaSharp.SKBitmap.Decode(fileName);
                // Width and height are read in pixels before disposal, because the bitmap is
                // released before the size is built.
                int width = STATICBITMAP.Width;
                int height = STATICBITMAP.Height;
                STATICBITMAP.Dispose();
                STATICBITMAP = null;

                return new SizeF(width, height);
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FontMeasurer.D3DMeasureImage: File '" + fileName + "': Exception: ", ex);
                // Any exception is logged with the file name and reported as a zero size. This
                // includes the one from reading Width when Decode produces no bitmap.
                return SizeF.Zero;
            }
        }

        #region IDisposable
        private bool disposed = false;

        public void Dispose()
        {
            try
            {
                Dispose(true);
                // After an explicit Dispose the finalizer is skipped, so Dispose(false) never runs
                // for that instance.
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FontMeasurer.Dispose: Exception", ex);
            }
        }

        private void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                }

                // The flag is set on every call, so later calls pass the check as already
                // disposed.
                disposed = true;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FontMeasurer.Dispose: Exception", ex);
            }
        }

        ~FontMeasurer()
        {
            try
            {
                Dispose(false);
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FontMeasurer dtor: Exception", ex);
            }
        }
        #endregion
        public static void DisposeEverything()
        {
        }
    }
}
