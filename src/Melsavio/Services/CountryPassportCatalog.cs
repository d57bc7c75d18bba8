using System.Collections.Generic;

namespace Melsavio.Services;

/// <summary>
/// Represents CountryPassportAirport.
/// </summary>
public sealed record CountryPassportAirport(
    string IcaoCode,
    string IataCode,
    string Name,
    string City,
    string CountryCode,
    string CountryName,
    bool IsRouteEndpoint);

/// <summary>
/// Represents CountryPassportCountry.
/// </summary>
public sealed record CountryPassportCountry(
    string Code,
    string Name,
    string IllustrationSubject,
    IReadOnlyList<CountryPassportAirport> Airports,
    int RouteAirportCount,
    int StampSeed)
{
    /// <summary>Gets AirportCount.</summary>
    public int AirportCount => Airports.Count;
}
