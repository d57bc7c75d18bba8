using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using Avalonia.Win32;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Melsavio.Models;
using Microsoft.Data.Sqlite;
using Melsavio.Services;
using Avalonia.VisualTree;
using Avalonia.Controls;
using System.Security.Cryptography;
using Avalonia;
using Melsavio.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Xml.XPath;
using System.Text.Json.Serialization;
using NAudio.Wave;
using Velopack;
using Velopack.Locators;
using System.Media;


namespace Melsavio.ViewModels
{
    public partial class FlightMapViewModel : ViewModelBase, IDisposable
    {
        private sealed partial record SimBriefRouteWrite(
            Flight Flight,
            User Owner,
            string Alias,
            long AuthSession,
            long LifecycleRevision,
            string Json,
            DateTime? GeneratedUtc,
            string DepartureRunway,
            string ArrivalRunway);
        private static readonly TimeSpan RestartProbeTimestampTolerance = TimeSpan.FromSeconds(1);
        /// <summary>
        /// If one entry is picked uniformly, "ON TIME" comes up 4 times in 9.
        /// </summary>
        private static readonly string[] _boardRemarks =
        {
            "ON TIME", "ON TIME", "ON TIME", "BOARDING", "GATE OPEN",
            "DELAYED", "CHECK-IN", "ON TIME", "CANCELLED"
        };
        /// <summary>
        /// Does nothing without a signed-in user. Errors go to FlightStatus and leave the previous
        /// flight state as it was.
        /// </summary>
        private async Task LoadActiveFlightAsync()
        {
            if (CurrentUser == null) return;

            try
            {
                var previousActiveFlightId = ActiveFlight?.Id;
                var activeFlight = await _flightService.GetActiveFlightAsync(CurrentUser.Id);
                // With committed services, a server flight that differs from the shown one, or
                // whose lifecycle revision is not for this id, is not adopted. Services are
                // quiesced and state cleared instead, and ActiveFlight is left unset.
                if (activeFlight is { AuthorityRecoveryOnly: false } && HasCommittedServiceOwnership)
                {
                    var activeFlightChanged = !string.Equals(
                        previousActiveFlightId, activeFlight.Id, StringComparison.OrdinalIgnoreCase);
                    var pendingLifecycleChanged = _activeFlightLifecycleRevision <= 0
                        || !string.Equals(
                            _activeFlightLifecycleId, activeFlight.Id, StringComparison.OrdinalIgnoreCase);
                    if (activeFlightChanged || pendingLifecycleChanged)
                    {
                        await QuiesceRetainedFlightServicesForReconciliationAsync(
                            stageControllerAlreadyResetForCurrentStartedFlight: true);
                        FlightStatus = "The authoritative active flight changed. Refreshing its secure tracking session...";
                        ClearActiveFlightState();
                        return;
                    }
                }
                // Recovery-only flights take their own path and never start grading or route sync.
                if (activeFlight?.AuthorityRecoveryOnly == true)
                {
                    await SetRecoveryOnlyActiveFlightAsync(activeFlight);
                    return;
                }
                ActiveFlight = activeFlight;
                // Each load starts with the takeoff marker cleared.
                _coverageTakeoffMarked = false;
                
                if (activeFlight != null)
                {
                    FlightNumber = activeFlight.FlightNumber;
                    DepartureAirport = activeFlight.DepartureAirport;
                    ArrivalAirport = activeFlight.ArrivalAirport;
                    SetSimBriefRoutePresentation(
                        activeFlight.SimBriefRouteJson,
                        activeFlight.SimBriefGeneratedUtc,
                        usingExistingPlan: false);
                    OnPropertyChanged(nameof(RouteDisplay));

                    // Initialize pilot grading if available
                    try
                    {
                        // A grading start failure is swallowed, so the flight still loads without
                        // a scorecard.
                        TryRunCommittedServiceAction(() =>
                            _flightPerformanceService.StartGrading(
                                CurrentPilotRank(), activeFlight.Id));
                    }
                    catch
                    {
                        // Ignore grading initialization errors
                    }

                    // Flight already exists; repair a missing SimBrief route.
                    QueueMissingSimBriefRouteAutoSync(activeFlight);

                }
                else
                {
                    // No server flight: services are quiesced before local state is cleared.
                    await QuiesceRetainedFlightServicesForReconciliationAsync(
                        stageControllerAlreadyResetForCurrentStartedFlight: false);
                    FlightStatus = "No Active Flight";
                    ClearActiveFlightState();
                }
            }
            catch (Exception ex)
            {
                FlightStatus = $"Error loading flight: {ex.Message}";
            }
        }
        private async Task CheckAndUpdateFlightStatusAsync()
        {
            var flight = ActiveFlight;
            // Detection runs only on reward-eligible telemetry for a connected, non-recovery
            // flight.
            if (!_simConnectService.IsRewardEligibleTelemetry || !IsConnected || flight == null
                || flight.AuthorityRecoveryOnly)
                return;

            try
            {
                await Task.Delay(1000); // 1 second for faster detection

                // ActiveFlight is re-read because it may have changed or cleared during the delay.
                flight = ActiveFlight;
                if (flight == null)
                    return;
                _ = CurrentFlightData;
                if (CurrentFlightData != null)
                {
                    // Airborne means above 100 ft and faster than 30 kt; both must hold.
                    var detectedFlight = CurrentFlightData.Altitude > 100 &&
                                       CurrentFlightData.GroundSpeed > 30;

                    if (detectedFlight && !IsFlightActive)
                    {
                        // The authority start comes first. If it throws, IsFlightActive stays
                        // false and the next call tries again.
                        var authoritativeFlight =
                            await EnsureAuthoritativeFlightStartAsync(flight);
                        ActiveFlight = authoritativeFlight;
                        IsFlightActive = true;
                        // The start time is set once per timer. An existing ActualDeparture is
                        // never overwritten.
                        if (!_flightTimerInitialized)
                        {
                            _flightStartTime = DateTime.UtcNow;
                            _flightTimerInitialized = true;
                            if (!authoritativeFlight.ActualDeparture.HasValue)
                                authoritativeFlight.ActualDeparture = _flightStartTime;
                        }

                        FlightStatus = $"Flight {authoritativeFlight.FlightNumber} - In Progress (Detected)";
                        OnPropertyChanged(nameof(FlightStatusColor));
                        OnPropertyChanged(nameof(FlightTimeElapsed));
                    }
                    else if (!detectedFlight)
                    {
                        // On the ground only the status text changes; IsFlightActive is not reset
                        // here.
                        FlightStatus = $"Flight {flight.FlightNumber} - Ready for departure";
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Melsavio] flight-status detection failed: {ex}");
                FlightStatus = $"Flight not started: {ex.Message}";
            }
        }
        
        // Simple distance/GS calculation (no external tiling needed)
        private void CalculateTimeToDestination()
        {
            // A speed of 1 or less gives no ETE, which also keeps the division below away from
            // zero.
            if (ActiveFlight == null || CurrentFlightData == null || CurrentSpeed <= 1)
            {
                TimeToDestination = TimeSpan.Zero;
                return;
            }

            try
            {
                var dest = GetDestinationCoordinates();
                if (dest == null)
                {
                    TimeToDestination = TimeSpan.Zero;
                    return;
                }

                // ETE follows the filed route across every leg. If the
                // route isn't parseable (no SimBrief plan, or a parse failure) fall
                // back to the direct great-circle distance to the field.
                double distNm = RemainingRouteDistanceNm(CurrentFlightData.Latitude, CurrentFlightData.Longitude);
                // -1 means no usable route, so the direct distance to the field is used instead.
                if (distNm < 0)
                    distNm = CalculateSimpleDistance(CurrentFlightData.Latitude, CurrentFlightData.Longitude,
                                                     dest.Value.lat, dest.Value.lon);

                // Use current GS as estimate (we already know CurrentGroundSpeed from SimConnect)
                double gs = Math.Max(1, CurrentSpeed);
                // E.g. 240 nm at 480 kt is 0.5 h, an ETE of 30 minutes.
                double hours = distNm / gs;
                TimeToDestination = TimeSpan.FromHours(hours);
                OnPropertyChanged(nameof(TimeToDestinationDisplay));
            }
            catch
            {
                TimeToDestination = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Remaining distance (nm) along the route: from the aircraft's
        /// nearest point on the route's point chain to the final point (DEST),
        /// following every intermediate waypoint. Returns -1 when there is
        /// no usable route (no SimBrief plan or a degenerate chain), so the
        /// caller can fall back to a straight line to the destination.
        /// </summary>
        private double RemainingRouteDistanceNm(double curLat, double curLon)
        {
            string json = SimBriefRouteJson;
            if (string.IsNullOrWhiteSpace(json)) return -1;

            // Stored shape is [[lat, lon], ...] in flight order.
            var pts = new List<(double lat, double lon)>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return -1;
                foreach (var e in doc.RootElement.EnumerateArray())
                {
                    // Entries shorter than [lat, lon] are skipped and extra elements ignored; a
                    // non-numeric value throws, and the whole route returns -1.
                    if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() < 2) continue;
                    pts.Add((e[0].GetDouble(), e[1].GetDouble()));
                }
            }
            catch { return -1; }

            // At least one segment is needed.
            if (pts.Count < 2) return -1;

            int n = pts.Count;
            // Per-segment great-circle length and cumulative remaining length.
            // remaining[i] = distance from waypoint i to the final waypoint along the route.
            var segLen = new double[n - 1];
            for (int i = 0; i < n - 1; i++)
                segLen[i] = CalculateSimpleDistance(pts[i].lat, pts[i].lon, pts[i + 1].lat, pts[i + 1].lon);
            var remaining = new double[n];
            // remaining[n-1] stays 0. E.g. segments of 100 and 50 nm give remaining = [150, 50,
            // 0].
            for (int i = n - 2; i >= 0; i--)
                remaining[i] = remaining[i + 1] + segLen[i];

            // Find the closest point on the route polyline (per-segment, in a
            // local equirectangular projection), then report the remaining arc
            // from that snapped point onward to the destination.
            double best = double.MaxValue;
            // The first segment always replaces this, since any distance beats MaxValue.
            double bestDist = remaining[0];
            for (int i = 0; i < n - 1; i++)
            {
                var (plat, plon, t) = ProjectOntoSegment(curLat, curLon,
                    pts[i].lat, pts[i].lon, pts[i + 1].lat, pts[i + 1].lon);
                double d = CalculateSimpleDistance(curLat, curLon, plat, plon);
                // The comparison is strict, so on ties the earlier segment wins.
                if (d < best)
                {
                    best = d;
                    // Distance from the projected point to the end = rest of
                    // this segment (1 - t fraction) plus everything after.
                    bestDist = (1 - t) * segLen[i] + remaining[i + 1];
                }
            }
            return bestDist;
        }

        /// <summary>
        /// Projects point P onto segment A->B in a local equirectangular
        /// plane (longitude scaled by cos(lat) for east-west size). Returns
        /// the nearest point on the segment and its fractional position t
        /// in [0,1] measured from A.
        /// </summary>
        private static (double lat, double lon, double t) ProjectOntoSegment(
            double pLat, double pLon, double aLat, double aLon, double bLat, double bLon)
        {
            // The longitude scale comes from P's latitude and is used for the whole segment, which
            // holds only for short segments.
            double cos = Math.Cos(pLat * Math.PI / 180.0);
            double ax = aLon * cos, ay = aLat;
            double bx = bLon * cos, by = bLat;
            double px = pLon * cos, py = pLat;

            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            // A zero-length segment projects to A with t = 0.
            double t = len2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / len2 : 0;
            t = Math.Max(0, Math.Min(1, t));

            double qx = ax + t * dx, qy = ay + t * dy;
            // The guard keeps the division away from zero at the poles, where cos is 0.
            return (qy, qx / (cos == 0 ? 1 : cos), t);
        }

        // Update the flight path tracking at shorter intervals for smoother route display
        private void UpdateFlightPath()
        {
            if (CurrentFlightData == null) return;
            var now = DateTime.Now;
            // Throttled to one fix per 10 s. The early returns below skip the timestamp update, so
            // an unusable fix is retried on the next call.
            if (now - _lastPositionUpdate < TimeSpan.FromSeconds(10)) return; // 10s for more detailed paths

            var candidate = new FlightPathPoint
            {
                Latitude = CurrentFlightData.Latitude,
                Longitude = CurrentFlightData.Longitude,
                Timestamp = DateTime.UtcNow
            };

            if (!FlightPathHistory.IsUsable(candidate.Latitude, candidate.Longitude)) return;

            lock (_flightPathLock)
            {
                // A break is forced when flagged, on a jump longer than that constant, or on a
                // longitude change over 180° (an antimeridian crossing), so the drawn path does
                // not join across it.
                candidate.BreakBefore = _flightPathNeedsBreak ||
                    (_flightPath.Count > 0 &&
                     (CalculateDistance(_flightPath[^1], candidate) > FreshStartVerticalSpeedToleranceFeetPerMinute ||
                      Math.Abs(_flightPath[^1].Longitude - candidate.Longitude) > 180));

                // Fixes within 0.5 nm of the last point are dropped, unless a break or the first
                // point forces them in.
                if (_flightPath.Count == 0 || candidate.BreakBefore || CalculateDistance(_flightPath.Last(), candidate) > 0.5) // Only add if moved significantly
                {
                    // Distance across a break never counts as flown.
                    if (_flightPath.Count > 0 && !candidate.BreakBefore)
                        _totalDistanceFlown += CalculateDistance(_flightPath.Last(), candidate);

                    _flightPath.Add(candidate);
                    _flightPathNeedsBreak = false;
                    // Past 1200 points the path is compacted; _totalDistanceFlown is kept as it
                    // was.
                    if (_flightPath.Count > 1200)
                    {
                        var compacted = FlightPathHistory.Compact(_flightPath);
                        _flightPath.Clear();
                        _flightPath.AddRange(compacted);
                    }
                }
            }

            _lastPositionUpdate = DateTime.Now;
        }
        
        // Dynamic progress calculation based on remaining distance vs total expected distance
        private double CalculateRobustProgress()
        {
            // On missing data or any error the last value is returned, so progress never drops.
            if (ActiveFlight == null || CurrentFlightData == null) return _lastKnownProgress;

            try
            {
                // Get destination and departure coordinates
                var destCoords = GetDestinationCoordinates();
                var depCoords = GetDepartureCoordinates();
                
                if (destCoords == null || depCoords == null) return _lastKnownProgress;
                
                // Get flight path data under lock
                int pathCount;
                double totalDistance;
                lock (_flightPathLock)
                {
                    pathCount = _flightPath.Count;
                    totalDistance = _totalDistanceFlown;
                }
                
                // If no flight path yet, use initial calculation
                if (pathCount < 2)
                {
                    return CalculateMidFlightProgress(depCoords.Value, destCoords.Value);
                }
                
                // Calculate remaining distance from current position to destination
                double remainingDistance = CalculateDistanceToDestination(destCoords.Value);
                
                // Dynamic adjustment factor based on altitude
                double routingBuffer = GetRoutingBuffer();
                
                // Calculate expected remaining distance with buffer
                double expectedRemainingDistance = remainingDistance * routingBuffer;
                
                // Calculate total expected flight distance
                double totalExpectedDistance = totalDistance + expectedRemainingDistance;
                
                // Calculate progress as percentage of total expected distance
                double progress = totalExpectedDistance > 0 ? (totalDistance / totalExpectedDistance) * 100 : 0;
                
                // Ensure progress never goes backwards
                progress = Math.Max(progress, _lastKnownProgress);
                
                // Bound progress between 0-99% (only hits 100% after landing detection)
                progress = Math.Max(0, Math.Min(99, progress));
                
                // Update memory for next calculation
                _lastKnownProgress = progress;
                
                return progress;
            }
            catch
            {
                // If anything fails, return last known progress
                return _lastKnownProgress;
            }
        }
        
        // Special Mid-Flight Progress calculator for flights without route data
        // Handles the case where user loads the app in the middle of a flight
        private double CalculateMidFlightProgress((double lat, double lon) departure, (double lat, double lon) destination)
        {
            if (CurrentFlightData == null) return 0;
            
            // Calculate total journey distance
            double totalJourneyDistance = CalculateDistanceBetweenPoints(departure, destination);
            
            // Calculate remaining distance directly to destination
            double remainingDistance = CalculateDistanceToDestination(destination);
            
            // Calculate traveled distance directly (no artificial scaling)
            double traveledDistance = totalJourneyDistance - remainingDistance;
            
            // If the calculated traveled distance is greater than total distance or negative,
            // we're likely below expected speed or heading wrong direction
            if (remainingDistance > totalJourneyDistance || traveledDistance < 0)
            {
                // Estimate using the distance from departure instead
                double estimatedTraveled = CalculateDistanceBetweenPoints(
                    (CurrentFlightData.Latitude, CurrentFlightData.Longitude), 
                    departure);
                
                // E.g. 60 nm from departure and 240 nm to go gives 20%.
                double estimatedProgress = (estimatedTraveled / (estimatedTraveled + remainingDistance)) * 100;
                return Math.Max(0, Math.Min(99, estimatedProgress));
            }
            
            // Apply the dynamic routing buffer based on current conditions
            double routingBuffer = GetRoutingBuffer();
            
            // Calculate expected total distance with buffer
            double adjustedTotalDistance = totalJourneyDistance * routingBuffer;
            
            // Calculate final progress percentage
            double progress = (traveledDistance / adjustedTotalDistance) * 100;
            
            // Bound between min/max
            return Math.Max(0, Math.Min(99, progress));
        }
        
        // Helper to determine routing buffer based on altitude
        private double GetRoutingBuffer()
        {
            // The buffers are 1.10 below 5000 ft, 1.25 above 30000 ft, and 1.20 in between.
            if (CurrentFlightData == null) return 1.25; // Increased default buffer
            
            // Higher altitude = more direct routing
            if (CurrentFlightData.Altitude < 5000)
                return 1.10; // Low altitude (10% buffer)
            else if (CurrentFlightData.Altitude > 30000)
                return 1.25; // Very high altitude flights (25% buffer)
            else
                return 1.20; // Standard cruise altitude (20% buffer)
        }
        
        // Simple airport database for key destinations
        private Dictionary<string, (double lat, double lon)> GetAirportDatabase()
        {
            // Airport database (ICAO code -> coordinates)
            return new Dictionary<string, (double lat, double lon)>
            {
                // US major airports
                { "KATL", (33.6407, -84.4277) }, // Atlanta Hartsfield-Jackson 
                { "KLAX", (33.9425, -118.4081) }, // Los Angeles International
                { "KORD", (41.9786, -87.9048) }, // Chicago O'Hare
                { "KDFW", (32.8968, -97.0380) }, // Dallas/Fort Worth
                { "KJFK", (40.6413, -73.7781) }, // New York JFK
                { "KEWR", (40.6925, -74.1687) }, // Newark Liberty
                { "KMIA", (25.7617, -80.1918) }, // Miami International
                { "KLAS", (36.0806, -115.1522) }, // Las Vegas McCarran
                { "KSEA", (47.4502, -122.3088) }, // Seattle-Tacoma
                { "KBOS", (42.3656, -71.0096) }, // Boston Logan
                { "KPIT", (40.4915, -80.2329) }, // Pittsburgh
                { "KPHL", (39.8719, -75.2411) }, // Philadelphia
                { "KCLT", (35.2144, -80.9431) }, // Charlotte
                { "KDEN", (39.8561, -104.6737) }, // Denver
                { "LFPG", (49.0097, 2.5479) }, // Paris Charles de Gaulle
                { "KSFO", (37.6213, -122.3790) }, // San Francisco
                { "KMSP", (44.8848, -93.2223) }, // Minneapolis-St Paul
            };
        }
        
        // Get destination coordinates from the saved flight or the airport database
        private (double lat, double lon)? GetDestinationCoordinates()
        {
            // Coordinates saved on the flight win over the Airport lookup; the result is null when
            // neither has the field.
            if (ActiveFlight?.ArrivalAirport == null)
                return null;
            if (ActiveFlight.TryGetSavedAirportCoordinates(
                    ActiveFlight.ArrivalAirport,
                    out var savedLat,
                    out var savedLon))
            {
                return (savedLat, savedLon);
            }

            var airport = Airport.GetByIcao(ActiveFlight.ArrivalAirport);
            return airport == null ? null : (airport.Latitude, airport.Longitude);
        }
        
        // Get departure coordinates from the saved flight or the airport database
        private (double lat, double lon)? GetDepartureCoordinates()
        {
            if (ActiveFlight?.DepartureAirport == null)
                return null;
            if (ActiveFlight.TryGetSavedAirportCoordinates(
                    ActiveFlight.DepartureAirport,
                    out var savedLat,
                    out var savedLon))
            {
                return (savedLat, savedLon);
            }

            var airport = Airport.GetByIcao(ActiveFlight.DepartureAirport);
            return airport == null ? null : (airport.Latitude, airport.Longitude);
        }
        
        // Calculate distance between two geographic points using haversine formula
        private double CalculateDistanceBetweenPoints((double lat, double lon) point1, (double lat, double lon) point2)
        {
            const double earthRadius = 3440.065; // Earth radius in nautical miles
            double dLat = (point2.lat - point1.lat) * Math.PI / 180;
            double dLon = (point2.lon - point1.lon) * Math.PI / 180;
            double a = Math.Sin(dLat/2) * Math.Sin(dLat/2) +
                       Math.Cos(point1.lat * Math.PI / 180) * Math.Cos(point2.lat * Math.PI / 180) * 
                       Math.Sin(dLon/2) * Math.Sin(dLon/2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1-a));
            return earthRadius * c;
        }
        
        // Calculate distance from current position to destination
        private double CalculateDistanceToDestination((double lat, double lon) destination)
        {
            if (CurrentFlightData == null) return 0;
            
            var currentPos = new FlightPathPoint 
            { 
                Latitude = CurrentFlightData.Latitude, 
                Longitude = CurrentFlightData.Longitude
            };
            
            var destPos = new FlightPathPoint
            {
                Latitude = destination.lat,
                Longitude = destination.lon
            };
            
            // Use haversine formula to calculate distance
            return CalculateDistance(currentPos, destPos);
        }
        
        // Haversine formula for accurate distance calculation
        private double CalculateDistance(FlightPathPoint point1, FlightPathPoint point2)
        {
            // The radius is in nautical miles, so the 0.5 threshold in UpdateFlightPath is in nm
            // too.
            const double earthRadius = 3440.065; // Earth radius in nautical miles (not km)
            
            double dLat = (point2.Latitude - point1.Latitude) * Math.PI / 180;
            double dLon = (point2.Longitude - point1.Longitude) * Math.PI / 180;
            double a = Math.Sin(dLat/2) * Math.Sin(dLat/2) +
                       Math.Cos(point1.Latitude * Math.PI / 180) * Math.Cos(point2.Latitude * Math.PI / 180) * 
                       Math.Sin(dLon/2) * Math.Sin(dLon/2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1-a));
            return earthRadius * c;
        }
        
        public void ResetFlightProgress()
        {
            // The path and the flown distance reset together under the path lock, so progress
            // never sees one without the other.
            lock (_flightPathLock)
            {
                _flightPath.Clear();
                _flightPathNeedsBreak = false;
                _totalDistanceFlown = 0;
            }
            _lastKnownProgress = 0;
            _simPaused = false;
        }

        // Shallow snapshot of the flight path for UI rendering consumers.
        public IReadOnlyList<FlightPathPoint> GetFlightPathSnapshot()
            => GetFlightPathSnapshot(out _);

        /// <summary>
        /// The points are copied, and the break flag is read under the same lock, so both match one
        /// path state.
        /// </summary>
        internal IReadOnlyList<FlightPathPoint> GetFlightPathSnapshot(out bool breakBeforeNextPoint)
        {
            lock (_flightPathLock)
            {
                // Continuity belongs to the next appended fix, not to an arbitrary
                // previous point.
                breakBeforeNextPoint = _flightPathNeedsBreak;
                return _flightPath.Select(p => new FlightPathPoint {
                    Latitude=p.Latitude, Longitude=p.Longitude, Timestamp=p.Timestamp,
                    BreakBefore=p.BreakBefore
                }).ToList();
            }
        }
        
        // Opens a demo scorecard preview without recording a career flight.
        private void ExecuteTestFlightGrading()
        {
            try
            {
                RankConfig? rankConfig = null;
                var activeGrade = false;
                // Grading state is touched only inside the committed-service guard; when the guard
                // does not run, the method returns without a status.
                if (!TryRunCommittedServiceAction(() =>
                {
                    // A real grading session in progress is never replaced by demo data.
                    if (_flightPerformanceService.IsGradingActive)
                    {
                        activeGrade = true;
                        return;
                    }
                    _flightPerformanceService.LoadDemoGrading(PilotRank.JuniorFirstOfficer);
                    rankConfig = SnapshotRankConfig(_flightPerformanceService.GetCurrentGrading());
                })) return;
                if (activeGrade)
                {
                    FlightStatus = "Finish the active flight before opening the demo scorecard.";
                    return;
                }
                if (rankConfig == null)
                {
                    FlightStatus = "❌ Demo grading data is unavailable.";
                    return;
                }
                FlightStatus = "🧪 Scorecard preview — no career flight or reward was recorded.";

                ShowPerformanceModal(rankConfig, 0, 0, 0, null,
                                     rewardConfirmed: true, null, null);
            }
            catch (Exception ex)
            {
                FlightStatus = $"❌ Test failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Deep copy, so later grading updates never change an open scorecard.
        /// </summary>
        private static RankConfig? SnapshotRankConfig(RankConfig? source)
        {
            if (source == null) return null;
            return new RankConfig
            {
                Rank = source.Rank,
                AirlineAccess = source.AirlineAccess,
                TotalScore = source.TotalScore,
                Phases = source.Phases.Select(phase => new PhaseConfig
                {
                    Phase = phase.Phase,
                    Weight = phase.Weight,
                    Score = phase.Score,
                    Metrics = phase.Metrics.Select(metric => new Metric
                    {
                        Name = metric.Name,
                        SimVarName = metric.SimVarName,
                        Unit = metric.Unit,
                        Threshold = metric.Threshold,
                        IsMax = metric.IsMax,
                        IsBoolCheck = metric.IsBoolCheck,
                        ExpectedValue = metric.ExpectedValue,
                        Phase = metric.Phase,
                        Status = metric.Status
                        ,ActualValue = metric.ActualValue
                        ,DisplayThreshold = metric.DisplayThreshold
                    }).ToList()
                }).ToList()
            };
        }

        // --- VATSIM Live Pilot monitoring: shared VatsimService poll loop ---
        public bool IsVatsimConnected => IsConnected && _vatsimMonitor.IsOnline;
        public AircraftRadioReadout RadioReadout
        {
            get => _radioReadout;
            private set => SetProperty(ref _radioReadout, value);
        }

        private void UpdateVatsimMonitoring()
        {
            // The monitor runs only while connected and not disposed.
            _vatsimMonitor.Update(CurrentUser?.VatsimCid, !_disposed && IsConnected);
        }

        private void OnVatsimUserChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(User.VatsimCid))
                UpdateVatsimMonitoring();
        }

        private void OnVatsimStatusChanged(object? sender, EventArgs args)
        {
            // The disposed check runs on the UI thread, because the post can run after Dispose.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed)
                    OnPropertyChanged(nameof(IsVatsimConnected));
            });
        }

        public void Dispose()
        {
            // A second call does nothing.
            if (_disposed) return;
            // Pause tracking and clear the route; SimConnect stays live so the
            // next session can reconnect.
            try {
                // Runs before _disposed is set.
                TryRunCommittedServiceAction(() =>
                {
                    _simConnectService.PauseFlightTrackingForRestart();
                    _flightStageService.SetRoute(null, null, null);
                });
            } catch { }
            // Set before unsubscribing, so callbacks already posted see it and do nothing.
            _disposed = true;
            _auth.AuthChanged -= OnBriefingAuthChanged;
            CancelBriefingRequests();
            FlightUpdateSafety.Shared.SetRecording(
                _lifecycleOwnerToken, false);
            _vatsimMonitor.Changed -= OnVatsimStatusChanged;
            _vatsimMonitor.Dispose();
            if (_currentUser != null) _currentUser.PropertyChanged -= OnVatsimUserChanged;
            _recoveryProbeTimer?.Stop();
            CancelDeferredAuthoritativeTrackingStart();
            // Bumping the generation marks any preflight start still running as stale.
            Interlocked.Increment(ref _preflightStartGeneration);
            // Exchange takes sole ownership, so this token source is cancelled and disposed once.
            var preflightCts = Interlocked.Exchange(ref _preflightStartCts, null);
            try { preflightCts?.Cancel(); } catch { }
            try { preflightCts?.Dispose(); } catch { }
            CancellationTokenSource? trailCts;
            // Swapped out under the same lock that guards the trail token.
            lock (_liveSelectionLock)
            {
                trailCts = _flightTrailCts;
                _flightTrailCts = null;
            }
            try { trailCts?.Cancel(); } catch { }
            try { trailCts?.Dispose(); } catch { }
            _simBriefRouteSync.Dispose();
            BuildRosterViewModel.RosterAccepted -= this.OnRosterAccepted;
            _careerAuthority.FreshFlightStartRejected -= OnFreshFlightStartRejected;
            _simConnectService.ConnectionChanged -= OnConnectionChanged;
            _simConnectService.FlightDataReceived -= OnFlightDataReceived;
            _simConnectService.FlightStarted -= OnFlightStarted;
            _simConnectService.FlightEnded -= OnFlightEnded;
            _simConnectService.PropertyChanged -= OnSimConnectPropertyChanged;
            _simConnectService.PauseChanged -= OnPauseChanged;
            _flightPerformanceService.PerformanceUpdated -= OnPerformanceUpdated;
            _flightPerformanceService.FlightGradingCompleted -= OnGradingCompletedForHud;
            try {
                _liveService.OthersUpdated -= OnOthersUpdated;
                _liveService.BroadcastIssueChanged -= OnBroadcastIssueChanged;
                _liveService.SnapshotIssueChanged -= OnSnapshotIssueChanged;
                _otherLiveTrails.Clear();
                var liveLease = _liveLease;
                // The lease is cleared before the stop call, so it is never reused; the stop is
                // not awaited.
                _liveLease = default;
                _ = _liveService.StopSessionAsync(liveLease);
            } catch {}
        }

    }
}
