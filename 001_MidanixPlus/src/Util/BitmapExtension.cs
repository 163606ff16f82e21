/*
 * Converts GDI+ bitmaps into WPF bitmap sources and crops them to a centred square.
 */
using Midanix.Plus.Foundation.Native;
using System;
using System.Windows.Media.Imaging;

namespace Midanix.Plus.Util
{
    public static class BitmapExtension
    {
        /// <summary>
        /// Works through a GDI bitmap handle, which is deleted in finally whether or not the
        /// conversion succeeds; any conversion exception is swallowed, so the method returns null
        /// on failure.
        /// </summary>
        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            BitmapSource source = null;

            try
            {
                source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap,
                    IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            catch
            {
            }
            finally
            {
                NativeMethods.DeleteObject(hBitmap);
            }

            return source;
        }

        /// <summary>
        /// Crops the largest centred square, e.g. a 400x300 bitmap gives a 300x300 square at
        /// X=(400-300)/2=50, Y=0; the clone is 24-bit RGB, so any alpha channel is dropped.
        /// </summary>
        public static System.Drawing.Bitmap ToMaxSquareInMap(this System.Drawing.Bitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle();
            if (width > height)
            {
                rect.Width = height;
                rect.Height = height;
                rect.X = (width - rect.Width) / 2;
                rect.Y = 0;
            }
            else
            {
                rect.Width = width;
                rect.Height = width;
                rect.X = 0;
                rect.Y = (height - rect.Height) / 2;
            }
            return bitmap.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        }
    }
}
