/*
 * Reads and changes the signed-in pilot's home country through two backend calls, both keyed by
 * the current user's uid. Every response passes through Validate, which normalizes the returned
 * code, rejects unsupported codes or inconsistent cooldown dates, and caches the last non-empty
 * confirmed code in a static field. LocalDeviceHomeCountryCode reads that cache without needing an
 * instance. When nothing has been confirmed yet, it falls back to the device region.
 */
using System.Linq;
using Melsavio.Interfaces;
using Melsavio.Models;

namespace Melsavio.Services;

public sealed class PilotProfileService : IPilotProfileService
{
    private readonly IMelsavioBackendClient _backend;
    private readonly IAuthService _auth;
    /// <summary>
    /// Shared by all instances and written only by Validate, and only with a non-empty code;
    /// Volatile reads and writes keep other threads from seeing a stale value.
    /// </summary>
    private static string s_localDeviceHomeCountryCode = string.Empty;

    public PilotProfileService(
        IMelsavioBackendClient backend,
        IAuthService auth)
    {
        _backend = backend;
        _auth = auth;
    }

    public bool IsConfigured => _backend.IsConfigured;

    public async Task<PilotCountryProfile> ReadCountryAsync(
        CancellationToken ct = default)
    {
        var uid = RequireUid();
        // A null response becomes an exception before Validate runs, so Validate never receives
        // null.
        return Validate(await _backend.PostAsync<PilotCountryProfile>(
                "profile/country/read", new { uid }, ct) ??
            throw new InvalidOperationException(
                "Melsavio returned an empty country profile."));
    }

    public async Task<PilotCountryProfile> SetCountryAsync(
        string homeCountryCode, CancellationToken ct = default)
    {
        // Normalizing first means an unsupported code throws ArgumentException before the uid
        // check or any network call.
        var canonical = NormalizeSupportedCountry(homeCountryCode);
        var uid = RequireUid();
        var profile = Validate(await _backend.PostAsync<PilotCountryProfile>(
                "profile/country/set", new { uid, homeCountryCode = canonical }, ct) ??
            throw new InvalidOperationException(
                "Melsavio did not confirm the country change."));
        // Validate has already lowercased the returned code, so a server that accepts the request
        // but echoes a different country still fails here.
        if (!string.Equals(
                profile.HomeCountryCode, canonical, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Melsavio did not confirm the country change.");
        }
        return profile;
    }

    /// <summary>
    /// The home country last confirmed by the server on this device; before any
    /// confirmation, the device's region when Melsavio supports it, else "".
    /// </summary>
    public static string LocalDeviceHomeCountryCode()
    {
        var confirmed = Volatile.Read(ref s_localDeviceHomeCountryCode);
        if (confirmed.Length != 0)
            return confirmed;
        try
        {
            // For example, a device region of "FR" becomes "fr" and is returned only if
            // Country.All lists it.
            var region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLowerInvariant();
            return Country.All.Any(country => country.Code == region) ? region : string.Empty;
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    internal static string NormalizeSupportedCountry(string value)
    {
        // Trims and lowercases, so " De " is accepted as "de" when that code is listed; anything
        // not listed throws.
        var code = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (!Country.All.Any(country => string.Equals(
                country.Code, code, StringComparison.Ordinal)))
        {
            throw new ArgumentException("Select a valid country.", nameof(value));
        }
        return code;
    }

    private string RequireUid()
    {
        var uid = _auth.CurrentUser?.Uid?.Trim();
        if (string.IsNullOrWhiteSpace(uid))
        {
            throw new InvalidOperationException(
                "Firebase authentication is required.");
        }
        return uid;
    }

    private static PilotCountryProfile Validate(PilotCountryProfile profile)
    {
        // An empty code passes and means no home country is set; it is returned empty and not
        // written to the cache.
        var code = (profile.HomeCountryCode ?? string.Empty)
            .Trim().ToLowerInvariant();
        if (code.Length != 0 && !Country.All.Any(country => country.Code == code))
        {
            throw new InvalidOperationException(
                "Melsavio returned an invalid country profile.");
        }
        // Rejects a cooldown that ends before the change it follows, e.g. changed at 10:00 with
        // available at 09:00; if either date is missing, the check is skipped.
        if (profile.CountryChangeAvailableAtUtc is { } available &&
            profile.CountryChangedAtUtc is { } changed && available < changed)
        {
            throw new InvalidOperationException(
                "Melsavio returned an invalid country cooldown.");
        }
        profile.HomeCountryCode = code;
        if (code.Length != 0)
            Volatile.Write(ref s_localDeviceHomeCountryCode, code);
        return profile;
    }
}
