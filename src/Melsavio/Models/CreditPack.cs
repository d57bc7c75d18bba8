namespace Melsavio.Models;

public class CreditPack
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    // "Icon" flows into Dialogs.BuyCreditsPackRow as its emoji glyph; the others just drive the pack browser's copy.
    public string Icon { get; init; } = "💵";

    public decimal Credits { get; init; }

    public decimal PriceUsd { get; init; }

    public string Badge { get; init; } = string.Empty;

    /// <summary>
    /// N0 drops decimals and uses the current culture's group separator, so 15_000 shows as
    /// "$15,000 credits".
    /// </summary>
    public string CreditsDisplay => $"${Credits:N0} credits";

    public string PriceDisplay => $"${PriceUsd:N2}";
}
