/*
 * Grades one simulated flight tick by tick against a rank's metric configuration and keeps that
 * grading resumable across restarts. Each FlightData frame enters ProcessFlightData, which under a
 * single lock runs a fixed sequence: ground evidence, whole-flight extremes, touchdown capture,
 * phase classification, per-phase accumulation, active time and track distance. It then
 * re-evaluates every metric and recomputes phase and total scores. The phase flags and
 * accumulators are mirrored into a GradingSnapshot, which is saved through an ordered persistence
 * store on every phase change and every 16th tick, and restored when grading starts again for the
 * same flight id. StartGrading or RestartGrading must come before any frames. StopGrading
 * finalizes the result and raises FlightGradingCompleted, while AbandonGrading and
 * ConfirmGradingSettlement remove the stored checkpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services
{
 
    public class FlightPerformanceService : IFlightPerformanceService
    {
        /// <summary>Accumulates per-phase evidence while ticks stream in.</summary>
        public sealed class PhaseAccum
        {
            /// <summary>
            /// Set on every tick classified into this phase, clean or not; EvaluateMetric uses it
            /// to tell a phase that was never entered from one that was flown.
            /// </summary>
            public bool Seen { get; set; }
            /// <summary>
            /// Config-based metrics evaluate to not graded (null) while this is false, so a phase
            /// seen only at unsuitable speeds grades none of them.
            /// </summary>
            public bool ConfigCaptured { get; set; }   // true once a config snapshot has been captured in this phase
            /// <summary>
            /// The four maxima take the paired values from AccumulateWholeFlight (the lower of this
            /// and the previous clean sample) and update only on clean frames.
            /// </summary>
            public double MaxPitch { get; set; }
            public double MaxBank { get; set; }
            public double MaxG { get; set; }
            public double MaxIas { get; set; }
            /// <summary>
            /// In TaxiOut it takes speeds at or below TaxiFastKts, plus any fast window that closed
            /// back at taxi speed. In LandingTaxi it takes every clean tick once the rollout has
            /// settled.
            /// </summary>
            public double MaxGroundSpeed { get; set; }
            // Ground speed above TaxiFastKts is held in a pending window. It only counts as taxi speed
            // once the aircraft slows back to taxi speed; a run that ends in takeoff was the takeoff roll.
            public int FastTaxiTicks { get; set; }
            /// <summary>
            /// Example: clean ticks at 40, 50 and then 30 kts fold 50 into MaxGroundSpeed and zero
            /// the window. With 40 and 50 followed by takeoff, the window stays at 50, and
            /// EvaluateMetric ignores it once takeoff is detected.
            /// </summary>
            public double FastTaxiWindowMax { get; set; }
            // config snapshot (last frame captured in this phase)
            public bool LightNav { get; set; }
            /// <summary>
            /// Each Available flag is stored next to its value, so a metric whose source the
            /// aircraft does not report is not graded instead of failed.
            /// </summary>
            public bool LightNavAvailable { get; set; }
            public bool LightBeacon { get; set; }
            public bool LightBeaconAvailable { get; set; }
            public bool LightTaxi { get; set; }
            public bool LightTaxiAvailable { get; set; }
            // Any taxi tick in which the taxi/ramp light is on while TaxiOut and moving, so this is
            // not reduced to the final configuration.
            public bool TaxiLightUsedWhileTaxiing { get; set; }
            public bool LightLanding { get; set; }
            public bool LightLandingAvailable { get; set; }
            public bool LightStrobe { get; set; }
            public bool LightStrobeAvailable { get; set; }
            public bool GearDown { get; set; }
            public bool GearAvailable { get; set; }
            public bool SpoilersArmed { get; set; }
            public bool SpoilersArmedAvailable { get; set; }
            /// <summary>
            /// TaxiOut grades this with a greater-or-equal comparison against the metric threshold.
            /// </summary>
            public int Transponder { get; set; }
            public bool TransponderAvailable { get; set; }
            /// <summary>
            /// TaxiOut and Descent pass when this is at or above the threshold; LandingTaxi passes
            /// when it is at or below it.
            /// </summary>
            public double FlapsIndex { get; set; }
            public double SpoilersPos { get; set; }
            /// <summary>
            /// Aircraft title in the captured config frame.
            /// </summary>
            public string AircraftTitle { get; set; } = string.Empty;

            /// <summary>
            /// MemberwiseClone gives an independent copy here because every member is a value type
            /// or an immutable string.
            /// </summary>
            internal PhaseAccum Clone()
            {
                return (PhaseAccum)MemberwiseClone();
            }
        }

        /// <summary>Persisted grading state of one flight, used to resume grading.</summary>
        public sealed class GradingSnapshot
        {
            /// <summary>
            /// Not assigned by BuildSnapshot.
            /// </summary>
            public long PersistenceRevision { get; set; }
            /// <summary>
            /// On restore, a rank missing from GradingConfigs.AllRanks falls back to the
            /// JuniorFirstOfficer configuration.
            /// </summary>
            public PilotRank Rank { get; set; }
            public FlightPhase CurrentPhase { get; set; }
            public bool HasDetectedTakeoff { get; set; }
            public bool GradeStartedAirborne { get; set; }
            public bool HasReachedCruise { get; set; }
            public bool HasReachedDescent { get; set; }
            public bool HasDetectedLanding { get; set; }
            /// <summary>
            /// HavePrevSample and PrevOnGround are persisted so that CaptureTouchdown's
            /// air-to-ground edge detection carries straight on after a resume.
            /// </summary>
            public bool HavePrevSample { get; set; }
            public bool PrevOnGround { get; set; }
            public double LastAirborneVerticalSpeed { get; set; }
            public bool TouchdownCaptured { get; set; }
            public double TouchdownVerticalSpeed { get; set; }
            public bool TakeoffRollStarted { get; set; }
            public bool RolloutSettled { get; set; }
            public double MaxPitchAll { get; set; }
            public double MaxBankAll { get; set; }
            public double MaxGAll { get; set; }
            public bool AnyOverspeed { get; set; }
            public bool AnyStall { get; set; }
            public bool AnyPause { get; set; }
            /// <summary>
            /// On restore, AnyPause is recomputed from this clamped total against
            /// Economy.PauseGraceSeconds instead of being taken from the stored flag.
            /// </summary>
            public double PausedFlightSeconds { get; set; }
            public bool AnySlew { get; set; }
            public bool AnyTimeAccel { get; set; }
            public bool AnyTeleport { get; set; }
            public double DescMaxPitchInitial { get; set; }
            public double DescMaxPitchFinal { get; set; }
            public double DescMaxIasFinal { get; set; }
            public double Below10kOverspeedMaxSeconds { get; set; }
            public bool Below10kSpeedSeen { get; set; }
            public bool DescentBelow10kSeen { get; set; }
            public bool FinalApproachSeen { get; set; }
            public bool AscentBelow10kSeen { get; set; }
            public bool AscentLandingLightOnLow { get; set; }
            public bool LandingLightHighViolation { get; set; }
            public double LandingLightHighOnStreakSeconds { get; set; }
            public bool LandingLightLowViolation { get; set; }
            public double LandingLightLowOffStreakSeconds { get; set; }
            public double ActiveFlightSeconds { get; set; }
            public double ObservedTrackNm { get; set; }
            public double ObservedRouteTrackNm { get; set; }
            public string FlightId { get; set; } = "";
            public string PersistenceGeneration { get; set; } = "";
            /// <summary>
            /// Keyed by FlightPhase name. RestoreFromSnapshot parses the keys back with
            /// Enum.TryParse and skips any unknown name or null value.
            /// </summary>
            public Dictionary<string, PhaseAccum> Accum { get; set; } = new Dictionary<string, PhaseAccum>();

            /// <summary>
            /// Deep-copies the accumulators, so the live state and a snapshot handed out or stored
            /// never share a PhaseAccum.
            /// </summary>
            internal GradingSnapshot Clone()
            {
                var copy = (GradingSnapshot)MemberwiseClone();
                // A null Accum becomes an empty dictionary, and null entries are dropped instead
                // of copied.
                copy.Accum = (Accum ?? new Dictionary<string, PhaseAccum>())
                    .Where(p => p.Value != null)
                    .ToDictionary(p => p.Key, p => p.Value.Clone());
                return copy;
            }
        }


        // 500-fpm threshold treats small autopilot pitch corrections as "level".
        private const double ClimbThresholdFpm = 500.0;
        /// <summary>
        /// A rate below this starts or continues a descent candidate in TryConfirmDescent; rates
        /// between the two thresholds count as level.
        /// </summary>
        private const double DescendThresholdFpm = -500.0;

        // Descent is confirmed only after a continuous run of sinking samples and a real altitude loss:
        // 10 s and 100 ft once cruise has been reached, 20 s and 300 ft before that, so brief dips while
        // establishing cruise don't fire Descent.
        private const double DescentConfirmSeconds = 10.0;
        private const double DescentConfirmAltitudeLossFt = 100.0;
        private const double EarlyDescentConfirmSeconds = 20.0;
        private const double EarlyDescentConfirmAltitudeLossFt = 300.0;

        // A Descent fired before cruise was reached is undone when the aircraft climbs again for 10 s
        // while more than 3,000 ft AGL.
        private const double FalseDescentRecoveryClimbSeconds = 10.0;
        private const double FalseDescentRecoveryMinAglFt = 3_000.0;

        // Ground speed (kts) at or below which the aircraft is considered taxiing; the landing rollout
        // counts as settled once it slows to this.
        private const double TaxiFastKts = 35.0;

        // Minimum ground speed (kts) for the taxi light to count as used while taxiing.
        private const double TaxiMovingMinKts = 1.0;

        /// <summary>
        /// Used with true altitude for the below-10k speed check and with ProcedureAltitude for the
        /// ascent landing-light check.
        /// </summary>
        private const double TenThousandFt = 10_000.0;
        /// <summary>
        /// On the climb, between 10,000 and 11,000 ft, the landing light is neither credited nor
        /// penalized; the high-altitude streak restarts in that band.
        /// </summary>
        private const double LandingLightAscentGraceFt = 11_000.0;
        /// <summary>
        /// Example: with a planned cruise of 35,000 ft, Cruise can first be reached at 32,000 ft or
        /// higher once 40 level ticks have accumulated.
        /// </summary>
        private const double CruisePlannedLeewayFt = 3_000.0;
        /// <summary>
        /// Without a plan, cruise means staying within ±300 ft of a base altitude for 300 s. For
        /// example, at a 12,000 ft base, 12,250 keeps the timer running but 12,350 restarts it.
        /// </summary>
        private const double NoPlanLevelBandFt = 300.0;
        private const double NoPlanCruiseHoldSeconds = 300.0;
        /// <summary>
        /// The descent landing-light rule applies only below 9,700 ft, which leaves a band under
        /// 10,000 ft where the light state is not checked.
        /// </summary>
        private const double LandingLightDescentFloorFt = 9_700.0;
        /// <summary>
        /// Both landing-light rules need a continuous streak of at least 5 s before they record a
        /// violation.
        /// </summary>
        private const double LandingLightHighOnToleranceSeconds = 5.0;
        private const double LandingLightOffToleranceSeconds = 5.0;
        /// <summary>
        /// This is counted in ticks, not seconds, so the real hold time depends on the frame rate.
        /// </summary>
        private const int CruiseLevelTicksReq = 40;
        /// <summary>
        /// After takeoff, ground contact must hold for two consecutive ticks before
        /// UpdateGroundEvidence confirms it.
        /// </summary>
        private const int MinOnGroundStreakTicks = 2;
        /// <summary>
        /// After takeoff, a raw on-ground flag reported at 300 ft AGL or more is ignored.
        /// </summary>
        private const double MaxTouchdownAgl = 300.0;
        /// <summary>
        /// A touchdown counts only after 60 s of active flight time. The same limit decides whether
        /// a stop on the ground with engines off restarts tracking.
        /// </summary>
        private const double MinFlownSecondsForTouchdown = 60.0;
        /// <summary>
        /// Descent evidence is split at this AGL height into initial values above it and
        /// final-approach values below it.
        /// </summary>
        private const double FinalApproachAgl = 1500.0;
        private const int PersistEveryTicks = 16;
        /// <summary>
        /// Below 10,000 ft true altitude, an IAS above 260 kts held continuously for 15 s or more
        /// fails the below-10k overspeed metric.
        /// </summary>
        private const double Below10kIasLimit = 260.0;
        private const double Below10kIasSustainSeconds = 15.0;

        /// <summary>
        /// Shared by every instance built with the parameterless constructor, and created lazily on
        /// first use; the default Lazy mode makes that creation thread-safe.
        /// </summary>
        private static readonly Lazy<OrderedGradingPersistence> SharedPersistence =
            new Lazy<OrderedGradingPersistence>(() => new OrderedGradingPersistence(new PersistedDictionary<GradingSnapshot>("grading")));

        /// <summary>
        /// Guards all mutable grading state. FlightGradingCompleted is raised while it is held, and
        /// PerformanceUpdated after it is released.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Used only by LoadDemoGrading.
        /// </summary>
        private readonly Random _random = new Random();
        private FlightPhase _currentPhase = FlightPhase.TaxiOut;
        /// <summary>
        /// Entries are created on demand by GetAccum. ResetTracking clears them, and
        /// RestoreFromSnapshot replaces them.
        /// </summary>
        private readonly Dictionary<FlightPhase, PhaseAccum> _accum = new Dictionary<FlightPhase, PhaseAccum>();

        /// <summary>
        /// Counts non-climbing level ticks toward Cruise. It is reset by a climbing tick, by
        /// reaching cruise or returning to it, and by false-descent recovery; sinking ticks neither
        /// add to it nor reset it.
        /// </summary>
        private int _cruiseLevelTicks;
        /// <summary>
        /// The start time and base altitude of the current no-plan level window. A null start means
        /// no window is open.
        /// </summary>
        private DateTime? _noPlanLevelStartTimestamp;
        private double _noPlanLevelBaseAltitude;
        private bool _isGradingActive;
        /// <summary>
        /// Always a deep copy from DeepCopyConfig, because grading writes Status and ActualValue
        /// into its metrics.
        /// </summary>
        private RankConfig _currentConfig;
        private bool _hasDetectedTakeoff;
        private bool _hasReachedCruise;
        private bool _hasReachedDescent;
        private bool _hasDetectedLanding;
        /// <summary>
        /// The continuous sinking run being timed by TryConfirmDescent: elapsed seconds, the
        /// altitude at which the run began, and the last tick's time.
        /// </summary>
        private double _descentCandidateSeconds;
        private double _descentCandidateStartAltitude;
        private DateTime? _descentCandidatePrevTimestamp;
        /// <summary>
        /// The continuous climbing run that can undo a Descent declared before cruise was reached.
        /// </summary>
        private double _falseDescentRecoveryClimbSeconds;
        private DateTime? _falseDescentRecoveryPrevTimestamp;
        /// <summary>
        /// Decided once, on the first frame after ResetTracking. Restoring marks it resolved, so a
        /// resumed flight keeps the stored origin.
        /// </summary>
        private bool _gradeStartedAirborne;
        private bool _gradeOriginResolved;
        /// <summary>
        /// Together these detect the not-on-ground to confirmed-on-ground edge that captures the
        /// touchdown rate.
        /// </summary>
        private bool _havePrevSample;
        private bool _prevOnGround;
        private double _lastAirborneVerticalSpeed;
        /// <summary>
        /// Cleared again if the aircraft climbs back above 1,000 ft AGL, which also discards the
        /// landing.
        /// </summary>
        private bool _touchdownCaptured;
        private double _touchdownVerticalSpeed;
        /// <summary>
        /// Capped at 100 so a long ground stay cannot overflow the counter.
        /// </summary>
        private int _onGroundStreak;
        private bool _takeoffRollStarted;
        /// <summary>
        /// Becomes true on the first clean LandingTaxi frame at or below TaxiFastKts. Until then,
        /// no rollout speed or config is recorded for LandingTaxi.
        /// </summary>
        private bool _rolloutSettled;
        /// <summary>
        /// Whole-flight extremes built from paired values, used only by the General metrics.
        /// </summary>
        private double _maxPitchAll;
        private double _maxBankAll;
        private double _maxGAll;
        /// <summary>
        /// Integrity flags that stay set for the rest of the flight once raised; StopGrading turns
        /// them into the LastFlight properties.
        /// </summary>
        private bool _anyOverspeed;
        private bool _anyStall;
        private bool _anyPause;
        private bool _anySlew;
        private bool _anyTimeAccel;
        private bool _anyTeleport;
        /// <summary>
        /// These reflect the last flight finished by StopGrading and are cleared by Restart,
        /// Abandon and LoadDemoGrading.
        /// </summary>
        private bool _lastFlightWasAssisted;
        private bool _lastFlightUsedTimeAcceleration;
        private bool _lastFlightHadPause;
        /// <summary>
        /// Airborne pause time in seconds, compared against Economy.PauseGraceSeconds to set
        /// _anyPause.
        /// </summary>
        private double _pausedFlightSeconds;
        /// <summary>
        /// Whether the previous frame was paused while airborne after takeoff. The gap that follows
        /// such a frame is counted as paused time.
        /// </summary>
        private bool _prevPauseState;
        private bool _prevPauseWasAirborne;

        private double _activeFlightSeconds;          // cumulative pilot-active seconds (see AccumulateActiveTime)
        private System.DateTime? _prevTimestamp;      // last active tick (any state), for the cap below
        private const double MaxTickGapSeconds = 2.0; // cap single-tick gaps while actively flying

        /// <summary>
        /// Only distance flown at a simulation rate of 1.05 or less goes into _observedTrackNm,
        /// while _observedRouteTrackNm also includes time-accelerated distance.
        /// </summary>
        private double _observedTrackNm;
        private double _observedRouteTrackNm;
        /// <summary>
        /// The last position and time seen on any frame. The first airborne segment is therefore
        /// measured from the last ground position.
        /// </summary>
        private double _prevTrackLat;
        private double _prevTrackLon;
        private DateTime? _prevTrackTime;
        private bool _haveTrackPrev;
        private string _flightId;
        /// <summary>
        /// Counts ticks since the last save and resets on every save or phase change.
        /// </summary>
        private int _ticksSincePersist;
        /// <summary>
        /// True only after a fresh start. The next PersistSnapshot then compares the store with the
        /// new state before it writes.
        /// </summary>
        private bool _selfHealPending;
        private readonly OrderedGradingPersistence _persistence;
        /// <summary>
        /// Binds saves, reads and removals to one flight id in the persistence store; it stays
        /// default when grading has no flight id.
        /// </summary>
        private OrderedGradingPersistence.Lease _persistenceLease;
        /// <summary>
        /// Holds the last failure to build or save a snapshot. A successful save or a removal
        /// clears it.
        /// </summary>
        private Exception _snapshotError;
        /// <summary>
        /// Descent maxima, split into initial (above FinalApproachAgl) and final (below it), and
        /// taken from clean frames only.
        /// </summary>
        private double _descMaxPitchInitial;
        private double _descMaxPitchFinal;
        private double _descMaxIasFinal;
        /// <summary>
        /// The current streak and the longest streak of IAS above 260 kts below 10,000 ft, plus the
        /// timestamp used to add up consecutive gaps.
        /// </summary>
        private double _below10kOverspeedStreakSeconds;
        private double _below10kOverspeedMaxSeconds;
        private DateTime? _below10kOverspeedPrevTimestamp;
        /// <summary>
        /// The Seen flags let metrics report not graded when the relevant altitude band was never
        /// flown, instead of passing or failing on empty data.
        /// </summary>
        private bool _below10kSpeedSeen;
        private bool _descentBelow10kSeen;
        private bool _finalApproachSeen;
        private bool _ascentBelow10kSeen;
        /// <summary>
        /// Set once any climb frame below 10,000 ft has the landing light on. One such frame is
        /// enough to pass the ascent landing-light metric.
        /// </summary>
        private bool _ascentLandingLightOnLow;
        /// <summary>
        /// The high-altitude flags mark the light left on 5 s or more at 11,000 ft or above on the
        /// climb. The low-altitude flags mark it left off 5 s or more below 9,700 ft on the
        /// descent.
        /// </summary>
        private bool _landingLightHighViolation;
        private double _landingLightHighOnStreakSeconds;
        private DateTime? _landingLightHighOnPrevTimestamp;
        private bool _landingLightLowViolation;
        private double _landingLightLowOffStreakSeconds;
        private DateTime? _landingLightLowOffPrevTimestamp;
        // Attitude values are paired with the previous clean sample (minimum of the two),
        // so a single-tick spike is not recorded.
        private double? _prevPitchAbs;
        private double? _prevBankAbs;
        private double? _prevG;
        private double? _prevIas;
        /// <summary>
        /// Written by AccumulateWholeFlight and read by AccumulatePhase in the same tick, so
        /// AccumulateWholeFlight has to run first.
        /// </summary>
        private double _pairedPitch;
        private double _pairedBank;
        private double _pairedG;
        private double _pairedIas;
        /// <summary>
        /// Consecutive clean ticks with the warning active. Two in a row raise the flag, and an
        /// unclean frame resets them.
        /// </summary>
        private int _stallStreak;
        private int _overspeedStreak;

        /// <summary>
        /// Raised after every processed frame, outside the lock, with the live config object.
        /// </summary>
        public event EventHandler<FlightPerformanceEventArgs> PerformanceUpdated;
        /// <summary>
        /// Raised once by StopGrading while the lock is still held, so handlers run under it.
        /// </summary>
        public event EventHandler<FlightGradingCompletedEventArgs> FlightGradingCompleted;

        /// <summary>
        /// Every default instance shares one store, so checkpoints for a flight id are visible to
        /// every such instance.
        /// </summary>
        public FlightPerformanceService() : this(SharedPersistence.Value)
        {
        }

        /// <summary>
        /// Lets a caller supply its own persistence instance instead of the shared one.
        /// </summary>
        internal FlightPerformanceService(OrderedGradingPersistence persistence)
        {
            _persistence = persistence;
        }

        /// <summary>
        /// An error from building or saving a snapshot here takes priority over the store's own
        /// error message.
        /// </summary>
        public string GradingPersistenceError
        {
            get
            {
                lock (_lock)
                {
                    return _snapshotError?.Message ?? _persistence.Error;
                }
            }
        }

        /// <summary>
        /// True while a local snapshot error is pending or the store still has unsaved work.
        /// </summary>
        public bool HasPendingGradingPersistence
        {
            get
            {
                lock (_lock)
                {
                    return _snapshotError != null || _persistence.HasPending;
                }
            }
        }

        /// <summary>
        /// A snapshot error fails the returned task at once without touching the store. Otherwise
        /// the flush runs outside the lock, so frames keep being processed during it.
        /// </summary>
        public Task FlushPendingSavesAsync(CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                if (_snapshotError != null)
                {
                    return Task.FromException(new IOException("The grading checkpoint could not be prepared.", _snapshotError));
                }
            }
            return _persistence.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Saves the current state synchronously under the lock, then waits for the store to flush
        /// it.
        /// </summary>
        public Task CheckpointAsync(CancellationToken cancellationToken = default)
        {
            lock (_lock)
            {
                PersistSnapshot();
            }
            return FlushPendingSavesAsync(cancellationToken);
        }

        /// <summary>
        /// Read without taking the lock.
        /// </summary>
        public bool IsGradingActive => _isGradingActive;

        public bool HasDetectedTakeoff
        {
            get
            {
                lock (_lock)
                {
                    return _hasDetectedTakeoff;
                }
            }
        }

        public bool LastFlightWasAssisted => _lastFlightWasAssisted;

        public bool LastFlightUsedTimeAcceleration => _lastFlightUsedTimeAcceleration;

        public bool LastFlightHadPause => _lastFlightHadPause;

        /// <summary>
        /// Active seconds divided by 60; for example, 5,400 s gives 90.0 minutes.
        /// </summary>
        public double ActiveFlightMinutes
        {
            get
            {
                lock (_lock)
                {
                    return _activeFlightSeconds / 60.0;
                }
            }
        }

        /// <summary>
        /// Distance flown at real-time rates only, as summed by AccumulateTrack.
        /// </summary>
        public double ObservedTrackNm
        {
            get
            {
                lock (_lock)
                {
                    return _observedTrackNm;
                }
            }
        }

        /// <summary>
        /// Like ObservedTrackNm, but this total also includes segments flown under time
        /// acceleration.
        /// </summary>
        public double ObservedRouteTrackNm
        {
            get
            {
                lock (_lock)
                {
                    return _observedRouteTrackNm;
                }
            }
        }

        /// <summary>
        /// Clears the active flag and the flight id first so StartGrading's same-flight early
        /// return cannot fire. Whether the flight resumes or starts fresh is then decided by
        /// StartGrading's own claim.
        /// </summary>
        public void RestartGrading(PilotRank rank, string flightId = null)
        {
            lock (_lock)
            {
                if (flightId != null)
                {
                    // This claim passes true and discards its snapshot output; only the lease it
                    // returns is kept until StartGrading claims again.
                    _persistenceLease = _persistence.Claim(flightId, true, out _);
                }
                _isGradingActive = false;
                _flightId = null;
                _currentConfig = null;
                _lastFlightWasAssisted = false;
                _lastFlightUsedTimeAcceleration = false;
                _lastFlightHadPause = false;
                StartGrading(rank, flightId);
                // Writes at once. After a fresh start, this first write may instead restore a
                // stored checkpoint that is further along.
                PersistSnapshot();
            }
        }

        /// <summary>
        /// The rank is validated before the lock is taken, so an unknown rank throws
        /// ArgumentException even for a flight that could have resumed.
        /// </summary>
        public void StartGrading(PilotRank rank, string flightId = null)
        {
            if (!GradingConfigs.AllRanks.TryGetValue(rank, out var rankConfig))
            {
                throw new ArgumentException($"Unknown pilot rank: {rank}");
            }

            lock (_lock)
            {
                // Starting the flight that is already being graded is a no-op, which keeps
                // mid-flight state from being wiped.
                if (_isGradingActive && flightId != null && _flightId == flightId)
                {
                    return;
                }

                GradingSnapshot saved = null;
                // Without a flight id the lease stays default and nothing is loaded.
                // PersistSnapshot then returns early for the whole flight.
                _persistenceLease = flightId == null
                    ? default
                    : _persistence.Claim(flightId, false, out saved);

                // A claimed snapshot is resumed only when its own FlightId matches the requested
                // one.
                if (saved != null && saved.FlightId == flightId)
                {
                    // The restored metrics all read Pending until the next frame regrades them
                    // from the restored accumulators.
                    RestoreFromSnapshot(saved);
                    _flightId = flightId;
                    _isGradingActive = true;
                    _ticksSincePersist = 0;
                    _selfHealPending = false;
                    Console.WriteLine("🎯 Flight grading RESUMED for flight " + flightId);
                    return;
                }

                // The fresh-start path: a new config copy and cleared tracking, with every metric
                // set to Pending and 0.
                _currentConfig = DeepCopyConfig(rankConfig);
                _isGradingActive = true;
                _flightId = flightId;
                _ticksSincePersist = 0;
                // The first persist then checks whether the store already holds a checkpoint for
                // this flight that is further along.
                _selfHealPending = true;
                ResetTracking();
                foreach (var phaseConfig in _currentConfig.Phases)
                {
                    foreach (var metric in phaseConfig.Metrics)
                    {
                        metric.Status = "Pending";
                        metric.ActualValue = 0;
                    }
                }
            }

            Console.WriteLine($"🎯 Flight grading started for rank: {rank}");
        }

        /// <summary>
        /// Only durable progress is copied. Cruise-level counters, the no-plan timer, descent
        /// candidates, streak timestamps, attitude pairing and the ground streak are left out, so
        /// they restart after a resume.
        /// </summary>
        private GradingSnapshot BuildSnapshot()
        {
            var snapshot = new GradingSnapshot
            {
                FlightId = _flightId ?? "",
                Rank = _currentConfig?.Rank ?? PilotRank.JuniorFirstOfficer,
                CurrentPhase = _currentPhase,
                HasDetectedTakeoff = _hasDetectedTakeoff,
                GradeStartedAirborne = _gradeStartedAirborne,
                HasReachedCruise = _hasReachedCruise,
                HasReachedDescent = _hasReachedDescent,
                HasDetectedLanding = _hasDetectedLanding,
                HavePrevSample = _havePrevSample,
                PrevOnGround = _prevOnGround,
                LastAirborneVerticalSpeed = _lastAirborneVerticalSpeed,
                TouchdownCaptured = _touchdownCaptured,
                TouchdownVerticalSpeed = _touchdownVerticalSpeed,
                TakeoffRollStarted = _takeoffRollStarted,
                RolloutSettled = _rolloutSettled,
                MaxPitchAll = _maxPitchAll,
                MaxBankAll = _maxBankAll,
                MaxGAll = _maxGAll,
                AnyOverspeed = _anyOverspeed,
                AnyStall = _anyStall,
                AnyPause = _anyPause,
                PausedFlightSeconds = _pausedFlightSeconds,
                AnySlew = _anySlew,
                AnyTimeAccel = _anyTimeAccel,
                AnyTeleport = _anyTeleport,
                DescMaxPitchInitial = _descMaxPitchInitial,
                DescMaxPitchFinal = _descMaxPitchFinal,
                DescMaxIasFinal = _descMaxIasFinal,
                Below10kOverspeedMaxSeconds = _below10kOverspeedMaxSeconds,
                Below10kSpeedSeen = _below10kSpeedSeen,
                DescentBelow10kSeen = _descentBelow10kSeen,
                FinalApproachSeen = _finalApproachSeen,
                AscentBelow10kSeen = _ascentBelow10kSeen,
                AscentLandingLightOnLow = _ascentLandingLightOnLow,
                LandingLightHighViolation = _landingLightHighViolation,
                LandingLightHighOnStreakSeconds = _landingLightHighOnStreakSeconds,
                LandingLightLowViolation = _landingLightLowViolation,
                LandingLightLowOffStreakSeconds = _landingLightLowOffStreakSeconds,
                ActiveFlightSeconds = _activeFlightSeconds,
                ObservedTrackNm = _observedTrackNm,
                ObservedRouteTrackNm = _observedRouteTrackNm
            };
            // Each accumulator is cloned, so later ticks cannot change a snapshot that is waiting
            // to be saved.
            foreach (var entry in _accum)
            {
                snapshot.Accum[entry.Key.ToString()] = entry.Value.Clone();
            }
            return snapshot;
        }

        /// <summary>
        /// Rebuilds the config from the rank table with all metrics Pending, because metric results
        /// are not stored and are recomputed from the restored evidence.
        /// </summary>
        private void RestoreFromSnapshot(GradingSnapshot s)
        {
            var rankConfig = GradingConfigs.AllRanks.TryGetValue(s.Rank, out var found)
                ? found
                : GradingConfigs.AllRanks[PilotRank.JuniorFirstOfficer];
            _currentConfig = DeepCopyConfig(rankConfig);
            foreach (var phaseConfig in _currentConfig.Phases)
            {
                foreach (var metric in phaseConfig.Metrics)
                {
                    metric.Status = "Pending";
                    metric.ActualValue = 0;
                }
            }

            _currentPhase = s.CurrentPhase;
            _hasDetectedTakeoff = s.HasDetectedTakeoff;
            _gradeStartedAirborne = s.GradeStartedAirborne;
            // Marked resolved so the first resumed frame does not decide the airborne origin
            // again.
            _gradeOriginResolved = true;
            _hasReachedCruise = s.HasReachedCruise;
            _hasReachedDescent = s.HasReachedDescent;
            _hasDetectedLanding = s.HasDetectedLanding;
            _havePrevSample = s.HavePrevSample;
            _prevOnGround = s.PrevOnGround;
            _lastAirborneVerticalSpeed = s.LastAirborneVerticalSpeed;
            _touchdownCaptured = s.TouchdownCaptured;
            _touchdownVerticalSpeed = s.TouchdownVerticalSpeed;
            _takeoffRollStarted = s.TakeoffRollStarted;
            _rolloutSettled = s.RolloutSettled;
            _maxPitchAll = s.MaxPitchAll;
            _maxBankAll = s.MaxBankAll;
            _maxGAll = s.MaxGAll;
            _anyOverspeed = s.AnyOverspeed;
            _anyStall = s.AnyStall;
            _pausedFlightSeconds = Math.Max(0, s.PausedFlightSeconds);
            // Derived from the clamped paused total instead of the stored flag.
            _anyPause = _pausedFlightSeconds > Economy.PauseGraceSeconds;
            _anySlew = s.AnySlew;
            _anyTimeAccel = s.AnyTimeAccel;
            _anyTeleport = s.AnyTeleport;
            // Before takeoff none of the integrity flags count, so stored pause, slew,
            // acceleration and teleport evidence is cleared.
            if (!_hasDetectedTakeoff)
            {
                _pausedFlightSeconds = 0;
                _anyPause = false;
                _anySlew = false;
                _anyTimeAccel = false;
                _anyTeleport = false;
            }
            _descMaxPitchInitial = s.DescMaxPitchInitial;
            _descMaxPitchFinal = s.DescMaxPitchFinal;
            _descMaxIasFinal = s.DescMaxIasFinal;
            // Streak timestamps are nulled, so the wall-clock gap across the restart is never
            // added to any streak.
            _below10kOverspeedStreakSeconds = 0;
            _below10kOverspeedMaxSeconds = Math.Max(0, s.Below10kOverspeedMaxSeconds);
            _below10kOverspeedPrevTimestamp = null;
            _below10kSpeedSeen = s.Below10kSpeedSeen;
            _descentBelow10kSeen = s.DescentBelow10kSeen;
            _finalApproachSeen = s.FinalApproachSeen;
            _ascentBelow10kSeen = s.AscentBelow10kSeen;
            _ascentLandingLightOnLow = s.AscentLandingLightOnLow;
            _landingLightHighViolation = s.LandingLightHighViolation;
            // The high-altitude streak length is kept but its timestamp is nulled; the next
            // qualifying tick adds nothing and only re-anchors the streak.
            _landingLightHighOnStreakSeconds = Math.Max(0, s.LandingLightHighOnStreakSeconds);
            _landingLightHighOnPrevTimestamp = null;
            _landingLightLowViolation = s.LandingLightLowViolation;
            _landingLightLowOffStreakSeconds = s.LandingLightLowOffStreakSeconds;
            _landingLightLowOffPrevTimestamp = null;
            _activeFlightSeconds = s.ActiveFlightSeconds;
            _observedTrackNm = s.ObservedTrackNm;
            _observedRouteTrackNm = s.ObservedRouteTrackNm;
            // Continuity for track, active time, pause, attitude pairing and warning streaks
            // restarts, so the restart gap is not counted as flight.
            _haveTrackPrev = false;
            _prevTrackTime = null;
            _prevTimestamp = null;
            _prevPauseState = false;
            _prevPauseWasAirborne = false;
            _prevPitchAbs = _prevBankAbs = _prevG = _prevIas = null;
            _stallStreak = _overspeedStreak = 0;
            ResetDescentCandidate();
            ResetFalseDescentRecovery();

            // The accumulators are replaced completely by clones of the stored entries.
            _accum.Clear();
            foreach (var entry in s.Accum)
            {
                if (Enum.TryParse<FlightPhase>(entry.Key, out var phase) && entry.Value != null)
                {
                    _accum[phase] = entry.Value.Clone();
                }
            }
        }

        /// <summary>
        /// The tuple compares in order: accumulator count first, then milestone, then active
        /// seconds. For example, stored (4, 3, 1200) beats a fresh (1, 1, 0) on its first element.
        /// </summary>
        private static (int, int, double) SnapshotProgress(GradingSnapshot s)
        {
            // Milestones go from 1 (nothing detected) to 5 (landing detected), with the furthest
            // flag deciding.
            int milestone = s.HasDetectedLanding ? 5
                : s.HasReachedDescent ? 4
                : s.HasReachedCruise ? 3
                : s.HasDetectedTakeoff ? 2
                : 1;
            return (s.Accum?.Count ?? 0, milestone, s.ActiveFlightSeconds);
        }

        /// <summary>
        /// A no-op without a flight id. Every exception is caught into _snapshotError, which
        /// GradingPersistenceError and FlushPendingSavesAsync then report.
        /// </summary>
        private void PersistSnapshot()
        {
            if (_flightId == null)
            {
                return;
            }

            try
            {
                var snapshot = BuildSnapshot();
                // The store is read only on the first persist after a fresh start.
                var stored = _selfHealPending ? _persistence.Read(_persistenceLease) : null;
                if (_selfHealPending && stored != null && stored.FlightId == _flightId
                    && SnapshotProgress(stored).CompareTo(SnapshotProgress(snapshot)) > 0)
                {
                    // A stored checkpoint further along than this fresh start exists: continue from it.
                    _selfHealPending = false;
                    // The fresh state is not saved in this branch. The stored state replaces it
                    // and is regraded at once, with the current phase treated as in progress.
                    RestoreFromSnapshot(stored);
                    GradeAllMetrics(_currentPhase);
                    CalculateAllPhaseScores();
                    _currentConfig?.CalculateTotalScore();
                    return;
                }

                // The self-heal check happens at most once; every later persist saves directly.
                _selfHealPending = false;
                _persistence.Save(_persistenceLease, snapshot);
                _snapshotError = null;
            }
            catch (Exception ex)
            {
                _snapshotError = ex;
            }
        }

        /// <summary>
        /// Leaves the metrics, flight id, lease, config and last-flight flags untouched, so callers
        /// reset the metrics themselves where needed.
        /// </summary>
        private void ResetTracking()
        {
            _currentPhase = FlightPhase.TaxiOut;
            _hasDetectedTakeoff = false;
            _gradeStartedAirborne = false;
            // Clearing this lets the next frame decide again whether grading started in the air.
            _gradeOriginResolved = false;
            _hasReachedCruise = false;
            _hasReachedDescent = false;
            _hasDetectedLanding = false;
            ResetDescentCandidate();
            ResetFalseDescentRecovery();
            _cruiseLevelTicks = 0;
            _noPlanLevelStartTimestamp = null;
            _noPlanLevelBaseAltitude = 0;
            _havePrevSample = false;
            _prevOnGround = false;
            _onGroundStreak = 0;
            _prevPitchAbs = _prevBankAbs = _prevG = _prevIas = null;
            _stallStreak = _overspeedStreak = 0;
            _lastAirborneVerticalSpeed = 0;
            _touchdownCaptured = false;
            _touchdownVerticalSpeed = 0;
            _takeoffRollStarted = false;
            _rolloutSettled = false;
            _maxPitchAll = _maxBankAll = _maxGAll = 0;
            _anyOverspeed = _anyStall = _anyPause = _anySlew = _anyTimeAccel = _anyTeleport = false;
            _pausedFlightSeconds = 0;
            _prevPauseState = false;
            _prevPauseWasAirborne = false;
            _descMaxPitchInitial = _descMaxPitchFinal = _descMaxIasFinal = 0;
            _below10kOverspeedStreakSeconds = _below10kOverspeedMaxSeconds = 0;
            _below10kOverspeedPrevTimestamp = null;
            _below10kSpeedSeen = false;
            _descentBelow10kSeen = false;
            _finalApproachSeen = false;
            _ascentBelow10kSeen = false;
            _ascentLandingLightOnLow = false;
            _landingLightHighViolation = false;
            _landingLightHighOnStreakSeconds = 0;
            _landingLightHighOnPrevTimestamp = null;
            _landingLightLowViolation = false;
            _landingLightLowOffStreakSeconds = 0;
            _landingLightLowOffPrevTimestamp = null;
            _activeFlightSeconds = 0;
            _prevTimestamp = null;
            _observedTrackNm = 0;
            _observedRouteTrackNm = 0;
            _haveTrackPrev = false;
            _prevTrackTime = null;
            _accum.Clear();
        }

        /// <summary>
        /// Reuses the current lease when the ids match, otherwise claims one for the given id. It
        /// then deletes that checkpoint without stopping any grading in progress.
        /// </summary>
        public void ConfirmGradingSettlement(string flightId)
        {
            lock (_lock)
            {
                var lease = _persistenceLease.FlightId == flightId
                    ? _persistenceLease
                    : _persistence.Claim(flightId, false, out _);
                _persistence.Remove(lease);
                _snapshotError = null;
            }
        }

        /// <summary>
        /// Persists first so the store holds the final tick's evidence, then grades with no phase
        /// in progress.
        /// </summary>
        public void StopGrading()
        {
            lock (_lock)
            {
                if (!_isGradingActive || _currentConfig == null)
                {
                    return;
                }

                PersistSnapshot();
                // With no in-progress phase, end-of-phase checks can now fail, and metrics with no
                // result read N/A instead of Pending.
                GradeAllMetrics(null);
                CalculateAllPhaseScores();
                _currentConfig.CalculateTotalScore();
                // A teleport counts as assistance in the same way as slewing.
                _lastFlightWasAssisted = _anySlew || _anyTeleport;
                _lastFlightUsedTimeAcceleration = _anyTimeAccel;
                _lastFlightHadPause = _anyPause;
                _isGradingActive = false;
                _flightId = null;
                Console.WriteLine($"✅ Flight grading completed with {_currentConfig.TotalScore:F1}% score");
                FlightGradingCompleted?.Invoke(this, new FlightGradingCompletedEventArgs(_currentConfig, _currentConfig.TotalScore, 0, 0));
            }
        }

        /// <summary>
        /// Removes the checkpoint for the given id, falling back to the current one, then clears
        /// the config and all tracking.
        /// </summary>
        public void AbandonGrading(string flightId = null)
        {
            lock (_lock)
            {
                string id = flightId ?? _flightId;
                if (id != null)
                {
                    var lease = _persistenceLease.FlightId == id
                        ? _persistenceLease
                        : _persistence.Claim(id, false, out _);
                    _persistence.Remove(lease);
                    _snapshotError = null;
                }
                _isGradingActive = false;
                _currentConfig = null;
                _flightId = null;
                _lastFlightWasAssisted = false;
                _lastFlightUsedTimeAcceleration = false;
                _lastFlightHadPause = false;
                ResetTracking();
            }
        }

        /// <summary>
        /// Returns the live object, which later ticks keep changing.
        /// </summary>
        public RankConfig GetCurrentGrading()
        {
            lock (_lock)
            {
                return _currentConfig;
            }
        }

        /// <summary>
        /// A null frame, an inactive grading or a placeholder position returns before any state
        /// changes, so the next accepted frame's gaps span the skipped ones.
        /// </summary>
        public void ProcessFlightData(FlightData flightData)
        {
            if (flightData == null)
            {
                return;
            }

            lock (_lock)
            {
                if (!_isGradingActive || _currentConfig == null)
                {
                    return;
                }
                if (CareerAuthorityService.IsSimulatorPlaceholderPosition(flightData.Latitude, flightData.Longitude))
                {
                    return;
                }

                // Climbing back above 1,000 ft AGL after touchdown: the landing is discarded.
                if (_touchdownCaptured && !flightData.OnGround && flightData.AltitudeAgl > 1000 && !flightData.PauseState && !flightData.SlewActive)
                {
                    _touchdownCaptured = false;
                    _hasDetectedLanding = false;
                    _touchdownVerticalSpeed = 0;
                    _rolloutSettled = false;
                    // Dropping the LandingTaxi accumulator means the next landing's rollout and
                    // config are gathered from scratch.
                    _accum.Remove(FlightPhase.LandingTaxi);
                }

                // Stopped on the ground with engines off before a minute was flown: start over.
                if (_hasDetectedTakeoff && flightData.OnGround && !flightData.PauseState && !flightData.SlewActive
                    && flightData.EnginesRunning == 0 && flightData.GroundSpeed <= 1 && _activeFlightSeconds < MinFlownSecondsForTouchdown)
                {
                    // Clears the takeoff flag, so the next airborne tick detects takeoff again. It
                    // also reopens the decision on whether grading started in the air.
                    ResetTracking();
                    foreach (var phaseConfig in _currentConfig.Phases)
                    {
                        foreach (var metric in phaseConfig.Metrics)
                        {
                            metric.Status = "Pending";
                            metric.ActualValue = 0;
                        }
                    }
                }

                // Kept so a phase change triggers an immediate save.
                var previousPhase = _currentPhase;
                // Runs before ClassifyPhase because it relies on the takeoff flag as it stood
                // before this tick.
                bool confirmedOnGround = UpdateGroundEvidence(flightData);
                if (!_gradeOriginResolved)
                {
                    // Example: a grade whose first frame is airborne at 5,000 ft AGL starts in the
                    // air, so phases skipped and then left behind later fail through
                    // UnflownStatus.
                    _gradeStartedAirborne = !confirmedOnGround && flightData.AltitudeAgl > 300.0;
                    _gradeOriginResolved = true;
                }

                // The order matters here. AccumulateWholeFlight sets the paired values that
                // AccumulatePhase reads, and CaptureTouchdown must see the phase flags before
                // ClassifyPhase updates them.
                AccumulateWholeFlight(flightData);
                CaptureTouchdown(flightData, confirmedOnGround);
                _currentPhase = ClassifyPhase(flightData, confirmedOnGround);
                AccumulatePhase(_currentPhase, flightData);
                // Runs after ClassifyPhase, so the gap leading into the first airborne tick
                // already counts as active time.
                AccumulateActiveTime(flightData);
                AccumulateTrack(flightData);
                // The current phase is passed as in progress, so its end-of-phase config checks
                // show Pending instead of Failed.
                GradeAllMetrics(_currentPhase);
                CalculateAllPhaseScores();
                _currentConfig.CalculateTotalScore();

                if (_flightId != null)
                {
                    // On a phase change the increment is short-circuited and the counter is
                    // zeroed. Otherwise every 16th tick saves.
                    if (_currentPhase != previousPhase || ++_ticksSincePersist >= PersistEveryTicks)
                    {
                        _ticksSincePersist = 0;
                        PersistSnapshot();
                    }
                }
            }

            // The phase and config are read after the lock is released and passed to handlers.
            PerformanceUpdated?.Invoke(this, new FlightPerformanceEventArgs(_currentConfig, _currentPhase));
        }

        /// <summary>
        /// Negative gaps count as zero. Active time adds at most 2 s per tick, while paused time
        /// adds the full gap after a tick that was paused in the air. Example: frames 10 s apart
        /// while flying add 2 s; a 30 s airborne pause adds 30 s.
        /// </summary>
        private void AccumulateActiveTime(FlightData d)
        {
            if (_prevTimestamp.HasValue)
            {
                double gap = (d.Timestamp - _prevTimestamp.Value).TotalSeconds;
                if (gap < 0)
                {
                    gap = 0;
                }
                double cappedGap = Math.Min(gap, MaxTickGapSeconds);
                bool inFlight = _hasDetectedTakeoff && !_touchdownCaptured;
                if (_prevPauseState && _prevPauseWasAirborne)
                {
                    _pausedFlightSeconds += gap;
                }
                if (inFlight && !d.PauseState && !d.SlewActive)
                {
                    _activeFlightSeconds += cappedGap;
                }
            }
            // Paused seconds only grow during a flight, so once this turns true it stays true
            // until a reset.
            _anyPause = _pausedFlightSeconds > Economy.PauseGraceSeconds;
            _prevTimestamp = d.Timestamp;
            _prevPauseState = d.PauseState;
            // Only a pause after takeoff, before touchdown and off the ground makes the following
            // gap count as paused.
            _prevPauseWasAirborne = _hasDetectedTakeoff && !_touchdownCaptured && !d.OnGround;
        }

        /// <summary>
        /// Segments count only after takeoff, while airborne and not slewing. Jumps of 30 nm or
        /// more never add distance and are tested for teleport speed instead. Example: 40 nm in 60
        /// s is 2,400 kts and not a teleport; 40 nm in 30 s is 4,800 kts and is one.
        /// </summary>
        private void AccumulateTrack(FlightData d)
        {
            if (_haveTrackPrev && _hasDetectedTakeoff && !d.OnGround && !d.SlewActive)
            {
                double distanceNm = GreatCircleNmLocal(_prevTrackLat, _prevTrackLon, d.Latitude, d.Longitude);
                if (distanceNm > 0 && distanceNm < 30)
                {
                    _observedRouteTrackNm += distanceNm;
                    if (d.SimulationRate <= 1.05)
                    {
                        _observedTrackNm += distanceNm;
                    }
                }
                else if (distanceNm >= 30)
                {
                    // A jump faster than 2,500 kts is a reposition, not flying.
                    double hours = _prevTrackTime.HasValue ? (d.Timestamp - _prevTrackTime.Value).TotalHours : 0;
                    // A missing or non-positive time difference makes hours zero, which also flags
                    // a teleport.
                    if (hours <= 0 || distanceNm / hours > 2500)
                    {
                        _anyTeleport = true;
                    }
                }
            }
            _prevTrackLat = d.Latitude;
            _prevTrackLon = d.Longitude;
            _prevTrackTime = d.Timestamp;
            _haveTrackPrev = true;
        }

        /// <summary>
        /// Haversine distance between two degree coordinates. Atan2 of the two square roots gives
        /// half the central angle, which the constant scales into the distance callers add as
        /// nautical miles.
        /// </summary>
        private static double GreatCircleNmLocal(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 6880.13 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
        }

        /// <summary>
        /// Paused, slewing or time-accelerated frames are excluded from attitude, speed and warning
        /// evidence. Rates up to 1.05 count as real time.
        /// </summary>
        private static bool IsCleanFrame(FlightData d)
        {
            return !d.PauseState && !d.SlewActive && d.SimulationRate <= 1.05;
        }

        /// <summary>
        /// Slew and time acceleration are flagged on any airborne frame, including ones before
        /// takeoff. Restoring before takeoff clears those flags.
        /// </summary>
        private void AccumulateWholeFlight(FlightData d)
        {
            if (!d.OnGround)
            {
                if (d.SlewActive)
                {
                    _anySlew = true;
                }
                if (d.SimulationRate > 1.05)
                {
                    _anyTimeAccel = true;
                }
            }

            // Runs before the clean-frame check because it applies its own filters and does not
            // exclude time-accelerated frames.
            UpdateBelow10kSpeed(d);

            if (!IsCleanFrame(d))
            {
                // Clearing the pairing stops a sample from before an unclean stretch from masking
                // a spike after it.
                _prevPitchAbs = _prevBankAbs = _prevG = _prevIas = null;
                _stallStreak = 0;
                _overspeedStreak = 0;
                return;
            }

            double pitchAbs = Math.Abs(d.PitchAngle);
            double bankAbs = Math.Abs(d.BankAngle);
            // Example: the previous pitch is 3° and this tick spikes to 25°, so the paired value
            // is 3°. A following 4° tick gives min(4, 25) = 4°, so a one-tick spike never reaches
            // the maxima, while one lasting two clean ticks does.
            _pairedPitch = Math.Min(pitchAbs, _prevPitchAbs ?? pitchAbs);
            _pairedBank = Math.Min(bankAbs, _prevBankAbs ?? bankAbs);
            _pairedG = Math.Min(d.GForce, _prevG ?? d.GForce);
            _pairedIas = Math.Min(d.AirspeedIndicated, _prevIas ?? d.AirspeedIndicated);
            _prevPitchAbs = pitchAbs;
            _prevBankAbs = bankAbs;
            _prevG = d.GForce;
            _prevIas = d.AirspeedIndicated;

            _maxPitchAll = Math.Max(_maxPitchAll, _pairedPitch);
            _maxBankAll = Math.Max(_maxBankAll, _pairedBank);
            _maxGAll = Math.Max(_maxGAll, _pairedG);

            // Two consecutive clean ticks with the warning are needed.
            _overspeedStreak = d.OverspeedWarning ? _overspeedStreak + 1 : 0;
            if (_overspeedStreak >= 2)
            {
                _anyOverspeed = true;
            }
            // Stall warnings count only above 50 ft AGL and 40 kts IAS, which ignores warnings
            // near the ground or when nearly stopped.
            _stallStreak = d.StallWarning && d.AltitudeAgl > 50 && d.AirspeedIndicated > 40 ? _stallStreak + 1 : 0;
            if (_stallStreak >= 2)
            {
                _anyStall = true;
            }
        }

        /// <summary>
        /// Before takeoff, one raw on-ground tick is confirmation. After takeoff, contact must hold
        /// two ticks below 300 ft AGL, so a one-tick bounce is not treated as a landing.
        /// </summary>
        private bool UpdateGroundEvidence(FlightData d)
        {
            bool onGround = d.OnGround && !d.PauseState && !d.SlewActive && (!_hasDetectedTakeoff || d.AltitudeAgl < MaxTouchdownAgl);
            _onGroundStreak = onGround ? Math.Min(_onGroundStreak + 1, 100) : 0;
            // After takeoff the ground contact must hold for a few ticks to count.
            return onGround && (!_hasDetectedTakeoff || _onGroundStreak >= MinOnGroundStreakTicks);
        }

        /// <summary>
        /// The last raw-airborne vertical speed is stored as an absolute value at touchdown.
        /// Example: a last airborne reading of −180 fpm records 180.
        /// </summary>
        private void CaptureTouchdown(FlightData d, bool confirmedOnGround)
        {
            if (!d.OnGround)
            {
                _lastAirborneVerticalSpeed = d.VerticalSpeed;
            }
            // A touchdown requires an edge from unconfirmed to confirmed ground, a detected
            // takeoff, no earlier touchdown and at least 60 active seconds.
            if (_havePrevSample && !_prevOnGround && confirmedOnGround && _hasDetectedTakeoff && !_touchdownCaptured
                && _activeFlightSeconds >= MinFlownSecondsForTouchdown)
            {
                _touchdownVerticalSpeed = Math.Abs(_lastAirborneVerticalSpeed);
                _touchdownCaptured = true;
                _hasDetectedLanding = true;
            }
            // The confirmed state is stored, not the raw one, so the edge fires only once the
            // ground streak is satisfied.
            _prevOnGround = confirmedOnGround;
            _havePrevSample = true;
        }

        /// <summary>
        /// Confirmed ground picks TaxiOut or LandingTaxi. Unconfirmed ground, pause and slew hold
        /// the current phase and reset both timing runs. Any other frame is airborne, marks takeoff
        /// with no speed or altitude condition, and falls through the climb, descent and cruise
        /// rules.
        /// </summary>
        private FlightPhase ClassifyPhase(FlightData d, bool confirmedOnGround)
        {
            if (confirmedOnGround)
            {
                ResetDescentCandidate();
                ResetFalseDescentRecovery();
                return _hasDetectedTakeoff ? FlightPhase.LandingTaxi : FlightPhase.TaxiOut;
            }
            if (d.OnGround)
            {
                ResetDescentCandidate();
                ResetFalseDescentRecovery();
                return _currentPhase;
            }
            if (d.PauseState || d.SlewActive)
            {
                ResetDescentCandidate();
                ResetFalseDescentRecovery();
                return _currentPhase;
            }

            _hasDetectedTakeoff = true;
            double verticalSpeed = d.VerticalSpeed;

            // Once Descent is reached it holds, unless TryRecoverFalsePrecruiseDescent undoes it
            // and returns Ascent.
            if (_hasReachedDescent)
            {
                return TryRecoverFalsePrecruiseDescent(d) ? FlightPhase.Ascent : FlightPhase.Descent;
            }
            ResetFalseDescentRecovery();

            if (verticalSpeed < DescendThresholdFpm)
            {
                if (TryConfirmDescent(d))
                {
                    return FlightPhase.Descent;
                }
                // A sinking tick that does not yet confirm a descent stays Cruise only while
                // already in Cruise; otherwise it reads as Ascent.
                return _hasReachedCruise && _currentPhase == FlightPhase.Cruise ? FlightPhase.Cruise : FlightPhase.Ascent;
            }
            ResetDescentCandidate();

            // After cruise has been reached, a climb above 500 fpm returns Ascent. Levelling off
            // after that climb needs 40 level ticks before Cruise returns.
            if (_hasReachedCruise)
            {
                if (verticalSpeed > ClimbThresholdFpm)
                {
                    _cruiseLevelTicks = 0;
                    return FlightPhase.Ascent;
                }
                if (_currentPhase == FlightPhase.Ascent && ++_cruiseLevelTicks < CruiseLevelTicksReq)
                {
                    return FlightPhase.Ascent;
                }
                _cruiseLevelTicks = 0;
                return FlightPhase.Cruise;
            }

            if (verticalSpeed > ClimbThresholdFpm)
            {
                _cruiseLevelTicks = 0;
                _noPlanLevelStartTimestamp = null;
                return FlightPhase.Ascent;
            }

            // With a planned cruise altitude, the no-plan timer is ignored and the tick count plus
            // the altitude floor decide.
            if (d.CruiseAltitudePlannedFt > 0)
            {
                _noPlanLevelStartTimestamp = null;
                if (++_cruiseLevelTicks >= CruiseLevelTicksReq && d.Altitude >= d.CruiseAltitudePlannedFt - CruisePlannedLeewayFt)
                {
                    _hasReachedCruise = true;
                    return FlightPhase.Cruise;
                }
                return FlightPhase.Ascent;
            }

            // Without a planned cruise altitude, cruise is holding level within a band for five minutes.
            if (!_noPlanLevelStartTimestamp.HasValue || Math.Abs(d.Altitude - _noPlanLevelBaseAltitude) > NoPlanLevelBandFt)
            {
                // Leaving the ±300 ft band, or having no window yet, restarts the hold at the
                // current altitude and time.
                _noPlanLevelStartTimestamp = d.Timestamp;
                _noPlanLevelBaseAltitude = d.Altitude;
                return FlightPhase.Ascent;
            }
            if ((d.Timestamp - _noPlanLevelStartTimestamp.Value).TotalSeconds >= NoPlanCruiseHoldSeconds)
            {
                _hasReachedCruise = true;
                return FlightPhase.Cruise;
            }
            return FlightPhase.Ascent;
        }

        /// <summary>
        /// Sinking ticks less than 2 s apart extend the run. A larger or non-positive gap restarts
        /// it at the current tick's altitude. Example after cruise: a run begins at 35,000 ft and
        /// 10 s later sits at 34,850; the 150 ft loss meets 100 ft, so Descent is confirmed.
        /// </summary>
        private bool TryConfirmDescent(FlightData d)
        {
            if (_descentCandidatePrevTimestamp.HasValue)
            {
                double dt = (d.Timestamp - _descentCandidatePrevTimestamp.Value).TotalSeconds;
                if (dt <= 0 || dt > MaxTickGapSeconds)
                {
                    ResetDescentCandidate();
                }
                else
                {
                    _descentCandidateSeconds += dt;
                }
            }
            // A fresh or restarted run takes this tick's true altitude as the reference for the
            // loss.
            if (!_descentCandidatePrevTimestamp.HasValue)
            {
                _descentCandidateStartAltitude = d.Altitude;
            }
            _descentCandidatePrevTimestamp = d.Timestamp;

            double requiredSeconds = _hasReachedCruise ? DescentConfirmSeconds : EarlyDescentConfirmSeconds;
            double requiredLossFt = _hasReachedCruise ? DescentConfirmAltitudeLossFt : EarlyDescentConfirmAltitudeLossFt;
            double lossFt = _descentCandidateStartAltitude - d.Altitude;
            // Both the time and the altitude loss must meet the limit; a long shallow sink shorter
            // than 100 ft (or 300 ft before cruise) never confirms.
            if (_descentCandidateSeconds < requiredSeconds || lossFt < requiredLossFt)
            {
                return false;
            }

            _hasReachedDescent = true;
            ResetDescentCandidate();
            return true;
        }

        /// <summary>
        /// Applies only when cruise was never reached, the aircraft is above 3,000 ft AGL and
        /// climbing faster than 500 fpm. Ten seconds of such ticks, each gap 2 s or less, undo the
        /// Descent.
        /// </summary>
        private bool TryRecoverFalsePrecruiseDescent(FlightData d)
        {
            if (_hasReachedCruise || d.AltitudeAgl <= FalseDescentRecoveryMinAglFt || d.VerticalSpeed <= ClimbThresholdFpm)
            {
                ResetFalseDescentRecovery();
                return false;
            }

            if (_falseDescentRecoveryPrevTimestamp.HasValue)
            {
                double dt = (d.Timestamp - _falseDescentRecoveryPrevTimestamp.Value).TotalSeconds;
                if (dt <= 0 || dt > MaxTickGapSeconds)
                {
                    ResetFalseDescentRecovery();
                }
                else
                {
                    _falseDescentRecoveryClimbSeconds += dt;
                }
            }
            _falseDescentRecoveryPrevTimestamp = d.Timestamp;

            if (_falseDescentRecoveryClimbSeconds < FalseDescentRecoveryClimbSeconds)
            {
                return false;
            }

            // Undoing the descent also restarts cruise detection and drops every piece of descent
            // evidence gathered, so the later real descent is graded from scratch.
            _hasReachedDescent = false;
            _cruiseLevelTicks = 0;
            _noPlanLevelStartTimestamp = null;
            ResetFalseDescentRecovery();
            ClearFalseDescentAccumulation();
            return true;
        }

        private void ResetDescentCandidate()
        {
            _descentCandidateSeconds = 0;
            _descentCandidateStartAltitude = 0;
            _descentCandidatePrevTimestamp = null;
        }

        private void ResetFalseDescentRecovery()
        {
            _falseDescentRecoveryClimbSeconds = 0;
            _falseDescentRecoveryPrevTimestamp = null;
        }

        /// <summary>
        /// The below-10k speed evidence is cleared too, even though it is gathered in any airborne
        /// phase.
        /// </summary>
        private void ClearFalseDescentAccumulation()
        {
            _accum.Remove(FlightPhase.Descent);
            _descMaxPitchInitial = _descMaxPitchFinal = _descMaxIasFinal = 0;
            _below10kOverspeedStreakSeconds = _below10kOverspeedMaxSeconds = 0;
            _below10kOverspeedPrevTimestamp = null;
            _below10kSpeedSeen = false;
            _descentBelow10kSeen = false;
            _finalApproachSeen = false;
            _landingLightLowViolation = false;
            _landingLightLowOffStreakSeconds = 0;
            _landingLightLowOffPrevTimestamp = null;
        }

        private void ResetLandingLightHighWindow()
        {
            _landingLightHighOnStreakSeconds = 0;
            _landingLightHighOnPrevTimestamp = null;
        }

        /// <summary>
        /// Seen is set even on unclean frames. Any tick outside Ascent restarts the high-altitude
        /// landing-light streak, so a streak cannot span phases.
        /// </summary>
        private void AccumulatePhase(FlightPhase phase, FlightData d)
        {
            var accum = GetAccum(phase);
            accum.Seen = true;
            if (phase != FlightPhase.Ascent)
            {
                ResetLandingLightHighWindow();
            }

            // The phase maxima use the paired values from this tick's AccumulateWholeFlight.
            bool clean = IsCleanFrame(d);
            if (clean)
            {
                accum.MaxPitch = Math.Max(accum.MaxPitch, _pairedPitch);
                accum.MaxBank = Math.Max(accum.MaxBank, _pairedBank);
                accum.MaxG = Math.Max(accum.MaxG, _pairedG);
                accum.MaxIas = Math.Max(accum.MaxIas, _pairedIas);
            }

            switch (phase)
            {
                case FlightPhase.TaxiOut:
                    if (clean)
                    {
                        // Speeds above 35 kts wait in the fast window. Only a return to taxi speed
                        // moves that window into MaxGroundSpeed.
                        if (d.GroundSpeed > TaxiFastKts)
                        {
                            accum.FastTaxiTicks++;
                            accum.FastTaxiWindowMax = Math.Max(accum.FastTaxiWindowMax, d.GroundSpeed);
                        }
                        else
                        {
                            // Back at taxi speed: the fast run was taxiing after all.
                            accum.MaxGroundSpeed = Math.Max(accum.MaxGroundSpeed, accum.FastTaxiWindowMax);
                            accum.FastTaxiTicks = 0;
                            accum.FastTaxiWindowMax = 0;
                            accum.MaxGroundSpeed = Math.Max(accum.MaxGroundSpeed, d.GroundSpeed);
                        }
                    }
                    // Not gated on clean frames. The TaxiOut config is the last frame at taxi
                    // speed, so the takeoff roll never overwrites it.
                    if (d.GroundSpeed <= TaxiFastKts)
                    {
                        UpdateConfigSnapshot(accum, d);
                        // The taxi light counts only while moving at 1 kt or more with the light
                        // available.
                        if (d.GroundSpeed >= TaxiMovingMinKts && d.LightTaxiAvailable && d.LightTaxiOn)
                        {
                            accum.TaxiLightUsedWhileTaxiing = true;
                        }
                    }
                    break;

                case FlightPhase.Ascent:
                {
                    // The Ascent config is refreshed on every Ascent tick, so the final climb
                    // frame decides the strobe and gear checks.
                    UpdateConfigSnapshot(accum, d);
                    double altitude = ProcedureAltitude(d);
                    // A single frame below 10,000 ft with the light on sets the pass evidence, and
                    // it is never cleared during the climb.
                    if (d.LightLandingAvailable && altitude < TenThousandFt)
                    {
                        _ascentBelow10kSeen = true;
                        if (d.LightLandingOn)
                        {
                            _ascentLandingLightOnLow = true;
                        }
                        ResetLandingLightHighWindow();
                    }
                    else if (d.LightLandingAvailable && altitude >= LandingLightAscentGraceFt && d.LightLandingOn)
                    {
                        // Example with ticks 1 s apart at 11,000 ft or higher with the light on:
                        // the first tick only anchors the streak, and the streak then reads 1, 2,
                        // 3, 4, 5, so the sixth tick records the violation. A gap over 2 s
                        // restarts it at 0.
                        if (_landingLightHighOnPrevTimestamp.HasValue)
                        {
                            double dt = (d.Timestamp - _landingLightHighOnPrevTimestamp.Value).TotalSeconds;
                            if (dt > 0 && dt <= MaxTickGapSeconds)
                            {
                                _landingLightHighOnStreakSeconds += dt;
                            }
                            else
                            {
                                _landingLightHighOnStreakSeconds = 0;
                            }
                        }
                        if (_landingLightHighOnStreakSeconds >= LandingLightHighOnToleranceSeconds)
                        {
                            _landingLightHighViolation = true;
                        }
                        _landingLightHighOnPrevTimestamp = d.Timestamp;
                    }
                    else
                    {
                        // Landing light off, or the 10,000–11,000 ft band, ends the streak.
                        ResetLandingLightHighWindow();
                    }
                    break;
                }

                case FlightPhase.Descent:
                {
                    UpdateConfigSnapshot(accum, d);
                    double altitude = ProcedureAltitude(d);
                    // Below 9,700 ft with the light off, consecutive gaps of 2 s or less build the
                    // streak. A longer gap adds nothing but does not reset it; only turning the
                    // light on or leaving the band resets it.
                    if (d.LightLandingAvailable && altitude < LandingLightDescentFloorFt)
                    {
                        _descentBelow10kSeen = true;
                        if (!d.LightLandingOn)
                        {
                            if (_landingLightLowOffPrevTimestamp.HasValue)
                            {
                                double dt = (d.Timestamp - _landingLightLowOffPrevTimestamp.Value).TotalSeconds;
                                if (dt > 0 && dt <= MaxTickGapSeconds)
                                {
                                    _landingLightLowOffStreakSeconds += dt;
                                }
                            }
                            if (_landingLightLowOffStreakSeconds >= LandingLightOffToleranceSeconds)
                            {
                                _landingLightLowViolation = true;
                            }
                            _landingLightLowOffPrevTimestamp = d.Timestamp;
                        }
                        else
                        {
                            _landingLightLowOffStreakSeconds = 0;
                            _landingLightLowOffPrevTimestamp = null;
                        }
                    }
                    else
                    {
                        _landingLightLowOffStreakSeconds = 0;
                        _landingLightLowOffPrevTimestamp = null;
                    }

                    // Only clean frames feed the pitch and IAS values. Initial IAS is never
                    // recorded.
                    if (clean)
                    {
                        if (d.AltitudeAgl < FinalApproachAgl)
                        {
                            _finalApproachSeen = true;
                            _descMaxPitchFinal = Math.Max(_descMaxPitchFinal, _pairedPitch);
                            _descMaxIasFinal = Math.Max(_descMaxIasFinal, _pairedIas);
                        }
                        else
                        {
                            _descMaxPitchInitial = Math.Max(_descMaxPitchInitial, _pairedPitch);
                        }
                    }
                    break;
                }

                // Settling needs one clean frame at 35 kts or less. After that, config is captured
                // on every tick and ground speed on clean ticks, whatever the speed.
                case FlightPhase.LandingTaxi:
                    if (clean && d.GroundSpeed <= TaxiFastKts)
                    {
                        _rolloutSettled = true;
                    }
                    if (_rolloutSettled)
                    {
                        if (clean)
                        {
                            AccumulateTaxiSpeed(accum, d.GroundSpeed);
                        }
                        UpdateConfigSnapshot(accum, d);
                    }
                    break;
            }
        }

        /// <summary>
        /// Uses true altitude, not ProcedureAltitude. Example with 1 s ticks at 270 kts: the streak
        /// reads 0, 1, …, 15, so the sixteenth tick reaches 15 s and the metric fails because it
        /// needs less than 15.
        /// </summary>
        private void UpdateBelow10kSpeed(FlightData d)
        {
            if (!_hasDetectedTakeoff || _touchdownCaptured || d.OnGround || d.PauseState || d.SlewActive || d.Altitude >= TenThousandFt)
            {
                _below10kOverspeedStreakSeconds = 0;
                _below10kOverspeedPrevTimestamp = null;
                return;
            }

            // Any qualifying frame makes the metric graded, even if the speed limit is never
            // exceeded.
            _below10kSpeedSeen = true;
            if (d.AirspeedIndicated <= Below10kIasLimit)
            {
                _below10kOverspeedStreakSeconds = 0;
                _below10kOverspeedPrevTimestamp = null;
                return;
            }

            if (_below10kOverspeedPrevTimestamp.HasValue)
            {
                double dt = (d.Timestamp - _below10kOverspeedPrevTimestamp.Value).TotalSeconds;
                // A gap over 2 s or a non-positive gap restarts the streak without erasing the
                // maximum already recorded.
                if (dt > 0 && dt <= MaxTickGapSeconds)
                {
                    _below10kOverspeedStreakSeconds += dt;
                    _below10kOverspeedMaxSeconds = Math.Max(_below10kOverspeedMaxSeconds, _below10kOverspeedStreakSeconds);
                }
                else
                {
                    _below10kOverspeedStreakSeconds = 0;
                }
            }
            _below10kOverspeedPrevTimestamp = d.Timestamp;
        }

        private static void AccumulateTaxiSpeed(PhaseAccum accum, double groundSpeed)
        {
            accum.MaxGroundSpeed = Math.Max(accum.MaxGroundSpeed, groundSpeed);
        }

        /// <summary>
        /// Overwrites every field each time, so the last captured frame in the phase wins.
        /// </summary>
        private static void UpdateConfigSnapshot(PhaseAccum accum, FlightData d)
        {
            accum.ConfigCaptured = true;
            accum.LightNav = d.LightNavOn;
            accum.LightBeacon = d.LightBeaconOn;
            accum.LightTaxi = d.LightTaxiOn;
            accum.LightLanding = d.LightLandingOn;
            accum.LightStrobe = d.LightStrobeOn;
            accum.GearDown = d.GearHandlePosition;
            accum.SpoilersArmed = d.SpoilersArmed;
            accum.Transponder = d.TransponderState;
            accum.FlapsIndex = d.FlapsHandleIndex;
            accum.SpoilersPos = d.SpoilersHandlePosition;
            accum.AircraftTitle = d.AircraftTitle?.Trim() ?? string.Empty;
            accum.LightNavAvailable = d.LightNavAvailable;
            accum.LightBeaconAvailable = d.LightBeaconAvailable;
            accum.LightTaxiAvailable = d.LightTaxiAvailable;
            accum.LightLandingAvailable = d.LightLandingAvailable;
            accum.LightStrobeAvailable = d.LightStrobeAvailable;
            accum.GearAvailable = d.GearHandleAvailable;
            accum.SpoilersArmedAvailable = d.SpoilersArmedAvailable;
            accum.TransponderAvailable = d.TransponderAvailable;
        }

        /// <summary>
        /// Indicated altitude is preferred when it is reported and finite; otherwise true altitude
        /// is used.
        /// </summary>
        private static double ProcedureAltitude(FlightData d)
        {
            if (!d.IndicatedAltitudeAvailable || !double.IsFinite(d.IndicatedAltitude))
            {
                return d.Altitude;
            }
            return d.IndicatedAltitude;
        }

        /// <summary>
        /// Creates and registers an empty accumulator the first time a phase is touched.
        /// </summary>
        private PhaseAccum GetAccum(FlightPhase phase)
        {
            if (!_accum.TryGetValue(phase, out var accum))
            {
                accum = new PhaseAccum();
                _accum[phase] = accum;
            }
            return accum;
        }

        /// <summary>
        /// Passed maps to true and Failed to false. A null result shows Pending while any phase is
        /// in progress, and N/A on the final grading, whichever phase it belongs to.
        /// </summary>
        private void GradeAllMetrics(FlightPhase? inProgressPhase = null)
        {
            if (_currentConfig == null)
            {
                return;
            }

            foreach (var phaseConfig in _currentConfig.Phases)
            {
                foreach (var metric in phaseConfig.Metrics)
                {
                    var (value, passed) = EvaluateMetric(phaseConfig.Phase, metric);
                    // End-of-phase config checks are not failed while their phase is still in progress.
                    if (passed == false && phaseConfig.Phase == inProgressPhase && IsEndOfPhaseSnapshotCheck(phaseConfig.Phase, metric))
                    {
                        // Example: beacon off partway through taxi reads Pending while TaxiOut
                        // lasts. Once the phase is Ascent, the last TaxiOut snapshot is judged and
                        // it fails.
                        passed = null;
                    }
                    metric.ActualValue = value;
                    if (passed.HasValue)
                    {
                        metric.Status = passed.Value ? "Passed" : "Failed";
                    }
                    else
                    {
                        metric.Status = inProgressPhase.HasValue ? "Pending" : "N/A";
                    }
                }
            }
        }

        /// <summary>
        /// The config checks judged on the last frame captured in their phase; during that phase
        /// they cannot show Failed.
        /// </summary>
        private static bool IsEndOfPhaseSnapshotCheck(FlightPhase phase, Metric m)
        {
            switch (phase)
            {
                case FlightPhase.TaxiOut:
                    return m.SimVarName is "LIGHT_NAV_ON" or "LIGHT_BEACON_ON" or "LIGHT_TAXI_ON" or "TRANSPONDER_STATE" or "FLAPS_HANDLE_INDEX";
                case FlightPhase.Ascent:
                    return m.SimVarName is "LIGHT_STROBE_ON" or "GEAR_HANDLE_POSITION";
                case FlightPhase.Descent:
                    return m.SimVarName is "FLAPS_HANDLE_INDEX" or "GEAR_HANDLE_POSITION" or "SPOILERS_ARMED";
                case FlightPhase.LandingTaxi:
                    return m.SimVarName is "LIGHT_LANDING_ON" or "LIGHT_TAXI_ON" or "FLAPS_HANDLE_INDEX" or "SPOILERS_HANDLE_POSITION";
                default:
                    return false;
            }
        }

        /// <summary>
        /// For a grade started in the air, a phase that was skipped but already left behind fails;
        /// otherwise it is not graded.
        /// </summary>
        private bool? UnflownStatus(FlightPhase phase)
        {
            // For a grade started on the ground, an unflown phase is never graded. Example: a
            // grade started in the air above cruise that reaches descent fails Ascent and TaxiOut.
            if (!_gradeStartedAirborne)
            {
                return null;
            }

            bool phasePassed;
            switch (phase)
            {
                case FlightPhase.TaxiOut:
                    phasePassed = _hasDetectedTakeoff;
                    break;
                case FlightPhase.Ascent:
                    phasePassed = _hasReachedCruise || _hasReachedDescent || _hasDetectedLanding;
                    break;
                case FlightPhase.Cruise:
                    phasePassed = _hasReachedDescent || _hasDetectedLanding;
                    break;
                case FlightPhase.Descent:
                    phasePassed = _hasDetectedLanding;
                    break;
                default:
                    phasePassed = false;
                    break;
            }

            if (!phasePassed)
            {
                return null;
            }
            return false;
        }

        /// <summary>
        /// Returns the actual value and a pass flag, where null means not graded. Threshold
        /// comparisons are inclusive.
        /// </summary>
        private (double, bool?) EvaluateMetric(FlightPhase phase, Metric m)
        {
            // The accumulator may be missing; each phase case handles that before reading it.
            _accum.TryGetValue(phase, out var a);

            switch (phase)
            {
                case FlightPhase.General:
                    switch (m.SimVarName)
                    {
                        case "PLANE_PITCH_DEGREES":
                            // General metrics read whole-flight values and never the per-phase
                            // accumulators.
                            return (_maxPitchAll, _maxPitchAll <= m.Threshold);
                        case "PLANE_BANK_DEGREES":
                            return (_maxBankAll, _maxBankAll <= m.Threshold);
                        case "G_FORCE":
                            return (_maxGAll, _maxGAll <= m.Threshold);
                        case "OVERSPEED_WARNING":
                            return (_anyOverspeed ? 1 : 0, !_anyOverspeed);
                        case "STALL_WARNING":
                            return (_anyStall ? 1 : 0, !_anyStall);
                        case "PAUSE_STATE":
                            return (_anyPause ? 1 : 0, !_anyPause);
                        case "SLEW_ACTIVE":
                            // Teleports fail the slew metric as well.
                            return (_anySlew || _anyTeleport ? 1 : 0, !_anySlew && !_anyTeleport);
                        case "BELOW_10K_OVERSPEED_DURATION":
                            if (!_below10kSpeedSeen)
                            {
                                return (0, null);
                            }
                            // The longest streak must stay under the sustain limit; for example
                            // 14.9 s passes and 15.0 s fails.
                            return (_below10kOverspeedMaxSeconds, _below10kOverspeedMaxSeconds < Below10kIasSustainSeconds);
                        default:
                            return (0, null);
                    }

                case FlightPhase.TaxiOut:
                {
                    if (a == null || !a.Seen)
                    {
                        return (0, UnflownStatus(phase));
                    }
                    // A fast run still open at takeoff was the takeoff roll.
                    double taxiSpeed = Math.Max(a.MaxGroundSpeed, _hasDetectedTakeoff ? 0 : a.FastTaxiWindowMax);
                    switch (m.SimVarName)
                    {
                        case "LIGHT_NAV_ON":
                            if (!a.ConfigCaptured || !a.LightNavAvailable)
                            {
                                return (0, null);
                            }
                            return (a.LightNav ? 1 : 0, a.LightNav);
                        case "LIGHT_BEACON_ON":
                            if (!a.ConfigCaptured || !a.LightBeaconAvailable)
                            {
                                return (0, null);
                            }
                            return (a.LightBeacon ? 1 : 0, a.LightBeacon);
                        case "LIGHT_TAXI_ON":
                            if (!a.ConfigCaptured || !a.LightTaxiAvailable)
                            {
                                return (0, null);
                            }
                            // Requires a captured config, but grades whether the light was used
                            // while moving, not its final state.
                            return (a.TaxiLightUsedWhileTaxiing ? 1 : 0, a.TaxiLightUsedWhileTaxiing);
                        case "TRANSPONDER_STATE":
                            if (!a.ConfigCaptured || !a.TransponderAvailable)
                            {
                                return (0, null);
                            }
                            return (a.Transponder, a.Transponder >= m.Threshold);
                        case "FLAPS_HANDLE_INDEX":
                            if (!a.ConfigCaptured)
                            {
                                return (0, null);
                            }
                            return (a.FlapsIndex, a.FlapsIndex >= m.Threshold);
                        case "GROUND_VELOCITY":
                            return (taxiSpeed, taxiSpeed <= m.Threshold);
                        default:
                            return (0, null);
                    }
                }

                case FlightPhase.Ascent:
                    if (a == null || !a.Seen)
                    {
                        return (0, UnflownStatus(phase));
                    }
                    switch (m.SimVarName)
                    {
                        case "LIGHT_LANDING_ON":
                            if (!_ascentBelow10kSeen)
                            {
                                // With no climb frame below 10,000 ft, the value reads 1 but the
                                // metric is not graded.
                                return (1, null);
                            }
                            return (_ascentLandingLightOnLow ? 1 : 0, _ascentLandingLightOnLow);
                        case "LIGHT_STROBE_ON":
                            if (!a.ConfigCaptured || !a.LightStrobeAvailable)
                            {
                                return (0, null);
                            }
                            return (a.LightStrobe ? 1 : 0, a.LightStrobe);
                        case "PLANE_PITCH_DEGREES":
                            return (a.MaxPitch, a.MaxPitch <= m.Threshold);
                        case "GEAR_HANDLE_POSITION":
                            if (!a.ConfigCaptured || !a.GearAvailable)
                            {
                                return (0, null);
                            }
                            // On the climb, gear up passes.
                            return (a.GearDown ? 1 : 0, !a.GearDown);
                        case "AIRSPEED_INDICATED":
                            return (a.MaxIas, a.MaxIas <= m.Threshold);
                        case "LANDING_LIGHT_ALTITUDE_CHECK":
                            // Availability comes from the last Ascent config snapshot.
                            if (!a.LightLandingAvailable)
                            {
                                return (1, null);
                            }
                            return (!_landingLightHighViolation ? 1 : 0, !_landingLightHighViolation);
                        default:
                            return (0, null);
                    }

                case FlightPhase.Cruise:
                    // Cruise grades only pitch and never goes through UnflownStatus.
                    if (m.SimVarName == "PLANE_PITCH_DEGREES" && a != null && a.Seen)
                    {
                        return (a.MaxPitch, a.MaxPitch <= m.Threshold);
                    }
                    return (0, null);

                case FlightPhase.Descent:
                {
                    if (a == null || !a.Seen)
                    {
                        return (0, UnflownStatus(phase));
                    }
                    // A metric name containing "final" (any case) selects the below-1,500 ft
                    // values, so renaming a metric changes what it grades.
                    bool isFinal = m.Name.Contains("final", StringComparison.OrdinalIgnoreCase);
                    switch (m.SimVarName)
                    {
                        case "PLANE_PITCH_DEGREES":
                            if (!isFinal)
                            {
                                return (_descMaxPitchInitial, _descMaxPitchInitial <= m.Threshold);
                            }
                            if (!_finalApproachSeen)
                            {
                                return (0, null);
                            }
                            return (_descMaxPitchFinal, _descMaxPitchFinal <= m.Threshold);
                        // Only the final-approach IAS metric is graded; an initial IAS metric
                        // always reads not graded.
                        case "AIRSPEED_INDICATED":
                            if (!isFinal || !_finalApproachSeen)
                            {
                                return (0, null);
                            }
                            return (_descMaxIasFinal, _descMaxIasFinal <= m.Threshold);
                        case "LANDING_LIGHT_ALTITUDE_CHECK":
                            if (!_descentBelow10kSeen)
                            {
                                return (1, null);
                            }
                            return (!_landingLightLowViolation ? 1 : 0, !_landingLightLowViolation);
                        case "FLAPS_HANDLE_INDEX":
                            if (!a.ConfigCaptured)
                            {
                                return (0, null);
                            }
                            return (a.FlapsIndex, a.FlapsIndex >= m.Threshold);
                        case "GEAR_HANDLE_POSITION":
                            if (!a.ConfigCaptured || !a.GearAvailable)
                            {
                                return (0, null);
                            }
                            // On the descent, gear down passes.
                            return (a.GearDown ? 1 : 0, a.GearDown);
                        case "SPOILERS_ARMED":
                            if (!a.ConfigCaptured || !a.SpoilersArmedAvailable)
                            {
                                return (0, null);
                            }
                            return (a.SpoilersArmed ? 1 : 0, a.SpoilersArmed);
                        default:
                            return (0, null);
                    }
                }

                case FlightPhase.LandingTaxi:
                {
                    // LandingTaxi does not use UnflownStatus, so unflown landing metrics stay
                    // ungraded.
                    bool seen = a != null && a.Seen;
                    bool captured = a != null && a.ConfigCaptured;
                    switch (m.SimVarName)
                    {
                        case "VERTICAL_SPEED":
                            if (!_touchdownCaptured)
                            {
                                return (0, null);
                            }
                            // The threshold is taken as an absolute value. Example: with a −600
                            // threshold, a 450 fpm touchdown passes.
                            return (_touchdownVerticalSpeed, _touchdownVerticalSpeed <= Math.Abs(m.Threshold));
                        case "G_FORCE":
                            if (!seen || a.MaxG <= 0)
                            {
                                // A zero or missing MaxG counts as no clean data and is not
                                // graded.
                                return (0, null);
                            }
                            return (a.MaxG, a.MaxG <= m.Threshold);
                        case "LIGHT_LANDING_ON":
                            if (!captured || !a.LightLandingAvailable)
                            {
                                return (0, null);
                            }
                            // After landing, the landing light and taxi light pass only when off
                            // in the last captured frame.
                            return (a.LightLanding ? 1 : 0, !a.LightLanding);
                        case "LIGHT_TAXI_ON":
                            if (!captured || !a.LightTaxiAvailable)
                            {
                                return (0, null);
                            }
                            return (a.LightTaxi ? 1 : 0, !a.LightTaxi);
                        case "FLAPS_HANDLE_INDEX":
                            if (!captured)
                            {
                                return (0, null);
                            }
                            return (a.FlapsIndex, a.FlapsIndex <= m.Threshold);
                        case "SPOILERS_HANDLE_POSITION":
                            if (!captured)
                            {
                                return (0, null);
                            }
                            return (a.SpoilersPos, a.SpoilersPos <= m.Threshold);
                        case "GROUND_VELOCITY":
                            if (!captured)
                            {
                                return (0, null);
                            }
                            // The highest clean ground speed after the rollout settled.
                            return (a.MaxGroundSpeed, a.MaxGroundSpeed <= m.Threshold);
                        default:
                            return (0, null);
                    }
                }

                default:
                    return (0, null);
            }
        }

        /// <summary>
        /// The score is passed over graded times 100, or 0 when nothing is graded. Example: 3
        /// passed of 4 graded gives 75.
        /// </summary>
        private void CalculateAllPhaseScores()
        {
            if (_currentConfig == null)
            {
                return;
            }

            foreach (var phaseConfig in _currentConfig.Phases)
            {
                int graded = phaseConfig.GradedCount;
                int passed = phaseConfig.PassedCount;
                phaseConfig.Score = graded > 0 ? (double)passed / graded * 100.0 : 0;
            }
        }

        /// <summary>
        /// Fills a fresh config with random results, each passing with probability 0.8. It leaves
        /// tracking and persistence untouched and marks grading inactive.
        /// </summary>
        public void LoadDemoGrading(PilotRank rank)
        {
            if (!GradingConfigs.AllRanks.TryGetValue(rank, out var rankConfig))
            {
                throw new ArgumentException($"Unknown pilot rank: {rank}");
            }

            lock (_lock)
            {
                _currentConfig = DeepCopyConfig(rankConfig);
                _isGradingActive = false;
                _lastFlightWasAssisted = false;
                _lastFlightUsedTimeAcceleration = false;
                _lastFlightHadPause = false;
                _flightId = null;

                foreach (var phaseConfig in _currentConfig.Phases)
                {
                    foreach (var metric in phaseConfig.Metrics)
                    {
                        bool pass = _random.NextDouble() > 0.2;
                        metric.Status = pass ? "Passed" : "Failed";
                        // Example with threshold 25 on a maximum metric: a pass shows 20 and a
                        // fail 37.5. For a minimum metric a pass shows 30 and a fail 12.5.
                        metric.ActualValue = pass
                            ? (metric.IsMax ? metric.Threshold * 0.8 : metric.Threshold * 1.2)
                            : (metric.IsMax ? metric.Threshold * 1.5 : metric.Threshold * 0.5);
                    }
                }

                CalculateAllPhaseScores();
                _currentConfig.CalculateTotalScore();
            }
        }

        /// <summary>
        /// Builds new RankConfig, PhaseConfig and Metric objects so that writing statuses never
        /// changes the shared GradingConfigs.AllRanks entries.
        /// </summary>
        private RankConfig DeepCopyConfig(RankConfig original)
        {
            return new RankConfig
            {
                Rank = original.Rank,
                AirlineAccess = original.AirlineAccess,
                Phases = original.Phases.Select(p => new PhaseConfig
                {
                    Phase = p.Phase,
                    Weight = p.Weight,
                    Score = p.Score,
                    Metrics = p.Metrics.Select(m => new Metric
                    {
                        Name = m.Name,
                        SimVarName = m.SimVarName,
                        Unit = m.Unit,
                        Threshold = m.Threshold,
                        IsMax = m.IsMax,
                        IsBoolCheck = m.IsBoolCheck,
                        ExpectedValue = m.ExpectedValue,
                        Phase = m.Phase,
                        Status = m.Status,
                        ActualValue = m.ActualValue,
                        DisplayThreshold = m.DisplayThreshold
                    }).ToList()
                }).ToList()
            };
        }
    }
}
