/*
 * Sorts an airline into Cargo or Passenger from its ICAO code, and if that fails, from its name
 * and description. The checks run in a fixed order: the division catalog entry, then the cargo
 * set, then whether the code has divisions, then the mixed set, then keyword phrases, and finally
 * Passenger by default. The cargo and mixed sets are read once from airline_operation_types.json
 * beside the executable. The built-in sets are used when that file is missing, unreadable or has
 * another schema version.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Melsavio.Services;

public static class AirlineOperationClassifier
{
    /// <summary>
    /// Built-in sets, used only when the taxonomy file gives no usable result.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string>
        FallbackCargo = new(System.StringComparer.OrdinalIgnoreCase)
        { "CKS", "FDX", "UPS", "MPH", "MSA" };

    private static readonly System.Collections.Generic.HashSet<string>
        FallbackMixed = new(System.StringComparer.OrdinalIgnoreCase)
        { "SID", "TTL" };

    /// <summary>
    /// Reading is deferred to the first Classify call. The default Lazy mode runs LoadTaxonomy
    /// once, even across threads, and shares its result.
    /// </summary>
    private static readonly System.Lazy<(System.Collections.Generic.HashSet<string> Cargo,
            System.Collections.Generic.HashSet<string> Mixed)> Types =
        new(LoadTaxonomy);

    private sealed class Taxonomy
    {
        public int SchemaVersion { get; set; }
        public string[] Cargo { get; set; } = System.Array.Empty<string>();
        public string[] Mixed { get; set; } = System.Array.Empty<string>();
    }

    public static AirlineOperationType Classify(
        string? icao, string? name, string? description)
    {
        var normalizedIcao = (icao ?? string.Empty).Trim();
        // A catalog division entry overrides everything. Any operation type other than exactly
        // "cargo" (case-sensitive) maps to Passenger.
        var catalogDivision = AirlineDivisionCatalog.Current.Find(normalizedIcao);
        if (catalogDivision != null)
            return catalogDivision.OperationType == "cargo"
                ? AirlineOperationType.Cargo
                : AirlineOperationType.Passenger;
        var types = Types.Value;
        // The cargo set is checked before HasDivisions, so a listed cargo code stays Cargo even if
        // it has divisions.
        if (types.Cargo.Contains(normalizedIcao)) return AirlineOperationType.Cargo;
        if (AirlineDivisionCatalog.Current.HasDivisions(normalizedIcao))
            return AirlineOperationType.Passenger;
        // Mixed carriers are reported as Passenger.
        if (types.Mixed.Contains(normalizedIcao)) return AirlineOperationType.Passenger;
        // Null parts become empty: a null name with description "A cargo airline" gives " A cargo
        // airline", which is Cargo. Mixed phrases are tested first, so "passenger and cargo
        // airline" is Passenger.
        var text = $"{name} {description}";
        if (text.Contains("passenger and cargo", System.StringComparison.OrdinalIgnoreCase)
            || text.Contains("regional and cargo", System.StringComparison.OrdinalIgnoreCase))
            return AirlineOperationType.Passenger;
        if (text.Contains("cargo airline", System.StringComparison.OrdinalIgnoreCase)
            || text.Contains("cargo operator", System.StringComparison.OrdinalIgnoreCase)
            || text.Contains("freight airline", System.StringComparison.OrdinalIgnoreCase))
            return AirlineOperationType.Cargo;
        return AirlineOperationType.Passenger;
    }

    private static (System.Collections.Generic.HashSet<string>, System.Collections.Generic.HashSet<string>) LoadTaxonomy()
    {
        try
        {
            var path = Path.Combine(System.AppContext.BaseDirectory, "airline_operation_types.json");
            var taxonomy = JsonSerializer.Deserialize<Taxonomy>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (taxonomy?.SchemaVersion == 1)
                return (new System.Collections.Generic.HashSet<string>(
                            taxonomy.Cargo.Select(Normalize), System.StringComparer.OrdinalIgnoreCase),
                        new System.Collections.Generic.HashSet<string>(
                            taxonomy.Mixed.Select(Normalize), System.StringComparer.OrdinalIgnoreCase));
        }
        catch { }
        // Reached on a null result, on a schema version other than 1, or on any exception such as
        // a missing file or bad JSON.
        return (new System.Collections.Generic.HashSet<string>(FallbackCargo, System.StringComparer.OrdinalIgnoreCase),
                new System.Collections.Generic.HashSet<string>(FallbackMixed, System.StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null entries in the JSON arrays become empty strings instead of throwing.
    /// </summary>
    private static string Normalize(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();
}
