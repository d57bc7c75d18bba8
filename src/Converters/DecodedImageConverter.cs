using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Melsavio.Converters;

/// <summary>
/// Bitmap-decoding sibling of <see cref="StringToImageSourceConverter"/>.
/// Decodes an asset straight to a target height with high-quality
/// downsampling via Bitmap.DecodeToHeight, so small images stay crisp
/// without keeping any resize state around.
/// </summary>
public sealed class DecodedImageConverter : IValueConverter
{
    public static readonly DecodedImageConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string s || string.IsNullOrWhiteSpace(s)) return null;

        // Default height if no parameter — keeps the binding usable from
        // pages that don't pass a sized parameter.
        var height = 72;
        // A string or int parameter sets the height. Non-positive or unparseable values keep the
        // default of 72.
        if (parameter is string ps && int.TryParse(ps, out var parsed) && parsed > 0)
            height = parsed;
        else if (parameter is int pi && pi > 0)
            height = pi;

        try
        {
            // A relative or malformed string makes the Uri constructor throw, which the catch
            // turns into null.
            using var stream = AssetLoader.Open(new Uri(s));
            return Bitmap.DecodeToHeight(stream, height, BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            // Don't throw from inside a value converter — Avalonia will
            // surface the exception as logged binding noise. Returning
            // null is the supported "no image" path.
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        AvaloniaProperty.UnsetValue;
}
