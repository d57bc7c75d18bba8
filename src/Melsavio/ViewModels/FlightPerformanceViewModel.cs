/*
 * Presents a finished flight's score, rank, XP and money award, grading notices and aircraft-match
 * bonus to an Avalonia view as observable properties. The NotifyPropertyChangedFor attributes
 * re-raise the computed display strings whenever the fields behind them change. Those strings
 * branch first on RewardConfirmed and then on HasGrade, so an unconfirmed reward reads as pending
 * whatever the score. A command raises FlightFinished so the parent can close the panel. Static
 * converters turn grading status strings such as Passed, Failed and Review into brushes, glyphs,
 * flags and star-sized grid widths.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Linq;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public partial class FlightPerformanceViewModel : ObservableObject
{
    /// <summary>
    /// Any change here re-raises ScoreDisplay, which formats this value only while HasGrade is
    /// true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScoreDisplay))]
    private double totalScore;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PilotRankDisplay))]
    private PilotRank pilotRank;

    /// <summary>
    /// Both bonus fields feed AwardSummary, so each one notifies that summary and the header text
    /// built from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AwardSummary), nameof(HeaderAwardSummary))]
    private double xpBonus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AwardSummary), nameof(HeaderAwardSummary))]
    private double moneyBonus;

    [ObservableProperty]
    private bool hasAircraftMatchSummary;

    [ObservableProperty]
    private bool hasEventRewardSummary;

    [ObservableProperty]
    private bool isFormula1Flight;

    public FlightPerformanceViewModel()
    {
        // In the designer the preview shows the ungraded, pending state, so it never displays a
        // made-up score.
        if (Avalonia.Controls.Design.IsDesignMode)
            SetupDesignData();
    }

    public FlightRewardProgressViewModel? RewardProgress { get; }
    public bool HasRewardProgress => RewardProgress != null;

    /// <summary>
    /// Uses the rank text from RewardProgress when that object exists and otherwise maps the enum.
    /// Chief is shown as Senior Captain, and any unmatched value falls back to Junior First
    /// Officer.
    /// </summary>
    public string PilotRankDisplay => RewardProgress?.RankDisplay ?? PilotRank switch
    {
        PilotRank.JuniorFirstOfficer => "Junior First Officer",
        PilotRank.FirstOfficer => "First Officer",
        PilotRank.SeniorFirstOfficer => "Senior First Officer",
        PilotRank.Captain => "Captain",
        PilotRank.Chief => "Senior Captain",
        _ => "Junior First Officer"
    };

    /// <summary>
    /// Example: with HasGrade true and TotalScore 87.6, F0 rounds to "88%". A NaN or infinite score
    /// shows "N/A" once the reward is confirmed, and before confirmation the text is "Awaiting
    /// score".
    /// </summary>
    public string ScoreDisplay =>
        HasGrade && double.IsFinite(TotalScore)
            ? $"{TotalScore:F0}%"
            : RewardConfirmed
                ? "N/A"
                : "Awaiting score";

    /// <summary>
    /// Example: confirmed and graded with XpBonus 1250 and MoneyBonus 42.5 gives "Earned 1,250 XP ·
    /// $42.50", with the separators following the current culture.
    /// </summary>
    public string AwardSummary =>
        RewardConfirmed
            ? HasGrade
                ? $"Earned {XpBonus:N0} XP · ${MoneyBonus:N2}"
                : "Flight recorded · score unavailable"
            : "Reward pending — retry with Finish flight";

    /// <summary>
    /// The header reuses the full award text only when the reward is confirmed and graded; every
    /// other case gets a shorter label.
    /// </summary>
    public string HeaderAwardSummary => RewardConfirmed
        ? HasGrade ? AwardSummary : "Flight recorded"
        : "Reward pending";

    /// <summary>
    /// True when the server reported a final grade. False is valid, in which
    /// case we deliberately do not synthesize a score.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScoreDisplay), nameof(AwardSummary), nameof(HeaderAwardSummary))]
    private bool hasGrade = true;

    /// <summary>Terminal grading criteria, already separated into readable groups.</summary>
    [ObservableProperty]
    private ObservableCollection<ServerGradingGroup> gradingGroups = new();

    /// <summary>Why there is intentionally no score, when the flight is not eligible.</summary>
    public string GradingNotice { get; private set; } = string.Empty;
    /// <summary>
    /// Derived from the string length, so leaving GradingNotice empty hides the notice.
    /// </summary>
    public bool HasGradingNotice => GradingNotice.Length > 0;

    public string LandingSummary { get; private set; } = string.Empty;
    public bool HasLandingSummary => LandingSummary.Length > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AwardSummary), nameof(HeaderAwardSummary))]
    private bool rewardConfirmed = true;

    [ObservableProperty]
    private string aircraftMatchTitle = string.Empty;

    [ObservableProperty]
    private string aircraftMatchDetail = string.Empty;

    [ObservableProperty]
    private string aircraftMatchBonus = string.Empty;

    [ObservableProperty]
    private string eventName = string.Empty;

    [ObservableProperty]
    private string eventRewardSummary = string.Empty;

    private void LoadAircraftMatchSummary(Flight? flight)
    {
        // Since && binds tighter than ||, the summary is hidden when there is no flight, when a
        // world event has no assigned aircraft type, or when no match tier was reported.
        if (flight == null ||
            flight.IsWorldEvent && string.IsNullOrWhiteSpace(flight.AircraftType) ||
            string.IsNullOrWhiteSpace(flight.AircraftMatchTier))
        {
            HasAircraftMatchSummary = false;
            return;
        }

        // The summary needs both a confirmed reward and a bonus reported on the flight. When it is
        // hidden, the title and detail fields below keep whatever values they already had.
        HasAircraftMatchSummary = RewardConfirmed && flight.HasAircraftMatchBonus;
        if (!HasAircraftMatchSummary) return;

        // The parse ignores case, and tier text it cannot read becomes None, which selects the
        // generic detail sentence.
        var tier = Enum.TryParse<AircraftMatchTier>(
            flight.AircraftMatchTier,
            true,
            out var parsedTier)
            ? parsedTier
            : AircraftMatchTier.None;

        AircraftMatchTitle = "Aircraft bonus earned";
        // Used as the label when the simulator reported no aircraft title.
        var actualAircraft = string.IsNullOrWhiteSpace(flight.DetectedAircraftTitle)
            ? "MSFS aircraft"
            : flight.DetectedAircraftTitle;
        AircraftMatchDetail = tier switch
        {
            AircraftMatchTier.Exact =>
                $"You flew {actualAircraft} for the assigned {flight.AircraftType}.",
            AircraftMatchTier.Family =>
                $"You flew {actualAircraft}, in the scheduled aircraft family.",
            _ => "Your completed flight earned the optional aircraft bonus."
        };
        AircraftMatchBonus = "Included in total reward";
    }

    // ── Event raised so the parent can close this panel ──────────────────────
    public event EventHandler? FlightFinished;

    /// <summary>
    /// The RelayCommand attribute generates a FinishFlightCommand property that the view can bind
    /// to.
    /// </summary>
    [RelayCommand]
    private void FinishFlight() => FlightFinished?.Invoke(this, EventArgs.Empty);

    private void SetupDesignData()
    {
        HasGrade = false;
        RewardConfirmed = false;
        GradingNotice = "The final grading will appear after the server confirms this flight.";
    }

    /// <summary>
    /// Status values that match no case, including null, get the neutral grey brush.
    /// </summary>
    public static readonly IValueConverter StatusColorConverter = new FuncValueConverter<string, IBrush>(
        status => status switch
        {
            "Passed" => new SolidColorBrush(Color.Parse("#4CAF50")),
            "Failed" => new SolidColorBrush(Color.Parse("#F44336")),
            _ => new SolidColorBrush(Color.Parse("#999999"))
        });

    /// <summary>
    /// In eight-digit hex the first byte is alpha, so Passed and Failed get translucent tints of
    /// the same green and red used for the text.
    /// </summary>
    public static readonly IValueConverter StatusBackgroundConverter = new FuncValueConverter<string, IBrush>(
        status => status switch
        {
            "Passed" => new SolidColorBrush(Color.Parse("#1F4CAF50")),
            "Failed" => new SolidColorBrush(Color.Parse("#1FF44336")),
            _ => new SolidColorBrush(Color.Parse("#20252E"))
        });

    /// <summary>
    /// Passed rows use the same muted white as the default, so only Failed and Review stand out.
    /// </summary>
    public static readonly IValueConverter StatusSubtleColorConverter = new FuncValueConverter<string, IBrush>(
        status => status switch
        {
            "Passed" => new SolidColorBrush(Color.Parse("#66FFFFFF")),
            "Failed" => new SolidColorBrush(Color.Parse("#FF6C6C")),
            "Review" => new SolidColorBrush(Color.Parse("#E8C788")),
            _ => new SolidColorBrush(Color.Parse("#66FFFFFF")),
        });

    /// <summary>
    /// The N/A status shows its own text rather than a symbol, and any other status gets a bullet.
    /// </summary>
    public static readonly IValueConverter StatusGlyphConverter = new FuncValueConverter<string, string>(
        status => status switch
        {
            "Passed" => "✓",
            "Failed" => "✕",
            "Review" => "!",
            "N/A" => "N/A",
            _        => "•",
        });

    public static readonly IValueConverter StatusGlyphColorConverter = new FuncValueConverter<string, IBrush>(
        status => status switch
        {
            "Passed" => new SolidColorBrush(Color.Parse("#3AD389")),
            "Failed" => new SolidColorBrush(Color.Parse("#FF6C6C")),
            "Review" => new SolidColorBrush(Color.Parse("#E8C788")),
            _        => new SolidColorBrush(Color.Parse("#81899b")),
        });

    /// <summary>
    /// Passed and unknown statuses fall to the default label colour, while Pending and N/A share
    /// the grey.
    /// </summary>
    public static readonly IValueConverter MetricNameColorConverter = new FuncValueConverter<string, IBrush>(
        status => status switch
        {
            "Failed"  => new SolidColorBrush(Color.Parse("#FF6C6C")),
            "Review"  => new SolidColorBrush(Color.Parse("#E8C788")),
            "Pending" => new SolidColorBrush(Color.Parse("#81899b")),
            "N/A"     => new SolidColorBrush(Color.Parse("#81899b")),
            _         => new SolidColorBrush(Color.Parse("#c7d3ea")),
        });

    /// <summary>
    /// Review counts as failed for this flag, so any view bound to it treats both statuses the same
    /// way.
    /// </summary>
    public static readonly IValueConverter IsFailedConverter = new FuncValueConverter<string, bool>(
        status => status == "Failed" || status == "Review");

    /// <summary>Star proportional to score (0–100). Minimum 0.0001* keeps layout valid at 0.</summary>
    public static readonly IValueConverter ScoreFillStarConverter = new FuncValueConverter<double, GridLength>(
        v => new GridLength(Math.Max(Math.Min(v, 100), 0.0001), GridUnitType.Star));

    /// <summary>Remaining star (100 - score), minimum 0.0001* keeps layout valid at 100.</summary>
    public static readonly IValueConverter ScoreRemainStarConverter = new FuncValueConverter<double, GridLength>(
        v => new GridLength(Math.Max(100 - Math.Max(Math.Min(v, 100), 0), 0.0001), GridUnitType.Star));
}
