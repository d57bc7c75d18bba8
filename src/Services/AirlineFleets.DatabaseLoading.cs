/*
 * Loads the aircraft types, the per-airline fleets and the IATA-to-ICAO airline codes of a SQLite
 * routes database into one Catalog, using three queries on a single read-only connection. The
 * types must be read first, because a fleet row is kept only if its type is already in
 * catalog.AircraftTypes, and each fleet entry is a copy of that type record that carries its own
 * count. An exception at any step, such as a missing table or a value that cannot be converted,
 * drops the partly built catalog and returns null. CategoryOf turns the category column, whether
 * it holds a number or text, into 0–2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Melsavio.Services;

public static partial class AirlineFleets
{
    /// <summary>
    /// Reads the fleet tables of a routes.db: aircraft_types, airline_fleet and the airlines'
    /// IATA→ICAO codes. Null when the file cannot be read.
    /// </summary>
    private static AirlineFleets.Catalog LoadDatabase(string dbPath)
    {
        // The try also covers opening the connection, so a file that cannot be opened gives null
        // in the same way as a failed query.
        try
        {
            var catalog = new AirlineFleets.Catalog();
            using var connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
            connection.Open();

            using (var types = connection.CreateCommand())
            {
                types.CommandText = "SELECT icao_type, display_name, family, category, usable_range_nm FROM aircraft_types";
                using var reader = types.ExecuteReader();
                while (reader.Read())
                {
                    // Type codes are trimmed and upper-cased so that the TryGetValue lookup on
                    // fleet rows matches them; a row with a null or blank code is skipped.
                    var icaoType = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim().ToUpperInvariant();
                    if (icaoType.Length == 0) continue;
                    var displayName = reader.IsDBNull(1) ? icaoType : reader.GetString(1).Trim();
                    var family = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim();
                    // A null category counts as 1 (narrow-body), and a null range counts as 0.
                    var category = reader.IsDBNull(3) ? 1 : CategoryOf(reader.GetValue(3));
                    var range = reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4));
                    catalog.AircraftTypes[icaoType] = new AirlineFleets.FleetAircraft(icaoType, displayName, family, category, range, null);
                    // The normalized code and the normalized display name both map to the code; a
                    // later row with the same normalized key replaces the earlier mapping.
                    catalog.AircraftIdentityToIcao[AirlineFleets.Normalize(icaoType)] = icaoType;
                    var identity = AirlineFleets.Normalize(displayName);
                    if (identity.Length > 0)
                        catalog.AircraftIdentityToIcao[identity] = icaoType;
                }
            }

            var fleets = new Dictionary<string, List<AirlineFleets.FleetAircraft>>(StringComparer.OrdinalIgnoreCase);
            using (var fleet = connection.CreateCommand())
            {
                fleet.CommandText = "SELECT airline_icao, icao_type, aircraft_count FROM airline_fleet";
                using var reader = fleet.ExecuteReader();
                while (reader.Read())
                {
                    var airline = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim().ToUpperInvariant();
                    var icaoType = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim().ToUpperInvariant();
                    // Fleet rows that have no airline, or whose type is not in aircraft_types, are
                    // dropped without an error.
                    if (airline.Length == 0 || !catalog.AircraftTypes.TryGetValue(icaoType, out var aircraft)) continue;
                    int? count = reader.IsDBNull(2) ? null : Convert.ToInt32(reader.GetValue(2));
                    if (!fleets.TryGetValue(airline, out var list))
                        fleets[airline] = list = new List<AirlineFleets.FleetAircraft>();
                    // The with expression gives each airline its own copy that holds its count,
                    // and the record in AircraftTypes keeps a null count.
                    list.Add(aircraft with { AircraftCount = count });
                }
            }
            // Each fleet is sorted largest first, with a null count ranked as 0: counts 12, null
            // and 40 give 40, 12, null.
            foreach (var (airline, list) in fleets)
                catalog.ByIcao[airline] = list.OrderByDescending(a => a.AircraftCount ?? 0).ToArray();

            using (var airlines = connection.CreateCommand())
            {
                airlines.CommandText = "SELECT icao, iata FROM airlines";
                using var reader = airlines.ExecuteReader();
                while (reader.Read())
                {
                    var icao = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim().ToUpperInvariant();
                    var iata = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim().ToUpperInvariant();
                    if (icao.Length == 0 || iata.Length == 0) continue;
                    // One IATA code can belong to several ICAO codes, so each maps to a set;
                    // repeated pairs are added only once.
                    if (!catalog.IataToIcao.TryGetValue(iata, out var codes))
                        catalog.IataToIcao[iata] = codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    codes.Add(icao);
                }
            }
            return catalog;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>0 regional, 1 narrow-body, 2 wide-body (see CategoryLabel).</summary>
    private static int CategoryOf(object value)
    {
        // SQLite INTEGER values arrive as long and are clamped, so 5 gives 2 and -1 gives 0.
        if (value is long number) return (int)Math.Clamp(number, 0, 2);
        // Any other value is read as text: "Wide-body" gives 2, "Turboprop" gives 0, and
        // unrecognized text such as "1.5" gives 1.
        var text = Convert.ToString(value)?.Trim().ToLowerInvariant() ?? string.Empty;
        if (int.TryParse(text, out var parsed)) return Math.Clamp(parsed, 0, 2);
        if (text.Contains("regional") || text.Contains("turboprop")) return 0;
        if (text.Contains("wide")) return 2;
        return 1;
    }
}
