/*
 * Builds the content for a pilot level-up popup: the old and new titles, a "Rank n of 5" subtitle
 * and a short list of perks. The For method maps the new level to a rank number. It takes the new
 * level's star-tier ceiling from Airline and uses it for both the hiring perk and the pay perk,
 * which it formats through Economy.
 */
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public class LevelPerk
{
    public string Glyph { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

public class LevelUpInfo
{
    public string OldRankTitle { get; set; } = string.Empty;
    public string RankTitle { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public List<LevelPerk> Perks { get; set; } = new();

    /// <summary>
    /// Build the popup's perk list for a level transition, based on that
    /// rank's star-tier ceiling and pay rate.
    /// </summary>
    public static LevelUpInfo For(PilotLevel oldLevel, PilotLevel newLevel)
    {
        // Any level not listed maps to 0, and the subtitle then falls back to the level's display
        // name.
        var rank = newLevel switch
        {
            PilotLevel.JuniorFirstOfficer => 1,
            PilotLevel.FirstOfficer => 2,
            PilotLevel.SeniorFirstOfficer => 3,
            PilotLevel.Captain => 4,
            PilotLevel.Chief => 5,
            _ => 0
        };

        var tier = Airline.MaxStarTierFor(newLevel);
        // The same tier number drives the pay lookup, so the pay perk matches the hiring ceiling.
        var tierRating = (AirlineStarRating)tier;
        // For example, a tier of 3 gives "★★★" and the text "up to ★★★ (3-star)".
        var tierStars = new string('★', tier);

        var info = new LevelUpInfo
        {
            OldRankTitle = oldLevel.DisplayName(),
            RankTitle = newLevel.DisplayName(),
            Subtitle = rank > 0 ? $"Rank {rank} of 5" : newLevel.DisplayName()
        };

        info.Perks.Add(new LevelPerk
        {
            Glyph = "🏢",
            Text = tier >= 5
                ? "Strong hiring odds at every airline tier (" + tierStars + ")"
                : $"Strong hiring odds up to {tierStars} ({tier}-star), and their recruiters can scout you"
        });

        info.Perks.Add(new LevelPerk
        {
            Glyph = "💵",
            Text = $"Higher pay as {newLevel.DisplayName()}: {Economy.PerFlightSalaryDisplay(tierRating, newLevel)}"
        });

        // Only Chief gets this third perk, so the list holds either two or three entries.
        if (newLevel == PilotLevel.Chief)
        {
            info.Perks.Add(new LevelPerk
            {
                Glyph = "🏆",
                Text = "You've reached the summit of the career ladder"
            });
        }

        return info;
    }
}
