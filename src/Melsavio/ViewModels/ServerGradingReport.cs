/*
 * Validates an authoritative grading breakdown and builds the grouped rows of a grading report
 * from its criteria and from optional observed simulator metrics. Create first runs the criteria
 * through ValidatedCriteria, which returns nothing unless every check passes. It then reduces each
 * family of tiered criteria to one scored row. Observed metrics that no scored criterion covers
 * become diagnostic rows. All rows are then sorted into the fixed sections in Sections order, and
 * each ServerGradingGroup sums its own rows' deductions for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melsavio.Models;

namespace Melsavio.ViewModels;

public static class ServerGradingReport
{
    /// <summary>
    /// Fixes both which sections exist and the order groups are returned in; a row whose section is
    /// not listed here is never shown.
    /// </summary>
    private static readonly (FlightPhase Phase, string Title, string Scope)[] Sections =
    [
        (FlightPhase.TaxiOut, "Pre-flight & taxi", "Before takeoff"),
        (FlightPhase.Ascent, "Takeoff & climb", "Departure procedures"),
        (FlightPhase.Cruise, "During flight", "Climb, cruise & descent"),
        (FlightPhase.Descent, "Descent & approach", "Preparing to land"),
        (FlightPhase.LandingTaxi, "Landing & arrival", "Touchdown & taxi-in"),
        (FlightPhase.General, "Other checks", "Pause & simulator controls")
    ];

    public static ServerGradingGroup[] Create(AuthoritativeGradeBreakdown breakdown,
        IEnumerable<AuthoritativeGradeCriterion> criteria,
        RankConfig? observations = null)
    {
        // A failed validation yields an empty array, so no scored rows appear and observed metrics
        // fall through to diagnostics.
        var rows = ValidatedCriteria(breakdown, criteria);
        // Flattens every phase's metrics into (phase, metric) pairs; with no observations this is
        // empty rather than null.
        var observed = observations?.Phases
            .SelectMany(p => p.Metrics.Select(m => (p.Phase, Metric: m)))
            .ToArray() ?? [];
        // Groups tier codes under their primary code, e.g. landing_firm, landing_hard and
        // landing_severe all share the key landing_firm.
        var tiers = rows.GroupBy(c => PrimaryCriterion(c.Code))
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Keeps every tier that has a deduction. If a whole family deducted nothing, it keeps one
        // representative: the row coded as the primary, else the family's first row. Example:
        // landing_firm 0, landing_hard 3, landing_severe 0 keeps only landing_hard. With all three
        // at 0, only landing_firm is kept.
        var scored = rows
            .Where(c => c.DeductedPoints > 0 ||
                !tiers[PrimaryCriterion(c.Code)].Any(t => t.DeductedPoints > 0) &&
                ReferenceEquals(c, tiers[PrimaryCriterion(c.Code)]
                    .FirstOrDefault(t => t.Code == PrimaryCriterion(c.Code)) ?? tiers[PrimaryCriterion(c.Code)][0]))
            .Select(c => (Section: SectionFor(c), Order: ItemOrder(c.Code),
                Row: ServerGradingCriterion.Scored(
                    c,
                    observed
                        .Where(m => CoveredCriterion(m.Phase, m.Metric) == PrimaryCriterion(c.Code) &&
                            (PrimaryCriterion(c.Code) != "pitch" || m.Phase == FlightPhase.General))
                        .Select(m => m.Metric),
                    IsLandingImpact(c.Code) && c.DeductedPoints == 0 ? "Landing impact" : null)))
            .ToList();

        foreach (var phase in observations?.Phases ?? [])
        {
            for (var i = 0; i < phase.Metrics.Count; i++)
            {
                var metric = phase.Metrics[i];
                // Metrics without a simulator variable name are not reported at all.
                if (string.IsNullOrWhiteSpace(metric.SimVarName)) continue;
                var coveredCode = CoveredCriterion(phase.Phase, metric);
                // A metric is skipped when a scored criterion already represents it. A covered
                // metric whose criterion is absent, e.g. after failed validation, is still added,
                // with the covered flag set.
                if (coveredCode != null && rows.Any(c => PrimaryCriterion(c.Code) == coveredCode)) continue;
                scored.Add((SectionFor(phase.Phase, metric), ItemOrder(phase.Phase, metric, i),
                    ServerGradingCriterion.Diagnostic(phase.Phase, metric, coveredCode != null)));
            }
        }

        var groups = new List<ServerGradingGroup>();
        foreach (var (phase, title, scope) in Sections)
        {
            var metrics = scored.Where(row => row.Section == phase).OrderBy(row => row.Order).Select(row => row.Row).ToArray();
            // Without observations, empty sections are dropped. With observations, all six
            // sections appear even when they have no rows.
            if (metrics.Length > 0 || observations != null) groups.Add(new ServerGradingGroup(title, scope, metrics));
        }
        return groups.ToArray();
    }

    private static bool IsLandingImpact(string code) => code is "landing_firm" or "landing_hard" or "landing_severe";

    /// <summary>
    /// Maps severe tiers to their base code so related criteria share one family key.
    /// </summary>
    private static string PrimaryCriterion(string code) => code switch
    {
        "landing_hard" or "landing_severe" => "landing_firm",
        "pitch_severe" => "pitch",
        "bank_severe" => "bank",
        "g_force_severe" => "g_force",
        _ => code
    };

    private static FlightPhase SectionFor(AuthoritativeGradeCriterion criterion) => criterion.Code switch
    {
        "taxi_out_speed" => FlightPhase.TaxiOut,
        "gear_retraction" => FlightPhase.Ascent,
        "below_10000_speed" or "pitch" or "pitch_severe" or "stall" or "overspeed" or "bank" or "bank_severe" or "g_force" or "g_force_severe" => FlightPhase.Cruise,
        "approach_speed" or "gear_landing" => FlightPhase.Descent,
        "landing_firm" or "landing_hard" or "landing_severe" or "taxi_in_speed" or "diversion" => FlightPhase.LandingTaxi,
        _ => FlightPhase.General
    };

    /// <summary>
    /// Returns the criterion code a metric feeds, depending on both variable name and phase.
    /// GROUND_VELOCITY maps to taxi_out_speed in TaxiOut and taxi_in_speed in LandingTaxi, and null
    /// means uncovered.
    /// </summary>
    private static string? CoveredCriterion(FlightPhase phase, Metric metric) => metric.SimVarName switch
    {
        "OVERSPEED_WARNING" when phase == FlightPhase.General => "overspeed",
        "STALL_WARNING" when phase == FlightPhase.General => "stall",
        "PLANE_PITCH_DEGREES" => "pitch",
        "PLANE_BANK_DEGREES" when phase == FlightPhase.General => "bank",
        "G_FORCE" when phase == FlightPhase.General => "g_force",
        "PAUSE_STATE" when phase == FlightPhase.General => "pause",
        "SLEW_ACTIVE" when phase == FlightPhase.General => "slew",
        "BELOW_10K_OVERSPEED_DURATION" when phase == FlightPhase.General => "below_10000_speed",
        "GROUND_VELOCITY" when phase == FlightPhase.TaxiOut => "taxi_out_speed",
        "GROUND_VELOCITY" when phase == FlightPhase.LandingTaxi => "taxi_in_speed",
        "VERTICAL_SPEED" when phase == FlightPhase.LandingTaxi => "landing_firm",
        "G_FORCE" when phase == FlightPhase.LandingTaxi => "landing_firm",
        "AIRSPEED_INDICATED" when phase == FlightPhase.Descent => "approach_speed",
        "GEAR_HANDLE_POSITION" when phase == FlightPhase.Ascent => "gear_retraction",
        "GEAR_HANDLE_POSITION" when phase == FlightPhase.Descent => "gear_landing",
        _ => null
    };

    /// <summary>
    /// Moves the flight-envelope warnings observed in General into the Cruise section so they sit
    /// beside their scored criteria.
    /// </summary>
    private static FlightPhase SectionFor(FlightPhase phase, Metric metric)
    {
        return phase == FlightPhase.General &&
            metric.SimVarName is "PLANE_PITCH_DEGREES" or "PLANE_BANK_DEGREES" or "G_FORCE" or "OVERSPEED_WARNING" or "STALL_WARNING" or "BELOW_10K_OVERSPEED_DURATION"
            ? FlightPhase.Cruise
            : phase;
    }

    /// <summary>
    /// Shares one numbering with the metric ItemOrder so diagnostics interleave with scored rows.
    /// In Cruise, pitch 20 and pitch_severe 21 are followed by a General PLANE_PITCH_DEGREES
    /// diagnostic at 22, then bank at 30. Unknown codes sort last at 100.
    /// </summary>
    private static int ItemOrder(string code) => code switch
    {
        "overspeed" or "pause" => 0,
        "taxi_out_speed" => 5,
        "taxi_in_speed" => 17,
        "below_10000_speed" => 2,
        "approach_speed" => 6,
        "gear_retraction" => 3,
        "gear_landing" => 4,
        "stall" or "slew" => 10,
        "pitch" => 20,
        "pitch_severe" => 21,
        "bank" => 30,
        "bank_severe" => 31,
        "g_force" => 40,
        "g_force_severe" => 41,
        "landing_firm" => 2,
        "landing_hard" => 3,
        "landing_severe" => 4,
        "diversion" => 40,
        _ => 100
    };

    /// <summary>
    /// Unlisted metrics keep their list position via index, offset per phase, e.g. the third Cruise
    /// metric gets 23 + 2 = 25.
    /// </summary>
    private static int ItemOrder(FlightPhase phase, Metric metric, int index) => phase switch
    {
        FlightPhase.General => metric.SimVarName switch
        {
            "OVERSPEED_WARNING" or "PAUSE_STATE" => 1,
            "BELOW_10K_OVERSPEED_DURATION" => 2,
            "STALL_WARNING" or "SLEW_ACTIVE" => 11,
            "PLANE_PITCH_DEGREES" => 22,
            "PLANE_BANK_DEGREES" => 32,
            "G_FORCE" => 42,
            _ => 100 + index
        },
        FlightPhase.Cruise => 23 + index,
        FlightPhase.LandingTaxi => metric.SimVarName switch
        {
            "VERTICAL_SPEED" => 0,
            "G_FORCE" => 1,
            _ => 10 + index
        },
        _ => index
    };

    internal static AuthoritativeGradeCriterion[] ValidatedCriteria(AuthoritativeGradeBreakdown? breakdown,
        IEnumerable<AuthoritativeGradeCriterion>? criteria)
    {
        var rows = criteria?.ToArray() ?? [];
        // Rejects the whole set on any inconsistency, with tolerances of 0.05. For example, a
        // starting score of 100 and a total deduction of 12.5 accept GradePercent values from
        // 87.45 to 87.55.
        if (breakdown?.Contract != "authoritative-grading-v1" ||
            rows.Length == 0 ||
            !double.IsFinite(breakdown.GradePercent) ||
            breakdown.GradePercent is < 0 or > 100 ||
            !double.IsFinite(breakdown.StartingScore) ||
            !double.IsFinite(breakdown.TotalDeduction) ||
            Math.Abs(breakdown.StartingScore - breakdown.TotalDeduction - breakdown.GradePercent) > 0.05 ||
            rows.Any(c => string.IsNullOrWhiteSpace(c.Code) || string.IsNullOrWhiteSpace(c.Label) ||
                (c.Applicable == false && c.DeductedPoints > 0) || !double.IsFinite(c.DeductedPoints) || c.DeductedPoints is < 0 or > 100) ||
            rows.Select(c => c.Code).Distinct(StringComparer.Ordinal).Count() != rows.Length ||
            Math.Abs(rows.Sum(c => c.DeductedPoints) - breakdown.TotalDeduction) > 0.05)
        {
            return [];
        }

        // A null deduction list counts as empty, which then passes only if every row deducted
        // about zero.
        var deductions = breakdown.Deductions ?? [];
        // Every deduction entry must name an existing row, and each row's points must match the
        // sum of its entries, so split deductions for one code are allowed.
        if (deductions.Any(d => !double.IsFinite(d.Points) || d.Points is < 0 or > 100 || rows.All(c => c.Code != d.Code)) ||
            rows.Any(c => Math.Abs(c.DeductedPoints - deductions.Where(d => d.Code == c.Code).Sum(d => d.Points)) > 0.05))
        {
            return [];
        }
        // Returns Clone() results rather than the caller's criterion objects.
        return rows.Select(c => c.Clone()).ToArray();
    }

    /// <summary>
    /// The negated test sends zero, negatives and NaN to "0 pts". Otherwise it formats with a minus
    /// sign and up to two decimals, e.g. 3.456 gives "−3.46 pts".
    /// </summary>
    internal static string Points(double points) => !(points > 0) ? "0 pts" : "−" + points.ToString("0.##", CultureInfo.InvariantCulture) + " pts";
}

public sealed class ServerGradingGroup(string name, string scope, ServerGradingCriterion[] metrics)
{
    public string DisplayName { get; } = name;
    public ServerGradingCriterion[] Metrics { get; } = metrics;
    /// <summary>
    /// Recomputed from Metrics on every read rather than stored.
    /// </summary>
    public double DeductedPoints => Metrics.Sum(m => m.DeductedPoints);
    public string ScoreDisplay => ServerGradingReport.Points(DeductedPoints);
    public string ContextLabel { get; } = scope;
}
