using System.Globalization;

namespace Melsavio.Services;

/// <summary>
/// Display-ready COM frequencies and transponder code of the current aircraft.
/// </summary>
public sealed record AircraftRadioReadout(string Com1, string Com2, string Squawk)
{
    public static AircraftRadioReadout Empty { get; } = new("—", "—", "—");

    public static AircraftRadioReadout From(FlightData? data)
    {
        var com1 = FormatFrequency(data?.Com1FrequencyMHz);
        var com2 = FormatFrequency(data?.Com2FrequencyMHz);
        var squawk = data?.SquawkCode;
        // A squawk is shown only when it is exactly four digits from 0 to 7; anything else becomes
        // a dash.
        var squawkDisplay = squawk is { Length: 4 } && squawk.All(c => c is >= '0' and <= '7')
            ? squawk
            : "—";

        return new AircraftRadioReadout(com1, com2, squawkDisplay);
    }

    /// <summary>
    /// Returns the frequency when it lies in the VHF airband (118.000 to below 137.000 MHz), otherwise null.
    /// </summary>
    public static double? NormalizeFrequency(double frequency)
    {
        // The upper bound is exclusive, so 137.000 shows a dash; infinities and NaN are rejected
        // too.
        if (!double.IsFinite(frequency) || !(frequency >= 118d) || !(frequency < 137d))
            return null;

        return frequency;
    }

    private static string FormatFrequency(double? frequency)
    {
        if (frequency is double value && NormalizeFrequency(value).HasValue)
            return value.ToString("0.000", CultureInfo.InvariantCulture);

        return "—";
    }

    /// <summary>
    /// Decodes a BCD-packed transponder value into its four octal digits, or null when it is not a valid code.
    /// </summary>
    public static string? DecodeSquawk(int packed)
    {
        if (packed < 0 || packed > 0x7777)
            return null;

        // Each of the four nibbles must be 0 to 7 so the hex digits read as octal: 0x1200 gives
        // "1200", while 0x1280 is rejected.
        for (var shift = 0; shift < 16; shift += 4)
        {
            if (((packed >> shift) & 0xF) > 7)
                return null;
        }

        return packed.ToString("X4", CultureInfo.InvariantCulture);
    }
}
