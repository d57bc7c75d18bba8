/*
 * Groups a user's flights for one airline and derives progress, XP and earnings totals from the
 * flights' statuses. GetNextFlight takes the next flight either from an authority-confirmed id or
 * from the earliest scheduled departure. SetActiveFlight moves the Active status from one flight
 * to another and records ActiveFlightId. ActiveFlight reads that id back but yields null once the
 * flight is completed or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Melsavio.Models
{
    public class Schedule
    {
        public string Id { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string AirlineId { get; set; } = string.Empty;
        public string FlyingKey { get; set; } = string.Empty;
        public string AuthorityContextKey { get; set; } = string.Empty;
        public bool AuthorityConfirmed { get; set; }
        public long AuthorityRevision { get; set; }
        public long RosterResetVersion { get; set; }
        public string? AuthorityNextRosterFlightId { get; set; }
        public bool IsGuestContractSchedule { get; set; }
        public string? GuestContractAirlineId { get; set; }
        public List<Flight> Flights { get; set; } = new();
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public DateTime ValidUntil { get; set; } = DateTime.MaxValue;
        public string? ActiveFlightId { get; set; }

        [JsonIgnore]
        public Flight? ActiveFlight => Flights.FirstOrDefault(f => f.Id == ActiveFlightId && f.Status != FlightStatus.Completed && f.Status != FlightStatus.Cancelled);

        public int TotalFlights => Flights.Count;
        public int CompletedFlights => Flights.Count(f => f.IsCompleted);
        public int RemainingFlights => Flights.Count(f => f.Status == FlightStatus.Scheduled);
        /// <summary>
        /// Returns 0 for an empty list instead of dividing by zero; 3 completed out of 8 gives
        /// 37.5.
        /// </summary>
        public double CompletionPercentage => TotalFlights > 0 ? (double)CompletedFlights / TotalFlights * 100 : 0;

        public int TotalScheduledXP => Flights.Sum(f => f.BaseXP);
        /// <summary>
        /// The scheduled totals sum base values over every flight, while the earned totals sum full
        /// totals over completed flights only.
        /// </summary>
        public int EarnedXP => Flights.Where(f => f.IsCompleted).Sum(f => f.TotalXP);
        public decimal TotalScheduledEarnings => Flights.Sum(f => f.BaseEarnings);
        public decimal EarnedIncome => Flights.Where(f => f.IsCompleted).Sum(f => f.TotalEarnings);

        public Flight? GetNextFlight()
        {
            // With a confirmed authority and a non-null id, the authority decides alone. An empty
            // id means there is no next flight, and an id that matches no Scheduled flight also
            // gives null, with no fallback to date order.
            if (AuthorityConfirmed && AuthorityNextRosterFlightId is not null)
            {
                if (AuthorityNextRosterFlightId.Length == 0)
                    return null;

                return Flights.FirstOrDefault(f =>
                    f.Status == FlightStatus.Scheduled &&
                    string.Equals(f.Id, AuthorityNextRosterFlightId, StringComparison.Ordinal));
            }

            // Flights with equal ScheduledDeparture keep their list order, since OrderBy is a
            // stable sort.
            return Flights
                .Where(f => f.Status == FlightStatus.Scheduled)
                .OrderBy(f => f.ScheduledDeparture)
                .FirstOrDefault();
        }

        public void SetActiveFlight(string flightId)
        {
            // Only the first Active flight found is put back to Scheduled. An unknown flightId
            // still resets it, yet leaves ActiveFlightId unchanged.
            var previouslyActive = Flights.FirstOrDefault(f => f.Status == FlightStatus.Active);
            if (previouslyActive != null)
            {
                previouslyActive.Status = FlightStatus.Scheduled;
            }

            var flight = Flights.FirstOrDefault(f => f.Id == flightId);
            if (flight != null)
            {
                flight.Status = FlightStatus.Active;
                ActiveFlightId = flightId;
            }
        }
    }
}
