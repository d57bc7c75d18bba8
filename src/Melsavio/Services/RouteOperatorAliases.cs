/*
 * Maps a flight identifier to a presentation identifier using alias rules read once from an
 * embedded JSON resource. Canonicalize builds a normalized key from career, route, source and
 * flight and looks it up in the dictionary Load builds on first use; unmatched flights come back
 * unchanged.
 */
using System.Text.Json;

namespace Melsavio.Services;

internal static class RouteOperatorAliases
{
  /// <summary>
  /// Lazy runs Load only on first access; if Load throws, that exception is rethrown on every later
  /// access.
  /// </summary>
  private static readonly Lazy<IReadOnlyDictionary<string, string>> Identifiers = new(Load);
  public static string Canonicalize(string careerId, string origin, string destination, string source, string flightIcao) =>
    Identifiers.Value.TryGetValue(Key(careerId, origin, destination, source, flightIcao), out var canonical) ? canonical : flightIcao;
  /// <summary>
  /// Trims and upper-cases each part before joining with a bar, so " abc " and "ABC" give the same
  /// key.
  /// </summary>
  private static string Key(params string[] values) => string.Join("|", values.Select(value => value.Trim().ToUpperInvariant()));

  private static IReadOnlyDictionary<string, string> Load()
  {
    using var stream = typeof(RouteOperatorAliases).Assembly.GetManifestResourceStream("Melsavio.Data.RouteOperatorAliases.json")
      ?? throw new InvalidOperationException("The reviewed route operator alias scope is missing.");
    using var json = JsonDocument.Parse(stream);
    if (json.RootElement.GetProperty("schemaVersion").GetInt32() != 1) throw new InvalidOperationException("Unsupported route operator alias scope.");
    var output = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var rule in json.RootElement.GetProperty("rules").EnumerateArray())
    {
      var careerId = rule.GetProperty("careerId").GetString()!;
      var provider = rule.GetProperty("providerOperatorIcao").GetString()!;
      var presentation = rule.GetProperty("presentationOperatorIcao").GetString()!;
      // The presentation code must equal the career id exactly, case included, though lookup keys
      // ignore case.
      if (careerId != presentation || provider.Length != 3 || presentation.Length != 3) throw new InvalidOperationException("Invalid route operator alias scope.");
      foreach (var route in rule.GetProperty("routes").EnumerateArray())
      {
        foreach (var number in route.GetProperty("flightNumbers").EnumerateArray())
        {
          var flight = number.GetString()!;
          // The first three characters count as the operator code and the rest must be digits.
          if (!CallsignService.IsValidForAirline(flight, provider) || !flight[3..].All(char.IsDigit)) throw new InvalidOperationException("Invalid reviewed operator flight identifier.");
          // Add throws on a repeated key; the value swaps the prefix, so provider flight ABC123
          // with presentation XYZ becomes XYZ123.
          output.Add(Key(careerId, route.GetProperty("origin").GetString()!, route.GetProperty("dest").GetString()!, route.GetProperty("source").GetString()!, flight), presentation + flight[3..]);
        }
      }
    }
    return output;
  }
}
