/*
 * Offer card display strings that round-trip through System.Text.Json, with computed flags
 * reporting whether each optional string has visible text.
 */
using System.Text.Json.Serialization;

namespace Melsavio.Models;

public sealed class OfferCardInfo
{
    public string HubIcao { get; set; } = "";
    public string BaseCode { get; set; } = "";
    public string StarDisplay { get; set; } = "";
    public string PayDisplay { get; set; } = "";

    /// <summary>
    /// JsonIgnore keeps the derived flags out of serialized output; whitespace-only values count as
    /// absent, so a BaseCode of "  " gives HasBase false.
    /// </summary>
    [JsonIgnore]
    public bool HasBase => !string.IsNullOrWhiteSpace(BaseCode);

    [JsonIgnore]
    public bool HasStars => !string.IsNullOrWhiteSpace(StarDisplay);

    [JsonIgnore]
    public bool HasPay => !string.IsNullOrWhiteSpace(PayDisplay);
}
