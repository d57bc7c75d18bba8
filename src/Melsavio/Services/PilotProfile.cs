using System.Text.Json.Serialization;

namespace Melsavio.Services;

/// <summary>
/// A pilot's home country and when it may next be changed.
/// </summary>
public sealed class PilotCountryProfile
{
    /// <summary>
    /// Defaults to empty, so a profile without a home country never holds null.
    /// </summary>
    public string HomeCountryCode { get; set; } = string.Empty;

    public bool CanChange { get; set; }

    public DateTime? CountryChangedAtUtc { get; set; }

    public DateTime? CountryChangeAvailableAtUtc { get; set; }
}
