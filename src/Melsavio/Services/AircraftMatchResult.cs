/*
 * Holds the outcome of comparing a flight's scheduled aircraft with the detected one and turns it
 * into player-facing bonus text. AircraftMatchResult keeps the raw and canonical names plus the
 * tier, and takes its rates from AircraftMatchService.BonusForTier.
 */
namespace Melsavio.Services;

/// <summary>
/// Pure pay/XP bonus-enrichment only. None drives no penalty anywhere —
/// insufficient data is never an error state.
/// </summary>
public sealed record AircraftMatchBonus(decimal XpRate, decimal MoneyRate)
{
    public bool HasBonus => XpRate > 0m || MoneyRate > 0m;

    /// <summary>
    /// P0 multiplies by 100 with no decimals, so a rate of 0.5 prints as 50 with the current
    /// culture's percent sign.
    /// </summary>
    public string Display => HasBonus
        ? $"+{XpRate:P0} XP / +{MoneyRate:P0} pay"
        : "No bonus";
}

public sealed record AircraftMatchResult(
    AircraftMatchTier Tier,
    string Expected,
    string Detected,
    string ExpectedCanonical,
    string DetectedCanonical,
    string ExpectedFamily,
    string DetectedFamily)
{
    public bool HasDetectedAircraft => !string.IsNullOrWhiteSpace(Detected);

    public bool HasBonus => Tier is AircraftMatchTier.Exact or AircraftMatchTier.Family;

    public AircraftMatchBonus Bonus => AircraftMatchService.BonusForTier(Tier);

    public string Title => Tier switch
    {
        AircraftMatchTier.Exact or AircraftMatchTier.Family =>
            "Aircraft bonus eligible",
        _ => string.IsNullOrWhiteSpace(ExpectedCanonical)
            ? "Aircraft not listed"
            : "Optional aircraft bonus"
    };

    public string Detail => Tier switch
    {
        AircraftMatchTier.Exact or AircraftMatchTier.Family =>
            "Your aircraft matches the roster " + Expected,
        AircraftMatchTier.None =>
            "Fly any aircraft. No penalty. Matching the scheduled " + ExpectedFamily +
            " adds +50% XP and +50% pay.",
        _ => string.IsNullOrWhiteSpace(ExpectedCanonical)
            ? "No aircraft match bonus is assigned for this flight"
            : "Matching the scheduled " + ExpectedFamily +
              " adds +50% XP and +50% pay. Fly any aircraft with no penalty."
    };
}
