/*
 * Holds one airline's catalog record and derives from it everything the program shows or decides
 * about that airline: its stable key, alliance, country name, display text and the odds that a
 * pilot is accepted. Identity comes from the Id, IcaoCode and CareerId fields. StableKey combines
 * them and feeds the employer, operator and operation-type lookups in
 * AirlineDivisionCatalog.Current, RouteDataLoader.Instance and AirlineOperationClassifier.
 * GetAllAirlines builds the hard-coded list, lets the division catalog expand it, then appends the
 * historic archive entries. The only shared state is two static dictionaries: a fixed alliance
 * table and a country-name cache that grows as codes are looked up.
 */
using System.Collections.Generic;
using Melsavio.Services;

namespace Melsavio.Models
{
    /// <summary>
    /// Every instance returned by the static list builders is created fresh on each call, so the
    /// per-viewer flags set on one list's objects do not appear in another call's result. Most
    /// derived properties are recomputed on every read instead of being stored.
    /// </summary>
    public class Airline
    {
        /// <summary>
        /// The airline's own short code, such as "SQ", or an "HIST_" name for archive entries. It
        /// is the key for the alliance table, and StableKey and LogoCode fall back to it when
        /// IcaoCode is blank.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Three-letter code, such as "SIA". StableKey prefers it over Id unless CareerId is set.
        /// MatchesOperator only compares against it, so an airline with a blank IcaoCode can match
        /// an operator only through MatchesId.
        /// </summary>
        public string IcaoCode { get; set; } = string.Empty;
        /// <summary>
        /// A non-blank value marks the instance as a division and becomes its StableKey, taking
        /// precedence over both codes. None of the base catalog entries here set it.
        /// </summary>
        public string CareerId { get; set; } = string.Empty;
        /// <summary>
        /// Null, empty and whitespace-only values all count as "not a division".
        /// </summary>
        public bool IsDivision => !string.IsNullOrWhiteSpace(CareerId);
        /// <summary>
        /// Asked of the division catalog on every read through the current StableKey, so it changes
        /// if CareerId, IcaoCode or Id is edited. It is never stored.
        /// </summary>
        public string EmployerId => AirlineDivisionCatalog.Current.EmployerFor(StableKey);
        /// <summary>
        /// Only a data-annotations validator reads this attribute. Because the attribute rejects
        /// empty strings by default, the string.Empty default fails validation until a real name is
        /// set.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Same rule as Name. An empty or unknown code still works at runtime, because
        /// GetCountryName returns empty or echoes the code instead of failing.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public string CountryCode { get; set; } = string.Empty;
        /// <summary>
        /// Cast to int and treated as a star count by StarDisplay, IsAboveNormalApplicationBand and
        /// GetAcceptanceProbability. An unset value falls into the default arm of the rating
        /// switch, which gives 0.50.
        /// </summary>
        public AirlineStarRating StarRating { get; set; }
        public string LogoUrl { get; set; }
        /// <summary>
        /// Display-only emoji text. It is not derived from CountryCode, and some entries hold
        /// several flags while CountryCode names a single country.
        /// </summary>
        public string CountryFlag { get; set; } = string.Empty;
        /// <summary>
        /// Besides being shown, the description is one of the inputs to the operation-type
        /// classifier, so editing it can change OperationType.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// When non-blank, this replaces the looked-up name entirely and the country-name cache is
        /// not consulted.
        /// </summary>
        public string CountryNameOverride { get; set; }
        /// <summary>
        /// Classified on every read from StableKey, Name and Description.
        /// </summary>
        public AirlineOperationType OperationType => AirlineOperationClassifier.Classify(StableKey, Name, Description);
        /// <summary>
        /// Any classification other than Cargo is shown as "Passenger", including values the
        /// classifier may add later.
        /// </summary>
        public string OperationTypeDisplay => OperationType == AirlineOperationType.Cargo ? "Cargo" : "Passenger";
        /// <summary>
        /// A non-blank value is the single marker for a historic archive airline.
        /// IsHistoricArchive, the tooltips, the three display overrides and the application rules
        /// all depend on it.
        /// </summary>
        public string ArchiveRoutePackId { get; set; }
        /// <summary>
        /// Used in the archive tooltip. The fallback to Name applies only when this is null, not
        /// when it is empty.
        /// </summary>
        public string ArchiveProductName { get; set; }
        public bool IsHistoricArchive => !string.IsNullOrWhiteSpace(ArchiveRoutePackId);
        /// <summary>
        /// Four-letter airport codes; the first listed is not treated specially anywhere here.
        /// </summary>
        public List<string> HubAirports { get; set; } = new List<string>();
        /// <summary>
        /// Non-empty only for archive airlines. For the Pan Am entry it reads "Pan Am Archive:
        /// unlock this historic airline in the Store, then fly its routes from the Dashboard."
        /// </summary>
        public string HistoricArchiveTooltip
        {
            get
            {
                // Returns string.Empty rather than null, so the IsNullOrWhiteSpace checks below
                // treat a non-archive airline as having no archive tooltip.
                if (!IsHistoricArchive) return string.Empty;
                // Because ?? only replaces null, an empty ArchiveProductName yields text that
                // starts with ": " instead of falling back to Name.
                return $"{ArchiveProductName ?? Name}: unlock this historic airline in the Store, then fly its routes from the Dashboard.";
            }
        }

        /// <summary>
        /// Set from outside for the current viewer. It lets a regular airline, not only an archive
        /// one, advertise historic route content.
        /// </summary>
        public bool HasHistoricRouteContentForViewer { get; set; }
        public string HistoricContentProductNameForViewer { get; set; } = string.Empty;

        /// <summary>
        /// Picks the first applicable text in a fixed order: the archive tooltip, then the
        /// route-pack text when the viewer flag is set, otherwise empty. An archive airline
        /// therefore never shows the route-pack wording.
        /// </summary>
        public string HistoricContentTooltipForViewer
        {
            get
            {
                // Reads HistoricArchiveTooltip twice, which is harmless because that getter has no
                // side effects.
                if (!string.IsNullOrWhiteSpace(HistoricArchiveTooltip))
                    return HistoricArchiveTooltip;
                // With the flag set and a blank product name, the text begins with the generic
                // label "Historic routes". Otherwise it begins with the viewer product name.
                if (HasHistoricRouteContentForViewer)
                    return $"{(string.IsNullOrWhiteSpace(HistoricContentProductNameForViewer) ? "Historic routes" : HistoricContentProductNameForViewer)}: unlock this route pack in the Store, then fly the archive routes.";
                // Empty rather than null, matching HistoricArchiveTooltip, so RowTooltipForViewer
                // can make the single conversion to null.
                return string.Empty;
            }
        }

        /// <summary>
        /// Same text as HistoricContentTooltipForViewer, except that "no tooltip" is returned as
        /// null instead of an empty string.
        /// </summary>
        public string RowTooltipForViewer
        {
            get
            {
                // Whitespace-only text counts as absent here as well, so it also becomes null.
                if (!string.IsNullOrWhiteSpace(HistoricContentTooltipForViewer))
                    return HistoricContentTooltipForViewer;
                return null;
            }
        }

        /// <summary>
        /// The longer label depends only on IcaoCode, compared case-insensitively against "BAW" and
        /// "AFR". It ignores CareerId, so a division whose IcaoCode is one of these also gets it,
        /// and every other airline gets "Unlock routes".
        /// </summary>
        public string HistoricStoreCtaLabelForViewer =>
            string.Equals(IcaoCode, "BAW", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(IcaoCode, "AFR", System.StringComparison.OrdinalIgnoreCase)
                ? "Unlock Concorde routes"
                : "Unlock routes";
        /// <summary>
        /// DestinationAirports, FleetComposition and Routes all start as empty lists and are not
        /// filled by either catalog builder in this class.
        /// </summary>
        public List<string> DestinationAirports { get; set; } = new List<string>();
        public List<AircraftType> FleetComposition { get; set; } = new List<AircraftType>();
        public List<Route> Routes { get; set; } = new List<Route>();
        /// <summary>
        /// Not set by the catalog builders, so it keeps its default of 0 unless a caller assigns
        /// it.
        /// </summary>
        public int TotalAircraftCount { get; set; }
        /// <summary>
        /// In GetAllAirlines each star tier carries one rate: five stars 130, four 85, three 55,
        /// two 35, one 25. Archive entries use 0.
        /// </summary>
        public decimal BaseHourlyRate { get; set; } // Base pay per hour (not used for per-flight)
        /// <summary>
        /// Clamps the star count to 0 through 5 before repeating the star character. An integer
        /// value of 7 shows five stars, and a negative value shows an empty string.
        /// </summary>
        public string StarDisplay => new string('⭐', System.Math.Min(5, System.Math.Max(0, (int)StarRating)));
        /// <summary>
        /// Always priced at PilotLevel.Chief, whatever rank the viewer holds, so it shows the top
        /// per-flight figure for this rating.
        /// </summary>
        public string PerFlightPayDisplay => Economy.PerFlightSalaryDisplay(StarRating, PilotLevel.Chief);
        /// <summary>
        /// Unlike StableKey, this ignores CareerId. A division therefore shows the logo of its
        /// IcaoCode, or of its Id when that code is blank.
        /// </summary>
        public string LogoCode => string.IsNullOrWhiteSpace(IcaoCode) ? Id : IcaoCode;
        /// <summary>
        /// Precedence is CareerId, then IcaoCode, then Id. Singapore Airlines yields "SIA", while a
        /// division with CareerId set yields that CareerId. Every employer, operator and
        /// classification lookup keys off this value, so changing any of the three fields changes
        /// the lookups.
        /// </summary>
        public string StableKey => IsDivision ? CareerId : (string.IsNullOrWhiteSpace(IcaoCode) ? Id : IcaoCode);
        /// <summary>
        /// Case-insensitive match against either StableKey or Id. For Singapore Airlines, "sq",
        /// "SQ" and "sia" all match, and a null, empty or whitespace id never does.
        /// </summary>
        public bool MatchesId(string id) => !string.IsNullOrWhiteSpace(id)
            && (string.Equals(id, StableKey, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(id, Id, System.StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Widens MatchesId in two steps. First it asks the division catalog whether the raw id
        /// shares this airline's employer. Then, for a non-blank id, it resolves the id to an ICAO
        /// code through the route loader and asks the same question. The clauses short-circuit in
        /// order, so the route loader is only called when the cheaper checks fail.
        /// </summary>
        public bool MatchesEmployer(string id) => MatchesId(id)
            || AirlineDivisionCatalog.Current.SameEmployer(StableKey, id)
            || (!string.IsNullOrWhiteSpace(id)
                && AirlineDivisionCatalog.Current.SameEmployer(StableKey, RouteDataLoader.Instance.ResolveAirlineIcao(id)));
        /// <summary>
        /// After MatchesId, it needs both a non-blank id and a non-blank IcaoCode. It then compares
        /// IcaoCode case-insensitively with the catalog's operator for the id, and then with the
        /// route loader's ICAO resolution of the id.
        /// </summary>
        public bool MatchesOperator(string id) => MatchesId(id)
            || (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(IcaoCode)
                && (string.Equals(IcaoCode, AirlineDivisionCatalog.Current.OperatorFor(id), System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(IcaoCode, RouteDataLoader.Instance.ResolveAirlineIcao(id), System.StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Precedence is the non-blank override first, then the cached or looked-up English name
        /// for CountryCode.
        /// </summary>
        public string CountryName => string.IsNullOrWhiteSpace(CountryNameOverride)
            ? GetCountryName(CountryCode)
            : CountryNameOverride;

        /// <summary>
        /// Looked up by Id, not by IcaoCode or StableKey, in a case-insensitive table. Archive ids
        /// ("HIST_...") and any code missing from the table, such as "EK", give
        /// AirlineAlliance.None.
        /// </summary>
        public AirlineAlliance Alliance =>
            _alliances.TryGetValue(Id, out var a) ? a : AirlineAlliance.None;

        /// <summary>
        /// True exactly when the Id was found in the alliance table, because the table holds no
        /// None values.
        /// </summary>
        public bool HasAlliance => Alliance != AirlineAlliance.None;

        /// <summary>
        /// Any alliance value other than the three named ones maps to an empty name.
        /// </summary>
        public string AllianceName => Alliance switch
        {
            AirlineAlliance.StarAlliance => "Star Alliance",
            AirlineAlliance.Oneworld => "Oneworld",
            AirlineAlliance.SkyTeam => "SkyTeam",
            _ => string.Empty
        };

        public bool IsStarAlliance => Alliance == AirlineAlliance.StarAlliance;
        public bool IsSkyTeam => Alliance == AirlineAlliance.SkyTeam;
        public bool IsOneworld => Alliance == AirlineAlliance.Oneworld;
        /// <summary>
        /// True for each of the three alliances the table can return. ShowAllianceText below is
        /// therefore only true for some other non-None alliance value, and it stays false for every
        /// result of the table lookup.
        /// </summary>
        public bool HasAllianceLogo => IsStarAlliance || IsSkyTeam || IsOneworld;
        public bool ShowAllianceText => HasAlliance && !HasAllianceLogo;
        public string StarAllianceLogoPath => "avares://Melsavio/Assets/alliances/star-alliance.png";

        /// <summary>
        /// Keys are the two-character Id values. Because the comparer ignores case, "lh" and "LH"
        /// find the same entry. Airlines absent from the table, including every regional and
        /// low-cost carrier here, have no alliance.
        /// </summary>
        private static readonly Dictionary<string, AirlineAlliance> _alliances =
            new Dictionary<string, AirlineAlliance>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["SQ"] = AirlineAlliance.StarAlliance,
                ["NH"] = AirlineAlliance.StarAlliance,
                ["LH"] = AirlineAlliance.StarAlliance,
                ["LX"] = AirlineAlliance.StarAlliance,
                ["TK"] = AirlineAlliance.StarAlliance,
                ["TG"] = AirlineAlliance.StarAlliance,
                ["BR"] = AirlineAlliance.StarAlliance,
                ["OZ"] = AirlineAlliance.StarAlliance,
                ["AC"] = AirlineAlliance.StarAlliance,
                ["UA"] = AirlineAlliance.StarAlliance,
                ["AV"] = AirlineAlliance.StarAlliance,
                ["SA"] = AirlineAlliance.StarAlliance,
                ["QR"] = AirlineAlliance.Oneworld,
                ["BA"] = AirlineAlliance.Oneworld,
                ["CX"] = AirlineAlliance.Oneworld,
                ["JL"] = AirlineAlliance.Oneworld,
                ["AY"] = AirlineAlliance.Oneworld,
                ["IB"] = AirlineAlliance.Oneworld,
                ["QF"] = AirlineAlliance.Oneworld,
                ["MH"] = AirlineAlliance.Oneworld,
                ["AA"] = AirlineAlliance.Oneworld,
                ["AS"] = AirlineAlliance.Oneworld,
                ["DL"] = AirlineAlliance.SkyTeam,
                ["AF"] = AirlineAlliance.SkyTeam,
                ["KL"] = AirlineAlliance.SkyTeam,
                ["KE"] = AirlineAlliance.SkyTeam,
                ["GA"] = AirlineAlliance.SkyTeam,
                ["VN"] = AirlineAlliance.SkyTeam,
                ["AM"] = AirlineAlliance.SkyTeam,
                ["CI"] = AirlineAlliance.SkyTeam,
                ["SV"] = AirlineAlliance.SkyTeam,
                ["SK"] = AirlineAlliance.SkyTeam,
            };

        /// <summary>
        /// Shared by all instances for the life of the process. It uses the default case-sensitive
        /// comparer, so "us" and "US" are looked up and cached separately, and it holds one entry
        /// per distinct code seen, including codes that failed.
        /// </summary>
        private static readonly Dictionary<string, string> _countryNameCache = new Dictionary<string, string>();

        /// <summary>
        /// Resolves a country code in the order cache, fixed overrides, RegionInfo. The first
        /// answer found is written to the cache, so each code is resolved at most once per distinct
        /// spelling. Blank input returns empty without touching the cache.
        /// </summary>
        private static string GetCountryName(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode)) return string.Empty;
            // A cache hit skips both the overrides and the RegionInfo constructor, which throws on
            // unknown codes.
            if (_countryNameCache.TryGetValue(countryCode, out var cached)) return cached;

            // Built again on every cache miss. These codes either have no stable RegionInfo entry
            // or would otherwise get a longer official name, so they are checked before RegionInfo
            // and always win.
            var overrides = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["TW"] = "Taiwan",
                ["HK"] = "Hong Kong",
                ["XK"] = "Kosovo",
                ["AN"] = "Netherlands Antilles",
                ["KP"] = "North Korea",
                ["KR"] = "South Korea",
            };
            // The override name is cached under the caller's original spelling, which the
            // case-sensitive cache keys separately from other spellings.
            if (overrides.TryGetValue(countryCode, out var overrideName))
            {
                _countryNameCache[countryCode] = overrideName;
                return overrideName;
            }

            try
            {
                // RegionInfo takes a two-letter region name and throws ArgumentException for names
                // it does not recognise. For "GB" the English name is "United Kingdom", and for
                // "US" it is "United States".
                var englishName = new System.Globalization.RegionInfo(countryCode).EnglishName;
                _countryNameCache[countryCode] = englishName;
                return englishName;
            }
            catch
            {
                // A failed lookup is cached as the code itself, so an unrecognised code is shown
                // raw and the exception is not raised again for that spelling.
                _countryNameCache[countryCode] = countryCode;
                return countryCode;
            }
        }

        /// <summary>
        /// These six flags are plain settable state that the caller fills in for the current
        /// viewer. Nothing in this class derives them or resets them.
        /// </summary>
        public bool LockedForViewer { get; set; }
        public bool ApplyAvailableForViewer { get; set; }
        public bool ContractGigAvailableForViewer { get; set; }
        public bool ShowLockedLabelForViewer { get; set; }
        public bool HistoricArchiveStoreCtaForViewer { get; set; }
        public bool HistoricArchiveOwnedForViewer { get; set; }
        /// <summary>
        /// Rating, access and hub summary each swap to fixed archive wording whenever
        /// ArchiveRoutePackId is set, and otherwise show the star string, the Chief-level pay text
        /// and "Multiple hubs".
        /// </summary>
        public string RatingDisplay => IsHistoricArchive ? "Historic" : StarDisplay;
        public string AccessDisplay => IsHistoricArchive ? "Historic airline" : PerFlightPayDisplay;
        public string HubSummaryDisplay => IsHistoricArchive ? "Archive unlock" : "Multiple hubs";

        /// <summary>
        /// Defaults to 1.0, a neutral multiplier. GetAcceptanceProbability below does not apply it.
        /// </summary>
        public double AcceptanceProbabilityMultiplier { get; set; } = 1.0;

        /// <summary>
        /// The highest star tier a pilot of each level can apply to without penalty, from 1 for
        /// JuniorFirstOfficer up to 5 for Chief. Any other level value gets 1, the most restrictive
        /// band.
        /// </summary>
        public static int MaxStarTierFor(PilotLevel pilotLevel)
        {
            return pilotLevel switch
            {
                PilotLevel.JuniorFirstOfficer => 1,
                PilotLevel.FirstOfficer => 2,
                PilotLevel.SeniorFirstOfficer => 3,
                PilotLevel.Captain => 4,
                PilotLevel.Chief => 5,
                _ => 1
            };
        }

        /// <summary>
        /// Compares the rating's integer value with the level's band. A Captain (band 4) looking at
        /// a rating whose integer value is 5 is above band. Archive airlines are never reported as
        /// above band.
        /// </summary>
        public bool IsAboveNormalApplicationBand(PilotLevel pilotLevel)
        {
            return !IsHistoricArchive && (int)StarRating > MaxStarTierFor(pilotLevel);
        }

        /// <summary>
        /// The pilot level is ignored: every non-archive airline accepts applications, and only
        /// archive airlines refuse them.
        /// </summary>
        public bool CanPilotApply(PilotLevel pilotLevel) => !IsHistoricArchive;

        /// <summary>
        /// Starts from the unpenalised chance and divides it by ten for each star tier above the
        /// pilot's band. At or below the band the chance is returned unchanged, never raised.
        /// </summary>
        public double GetAcceptanceProbability(PilotLevel pilotLevel)
        {
            var baseChance = GetAcceptanceProbabilityWithoutRankPenalty(pilotLevel);
            // For FiveStar with an integer value of 5 and a FirstOfficer (band 2), the base is
            // 0.25 + 0.20 = 0.45, the gap is 3, and the result is 0.45 × 0.001 = 0.00045.
            var tierGap = (int)StarRating - MaxStarTierFor(pilotLevel);
            if (tierGap > 0)
                baseChance *= System.Math.Pow(0.1, tierGap);
            return baseChance;
        }

        /// <summary>
        /// Adds a rank bonus to a rating-based chance and caps the sum at 1.0. It is internal so
        /// other code can get the odds without the tier penalty that GetAcceptanceProbability
        /// applies.
        /// </summary>
        internal double GetAcceptanceProbabilityWithoutRankPenalty(PilotLevel pilotLevel)
        {
            // Higher ratings start lower: 1.00 for one star down to 0.25 for five. A rating
            // outside the five named values gets the middle value 0.50.
            double starRatingChance = StarRating switch
            {
                AirlineStarRating.OneStar   => 1.00,
                AirlineStarRating.TwoStar   => 0.85,
                AirlineStarRating.ThreeStar => 0.70,
                AirlineStarRating.FourStar  => 0.50,
                AirlineStarRating.FiveStar  => 0.25,
                _               => 0.50
            };

            // Senior ranks add more: 0.15 for JuniorFirstOfficer up to 0.40 for Chief. A level
            // outside these five adds nothing.
            double pilotRankBonus = pilotLevel switch
            {
                PilotLevel.JuniorFirstOfficer => 0.15,
                PilotLevel.FirstOfficer       => 0.20,
                PilotLevel.SeniorFirstOfficer => 0.25,
                PilotLevel.Captain            => 0.35,
                PilotLevel.Chief              => 0.40,
                _                          => 0.00
            };

            // The cap matters for low ratings: OneStar with a JuniorFirstOfficer gives 1.15, which
            // becomes 1.0, and ThreeStar with a Captain gives 1.05, which becomes 1.0. FourStar
            // with a Chief stays at 0.90.
            return System.Math.Min(1.0, starRatingChance + pilotRankBonus);
        }

        /// <summary>Historic archive airlines.</summary>
        public static List<Airline> GetHistoricArchiveAirlines()
        {
            // Builds three new archive instances on every call. Each has an IcaoCode, so StableKey
            // resolves to that code (for example "PAA"), and each has a zero hourly rate because
            // archive entries show "Historic airline" instead of pay.
            return new List<Airline>
            {
                new Airline
                {
                    // The "HIST_" prefix keeps these ids out of the alliance table and apart from
                    // the two-character ids of live airlines, so MatchesId on a live code cannot
                    // hit an archive entry by Id.
                    Id = "HIST_PAN_AM",
                    IcaoCode = "PAA",
                    Name = "Pan Am",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 0m,
                    Description = "Classic Pan Am international flying and Clipper-era routes.",
                    HubAirports = new List<string> { "KJFK", "KMIA", "KLAX" },
                    ArchiveRoutePackId = "archive_pan_am_clipper",
                    ArchiveProductName = "Pan Am Archive",
                },
                new Airline
                {
                    Id = "HIST_TWA",
                    IcaoCode = "TWA",
                    Name = "TWA",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 0m,
                    Description = "Trans World jet-era routes across the Atlantic and the US network.",
                    HubAirports = new List<string> { "KJFK", "KSTL", "KLAX" },
                    ArchiveRoutePackId = "archive_twa_jet_age",
                    ArchiveProductName = "TWA Archive",
                },
                new Airline
                {
                    Id = "HIST_US_AIRWAYS",
                    IcaoCode = "USA",
                    Name = "US Airways",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 0m,
                    Description = "US Airways heritage routes from Pittsburgh, Philadelphia, Charlotte, and Phoenix.",
                    HubAirports = new List<string> { "KPIT", "KPHL", "KCLT", "KPHX" },
                    ArchiveRoutePackId = "archive_us_airways",
                    ArchiveProductName = "US Airways Archive",
                },
            };
        }

        /// <summary>True when the current airline is a historic archive airline or the given id names one.</summary>
        public static bool IsHistoricArchiveEmployer(Airline current, string airlineId)
        {
            // The null-conditional makes a null current fall through to the id check. An archive
            // current returns true even when airlineId is blank.
            if (current?.IsHistoricArchive == true)
                return true;
            // A blank id cannot name an archive airline, so the list is not built.
            if (string.IsNullOrWhiteSpace(airlineId))
                return false;
            // Builds a fresh archive list on every call and scans it in order, stopping at the
            // first match.
            foreach (var archive in GetHistoricArchiveAirlines())
            {
                // Through MatchesId, "HIST_TWA", "TWA" and "twa" all identify the TWA archive
                // entry.
                if (archive.MatchesId(airlineId))
                    return true;
            }
            return false;
        }

        // Airline List
        public static List<Airline> GetAllAirlines()
        {
            // The order of the entries here is the order callers receive before division
            // expansion. The flag-and-star comment above each entry mirrors its CountryFlag and
            // StarRating fields, and every entry leaves CareerId and ArchiveRoutePackId unset, so
            // none is a division or an archive.
            var airlines = new List<Airline>
            {
                // 🇸🇬 SINGAPORE AIRLINES (5 Stars)
                new Airline
                {
                    // Id is the two-character code that also keys the alliance table, while
                    // IcaoCode is what StableKey and LogoCode use. For this entry that means
                    // alliance lookups use "SQ" and employer lookups use "SIA".
                    Id = "SQ",
                    IcaoCode = "SIA",
                    Name = "Singapore Airlines",
                    CountryCode = "SG",
                    CountryFlag = "🇸🇬",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "The world's most awarded airline",
                    HubAirports = new List<string> { "WSSS" }
                },

                // 🇶🇦 QATAR AIRWAYS (5 Stars)
                new Airline
                {
                    Id = "QR",
                    IcaoCode = "QTR",
                    Name = "Qatar Airways",
                    CountryCode = "QA",
                    CountryFlag = "🇶🇦",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "World's Best Airline",
                    HubAirports = new List<string> { "OTHH" }
                },

                // 🇦🇪 EMIRATES (5 Stars)
                new Airline
                {
                    Id = "EK",
                    IcaoCode = "UAE",
                    Name = "Emirates",
                    CountryCode = "AE",
                    CountryFlag = "🇦🇪",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Fly Better",
                    HubAirports = new List<string> { "OMDB" }
                },

                // 🇯🇵 ANA (5 Stars)
                new Airline
                {
                    Id = "NH",
                    IcaoCode = "ANA",
                    Name = "ANA (All Nippon Airways)",
                    CountryCode = "JP",
                    CountryFlag = "🇯🇵",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Inspiration of Japan",
                    HubAirports = new List<string> { "RJTT", "RJOO" }
                },

                // 🇯🇵 JAL (5 Stars)
                new Airline
                {
                    Id = "JL",
                    IcaoCode = "JAL",
                    Name = "Japan Airlines (JAL)",
                    CountryCode = "JP",
                    CountryFlag = "🇯🇵",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "A New JAL",
                    HubAirports = new List<string> { "RJTT", "RJOO" }
                },

                // 🇭🇰 CATHAY PACIFIC (5 Stars)
                new Airline
                {
                    Id = "CX",
                    IcaoCode = "CPA",
                    Name = "Cathay Pacific",
                    CountryCode = "HK",
                    CountryFlag = "🇭🇰",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Life well travelled",
                    HubAirports = new List<string> { "VHHH" }
                },

                // 🇹🇼 EVA AIR (5 Stars)
                new Airline
                {
                    Id = "BR",
                    IcaoCode = "EVA",
                    Name = "EVA Air",
                    CountryCode = "TW",
                    CountryFlag = "🇹🇼",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Sharing the world, Flying together",
                    HubAirports = new List<string> { "RCTP" }
                },

                // 🇨🇳 HAINAN AIRLINES (5 Stars)
                new Airline
                {
                    Id = "HU",
                    IcaoCode = "CHH",
                    Name = "Hainan Airlines",
                    CountryCode = "CN",
                    CountryFlag = "🇨🇳",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "China's 5-star carrier",
                    HubAirports = new List<string> { "ZBAA", "ZJHK" }
                },

                // 🇨🇭 SWISS INTERNATIONAL (5 Stars)
                new Airline
                {
                    Id = "LX",
                    IcaoCode = "SWR",
                    Name = "Swiss International Air Lines",
                    CountryCode = "CH",
                    CountryFlag = "🇨🇭",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "My Switzerland",
                    HubAirports = new List<string> { "LSZH" }
                },

                // 🇩🇪 LUFTHANSA (5 Stars)
                new Airline
                {
                    Id = "LH",
                    IcaoCode = "DLH",
                    Name = "Lufthansa",
                    CountryCode = "DE",
                    CountryFlag = "🇩🇪",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Nonstop you",
                    HubAirports = new List<string> { "EDDF", "EDDM" }
                },

                // 🇦🇪 ETIHAD AIRWAYS (5 Stars)
                new Airline
                {
                    Id = "EY",
                    IcaoCode = "ETD",
                    Name = "Etihad Airways",
                    CountryCode = "AE",
                    CountryFlag = "🇦🇪",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Choose well",
                    HubAirports = new List<string> { "OMAA" }
                },

                // 🇰🇷 KOREAN AIR (5 Stars)
                new Airline
                {
                    Id = "KE",
                    IcaoCode = "KAL",
                    Name = "Korean Air",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Excellence in Flight",
                    HubAirports = new List<string> { "RKSI" }
                },

                // 🇰🇷 ASIANA AIRLINES (5 Stars)
                new Airline
                {
                    Id = "OZ",
                    IcaoCode = "AAR",
                    Name = "Asiana Airlines",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Travel your world",
                    HubAirports = new List<string> { "RKSI" }
                },

                // 🇬🇧 BRITISH AIRWAYS (5 Stars)
                new Airline
                {
                    Id = "BA",
                    IcaoCode = "BAW",
                    Name = "British Airways",
                    CountryCode = "GB",
                    CountryFlag = "🇬🇧",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "To fly. To serve.",
                    HubAirports = new List<string> { "EGLL" }
                },

                // 🇫🇷 AIR FRANCE (5 Stars)
                new Airline
                {
                    Id = "AF",
                    IcaoCode = "AFR",
                    Name = "Air France",
                    CountryCode = "FR",
                    CountryFlag = "🇫🇷",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "France is in the air",
                    HubAirports = new List<string> { "LFPG" }
                },

                // 🇳🇱 KLM ROYAL DUTCH AIRLINES (5 Stars)
                new Airline
                {
                    Id = "KL",
                    IcaoCode = "KLM",
                    Name = "KLM Royal Dutch Airlines",
                    CountryCode = "NL",
                    CountryFlag = "🇳🇱",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Fly responsibly",
                    HubAirports = new List<string> { "EHAM" }
                },

                // 🇹🇷 TURKISH AIRLINES (5 Stars)
                new Airline
                {
                    Id = "TK",
                    IcaoCode = "THY",
                    Name = "Turkish Airlines",
                    CountryCode = "TR",
                    CountryFlag = "🇹🇷",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Widen your world",
                    HubAirports = new List<string> { "LTFM" }
                },

                // 🇬🇧 VIRGIN ATLANTIC (5 Stars)
                new Airline
                {
                    Id = "VS",
                    IcaoCode = "VIR",
                    Name = "Virgin Atlantic",
                    CountryCode = "GB",
                    CountryFlag = "🇬🇧",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "See the world differently",
                    HubAirports = new List<string> { "EGLL" }
                },

                // 🇫🇮 FINNAIR (4 Stars - Premium)
                new Airline
                {
                    Id = "AY",
                    IcaoCode = "FIN",
                    Name = "Finnair",
                    CountryCode = "FI",
                    CountryFlag = "🇫🇮",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Designed for you",
                    HubAirports = new List<string> { "EFHK" }
                },

                // 🇹🇭 THAI AIRWAYS (5 Stars)
                new Airline
                {
                    Id = "TG",
                    IcaoCode = "THA",
                    Name = "Thai Airways",
                    CountryCode = "TH",
                    CountryFlag = "🇹🇭",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Smooth as silk",
                    HubAirports = new List<string> { "VTBS" }
                },

                // 🇹🇼 CHINA AIRLINES (5 Stars)
                new Airline
                {
                    Id = "CI",
                    IcaoCode = "CAL",
                    Name = "China Airlines",
                    CountryCode = "TW",
                    CountryFlag = "🇹🇼",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "The wings of Taiwan",
                    HubAirports = new List<string> { "RCTP" }
                },

                // 🇦🇺 QANTAS (5 Stars)
                new Airline
                {
                    Id = "QF",
                    IcaoCode = "QFA",
                    Name = "Qantas",
                    CountryCode = "AU",
                    CountryFlag = "🇦🇺",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Spirit of Australia",
                    HubAirports = new List<string> { "YSSY", "YMML" }
                },

                // 🇪🇸 IBERIA (5 Stars)
                new Airline
                {
                    Id = "IB",
                    IcaoCode = "IBE",
                    Name = "Iberia",
                    CountryCode = "ES",
                    CountryFlag = "🇪🇸",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Spain is in you",
                    HubAirports = new List<string> { "LEMD" }
                },

                // 🇻🇳 VIETNAM AIRLINES (5 Stars)
                new Airline
                {
                    Id = "VN",
                    IcaoCode = "HVN",
                    Name = "Vietnam Airlines",
                    CountryCode = "VN",
                    CountryFlag = "🇻🇳",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Golden Lotus",
                    HubAirports = new List<string> { "VVNB", "VVTS" }
                },

                // 🇩🇰 SAS (4 Stars - Merged)
                new Airline
                {
                    Id = "SK",
                    IcaoCode = "SAS",
                    Name = "SAS (Scandinavian Airlines)",
                    CountryCode = "SE",
                    CountryFlag = "🇩🇰🇳🇴🇸🇪",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "We're here for you",
                    HubAirports = new List<string> { "EKCH", "ENGM", "ESSA" }
                },

                // 🇨🇦 AIR CANADA (5 Stars)
                new Airline
                {
                    Id = "AC",
                    IcaoCode = "ACA",
                    Name = "Air Canada",
                    CountryCode = "CA",
                    CountryFlag = "🇨🇦",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Fly the flag",
                    HubAirports = new List<string> { "CYYZ", "CYVR", "CYUL" }
                },

                // 🇸🇦 SAUDIA (5 Stars)
                new Airline
                {
                    Id = "SV",
                    IcaoCode = "SVA",
                    Name = "Saudi Arabian Airlines (Saudia)",
                    CountryCode = "SA",
                    CountryFlag = "🇸🇦",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Beyond expectations",
                    HubAirports = new List<string> { "OERK", "OEDF" }
                },

                // 🇧🇭 GULF AIR (4 Stars - Bahrain)
                new Airline
                {
                    Id = "GF",
                    IcaoCode = "GFA",
                    Name = "Gulf Air",
                    CountryCode = "BH",
                    CountryFlag = "🇧🇭",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Fly Good Feel Good",
                    HubAirports = new List<string> { "OBBI" }
                },

                // 🇺🇸 DELTA AIR LINES (5 Stars)
                new Airline
                {
                    Id = "DL",
                    IcaoCode = "DAL",
                    Name = "Delta Air Lines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Keep climbing",
                    HubAirports = new List<string>
                    {
                        "KATL", "KDTW", "KLAX", "KMSP", "KJFK", "KSLC"
                    }
                },

                // 🇺🇸 UNITED AIRLINES (5 Stars)
                new Airline
                {
                    Id = "UA",
                    IcaoCode = "UAL",
                    Name = "United Airlines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Fly the friendly skies",
                    HubAirports = new List<string>
                    {
                        "KORD", "KDEN", "KIAH", "KLAX", "KEWR", "KSFO", "KIAD"
                    }
                },

                // 🇺🇸 AMERICAN AIRLINES (5 Stars)
                new Airline
                {
                    Id = "AA",
                    IcaoCode = "AAL",
                    Name = "American Airlines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Going for great",
                    HubAirports = new List<string>
                    {
                        "KDFW", "KORD", "KLAX", "KMIA", "KJFK", "KPHL", "KPHX", "KCLT"
                    }
                },

                // 🇲🇾 MALAYSIA AIRLINES (5 Stars)
                new Airline
                {
                    Id = "MH",
                    IcaoCode = "MAS",
                    Name = "Malaysia Airlines",
                    CountryCode = "MY",
                    CountryFlag = "🇲🇾",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Going beyond expectations",
                    HubAirports = new List<string> { "WMKK" }
                },

                // 🇮🇩 GARUDA INDONESIA (5 Stars)
                new Airline
                {
                    Id = "GA",
                    IcaoCode = "GIA",
                    Name = "Garuda Indonesia",
                    CountryCode = "ID",
                    CountryFlag = "🇮🇩",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "The airline of Indonesia",
                    HubAirports = new List<string> { "WIII" }
                },

                // 🇺🇸 JETBLUE (4 Stars - Premium Low-Cost)
                new Airline
                {
                    Id = "B6",
                    IcaoCode = "JBU",
                    Name = "JetBlue",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "You above all",
                    HubAirports = new List<string> { "KJFK", "KBOS" }
                },

                // 🇺🇸 ALASKA AIRLINES (4 Stars - Premium Domestic)
                new Airline
                {
                    Id = "AS",
                    IcaoCode = "ASA",
                    Name = "Alaska Airlines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Fly smart. Land happy.",
                    HubAirports = new List<string> { "KSEA" }
                },

                // 🇨🇦 WESTJET (4 Stars - Premium Domestic)
                new Airline
                {
                    Id = "WS",
                    IcaoCode = "WJA",
                    Name = "WestJet",
                    CountryCode = "CA",
                    CountryFlag = "🇨🇦",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Above & beyond",
                    HubAirports = new List<string> { "CYYC" }
                },

                // 🇧🇷 AZUL BRAZILIAN AIRLINES (5 Stars)
                new Airline
                {
                    Id = "AD",
                    IcaoCode = "AZU",
                    Name = "Azul Brazilian Airlines",
                    CountryCode = "BR",
                    CountryFlag = "🇧🇷",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Azul é feeling",
                    HubAirports = new List<string> { "SBKP", "SBSP" }
                },

                // 🇨🇴 AVIANCA (5 Stars)
                new Airline
                {
                    Id = "AV",
                    IcaoCode = "AVA",
                    Name = "Avianca",
                    CountryCode = "CO",
                    CountryFlag = "🇨🇴",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Lifelong travel partner",
                    HubAirports = new List<string> { "SKBO" }
                },

                // 🇨🇱 LATAM AIRLINES (5 Stars)
                new Airline
                {
                    Id = "LA",
                    IcaoCode = "LAN",
                    Name = "LATAM Airlines",
                    CountryCode = "CL",
                    CountryFlag = "🇨🇱🇧🇷",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Travel connects us",
                    HubAirports = new List<string> { "SCEL", "SBGR" }
                },

                // 🇵🇭 PHILIPPINE AIRLINES (5 Stars)
                new Airline
                {
                    Id = "PR",
                    IcaoCode = "PAL",
                    Name = "Philippine Airlines",
                    CountryCode = "PH",
                    CountryFlag = "🇵🇭",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Your home in the sky",
                    HubAirports = new List<string> { "RPLL" }
                },

                // 🇲🇽 AEROMEXICO (5 Stars)
                new Airline
                {
                    Id = "AM",
                    IcaoCode = "AMX",
                    Name = "Aeromexico",
                    CountryCode = "MX",
                    CountryFlag = "🇲🇽",
                    StarRating = AirlineStarRating.FiveStar,
                    BaseHourlyRate = 130.0m,
                    Description = "Me late el corazón",
                    HubAirports = new List<string> { "MMMX" }
                },

                // 🇿🇦 SOUTH AFRICAN AIRWAYS (4 Stars)
                new Airline
                {
                    Id = "SA",
                    IcaoCode = "SAA",
                    Name = "South African Airways",
                    CountryCode = "ZA",
                    CountryFlag = "🇿🇦",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Your journey starts here",
                    HubAirports = new List<string> { "FAOR" }
                },

                // 🇰🇷 AIR PREMIA (3 Stars - Budget)
                new Airline
                {
                    Id = "YP",
                    IcaoCode = "APZ",
                    Name = "Air Premia",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.ThreeStar,
                    BaseHourlyRate = 55.0m,
                    Description = "The hybrid airline",
                    HubAirports = new List<string> { "RKSI" }
                },

                // 🇻🇳 BAMBOO AIRWAYS (2 Stars)
                new Airline
                {
                    Id = "QH",
                    IcaoCode = "BAV",
                    Name = "Bamboo Airways",
                    CountryCode = "VN",
                    CountryFlag = "🇻🇳",
                    StarRating = AirlineStarRating.TwoStar,
                    BaseHourlyRate = 35.0m,
                    Description = "Your thoughtful airline",
                    HubAirports = new List<string> { "VVNB" }
                },

                // 🇰🇷 JEJU AIR (3 Stars - LCC)
                new Airline
                {
                    Id = "7C",
                    IcaoCode = "JJA",
                    Name = "Jeju Air",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.ThreeStar,
                    BaseHourlyRate = 55.0m,
                    Description = "Orange colored sky",
                    HubAirports = new List<string> { "RKSI" }
                },

                // 🇰🇷 TRINITY AIRWAYS (4 Stars - Subsidiary)
                new Airline
                {
                    Id = "TW",
                    IcaoCode = "TWB",
                    Name = "Trinity Airways",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Relaxed and Reliable",
                    HubAirports = new List<string> { "RKSI" }
                },

                // 🇮🇪 RYANAIR (4 Stars - LCC)
                new Airline
                {
                    Id = "FR",
                    IcaoCode = "RYR",
                    Name = "Ryanair",
                    CountryCode = "IE",
                    CountryFlag = "🇮🇪",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Always getting better",
                    HubAirports = new List<string> { "EIDW" }
                },

                // 🇬🇧 EASYJET (4 Stars - LCC)
                new Airline
                {
                    Id = "U2",
                    IcaoCode = "EZY",
                    Name = "easyJet",
                    CountryCode = "GB",
                    CountryFlag = "🇬🇧",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "This is generation easyJet",
                    HubAirports = new List<string> { "EGLL", "EGGW" }
                },

                // 🇲🇾 AIRASIA (4 Stars - LCC)
                new Airline
                {
                    Id = "AK",
                    IcaoCode = "AXM",
                    Name = "AirAsia",
                    CountryCode = "MY",
                    CountryFlag = "🇲🇾",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Now everyone can fly",
                    HubAirports = new List<string> { "WMKK" }
                },

                // 🇸🇬 SCOOT (4 Stars - LCC)
                new Airline
                {
                    Id = "TR",
                    IcaoCode = "TGW",
                    Name = "Scoot",
                    CountryCode = "SG",
                    CountryFlag = "🇸🇬",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Get outta here",
                    HubAirports = new List<string> { "WSSS" }
                },

                // 🇪🇸 VUELING (4 Stars - LCC)
                new Airline
                {
                    Id = "VY",
                    IcaoCode = "VLG",
                    Name = "Vueling",
                    CountryCode = "ES",
                    CountryFlag = "🇪🇸",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Vueling Forward",
                    HubAirports = new List<string> { "LEBL" }
                },

                // 🇦🇺 JETSTAR (4 Stars - LCC)
                new Airline
                {
                    Id = "JQ",
                    IcaoCode = "JST",
                    Name = "Jetstar Airways",
                    CountryCode = "AU",
                    CountryFlag = "🇦🇺",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "All day, every day, low fares",
                    HubAirports = new List<string> { "YMML", "YSSY", "NZAA", "YPAD", "RJAA" }
                },

                // 🇨🇳 SPRING AIRLINES (3 Stars - LCC)
                new Airline
                {
                    Id = "9C",
                    IcaoCode = "CQH",
                    Name = "Spring Airlines",
                    CountryCode = "CN",
                    CountryFlag = "🇨🇳",
                    StarRating = AirlineStarRating.ThreeStar,
                    BaseHourlyRate = 55.0m,
                    Description = "Spring Airlines",
                    HubAirports = new List<string> { "ZSPD" }
                },

                // 🇯🇵 PEACH AVIATION (4 Stars - Premium LCC)
                new Airline
                {
                    Id = "MM",
                    IcaoCode = "APJ",
                    Name = "Peach Aviation",
                    CountryCode = "JP",
                    CountryFlag = "🇯🇵",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Happy flights",
                    HubAirports = new List<string> { "RJOO" }
                },

                // 🇺🇸 FRONTIER AIRLINES (3 Stars - LCC)
                new Airline
                {
                    Id = "F9",
                    IcaoCode = "FFT",
                    Name = "Frontier Airlines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.ThreeStar,
                    BaseHourlyRate = 55.0m,
                    Description = "Low fares done right",
                    HubAirports = new List<string> { "KDEN" }
                },

                // 🇺🇸 ALLEGIANT AIR (3 Stars - US ULCC / leisure P2P)
                new Airline
                {
                    Id = "G4",
                    IcaoCode = "AAY",
                    Name = "Allegiant Air",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.ThreeStar,
                    BaseHourlyRate = 55.0m,
                    Description = "US point-to-point leisure airline with a distributed base network",
                    HubAirports = new List<string> { "KLAS", "KSFB", "KPIE", "KAZA", "KCVG" }
                },

                // 🇺🇸 ENDEAVOR AIR (Delta Connection)
                new Airline
                {
                    Id = "9E",
                    IcaoCode = "EDV",
                    Name = "Endeavor Air",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Delta Connection regional operator",
                    HubAirports = new List<string>
                    {
                        "KATL", "KCVG", "KDTW", "KMSP", "KJFK", "KLGA", "KRDU"
                    }
                },

                // 🇺🇸 ENVOY AIR (American Eagle)
                new Airline
                {
                    Id = "MQ",
                    IcaoCode = "ENY",
                    Name = "Envoy Air",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "American Eagle regional operator",
                    HubAirports = new List<string> { "KORD", "KDFW", "KMIA" }
                },

                // 🇺🇸 PSA AIRLINES (American Eagle)
                new Airline
                {
                    Id = "OH",
                    IcaoCode = "JIA",
                    Name = "PSA Airlines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "American Eagle regional operator",
                    HubAirports = new List<string> { "KCLT", "KDAY", "KDFW", "KPHL", "KDCA" }
                },

                // 🇺🇸 REPUBLIC AIRWAYS (Converged regional network)
                new Airline
                {
                    Id = "YX",
                    IcaoCode = "RPA",
                    Name = "Republic Airways",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Regional operator for American, Delta, and United",
                    HubAirports = new List<string> { "KEWR", "KLGA", "KORD", "KPHL", "KDCA", "KCLT", "KIND" }
                },

                // 🇺🇸 SKYWEST AIRLINES (Regional operator network)
                new Airline
                {
                    Id = "OO",
                    IcaoCode = "SKW",
                    Name = "SkyWest Airlines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "US regional operator serving multiple major airline partners",
                    HubAirports = new List<string> { "KDEN", "KSLC", "KORD", "KLAX", "KSFO", "KSEA", "KPHX", "KDFW" }
                },

                // 🇭🇺 WIZZ AIR (4 Stars - Ultra LCC)
                new Airline
                {
                    Id = "W6",
                    IcaoCode = "WZZ",
                    Name = "Wizz Air",
                    CountryCode = "HU",
                    CountryFlag = "🇭🇺",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Ultra-low cost airline",
                    HubAirports = new List<string> { "LHBP" }
                },

                // 🇳🇴 NORWEGIAN AIR SHUTTLE (4 Stars - LCC with Full Service on Long-Haul)
                new Airline
                {
                    Id = "DY",
                    IcaoCode = "NOZ",
                    Name = "Norwegian Air Shuttle",
                    CountryCode = "NO",
                    CountryFlag = "🇳🇴",
                    StarRating = AirlineStarRating.FourStar,
                    BaseHourlyRate = 85.0m,
                    Description = "Norwegian",
                    HubAirports = new List<string> { "ENGM" }
                },

                // 🇰🇷 PARATA AIR (1 Star - New Hybrid Carrier)
                new Airline
                {
                    Id = "WE",
                    IcaoCode = "PTA",
                    Name = "Parata Air",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Winix-owned Korean hybrid carrier (formerly Fly Gangwon), expanding from Incheon and Yangyang into long-haul low-cost.",
                    HubAirports = new List<string> { "RKSI", "RKNY" }
                },

                // 🇰🇷 JIN AIR (3 Stars - LCC)
                new Airline
                {
                    Id = "LJ",
                    IcaoCode = "JNA",
                    Name = "Jin Air",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.ThreeStar,
                    BaseHourlyRate = 55.0m,
                    Description = "Extraordinary moments",
                    HubAirports = new List<string> { "RKSI" }
                },

                // 🇰🇷 AIR BUSAN (2 Stars - Budget)
                new Airline
                {
                    Id = "BX",
                    IcaoCode = "ABL",
                    Name = "Air Busan",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.TwoStar,
                    BaseHourlyRate = 35.0m,
                    Description = "New horizon",
                    HubAirports = new List<string> { "RKPK" }
                },

                // 🇰🇷 AIR SEOUL (1 Star - Commuter)
                new Airline
                {
                    Id = "RS",
                    IcaoCode = "ASV",
                    Name = "Air Seoul",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Share your journey",
                    HubAirports = new List<string> { "RKSI" }
                },

                // 🇰🇵 AIR KORYO (1 Star)
                new Airline
                {
                    Id = "JS",
                    IcaoCode = "KOR",
                    Name = "Air Koryo",
                    CountryCode = "KP",
                    CountryFlag = "🇰🇵",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Korea is one",
                    HubAirports = new List<string> { "ZKPY" }
                },

                // 🇰🇷 AEROK (1 Star - Regional)
                new Airline
                {
                    Id = "RF",
                    IcaoCode = "EOK",
                    Name = "Aero K",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Cheongju-based regional airline",
                    HubAirports = new List<string> { "RKTU" }
                },

                // 🇰🇷 EASTAR JET (2 Stars - Regional Commuter)
                new Airline
                {
                    Id = "ZE",
                    IcaoCode = "ESR",
                    Name = "EASTAR JET",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.TwoStar,
                    BaseHourlyRate = 35.0m,
                    Description = "Korean domestic and regional Boeing operator",
                    HubAirports = new List<string> { "RKPC", "RKSS", "RKPK", "RKSI" }
                },

                // 🇰🇷 SUM AIR (1 Star - Regional)
                new Airline
                {
                    Id = "XU",
                    IcaoCode = "XUM",
                    Name = "SUM Air",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Korean regional ATR operator linking Gimpo and Sacheon",
                    HubAirports = new List<string> { "RKSS" }
                },

                // 🇰🇷 AIRZETA (3 Stars - Cargo)
                new Airline
                {
                    Id = "KJ",
                    IcaoCode = "AIH",
                    Name = "AirZeta",
                    CountryCode = "KR",
                    CountryFlag = "🇰🇷",
                    StarRating = AirlineStarRating.ThreeStar,
                    BaseHourlyRate = 55.0m,
                    Description = "Incheon-based cargo airline, formerly Air Incheon, including the acquired Asiana freighter operation",
                    HubAirports = new List<string> { "RKSI" }
                },

                // 🇺🇸 CAPE AIR (1 Star - Regional Connection)
                new Airline
                {
                    Id = "9K",
                    IcaoCode = "KAP",
                    Name = "Cape Air",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Independent community airline serving regional and island markets",
                    HubAirports = new List<string> { "KBOS", "KJFK", "KSTL", "KORD", "KBNA", "KBIL", "PGUM" }
                },

                // 🇺🇸 CONTOUR AIRLINES (1 Star - Regional Scheduled)
                new Airline
                {
                    Id = "LF",
                    IcaoCode = "VTE",
                    Name = "Contour Airlines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Community-focused scheduled airline operating regional jets",
                    HubAirports = new List<string> { "KDEN", "TJSJ", "TIST", "KCLT", "KPHX", "KORD", "KFLL", "KHPN" }
                },

                // 🇺🇸 BREEZE AIRWAYS (2 Stars - US LCC)
                new Airline
                {
                    Id = "MX",
                    IcaoCode = "MXY",
                    Name = "Breeze Airways",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.TwoStar,
                    BaseHourlyRate = 35.0m,
                    Description = "US point-to-point airline linking underserved city pairs",
                    HubAirports = new List<string> { "KTPA", "KCHS", "KBDL", "KORF", "KMSY", "KPVD", "KRDU", "KPVU" }
                },

                // 🇺🇸 COMMUTEAIR (1 Star - Regional Connection)
                new Airline
                {
                    Id = "C5",
                    IcaoCode = "UCA",
                    Name = "CommuteAir",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "United Express regional operator",
                    HubAirports = new List<string> { "KIAH", "KIAD" }
                },

                // 🇺🇸 GOJET AIRLINES (1 Star - Regional Connection)
                new Airline
                {
                    Id = "G7",
                    IcaoCode = "GJS",
                    Name = "GoJet Airlines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "United Express regional operator flying the CRJ-550",
                    HubAirports = new List<string> { "KEWR", "KIAD", "KORD", "KSTL" }
                },

                // 🇺🇸 HORIZON AIR (1 Star - Regional Connection)
                new Airline
                {
                    Id = "QX",
                    IcaoCode = "QXE",
                    Name = "Horizon Air",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "Alaska Airlines regional operator",
                    HubAirports = new List<string> { "KSEA", "KPAE", "KGEG", "KPDX", "KMFR", "KBOI", "PANC", "KLAS" }
                },

                // 🇺🇸 PIEDMONT AIRLINES (1 Star - Regional Connection)
                new Airline
                {
                    Id = "PT",
                    IcaoCode = "PDT",
                    Name = "Piedmont Airlines",
                    CountryCode = "US",
                    CountryFlag = "🇺🇸",
                    StarRating = AirlineStarRating.OneStar,
                    BaseHourlyRate = 25.0m,
                    Description = "American Eagle regional operator",
                    HubAirports = new List<string> { "KCLT", "KPHL", "KORD", "KMDT" }
                },
            };

            // The division catalog receives only the live airlines and returns the list used from
            // here on, so any division entries it adds come before the archive entries.
            airlines = AirlineDivisionCatalog.Current.Expand(airlines);
            // Archive entries are appended after expansion and never pass through the division
            // catalog, so they always come last in the returned list.
            airlines.AddRange(GetHistoricArchiveAirlines());
            // The caller owns the returned list. A later call builds new instances, so edits to
            // this list or its airlines do not carry over.
            return airlines;
        }
    }
}
