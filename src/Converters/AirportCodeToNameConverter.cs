/*
 * Binding converters that look up an airport by ICAO code through Airport.GetByIcao and show one
 * piece of it: display name, city, name or country. Each returns an empty string rather than null
 * for blank or unknown codes. AirportFullNamesConverter is a multi-value variant that reads its
 * inputs as code/fallback pairs and joins the chosen names with arrows. The single-value
 * converters are one-way: ConvertBack returns UnsetValue, so nothing is written back.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Melsavio.Models;

namespace Melsavio.Converters;

public sealed class AirportCodeToNameConverter : IValueConverter
{
    /// <summary>
    /// A single shared instance is enough because the converter holds no state.
    /// </summary>
    public static readonly AirportCodeToNameConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-string values are treated like an empty code.
        var icao = value as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(icao)) return string.Empty;

        var airport = Airport.GetByIcao(icao);
        // Unknown codes give an empty string rather than null, so text bindings show nothing.
        if (airport is null) return string.Empty;

        // Use the location-first display name ("Dublin, Ireland") so
        // headers across the app stay consistent with the airports
        // browser.
        return airport.DisplayName;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AvaloniaProperty.UnsetValue;
}

public sealed class AirportCodeToCityConverter : IValueConverter
{
    public static readonly AirportCodeToCityConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var icao = value as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(icao)) return string.Empty;
        // Just the city portion so the departure panel can render two lines:
        //   DUBLIN IRELAND
        //   EINN
        return Airport.GetByIcao(icao)?.City ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AvaloniaProperty.UnsetValue;
}

public sealed class AirportFullNamesConverter : IMultiValueConverter
{
    public static readonly AirportFullNamesConverter Instance = new();

    public object? Convert(System.Collections.Generic.IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        var fullNames = new System.Collections.Generic.List<string>();

        // Values are read in pairs (code, fallback), and a trailing unpaired value is ignored, so
        // three values yield at most one name.
        for (var i = 0; i + 1 < values.Count; i += 2)
        {
            var code = values[i] as string ?? string.Empty;
            var fallback = values[i + 1] as string ?? string.Empty;

            var airport = string.IsNullOrWhiteSpace(code) ? null : Airport.GetByIcao(code);

            // The name falls back in order: the airport's Name, then the supplied fallback, then
            // the raw code. For example, an unknown code "ZZZZ" with fallback "Home Field" yields
            // "Home Field", and with a blank fallback it yields "ZZZZ".
            var nameToUse = !string.IsNullOrWhiteSpace(airport?.Name)
                            ? airport!.Name
                            : !string.IsNullOrWhiteSpace(fallback)
                              ? fallback
                              : code;

            // Pairs where every candidate is blank are dropped, so no empty segment appears
            // between arrows.
            if (!string.IsNullOrWhiteSpace(nameToUse)) fullNames.Add(nameToUse);
        }

        // With no usable pairs, the result is an empty string.
        return string.Join(" → ", fullNames);
    }
}

public sealed class AirportCodeToFullNameConverter : IValueConverter
{
    public static readonly AirportCodeToFullNameConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var icao = value as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(icao)) return string.Empty;
        // Unlike AirportCodeToNameConverter, this returns the airport's Name rather than its
        // DisplayName.
        return Airport.GetByIcao(icao)?.Name ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AvaloniaProperty.UnsetValue;
}

/// <summary>
/// Country only — used by the airport header drill-in row which shows
/// [country flag][country name]. Distinct from
/// <see cref="AirportCodeToNameConverter"/>, which returns the
/// "Dublin, Ireland" display name for compact list views.
/// </summary>
public sealed class AirportCodeToCountryConverter : IValueConverter
{
    public static readonly AirportCodeToCountryConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var icao = value as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(icao)) return string.Empty;
        return Airport.GetByIcao(icao)?.Country ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AvaloniaProperty.UnsetValue;
}
