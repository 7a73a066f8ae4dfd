/*
 * Turns a bound absolute path or URI string into a frozen 16-pixel-wide bitmap for WPF, yielding
 * null for non-string, empty or unloadable values; converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Ixronex.Helpers
{
    [ValueConversion(typeof(string), typeof(BitmapImage))]
    public class StringToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not string path || string.IsNullOrEmpty(path)) return null!;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                // With no height set, height follows the aspect ratio, so a 64x32 source decodes
                // to 16x8.
                image.DecodePixelWidth = 16;
                image.EndInit();
                // Freezing makes the image read-only so it can be used from other threads.
                image.Freeze();
                return image;
            }
            catch
            {
                return null!;
            }
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
