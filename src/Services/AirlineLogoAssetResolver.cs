/*
 * Maps an airline code or a logo URI to a logo image that exists. An absolute URI is used as given
 * if its file or asset exists. Otherwise the upper-cased code, its division's operator code and
 * its resolved ICAO code are tried in turn against the asset folder. Exceptions from either
 * catalog or from the existence check count as not found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Avalonia.Platform;

namespace Melsavio.Services;

/// <summary>
/// Finds the bundled logo of an airline: <c>avares://Melsavio/Assets/airline-logos/{CODE}.png</c>.
/// Accepts an airline code (ICAO, IATA or a division's career id) or a logo URI.
/// </summary>
internal static class AirlineLogoAssetResolver
{
    public const string AssetFolder = "avares://Melsavio/Assets/airline-logos/";

    internal sealed class ResolvedLogo
    {
        public ResolvedLogo(string code, Uri uri)
        {
            Code = code;
            Uri = uri;
        }

        /// <summary>The code whose logo file was found (upper case).</summary>
        public string Code { get; }
        public Uri Uri { get; }
        /// <summary>
        /// Built from the full URI string, so different input codes that resolve to the same file
        /// share one key.
        /// </summary>
        public string CacheKey => Uri.ToString();

        /// <summary>
        /// File URIs are read from disk; any other URI, such as avares:, is read through the asset
        /// loader.
        /// </summary>
        public Stream OpenRead() => Uri.IsFile
            ? File.OpenRead(Uri.LocalPath)
            : AssetLoader.Open(Uri);
    }

    public static bool TryResolve(string? raw, [NotNullWhen(true)] out ResolvedLogo? resolved)
    {
        resolved = null;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var value = raw.Trim();
        // The "://" check keeps plain codes on the candidate path. A found URI takes its code from
        // the file name, so ".../ba.png" gives "BA".
        if (value.Contains("://", StringComparison.Ordinal)
            && Uri.TryCreate(value, UriKind.Absolute, out var given))
        {
            if (!Exists(given)) return false;
            resolved = new ResolvedLogo(
                Path.GetFileNameWithoutExtension(given.AbsolutePath).ToUpperInvariant(), given);
            return true;
        }

        foreach (var code in Candidates(value))
        {
            var uri = new Uri(AssetFolder + code + ".png");
            if (!Exists(uri)) continue;
            resolved = new ResolvedLogo(code, uri);
            return true;
        }
        return false;
    }

    private static IEnumerable<string> Candidates(string value)
    {
        // Skips a candidate that was already yielded, compared case-insensitively, so the same
        // file is not probed twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var code = value.ToUpperInvariant();
        if (seen.Add(code)) yield return code;

        string? operatorCode = null;
        try { operatorCode = AirlineDivisionCatalog.Current.OperatorFor(code); } catch { }
        if (!string.IsNullOrWhiteSpace(operatorCode) && seen.Add(operatorCode))
            yield return operatorCode.ToUpperInvariant();

        string? icao = null;
        try { icao = RouteDataLoader.Instance.ResolveAirlineIcao(code); } catch { }
        if (!string.IsNullOrWhiteSpace(icao) && seen.Add(icao))
            yield return icao.ToUpperInvariant();
    }

    private static bool Exists(Uri uri)
    {
        try
        {
            return uri.IsFile ? File.Exists(uri.LocalPath) : AssetLoader.Exists(uri);
        }
        catch
        {
            return false;
        }
    }
}
