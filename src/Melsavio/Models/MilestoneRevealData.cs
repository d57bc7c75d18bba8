/*
 * Immutable set of display values for a milestone reveal. Every property is init-only and has a
 * default, so callers set just the values that differ.
 */
namespace Melsavio.Models;

public sealed record MilestoneRevealData
{
	/// <summary>
	/// Each new instance gets a fresh 32-character hex Guid without hyphens unless one is supplied;
	/// a with expression copies the existing Id.
	/// </summary>
	public string Id { get; init; } = Guid.NewGuid().ToString("N");

	public string Scene { get; init; } = "badge";

	public string Title { get; init; } = "";

	public string Kicker { get; init; } = "";

	public string Subtitle { get; init; } = "";

	public string Action { get; init; } = "Continue";

	public string Color { get; init; } = "#bed5ec";

	public string TurnLabel { get; init; } = "Turn object";

	public string Airline { get; init; } = "";

	public string AirlineLogoCode { get; init; } = "";

	public string AirlineLogo { get; init; } = "";

	public string Backdrop { get; init; } = "";

	public string Pilot { get; init; } = "";

	public string Rank { get; init; } = "";

	/// <summary>
	/// This member number is text, unlike the int on MemberIdentity, so no numeric range applies
	/// here.
	/// </summary>
	public string MemberNumber { get; init; } = "";

	public string Base { get; init; } = "";

	public string Country { get; init; } = "";

	public string Airport { get; init; } = "";

	public string Date { get; init; } = "";

	public string EventName { get; init; } = "";

	public string EventCategory { get; init; } = "";

	public string EventRoute { get; init; } = "";

	public string EventPosition { get; init; } = "";

	public string AirlineCode { get; init; } = "";

	public string AirportCode { get; init; } = "";

	public string CountryCode { get; init; } = "";

	public int Stripes { get; init; } = 4;

	/// <summary>
	/// Empty arrays as defaults keep Flights and Items non-null, so consumers can enumerate them
	/// without null checks.
	/// </summary>
	public IReadOnlyList<MilestoneFlightCard> Flights { get; init; } =
		Array.Empty<MilestoneFlightCard>();

	public IReadOnlyList<string> Items { get; init; } = Array.Empty<string>();

	public int Place { get; init; } = 8;

	public bool ReducedMotion { get; init; }

	public bool IsPreview { get; init; }

	/// <summary>
	/// Defaults to an empty string rather than null, like the other text properties.
	/// </summary>
	public string PreviewPosition { get; init; } = "";
}
