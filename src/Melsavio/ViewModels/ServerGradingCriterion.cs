/*
 * Turns grading criteria into display rows in one of two ways. Scored starts from a server
 * criterion and falls back to the joined simulator readings when the server gives no finite actual
 * value. Diagnostic starts from a local metric for a flight phase and uses ChecklistName and
 * ChecklistInstruction to turn simulator variable names into checklist wording. ContextLabel and
 * HasContextLabel are derived from IsScored and CoverageLabel rather than stored.
 */
using System.Globalization;
using Melsavio.Models;
using Avalonia.Media;

namespace Melsavio.ViewModels;

/// <summary>
/// Display-only projection of a grading criterion.
/// </summary>
public sealed class ServerGradingCriterion
{
    public string? Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Requirement { get; init; } = string.Empty;
    public string ActualDisplay { get; init; } = string.Empty;
    public string Status { get; init; } = "Pending";
    public double DeductedPoints { get; init; }
    public double PenaltyPoints { get; init; }
    public string ImpactDisplay { get; init; } = string.Empty;
    public bool IsScored { get; init; }
    public bool HasActualDisplay => ActualDisplay.Length > 0;
    public string? CoverageLabel { get; init; }
    /// <summary>
    /// Scored rows show no context label. Other rows show CoverageLabel, or "Optional" when it is
    /// null; Diagnostic rows are never scored, so they show "Waiting for the score" or "Optional".
    /// </summary>
    public string ContextLabel => IsScored ? string.Empty : CoverageLabel ?? "Optional";
    public bool HasContextLabel => ContextLabel.Length > 0;

    /// <summary>
    /// An explicit name overrides the server label. A null Applicable still counts as scored.
    /// ImpactDisplay and Status are tested in the same order: deductions, then assessment, then
    /// applicability, then observation. For example, 0 deducted points with Assessment "assisted"
    /// gives Impact "Assisted" and Status "Review".
    /// </summary>
    internal static ServerGradingCriterion Scored(
        AuthoritativeGradeCriterion criterion,
        IEnumerable<Metric> readings,
        string? name = null)
    {
        return new ServerGradingCriterion
        {
            Code = criterion.Code,
            Name = name ?? criterion.Label,
            Requirement = criterion.Requirement,
            ActualDisplay = criterion.ActualValue is { } value && double.IsFinite(value)
                ? $"{FormatServerValue(criterion, value)} {criterion.Unit}"
                : SimulatorReading(readings),
            IsScored = criterion.Applicable != false,
            DeductedPoints = criterion.DeductedPoints,
            PenaltyPoints = criterion.PenaltyPoints,
            ImpactDisplay = criterion.DeductedPoints > 0
                ? ServerGradingReport.Points(criterion.DeductedPoints)
                : criterion.Assessment is "assisted" ? "Assisted"
                : criterion.Assessment is "unverified" ? "Unverified"
                : criterion.Applicable == false ? "N/A"
                : criterion.Observed == false ? "Pending" : "Passed",
            CoverageLabel = criterion.Applicable == false ? "Optional" : null,
            Status = criterion.DeductedPoints > 0 ? "Failed"
                : criterion.Assessment is "assisted" or "unverified" ? "Review"
                : criterion.Applicable == false ? "N/A"
                : criterion.Observed == false ? "Pending" : "Passed"
        };

        // Codes other than the two g-force codes get at most one decimal, so 3.14 becomes "3.1".
        // G-force values are rounded to four places, and a rounded zero is replaced by 0 so the
        // text never reads "-0". When points were deducted and rounding moved the value toward
        // zero, a ">" or "<" prefix keeps the figure from understating it. For example, 1.50004
        // rounds to 1.5, which gives ">1.5".
        static string FormatServerValue(AuthoritativeGradeCriterion criterion, double value)
        {
            if (criterion.Code is not ("g_force" or "g_force_severe"))
                return value.ToString("0.#", CultureInfo.InvariantCulture);
            var rounded = Math.Round(value, 4, MidpointRounding.AwayFromZero);
            var text = (rounded == 0 ? 0 : rounded).ToString("0.####", CultureInfo.InvariantCulture);
            return criterion.DeductedPoints > 0 && Math.Abs(rounded) < Math.Abs(value)
                ? (value < 0 ? "<" : ">") + text
                : text;
        }
    }

    /// <summary>
    /// Readings with empty text are dropped before joining. No readings, or only empty ones, give
    /// an empty string, which makes HasActualDisplay false.
    /// </summary>
    private static string SimulatorReading(IEnumerable<Metric> readings) =>
        string.Join(" · ", readings.Select(m => m.ActualDisplay).Where(s => s.Length > 0).ToArray());

    /// <summary>
    /// Pitch labels depend on the phase. Phases other than General, Ascent and Cruise pick initial
    /// or final approach by a case-sensitive search for "initial" in the metric name. Unlisted
    /// variables keep the metric's own name.
    /// </summary>
    private static string ChecklistName(FlightPhase phase, Metric metric) => metric.SimVarName switch
    {
        "LIGHT_NAV_ON" => "Navigation lights",
        "LIGHT_BEACON_ON" => "Beacon lights",
        "LIGHT_TAXI_ON" => "Taxi lights",
        "TRANSPONDER_STATE" => "Transponder",
        "FLAPS_HANDLE_INDEX" => "Flaps",
        "LIGHT_LANDING_ON" => "Landing lights",
        "LIGHT_STROBE_ON" => "Strobe lights",
        "SPOILERS_ARMED" or "SPOILERS_HANDLE_POSITION" => "Spoilers",
        "LANDING_LIGHT_ALTITUDE_CHECK" => phase == FlightPhase.Ascent
            ? "Landing lights above 10,000 ft" : "Landing lights below 10,000 ft",
        "PLANE_PITCH_DEGREES" => phase switch
        {
            FlightPhase.General => metric.Name,
            FlightPhase.Ascent => "Climb pitch angle",
            FlightPhase.Cruise => "Cruise pitch angle",
            _ when metric.Name.Contains("initial", StringComparison.Ordinal) => "Initial approach pitch angle",
            _ => "Final approach pitch angle"
        },
        _ => metric.Name
    };

    /// <summary>
    /// Many arms have phase guards. A variable whose phase matches none of its guards, such as taxi
    /// lights in Cruise, falls through to the metric's FailDetail. The initial-approach pitch arm
    /// must stay above the general Descent pitch arm, or it would never match.
    /// </summary>
    private static string ChecklistInstruction(FlightPhase phase, Metric metric) => metric.SimVarName switch
    {
        "LIGHT_NAV_ON" => "On",
        "LIGHT_BEACON_ON" => "On with engines running",
        "LIGHT_TAXI_ON" when phase == FlightPhase.TaxiOut => "On during taxi",
        "LIGHT_TAXI_ON" when phase == FlightPhase.LandingTaxi => "Off when parked",
        "TRANSPONDER_STATE" => "On or ALT",
        "FLAPS_HANDLE_INDEX" when phase == FlightPhase.TaxiOut => "Set for takeoff",
        "FLAPS_HANDLE_INDEX" when phase == FlightPhase.Descent => "Set for landing",
        "FLAPS_HANDLE_INDEX" when phase == FlightPhase.LandingTaxi => "Up after landing",
        "LIGHT_LANDING_ON" when phase == FlightPhase.Ascent => "On for takeoff",
        "LIGHT_LANDING_ON" when phase == FlightPhase.LandingTaxi => "Off after runway exit",
        "LIGHT_STROBE_ON" => "On before takeoff",
        "LANDING_LIGHT_ALTITUDE_CHECK" when phase == FlightPhase.Ascent => "Off above 10,000 ft",
        "LANDING_LIGHT_ALTITUDE_CHECK" when phase == FlightPhase.Descent => "On below 10,000 ft",
        "SPOILERS_ARMED" => "Arm before landing",
        "SPOILERS_HANDLE_POSITION" => "Retract after landing",
        "PLANE_PITCH_DEGREES" when phase == FlightPhase.Ascent => "Maximum nose-up/down angle during climb",
        "PLANE_PITCH_DEGREES" when phase == FlightPhase.Cruise => "Maximum nose-up/down angle during cruise",
        "PLANE_PITCH_DEGREES" when phase == FlightPhase.Descent && metric.Name.Contains("initial", StringComparison.Ordinal) =>
            "Maximum nose-up/down angle on initial approach",
        "PLANE_PITCH_DEGREES" when phase == FlightPhase.Descent => "Maximum nose-up/down angle on final approach",
        _ => metric.FailDetail
    };

    /// <summary>
    /// The code joins the phase, variable and metric name so that each diagnostic row gets its own
    /// key. A local "Failed" becomes "Review" in both Status and ImpactDisplay. Other statuses pass
    /// through unchanged in Status, but ImpactDisplay turns any unrecognised status into "Pending".
    /// </summary>
    internal static ServerGradingCriterion Diagnostic(FlightPhase phase, Metric metric, bool awaitingServer = false)
    {
        return new ServerGradingCriterion
        {
            Code = $"diagnostic:{phase}:{metric.SimVarName}:{metric.Name}",
            Name = ChecklistName(phase, metric),
            Requirement = ChecklistInstruction(phase, metric),
            ActualDisplay = metric.ActualDisplay,
            CoverageLabel = awaitingServer ? "Waiting for the score" : null,
            ImpactDisplay = metric.Status == "Passed" ? "Passed" :
                metric.Status == "Failed" ? "Review" : metric.Status == "N/A" ? "N/A" : "Pending",
            Status = metric.Status == "Failed" ? "Review" : metric.Status
        };
    }
}
