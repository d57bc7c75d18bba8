/*
 * Immutable record of four strings describing one flight's number, endpoints and aircraft.
 */
namespace Melsavio.Models;

public sealed record MilestoneFlightCard(
    string Number,
    string Departure,
    string Arrival,
    string Aircraft);
