/*
 * Turns a URI string into a Bitmap, reading from disk for file URIs and from Avalonia's asset
 * loader otherwise. With the "AirlineLogo" parameter, the stream goes through
 * AirlineIdToImageSourceConverter.CreateBitmap in its generic mode, so the logo is trimmed to its
 * content and capped at 512 pixels.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace Melsavio.Converters;

/// <summary>
/// Loads an image source by URI or file path.
/// </summary>
public class StringToImageSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string s && !string.IsNullOrEmpty(s))
        {
            try
            {
                // A relative path or malformed string makes the Uri constructor throw, which lands
                // in the catch and returns null.
                var uri = new Uri(s);
                if (string.Equals(parameter as string, "AirlineLogo", StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = uri.IsFile
                        ? System.IO.File.OpenRead(uri.LocalPath)
                        : Avalonia.Platform.AssetLoader.Open(uri);
                    return AirlineIdToImageSourceConverter.CreateBitmap(stream, false, null, null);
                }
                if (uri.IsFile)
                    return new Bitmap(uri.LocalPath);
                else
                {
                    using var stream = Avalonia.Platform.AssetLoader.Open(uri);
                    return new Bitmap(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        return null;     
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
