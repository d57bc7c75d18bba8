/*
 * Keeps roster replacements recoverable and builds the keys and ids rosters depend on. Flights,
 * schedules, roster-replace journals and completion journals live in static persisted dictionaries
 * that are shared by every instance. A journal counts as committed when its new schedule is
 * already stored. At recovery, committed journals have their old schedules and untouched retired
 * flights deleted, and uncommitted ones have their new schedule and flights undone. A journal is
 * removed only after both stores save without failure, so the next recovery pass retries any
 * failed save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio
{
    public partial class FlightService : Services.IFlightService
    {
        /// <summary>
        /// Makes a deep copy through a JSON round trip, so the copy shares no objects with the
        /// stored flight; a null result throws.
        /// </summary>
        private static Models.Flight CloneFlight(Models.Flight flight)
        {
            var json = JsonSerializer.Serialize(flight, FlightCloneOptions);
            return JsonSerializer.Deserialize<Models.Flight>(json, FlightCloneOptions)
                ?? throw new InvalidOperationException("A roster flight could not be copied safely.");
        }

        /// <summary>
        /// Uses the canonical flying key when present, otherwise the trimmed airline id. Throws
        /// when neither normalizes, so a roster without an operating airline never gets a key.
        /// </summary>
        internal static string BuildRosterAuthorityContextKey(Models.Schedule schedule)
        {
            var ownerKey = Models.User.CanonicalizeFlyingKey(schedule.FlyingKey);
            if (string.IsNullOrWhiteSpace(ownerKey)) ownerKey = schedule.AirlineId?.Trim() ?? string.Empty;
            if (!Models.User.TryNormalizeAuthorityFlyingIdentity(ownerKey, out var authorityFlying))
                throw new InvalidOperationException("This roster has no operating airline, so Melsavio cannot start its flights. Re-open your roster to rebuild it.");
            return "flying:" + authorityFlying;
        }

        /// <summary>
        /// The same authority key with the same flight ids in the same order always yields the same
        /// id. The id is the first 32 of the 64 hex digits of the SHA-256 hash, lowercased, so it
        /// is "roster_" plus 32 characters, 39 in all.
        /// </summary>
        private static string BuildStableRosterId(Models.Schedule schedule)
        {
            var material = schedule.AuthorityContextKey + "|" +
                string.Join("|", schedule.Flights.Select(f => f.Id));
            return "roster_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..32].ToLowerInvariant();
        }

        private void RecoverRosterReplacements()
        {
            // Iterates a snapshot because finalizing or rolling back removes entries from the
            // journal store.
            foreach (var journal in _rosterJournals.Values.ToList())
            {
                try
                {
                    // A stored new schedule marks the replacement as committed, so it is finished
                    // forward rather than undone.
                    if (_schedules.ContainsKey(journal.NewSchedule.Id))
                        FinalizeCommittedRoster(journal);
                    else
                        RollBackUncommittedRoster(journal);
                }
                catch (Exception ex)
                {
                    // The journal stays stored, so the next recovery pass tries it again.
                    Console.Error.WriteLine($"[Melsavio] roster replacement recovery deferred ({journal.Id}): {ex.Message}");
                }
            }
        }

        private void FinalizeCommittedRoster(RosterReplaceJournal journal)
        {
            // Skips the new schedule's own id, compared case-insensitively, so a replacement that
            // reuses an id does not delete itself.
            foreach (var oldScheduleId in journal.PreviousScheduleIds
                         .Where(id => !string.Equals(id, journal.NewSchedule.Id, StringComparison.OrdinalIgnoreCase)))
            {
                _schedules.Remove(oldScheduleId);
            }

            foreach (var flightId in journal.RetiredFlightIds)
            {
                // Only flights still in Scheduled status are deleted; flights that have moved past
                // it are kept.
                if (_flights.TryGetValue(flightId, out var oldFlight) &&
                    oldFlight.Status == FlightStatus.Scheduled)
                {
                    _flights.Remove(flightId);
                }
            }

            _schedules.Persist();
            _flights.Persist();
            if (_schedules.LastSaveFailed || _flights.LastSaveFailed)
            {
                Console.Error.WriteLine($"[Melsavio] committed roster {journal.NewSchedule.Id} needs cleanup retry.");
                return;
            }
            // Removed last, so a failed save leaves the journal for another cleanup attempt.
            _rosterJournals.Remove(journal.Id);
        }

        private void RollBackUncommittedRoster(RosterReplaceJournal journal)
        {
            _schedules.Remove(journal.NewSchedule.Id);
            if (journal.PreviousFlights.Count > 0)
            {
                // Puts the pre-replacement flight objects back under their own ids.
                _flights.SetRange(journal.PreviousFlights
                    .Select(flight => new KeyValuePair<string, Models.Flight>(flight.Id, flight)));
            }
            foreach (var flightId in journal.NewFlightIds)
                _flights.Remove(flightId);

            _schedules.Persist();
            _flights.Persist();
            // On a failed save the journal stays and rollback runs again on the next recovery.
            if (_schedules.LastSaveFailed || _flights.LastSaveFailed)
                return;
            _rosterJournals.Remove(journal.Id);
        }

        /// <summary>
        /// Builds one scheduled flight departing an hour from now and saves it through the normal
        /// roster path.
        /// </summary>
        public Task<Models.Schedule> CreateTestFlightAsync(string userId)
        {
            var flight = new Models.Flight
            {
                Id               = Guid.NewGuid().ToString(),
                FlightNumber     = "TEST001",
                DepartureAirport = "KATL",
                ArrivalAirport   = "KPIT",
                DepartureCity    = "Atlanta",
                ArrivalCity      = "Pittsburgh",
                ScheduledDeparture = DateTime.UtcNow.AddHours(1),
                ScheduledDuration  = TimeSpan.FromMinutes(98),
                Distance         = 412,
                AircraftType     = "B737-800",
                UserId           = userId,
                Status           = FlightStatus.Scheduled,
            };
            // Arrival is derived from departure, here one hour from now plus 98 minutes.
            flight.ScheduledArrival = flight.ScheduledDeparture.Add(flight.ScheduledDuration);

            var flights = new List<Models.Flight> { flight };
            return SaveRosterAsync(userId, flights, "Test", "Single", 1);
        }

        /// <summary>
        /// Properties without setters are left out of the clone JSON.
        /// </summary>
        private static readonly JsonSerializerOptions FlightCloneOptions = new JsonSerializerOptions
        {
            IgnoreReadOnlyProperties = true
        };

        /// <summary>
        /// Static, so every FlightService instance shares the same stored schedules; the same holds
        /// for the stores below.
        /// </summary>
        private static readonly Services.PersistedDictionary<Models.Schedule> _schedules =
            new Services.PersistedDictionary<Models.Schedule>("schedules");

        private static readonly Services.PersistedDictionary<Models.Flight> _flights =
            new Services.PersistedDictionary<Models.Flight>("flights");

        private static readonly Services.PersistedDictionary<RosterReplaceJournal> _rosterJournals =
            new Services.PersistedDictionary<RosterReplaceJournal>("roster-replace-journals");

        private static readonly Services.PersistedDictionary<FlightCompletionJournal> _completionJournals =
            new Services.PersistedDictionary<FlightCompletionJournal>("flight-completion-journals");

        private static readonly List<Models.Airport> _airports = Models.Airport.GetMajorAirports();

        private static readonly TimeSpan GlobalActiveReadCacheLifetime = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Keyed case-insensitively by two airport codes joined with "|", and each direction has
        /// its own entry and its own time.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, TimeSpan> ConcordeBlockTimes =
            new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase)
            {
                ["EGLL|KJFK"] = TimeSpan.FromHours(3).Add(TimeSpan.FromMinutes(35)),
                ["KJFK|EGLL"] = TimeSpan.FromHours(3).Add(TimeSpan.FromMinutes(20)),
                ["EGLL|TBPB"] = TimeSpan.FromHours(4).Add(TimeSpan.FromMinutes(20)),
                ["TBPB|EGLL"] = TimeSpan.FromHours(4).Add(TimeSpan.FromMinutes(10)),
                ["LFPG|KJFK"] = TimeSpan.FromHours(3).Add(TimeSpan.FromMinutes(45)),
                ["KJFK|LFPG"] = TimeSpan.FromHours(3).Add(TimeSpan.FromMinutes(35)),
                ["LFPG|KIAD"] = TimeSpan.FromHours(3).Add(TimeSpan.FromMinutes(55)),
                ["KIAD|LFPG"] = TimeSpan.FromHours(3).Add(TimeSpan.FromMinutes(45)),
            };

        private const decimal MaxPerFlightSalary = 60000m;

        /// <summary>
        /// Four strings that together identify a flight attempt and its roster flight.
        /// </summary>
        private readonly record struct ExpiredActiveReceipt(
            string FlightAttemptId,
            string RosterId,
            string RosterFlightId,
            string TelemetryGeneration);

        private sealed class ActiveFlightClearedDuringHydrationException : Exception
        {
        }

        /// <summary>
        /// Carries the active flight record out of the code that throws it.
        /// </summary>
        private sealed class ExpiredActiveFlightDuringHydrationException : Exception
        {
            public ExpiredActiveFlightDuringHydrationException(Services.CareerAuthorityActiveFlight active)
            {
                Active = active;
            }

            public Services.CareerAuthorityActiveFlight Active { get; }
        }

        /// <summary>
        /// Expired defaults to null when no expired receipt is given.
        /// </summary>
        private readonly record struct RejectedFlightStartRecovery(
            bool RetryWithNewReceipt,
            Models.Flight ActiveFlight,
            ExpiredActiveReceipt? Expired = null);
    }
}
