/*
 * Immutable record of pilot card values held as strings, plus a leg count that defaults to zero.
 */
namespace Melsavio.Models;

public sealed record PilotCardData(
    string Pilot,
    string Airline,
    string AirlineLogoCode,
    string Rank,
    string MemberLabel,
    string Xp,
    string Flights,
    int CurrentAirlineCompletedLegs = 0);
