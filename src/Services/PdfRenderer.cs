/*
 * Renders one PDF page to a PNG file in the book's temp folder, optionally cropping near-white
 * margins, and counts the pages in a PDF. Both methods share one static Android PdfRenderer. When
 * the stored document id differs from the book id, the old renderer is closed. A missing renderer
 * is then opened read-only from the given path. Errors are logged and reported as null or 0 rather
 * than thrown.
 */
using Android.Graphics;
using Android.Graphics.Pdf;
using Android.OS;
using Freda_Maui.Model;
using Java.IO;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Freda_Maui.Services
{
    //copied from old Freda android
    internal static class PdfRenderer
    {
        /// <summary>
        /// Shared by both methods; it stays open across calls until a differing book id forces it
        /// closed.
        /// </summary>
        private static Android.Graphics.Pdf.PdfRenderer _PdfRenderer;
        private static String _PdfDocumentId;

        /// <summary>
        /// The method contains no await, so all the work runs synchronously on the caller's thread
        /// before the returned task completes; pgNum is the zero-based index passed to OpenPage.
        /// </summary>
        internal static async Task<String> GetPdfPageAsImageAsync(String bookId, String pdfPathName, int pgNum, bool trimMargins)
        {
            Bitmap bitmap = null;
            Android.Graphics.Pdf.PdfRenderer.Page page = null; 

            try
            {
                if (_PdfDocumentId != bookId && _PdfRenderer != null)
                {
                    _PdfRenderer.Close();
                    _PdfRenderer = null;
                }

                if (_PdfRenderer == null)
                {
                    _PdfRenderer = new Android.Graphics.Pdf.PdfRenderer(ParcelFileDescriptor.Open(new Java.IO.File(pdfPathName), ParcelFileMode.ReadOnly));
                }

                // get the page
                page = _PdfRenderer.OpenPage(pgNum);

                // create a new bitmap - got to use ARGB 8888 or the colours get in a tizz!
                bitmap = Bitmap.CreateBitmap(page.Width, page.Height, Bitmap.Config.Argb8888);

                // this sets scale to 1:1
                Matrix matrix = new Matrix();
                matrix.SetScale(1, 1);

                page.Render(bitmap, new Android.Graphics.Rect(0, 0, page.Width, page.Height), matrix, PdfRenderMode.ForDisplay);

                if (trimMargins)
                {
                    //here we take non-white pixels and draw a bbox round them removing margins
                    int bitmapWidth = bitmap.Width;
                    int bitmapHeight = bitmap.Height;

                    // The bounds start inverted, with min at the size and max at 0, so the first
                    // content pixel sets all four; if no content is found they stay inverted.
                    int minx = bitmapWidth;
                    int maxx = 0;
                    int miny = bitmapHeight;
                    int maxy = 0;

                    //we ignore purely white areas and fully transparent pixels
                    for (int x = 0; x < bitmapWidth; ++x)
                    {
                        for (int y = 0; y < bitmapHeight; ++y)
                        {
                            int px = bitmap.GetPixel(x, y);
                            byte alpha = (byte)((px & 0xFF000000) >> 24);
                            if (alpha != 0)//ignore blank and fully transparent
                            {
                                byte r = (byte)((px & 0x00FF0000) >> 16);
                                byte g = (byte)((px & 0x0000FF00) >> 8);
                                byte b = (byte)(px & 0x000000FF);

                                // A pixel counts as content when any channel is below 251, so
                                // 0xFFFAFAFA (250 in each channel) is kept as content while
                                // 0xFFFBFBFB is treated as margin.
                                if (r < 251 || g < 251 || b < 251)
                                {
                                    if (x < minx) minx = x;
                                    if (x > maxx) maxx = x;
                                    if (y < miny) miny = y;
                                    if (y > maxy) maxy = y;
                                }
                            }
                        }
                    }

                    //now cut Bitmap to minx/y and maxx/y
                    int nwidth = maxx - minx + 1;
                    int nheight = maxy - miny + 1;

                    // Crops only when some content was found and the box is smaller than the page;
                    // for example, content spanning x 10 to 89 gives nwidth 80. With no content,
                    // maxx 0 minus minx (the full width) plus 1 is at most 0, so the uncropped
                    // bitmap is kept.
                    if (nwidth > 0 && nheight > 0 && (nwidth < bitmapWidth || nheight < bitmapHeight))
                    {
                        Bitmap newbitmap = Bitmap.CreateBitmap(bitmap, minx, miny, nwidth, nheight);
                        // The full-page bitmap is recycled here because the finally block recycles
                        // only whichever bitmap is current.
                        bitmap.Recycle();
                        bitmap = newbitmap;
                    }
                }

                // note using quality < 100 messes things up!
                String pdfPageFile = System.IO.Path.Combine(App.BookTempFolder(bookId), "pdfPage" + pgNum.ToString() + ".png");

                // The file name depends only on the page number, so each page maps to one fixed
                // path inside the book's temp folder, and that path is what callers receive.
                using (Stream fileStream = FredaModel.OpenFileForWrite(pdfPageFile))
                {
                    bitmap.Compress(Bitmap.CompressFormat.Png, 99, fileStream);
                }

                return pdfPageFile;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: PdfRenderer.GetPdfPageAsImageAsync: Exception thrown: ", ex);
                return null;
            }
            finally
            {
                // Runs after the PNG is written and also on failure, so the page and the bitmap
                // are released on every path.
                if (page != null)
                    page.Close();
                if (bitmap != null)
                    bitmap.Recycle();
            }
        }


        /// <summary>
        /// Reuses or reopens the shared renderer the same way the render method does; a result of 0
        /// can mean either an error or a document with no pages.
        /// </summary>
        internal static int CountPagesInPdf(String bookId, String pdfPathName)
        {
            try
            {
                if (_PdfDocumentId != bookId && _PdfRenderer != null)
                {
                    _PdfRenderer.Close();
                    _PdfRenderer = null;
                }

                if (_PdfRenderer == null)
                {
                    _PdfRenderer = new Android.Graphics.Pdf.PdfRenderer(ParcelFileDescriptor.Open(new Java.IO.File(pdfPathName), ParcelFileMode.ReadOnly));
                }

                return _PdfRenderer.PageCount;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: PdfRenderer.CountPagesInPdf: Exception thrown: ", ex);
                return 0;
            }
        }
    }
}
