/*
 * Keeps a local read-through cache of a user's rosters (schedules) and their flights, and
 * refreshes it from the career authority when one is configured. GetCurrentScheduleAsync drives
 * the main path: it optionally synchronizes from the cloud, retires rosters below the user's
 * confirmed reset floor, picks the newest unexpired roster for the flying key with two fallbacks,
 * then swaps in the latest flight copies, repairs unconfirmed flights and fills airline snapshot
 * fields. The _flights and _schedules stores are shared by every method, and each write is
 * followed by a LastSaveFailed check that turns a failed save into an IOException. Two semaphores
 * serialize job-change resets and cloud reads, and per-key timestamps throttle repeated cloud
 * reads. GenerateScheduleAsync builds a five-flight roster from operable routes and hands it to
 * SaveRosterAsync.
 */
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio
{
    public partial class FlightService : IFlightService
    {
        private readonly IAirlineService _airlineService;
        private readonly IUserService _userService;
        private readonly ICareerService _careerService;
        private readonly IEmailService _emailService;
        private readonly Services.ICareerAuthorityService _careerAuthority;
        /// <summary>
        /// Capacity-one lock that lets only one job-change reset run at a time.
        /// </summary>
        private readonly SemaphoreSlim _rosterMutationLock = new(1, 1);
        private readonly PendingFlightResetGate _pendingFlightResets = new();
        private readonly PendingFlightCompletionGate _pendingFlightCompletions = new();
        /// <summary>
        /// Capacity-one lock that serializes cloud roster reads, so the throttle dictionary and the
        /// cache edits made after a read never interleave.
        /// </summary>
        private readonly SemaphoreSlim _rosterReadLock = new(1, 1);
        private readonly SemaphoreSlim _activeFlightReadLock = new(1, 1);
        /// <summary>
        /// Earliest time the next cloud roster read may run, keyed "userId|flying:key". A
        /// job-change reset clears every entry with the user's prefix.
        /// </summary>
        private readonly Dictionary<string, DateTime> _nextRosterReadUtc = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// In this file these active-read throttle values are only reset, by
        /// ResetObsoleteJobRosters, so the next active-flight read is not served from a stale
        /// answer.
        /// </summary>
        private DateTime _nextGlobalActiveReadUtc;
        private string _noActiveReadUserId = string.Empty;
        private DateTime _nextValidatedActiveReadUtc;
        private string _validatedActiveReadUserId = string.Empty;
        private string _validatedActiveAttemptId = string.Empty;
        private DateTime _nextDeferredActiveReadUtc;
        private string _deferredActiveReadUserId = string.Empty;
        private readonly HashSet<string> _awardsInProgress = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _awardLock = new();

        // Local roster data is an offline read-through cache only. All accepted
        // career mutations must go through the configured career authority.
        private const int MaxPerFlightXp = 25000;

        /// <summary>
        /// Both recovery steps run synchronously during construction, before any public method can
        /// be called.
        /// </summary>
        public FlightService(IAirlineService airlineService, IUserService userService, ICareerService careerService,
            IEmailService emailService, Services.ICareerAuthorityService careerAuthority)
        {
            _airlineService = airlineService;
            _userService = userService;
            _careerService = careerService;
            _emailService = emailService;
            _careerAuthority = careerAuthority;
            RecoverRosterReplacements();
            RecoverCompletionJournals();
        }

        private void RecoverCompletionJournals()
        {
            // Enumerates a ToList snapshot because journals are removed from the same collection
            // inside the loop.
            foreach (var journal in _completionJournals.Values.ToList())
            {
                // An unsealed journal belongs to a report that was in flight when
                // the process stopped. Because client-supplied award values are
                // not trusted, recovery must reject it rather than attempt to
                // reconstruct or grant those unauthenticated values.
                if (!journal.IsSealed || journal.Award is null || !journal.ToReceipt().IsValid ||
                    !IsValidCompletionAwardSnapshot(journal.Award))
                    _completionJournals.Remove(journal.Id);
                else
                    _pendingFlightCompletions.Register(journal.FlightId, journal.Id);
            }
        }

        /// <summary>
        /// The finally block releases the lock even when the reset throws an IOException after a
        /// failed save.
        /// </summary>
        public async Task ResetRostersAfterJobChangeAsync(User user)
        {
            // Reserves and prepared copies can exist without a queryable attempt;
            // retirement is therefore pessimistic and driven by the confirmed floor.
            await _rosterMutationLock.WaitAsync();
            try { ResetObsoleteJobRosters(user); }
            finally { _rosterMutationLock.Release(); }
        }

        /// <summary>
        /// Retires flights and removes rosters that predate the user's confirmed
        /// reset floor.
        /// </summary>
        private void ResetObsoleteJobRosters(User user)
        {
            // A zero floor means no confirmed job reset has occurred. Do not retire
            // rosters based on schema-created timestamps.
            if (user.RosterResetVersion <= 0) return;
            // Records whether anything was retired or removed. The read caches are invalidated
            // only in that case.
            bool changed = false;
            // Materialized first because PersistFlight writes back into _flights while the loop
            // runs.
            foreach (var flight in _flights.Values.Where(f =>
                Services.JobChangeRosterPolicy.ShouldRetire(f, user)).ToList())
            {
                Services.JobChangeRosterPolicy.Retire(flight, user.RosterResetVersion);
                PersistFlight(flight);
                changed = true;
            }
            // Removes the user's schedules stamped below the floor. With a floor of 3, a schedule
            // at version 2 is removed and one at version 3 is kept.
            foreach (var pair in _schedules
                .Where(item => item.Value.UserId == user.Id &&
                    item.Value.RosterResetVersion < user.RosterResetVersion)
                .ToList())
            {
                _schedules.Remove(pair.Key);
                // Stops at the first failed removal. Flights retired and schedules removed before
                // it stay that way.
                if (_schedules.LastSaveFailed)
                    throw new IOException("The new job is confirmed, but the old roster could not be cleared. Restart Melsavio to retry.");
                changed = true;
            }
            if (!changed) return;
            // The trailing pipe keeps the prefix exact: user "u1" clears "u1|flying:default" but
            // not "u10|flying:default".
            foreach (var key in _nextRosterReadUtc.Keys.Where(key =>
                key.StartsWith(user.Id + "|", StringComparison.Ordinal)).ToList())
                _nextRosterReadUtc.Remove(key);
            // Clears the no-active, validated and deferred active-read caches so the next read
            // reflects the retired rosters.
            _noActiveReadUserId = string.Empty;
            _nextGlobalActiveReadUtc = default;
            ClearPositiveGlobalActiveReadCache();
            ClearDeferredGlobalActiveReadCache();
        }

        public async Task<Schedule> GetCurrentScheduleAsync(string userId)
        {
            // The user may be null, and the flying key is then canonicalized from null. The cloud
            // sync and the reset are both skipped.
            var user = await _userService.GetUserAsync(userId);
            var flyingKey = User.CanonicalizeFlyingKey(user?.EffectiveFlyingKey);
            // The sync result is ignored. On failure or throttling the existing local cache is
            // used as it is.
            if (user != null && _careerAuthority.IsConfigured)
                await TrySynchronizeRosterCacheAsync(user, flyingKey);
            // Local startup can also create no-airline templates. They are never a
            // substitute for an armed air-carrier roster; the cloud query above
            // replaces or clears this cache when a verified roster exists.
            if (user != null)
            {
                // Runs after the sync because applying authority data can raise the user's reset
                // floor and change the effective flying key, which is then read again.
                ResetObsoleteJobRosters(user);
                flyingKey = User.CanonicalizeFlyingKey(user.EffectiveFlyingKey);
            }
            // Only unexpired schedules, newest first, so each FirstOrDefault below returns the
            // newest match.
            var userSchedules = _schedules.Values
                .Where(s => s.UserId == userId && s.ValidUntil > DateTime.UtcNow)
                .OrderByDescending(s => s.CreatedDate)
                .ToList();
            // First choice is a schedule whose canonical flying key equals the user's.
            var result = userSchedules.FirstOrDefault(s =>
                string.Equals(User.CanonicalizeFlyingKey(s.FlyingKey), flyingKey, StringComparison.OrdinalIgnoreCase));
            if (result is null)
            {
                // A real GIG contract is stored under the GIG family, not under
                // a startup roster inferred from the editable airline key. When
                // GIG is selected, do not fall back to no-airline market flights:
                // if only those templates remain, return no GIG roster rather than
                // presenting ordinary generated jobs as contract work.
                if (string.IsNullOrWhiteSpace(user?.SelectedFlyingAirlineKey))
                {
                    // Only an actual no-airline roster may use the empty-key
                    // fallback. Unrelated persisted airline schedules must not
                    // leak into No Airline mode.
                    result = userSchedules.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.FlyingKey));
                }
            }
            // Last fallback, skipped for keys ending in "#gig": resolve the key as an airline and
            // accept a non-guest-contract schedule whose flying key or AirlineId that airline
            // matches.
            if (result is null && !string.IsNullOrWhiteSpace(flyingKey) &&
                !flyingKey.EndsWith("#gig", StringComparison.OrdinalIgnoreCase))
            {
                var selectedAirline = await _airlineService.GetAirlineByIdAsync(flyingKey);
                if (selectedAirline is not null)
                    result = userSchedules.FirstOrDefault(s =>
                        !s.IsGuestContractSchedule &&
                        (selectedAirline.MatchesId(User.CanonicalizeFlyingKey(s.FlyingKey)) ||
                         selectedAirline.MatchesId(s.AirlineId)));
            }
            // A null result is returned to the caller unchanged when no fallback matched.
            if (result != null)
            {
                // Get the latest version of each flight
                for (var i = 0; i < result.Flights.Count; i++)
                {
                    // Replaces entries in the schedule's own list, so the returned schedule holds
                    // the stored flight objects.
                    if (_flights.TryGetValue(result.Flights[i].Id, out var latest))
                    {
                        result.Flights[i] = latest;
                    }
                }

                // Repair runs before snapshot filling so a type or duration fixed here is already
                // in place when the flight is saved again.
                RepairScheduledFlights(result);
                // Shared across the loop so each distinct airline id is looked up at most once per
                // call.
                var airlineCache = new Dictionary<string, Airline?>(StringComparer.OrdinalIgnoreCase);
                foreach (var flight in result.Flights)
                {
                    // Awaited one flight at a time. A failed snapshot save throws out of
                    // GetCurrentScheduleAsync.
                    await EnsureAirlineSnapshotAsync(flight, user, airlineCache);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when the cache is current or was throttled, and false when the read was
        /// rejected, stale or failed. Every exception inside is caught and logged.
        /// </summary>
        private async Task<bool> TrySynchronizeRosterCacheAsync(User user,
            string flyingKey, bool force = false)
        {
            // A missing user or user id ends the call before the lock is taken.
            if (user is null || string.IsNullOrWhiteSpace(user.Id)) return false;
            // A blank key maps to "default". For user "u1" with key "" the context is
            // "flying:default" and the throttle key is "u1|flying:default".
            var normalizedFlyingKey = string.IsNullOrWhiteSpace(flyingKey) ? "default" : flyingKey.Trim();
            var contextKey = "flying:" + normalizedFlyingKey;
            var cacheKey = user.Id + "|" + contextKey;
            await _rosterReadLock.WaitAsync();
            try
            {
                try
                {
            var now = DateTime.UtcNow;
            // A bounded success TTL avoids an overlapping server login/cloud HTTP
            // round-trip on every roster refresh. Mutations pass force=true below.
            if (!force && _nextRosterReadUtc.TryGetValue(cacheKey, out var nextReadUtc) &&
                nextReadUtc > now)
                return true;
            // Stamped before the call, so a failure or a timeout still blocks retries for 10
            // seconds. Successful outcomes below extend this to 30.
            _nextRosterReadUtc[cacheKey] = now.AddSeconds(10);
            // After 10 seconds the token cancels the read, and the resulting exception lands in
            // the catch below.
            using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var read = await _careerAuthority.ReadRosterAsync(
                user.Id, contextKey, requestTimeout.Token);
            // A missing response, or an authority floor older than the local one, is rejected
            // without touching the cache.
            if (read is null ||
                (read.Authority is not null && read.Authority.RosterResetVersion < user.RosterResetVersion))
                return false;
            if (read.Authority is not null)
            {
                // Copies the authority state onto the user, retires rosters now below the floor
                // and persists the user.
                read.Authority.ApplyTo(user);
                ResetObsoleteJobRosters(user);
                await _userService.UpdateUserAsync(user);
            }
            // No roster on the server: remove only authority-confirmed schedules for this exact
            // context, then throttle for 30 seconds.
            if (!read.Found || read.Roster is null)
            {
                // Clear only rosters already proven to belong to this exact confirmed
                // key. Other keys, rather than the current editable flyingKey value,
                // identify retained contract/no-airline history.
                foreach (var pair in _schedules.Where(item => item.Value.UserId == user.Id &&
                        item.Value.AuthorityConfirmed &&
                        string.Equals(item.Value.AuthorityContextKey, contextKey, StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.Key).ToList())
                    _schedules.Remove(pair);
                _nextRosterReadUtc[cacheKey] = now.AddSeconds(30);
                return true;
            }
            var snapshot = read.Roster;
            // Older authority backends may omit a floor on the no-roster response.
            // Re-check the returned snapshot before persisting it; otherwise an old
            // roster can be re-imported immediately after an archive retirement.
            if (snapshot.RosterResetVersion < user.RosterResetVersion)
                return false;
            // For the same confirmed flying key, preserve at most one active
            // contract roster. A newer cloud ID retires the older cached key, which
            // prevents legacy/current duplicate key families from accumulating.
            var existingContractRoster = _schedules.Values
                .Where(schedule => schedule.UserId == user.Id &&
                    (string.Equals(schedule.Id, snapshot.RosterId, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(schedule.AuthorityContextKey, snapshot.ContextKey, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(schedule => schedule.CreatedDate)
                .FirstOrDefault();
            // The user's cached flights keyed by id. Ids that differ only in case collapse to the
            // first entry, so ToDictionary cannot throw on duplicates.
            var flightCache = _flights.Values.Where(flight =>
                    flight.UserId == user.Id &&
                    !string.IsNullOrWhiteSpace(flight.Id))
                .GroupBy(flight => flight.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(),
                    StringComparer.OrdinalIgnoreCase);
            // Construct every cache entry before changing the edge. If a row is
            // malformed, the previous complete cloud cache remains intact.
            var projected = Services.RosterCacheProjection.Project(
                user.Id,
                flyingKey,
                snapshot,
                existingContractRoster,
                flightCache);
            // Import the flights first so the cached roster never names
            // flights that are missing locally.
            _flights.SetRange(projected.Flights.Select(
                flight => new KeyValuePair<string, Flight>(flight.Id, flight)));
            // These IOExceptions are raised inside the inner try, so they are logged and reported
            // as false, not thrown to the caller.
            if (_flights.LastSaveFailed)
                throw new IOException("The cloud roster flights could not be cached locally.");
            // The roster is written only after its flights were stored successfully.
            _schedules[projected.Id] = projected;
            if (_schedules.LastSaveFailed)
                throw new IOException("The cloud roster could not be cached locally.");
            // Any other schedule of this user sharing the snapshot's context key is removed,
            // leaving one roster per context.
            foreach (var pair in _schedules.Where(item => item.Value.UserId == user.Id &&
                         !string.Equals(item.Key, projected.Id, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(item.Value.AuthorityContextKey, snapshot.ContextKey, StringComparison.OrdinalIgnoreCase))
                     .Select(item => item.Key)
                     .ToList())
                _schedules.Remove(pair);
            // A successful import suppresses further reads of this context for 30 seconds.
            _nextRosterReadUtc[cacheKey] = now.AddSeconds(30);
            return true;
                }
                catch (Exception error)
                {
                    // A failed or timed-out read leaves the local cache untouched.
                    Console.Error.WriteLine("[Melsavio] cloud roster refresh deferred: " + error.Message);
                    // Returning false lets GetCurrentScheduleAsync continue with whatever is
                    // already cached.
                    return false;
                }
            }
            finally { _rosterReadLock.Release(); }
        }

        private async Task EnsureAirlineSnapshotAsync(Flight flight, User? user,
            Dictionary<string, Airline?>? cache = null)
        {
            // Flights without an airline id are left as they are.
            if (flight is null || string.IsNullOrWhiteSpace(flight.AirlineId))
                return;
            // Skips the lookup only when the name, star tier, service type and operator ICAO are
            // all present.
            if (!string.IsNullOrWhiteSpace(flight.AirlineNameSnapshot) &&
                (flight.RewardStarTierOverride.HasValue &&
                 !string.IsNullOrWhiteSpace(flight.ServiceType) &&
                 !string.IsNullOrWhiteSpace(flight.OperatorIcao)))
                return;

            cache ??= new Dictionary<string, Airline?>(StringComparer.OrdinalIgnoreCase);
            // A failed lookup is cached as null, so a failing airline is not queried again through
            // the same cache.
            if (!cache.TryGetValue(flight.AirlineId, out var snapshotAirline))
            {
                try { snapshotAirline = await _airlineService.GetAirlineByIdAsync(flight.AirlineId); }
                catch { snapshotAirline = null; }
                cache[flight.AirlineId] = snapshotAirline;
            }

            var changed = false;
            // Service type, operator ICAO and employer are filled together, and only while the
            // service type is blank.
            if (snapshotAirline is not null && string.IsNullOrWhiteSpace(flight.ServiceType))
            {
                flight.ServiceType = snapshotAirline.OperationType == AirlineOperationType.Cargo
                    ? "cargo" : "passenger";
                flight.OperatorIcao = snapshotAirline.IcaoCode;
                flight.EmployerId = snapshotAirline.EmployerId;
                changed = true;
            }
            // The name is copied only when the airline was found and has a non-blank name.
            if (string.IsNullOrWhiteSpace(flight.AirlineNameSnapshot) && !string.IsNullOrWhiteSpace(snapshotAirline?.Name))
            {
                flight.AirlineNameSnapshot = snapshotAirline!.Name;
                changed = true;
            }
            // An existing star-tier override is never replaced. Without one, the airline's rating
            // is used, else the user's employer tier when this flight belongs to the user's
            // current airline.
            if (!flight.RewardStarTierOverride.HasValue)
            {
                AirlineStarRating? pinnedStarFloor = snapshotAirline?.StarRating;
                if (!pinnedStarFloor.HasValue && user is not null &&
                    (string.Equals(user.CurrentAirlineId, flight.AirlineId, StringComparison.OrdinalIgnoreCase) ||
                     user.CurrentAirline?.MatchesId(flight.AirlineId) == true))
                    pinnedStarFloor = user.EmployerTier;
                if (pinnedStarFloor.HasValue)
                {
                    // Stored as the enum's integer value. No override is written when neither
                    // source gave a tier.
                    flight.RewardStarTierOverride = (int)pinnedStarFloor.Value;
                    changed = true;
                }
            }

            // Saved once per flight, only if a field changed, and a failed save throws.
            if (changed)
            {
                _flights[flight.Id] = flight;
                if (_flights.LastSaveFailed)
                    throw new IOException("The flight airline snapshot could not be saved to local storage.");
            }
        }

        private void RepairScheduledFlights(Schedule schedule)
        {
            // Rosters confirmed by the authority are never rewritten locally.
            if (schedule.AuthorityConfirmed) return;
            foreach (var flight in schedule.Flights)
            {
                // Only flights whose status value is 0 and that are not custom are repaired.
                if ((int)flight.Status != 0 || flight.IsCustomFlight) continue;
                var changed = false;

                // Concorde archive flights keep the Concorde type, its fixed block
                // times and a great-circle distance.
                if (string.Equals(flight.ArchiveRoutePackId, "archive_concorde",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Concorde archive flights always get the Concorde type. They skip the generic
                    // repair through the continue at the end of this branch.
                    if (!string.Equals(flight.AircraftType, "Concorde", StringComparison.OrdinalIgnoreCase))
                    {
                        flight.AircraftType = "Concorde";
                        changed = true;
                    }
                    var origin = flight.DepartureAirport?.Trim() ?? string.Empty;
                    var destination = flight.ArrivalAirport?.Trim() ?? string.Empty;
                    // The lookup key is "origin|destination" built from the trimmed ICAO codes. A
                    // differing block time is replaced and the arrival is moved to match.
                    if (ConcordeBlockTimes.TryGetValue(origin + "|" + destination, out var blockTime) &&
                        flight.ScheduledDuration != blockTime)
                    {
                        flight.ScheduledDuration = blockTime;
                        flight.ScheduledArrival = flight.ScheduledDeparture.Add(blockTime);
                        changed = true;
                    }
                    // Distance is filled only when it is missing, and only if the great-circle
                    // result is positive.
                    if (flight.Distance <= 0)
                    {
                        var routeDistance = RouteDataLoader.GreatCircleNm(origin, destination);
                        if (routeDistance > 0)
                        {
                            flight.Distance = routeDistance;
                            changed = true;
                        }
                    }
                    // Written back only when one of the three checks changed the flight.
                    if (changed) _flights[flight.Id] = flight;
                    continue;
                }

                // Jump/archive rosters keep their pinned telemetry and OFP truth.
                // Never let restore-time fleet inference rewrite that pin.
                if (!string.IsNullOrWhiteSpace(flight.ArchiveRoutePackId))
                    continue;

                // Replace 500 kt placeholder blocks, missing distances and
                // implausible block times with estimates from the route endpoints.
                var isPlaceholderBlock = flight.Distance > 0 &&
                    Math.Abs(flight.Distance - flight.ScheduledDuration.TotalHours * 500.0) < 2.0;
                // Placeholder example: 1000 nm over 2 h gives 2 × 500 = 1000, a difference under
                // 2, so the block counts as a placeholder.
                var blockImplausible = RouteDataLoader.IsImplausibleBlockTime(
                    flight.Distance, flight.ScheduledDuration.TotalMinutes);
                if (isPlaceholderBlock || flight.Distance <= 0 || blockImplausible)
                {
                    // When a positive great-circle distance is available, distance, block time,
                    // arrival and aircraft type are all recomputed from the route. The stable hash
                    // of the flight id makes the fleet pick repeatable for the same flight.
                    var inferredDistance = RouteDataLoader.GreatCircleNm(
                        flight.DepartureAirport, flight.ArrivalAirport);
                    if (inferredDistance > 0)
                    {
                        flight.Distance = inferredDistance;
                        flight.ScheduledDuration = RouteDataLoader.EstimateBlockTime(inferredDistance);
                        flight.ScheduledArrival = flight.ScheduledDeparture.Add(flight.ScheduledDuration);
                        flight.AircraftType = AirlineFleets.Pick(
                            flight.AirlineId, null, inferredDistance,
                            (int)flight.ScheduledDuration.TotalMinutes,
                            RouteDataLoader.StableHash(flight.Id),
                            flight.DepartureAirport, flight.ArrivalAirport);
                        changed = true;
                    }
                    else if (blockImplausible && flight.Distance > 0)
                    {
                        flight.ScheduledDuration = RouteDataLoader.EstimateBlockTime(flight.Distance);
                        flight.ScheduledArrival = flight.ScheduledDeparture.Add(flight.ScheduledDuration);
                        changed = true;
                    }
                }

                // Fill a missing aircraft type from the airline fleet.
                if (!changed && string.IsNullOrWhiteSpace(flight.AircraftType))
                {
                    flight.AircraftType = AirlineFleets.Pick(
                        flight.AirlineId, null, flight.Distance,
                        (int)flight.ScheduledDuration.TotalMinutes,
                        RouteDataLoader.StableHash(flight.Id),
                        flight.DepartureAirport, flight.ArrivalAirport);
                    changed = true;
                }
                if (changed)
                {
                    _flights[flight.Id] = flight;
                }
            }
        }

        public async Task<Schedule> GenerateScheduleAsync(string userId, string airlineId)
        {
            var airline = await _airlineService.GetAirlineWithRoutesAsync(airlineId);
            var user = await _userService.GetUserAsync(userId);
            // Both lookups run before the check. A missing airline or user raises
            // ArgumentException.
            if (airline == null || user == null) throw new ArgumentException(@"User or airline not found");
            if (airline.Routes == null || !airline.Routes.Any())
            {
                throw new InvalidOperationException($"No routes available for {airline.Name}");
            }

            var flights = new List<Flight>();
            var random = new Random();
            // Without a reviewed fleet only archive routes are eligible.
            var hasReviewedFleet = AirlineFleets.HasFleet(airline.StableKey, airline.Id);
            // Archive routes always qualify. Other routes must pass CanOperateRoute, which is
            // given the route's own aircraft type when the route names one.
            var eligibleRoutes = airline.Routes
                .Where(route => route.IsArchiveRoute ||
                    (hasReviewedFleet &&
                        (string.IsNullOrWhiteSpace(route.AircraftType)
                            ? AirlineFleets.CanOperateRoute(airline.StableKey,
                                airline.Id, route.Distance,
                                route.DepartureAirport, route.ArrivalAirport)
                            : AirlineFleets.CanOperateRoute(airline.StableKey,
                                airline.Id, route.Distance,
                                route.DepartureAirport, route.ArrivalAirport,
                                route.AircraftType))))
                .ToList();
            // Raised when routes exist but none can be flown, which is distinct from the no-routes
            // error above.
            if (eligibleRoutes.Count == 0)
                throw new InvalidOperationException(
                    $"No routes can be operated by {airline.Name}'s reviewed fleet.");
            // Builds five flights. Routes are drawn with replacement, so the same route can appear
            // more than once.
            for (var i = 0; i < 5; i++)
            {
                // Airport records are used only to fill city names the route leaves blank, falling
                // back to the ICAO code.
                var selectedRoute = eligibleRoutes[random.Next(eligibleRoutes.Count)];
                var departureAirport =
                    _airports.FirstOrDefault(a => a.IcaoCode == selectedRoute.DepartureAirport);
                var arrivalAirport = _airports.FirstOrDefault(a => a.IcaoCode == selectedRoute.ArrivalAirport);
                // Departures are spread out: flight i leaves i days plus 8 + 3i hours from now, so
                // i = 2 departs 2 days and 14 hours later. The fleet pick is seeded by the route
                // id's stable hash.
                var flight = new Flight
                {
                    Id = Guid.NewGuid().ToString(),
                    FlightNumber = Services.CallsignService.Build(
                        airline.IcaoCode, airline.Id, selectedRoute.FlightNumber, random.Next(1, 10000)),
                    DepartureAirport = selectedRoute.DepartureAirport,
                    ArrivalAirport = selectedRoute.ArrivalAirport,
                    DepartureCity = string.IsNullOrWhiteSpace(selectedRoute.DepartureCity)
                        ? departureAirport?.City ?? selectedRoute.DepartureAirport
                        : selectedRoute.DepartureCity,
                    ArrivalCity = string.IsNullOrWhiteSpace(selectedRoute.ArrivalCity)
                        ? arrivalAirport?.City ?? selectedRoute.ArrivalAirport
                        : selectedRoute.ArrivalCity,
                    ScheduledDeparture = DateTime.UtcNow.AddDays(i).AddHours(8 + i * 3),
                    ScheduledDuration = selectedRoute.FlightDuration,
                    Distance = selectedRoute.Distance,
                    AircraftType = !string.IsNullOrWhiteSpace(selectedRoute.AircraftType)
                        ? selectedRoute.AircraftType
                        : AirlineFleets.Pick(airline.StableKey, airline.Id, selectedRoute.Distance,
                            (int)selectedRoute.FlightDuration.TotalMinutes,
                            RouteDataLoader.StableHash(selectedRoute.Id),
                            selectedRoute.DepartureAirport, selectedRoute.ArrivalAirport),
                    UserId = userId,
                    AirlineId = airlineId,
                    ArchiveRoutePackId = selectedRoute.ArchiveRoutePackId,
                    OperatorIcao = airline.IcaoCode,
                    EmployerId = airline.EmployerId,
                    ServiceType = selectedRoute.ServiceType ??
                        (airline.OperationType == AirlineOperationType.Cargo ? "cargo" : "passenger"),
                    MissionType = selectedRoute.MissionType,
                    RewardRankOverride = (int)user.CurrentLevel,
                    Status = FlightStatus.Scheduled
                };
                // Arrival is derived from departure plus the route duration.
                flight.ScheduledArrival = flight.ScheduledDeparture.Add(flight.ScheduledDuration);
                flights.Add(flight);
            }

            // The roster is saved with the "Generated" and "Standard" labels and a count of five.
            return await SaveRosterAsync(userId, flights, "Generated",
                "Standard", flights.Count);
        }

        /// <summary>
        /// Returns null when the id is not cached.
        /// </summary>
        public Task<Flight> GetFlightAsync(string flightId) =>
            Task.FromResult(_flights.TryGetValue(flightId, out var flight) ? flight : null);

        /// <summary>
        /// Every single-flight write goes through here, so a failed local save always surfaces as
        /// an IOException.
        /// </summary>
        private static void PersistFlight(Flight flight)
        {
            _flights[flight.Id] = flight;
            if (_flights.LastSaveFailed)
                throw new IOException("The flight update could not be saved to local storage.");
        }

        public Task<Flight> UpdateFlightAsync(Flight flight)
        {
            PersistFlight(flight);
            return Task.FromResult(flight);
        }

        /// <summary>
        /// All flights are written as one range, followed by a single failure check.
        /// </summary>
        public Task SeedFlightsAsync(IReadOnlyList<Flight> flights)
        {
            _flights.SetRange(flights.Select(f => new KeyValuePair<string, Flight>(f.Id, f)));
            if (_flights.LastSaveFailed)
                throw new IOException("The flight history could not be saved to local storage.");
            return Task.CompletedTask;
        }
    }
}
