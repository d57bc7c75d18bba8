/*
 * Builds milestone notices for career, rank, mastery, passport, roster, event, leaderboard and
 * purchase events, and records per account which notice keys have been seen. Each factory method
 * fills a shared reveal payload from Base, overrides scene-specific fields with a with-expression,
 * and pairs it with a string key and a destination. MilestoneHistory keeps one State per account
 * in memory, loads it lazily from a per-account JSON file and rewrites that file after each
 * change. All its entry points hold one lock, and ObservePlace turns leaderboard moves into
 * pending rise entries that last until seen or cleared.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melsavio.Models;
using Melsavio.ViewModels;

namespace Melsavio.Services;

internal static class MilestoneFactory
{
    /// <summary>
    /// Fills the fields every notice shares: the member number is blank unless positive, airline
    /// fields are blank without an airline, and the date is the current UTC day formatted
    /// invariantly as day, short month name and year, uppercased.
    /// </summary>
    private static MilestoneRevealData Base(
        User user, string scene, string title, string kicker, string subtitle,
        string action, string color, Airline? airline = null) => new()
        {
            Scene = scene, Title = title, Kicker = kicker, Subtitle = subtitle,
            Action = action, Color = color, Pilot = user.Username,
            MemberNumber = user.MemberNumber > 0 ? user.MemberNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
            Rank = user.CurrentLevel.DisplayName(),
            Airline = airline?.Name ?? "",
            AirlineLogoCode = airline?.LogoCode ?? "",
            AirlineCode = airline?.StableKey ?? "",
            Date = DateTime.UtcNow.ToString("dd MMM yyyy",
                System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant()
        };

    internal static MilestoneNotice FirstCareer(User user, Airline airline) =>
        new("career-created", Base(
            user, "badge", "Welcome aboard!", "Your first airline", "Your career is ready. Welcome aboard.",
            "Start flying", "#b8d2ed", airline), MilestoneDestination.Onboarding);

    internal static MilestoneNotice Offer(User user, Airline airline, string offerId) =>
        new("offer:" + offerId, Base(user, "badge", "Job offer accepted", "Career",
            "Your old roster is cleared. Request a new roster for this airline at no charge.",
            "View career", "#b8d2ed", airline), MilestoneDestination.Career);

    /// <summary>
    /// The key depends only on the new level; Rank replaces the user's current level that Base
    /// filled in, and Stripes is clamped to 1 to 5.
    /// </summary>
    internal static MilestoneNotice Promotion(User user, PilotLevel oldLevel, PilotLevel newLevel) =>
        new("rank:" + newLevel, Base(user, "promotion", "Rank increased", "Career",
            oldLevel.DisplayName() + " → " + newLevel.DisplayName(), "View ranks", "#edcf86") with
        {
            Rank = newLevel.DisplayName(),
            Stripes = Math.Clamp(Airline.MaxStarTierFor(newLevel), 1, 5)
        }, MilestoneDestination.Rank);

    internal static MilestoneNotice Mastery(User user, string identity, string name, string logoCode, int legs)
    {
        var badge = MasteryBadgeItem.Create(identity, name, "", logoCode, legs);
        var color = badge.Tier switch
        {
            MasteryBadgeTier.Bronze => "#fb923c",
            MasteryBadgeTier.Silver => "#d1d8e0",
            MasteryBadgeTier.Gold => "#facc15",
            MasteryBadgeTier.Platinum => "#4fc3e8",
            _ => "#9d5cf0"
        };
        // The key includes the badge tier, so each new tier for the same identity gets its own
        // key; Airline takes the mastery name while AirlineCode stays blank.
        return new MilestoneNotice("mastery:" + identity + ":" + badge.Tier, Base(
            user, "mastery", "New mastery unlocked", "Airline mastery", $"{name} · {badge.TierLabel} · {legs:N0} completed flights",
            "View mastery", color, null) with
        {
            Airline = name,
            AirlineLogoCode = logoCode
        }, MilestoneDestination.Mastery);
    }

    /// <summary>
    /// Maps completed legs to a tier from 0 to 5 at thresholds 5, 15, 40, 100 and 250; 39 legs
    /// gives 2 and 40 gives 3.
    /// </summary>
    internal static int MasteryTier(int legs) => legs >= 250 ? 5 : legs >= 100 ? 4 :
        legs >= 40 ? 3 : legs >= 15 ? 2 : legs >= 5 ? 1 : 0;

    /// <summary>
    /// Keyed by country code alone, so a later airport in an already stamped country yields the
    /// same key; the date is the arrival rather than the current day.
    /// </summary>
    internal static MilestoneNotice Passport(User user, CountryPassportAirport airport, DateTime arrival) =>
        new("passport:" + airport.CountryCode, Base(user, "passport", "New passport stamp", "Pilot passport",
            $"{airport.CountryName} · {airport.Name} · {airport.IcaoCode}", "View passport", "#a4c6bf") with
        {
            Country = airport.CountryName, CountryCode = airport.CountryCode,
            Airport = airport.Name, AirportCode = airport.IcaoCode,
            Date = arrival.ToString("dd MMM yyyy",
                System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant()
        }, MilestoneDestination.Passport, airport.CountryCode);

    /// <summary>
    /// Including AuthorityRevision in the key gives a revised roster a new key; the subtitle reads
    /// "1 flight" or "N flights", and only the first five flights become cards.
    /// </summary>
    internal static MilestoneNotice Roster(User user, Schedule roster, Airline? airline) =>
        new($"roster:{roster.Id}:{roster.AuthorityRevision}", Base(user, "roster", "Roster created",
            "Schedule", $"{roster.Flights.Count} {(roster.Flights.Count == 1 ? "flight" : "flights")}" +
                (airline == null ? "" : " · " + airline.Name), "View roster", "#d0c2f3", airline) with
        {
            Flights = roster.Flights.Take(5).Select(f => new MilestoneFlightCard(
                f.FlightNumber, f.DepartureAirport, f.ArrivalAirport, f.AircraftType)).ToArray()
        }, MilestoneDestination.Roster);

    internal static MilestoneNotice CustomFlight(User user, Flight flight, Airline airline) =>
        new($"custom-flight:{flight.Id}", Base(user, "roster", "Custom flight added", "Schedule",
            "Your flight is ready at the end of your roster.", "View roster", "#d0c2f3", airline) with
        {
            Flights = [new MilestoneFlightCard(flight.FlightNumber, flight.DepartureAirport,
                flight.ArrivalAirport, flight.AircraftType)]
        }, MilestoneDestination.Roster);

    /// <summary>
    /// Keyed by the event flight ID; the position choice sets both the subtitle wording and the
    /// uppercase EventPosition label.
    /// </summary>
    internal static MilestoneNotice Event(User user, WorldEvent item, EventRosterResult result,
        EventRosterPosition position) =>
        new("event:" + result.FlightId, Base(user, "event", "Event added to roster", "World events",
            item.Name + " · " + (position == EventRosterPosition.Next ? "Next flight" : "End of roster"),
            "View event flight", "#c5b1f5") with
        {
            EventName = item.Name,
            EventCategory = item.CategoryName,
            EventRoute = item.Origin.Icao + " → " + item.Airport.Icao,
            EventPosition = position == EventRosterPosition.Next ? "NEXT FLIGHT" : "END OF ROSTER"
        }, MilestoneDestination.EventRoster, item.AuthorityId);

    /// <summary>
    /// The caller supplies the key, and the subtitle shows the place, such as "#3".
    /// </summary>
    internal static MilestoneNotice TopTen(User user, int place, string key) => new(key, Base(
        user, "leaderboard", "Top 10 reached", "Leaderboard", $"#{place}", "View leaderboard", "#e5c88c") with
    { Place = place }, MilestoneDestination.Leaderboard);

    /// <summary>
    /// The descriptions of all purchase lines form both the dot-separated subtitle and the Items
    /// list.
    /// </summary>
    internal static MilestoneNotice Purchase(User user, ConfirmedPurchase purchase) =>
        new("purchase:" + purchase.Id, Base(user, "unboxing", "Purchase complete", "Store",
            string.Join(" · ", purchase.Lines.Select(l => l.Description)), "View purchase", "#c9b9a2") with
        { Items = purchase.Lines.Select(l => l.Description).ToArray() },
            MilestoneDestination.Purchase, purchase.Id);
}

// Persisted per account, independent of roster generation and airline choice.
// The file name is derived from SHA-256(UID) rather than exposing the raw UID.
internal sealed class MilestoneHistory
{
    /// <summary>
    /// A pending announcement of entering the top 10 at Place, identified by a random Key.
    /// </summary>
    internal sealed record LeaderboardRise(string Key, int Place);

    internal sealed class State
    {
        public HashSet<string> Seen { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Null until the first observation; ObservePlace treats 0 as unranked.
        /// </summary>
        public int? LastPlace { get; set; }
        public List<LeaderboardRise> PendingLeaderboardRises { get; set; } = [];
    }

    private readonly string _directory;
    private readonly object _gate = new();
    private readonly Dictionary<string, State> _accounts = new(StringComparer.Ordinal);

    public MilestoneHistory(string directory) => _directory = directory;
    /// <summary>
    /// Each UID maps to one file name of 64 uppercase hex characters plus ".json".
    /// </summary>
    private string PathFor(string uid) => Path.Combine(_directory,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uid))) + ".json");

    private State Read(string uid)
    {
        // Callers hold _gate. State is loaded at most once per UID; a missing or unreadable file
        // silently yields a fresh State, which the next Save writes over that file.
        if (_accounts.TryGetValue(uid, out var state)) return state;
        try { state = JsonSerializer.Deserialize<State>(File.ReadAllText(PathFor(uid))); } catch { }
        return _accounts[uid] = state ?? new State();
    }

    private void Save(string uid, State state)
    {
        try
        {
            // I/O and permission failures are swallowed, so the in-memory State stays updated even
            // if it never reaches disk.
            Directory.CreateDirectory(_directory);
            // Write a temporary file, then replace atomically. A crash cannot
            // leave an account's milestone set empty/corrupt.
            var path = PathFor(uid);
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state));
            File.Move(temporary, path, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal bool HasSeen(string uid, string key) { lock (_gate) return Read(uid).Seen.Contains(key); }

    internal void MarkSeen(string uid, string key)
    {
        lock (_gate)
        {
            var state = Read(uid);
            // A key already seen returns without rewriting the file.
            if (!state.Seen.Add(key)) return;
            // The leaderboard only shows the user's latest rank. Once an older
            // missed rise has been seen, replaying it on a later login would
            // announce a position the visible leaderboard can no longer show.
            state.PendingLeaderboardRises.RemoveAll(rise => rise.Key == key);
            Save(uid, state);
        }
    }

    // A refresh may jump from 25th to 8th without an intermediate refresh being
    // persisted. Retain only the entered ranks this pilot has not yet seen.
    internal IReadOnlyList<LeaderboardRise> ObservePlace(string uid, int place)
    {
        // Negative places are ignored and leave the stored state untouched.
        if (place < 0) return [];
        lock (_gate)
        {
            var state = Read(uid);
            // A rise is recorded when a prior place exists that was 0 or a larger number and the
            // new place is 1 to 10; 25 then 8 adds a rise at 8, and 8 then 3 adds a second one.
            if (state.LastPlace is { } previous && (previous == 0 || place < previous) && place >= 1 && place <= 10)
                state.PendingLeaderboardRises.Add(new LeaderboardRise(
                    "leaderboard-rise:" + Guid.NewGuid().ToString("N"), place));
            else if (state.LastPlace != place)
                // Regression, unranked, very first state: no rise to announce.
                state.PendingLeaderboardRises.Clear();
            state.LastPlace = place;
            Save(uid, state);
            // A repeated place takes neither branch, so 8 followed by 8 returns the same pending
            // rises again; the state is still saved on every call.
            return state.PendingLeaderboardRises.ToArray();
        }
    }

    internal bool IsSupersededLeaderboardRise(string uid, string key)
    {
        if (!key.StartsWith("leaderboard-rise:", StringComparison.Ordinal)) return false;
        // A rise key is superseded once it is no longer pending, whether MarkSeen removed it or a
        // later drop cleared the list; other keys are never superseded.
        lock (_gate) return Read(uid).PendingLeaderboardRises.All(rise => rise.Key != key);
    }
}
