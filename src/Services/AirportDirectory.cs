using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text.Json;
using Melsavio.Services;
using Melsavio.Data;

namespace Melsavio.Models;

/// <summary>
/// Loads the reviewed airport directory once. Only airports of the reviewed
/// catalog that are marked for the flight directory enter runtime lookup.
/// </summary>
public sealed class AirportDirectory
{
    /// <summary>
    /// Lazy builds the directory once and is thread-safe by default. The first access loads the
    /// whole catalog.
    /// </summary>
    private static readonly Lazy<AirportDirectory> _instance = new(() => new AirportDirectory());
    public static AirportDirectory Instance => _instance.Value;

    public int Count { get; private set; }
    private readonly Dictionary<string, Airport> _byIcao =
        new(StringComparer.OrdinalIgnoreCase);

    private AirportDirectory() { Load(); }

    public Airport? GetByIcao(string icao) =>
        Lookup(_byIcao, ReviewedAirportCatalog.Current.CanonicalIcao(icao));
    public Airport? GetByIata(string iata) =>
        GetByIcao(ReviewedAirportCatalog.Current.GetByIata(iata)?.Icao);
    public Airport? Get(string code) => GetByIcao(code) ?? GetByIata(code);

    /// <summary>
    /// Returns a copy, so callers cannot change the lookup table.
    /// </summary>
    public IReadOnlyList<Airport> GetAllAirports() => new List<Airport>(_byIcao.Values);

    /// <summary>
    /// Null or blank codes give null. The code is trimmed before the case-insensitive lookup.
    /// </summary>
    private static Airport? Lookup(Dictionary<string, Airport> d, string code) =>
        string.IsNullOrWhiteSpace(code) || !d.TryGetValue(code.Trim(), out var a) ? null : a;

    public static string ResolveDataFile(string fileName)
        => ResolveDataFileForRoot(fileName, AppContext.BaseDirectory, AppPaths.Root, RouteCatalogOverridePolicy.AllowLocalAdminOverrides);

    internal static string ResolveDataFileForRoot(string fileName, string bundledRoot, string overrideRoot, bool allowRouteCatalogOverrides)
    {
        // Route catalogs are business inputs for routes, bases, jobs, and badges.
        // Unless the override policy explicitly opts in, consume only the bundled catalog.
        var bundled = Path.Combine(bundledRoot, fileName);
        // These two files always come from the bundled root unless overrides are allowed.
        if (!allowRouteCatalogOverrides
            && (string.Equals(fileName, "airlines_map.json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "airline_routes.json", StringComparison.OrdinalIgnoreCase)))
            return bundled;

        var ov = Path.Combine(overrideRoot, fileName);
        // Any file-system error falls through to the bundled path.
        try
        {
            // The override wins only if the bundled file is missing or the override is strictly
            // newer, and only if it passes the check. Equal timestamps keep the bundled copy.
            if (File.Exists(ov))
            {
                // Prefer the override only if it's newer than the bundled copy
                // AND it passes the sanity check for its role — otherwise a
                // degraded override would shadow the working bundled copy.
                if (!File.Exists(bundled) ||
                    File.GetLastWriteTimeUtc(ov) > File.GetLastWriteTimeUtc(bundled))
                {
                    if (!LooksLikeValidOverride(fileName, ov))
                    {
                        Console.WriteLine($"[Melsavio] REJECTED data override (degraded schema): {ov}");
                        return bundled;
                    }
                    Console.WriteLine($"[Melsavio] Using data override (newer than bundled): {ov}");
                    return ov;
                }
            }
        }
        catch { }
        return bundled;
    }

    // A loose sanity check so a degraded override file can't shadow a good bundled one.
    // We don't deserialize here; we just look for a distinguishing JSON property.
    private static bool LooksLikeValidOverride(string fileName, string path)
    {
        // airline_routes.json — cheaply grep the head of the file for a "name" key
        // without parsing the whole JSON.
        if (!string.Equals(fileName, "airline_routes.json", StringComparison.OrdinalIgnoreCase))
            return true;   // only the route catalog is checked
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[64 * 1024];
            // Only what the first Read returns, at most 64 KiB, is searched, so a "name" key
            // beyond that point is not seen.
            int n = fs.Read(head, 0, head.Length);
            string s = System.Text.Encoding.UTF8.GetString(head, 0, n);
            return s.Contains("\"name\"", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    private void Load()
    {
        foreach (var ap in ReviewedAirportCatalog.Current.Airports)
        {
            if (!ap.InFlightDirectory) continue;
            var a = new Airport
            {
                IcaoCode = ap.Icao,
                IataCode = ap.Iata,
                Name = ap.Name,
                City = ap.City,
                Country = ap.Country,
                CountryFlag = FlagFromCountryCode(ap.CountryCode),
                Latitude = ap.Latitude,
                Longitude = ap.Longitude,
                Elevation = ap.Elevation,
            };
            // Add throws on a duplicate ICAO, compared ignoring case, which fails the directory
            // construction.
            _byIcao.Add(ap.Icao, a);
        }

        Count = _byIcao.Count;
    }

    public static string FlagFromCountryCode(string cc)
    {
        if (string.IsNullOrWhiteSpace(cc) || cc.Length != 2) return string.Empty;
        cc = cc.ToUpperInvariant();
        // Only two ASCII letters pass, after upper-casing. For example, "us" gives U+1F1FA
        // U+1F1F8, and anything else returns an empty string.
        if (cc[0] < 'A' || cc[0] > 'Z' || cc[1] < 'A' || cc[1] > 'Z') return string.Empty;
        // Regional Indicator Symbols: 'A' maps to U+1F1E6.
        int rl = 0x1F1E6 + (cc[0] - 'A');
        int rr = 0x1F1E6 + (cc[1] - 'A');
        return char.ConvertFromUtf32(rl) + char.ConvertFromUtf32(rr);
    }

}
