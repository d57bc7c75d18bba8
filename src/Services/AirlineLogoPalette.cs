/*
 * Derives and caches two colours per airline code from its logo: an accent and a badge face.
 * Resolve checks the cache under a lock, then decodes the resolved logo with SkiaSharp outside the
 * lock and samples it in FromBitmap. If there is no logo or decoding fails, it keeps a
 * hash-derived accent with the light face. Keys are trimmed and compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Media;
using SkiaSharp;

namespace Melsavio.Services;

/// <summary>
/// Colours taken from an airline's logo: an accent (its most saturated brand colour) and
/// a badge face that the logo stands out on (dark for a light logo, light otherwise).
/// </summary>
internal static class AirlineLogoPalette
{
    private static readonly Color LightFace = Color.Parse("#f8fafc");
    private static readonly Color DarkFace = Color.Parse("#0f172a");
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (Color Accent, Color Face)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static Color GetAccentColor(string? airlineCode) => Resolve(airlineCode).Accent;

    public static Color GetBadgeFaceColor(string? airlineCode) => Resolve(airlineCode).Face;

    private static (Color Accent, Color Face) Resolve(string? airlineCode)
    {
        var key = (airlineCode ?? string.Empty).Trim();
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var cached)) return cached;
        }

        // The lock is not held while decoding, so two threads may compute the same key and the
        // later write overwrites the earlier one. Fallback results are cached too, so a missing
        // logo is not probed again.
        var palette = (Accent: FallbackAccent(key), Face: LightFace);
        try
        {
            if (AirlineLogoAssetResolver.TryResolve(key, out var logo))
            {
                using var stream = logo.OpenRead();
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                using var bitmap = SKBitmap.Decode(memory.ToArray());
                if (bitmap != null && bitmap.Width > 0 && bitmap.Height > 0)
                    palette = FromBitmap(bitmap, palette.Accent);
            }
        }
        catch
        {
            // keep the fallback colours
        }

        lock (Gate) Cache[key] = palette;
        return palette;
    }

    private static (Color Accent, Color Face) FromBitmap(SKBitmap bitmap, Color fallbackAccent)
    {
        double bestScore = 0, lumaSum = 0;
        long opaque = 0;
        var best = fallbackAccent;
        // The step makes about 96 samples along the longer side; for example, a 960-pixel-wide
        // logo gives a step of 10, and images under 192 pixels use a step of 1.
        var step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / 96);
        for (var y = 0; y < bitmap.Height; y += step)
        {
            for (var x = 0; x < bitmap.Width; x += step)
            {
                var pixel = bitmap.GetPixel(x, y);
                // Pixels under half alpha are skipped, so a transparent background neither affects
                // brightness nor becomes the accent.
                if (pixel.Alpha < 128) continue;
                opaque++;
                var max = Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue));
                var min = Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue));
                lumaSum += (.2126 * pixel.Red + .7152 * pixel.Green + .0722 * pixel.Blue) / 255.0;
                var saturation = max == 0 ? 0 : (max - min) / (double)max;
                // The score is saturation times brightness; for example, pure red scores 1 and any
                // grey scores 0.
                var score = saturation * (max / 255.0);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = Color.FromRgb(pixel.Red, pixel.Green, pixel.Blue);
                }
            }
        }
        if (opaque == 0) return (fallbackAccent, LightFace);
        // A best score under 0.25 keeps the hash-based accent. An average luma above 0.7 marks a
        // light logo, which gets the dark face.
        var accent = bestScore >= .25 ? best : fallbackAccent;
        var face = lumaSum / opaque > .7 ? DarkFace : LightFace;
        return (accent, face);
    }

    /// <summary>A stable brand-like colour for an airline without a logo.</summary>
    private static Color FallbackAccent(string code)
    {
        // The hue is the masked stable hash modulo 360, so the same code always gets the same hue.
        // An empty key uses hue 210.
        var hue = code.Length == 0 ? 210 : (RouteDataLoader.StableHash(code.ToUpperInvariant()) & 0x7fffffff) % 360;
        return HsvColor.ToRgb(hue, .55, .85, 1.0);
    }
}
