/*
 * Derives a pilot card's four hex colours from the completed-leg count via MasteryBadgeItem, and
 * counts the legs that belong to the pilot's current airline. Without a badge a fixed palette is
 * returned. Otherwise the tier's beam colour is blended into a tier-specific dark surface at three
 * weights for top, middle and bottom, and the hot beam becomes the rim.
 */
using System.Text.Json.Serialization;
using Avalonia.Media;
using Melsavio.Models;
using Melsavio.ViewModels;

namespace Melsavio.Services;

/// <summary>A pilot card's colour palette, derived from the mastery tier for completed legs.</summary>
public sealed record PilotCardTheme(
    [property: JsonPropertyName("top")] string Top,
    [property: JsonPropertyName("middle")] string Middle,
    [property: JsonPropertyName("bottom")] string Bottom,
    [property: JsonPropertyName("rim")] string Rim)
{
    public static PilotCardTheme ForLegs(int completedLegs)
    {
        var mastery = MasteryBadgeItem.Create("", "", "", "", completedLegs);
        if (!mastery.HasBadge)
            return new PilotCardTheme("#35465B", "#243448", "#131E2E", "#BAD0E6");

        var beam = mastery.BeamColor;
        var hotBeam = mastery.BeamHotColor;
        // Gold beams are blended with the silver tier's colours, keeping only 22% of the gold beam
        // and 20% of the hot beam.
        if (mastery.Tier == MasteryBadgeTier.Gold)
        {
            var silver = new MasteryBadgeItem { Tier = MasteryBadgeTier.Silver };
            beam = Color.Parse(Mix(beam, silver.BeamColor, .22));
            hotBeam = Color.Parse(Mix(hotBeam, silver.BeamHotColor, .2));
        }

        // Each weight is the beam's share in that band, falling from top to bottom.
        var (surface, top, middle, bottom) = mastery.Tier switch
        {
            MasteryBadgeTier.Gold => ("#24231F", .46, .30, .16),
            MasteryBadgeTier.Bronze => ("#241A15", .32, .18, .07),
            MasteryBadgeTier.Silver => ("#1F242A", .46, .30, .18),
            _ => ("#131E2E", .32, .18, .07),
        };
        var surfaceColor = Color.Parse(surface);
        return new PilotCardTheme(
            Mix(beam, surfaceColor, top), Mix(beam, surfaceColor, middle),
            Mix(beam, surfaceColor, bottom), Hex(hotBeam));
    }

    /// <summary>
    /// Without authoritative mastery data the count is 0.
    /// </summary>
    public static int CurrentAirlineLegs(User? user, Airline? airline)
    {
        return user?.HasAuthoritativeMastery == true
            ? CurrentAirlineLegs(user.AuthoritativeAirlineMasteryLegCounts, airline,
                user.CurrentAirlineId)
            : 0;
    }

    public static int CurrentAirlineLegs(
        IEnumerable<KeyValuePair<string, int>>? counts, Airline? airline, string airlineId)
    {
        // Blank keys are skipped, and negative counts add nothing. With an airline, a key counts
        // if the airline matches it, or if the catalog's operator for that key equals the
        // airline's ICAO code; without an airline, the key must equal airlineId. Sums run in long
        // and are capped at int.MaxValue, and null counts give 0.
        return (int)Math.Min(counts?.Where(pair =>
            !string.IsNullOrWhiteSpace(pair.Key)
            && (airline is not null
                ? airline.MatchesId(pair.Key) || string.Equals(
                    airline.IcaoCode, AirlineDivisionCatalog.Current.OperatorFor(pair.Key),
                    StringComparison.OrdinalIgnoreCase)
                : string.Equals(pair.Key, airlineId, StringComparison.OrdinalIgnoreCase))
        ).Sum(pair => Math.Max(0L, pair.Value)) ?? 0L, int.MaxValue);
    }

    /// <summary>
    /// Linear blend from surface (weight 0) to accent (weight 1): surface red 36 and accent red 200
    /// at weight 0.46 give 36 + 164 × 0.46 = 111.44, rounded to 111.
    /// </summary>
    private static string Mix(Color accent, Color surface, double weight)
    {
        return Hex(Color.FromRgb(
            (byte)Math.Round(surface.R + (accent.R - surface.R) * weight),
            (byte)Math.Round(surface.G + (accent.G - surface.G) * weight),
            (byte)Math.Round(surface.B + (accent.B - surface.B) * weight)));
    }

    private static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
