using System.Globalization;
using System.Text;
using System.Windows.Input;

namespace Melsavio.ViewModels;

/// <summary>
/// Represents a career airline that serves a passport airport.
/// </summary>
public sealed class CountryPassportCareerAirlineItem
{
    /// <summary>Gets the airline name.</summary>
    public string Name { get; }

    /// <summary>Gets the star rating, clamped to one through five.</summary>
    public int StarRating { get; }

    /// <summary>Gets one star per rating unit.</summary>
    public string StarDisplay => new('★', StarRating);

    /// <summary>Gets the compact accessibility description reused by parent rows.</summary>
    public string AccessibilityName => $"{Name}, {StarRating}-star airline";

    public CountryPassportCareerAirlineItem(string name, int starRating)
    {
        Name = name;
        // Out-of-range ratings are pinned, for example 0 becomes 1 and 7 becomes 5, so StarDisplay
        // always shows one to five stars.
        StarRating = Math.Clamp(starRating, 1, 5);
    }
}

/// <summary>Represents one airport row inside a country passport stamp.</summary>
public sealed class CountryPassportAirportItem : ViewModelBase
{
    private const int MaximumAccessibilityAirlines = 8;
    /// <summary>
    /// The field is never initialised, so every row starts in Loading, the enum's first member,
    /// until SetCareerAirlines or SetCareerCoverageUnavailable is called.
    /// </summary>
    private CareerCoverageState _careerCoverageState;
    private IReadOnlyList<CountryPassportCareerAirlineItem> _careerAirlines = [];

    /// <summary>Creates an airport row with visit statistics taken from the arrival times.</summary>
    public CountryPassportAirportItem(
        string icaoCode,
        string iataCode,
        string name,
        string city,
        bool isRouteEndpoint,
        IReadOnlyList<DateTime> visits)
    {
        IcaoCode = icaoCode;
        IataCode = iataCode;
        Name = name;
        City = city;
        IsRouteEndpoint = isRouteEndpoint;
        VisitCount = visits.Count;
        // Min and Max throw on an empty sequence, so airports with no visits get null dates
        // instead.
        FirstVisitedUtc = visits.Count > 0 ? visits.Min() : null;
        LastVisitedUtc = visits.Count > 0 ? visits.Max() : null;
        // The index is built once. A null City interpolates as empty text.
        SearchIndex = CountryPassportText.NormalizeSearch($"{IcaoCode} {IataCode} {Name} {City}");
    }

    /// <summary>Gets the ICAO code.</summary>
    public string IcaoCode { get; }

    /// <summary>Gets the IATA code, or an empty string when the airport has none.</summary>
    public string IataCode { get; }

    /// <summary>Gets the airport name.</summary>
    public string Name { get; }

    /// <summary>Gets the city display value; it may be missing.</summary>
    public string? City { get; }

    /// <summary>Gets whether this airport is a career route endpoint.</summary>
    public bool IsRouteEndpoint { get; }

    /// <summary>Gets the number of recorded detected arrivals at this airport.</summary>
    public int VisitCount { get; }

    /// <summary>Gets the first detected arrival; null when never visited.</summary>
    public DateTime? FirstVisitedUtc { get; }

    /// <summary>Gets the latest detected arrival; null when never visited.</summary>
    public DateTime? LastVisitedUtc { get; }

    internal string SearchIndex { get; }

    /// <summary>Gets whether this airport has at least one detected arrival.</summary>
    public bool IsVisited => VisitCount > 0;

    /// <summary>Gets whether this airport has no detected arrival.</summary>
    public bool IsUnvisited => !IsVisited;

    /// <summary>
    /// Provides a restrained unvisited-row cue.
    /// </summary>
    public double RowOpacity => IsVisited ? 1.0 : 0.76;

    /// <summary>
    /// Gets the career airlines that serve this airport.
    /// </summary>
    public IReadOnlyList<CountryPassportCareerAirlineItem> CareerAirlines => _careerAirlines;
    public bool IsCareerCoverageLoading => _careerCoverageState == CareerCoverageState.Loading;
    public bool IsCareerCoverageUnavailable => _careerCoverageState == CareerCoverageState.Unavailable;
    public bool HasCareerAirlines => _careerCoverageState == CareerCoverageState.Loaded && _careerAirlines.Count > 0;
    /// <summary>
    /// Controls the "No career airlines currently serve this airport" empty-path text.
    /// </summary>
    public bool HasNoCareerAirlines => _careerCoverageState == CareerCoverageState.Loaded && _careerAirlines.Count == 0;
    /// <summary>
    /// Gets the concise row-level count of airlines currently serving this airport.
    /// </summary>
    public string CareerAirlineCountCompact =>
        $"{_careerAirlines.Count:N0} {(_careerAirlines.Count == 1 ? "AIRLINE" : "AIRLINES")}";

    /// <summary>Gets the full career coverage sentence.</summary>
    public string CareerCoverageDisplay =>
        _careerAirlines.Count == 1 ? "1 career airline serves this airport" : $"{_careerAirlines.Count:N0} career airlines serve this airport";

    /// <summary>Gets the compact code string used for register alignment.</summary>
    public string CodeDisplay => string.IsNullOrWhiteSpace(IataCode) ? IcaoCode : $"{IataCode} · {IcaoCode}";

    /// <summary>Gets city or an explicit missing-location message.</summary>
    public string LocationDisplay => string.IsNullOrWhiteSpace(City) ? "Location unavailable" : City;

    /// <summary>Gets the visit statement announced and displayed in the stamp register.</summary>
    public string VisitDisplay =>
        VisitCount == 0
            ? IsRouteEndpoint
                ? "Available for career flights"
                : "Available for custom flights"
            : VisitCount == 1
                ? $"1 arrival · {LastVisitedUtc!.Value.ToLocalTime():MMM d, yyyy}"
                : $"{CountryPassportText.Count(VisitCount, "arrival")} · latest {LastVisitedUtc!.Value.ToLocalTime():MMM d, yyyy}";

    /// <summary>Gets one readable airport row, including its career coverage.</summary>
    public string AccessibilityName
    {
        get
        {
            // At most eight airlines are spoken; with 11 airlines, eight names are followed by ",
            // and 3 more.".
            string coverage = _careerCoverageState switch
            {
                CareerCoverageState.Loading => "Career airline coverage is loading.",
                CareerCoverageState.Unavailable => "Career airline coverage is unavailable.",
                _ when _careerAirlines.Count == 0 => "No career airlines currently serve this airport.",
                _ => CareerCoverageDisplay + ": " + string.Join(
                    ", ",
                    _careerAirlines.Take(MaximumAccessibilityAirlines).Select(airline => airline.AccessibilityName)) +
                    (_careerAirlines.Count > MaximumAccessibilityAirlines
                        ? $", and {_careerAirlines.Count - MaximumAccessibilityAirlines:N0} more."
                        : "."),
            };
            return $"{LocationDisplay}, {Name}, {CodeDisplay}. {VisitDisplay}. {coverage}";
        }
    }

    /// <summary>
    /// Sets the loaded career coverage, replacing any earlier state.
    /// </summary>
    internal void SetCareerAirlines(IReadOnlyList<CountryPassportCareerAirlineItem> airlines)
    {
        // The list is stored as given and not copied.
        _careerAirlines = airlines;
        _careerCoverageState = CareerCoverageState.Loaded;
        NotifyCareerCoverageChanged();
    }

    /// <summary>Marks coverage unavailable while it is still loading.</summary>
    internal void SetCareerCoverageUnavailable()
    {
        // Only a pending load can become Unavailable, so a late failure never hides airlines that
        // have already loaded. SetCareerAirlines, by contrast, overrides any state.
        if (_careerCoverageState != CareerCoverageState.Loading)
            return;
        _careerCoverageState = CareerCoverageState.Unavailable;
        NotifyCareerCoverageChanged();
    }

    /// <summary>
    /// Every property derived from the coverage fields is raised here. A new derived property must
    /// be added to this list or bindings will go stale.
    /// </summary>
    private void NotifyCareerCoverageChanged()
    {
        OnPropertyChanged(nameof(CareerAirlines));
        OnPropertyChanged(nameof(IsCareerCoverageLoading));
        OnPropertyChanged(nameof(IsCareerCoverageUnavailable));
        OnPropertyChanged(nameof(HasCareerAirlines));
        OnPropertyChanged(nameof(HasNoCareerAirlines));
        OnPropertyChanged(nameof(CareerAirlineCountCompact));
        OnPropertyChanged(nameof(CareerCoverageDisplay));
        OnPropertyChanged(nameof(AccessibilityName));
    }

    /// <summary>
    /// Each token may match either the airport's own text or the country context, so "france orly"
    /// matches the Orly row. An empty token list matches every row.
    /// </summary>
    internal bool MatchesSearch(IReadOnlyList<string> tokens, string countryContextSearchIndex) =>
        tokens.Count == 0 || tokens.All(token =>
            SearchIndex.Contains(token, StringComparison.OrdinalIgnoreCase) ||
            countryContextSearchIndex.Contains(token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Loading must stay the first member because it is the implicit default state.
    /// </summary>
    private enum CareerCoverageState
    {
        Loading,
        Loaded,
        Unavailable,
    }
}

/// <summary>
/// Represents one country stamp in the passport with its airports and visit statistics.
/// </summary>
public sealed class CountryPassportStampItem : ViewModelBase
{
    private static readonly string[] InkPalette =
    [
        "#E95670", "#B18743", "#357DA2", "#765CC8", "#D88439", "#4D8A68", "#B64C73", "#477F8F",
    ];

    /// <summary>Creates a country stamp from its airport rows.</summary>
    public CountryPassportStampItem(
        string countryCode,
        string countryName,
        IReadOnlyList<CountryPassportAirportItem> airports,
        int? visualSeed = null,
        string? illustrationSubject = null)
    {
        // Trimming and uppercasing here feeds the hash, asset paths and serial, so " fr" and "FR"
        // behave identically.
        CountryCode = countryCode.Trim().ToUpperInvariant();
        CountryName = countryName.Trim();
        IllustrationSubject = string.IsNullOrWhiteSpace(illustrationSubject)
            ? CountryName + " country illustration"
            : illustrationSubject.Trim();
        Airports = airports;
        // A null or negative seed falls back to hashing the trimmed, uppercased code, so a given
        // country always gets the same look.
        uint visualHash = visualSeed is >= 0
            ? (uint)visualSeed.Value
            : StableHash(CountryCode);
        // Worked example for hash 1000: variant 1000 % 6 = 4; ink index (1000 / 7) % 8 = 142 % 8 =
        // 6; rotation (1000 / 101) % 9 - 4 = -4, so -2.2 degrees after scaling.
        VisualVariant = (int)(visualHash % 6);
        InkColor = InkPalette[(int)((visualHash / 7) % (uint)InkPalette.Length)];
        // The value stays in -4..4 before the 0.55 scale, so the tilt stays within ±2.2 degrees.
        RotationAngle = (int)((visualHash / 101) % 9) - 4;
        RotationAngle *= 0.55;
        VisitCount = airports.Sum(airport => airport.VisitCount);
        VisitedAirportCount = airports.Count(airport => airport.IsVisited);
        AvailableAirportCount = airports.Count;
        List<DateTime> visits = airports
            .Where(airport => airport.FirstVisitedUtc.HasValue)
            .Select(airport => airport.FirstVisitedUtc!.Value)
            .ToList();
        List<DateTime> latestVisits = airports
            .Where(airport => airport.LastVisitedUtc.HasValue)
            .Select(airport => airport.LastVisitedUtc!.Value)
            .ToList();
        FirstVisitedUtc = visits.Count == 0 ? null : visits.Min();
        LatestVisitedUtc = latestVisits.Count == 0 ? null : latestVisits.Max();
        // Airports with the same earliest arrival are ordered by ordinal ICAO, so the chosen first
        // airport does not depend on list order.
        FirstArrivalAirport = airports
            .Where(airport => airport.FirstVisitedUtc.HasValue)
            .OrderBy(airport => airport.FirstVisitedUtc)
            .ThenBy(airport => airport.IcaoCode, StringComparer.Ordinal)
            .FirstOrDefault();
        // This index also includes airport text for a whole-stamp match. The separate context
        // index below leaves airport text out, so each airport row can be tested against its own
        // text plus the country.
        SearchIndex = CountryPassportText.NormalizeSearch(
            string.Join(' ', CountryCode, CountryName, IllustrationSubject,
                string.Join(' ', airports.Select(airport =>
                    $"{airport.IcaoCode} {airport.IataCode} {airport.Name} {airport.City}"))));
        CountryContextSearchIndex = CountryPassportText.NormalizeSearch($"{CountryCode} {CountryName} {IllustrationSubject}");
    }

    /// <summary>Gets the uppercase ISO alpha-2 code.</summary>
    public string CountryCode { get; }

    /// <summary>Gets the country name.</summary>
    public string CountryName { get; }

    /// <summary>Gets descriptive text for this generated country illustration rather than a verified landmark.</summary>
    public string IllustrationSubject { get; }

    /// <summary>Gets the airport register rows; unvisited rows remain listed.</summary>
    public IReadOnlyList<CountryPassportAirportItem> Airports { get; }

    /// <summary>Gets normalized country and airport text used for search.</summary>
    public string SearchIndex { get; }
    internal string CountryContextSearchIndex { get; }

    /// <summary>Gets the presentation-only visual variant in the range [0, 5]; it is never an achievement.</summary>
    public int VisualVariant { get; }

    /// <summary>Gets a deterministic ink color from the same hash used for variant and rotation.</summary>
    public string InkColor { get; }

    /// <summary>Gets rotation in degrees from the same deterministic presentation hash; no randomness is used.</summary>
    public double RotationAngle { get; }

    /// <summary>Gets the sum of detected arrivals across all airports.</summary>
    public int VisitCount { get; }

    /// <summary>Gets distinct visited airports.</summary>
    public int VisitedAirportCount { get; }

    /// <summary>Gets the number of airports listed for this country.</summary>
    public int AvailableAirportCount { get; }

    /// <summary>Gets the earliest detected arrival; null for undiscovered countries.</summary>
    public DateTime? FirstVisitedUtc { get; }

    /// <summary>Gets the latest detected arrival; null for undiscovered countries.</summary>
    public DateTime? LatestVisitedUtc { get; }

    /// <summary>Gets the stable first arrival airport, or null when no airport was visited.</summary>
    public CountryPassportAirportItem? FirstArrivalAirport { get; }

    /// <summary>Gets the routed selection command, when attached by the presentation layer.</summary>
    public ICommand? SelectCommand { get; set; }

    private bool _isSelected;

    /// <summary>Gets whether this stamp is the selected country.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        internal set
        {
            // SetProperty returns false when the value is unchanged, which skips the dependent
            // notifications.
            if (!SetProperty(ref _isSelected, value))
                return;
            // Both accessibility strings include the selection state, so they must be re-raised
            // with it.
            OnPropertyChanged(nameof(AccessibilityName));
            OnPropertyChanged(nameof(AccessibilityHelpText));
        }
    }

    /// <summary>Gets whether at least one arrival exists in this country.</summary>
    public bool IsUnlocked => VisitCount > 0;

    /// <summary>Gets the opposite unearned state.</summary>
    public bool IsLocked => !IsUnlocked;

    /// <summary>Provides a restrained locked-card cue.</summary>
    public double CardOpacity => IsUnlocked ? 1.0 : 0.62;

    /// <summary>Provides a restrained locked stamp cue.</summary>
    public double StampOpacity => IsUnlocked ? 1.0 : 0.5;
    /// <summary>
    /// Asset file names use the lowercase code.
    /// </summary>
    public string FlagAssetPath => $"avares://Melsavio/Assets/flags/{CountryCode.ToLowerInvariant()}.svg";
    public string IllustrationAssetPath => $"avares://Melsavio/Assets/passport/countries/{CountryCode.ToLowerInvariant()}.svg";
    public string IllustrationCss => ".passport-ink { color: " + InkColor + "; }";
    /// <summary>
    /// Gets whether a flag asset exists for this country.
    /// </summary>
    public bool HasFlagAsset => !string.Equals(CountryCode, "XK", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Gets whether the letter fallback replaces the flag.
    /// </summary>
    public bool UsesFlagFallback => !HasFlagAsset;

    /// <summary>Gets whether this object uses the first presentation-only ledger variant.</summary>
    public bool IsVariant0 => VisualVariant == 0;
    /// <summary>Gets the second presentation-only ledger variant.</summary>
    public bool IsVariant1 => VisualVariant == 1;
    /// <summary>Gets the third presentation-only ledger variant.</summary>
    public bool IsVariant2 => VisualVariant == 2;
    /// <summary>Gets the fourth presentation-only ledger variant.</summary>
    public bool IsVariant3 => VisualVariant == 3;
    /// <summary>Gets the fifth presentation-only ledger variant.</summary>
    public bool IsVariant4 => VisualVariant == 4;
    /// <summary>Gets the sixth presentation-only ledger variant.</summary>
    public bool IsVariant5 => VisualVariant == 5;
    /// <summary>
    /// The airport count is zero-padded to three digits, for example 7 becomes "007".
    /// </summary>
    public string StampSerial => $"JS · {CountryCode} · {AvailableAirportCount:000}";
    public string StampStatus => IsUnlocked ? "STAMPED" : "NOT VISITED";
    /// <summary>
    /// IsUnlocked means some airport has visits, which guarantees FirstVisitedUtc is set.
    /// </summary>
    public string EarnedDateDisplay =>
        IsUnlocked ? FirstVisitedUtc!.Value.ToLocalTime().ToString("dd MMM yyyy").ToUpperInvariant() : "AWAITING ARRIVAL";
    public string FirstArrivalDisplay => FirstArrivalAirport is { } first
        ? string.IsNullOrWhiteSpace(first.City) ? "First arrival · " + first.CodeDisplay : "First arrival · " + first.City + " · " + first.CodeDisplay
        : "Complete an arrival to stamp this destination";
    public string CollectionDisplay =>
        IsUnlocked ? CountryPassportText.Count(VisitCount, "arrival") + " across " + CountryPassportText.Count(VisitedAirportCount, "visited airport")
                   : CountryPassportText.Count(AvailableAirportCount, "airport") + " to discover";
    /// <summary>Gets name and earned/unearned status as the explicit stamp's concise accessibility summary.</summary>
    public string AccessibilityName => CountryName + " passport stamp, " + (IsUnlocked ? "earned" : "not visited") + (IsSelected ? ", selected" : string.Empty);
    /// <summary>Gets the selection state, illustration subject and collection summary.</summary>
    public string AccessibilityHelpText =>
        (IsSelected ? "Selected. " : string.Empty) +
        "Illustration: " + IllustrationSubject + ". " +
        (IsUnlocked
            ? $"Open {CountryName} details. {CollectionDisplay}."
            : $"Open {CountryName} details to see {CountryPassportText.Count(AvailableAirportCount, "available airport")}.");

    internal bool MatchesCountryContext(IReadOnlyList<string> tokens) =>
        CountryPassportText.MatchesAllTokens(CountryContextSearchIndex, tokens);

    internal bool MatchesSearch(IReadOnlyList<string> tokens) =>
        MatchesCountryContext(tokens) ||
        Airports.Any(airport => airport.MatchesSearch(tokens, CountryContextSearchIndex));

    /// <summary>
    /// This is 32-bit FNV-1a. Overflow wraps inside unchecked, and unlike string.GetHashCode the
    /// result does not change between process runs.
    /// </summary>
    private static uint StableHash(string value)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char character in value)
            {
                hash ^= character;
                hash *= 16777619;
            }
            return hash;
        }
    }
}

internal static class CountryPassportText
{
    /// <summary>
    /// The count is grouped per current culture, and the default plural appends "s": 1 gives "1
    /// arrival", 1200 gives "1,200 arrivals" in en-US.
    /// </summary>
    public static string Count(int value, string singular, string? plural = null) => $"{value:N0} {(value == 1 ? singular : plural ?? singular + "s")}";

    public static IReadOnlyList<string> SearchTokens(string value)
    {
        string normalized = NormalizeSearch(value);
        // Blank or punctuation-only input yields no tokens, which every matcher treats as
        // match-all.
        return normalized.Length == 0 ? [] : normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// FormD splits accented letters into base letter plus mark, and the marks are dropped. So
    /// "Zürich" becomes "zurich".
    /// </summary>
    public static string NormalizeSearch(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        string folded = value.Normalize(NormalizationForm.FormD);
        System.Text.StringBuilder normalized = new(folded.Length);
        bool separatorPending = false;
        foreach (char character in folded)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
                continue;

            // Punctuation is dropped without adding a separator, so "Saint-Denis" becomes
            // "saintdenis". Queries go through the same folding, so they still line up.
            if (char.IsLetterOrDigit(character))
            {
                if (separatorPending && normalized.Length > 0)
                    normalized.Append(' ');

                normalized.Append(char.ToLowerInvariant(character));
                separatorPending = false;
            }
            else if (char.IsWhiteSpace(character))
            {
                // Runs of whitespace collapse to one space. No space is ever emitted at the start,
                // and a trailing one is never appended.
                separatorPending = normalized.Length > 0;
            }
        }
        return normalized.ToString();
    }

    /// <summary>
    /// Tokens are expected to come from SearchTokens, so they are already folded the same way as
    /// the index.
    /// </summary>
    public static bool MatchesAllTokens(string normalizedIndex, IReadOnlyList<string> tokens) =>
        tokens.Count == 0 || tokens.All(token => normalizedIndex.Contains(token, StringComparison.OrdinalIgnoreCase));
}

public sealed class CountryPassportStampRow
{
    public CountryPassportStampRow(IReadOnlyList<CountryPassportStampItem> stamps) => Stamps = stamps;

    /// <summary>Gets the stamps in this row.</summary>
    public IReadOnlyList<CountryPassportStampItem> Stamps { get; }
}
