/*
 * A binding converter that turns a string into a frozen PNG bitmap of its QR code using QRCoder.
 * The text is encoded at error-correction level M, drawn as PNG bytes, and loaded into a
 * BitmapImage.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Midanix.Plus.Views.Converters
{
    /// <summary>
    /// Draws a text as a QR code image; empty text gives no image.
    /// </summary>
    public class QRCodeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string text = value as string;
            // A value that is not a string counts as empty, so the bound image shows nothing.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image does not need the
                // stream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Each QR module is drawn as a 10-pixel square.
                image.StreamSource = new MemoryStream(new PngByteQRCode(data).GetGraphic(10));
                image.EndInit();
                // Once frozen, the image can cross threads and can no longer change.
                image.Freeze();
                return image;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter works one way only, so a binding that writes back throws.
            throw new NotSupportedException();
        }
    }
}
