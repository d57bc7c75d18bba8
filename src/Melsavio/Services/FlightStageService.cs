using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Melsavio.Services;

/// <summary>
/// Describes flight recovery preview behavior used by Flight Recovery Preview.
/// </summary>
public sealed class FlightRecoveryPreview
{
    public const string ExpectedContract = "saved-flight-choice-v2";
    public const double MaximumUnrecordedFraction = 0.2;

        public string Contract { get; set; } = string.Empty;
        public string FlightId { get; set; } = string.Empty;
        public string TelemetryGeneration { get; set; } = string.Empty;
        public bool HasRecordedData { get; set; }
        public double PlannedSeconds { get; set; }
        /// <summary>
        /// NaN by default so HasResumeBudget stays false until an interruption value is supplied.
        /// </summary>
        public double InterruptionSeconds { get; set; } = double.NaN;
        public long? LastRecordedAtMs { get; set; }
        public long ServerNowMs { get; set; }
        public long LastSequence { get; set; }
        public int LastBatchSequence { get; set; }
        public long ClientClockOffsetMs { get; set; }
        public bool TakeoffRecorded { get; set; }
        public FlightTelemetrySample? LastSample { get; set; }
        public double Progress { get; set; }
        public bool CanAcceptRecorded { get; set; }
        public double? GradePercent { get; set; }
        public int? AwardedXp { get; set; }
        public long? AwardedMoneyCents { get; set; }
        public double ActiveSeconds { get; set; }
        public bool LandingRecorded { get; set; }
        public string? QuoteId { get; set; }
        internal long ReadRuntimeMilliseconds { get; set; }
        /// <summary>
        /// Extrapolates the server clock by the local runtime elapsed since the read. A zero anchor
        /// means "no anchor" and adds nothing, and the Max keeps a backwards tick from subtracting.
        /// Example: ServerNowMs 1,000,000 read at tick 50,000 and evaluated at tick 65,000 gives
        /// 1,015,000.
        /// </summary>
        internal long EstimatedServerNowMs => ServerNowMs + (ReadRuntimeMilliseconds == 0 ? 0 : Math.Max(0, Environment.TickCount64 - ReadRuntimeMilliseconds));

        public TimeSpan TimeAway
        {
            get
            {
                var readableServerNowMs = EstimatedServerNowMs;
                // With no LastRecordedAtMs the baseline is ServerNowMs, so the result is only the
                // time since the read. It is clamped at zero, so a recorded time ahead of the
                // server clock reads as no time away.
                return TimeSpan.FromMilliseconds(Math.Max(0, readableServerNowMs - (LastRecordedAtMs ?? ServerNowMs)));
            }
        }

        /// <summary>
        /// Planned time must be 300 to 120,000 s and interruption 0 to 172,800 s. Non-finite
        /// values, including the NaN default, fail.
        /// </summary>
        internal bool HasResumeBudget =>
            double.IsFinite(PlannedSeconds) && PlannedSeconds >= 300 && PlannedSeconds <= 120000 &&
            double.IsFinite(InterruptionSeconds) && InterruptionSeconds >= 0 && InterruptionSeconds <= 172800;

    /// <summary>
    /// Unrecorded time is the stored interruption plus the current time away, and it must stay
    /// within 20% of the plan. Example: planned 3,600 s allows 720 s, so 300 s interrupted plus 400
    /// s away (700) still resumes.
    /// </summary>
    public bool CanResumeInProgress =>
        HasRecordedData && HasResumeBudget &&
        InterruptionSeconds + TimeAway.TotalSeconds <= PlannedSeconds * MaximumUnrecordedFraction;

    public FlightRecoveryWindow Window => Classify(TimeAway);

    /// <summary>
    /// Exactly 15 minutes is still Shortly, and exactly 24 hours is already MuchLater.
    /// </summary>
    public static FlightRecoveryWindow Classify(TimeSpan away)
    {
        if (away <= TimeSpan.FromMinutes(15)) return FlightRecoveryWindow.Shortly;
        if (away < TimeSpan.FromHours(24)) return FlightRecoveryWindow.Later;
        return FlightRecoveryWindow.MuchLater;
    }

    public bool Matches(Models.Flight flight) =>
        Contract == ExpectedContract &&
        FlightId == flight.AuthorityFlightAttemptId &&
        TelemetryGeneration == flight.AuthorityTelemetryGeneration;

    internal bool MatchesSimulator(FlightData? data)
    {
        // The on-ground state must agree with the last recorded sample. A slewing sim or a
        // placeholder or out-of-range position never matches.
        if (data == null || LastSample == null ||
            !double.IsFinite(data.Latitude) || !double.IsFinite(data.Longitude) ||
            data.Latitude is < -90 or > 90 || data.Longitude is < -180 or > 180 ||
            CareerAuthorityService.IsSimulatorPlaceholderPosition(data.Latitude, data.Longitude) ||
            !HasResumeBudget ||
            !double.IsFinite(data.Altitude) ||
            data.SlewActive ||
            data.OnGround != LastSample.OnGround) return false;
        var aircraft = AircraftMatchService.Match(LastSample.AircraftTitle, data.AircraftTitle);
        // Only an exact or same-family aircraft match can resume.
        if (aircraft.Tier is not (AircraftMatchTier.Exact or AircraftMatchTier.Family)) return false;
        var distance = DistanceNm(LastSample.Latitude, LastSample.Longitude, data.Latitude, data.Longitude);
        // Within 1 nm and 500 ft of the last sample, the time away is treated as recorded and only
        // InterruptionSeconds counts toward the 20% budget.
        var samePosition = distance <= 1 && Math.Abs(data.Altitude - LastSample.AltitudeFt) <= 500;
        var maxUnrecorded = (samePosition ? 0 : TimeAway.TotalSeconds) + InterruptionSeconds;
        // Allows travel at up to 800 nm per hour away plus 5 nm of slack. Example: 30 minutes away
        // allows 405 nm.
        var maxDistance = TimeAway.TotalHours * 800 + 5;
        // Without a recorded takeoff the aircraft must still be on the ground, so a flight cannot
        // resume already airborne.
        return maxUnrecorded <= PlannedSeconds * MaximumUnrecordedFraction && distance <= maxDistance &&
               (TakeoffRecorded || data.OnGround);
    }

    private static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        var h = Math.Pow(Math.Sin((lat2 - lat1) * Math.PI / 180 / 2), 2) +
                Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Pow(Math.Sin((lon2 - lon1) * Math.PI / 180 / 2), 2);
        // Haversine distance, with 6880.13 being twice the Earth's mean radius in nautical miles.
        // The clamp keeps rounding error above 1 from turning Asin into NaN.
        return 6880.13 * Math.Asin(Math.Sqrt(Math.Clamp(h, 0, 1)));
    }
}

public sealed class FlightStageService : IFlightStageService
{
    private readonly ISimConnectService _sim;

    private FlightStage _stage = FlightStage.FlightNotStarted;
    private string? _departure, _arrival;
    private bool _cargoFlight;
    private FlightStage _pending = FlightStage.FlightNotStarted;
    private int _pendingCount;
    private int _vertDir;                 // +1 climb, -1 descent, 0 unknown
    private bool _hasBeenAirborne;
    private bool _walkedFromGround;       // the session reached a ground stage (pre-flight, taxi-out or take-off)
    private bool _restoreTakeoffOnNextSample;
    private int  _takeoffRollTicks;

    // Thresholds
    private const double GsStationary = 0.6;   // < this + eng off => pre/post
    private const double GsTaxi = 5;           // any movement => taxi
    private const double GsTakeoff = 30;
    private const double N1Takeoff = 70;
    private const int TakeoffRollTicksReq = 8; // power+speed hold must outlast an engine spool-up excursion
    private const double AglLiftoff = 50;
    private const double Agl1500 = 1500;
    private const double Msl10k = 10000;
    private const double VsThreshold = 300;    // fpm: dead-band so level flight never flips direction
    private const double SeatbeltAgl = 10000;
    private const double GoAroundReArmAgl = 3000;
    private const int Pa02EngHoldTicksReq = 2;
    private const int Pa02GraceTicksReq = 12;

    // Seatbelt sign (PA05/PA06): the first usable sample adopts the sign state without announcing.
    // PA05 fires when climbing through 10,000 ft AGL or when the sign is switched off; PA06 fires when
    // the sign is switched on again. A climb above 3,000 ft AGL after PA06 re-arms PA05.
    // Cruise (PA10): with a planned cruise altitude, reaching within 300 ft of it; otherwise at least
    // 15,000 ft MSL with the vertical speed inside the level band for 60 consecutive samples.
    // Service cadence (PA11): relative to the PA10 moment; first service at +5 min, then every 3 h.
    private const double CruiseFloorMsl = 15000;
    private const double LevelVsBand = 250;   // fpm
    private const int LevelTicksReq = 60;     // consecutive samples (~1 Hz) with |VS| < 250
    private const double CruiseNearFt = 300;  // within this of the planned cruise altitude is sufficient
    private const double ServiceFirstSec = 300;
    private const double ServiceRepeatSec = 10800;
    private const double MaxTickGapSeconds = 2;

    private bool _seatbeltKnown;
    private bool _seatbeltOn;
    private bool _pa02Fired;
    private bool _pa04Fired;
    private bool _landingLightsKnown;
    private bool _landingLightsOn;
    private int  _pa02EngHoldTicks;
    private int  _pa02GraceTicks;
    private bool _doorKnown;
    private bool _beaconPrev;
    private bool _fwdClosedPrev;
    private bool _aftClosedPrev;
    private bool _descentBeltArmed;
    private bool _goAroundReArmable;
    private bool _pa10Fired;
    private int  _levelTicks;
    private bool _seatbeltAvailablePrev;
    private bool _doorSwitchAvailablePrev;
    private int  _logTick;
    private double _cruiseSeconds;
    private double _nextServiceAtSec;
    private DateTime? _prevServiceTs;

    public FlightStage CurrentStage => _stage;
    public event EventHandler<StageChangedEventArgs>? StageChanged;
    public event Action<int>? AnnouncementTriggered;

    // Armed until PA05 fires; re-armed by a climb after a go-around.
    private bool _climbBeltArmed = true;

    public FlightStageService(ISimConnectService sim)
    {
        _sim = sim;
        // Every received sample drives detection, and a sim flight start always resets.
        _sim.FlightDataReceived += (_, e) => Process(e.FlightData);
        _sim.FlightStarted += (_, _) => Reset();
    }

    /// <summary>No live sim: for driving the detection logic with synthetic samples in tests.</summary>
    internal FlightStageService() { _sim = null!; }
    internal void ProcessForTest(FlightData d) => Process(d);

    /// <param name="serviceType">"cargo" flights run silent (no PA announcements).</param>
    public void SetRoute(string departureIcao, string arrivalIcao, string? serviceType = null)
    {
        // Case-insensitive; null or any other value is a passenger flight.
        var cargo = string.Equals(serviceType, "cargo", StringComparison.OrdinalIgnoreCase);
        var departure = string.IsNullOrWhiteSpace(departureIcao) ? null : departureIcao.Trim();
        var arrival = string.IsNullOrWhiteSpace(arrivalIcao) ? null : arrivalIcao.Trim();
        // Reset runs only when the route or the cargo flag changes, so repeating the same route
        // keeps progress. A blank ICAO becomes null, which makes AtAirport accept any position.
        var routeChanged =
            !string.Equals(departure, _departure, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(arrival, _arrival, StringComparison.OrdinalIgnoreCase) ||
            cargo != _cargoFlight;
        _cargoFlight = cargo;
        _departure = departure;
        _arrival = arrival;
        if (routeChanged) Reset();
    }
    public void Restart() => Reset();

    /// <summary>Restores a validated takeoff on the next sample, unless the flight is already airborne.</summary>
    public void RestoreValidatedTakeoff()
    {
        // Relies on enum order: InitialClimb and every later stage count as already airborne.
        if (_stage >= FlightStage.InitialClimb) return;
        Reset();
        _restoreTakeoffOnNextSample = true;
    }

    /// <summary>
    /// Route, cargo flag and _logTick survive a reset. StageChanged fires only if the stage was not
    /// already FlightNotStarted.
    /// </summary>
    private void Reset()
    {
        var old = _stage;
        _stage = FlightStage.FlightNotStarted;
        _pending = FlightStage.FlightNotStarted; _pendingCount = 0;
        _vertDir = 0; _hasBeenAirborne = false; _walkedFromGround = false; _restoreTakeoffOnNextSample = false; _takeoffRollTicks = 0;
        _seatbeltKnown = false; _seatbeltOn = false;
        _pa02Fired = false; _pa02EngHoldTicks = 0; _pa02GraceTicks = 0; _pa04Fired = false; _doorKnown = false;
        _landingLightsKnown = false; _landingLightsOn = false;
        _beaconPrev = false; _fwdClosedPrev = false; _aftClosedPrev = false;
        _climbBeltArmed = true; _descentBeltArmed = false; _goAroundReArmable = false; _pa10Fired = false; _levelTicks = 0;
        _seatbeltAvailablePrev = false; _doorSwitchAvailablePrev = false;
        _cruiseSeconds = 0; _nextServiceAtSec = ServiceFirstSec; _prevServiceTs = null;
        if (old != _stage) StageChanged?.Invoke(this, new StageChangedEventArgs(_stage, old, NameFor(_stage)));
    }

    private void Process(FlightData d)
    {
        if (d is null) return;
        // PostFlight is terminal; only Reset leaves it.
        if (_stage == FlightStage.PostFlight) return;
        // Placeholder positions are dropped before any counter or edge state is touched.
        if (CareerAuthorityService.IsSimulatorPlaceholderPosition(d.Latitude, d.Longitude)) return;

        // --- restored takeoff: PA02/PA04 count as fired; on the ground the flight resumes after landing
        if (_restoreTakeoffOnNextSample)
        {
            _restoreTakeoffOnNextSample = false;
            _walkedFromGround = true;
            _pa02Fired = true;
            _pa04Fired = true;
            if (d.OnGround)
            {
                var oldStage = _stage;
                _hasBeenAirborne = true;
                // Parked at arrival ends the flight at once. Below 30 kt it resumes in taxi-in,
                // otherwise in the landing roll.
                _stage = IsParkedAtArrival(d)
                    ? FlightStage.PostFlight
                    : d.GroundSpeed < GsTakeoff ? FlightStage.TaxiIn : FlightStage.Landing;
                _pending = _stage;
                StageChanged?.Invoke(this, new StageChangedEventArgs(_stage, oldStage, NameFor(_stage)));
                if (_stage == FlightStage.PostFlight) return;
            }
        }

        // --- vertical-speed direction (debounced with a dead-band so level flight never flips direction) ---
        if (d.VerticalSpeed > VsThreshold) _vertDir = 1;
        else if (d.VerticalSpeed < -VsThreshold) _vertDir = -1;

        if (!d.OnGround && d.AltitudeAgl > AglLiftoff && !_hasBeenAirborne)
        {
            _hasBeenAirborne = true;
            // A session that starts airborne at or above 10,000 ft AGL skips PA05 and arms PA06.
            if (d.AltitudeAgl >= SeatbeltAgl && _climbBeltArmed) { _climbBeltArmed = false; _descentBeltArmed = true; }
        }

        // A session that never walked a ground stage but sits parked at the departure airport
        // while on an airborne stage starts over.
        if (!_walkedFromGround && _stage >= FlightStage.InitialClimb && _stage <= FlightStage.Approach &&
            d.OnGround && d.GroundSpeed <= GsStationary && d.EnginesRunning == 0 && d.GearDown && AtAirport(d, _departure))
        {
            // The same sample then evaluates from FlightNotStarted, which can reach PreFlight
            // after the usual two samples.
            Reset();
        }

        // An availability change forgets the sign state, so the next available sample is adopted
        // without a cue. The sign going unavailable in flight at or above 10,000 ft AGL counts
        // PA05 as done.
        if (d.SeatbeltSignAvailable != _seatbeltAvailablePrev)
        {
            _seatbeltKnown = false;
            if (!d.SeatbeltSignAvailable && _hasBeenAirborne && !d.OnGround)
            {
                if (d.AltitudeAgl >= SeatbeltAgl) { _climbBeltArmed = false; _descentBeltArmed = true; }
                else if (_vertDir > 0) _climbBeltArmed = true;
            }
            _seatbeltAvailablePrev = d.SeatbeltSignAvailable;
        }

        var doorSwitchAvailable = d.LightBeaconAvailable && d.DoorStateAvailable;
        // Door tracking needs both beacon and door data. Losing either one forces a fresh
        // adoption.
        if (doorSwitchAvailable != _doorSwitchAvailablePrev)
        {
            _doorKnown = false;
            _doorSwitchAvailablePrev = doorSwitchAvailable;
        }

        CheckSeatbeltSign(d);
        CheckCabinDoor(d);
        CheckReadyForTakeoff(d);
        CheckCruiseReached(d);
        CheckCruiseService(d);

        if ((++_logTick) % 20 == 0)
            Console.WriteLine($"   [PA] stage={_stage} ground={d.OnGround} gs={d.GroundSpeed:F1} eng={d.EnginesRunning}/{d.NumberOfEngines} agl={d.AltitudeAgl:F0} alt={d.Altitude:F0} vs={d.VerticalSpeed:F0} vdir={_vertDir} pa02={_pa02Fired} climbArm={_climbBeltArmed} descArm={_descentBeltArmed} pa10={_pa10Fired} lvl={_levelTicks} auth={d.AuthenticSwitchesAvailable}");

        // --- takeoff roll: power and speed must hold for several samples before it counts
        _takeoffRollTicks = (_stage is FlightStage.FlightNotStarted or FlightStage.PreFlight or FlightStage.TaxiOut && d.OnGround &&
                             d.AllEnginesRunning && d.GroundSpeed > GsTakeoff && d.MaxEngineN1 >= N1Takeoff)
            ? Math.Min(TakeoffRollTicksReq, _takeoffRollTicks + 1) : 0;

        // --- evaluate the next stage (run repeatedly so a sample that skips a stage advances through) ---
        var evaluated = _stage;
        // Advances repeatedly until Advance returns the same stage, so one sample can cross
        // several stages. Example: from FlightNotStarted, a climbing sample at 2,000 ft AGL ends
        // at Climb. Stages passed through inside the loop raise no event and no PA.
        while (true)
        {
            var nxt = Advance(evaluated, d);
            if (nxt == evaluated) break;
            evaluated = nxt;
        }

        // A sample that evaluates to the current stage clears any pending target, so the agreeing
        // samples must be consecutive.
        if (evaluated == _stage)
        {
            _pending = _stage; _pendingCount = 0;
            return;
        }

        // 2-sample hysteresis (two consecutive agreeing evaluations), no debounce delay
        if (evaluated != _pending) { _pending = evaluated; _pendingCount = 1; return; }
        // A new target must be evaluated on two consecutive samples before it commits. The first
        // sample only records it as pending, and a different target restarts the count at 1.
        if (++_pendingCount < 2) return;

        var old = _stage;
        _stage = evaluated;
        _pendingCount = 0;

        // Only committed ground stages mark the session as walked from the ground.
        if (_stage is FlightStage.PreFlight or FlightStage.TaxiOut or FlightStage.TakeOff)
            _walkedFromGround = true;

        StageChanged?.Invoke(this, new StageChangedEventArgs(_stage, old, NameFor(_stage)));

        var pa = PaFor(_stage);
        if (pa > 0) Announce(pa);
    }

    // ----- stage transition function -----
    private FlightStage Advance(FlightStage s, FlightData d)
    {
        // _vertDir keeps its last value inside the ±300 fpm dead-band, so "climb" can mean the
        // most recent climb.
        bool climb = _vertDir > 0, descend = _vertDir < 0;

        switch (s)
        {
            case FlightStage.FlightNotStarted:
                if (d.OnGround && d.GroundSpeed <= GsStationary && d.EnginesRunning == 0 && d.GearDown && AtAirport(d, _departure))
                    return FlightStage.PreFlight;
                if (!d.OnGround && d.AltitudeAgl > AglLiftoff)
                {
                    if (descend)
                    {
                        if (d.AltitudeAgl < Agl1500) return FlightStage.Approach;
                        return d.Altitude < Msl10k ? FlightStage.InitialApproach : FlightStage.CruiseTransition;
                    }
                    // Airborne and not descending: initial climb, unless already level above 10,000 ft.
                    return (!climb && d.Altitude > Msl10k) ? FlightStage.CruiseTransition : FlightStage.InitialClimb;
                }
                // A ground roll with an engine running counts as pre-flight, wherever the aircraft is.
                if (d.AnyEngineRunning && d.GroundSpeed > GsTaxi) return FlightStage.PreFlight;
                return s;

            case FlightStage.PreFlight:
                if (d.AnyEngineRunning && d.GroundSpeed > GsTaxi) return FlightStage.TaxiOut;
                return s;

            case FlightStage.TaxiOut:
                // Requires eight consecutive qualifying samples; the counter saturates at eight
                // and drops to zero on any miss.
                if (_takeoffRollTicks >= TakeoffRollTicksReq) return FlightStage.TakeOff;
                return s;

            case FlightStage.TakeOff:
                if (!d.OnGround && d.AltitudeAgl > AglLiftoff) return FlightStage.InitialClimb;
                return s;

            case FlightStage.InitialClimb:
                if (d.AltitudeAgl > Agl1500) return FlightStage.Climb;
                return s;

            case FlightStage.Climb:
                if (d.Altitude > Msl10k) return FlightStage.CruiseTransition;
                if (descend && d.AltitudeAgl < Agl1500) return FlightStage.Approach;
                return s;

            case FlightStage.CruiseTransition:
                if (d.Altitude < Msl10k && descend) return FlightStage.InitialApproach;
                return s;

            case FlightStage.InitialApproach:
                if (d.AltitudeAgl < Agl1500 && descend) return FlightStage.Approach;
                return s;

            case FlightStage.Approach:
                // Touchdown or dropping below 50 ft AGL both count as landing.
                if (d.OnGround || d.AltitudeAgl < AglLiftoff) return FlightStage.Landing;
                return s;

            case FlightStage.Landing:
                // Requires _hasBeenAirborne, so a slow ground roll never reads as taxi-in without
                // a prior flight.
                if (d.OnGround && d.GroundSpeed < GsTakeoff && _hasBeenAirborne) return FlightStage.TaxiIn;
                return s;

            case FlightStage.TaxiIn:
                if (IsParkedAtArrival(d)) return FlightStage.PostFlight;
                return s;
        }

        return s;
    }

    /// <summary>True when no airport is set or the aircraft is near the given airport.</summary>
    private static bool AtAirport(FlightData d, string? icao) =>
        string.IsNullOrWhiteSpace(icao) || AirportProximity.IsNear(d.Latitude, d.Longitude, icao, 8.0);

    /// <summary>Stationary on the ground, engines off, gear down, near the arrival airport by the
    /// aircraft's own coordinates.</summary>
    private bool IsParkedAtArrival(FlightData d) =>
        d.OnGround && d.GroundSpeed <= GsStationary && d.EnginesRunning == 0 && d.GearDown && AtAirport(d, _arrival);

    /// <summary>
    /// Stages not listed, and TakeOff, announce nothing. PA04 comes only from CheckReadyForTakeoff.
    /// </summary>
    private static int PaFor(FlightStage s) => s switch
    {
        FlightStage.PreFlight => 1,
        FlightStage.TaxiOut => 3,
        FlightStage.TakeOff => 0,
        FlightStage.InitialApproach => 7,
        FlightStage.Approach => 8,
        FlightStage.TaxiIn => 9,
        FlightStage.PostFlight => 12,
        _ => 0,
    };

    private void Announce(int pa)
    {
        // Every PA passes through here, so cargo silences PA05, PA06, PA10 and PA11 too, while
        // stage and arming state still advance.
        if (_cargoFlight) return;   // cargo flights are silent (no seatbelt/PA announcements)
        Console.WriteLine($"📢 PA{pa:00} triggered");
        CabinAudioDiagnostics.Write("trigger", $"PA{pa:00} stage={_stage}");
        AnnouncementTriggered?.Invoke(pa);
    }

    private void CheckReadyForTakeoff(FlightData d)
    {
        if (_pa04Fired) return;
        // Landing lights switched on during taxi-out are the "ready" signal. Tracking resets on pause,
        // slew and rate changes, so nothing latches across an unseen gap.
        if (!d.LightLandingAvailable || d.PauseState || d.SlewActive || d.SimulationRate > 1.05)
        { _landingLightsKnown = false; return; }
        // A switch-on needs a previously known "off" sample. The first known sample only adopts
        // the state.
        var switchedOn = _landingLightsKnown && !_landingLightsOn && d.LightLandingOn;
        _landingLightsKnown = true;
        _landingLightsOn = d.LightLandingOn;
        // The light state was already recorded, so lights switched on before taxi-out never fire
        // later.
        if (!switchedOn || _stage != FlightStage.TaxiOut || _hasBeenAirborne ||
            !d.OnGround || !d.AllEnginesRunning) return;
        // One-shot: this is the only PA04 source; the takeoff roll does not announce it.
        _pa04Fired = true;
        Announce(4);
    }

    // ----- PA05 / PA06: seatbelts-sign switch state -----
    private void CheckSeatbeltSign(FlightData d)
    {
        bool turnedOn = false, turnedOff = false;
        if (d.SeatbeltSignAvailable)
        {
            if (!_seatbeltKnown)
            {
                _seatbeltKnown = true;
                _seatbeltOn = d.SeatbeltSignOn;   // adopt the current state without a cue
            }
            else if (d.SeatbeltSignOn != _seatbeltOn)
            {
                turnedOff = !d.SeatbeltSignOn;
                turnedOn = d.SeatbeltSignOn;
                _seatbeltOn = d.SeatbeltSignOn;
            }
        }

        // Sign state is tracked on the ground, but cues before the first airborne sample are
        // discarded.
        if (!_hasBeenAirborne) return;

        bool climbing = _vertDir > 0;

        // REARM: climbing above 3,000 ft AGL after PA06 (a go-around) re-arms PA05.
        if (_goAroundReArmable && climbing && d.AltitudeAgl > GoAroundReArmAgl) { _climbBeltArmed = true; _goAroundReArmable = false; }

        // PA05: climbing through 10,000 ft AGL, or the physical sign switched off.
        if (_climbBeltArmed && !d.OnGround &&
            ((climbing && d.AltitudeAgl >= SeatbeltAgl) || turnedOff))
        {
            _climbBeltArmed = false;
            _descentBeltArmed = true;
            Announce(5);
            // Returning here keeps PA06 from firing on the same sample as PA05.
            return;
        }

        // PA06: only the physical sign switched on again.
        if (_descentBeltArmed && turnedOn)
        { _descentBeltArmed = false; _goAroundReArmable = true; Announce(6); }
    }

    // ----- PA10: cruise reached (energy-state rule) -----
    private void CheckCruiseReached(FlightData d)
    {
        if (_pa10Fired || !_hasBeenAirborne || d.OnGround) return;
        // With a planned altitude only proximity counts. Example: planned 35,000 ft fires at
        // 34,700 ft or above.
        if (d.CruiseAltitudePlannedFt > 0)
        {
            if (d.Altitude >= d.CruiseAltitudePlannedFt - CruiseNearFt) MarkCruiseReached(d);
            return;
        }
        // Below 15,000 ft MSL, or on any sample outside the band, the level count restarts.
        if (d.Altitude < CruiseFloorMsl) { _levelTicks = 0; return; }
        if (Math.Abs(d.VerticalSpeed) < LevelVsBand) _levelTicks++;
        else _levelTicks = 0;
        if (_levelTicks >= LevelTicksReq) MarkCruiseReached(d);
    }

    private void MarkCruiseReached(FlightData d)
    {
        _pa10Fired = true; _levelTicks = 0;
        // The service clock restarts here, so the first PA11 comes after 300 s of counted cruise
        // time.
        _cruiseSeconds = 0; _nextServiceAtSec = ServiceFirstSec; _prevServiceTs = d.Timestamp;
        Announce(10);
    }

    // ----- PA02: cabin door protocol -----
    private void CheckCabinDoor(FlightData d)
    {
        if (_pa02Fired) return;

        if (d.LightBeaconAvailable && d.DoorStateAvailable)
        {
            // First valid sample only adopts the current state (a session started mid-ground adopts "doors
            // already closed") — without this the doors-close transition fires on the very first sample.
            if (!_doorKnown)
            {
                _doorKnown = true;
                _beaconPrev = d.LightBeaconOn; _fwdClosedPrev = d.FwdDoorClosed; _aftClosedPrev = d.AftDoorClosed;
                return;
            }
            // Rising edge of the beacon, or both doors becoming closed.
            var beaconRose = d.LightBeaconOn && !_beaconPrev;
            // Fires only on the sample where the last open door closes. Doors already closed at
            // adoption never fire.
            var doorsClosed = d.FwdDoorClosed && d.AftDoorClosed && (!_fwdClosedPrev || !_aftClosedPrev);
            _beaconPrev = d.LightBeaconOn; _fwdClosedPrev = d.FwdDoorClosed; _aftClosedPrev = d.AftDoorClosed;
            // On the ground either cue fires PA02; a ground roll before any takeoff is the fallback.
            if (d.OnGround && (beaconRose || doorsClosed)) { _pa02Fired = true; Announce(2); return; }
            // Without a cue, the first taxi-speed roll before any flight is the fallback.
            if (!_hasBeenAirborne && d.OnGround && d.GroundSpeed > GsTaxi) { _pa02Fired = true; Announce(2); }
            return;
        }

        // No beacon/door switches: a matched but unconfirmed provider gets a short grace window before
        // the generic engine-start / ground-roll detection.
        if (d.ProviderMatchedButUnconfirmed && !_hasBeenAirborne && d.OnGround && _pa02GraceTicks < Pa02GraceTicksReq)
        { _pa02GraceTicks++; return; }

        // Reached after the 12-sample grace, or at once when the provider is not
        // matched-but-unconfirmed.
        if (_hasBeenAirborne || !d.OnGround) return;
        // All engines must stay running for two consecutive samples.
        _pa02EngHoldTicks = d.AllEnginesRunning ? _pa02EngHoldTicks + 1 : 0;
        bool engineStart = _pa02EngHoldTicks >= Pa02EngHoldTicksReq;
        bool rolling = d.GroundSpeed > GsTaxi;
        if (engineStart || rolling) { _pa02Fired = true; Announce(2); }
    }

    // ----- PA11: cruise service recalls (measured from the PA10 moment) -----
    private void CheckCruiseService(FlightData d)
    {
        // Outside cruise the timestamp is dropped, so time spent elsewhere is not counted.
        // _cruiseSeconds keeps what has already accumulated.
        if (!_pa10Fired || _stage != FlightStage.CruiseTransition)
        { _prevServiceTs = null; return; }

        if (_prevServiceTs is { } prev)
        {
            var dt = (d.Timestamp - prev).TotalSeconds;
            // Non-positive gaps and gaps of 2 s or more are discarded entirely. Example: 1 Hz
            // samples add 1 s each, while a 5 s gap adds nothing.
            if (dt > 0 && dt < MaxTickGapSeconds) _cruiseSeconds += dt;
        }
        _prevServiceTs = d.Timestamp;

        if (_cruiseSeconds >= _nextServiceAtSec)
        {
            // PA11 times are 300 s, then 11,100 s, 21,900 s and so on. At most one PA11 fires per
            // sample.
            _nextServiceAtSec += ServiceRepeatSec;
            Announce(11);
        }
    }

    public string NameFor(FlightStage stage) => stage switch
    {
        FlightStage.FlightNotStarted => "FLIGHT NOT STARTED",
        FlightStage.PreFlight => "PRE-FLIGHT",
        FlightStage.TaxiOut => "TAXI-OUT",
        FlightStage.TakeOff => "TAKE-OFF",
        FlightStage.InitialClimb => "INITIAL CLIMB",
        FlightStage.Climb => "CLIMB",
        FlightStage.CruiseTransition => "CRUISE / TRANSITION",
        FlightStage.InitialApproach => "INITIAL APPROACH",
        FlightStage.Approach => "APPROACH",
        FlightStage.Landing => "LANDING",
        FlightStage.TaxiIn => "TAXI-IN",
        FlightStage.PostFlight => "POST-FLIGHT",
        _ => stage.ToString()
    };
}

/// <summary>Local crash-recovery ceiling and failure history, independent of the selected save.</summary>
public sealed class FlightTelemetryJournal
{
    public string Key { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string FlightId { get; set; } = string.Empty;
    public string TelemetryGeneration { get; set; } = string.Empty;
    public string SimulatorFamily { get; set; } = "unknown";
    public string SwitchProviderFamily { get; set; } = "stock";
    public long UploadedThroughSequence { get; set; }
    public long LastCapturedAtUnixMs { get; set; }
    public bool ResumeBoundaryPending { get; set; }
    // The runtime tick is NOT persisted: Environment.TickCount64 resets when the system restarts,
    // so a value from a past run is not comparable to the current run's anchors.
    [System.Text.Json.Serialization.JsonIgnore]
    public long LastSampleRuntimeMilliseconds { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public long CaptureTimelineAnchorUnixMs { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public long CaptureTimelineAnchorRuntimeMilliseconds { get; set; }
    public long LastPersistScheduledAtUnixMs { get; set; }
    public long LastUploadAttemptAtUnixMs { get; set; }
    public long LastUploadAcceptedAtUnixMs { get; set; }
    public FlightTelemetrySample? LastAcceptedSample { get; set; }
    public bool UploadMayRequireReplay { get; set; }
    /// <summary>A prepared batch whose transport outcome is unknown. It replays byte-for-byte.</summary>
    public FlightTelemetryOutboundPayload? PendingOutboundBatch { get; set; }
    /// <summary>Settlement evidence kept so that a restart between landing and settlement does not lose it.</summary>
    public FlightTelemetryBatchPayload? PendingSettlementBatch { get; set; }
    /// <summary>Replay evidence kept apart from PendingOutboundBatch.</summary>
    public FlightTelemetryBatchPayload? PendingRepairBatch { get; set; }
    /// <summary>
    /// Sequences start at 1.
    /// </summary>
    public long NextSampleSequence { get; set; } = 1;
    public int NextBatchSequence { get; set; } = 1;
    public int ImplausiblePositionStreak { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public FlightTelemetrySample? PositionRecoveryCandidate { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public long PositionRecoveryRuntimeMilliseconds { get; set; }
    public bool? LastRawOnGround { get; set; }
    public bool LandingConfirmationPending { get; set; }
    public double LastAirborneVerticalSpeedFpm { get; set; }
    public bool EverEnroute { get; set; }
    public bool TakeoffEventCaptured { get; set; }
    /// <summary>Server-owned takeoff eligibility, echoed by recovery.</summary>
    public bool TakeoffEvidenceConfirmed { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public int MeaningfulAirborneFrameCount { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public long MeaningfulAirborneStartedRuntimeMilliseconds { get; set; }
    public bool LandingEventCaptured { get; set; }
    public int SeriousFlagsSeen { get; set; }
    /// <summary>
    /// Defaults to 1 g, meaning no airborne load recorded yet.
    /// </summary>
    public double LastAirborneGForce { get; set; } = 1;
    /// <summary>Raw airborne g-forces captured this flight, persisted for recovery.</summary>
    public List<double> RecentRawGForces { get; set; } = [];
    public bool TaxiOutSpeedEventCaptured { get; set; }
    public bool TaxiOutSlowedEventCaptured { get; set; }
    public bool TaxiInSpeedEventCaptured { get; set; }
    public bool TaxiInStartEventCaptured { get; set; }
    public string CurrentPhase { get; set; } = "ground";
    /// <summary>Every preserved sample, including ground-only and stage-ineligible evidence.</summary>
    public List<FlightTelemetrySample> RepairArchiveSamples { get; set; } = [];
    /// <summary>Server live-grade data captured for this flight.</summary>
    public Models.AuthoritativeLiveGrade? LiveGrade { get; set; }
    public List<FlightTelemetrySample> Samples { get; set; } = [];
}

/// <summary>Correlated local quarantine. Raw evidence remains in this file only.</summary>
public sealed class FlightTelemetryQuarantine
{
    public string Key { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string FlightId { get; set; } = string.Empty;
    public string TelemetryGeneration { get; set; } = string.Empty;
    public string ReasonCode { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public long QuarantinedAtUnixMs { get; set; }
}
