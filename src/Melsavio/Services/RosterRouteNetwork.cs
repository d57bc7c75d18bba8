/*
 * Builds a directed network of flight legs from route records and draws rosters from it. The
 * constructor normalises airport codes, drops unusable routes, keeps one leg per direction and
 * adds estimated reverse legs, then stores the result as a fixed leg list. Describe, PairCount and
 * Generate all filter that list by duration band through ForDuration, so an unknown band throws
 * ArgumentException in each of them. Generate then indexes the filtered legs by departure airport
 * and builds a Connected, Hub return or Random roster using the supplied Random.
 */
namespace Melsavio.Services;

/// <summary>
/// Scheduled route network for roster generation. Includes real archive legs plus
/// opposite-direction estimates where operators commonly offer a return flight.
/// </summary>
public sealed class RosterRouteNetwork
{
    /// <summary>
    /// Holds one leg per case-insensitive direction key, with real routes added before estimated
    /// reverses; it is assigned only in the constructor.
    /// </summary>
    private readonly IReadOnlyList<Leg> _legs;

    public IReadOnlyList<Leg> Legs => _legs;

    public RosterRouteNetwork(IEnumerable<Models.Route> routes)
    {
        // The first route seen for a direction wins through TryAdd, and later duplicates are
        // dropped even if their distance or duration differs.
        var legs = new Dictionary<string, Leg>(StringComparer.OrdinalIgnoreCase);
        foreach (var route in routes)
        {
            // Trimming and upper-casing make " jfk" and "JFK" the same airport; a null code
            // becomes empty and the route is skipped.
            var dep = route.DepartureAirport?.Trim().ToUpperInvariant() ?? "";
            var arr = route.ArrivalAirport?.Trim().ToUpperInvariant() ?? "";
            if (dep.Length == 0 || arr.Length == 0 || dep == arr)
                continue;
            // A leg with zero or negative duration could never be chosen, because every band
            // requires a positive duration.
            if (route.FlightDuration <= TimeSpan.Zero)
                continue;

            // A nonpositive stored distance falls back to the great-circle distance between the
            // codes; if that is also nonpositive, the route is skipped.
            var nm = route.Distance > 0 ? route.Distance : RouteDataLoader.GreatCircleNm(dep, arr);
            if (nm <= 0)
                continue;

            legs.TryAdd(Key(dep, arr), new Leg(route, dep, arr, nm, route.FlightDuration, false));
        }

        // Add estimated return legs for non-archive routes that allow a synthetic return.
        foreach (var leg in legs.Values.ToArray())
        {
            // Iterating the ToArray snapshot lets this loop add to the dictionary it reads. TryAdd
            // keeps a loaded opposite route over an estimate, so with both A→B and B→A loaded no
            // estimate is made. An estimate reuses the source route and distance, takes a block
            // time estimated from that distance and sets IsReverse.
            if (leg.Source.IsArchiveRoute || !leg.Source.AllowSyntheticReturn) continue;
            legs.TryAdd(Key(leg.Arrival, leg.Departure),
                new Leg(leg.Source, leg.Arrival, leg.Departure, leg.Distance,
                    RouteDataLoader.EstimateBlockTime(leg.Distance), true));
        }

        _legs = legs.Values.ToArray();
    }

    /// <summary>
    /// For example, JFK to LHR gives "JFK|LHR".
    /// </summary>
    private static string Key(string from, string to) => from + "|" + to;

    /// <summary>
    /// Returns true when a simulated duration belongs to the selected family.
    /// </summary>
    public static bool MatchesDuration(TimeSpan duration, string band) => band switch
    {
        "Short" => duration.TotalHours > 0 && duration.TotalHours < 3,
        "Medium" => duration.TotalHours >= 3 && duration.TotalHours <= 8,
        "Long" => duration.TotalHours > 8,
        "Random" => duration > TimeSpan.Zero,
        _ => throw new ArgumentException("Choose Short, Medium, Long or Random.", nameof(band)),
    };

    /// <summary>
    /// Filters routes before generation; the family is an explicit user
    /// requirement and must not be mistaken for a preference.
    /// </summary>
    public IReadOnlyList<Leg> ForDuration(string band) =>
        _legs.Where(leg => MatchesDuration(leg.Duration, band)).ToArray();

    /// <summary>
    /// Counts same-length routes independent of direction.
    /// </summary>
    public int PairCount(string band) =>
        ForDuration(band).Select(leg => string.CompareOrdinal(leg.Departure, leg.Arrival) < 0
                ? Key(leg.Departure, leg.Arrival) : Key(leg.Arrival, leg.Departure))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// An empty network and an empty band each get a fixed message. An unknown band throws in
    /// ForDuration before the label switch, so that switch's default only labels Random.
    /// </summary>
    public string Describe(string band, int flightCount = 1)
    {
        if (_legs.Count == 0)
            return "Routes unavailable. Reopen the roster builder to reload, or choose another airline.";

        // Counts directed legs, so A→B and B→A count as two routes here, unlike PairCount.
        var matchingRoutes = ForDuration(band).Count;
        if (matchingRoutes == 0)
            return "No routes in this duration. Choose another duration.";

        var family = band switch
        {
            "Short" => "Under 3 hours",
            "Medium" => "3–8 hours",
            "Long" => "Over 8 hours",
            _ => "All available durations",
        };
        // N0 adds culture-specific group separators, so 1250 becomes "1,250 routes" under an
        // English culture.
        var routes = matchingRoutes == 1 ? "1 route" : $"{matchingRoutes:N0} routes";
        // With flightCount 5 and 3 matching routes, this returns "Only 3 routes available. Flights
        // will repeat."
        return flightCount <= matchingRoutes
            ? $"{family} · {routes} available"
            : $"Only {routes} available. Flights will repeat.";
    }

    /// <summary>
    /// Generates a connected roster, a hub-and-return roster or an unconstrained independent-leg roster.
    /// </summary>
    public IReadOnlyList<Leg> Generate(
        string band, string type, int count,
        IReadOnlyCollection<string> hubs, Random random)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        if (_legs.Count == 0) throw new InvalidOperationException(
            "Routes are unavailable for this airline. Reopen the roster builder to reload, or choose another airline.");
        var available = ForDuration(band);
        if (available.Count == 0) throw new InvalidOperationException(
            $"This airline has no {band.ToLowerInvariant()} routes. Choose another duration.");
        // All later choices come from this band-filtered set, looked up by the airport the roster
        // currently ends at.
        var outgoing = available.GroupBy(leg => leg.Departure, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        var result = new List<Leg>();

        // Picks uniformly and needs a nonempty set; each roster branch filters its choices so that
        // they are nonempty.
        Leg RandomChoice(IEnumerable<Leg> choices)
        {
            var values = choices.ToArray();
            return values[random.Next(values.Length)];
        }
        Leg[] Outgoing(string airport) =>
            outgoing.TryGetValue(airport, out var legs) ? legs : Array.Empty<Leg>();
        // Callers pass the last leg's departure as previous, so after A→B this avoids B→A and
        // takes it only when no other leg is offered.
        Leg Continue(IEnumerable<Leg> choices, string previous)
        {
            var values = choices.ToArray();
            var different = values.Where(leg => leg.Arrival != previous).ToArray();
            return RandomChoice(different.Length > 0 ? different : values);
        }
        bool CanReturn(Leg leg) => Outgoing(leg.Arrival).Any(back => back.Arrival == leg.Departure);
        // A one-leg roster may start anywhere; longer rosters need a way back from the first
        // arrival.
        bool CanStart(Leg leg) => count == 1 || CanReturn(leg);

        if (type == "Connected")
        {
            // Connected itineraries need a real continuation after every intermediate
            // arrival (including schedule-only return legs), not just the first leg.
            var memo = new Dictionary<(string Origin, int Remaining), bool>();
            // Reports whether a chain of remaining legs can start at origin. Results are cached
            // per (origin, remaining), so each pair is searched once and recursion depth is at
            // most count.
            bool CanFinish(string origin, int remaining)
            {
                if (remaining == 0) return true;
                if (memo.TryGetValue((origin, remaining), out var cached)) return cached;
                return memo[(origin, remaining)] = Outgoing(origin).Any(leg =>
                    CanFinish(leg.Arrival, remaining - 1));
            }
            // For count 3, a first leg qualifies only if two more legs can follow from its
            // arrival.
            var canStartConnected = available.Where(leg => CanFinish(leg.Arrival, count - 1)).ToArray();
            if (canStartConnected.Length == 0)
                throw new InvalidOperationException(
                    $"These routes cannot form {count} connected legs. Choose fewer legs or the Random roster type.");
            // Prefers a first leg whose second leg can avoid flying straight back while still
            // completing the roster.
            bool CanContinueConnected(Leg leg) => count > 1 &&
                Outgoing(leg.Arrival).Any(next => next.Arrival != leg.Departure &&
                                                  CanFinish(next.Arrival, count - 2));
            // Reads result.Count when evaluated, so each added leg still leaves a finishable chain
            // and the next filtered set is never empty.
            bool CanReachConnected(Leg leg) => CanFinish(leg.Arrival, count - result.Count - 1);

            var first = canStartConnected.Where(CanContinueConnected).ToArray();
            result.Add(RandomChoice(first.Length > 0 ? first : canStartConnected));
            while (result.Count < count)
            {
                var last = result[^1];
                result.Add(Continue(
                    Outgoing(last.Arrival).Where(CanReachConnected), last.Departure));
            }
        }
        else if (type == "Hub return")
        {
            var firstChoices = available.Where(CanStart).ToArray();
            if (firstChoices.Length == 0)
                throw new InvalidOperationException("No return route fits this duration. Choose Connected or Random, or another duration.");
            // The first leg from a listed hub is preferred; otherwise any returnable leg is used,
            // and its departure becomes the hub.
            var preferred = firstChoices.Where(leg => hubs.Contains(leg.Departure, StringComparer.OrdinalIgnoreCase));
            result.Add(RandomChoice(preferred.Any() ? preferred : firstChoices));
            var hub = result[0].Departure;
            while (result.Count < count)
            {
                var last = result[^1];
                // Away from the hub, only legs back to the hub qualify. At the hub, an outbound
                // leg must have a way back unless it is the final leg, so count 3 can give A→B,
                // B→A, A→C.
                var next = Outgoing(last.Arrival).Where(leg =>
                    last.Arrival == hub
                        ? count - result.Count == 1 || CanReturn(leg)
                        : leg.Arrival == hub);
                result.Add(Continue(next, last.Departure));
            }
        }
        else if (type == "Random")
        {
            // Mixes independent legs with continuations; at least one leg does not
            // depart from the previous arrival.
            var returned = false;
            result.Add(RandomChoice(available));
            while (result.Count < count)
            {
                var last = result[^1];
                // Holds legs that do not depart from the last arrival, so picking one breaks the
                // chain.
                var connected = available.Where(leg => leg.Departure != last.Arrival).ToArray();
                // On the final leg, if no break has happened yet, a break is forced whenever such
                // a leg exists.
                var preferConnected = result.Count == count - 1 && !returned;
                // Otherwise, each step takes a break with probability one half when one is
                // possible.
                var choices = connected.Length > 0 && (preferConnected || random.Next(2) == 1)
                    ? connected
                    : Outgoing(last.Arrival);
                // If the chosen set is empty, any band leg is taken.
                Leg next = choices.Length > 0
                    ? Continue(choices, last.Departure)
                    : RandomChoice(available);
                if (next.Departure != last.Arrival) returned = true;
                result.Add(next);
            }
        }
        else throw new ArgumentException("Choose Connected, Hub return or Random.", nameof(type));
        // Rechecks every chosen leg against the band before the roster is returned.
        if (result.Any(leg => !MatchesDuration(leg.Duration, band)))
            throw new InvalidOperationException("A route does not fit the selected duration. Generate the roster again.");
        return result;
    }

    /// <summary>
    /// IsReverse marks estimated return legs whose duration comes from EstimateBlockTime rather
    /// than the source route.
    /// </summary>
    public sealed record Leg(Models.Route Source, string Departure,
        string Arrival, int Distance, TimeSpan Duration, bool IsReverse);
}
