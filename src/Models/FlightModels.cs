/*
 * Holds the data models for graded completed flights, landing summaries, signed-in user tokens and
 * airline job offers. A grade snapshot ties a breakdown of deductions and per-criterion results to
 * one flight, telemetry generation and sequence number. Matches checks that a stored snapshot
 * belongs to that exact point and that its arithmetic adds up. Each Clone builds a new object and
 * clones nested lists item by item, so edits to the copy's lists leave the source untouched. Job
 * offers derive their star and expiry text from tier and expiry time against a clock passed in by
 * the caller.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Text.Json.Serialization;
using Melsavio.Services;

namespace Melsavio.Models;

/// <summary>Versioned post-flight snapshot embedded in one completed-flight record.</summary>
public sealed class AuthoritativeLiveGrade
{
    public string Contract { get; set; } = string.Empty;
    public string FlightId { get; set; } = string.Empty;
    public string TelemetryGeneration { get; set; } = string.Empty;
    /// <summary>
    /// Last telemetry sequence the grade was computed through; Matches requires an exact match.
    /// </summary>
    public long AcceptedThroughSequence { get; set; }
    public long CapturedAtUnixMs { get; set; }
    public long CalculatedAtUnixMs { get; set; }
    public AuthoritativeGradeBreakdown? Breakdown { get; set; }
    public List<AuthoritativeGradeCriterion> Criteria { get; set; } = new();

    /// <summary>
    /// True only when both contract tags match, the identifiers and sequence equal the arguments,
    /// both timestamps are positive, and the grade is finite and within 0–100. The sums must also
    /// agree within 0.05 points: a start of 100 with 12.5 deducted needs a grade between 87.45 and
    /// 87.55, and deductions of 10 and 2.5 must total 12.5. A null deduction list counts as summing
    /// to zero.
    /// </summary>
    public bool Matches(string flightId, string generation, long sequence) =>
        Contract == "authoritative-live-grading-v1" &&
        FlightId == flightId && TelemetryGeneration == generation &&
        AcceptedThroughSequence == sequence &&
        CapturedAtUnixMs > 0 && CalculatedAtUnixMs > 0 &&
        Breakdown is { Contract: "authoritative-grading-v1" } b &&
        double.IsFinite(b.GradePercent) && b.GradePercent is >= 0 and <= 100 &&
        Math.Abs(b.StartingScore - b.TotalDeduction - b.GradePercent) < .05 &&
        Math.Abs((b.Deductions ?? new()).Sum(d => d.Points) - b.TotalDeduction) < .05;

    /// <summary>
    /// A null Criteria list on the source becomes an empty list in the copy.
    /// </summary>
    public AuthoritativeLiveGrade Clone() => new()
    {
        Contract = Contract, FlightId = FlightId,
        TelemetryGeneration = TelemetryGeneration,
        AcceptedThroughSequence = AcceptedThroughSequence,
        CapturedAtUnixMs = CapturedAtUnixMs,
        CalculatedAtUnixMs = CalculatedAtUnixMs,
        Breakdown = Breakdown?.Clone(),
        Criteria = (Criteria ?? new()).Select(c => c.Clone()).ToList()
    };
}

/// <summary>One immutable criterion embedded in the versioned post-flight grade.</summary>
public sealed class AuthoritativeGradeCriterion
{
    public string Code { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Requirement { get; set; } = string.Empty;
    public double PenaltyPoints { get; set; }
    public double? ActualValue { get; set; }
    public string Unit { get; set; } = string.Empty;
    public bool? Observed { get; set; }
    public bool? Applicable { get; set; }
    public string Assessment { get; set; } = string.Empty;
    public double DeductedPoints { get; set; }

    /// <summary>
    /// A shallow member copy is enough because every field is a string, number or nullable value.
    /// </summary>
    public AuthoritativeGradeCriterion Clone() => (AuthoritativeGradeCriterion)MemberwiseClone();
}

/// <summary>Grade breakdown embedded in the versioned post-flight grade.</summary>
public sealed class AuthoritativeGradeBreakdown
{
    public string Contract { get; set; } = string.Empty;
    public double StartingScore { get; set; } = 100;
    public double TotalDeduction { get; set; }
    public double GradePercent { get; set; }
    public List<AuthoritativeGradeDeduction> Deductions { get; set; } = new();
    public List<AuthoritativeGradeCriterion> Criteria { get; set; } = new();

    /// <summary>
    /// Null lists on the source become empty lists, and each deduction and criterion is cloned on
    /// its own.
    /// </summary>
    public AuthoritativeGradeBreakdown Clone() => new()
    {
        Contract = Contract, StartingScore = StartingScore,
        TotalDeduction = TotalDeduction, GradePercent = GradePercent,
        Deductions = (Deductions ?? new()).Select(item => item.Clone()).ToList(),
        Criteria = (Criteria ?? new()).Select(item => item.Clone()).ToList()
    };
}

/// <summary>One immutable deduction embedded in the versioned post-flight grade.</summary>
public sealed class AuthoritativeGradeDeduction
{
    public string Code { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public double Points { get; set; }

    public AuthoritativeGradeDeduction Clone() => new() { Code = Code, Label = Label, Points = Points };
}

/// <summary>Reference-derived landing measurements rehydrated from a saved completed-flight record.</summary>
public sealed class AuthoritativeLandingSummary
{
    public string Contract { get; set; } = string.Empty;
    public string Quality { get; set; } = string.Empty;
    public double? TouchdownVerticalSpeedFpm { get; set; }
    public double? TouchdownGForce { get; set; }
    public double? DistanceToArrivalNm { get; set; }
    public bool ArrivalVerified { get; set; }
    public bool WasDiversion { get; set; }

    public AuthoritativeLandingSummary Clone() => new()
    {
        Contract = Contract, Quality = Quality,
        TouchdownVerticalSpeedFpm = TouchdownVerticalSpeedFpm,
        TouchdownGForce = TouchdownGForce,
        DistanceToArrivalNm = DistanceToArrivalNm,
        ArrivalVerified = ArrivalVerified, WasDiversion = WasDiversion
    };
}
public class AuthUser
{
    public string Uid { get; set; } = "";
    public string Email { get; set; } = "";
    public string IdToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
}

public class JobOffer
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string AirlineId { get; set; } = string.Empty;
    public string AirlineName { get; set; } = string.Empty;
    public string CountryFlag { get; set; } = string.Empty;
    public string SeatRank { get; set; } = string.Empty;
    public string Aircraft { get; set; } = string.Empty;
    public string HubAirport { get; set; } = string.Empty;
    public string PayDisplay { get; set; } = string.Empty;
    public string SourceNote { get; set; } = string.Empty;
    public int StarTier { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }

    /// <summary>
    /// Clamps the star count to 0–5 even when the tier is out of range, and is left out of JSON
    /// because it is derived.
    /// </summary>
    [JsonIgnore]
    public string StarDisplay => new string('⭐', Math.Clamp(StarTier, 0, 5));

    /// <summary>
    /// Inclusive: an offer counts as expired at the exact ExpiresUtc instant.
    /// </summary>
    public bool IsExpired(DateTime nowUtc) => nowUtc >= ExpiresUtc;

    /// <summary>
    /// Zero or negative days gives "expired" and under one day gives "closes today". Otherwise days
    /// are rounded up, so 2.3 days left shows "open 3 days". The singular form appears only at
    /// exactly one day.
    /// </summary>
    public string ExpiryDisplay(DateTime nowUtc)
    {
        var rem = ExpiresUtc - nowUtc;
        if (rem.TotalDays <= 0) return "expired";
        if (rem.TotalDays < 1) return "closes today";
        return $"open {Math.Ceiling(rem.TotalDays):0} day{(rem.TotalDays <= 1 ? "" : "s")}";
    }
}
