/*
 * Builds made-up milestone reveal payloads so the debug preview can show each reveal scene without
 * a real career event. Create first fills the fields every scene shares. Each switch arm then
 * copies that base with a with-expression and overrides the title, kicker, action label, colour
 * and its scene-specific fields. Scenes fixes the order behind the "n / total" position label.
 */
using System.Globalization;
using Melsavio.Models;

namespace Melsavio.Services;

/// <summary>Sample milestone reveals for the debug preview, one per scene.</summary>
internal static class MilestonePreviewSamples
{
    /// <summary>
    /// Each scene's place in this array becomes its preview position, so reordering changes the
    /// labels. "badge" has no arm of its own and renders through the default welcome card.
    /// </summary>
    public static readonly string[] Scenes =
        ["badge", "promotion", "mastery", "passport", "roster", "event", "leaderboard", "unboxing"];

    public static MilestoneRevealData Create(string scene, string pilot, string? airlineLogo, bool reducedMotion)
    {
        // An unknown scene gives -1, so its position reads "0 / 8" while the default arm still
        // renders it. "badge" at index 0 reads "1 / 8".
        var index = Array.IndexOf(Scenes, scene);
        // Today's UTC date as day, abbreviated month and year in invariant culture, upper-cased so
        // the month is in capitals whatever the machine's culture.
        var date = DateTime.UtcNow.ToString("dd MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
        // A missing logo becomes an empty string. The shared rank is later replaced in the
        // promotion arm.
        var sample = new MilestoneRevealData
        {
            Scene = scene,
            Pilot = pilot,
            Rank = PilotLevel.FirstOfficer.DisplayName(),
            MemberNumber = "1024",
            Airline = "Lufthansa",
            AirlineLogoCode = "LH",
            AirlineCode = "DLH",
            AirlineLogo = airlineLogo ?? "",
            Date = date,
            ReducedMotion = reducedMotion,
            IsPreview = true,
            PreviewPosition = $"{index + 1} / {Scenes.Length}"
        };

        // Every arm is a non-destructive copy of the shared sample. The promotion arm takes the
        // star-tier limit of the new rank and clamps it into 1..5 for Stripes. Roster, event,
        // leaderboard and unboxing add their own lists or fields.
        return scene switch
        {
            "promotion" => sample with
            {
                Title = "Rank increased", Kicker = "Career", Action = "View ranks", Color = "#edcf86",
                Subtitle = PilotLevel.FirstOfficer.DisplayName() + " → " + PilotLevel.SeniorFirstOfficer.DisplayName(),
                Rank = PilotLevel.SeniorFirstOfficer.DisplayName(),
                Stripes = Math.Clamp(Airline.MaxStarTierFor(PilotLevel.SeniorFirstOfficer), 1, 5)
            },
            "mastery" => sample with
            {
                Title = "New mastery unlocked", Kicker = "Airline mastery", Action = "View mastery", Color = "#facc15",
                Subtitle = "Lufthansa · Gold · 40 completed flights"
            },
            "passport" => sample with
            {
                Title = "New passport stamp", Kicker = "Pilot passport", Action = "View passport", Color = "#a4c6bf",
                Subtitle = "Japan · Tokyo Haneda Airport · RJTT",
                Country = "Japan", CountryCode = "JP", Airport = "Tokyo Haneda Airport", AirportCode = "RJTT"
            },
            "roster" => sample with
            {
                Title = "Roster created", Kicker = "Schedule", Action = "View roster", Color = "#d0c2f3",
                Subtitle = "3 flights · Lufthansa",
                Flights =
                [
                    new MilestoneFlightCard("DLH400", "EDDF", "KJFK", "B748"),
                    new MilestoneFlightCard("DLH401", "KJFK", "EDDF", "B748"),
                    new MilestoneFlightCard("DLH100", "EDDF", "EDDM", "A320")
                ]
            },
            "event" => sample with
            {
                Title = "Event added to roster", Kicker = "World events", Action = "View event flight", Color = "#c5b1f5",
                Subtitle = "Monaco Grand Prix · Next flight",
                EventName = "Monaco Grand Prix", EventCategory = "Formula 1",
                EventRoute = "EDDF → LFMN", EventPosition = "NEXT FLIGHT"
            },
            "leaderboard" => sample with
            {
                Title = "Top 10 reached", Kicker = "Leaderboard", Action = "View leaderboard", Color = "#e5c88c",
                Subtitle = "#8", Place = 8
            },
            "unboxing" => sample with
            {
                Title = "Purchase complete", Kicker = "Store", Action = "View purchase", Color = "#c9b9a2",
                Subtitle = "Weekend Ops · 40,000 credits",
                Items = ["Weekend Ops", "40,000 credits"]
            },
            _ => sample with
            {
                Title = "Welcome aboard!", Kicker = "Your first airline", Action = "Start flying", Color = "#b8d2ed",
                Subtitle = "Your career is ready. Welcome aboard."
            }
        };
    }
}
