using Melsavio.Models;

namespace Melsavio.ViewModels;

/// <summary>
/// One row of the Flyable Airlines catalog, keyed by the simulator-detected
/// <see cref="LogoCode"/>. Only <see cref="IsSelected"/> is mutable; everything else is
/// fixed at construction.
/// </summary>
public sealed class FlyableAirline
{
    /// <summary>The airline-logo code as detected from the simulator.</summary>
    public string LogoCode { get; init; }

    /// <summary>The logo URI, when known.</summary>
    public string LogoUri { get; init; }

    /// <summary>
    /// The matching flyable <see cref="Models.Airline"/> record, or <see langword="null"/> for a
    /// logo with no flyable record.
    /// </summary>
    public Models.Airline? Airline { get; init; }

    /// <summary>
    /// The archive package filter, or <see langword="null"/> for a non-archive row.
    /// </summary>
    public string? ArchivePackFilter { get; init; }

    /// <summary>
    /// Discriminates the Concorde and GIG rows from real airlines.
    /// </summary>
    public FlyableKind Kind { get; init; }

    /// <summary>
    /// Legs remaining. Meaningful only on the GIG row; ignored everywhere else.
    /// </summary>
    public int GigLegsRemaining { get; init; }

    /// <summary>
    /// This is the only settable member, so selection can change while the catalog data stays as
    /// constructed.
    /// </summary>
    public bool IsSelected { get; set; }

    /// <summary>
    /// These flags are derived from Kind, so they can never disagree with it.
    /// </summary>
    public bool IsConcorde => Kind == FlyableKind.Concorde;
    public bool IsGig => Kind == FlyableKind.Gig;

    /// <summary>The selection key.</summary>
    public string Key { get; init; } = "";

    /// <summary>Row title.</summary>
    public string DisplayName { get; init; } = "";
}
