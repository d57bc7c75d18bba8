namespace Melsavio.Converters;

using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Melsavio.Services;

// Returns the ICAO Doc 8643 type designator for any aircraft name the App passes in.
//
// Resolution path:
//   1. AirlineFleets registry
//   2. Substring fallback over the local map below
//   3. The trimmed input itself when nothing matches
public class AircraftCodeConverter : IValueConverter
{
  public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
  {
    // Non-string or blank input shows an em dash placeholder rather than an empty cell.
    if (value is not string rawName || string.IsNullOrWhiteSpace(rawName)) return "—";
    var name = rawName.Trim();

    // A non-blank registry answer takes priority over the local map.
    var viaFleets = AirlineFleets.ResolveIcaoType(name);
    if (!string.IsNullOrWhiteSpace(viaFleets)) return viaFleets;

    // Contains is case-sensitive whatever the dictionary comparer is, so the input is lowercased
    // to meet the lowercase keys.
    var lowered = name.ToLowerInvariant();
    // The first key found inside the name wins, so "Boeing 737-800 (winglets)" gives B738.
    foreach (var pair in _map)
    {
      if (lowered.Contains(pair.Key)) return pair.Value;
    }
    // An unmatched name comes back trimmed but otherwise unchanged.
    return name;
  }

  /// <summary>
  /// The binding is one-way, and DoNothing leaves the source value untouched.
  /// </summary>
  public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
    => BindingOperations.DoNothing;

  // Matching is by substring on lowercase input, so longer keys must come first
  // wherever one is a substring of another (e.g. 'a321neo' before 'a321').
  private static readonly IReadOnlyDictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
  {
    ["787-9"]             = "B789",
    ["787-8"]             = "B788",
    ["777-300er"]         = "B77W",
    ["777-200"]           = "B772",
    ["767-300"]           = "B763",
    ["757-200"]           = "B752",
    ["737-900"]           = "B739",
    ["737-800"]           = "B738",
    ["737 max 8"]         = "B38M",
    ["737-8"]             = "B38M",
    ["a380"]              = "A388",
    ["a350-900ulr"]       = "A359",
    ["a350-900"]          = "A359",
    ["a330-900neo"]       = "A339",
    ["a330-300"]          = "A333",
    ["a330-200"]          = "A332",
    ["a321neo"]           = "A21N",
    ["a321"]              = "A321",
    ["a320-200"]          = "A320",
    ["a320"]              = "A320",
    ["a220"]              = "A220",
    ["embraer e175"]      = "E175",
    ["embraer e190"]      = "E190",
    ["dhc-8-400"]         = "DH8D",
    ["dash 8 q400"]       = "DH8D",
    ["q400"]              = "DH8D",
    ["atr 72"]            = "AT76",
    ["atr 42"]            = "AT45",
    // Russian / Ukrainian / CIS
    ["ilyushin il-62m"]   = "IL62",
    ["ilyushin il-62"]    = "IL62",
    ["il-62m"]            = "IL62",
    ["il-62"]             = "IL62",
    ["antonov an-148"]    = "A148",
    ["an-148"]            = "A148",
    ["antonov an-24"]     = "AN24",
    ["an-24"]             = "AN24",
    ["tupolev tu-204"]    = "T204",
    ["tu-204"]            = "T204",
    ["tupolev tu-214"]    = "T214",
    ["tu-214"]            = "T214",
  };
}
