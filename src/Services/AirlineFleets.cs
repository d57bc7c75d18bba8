/*
 * Answers fleet questions for airlines: which aircraft types an airline flies, whether it can fly
 * a distance, route or named type, and which aircraft to pick for a flight. All of these go
 * through ResolveFleet, which finds the fleet in this order: a division entry, then the airline's
 * ICAO code, then an IATA code that maps to exactly one ICAO code. Fleet data comes from a catalog
 * that EnsureCatalog builds lazily under Gate and caches in _catalog. It merges a packaged
 * routes.db with a separate local database that may replace airline membership, and Invalidate
 * drops the cache so the next call rebuilds it. Aircraft names are compared in a normalized form,
 * and ResolveIcaoType maps those names back to ICAO type codes through the cargo names, division
 * names, catalog identities and a fixed alias table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melsavio.Models;
namespace Melsavio.Services;

public static partial class AirlineFleets
{
    /// <summary>
    /// Stays null until the first EnsureCatalog call. It is read and written only under Gate, and
    /// Invalidate sets it back to null.
    /// </summary>
    private static  AirlineFleets.Catalog _catalog;
    /// <summary>
    /// Returns an empty array when no fleet resolves. Division fleets carry a null AircraftCount,
    /// so their Count comes out as 0.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Melsavio.Models.AircraftType> GetFleet(string airlineIcao, string airlineIata = null)
    {
        System.Collections.Generic.IReadOnlyList<AirlineFleets.FleetAircraft> fleet = AirlineFleets.ResolveFleet(airlineIcao, airlineIata);
        if (fleet.Count == 0)
        {
            return System.Array.Empty<Melsavio.Models.AircraftType>();
        }
        // Count is clamped so that a null or negative count shows as 0. The manufacturer comes
        // from the display name, which may already carry a division override or a " (cargo)"
        // suffix.
        return System.Linq.Enumerable.ToArray<Melsavio.Models.AircraftType>(System.Linq.Enumerable.Select<AirlineFleets.FleetAircraft, Melsavio.Models.AircraftType>(fleet, (AirlineFleets.FleetAircraft aircraft) => new Melsavio.Models.AircraftType
        {
            Model = aircraft.DisplayName,
            Manufacturer = AirlineFleets.ManufacturerFor(aircraft.DisplayName),
            Count = System.Math.Max(0, aircraft.AircraftCount.GetValueOrDefault()),
            Category = AirlineFleets.CategoryLabel(aircraft.Category)
        }));
    }
    public static bool HasFleet(string airlineIcao, string airlineIata = null)
    {
        return AirlineFleets.ResolveFleet(airlineIcao, airlineIata).Count > 0;
    }
    /// <summary>
    /// Uses Family with a trailing " family" removed in any case, and falls back to DisplayName
    /// when Family is blank. For example, "A320 family" becomes "A320". Names are made distinct
    /// ignoring case and then sorted.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> GetFamilyNames(string airlineIcao, string airlineIata = null)
    {
        return System.Linq.Enumerable.ToArray<string>(System.Linq.Enumerable.OrderBy<string, string>(System.Linq.Enumerable.Distinct<string>(System.Linq.Enumerable.Select<AirlineFleets.FleetAircraft, string>(AirlineFleets.ResolveFleet(airlineIcao, airlineIata), (AirlineFleets.FleetAircraft aircraft) => string.IsNullOrWhiteSpace(aircraft.Family) ? aircraft.DisplayName : aircraft.Family.Replace(" family", "", System.StringComparison.OrdinalIgnoreCase)), System.StringComparer.OrdinalIgnoreCase), (string name) => name));
    }
    /// <summary>
    /// Gives false when no fleet resolves. A distance of 0 or less skips the range test, so any
    /// non-empty fleet gives true.
    /// </summary>
    public static bool CanOperate(string airlineIcao, string airlineIata, int distanceNm)
    {
        return System.Linq.Enumerable.Any<AirlineFleets.FleetAircraft>(AirlineFleets.ResolveFleet(airlineIcao, airlineIata), (AirlineFleets.FleetAircraft aircraft) => distanceNm <= 0 || aircraft.UsableRangeNm >= distanceNm);
    }
    /// <summary>
    /// Both the range test and a type match must hold for the same aircraft. A type matches by
    /// resolved ICAO type, by normalized ICAO code or by normalized display name.
    /// </summary>
    public static bool CanOperate(string careerId, string legacyIata, int distanceNm, string aircraftDisplayOrCode)
    {
        string expected = AirlineFleets.Normalize(aircraftDisplayOrCode);
        string type = AirlineFleets.ResolveIcaoType(aircraftDisplayOrCode);
        return System.Linq.Enumerable.Any<AirlineFleets.FleetAircraft>(AirlineFleets.ResolveFleet(careerId, legacyIata), (AirlineFleets.FleetAircraft aircraft) => aircraft.UsableRangeNm >= distanceNm && (type == aircraft.IcaoType || expected == AirlineFleets.Normalize(aircraft.IcaoType) || expected == AirlineFleets.Normalize(aircraft.DisplayName)));
    }
    /// <summary>
    /// Gives back the input unchanged when no fleet aircraft has the resolved type. This also
    /// covers the case where the input cannot be resolved at all.
    /// </summary>
    public static string DisplayNameFor(string careerId, string legacyIata, string aircraftDisplayOrCode)
    {
        string type = AirlineFleets.ResolveIcaoType(aircraftDisplayOrCode);
        return System.Linq.Enumerable.FirstOrDefault<AirlineFleets.FleetAircraft>(AirlineFleets.ResolveFleet(careerId, legacyIata), (AirlineFleets.FleetAircraft a) => a.IcaoType == type)?.DisplayName ?? aircraftDisplayOrCode;
    }
    public static bool IsRouteAircraftAllowed(string careerId, string legacyIata, string origin, string destination, string aircraftDisplayOrCode)
    {
        return Melsavio.Services.RouteAircraftRestrictions.IsAllowed(AirlineFleets.ResolveCareerId(careerId, legacyIata), origin, destination, AirlineFleets.ResolveIcaoType(aircraftDisplayOrCode));
    }
    /// <summary>
    /// A blank aircraft argument accepts any type. Otherwise only aircraft whose ICAO type equals
    /// the resolved type count. Each aircraft must also pass the route restriction for the resolved
    /// career id.
    /// </summary>
    public static bool CanOperateRoute(string careerId, string legacyIata, int distanceNm, string origin, string destination, string aircraftDisplayOrCode = null)
    {
        string type = AirlineFleets.ResolveIcaoType(aircraftDisplayOrCode);
        string career = AirlineFleets.ResolveCareerId(careerId, legacyIata);
        return System.Linq.Enumerable.Any<AirlineFleets.FleetAircraft>(AirlineFleets.ResolveFleet(careerId, legacyIata), (AirlineFleets.FleetAircraft aircraft) => (distanceNm <= 0 || aircraft.UsableRangeNm >= distanceNm) && (string.IsNullOrWhiteSpace(aircraftDisplayOrCode) || aircraft.IcaoType == type) && Melsavio.Services.RouteAircraftRestrictions.IsAllowed(career, origin, destination, aircraft.IcaoType));
    }
    /// <summary>
    /// Turns a caller identity into the id used for route restrictions. The identity is trimmed and
    /// upper-cased. It is kept as is if it is a known airline ICAO code or contains a hyphen.
    /// Otherwise an IATA code is taken from legacyIata, or from the identity itself when it has at
    /// most two characters. When that code maps to exactly one ICAO code, that code is returned; in
    /// every other case the identity is returned.
    /// </summary>
    private static string ResolveCareerId(string careerId, string legacyIata)
    {
        string identity = (careerId ?? string.Empty).Trim().ToUpperInvariant();
        AirlineFleets.Catalog catalog = AirlineFleets.EnsureCatalog();
        if (catalog.ByIcao.ContainsKey(identity) || identity.Contains('-')) {
            return identity;
        }
        string iata = (legacyIata ?? (identity.Length <= 2 ? identity : string.Empty)).Trim();
        if (!catalog.IataToIcao.TryGetValue(iata, out var icaoCodes) || icaoCodes.Count != 1) {
            return identity;
        }
        return System.Linq.Enumerable.Single<string>(icaoCodes);
    }
    /// <summary>
    /// The fleet is first filtered by range and route restriction. Categories are then searched
    /// starting from the demanded one, and a weighted pick is made among the first category that
    /// has any aircraft. For example, 1500 nm and 200 min gives category 1, so the search order is
    /// narrow-body, then wide-body, then regional. An empty string means no fleet or no usable
    /// aircraft.
    /// </summary>
    public static string Pick(string airlineIcao, string airlineIata, int distanceNm, int durationMin, int seed, string origin = null, string destination = null)
    {
        System.Collections.Generic.IReadOnlyList<AirlineFleets.FleetAircraft> rawFleet = AirlineFleets.ResolveFleet(airlineIcao, airlineIata);
        if (rawFleet.Count == 0)
        {
            return string.Empty;
        }
        AirlineFleets.FleetAircraft[] fleet =
            rawFleet
                .Where(aircraft => distanceNm <= 0 || aircraft.UsableRangeNm >= distanceNm)
                .Where(aircraft => Melsavio.Services.RouteAircraftRestrictions.IsAllowed(AirlineFleets.ResolveCareerId(airlineIcao, airlineIata), origin, destination, aircraft.IcaoType))
                .ToArray();
        if (fleet.Length == 0)
        {
            return string.Empty;
        }
        int[] categories = AirlineFleets.SearchOrder(AirlineFleets.DemandedCategory(distanceNm, durationMin));
        for (int i = 0; i < categories.Length; i++)
        {
            int category = categories[i];
            AirlineFleets.FleetAircraft[] candidates = System.Linq.Enumerable.ToArray<AirlineFleets.FleetAircraft>(System.Linq.Enumerable.Where<AirlineFleets.FleetAircraft>(fleet, (AirlineFleets.FleetAircraft aircraft) => aircraft.Category == category));
            if (candidates.Length != 0)
            {
                return AirlineFleets.DeterministicWeightedPick(candidates, seed).DisplayName;
            }
        }
        return string.Empty;
    }
    /// <summary>
    /// Resolves the fleet by IATA code only, with no route restriction endpoints.
    /// </summary>
    public static string Pick(string carrierIata, int distanceNm, int durationMin, int seed) => Pick(null, carrierIata, distanceNm, durationMin, seed, null, null);
    /// <summary>
    /// The code and name comparisons ignore case, and a blank aircraft argument gives false.
    /// </summary>
    public static bool Contains(string airlineIcao, string airlineIata, string aircraftDisplayOrCode)
    {
        if (string.IsNullOrWhiteSpace(aircraftDisplayOrCode))
        {
            return false;
        }
        string expected = AirlineFleets.Normalize(aircraftDisplayOrCode);
        string type = AirlineFleets.ResolveIcaoType(aircraftDisplayOrCode);
        return System.Linq.Enumerable.Any<AirlineFleets.FleetAircraft>(AirlineFleets.ResolveFleet(airlineIcao, airlineIata), (AirlineFleets.FleetAircraft aircraft) => type == aircraft.IcaoType || string.Equals(expected, AirlineFleets.Normalize(aircraft.IcaoType), System.StringComparison.OrdinalIgnoreCase) || string.Equals(expected, AirlineFleets.Normalize(aircraft.DisplayName), System.StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Maps a display name or code to an ICAO type code, or to an empty string when nothing
    /// matches. The input is normalized to upper-case letters and digits. For example, "737-800"
    /// becomes "737800", which the alias table maps to "B738" if no earlier source matches. Sources
    /// are checked in a fixed order, and the first match wins: cargo display names, division
    /// display names, catalog identities, then aliases.
    /// </summary>
    public static string ResolveIcaoType(string aircraftDisplayOrCode)
    {
        if (string.IsNullOrWhiteSpace(aircraftDisplayOrCode))
        {
            return string.Empty;
        }
        bool isCargo = aircraftDisplayOrCode.EndsWith(" (cargo)", System.StringComparison.OrdinalIgnoreCase);
        // Removes the suffix that PassengerFleet adds to cargo airlines' names, so those names can
        // still be matched.
        if (isCargo) aircraftDisplayOrCode = aircraftDisplayOrCode[..^" (cargo)".Length];
        string expected = AirlineFleets.Normalize(aircraftDisplayOrCode);
        if (expected.Length == 0)
        {
            return string.Empty;
        }
        foreach (var pair in AirlineFleets.CargoDisplayNames)
        {
            if (AirlineFleets.Normalize(pair.Value) == expected)
            {
                return pair.Key;
            }
        }
        // The catalog is loaded before the division scan so that the later identity lookup reads
        // the cached catalog.
        AirlineFleets.Catalog catalog = AirlineFleets.EnsureCatalog();
        foreach (var division in Melsavio.Services.AirlineDivisionCatalog.Current.Divisions)
        {
            foreach (var pair in division.AircraftDisplayNames)
            {
                if (string.Equals(AirlineFleets.Normalize(pair.Value), expected, System.StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Key;
                }
            }
        }
        if (catalog.AircraftIdentityToIcao.TryGetValue(expected, out string icao))
        {
            return icao;
        }
        return AirlineFleets.AircraftIcaoAliases.TryGetValue(expected, out string alias) ? alias : string.Empty;
    }
    /// <summary>
    /// Clears the cache only. The next call that needs the catalog reloads both databases.
    /// </summary>
    public static void Invalidate()
    {
        lock (AirlineFleets.Gate)
        {
            AirlineFleets._catalog = null;
        }
    }
    /// <summary>
    /// A division's type list keeps only the types the catalog knows. It takes the division's
    /// display name where one is given, and clears AircraftCount so that weighted picks give each
    /// type weight 1. A hyphenated identity with no division gives an empty fleet instead of
    /// falling back to an IATA lookup.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<AirlineFleets.FleetAircraft> ResolveFleet(string airlineIcao, string airlineIata)
    {
        AirlineFleets.Catalog catalog = AirlineFleets.EnsureCatalog();
        string icao = (airlineIcao ?? string.Empty).Trim();
        Melsavio.Services.AirlineDivisionCatalog.Division division = Melsavio.Services.AirlineDivisionCatalog.Current.Find(icao);
        if (division != null)
        {
            return System.Linq.Enumerable.ToArray<AirlineFleets.FleetAircraft>(System.Linq.Enumerable.Select<AirlineFleets.FleetAircraft, AirlineFleets.FleetAircraft>(System.Linq.Enumerable.Select<string, AirlineFleets.FleetAircraft>(System.Linq.Enumerable.Where<string>(division.AircraftTypes, (System.Func<string, bool>)catalog.AircraftTypes.ContainsKey), (string type) => catalog.AircraftTypes[type]), (AirlineFleets.FleetAircraft a) => a with
            {
                DisplayName = System.Collections.Generic.CollectionExtensions.GetValueOrDefault<string, string>(division.AircraftDisplayNames, a.IcaoType) ?? a.DisplayName,
                AircraftCount = default(int?)
            }));
        }
        if (icao.Contains('-'))
        {
            return System.Array.Empty<AirlineFleets.FleetAircraft>();
        }
        if (icao.Length > 0 && catalog.ByIcao.TryGetValue(icao, out var byIcao))
        {
            return AirlineFleets.PassengerFleet(icao, byIcao);
        }
        // An IATA code that maps to zero or to several ICAO codes is treated as unknown, so an
        // ambiguous code never picks one airline's fleet at random.
        string iata = (airlineIata ?? (icao.Length <= 2 ? icao : string.Empty)).Trim();
        if (iata.Length == 0 || !catalog.IataToIcao.TryGetValue(iata, out var codes) || codes.Count != 1)
        {
            return System.Array.Empty<AirlineFleets.FleetAircraft>();
        }
        string code = System.Linq.Enumerable.Single<string>(codes);
        if (!catalog.ByIcao.TryGetValue(code, out var codeFleet))
        {
            return System.Array.Empty<AirlineFleets.FleetAircraft>();
        }
        return AirlineFleets.PassengerFleet(code, codeFleet);
    }
    /// <summary>
    /// Airlines classified as cargo get cargo labels. A name from CargoDisplayNames is used where
    /// one exists; names that already read as freighters are kept; all others gain " (cargo)". For
    /// other airlines that have divisions, freighter-labelled aircraft are removed. Airlines
    /// without divisions get their fleet back unchanged.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<AirlineFleets.FleetAircraft> PassengerFleet(string icao, System.Collections.Generic.IReadOnlyList<AirlineFleets.FleetAircraft> fleet)
    {
        if (Melsavio.Services.AirlineOperationClassifier.Classify(icao, null, null) == Melsavio.Services.AirlineOperationType.Cargo)
        {
            return fleet.Select(a => a with { DisplayName = AirlineFleets.CargoDisplayNames.TryGetValue(a.IcaoType, out var name) ? name : AirlineFleets.IsFreighterLabel(a.DisplayName) ? a.DisplayName : a.DisplayName + " (cargo)" }).ToArray();
        }
        if (!Melsavio.Services.AirlineDivisionCatalog.Current.HasDivisions(icao))
        {
            return fleet;
        }
        return fleet.Where(a => !AirlineFleets.IsFreighterLabel(a.DisplayName)).ToArray();
    }
    /// <summary>
    /// Matches any name that contains one of these markers, or that ends in "F", such as "Boeing
    /// 767-300F".
    /// </summary>
    private static bool IsFreighterLabel(string label) => label.Contains("freighter", StringComparison.OrdinalIgnoreCase) || label.Contains("cargo", StringComparison.OrdinalIgnoreCase) || label.Contains("BCF", StringComparison.OrdinalIgnoreCase) || label.Contains("BDSF", StringComparison.OrdinalIgnoreCase) || label.EndsWith("F", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The packaged database is merged first and only fills in airlines that are missing. A local
    /// database at a different path then replaces IATA membership and airline fleets. Any exception
    /// while resolving or merging the local database is swallowed, so the catalog built so far is
    /// still cached.
    /// </summary>
    private static AirlineFleets.Catalog EnsureCatalog()
    {
        lock (AirlineFleets.Gate)
        {
            if (AirlineFleets._catalog != null) return AirlineFleets._catalog;
            AirlineFleets.Catalog catalog = new AirlineFleets.Catalog();
            var packagedDatabasePath = AirlineFleets.ResolvePackagedDatabasePath();
            if (!string.IsNullOrWhiteSpace(packagedDatabasePath)) AirlineFleets.MergeDatabase(catalog, packagedDatabasePath, replaceAirlineFleets: false);
            try
            {
                string dbPath = Melsavio.Services.DbRouteSource.ResolveDbPath();
                if (System.IO.File.Exists(dbPath))
                {
                    // Merging the same physical file again as if it were a newer
                    // data overlay would duplicate every union below; only a
                    // distinct file may replace airline membership.
                    bool sameFileAsPackagedDatabase =
                        !string.IsNullOrWhiteSpace(packagedDatabasePath) &&
                        string.Equals(System.IO.Path.GetFullPath(dbPath), System.IO.Path.GetFullPath(packagedDatabasePath), System.StringComparison.OrdinalIgnoreCase);
                    if (!sameFileAsPackagedDatabase)
                        AirlineFleets.MergeDatabase(catalog, dbPath, replaceAirlineFleets: true);
                }
            }
            catch
            {
            }
            AirlineFleets._catalog = catalog;
            return catalog;
        }
    }
    /// <summary>
    /// Looks next to the application binaries first, then in the current directory, and returns
    /// null when neither path has routes.db.
    /// </summary>
    private static string ResolvePackagedDatabasePath()
    {
        string appDatabasePath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "routes.db");
        if (System.IO.File.Exists(appDatabasePath))
        {
            return appDatabasePath;
        }
        string workingDatabasePath = System.IO.Path.Combine(System.Environment.CurrentDirectory, "routes.db");
        return System.IO.File.Exists(workingDatabasePath) ? workingDatabasePath : null;
    }
    /// <summary>
    /// Does nothing when LoadDatabase gives null. Identity and type entries are overwritten key by
    /// key, so later merges win. IATA sets are unioned, and they are cleared first only when
    /// replacing. An empty fleet is never copied, so it cannot hide an existing fleet.
    /// </summary>
    private static void MergeDatabase(AirlineFleets.Catalog destination, string dbPath, bool replaceAirlineFleets)
    {
        AirlineFleets.Catalog source = AirlineFleets.LoadDatabase(dbPath);
        if (source == null)
        {
            return;
        }
        if (replaceAirlineFleets)
        {
            destination.IataToIcao.Clear();
        }
        foreach ((string iata, System.Collections.Generic.HashSet<string> codes) in source.IataToIcao)
        {
            if (!destination.IataToIcao.TryGetValue(iata, out System.Collections.Generic.HashSet<string> destinationCodes))
            {
                destination.IataToIcao[iata] = destinationCodes = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            }
            destinationCodes.UnionWith(codes);
        }
        foreach ((string identity, string icao) in source.AircraftIdentityToIcao)
        {
            destination.AircraftIdentityToIcao[identity] = icao;
        }
        foreach ((string type, AirlineFleets.FleetAircraft aircraft) in source.AircraftTypes)
        {
            destination.AircraftTypes[type] = aircraft;
        }
        foreach ((string icao, System.Collections.Generic.IReadOnlyList<AirlineFleets.FleetAircraft> fleet) in source.ByIcao)
        {
            if (fleet.Count != 0 && (replaceAirlineFleets || !destination.ByIcao.ContainsKey(icao)))
            {
                destination.ByIcao[icao] = fleet;
            }
        }
    }
    /// <summary>
    /// Distance and duration each raise the category on their own. For example, 300 nm with a
    /// 90-minute duration gives 1 because of the duration.
    /// </summary>
    private static int DemandedCategory(int nm, int min)
    {
        if (nm >= 2000 || min >= 300)
        {
            return 2;
        }
        if (nm >= 450 || min >= 80)
        {
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// Tries the demanded category first, then the others. Regional demand moves upward in size;
    /// wide-body demand moves downward.
    /// </summary>
    private static int[] SearchOrder(int demanded) => demanded switch
    {
        1 => new int[3] { 1, 2, 0 },
        2 => new int[3] { 2, 1, 0 },
        _ => new int[3] { 0, 1, 2 },
    };
    /// <summary>
    /// Each candidate is weighted by its aircraft count, where null or values below 1 count as 1.
    /// The seed is reduced modulo the total as an unsigned value, so negative seeds still work. For
    /// example, with counts 5 and 2 and a seed of 6, the target is 6; subtracting 5 gives 1, then
    /// subtracting 2 gives -1, so the second candidate is chosen.
    /// </summary>
    private static AirlineFleets.FleetAircraft DeterministicWeightedPick(System.Collections.Generic.IReadOnlyList<AirlineFleets.FleetAircraft> candidates, int seed)
    {
        int total = System.Linq.Enumerable.Sum<AirlineFleets.FleetAircraft>(candidates, (AirlineFleets.FleetAircraft candidate) => System.Math.Max(1, candidate.AircraftCount.GetValueOrDefault(1)));
        int target = (int)((uint)seed % (uint)total);
        foreach (AirlineFleets.FleetAircraft candidate in candidates)
        {
            target -= System.Math.Max(1, candidate.AircraftCount.GetValueOrDefault(1));
            if (target < 0)
            {
                return candidate;
            }
        }
        // This is reached only if no candidate drives the target below zero, which the modulo
        // arithmetic above does not allow.
        return candidates[candidates.Count - 1];
    }
    /// <summary>
    /// Category 1, and any value other than 0 or 2, is shown as narrow-body.
    /// </summary>
    private static string CategoryLabel(int category) => category switch
    {
        0 => "Regional",
        2 => "Wide-body",
        _ => "Narrow-body",
    };
    /// <summary>
    /// Two-word manufacturer names are checked first, because taking the first word would give
    /// "De". Otherwise the first word is used; for example, "Airbus A320neo" gives "Airbus". An
    /// empty name gives an empty string.
    /// </summary>
    private static string ManufacturerFor(string displayName)
    {
        if (displayName.StartsWith("De Havilland", System.StringComparison.OrdinalIgnoreCase))
        {
            return "De Havilland";
        }
        if (displayName.StartsWith("Bombardier", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Bombardier";
        }
        return System.Linq.Enumerable.FirstOrDefault<string>(displayName.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) ?? string.Empty;
    }
    /// <summary>
    /// Keeps only letters and digits and upper-cases them. For example, "Boeing 737-800" becomes
    /// "BOEING737800".
    /// </summary>
    private static string Normalize(string value)
    {
        return new string(System.Linq.Enumerable.ToArray<char>(System.Linq.Enumerable.Select<char, char>(System.Linq.Enumerable.Where<char>(value, (System.Func<char, bool>)char.IsLetterOrDigit), (System.Func<char, char>)char.ToUpperInvariant)));
    }
    private static readonly object Gate = new object();
    /// <summary>
    /// Keys are already in Normalize form, and the values are ICAO type codes. This table is the
    /// last source ResolveIcaoType checks.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> AircraftIcaoAliases = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "B737700", "B737" },
        { "737700", "B737" },
        { "B737800", "B738" },
        { "737800", "B738" },
        { "BOEING737900", "B739" },
        { "BOEING737900ER", "B739" },
        { "B737900", "B739" },
        { "B737900ER", "B739" },
        { "737900", "B739" },
        { "737900ER", "B739" },
        { "BOEING767300", "B763" },
        { "BOEING777200ER", "B772" },
        { "A32NX", "A20N" },
        { "Q400", "DH8D" },
        { "DASH8Q400", "DH8D" },
        { "CESSNA172", "C172" },
        { "TBM930", "TBM9" },
        { "TBM900", "TBM9" },
        { "CONCORDE", "CONC" }
    };
    /// <summary>
    /// Keyed by ICAO type. PassengerFleet uses it to name aircraft for cargo airlines, and
    /// ResolveIcaoType searches it in reverse first.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> CargoDisplayNames = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "B77L", "Boeing 777 freighter" }
    };
    /// <summary>
    /// Category uses 0 for regional, 1 for narrow-body and 2 for wide-body, matching
    /// DemandedCategory and CategoryLabel. With-expressions make copies, so the cached catalog
    /// entries are not changed by renaming.
    /// </summary>
    private sealed record FleetAircraft(string IcaoType, string DisplayName, string Family, int Category, int UsableRangeNm, int? AircraftCount);
    private sealed class Catalog
    {
        /// <summary>
        /// Airline ICAO code to its fleet. Merges store only non-empty fleets here.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<AirlineFleets.FleetAircraft>> ByIcao { get; } = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<AirlineFleets.FleetAircraft>>(System.StringComparer.OrdinalIgnoreCase);

        public System.Collections.Generic.Dictionary<string, AirlineFleets.FleetAircraft> AircraftTypes { get; } = new System.Collections.Generic.Dictionary<string, AirlineFleets.FleetAircraft>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// IATA code to the set of ICAO codes that share it. More than one code makes the IATA code
        /// ambiguous, and lookups then refuse it.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> IataToIcao { get; } = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Normalized aircraft name to ICAO type code. It is looked up with Normalize output.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> AircraftIdentityToIcao { get; } = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }
}
