/*
 * Turns a probability into a percentage string, with fixed text for non-finite and out-of-range
 * values.
 */
using System.Globalization;

namespace Melsavio.Services;

/// <summary>Plain-language rendering of a 0–1 acceptance probability.</summary>
internal static class AcceptanceOddsDisplay
{
    public static string Format(double probability)
    {
        if (!double.IsFinite(probability)) return "—";
        if (probability <= 0) return "0%";
        if (probability >= 1) return "100%";

        var pct = probability * 100;
        var shown = pct.ToString("0.###############", CultureInfo.CurrentCulture);
        // Tiny gaps from the bounds can round to "0" or "100". For example, 1e-20 gives 1e-18
        // percent, so the round-trip form is used instead.
        if (shown is "0" or "100")
            shown = pct.ToString("R", CultureInfo.CurrentCulture);
        return shown + "%";
    }
}
