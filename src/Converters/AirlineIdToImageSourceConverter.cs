/*
 * Turns an airline identifier into an Avalonia Bitmap, and the converter parameter chooses the
 * rendering. "PilotCard" passes the logo stream to PilotCardLogo.Transform. "MasteryBadge" crops
 * the logo to its visible pixels and adds transparent padding. Any other parameter trims the logo
 * and caps its longer side at 512 pixels. Convert resolves the identifier through
 * AirlineLogoAssetResolver and builds the image via CreateBitmap, which wraps the PNG bytes from
 * CreateBitmapPayload or from the pilot card transform. Mastery badge bitmaps are stored in a
 * static, lock-guarded dictionary keyed by the resolved cache key and reused on later calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Melsavio.Services;
using SkiaSharp;

namespace Melsavio.Converters;

public class AirlineIdToImageSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string raw || string.IsNullOrWhiteSpace(raw))
            return null;

        try
        {
            // The parameter is matched case-insensitively, and it can equal at most one of the two
            // names, so at most one flag is set.
            var masteryBadgeLogo = string.Equals(parameter as string, "MasteryBadge", StringComparison.OrdinalIgnoreCase);
            var pilotCardLogo = string.Equals(parameter as string, "PilotCard", StringComparison.OrdinalIgnoreCase);
            if (!AirlineLogoAssetResolver.TryResolve(raw, out var resolvedLogo))
                return null;

            Bitmap? cachedMastery;
            // On a cache hit the method returns before the asset stream is opened.
            if (masteryBadgeLogo && TryGetMasteryBitmap(resolvedLogo.CacheKey, out cachedMastery))
                return cachedMastery;

            using var stream = resolvedLogo.OpenRead();
            // The airline code goes only into the slot for the chosen mode; with neither flag set,
            // both are null and the generic trim-and-cap branch runs.
            var bitmap = CreateBitmap(
                stream,
                masteryBadgeLogo,
                pilotCardLogo ? resolvedLogo.Code : null,
                masteryBadgeLogo ? resolvedLogo.Code : null);
            if (masteryBadgeLogo)
                CacheMasteryBitmap(resolvedLogo.CacheKey, bitmap);
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes and crops once per airline rather than on every achievement card render.
    /// </summary>
    private static readonly object MasteryCacheLock = new();
    private static readonly Dictionary<string, Bitmap> MasteryBitmapCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static bool TryGetMasteryBitmap(string key, out Bitmap? bitmap)
    {
        lock (MasteryCacheLock)
            return MasteryBitmapCache.TryGetValue(key, out bitmap);
    }

    private static void CacheMasteryBitmap(string key, Bitmap bitmap)
    {
        lock (MasteryCacheLock)
            MasteryBitmapCache[key] = bitmap;
    }

    internal static Bitmap CreateBitmap(
        Stream stream,
        bool masteryBadgeLogo,
        string? pilotCardCode = null,
        string? masteryBadgeCode = null)
    {
        // A pilot card code takes precedence over the mastery arguments.
        Stream imageStream = new MemoryStream(
            pilotCardCode != null
                ? PilotCardLogo.Transform(stream, pilotCardCode)
                : CreateBitmapPayload(stream, masteryBadgeLogo, masteryBadgeCode),
            writable: false);
        using (imageStream)
            return new Bitmap(imageStream);
    }

    internal static byte[] CreateBitmapPayload(Stream stream, bool masteryBadgeLogo, string? airlineCode = null)
    {
        using var raw = new MemoryStream();
        // Buffering the whole source lets the same bytes be decoded, hashed and, on any early
        // exit, returned unchanged.
        stream.CopyTo(raw);
        var bytes = raw.ToArray();

        using var decoded = SKBitmap.Decode(bytes);
        // Undecodable or zero-sized images pass through as-is for the Bitmap constructor to
        // handle.
        if (decoded is null || decoded.Width == 0 || decoded.Height == 0)
            return bytes;

        if (!masteryBadgeLogo)
        {
            var contentBounds = FindContentBounds(decoded) ??
                                new SKRectI(0, 0, decoded.Width, decoded.Height);
            // When there is no transparent margin and the longer side is at most 512, the original
            // bytes are returned without re-encoding.
            if (contentBounds == new SKRectI(0, 0, decoded.Width, decoded.Height) &&
                Math.Max(decoded.Width, decoded.Height) <= 512)
                return bytes;

            using var subset = new SKBitmap();
            if (!decoded.ExtractSubset(subset, contentBounds))
                return bytes;
            if (Math.Max(subset.Width, subset.Height) <= 512)
            {
                using var skipImage = SKImage.FromBitmap(subset);
                using var skipData = skipImage.Encode(SKEncodedImageFormat.Png, 100);
                return skipData.ToArray();
            }
            // Scales the longer side to 512: a 1024x300 crop gives scale 0.5 and a 512x150 result,
            // and each side is kept at least 1.
            var skipScale = 512d / Math.Max(subset.Width, subset.Height);
            var skipInfo = new SKImageInfo(
                Math.Max(1, (int)Math.Round(subset.Width * skipScale)),
                Math.Max(1, (int)Math.Round(subset.Height * skipScale)),
                SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var resized = subset.Resize(
                skipInfo, SKFilterQuality.Low);
            if (resized == null)
                return bytes;
            using var resizedImage = SKImage.FromBitmap(resized);
            using var resizedData = resizedImage.Encode(SKEncodedImageFormat.Png, 100);
            return resizedData.ToArray();
        }

        var sourceBounds = FindContentBounds(decoded, alphaThreshold: 8) ??
                           new SKRectI(0, 0, decoded.Width, decoded.Height);
        // For one airline code and two specific source hashes, a fixed crop rectangle replaces the
        // detected bounds.
        if (string.Equals(airlineCode, "KLM", StringComparison.OrdinalIgnoreCase) &&
            System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
                is "7A2C44BF61DA17CD94548691E59E637DC7575391EB542F2D91D675544D7C6D18"
                or "83DE5F45EB9CB7CEDEEA7F8E6169C292FEB7654CC6A40B370EDDB095F0FA2781")
        {
            sourceBounds = new SKRectI(9, 0, 110, 44);
        }

        // Crop the transparent viewBox while preserving intentional brand padding.
        using var trimmed = new SKBitmap(
            sourceBounds.Width,
            sourceBounds.Height,
            SKColorType.Rgba8888,
            SKAlphaType.Unpremul);
        for (var y = 0; y < sourceBounds.Height; y++)
            for (var x = 0; x < sourceBounds.Width; x++)
                trimmed.SetPixel(x, y, decoded.GetPixel(sourceBounds.Left + x, sourceBounds.Top + y));

        // Padding is 34% of the trimmed longer side, clamped to 12..44: a 100x40 trim gets 34 and
        // a 168x108 canvas, a 20x20 trim gets 12, and a 200-pixel side gets 44.
        var padding = Math.Clamp((int)Math.Round(Math.Max(trimmed.Width, trimmed.Height) * 0.34), 12, 44);
        using var surface = SKSurface.Create(new SKImageInfo(
            trimmed.Width + padding * 2,
            trimmed.Height + padding * 2,
            SKColorType.Rgba8888,
            SKAlphaType.Unpremul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawBitmap(trimmed, padding, padding, paint);
        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    private static SKRectI? FindContentBounds(SKBitmap bitmap, byte alphaThreshold = 8)
    {
        int minX = bitmap.Width, minY = bitmap.Height, maxX = -1, maxY = -1;
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                // Only pixels with alpha strictly above the threshold count as content.
                if (bitmap.GetPixel(x, y).Alpha <= alphaThreshold) continue;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                // Right and bottom are exclusive: a lone opaque pixel at (3,5) gives the rectangle
                // 3,5 to 4,6.
                maxX = Math.Max(maxX, x + 1);
                maxY = Math.Max(maxY, y + 1);
            }
        }
        // A fully transparent image returns null, and callers then use the whole image rectangle.
        return maxX > minX && maxY > minY ? new SKRectI(minX, minY, maxX, maxY) : null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
