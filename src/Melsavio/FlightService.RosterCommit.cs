/*
 * Replaces a user's roster. It checks the request, then builds a new Schedule from cloned flights
 * stamped with the user, airline, reset version and reward overrides, and derives the schedule's
 * authority context key and stable id. The roster is committed to the career authority first. Only
 * after that succeeds is a replace journal saved, recording the previous schedules, earlier copies
 * of reused flights, the new ids and the retired ids. Flights and then the schedule are written to
 * the local stores, and the journal is either finalized or, if a write failed, rolled back.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using System.Web;
using IO = System.IO;
using Melsavio.Data;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio
{
    public partial class FlightService : IFlightService
    {
        public async Task<Schedule> GenerateScheduleAsync(
            List<Flight> flights,
            string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
                throw new ArgumentException("A user is required.", nameof(userId));
            if (flights == null || flights.Count == 0)
                throw new ArgumentException("A roster must contain at least one flight.", nameof(flights));

            // Roster changes are refused while a flight is active for this user, so an in-progress
            // flight is never swapped out.
            var active = await GetActiveFlightAsync(userId);
            if (active != null)
                throw new InvalidOperationException(
                    $"Finish or abort {active.FlightNumber} before changing your roster.");

            var user = await _userService.GetUserAsync(userId)
                ?? throw new InvalidOperationException("The pilot career could not be loaded.");
            string effectiveAirlineId = user.CurrentAirlineId ?? "";
            // The guest airline is the first non-blank AirlineId among the rows; null rows are
            // skipped here but rejected in the loop below.
            string guestAirlineId = flights
                .Select(f => f?.AirlineId)
                .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id)) ?? "";
            // A roster counts as a guest contract only when the user has an active gig and the
            // roster airline matches it ignoring case, so rows naming "ABC" match a gig airline
            // "abc".
            bool isGuestContractRoster = user.HasActiveContractGig
                && !string.IsNullOrWhiteSpace(guestAirlineId)
                && string.Equals(
                    guestAirlineId,
                    user.ActiveContractGigAirlineId,
                    StringComparison.OrdinalIgnoreCase);
            string flyingKey = User.CanonicalizeFlyingKey(user.EffectiveFlyingKey);
            // Prefer the airline named by the roster rows; fall back to the career airline.
            // An airline-less roster is valid.
            string rosterAirlineId = !string.IsNullOrWhiteSpace(guestAirlineId)
                ? guestAirlineId
                : effectiveAirlineId;
            Airline? rosterAirline = null;
            if (!string.IsNullOrWhiteSpace(rosterAirlineId))
            {
                // Lookup failures are swallowed and leave rosterAirline null, so no name snapshot
                // is set and the star tier falls back to the user's EmployerTier.
                try { rosterAirline = await _airlineService.GetAirlineByIdAsync(rosterAirlineId); }
                catch { }
            }
            Schedule schedule = new()
            {
                Id = string.Empty,
                UserId = userId,
                AirlineId = rosterAirlineId,
                FlyingKey = flyingKey,
                RosterResetVersion = user.RosterResetVersion,
                IsGuestContractSchedule = isGuestContractRoster,
                GuestContractAirlineId = isGuestContractRoster ? rosterAirlineId : null,
                CreatedDate = DateTime.UtcNow,
                ValidUntil = DateTime.MaxValue,
                Flights = new List<Flight>(),
                ActiveFlightId = null
            };

            // Ids are compared ignoring case, so "F1" and "f1" count as duplicates; blank ids get
            // a fresh Guid before the check.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Flight incoming in flights)
            {
                if (incoming == null) throw new ArgumentException("A roster cannot contain a null flight.", nameof(flights));
                // Only the clone is modified, so the caller's Flight objects keep their original
                // status and fields.
                var flight = CloneFlight(incoming);
                if (string.IsNullOrWhiteSpace(flight.Id)) flight.Id = Guid.NewGuid().ToString();
                if (!seenIds.Add(flight.Id))
                    throw new InvalidOperationException($"Roster contains duplicate flight id '{flight.Id}'.");
                flight.UserId = userId;
                flight.RosterResetVersion = user.RosterResetVersion;
                if (!string.IsNullOrEmpty(rosterAirlineId))
                    flight.AirlineId = rosterAirlineId;
                flight.IsGuestContractFlight = isGuestContractRoster;
                // Each ??= keeps a value the incoming flight already carries, so only missing
                // snapshots and reward overrides are filled in.
                flight.AirlineNameSnapshot ??= rosterAirline?.Name;
                // Freeze the reward profile on this roster's own record.
                flight.RewardStarTierOverride ??= (int)(isGuestContractRoster
                    ? user.EmployerTier
                    : rosterAirline?.StarRating ?? user.EmployerTier);
                flight.RewardRankOverride ??= (int)user.CurrentLevel;
                // A selected record becomes a fresh scheduled row, never a terminal or progressed history.
                flight.Status = FlightStatus.Scheduled;
                flight.ActualDeparture = null;
                flight.ActualArrival = null;
                schedule.Flights.Add(flight);
            }
            // The key and id are derived only after every flight has been added, and are then
            // copied onto each flight.
            schedule.AuthorityContextKey = BuildRosterAuthorityContextKey(schedule);
            schedule.Id = BuildStableRosterId(schedule);
            foreach (var flight in schedule.Flights)
            {
                flight.AuthorityRosterContextKey = schedule.AuthorityContextKey;
                flight.AuthorityRosterId = schedule.Id;
            }
            bool replacingDefault = string.IsNullOrWhiteSpace(user.SelectedFlyingAirlineKey);

            // Previous schedules are those for the same user (ignoring case), the same flying key
            // and the same reset version.
            var previous = _schedules.Where(s =>
                    string.Equals(s.Value.UserId, userId, StringComparison.OrdinalIgnoreCase) &&
                    MatchesRosterFlyingKey(s.Value, flyingKey) &&
                    s.Value.RosterResetVersion == user.RosterResetVersion)
                .Select(s => s.Value)
                .ToList();
            var retainedIds = schedule.Flights.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Retired ids are flights in previous schedules that the new roster drops. For
            // example, with an old roster A,B and a new roster B,C, A is retired, B's stored copy
            // is saved in previousFlights, and C is a new id.
            var previousIds = previous.SelectMany(s => s.Flights)
                .Select(f => f.Id)
                .Where(id => !retainedIds.Contains(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // These clones capture the stored state of reused ids before they are overwritten, so
            // a rollback can restore them.
            var previousFlights = schedule.Flights
                .Where(f => _flights.ContainsKey(f.Id))
                .Select(f => _flights.TryGetValue(f.Id, out var existing) ? CloneFlight(existing) : null)
                .Where(f => f != null)
                .Cast<Flight>()
                .ToList();
            var previousFlightIds = previousFlights.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The server commit is cancelled after 20 seconds.
            using var commitTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            // The roster is committed to the server before it is published locally.
            var authorityResult = await _careerAuthority.CommitRosterAsync(
                schedule, $"roster_{schedule.Id}", commitTimeout.Token);
            // A null result, an uncommitted result or a missing roster throws before anything
            // local is written, leaving the local stores untouched.
            if (authorityResult?.Committed != true || authorityResult.Roster == null)
                throw new InvalidOperationException("Melsavio could not commit the secure server roster.");
            schedule.AuthorityConfirmed = true;
            schedule.AuthorityRevision = authorityResult.Roster.Revision;
            // The next roster flight is the first one in the submitted order, or empty if there is
            // none.
            schedule.AuthorityNextRosterFlightId = schedule.Flights.FirstOrDefault()?.Id ?? "";
            // The user record is saved only when the authority returned career data to apply.
            authorityResult.Authority?.ApplyTo(user);
            if (authorityResult.Authority != null)
                await _userService.UpdateUserAsync(user);

            var journal = new RosterReplaceJournal
            {
                Id = Guid.NewGuid().ToString("N"),
                UserId = userId,
                NewSchedule = schedule,
                PreviousScheduleIds = previous.Select(s => s.Id).ToList(),
                PreviousFlights = previousFlights,
                NewFlightIds = schedule.Flights.Select(f => f.Id).Where(id => !previousFlightIds.Contains(id)).ToList(),
                RetiredFlightIds = previousIds
            };
            // The journal is saved before any store changes. If that save fails, the method throws
            // before any flight is written.
            _rosterJournals[journal.Id] = journal;
            if (_rosterJournals.LastSaveFailed)
                throw new IO.IOException("The roster replacement journal could not be saved.");

            bool committed = false;
            try
            {
                // Flights are stored before the schedule. A failed save in either step throws into
                // the catch below, which rolls back through the journal.
                _flights.SetRange(schedule.Flights.Select(f => new KeyValuePair<string, Flight>(f.Id, f)));
                if (_flights.LastSaveFailed)
                    throw new IO.IOException("The roster flights could not be saved to local storage.");

                _schedules[schedule.Id] = schedule;
                if (_schedules.LastSaveFailed)
                    throw new IO.IOException("The roster could not be saved to local storage.");

                // committed is set before finalizing, so an exception from FinalizeCommittedRoster
                // is rethrown without undoing the stored roster.
                committed = true;
                FinalizeCommittedRoster(journal);
                return schedule;
            }
            catch
            {
                if (!committed)
                    RollBackUncommittedRoster(journal);
                throw;
            }
        }
    }
}
