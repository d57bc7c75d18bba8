/*
 * Holds one display row of odds that can compare a base probability with a networking-boosted one.
 * It turns these probabilities into three star-sized grid columns for a bar: base fill, boost fill
 * and remainder.
 */
using System;
using Avalonia.Controls;

namespace Melsavio.ViewModels;

public class FtuxOddsRow
{
    public string Stars { get; init; } = "";
    public string Odds { get; init; } = "";
    public string BaseOdds { get; init; } = "";
    public string BoostedOdds { get; init; } = "";
    public bool IsRealistic { get; init; }
    public bool IsSelectedAirlineTier { get; init; }
    public bool ShowsNetworkingComparison { get; init; }
    public double BaseProbability { get; init; }
    public double Probability { get; init; }

    /// <summary>
    /// The tiny margin keeps rounding noise from counting as a gain.
    /// </summary>
    public bool HasNetworkingGain =>
        ShowsNetworkingComparison && Probability > BaseProbability + 0.0000001;

    // When networking brings no gain, the row shows a single static result.
    public bool ShowsStaticNetworkingResult => ShowsNetworkingComparison && !HasNetworkingGain;

    public bool IsAtCap => ShowsStaticNetworkingResult && BaseProbability >= 1 && Probability >= 1;

    public string StaticNetworkingResult =>
        IsAtCap ? $"{BoostedOdds} · AT CAP" : BoostedOdds;

    /// <summary>
    /// The base fill is floored at 0.02 so a zero chance still shows a sliver, and the boost fills
    /// only the gap above it. Example: a base of 0.01 and a boosted value of 0.3 give columns of
    /// 0.02, 0.28 and 0.70.
    /// </summary>
    private double VisualBaseFill => Math.Min(1, Math.Max(BaseProbability, 0.02));
    private double VisualBoostFill => !ShowsNetworkingComparison || !(Probability > BaseProbability) ? 0 : Math.Min(1 - VisualBaseFill, Math.Max(Probability - VisualBaseFill, 0));

    public GridLength BaseFillStar => new(VisualBaseFill, GridUnitType.Star);
    public GridLength BoostFillStar => new(VisualBoostFill, GridUnitType.Star);
    public GridLength RemainStar => new(Math.Max(1 - VisualBaseFill - VisualBoostFill, 0.0001), GridUnitType.Star);
}
