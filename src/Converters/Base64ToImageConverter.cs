/*
 * Turns a base64 cover string into a bitmap for display. A non-string, an empty value, bad base64
 * or unreadable image data gives null instead of an exception. Converting back is not supported.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace ToSing.Converters;

/// <summary>
/// Converte una copertina in base64 in un'immagine; null se vuota o non leggibile
/// </summary>
public class Base64ToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string base64 || string.IsNullOrEmpty(base64))
            return null;

        try
        {
            // Bad base64 throws here, and the catch below turns it into null.
            using var stream = new MemoryStream(System.Convert.FromBase64String(base64));
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
