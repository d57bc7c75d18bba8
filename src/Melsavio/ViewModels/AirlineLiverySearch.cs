/*
 * Turns an airline into a livery search address: its trimmed name, or else its trimmed ICAO code,
 * URL-escaped as the query. If it has neither, the plain liveries listing is returned, and a null
 * airline gives null.
 */
using System;
using Melsavio.Models;

namespace Melsavio.ViewModels;

/// <summary>Builds the flightsim.to livery search for an airline.</summary>
public static class AirlineLiverySearch
{
    private const string LiveriesUrl = "https://flightsim.to/c/liveries/";

    public static string? BuildUrl(Airline? airline)
    {
        if (airline is null)
            return null;
        var term = !string.IsNullOrWhiteSpace(airline.Name) ? airline.Name.Trim() : airline.IcaoCode?.Trim();
        return string.IsNullOrEmpty(term)
            ? LiveriesUrl
            : $"https://flightsim.to/liveries?q={Uri.EscapeDataString(term)}";
    }
}
