/*
 * Connects to the flight simulator through SimConnect, polls the user aircraft at 4 Hz, converts
 * each reply into FlightData and publishes it while a leg is tracked, detecting takeoff and
 * landing for completion. Every SimConnect call, receive-pump tick and transport teardown is
 * posted onto one SimConnectOperationOwner. Timers only queue that work, and handlers check
 * IsCurrentConnection and a connection epoch so replies from a torn-down or superseded connection
 * do nothing. A 1 s readiness poll pairs a "Sim" system-state reply with a camera-state reply, and
 * two consecutive positive pairs are needed before IsReadyForFlightStart turns true; that flag
 * gates starting tracking and position probes. A background monitor retries Connect every 4 s
 * until OnRecvOpen marks the connection live, and drops or disconnects bump the epoch, tear the
 * transport down and keep an interrupted leg so it resumes when readiness returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using System.Timers;
using System.ComponentModel;
using Melsavio.Models;
using Melsavio.Models.Generated;

namespace Melsavio.Services
{
    /// <summary>
    /// Implements the service contract with property-change notification. After Dispose sets
    /// _disposed, ConnectAsync returns false and StartConnectionMonitor returns without starting
    /// anything.
    /// </summary>
    public class RealSimConnectService : ISimConnectService, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// A validated provider switch sample older than this is not merged into a frame; only
        /// Ifly737MaxSwitchProvider is read without this check. For example, a sample validated at
        /// t is used up to t+2 s and dropped at t+2.1 s.
        /// </summary>
        internal static readonly System.TimeSpan AuthenticSwitchFreshnessWindow =
            System.TimeSpan.FromSeconds(2);

        // One owner serializes the SimConnect handle and every operation on it.
        private readonly SimConnectOperationOwner _sdkOwner = new(ex =>
            Console.WriteLine($"⚠️ SimConnect owner operation failed: {ex.Message}"));
        // Work keys for the owner posts of each timer-driven activity.
        private readonly object _monitorWorkKey = new();
        private readonly object _requestWorkKey = new();
        private readonly object _teardownWorkKey = new();
        private readonly object _readinessWorkKey = new();

        /// <summary>
        /// These are the leg endpoints set by StartFlightTrackingCore. ProcessFlightState and
        /// IsNearAirport measure positions against them, and HandleDrop and Disconnect copy them
        /// into the pending-start fields so an interrupted leg can resume. An empty string means no
        /// leg has been started.
        /// </summary>
        private string _expectedDepartureAirport = "";
        private string _expectedArrivalAirport = "";
        /// <summary>
        /// Holds the ground flag of the latest processed frame. It starts true and feeds
        /// CanManuallyCompleteState.
        /// </summary>
        private bool _isOnGround = true;
        /// <summary>
        /// Lets only one QueryPositionAsync run at a time, so at most one PositionProbe and one
        /// probe-owned request timer exist.
        /// </summary>
        private readonly SemaphoreSlim _positionProbeGate = new(1, 1);

        /// <summary>
        /// One instance of each provider lives for the whole service lifetime. Selection takes the
        /// first provider in list order whose Matches accepts the aircraft title, so list order
        /// decides between providers that accept the same title.
        /// </summary>
        private readonly List<IAircraftSwitchProvider> _providers = CreateAircraftSwitchProviders();

        /// <summary>
        /// Minimum gap between repeated match attempts for a title that no provider matched but
        /// that some provider says it may match after startup. An unmatched frame at t sets the
        /// next retry to t+2 s, and frames before then do not rematch.
        /// </summary>
        internal static readonly System.TimeSpan DynamicProviderRetryInterval =
            System.TimeSpan.FromSeconds(2);

        /// <summary>
        /// Title the current provider selection was made for. It is compared case-insensitively to
        /// detect an aircraft change.
        /// </summary>
        private string _lastProviderTitle = "";
        /// <summary>
        /// Time of the last new validated sample seen from the active provider. MinValue means none
        /// yet, which makes that provider's values count as stale for every provider except
        /// Ifly737MaxSwitchProvider.
        /// </summary>
        private System.DateTime _activeProviderLastValidatedUtc = System.DateTime.MinValue;
        /// <summary>
        /// Earliest time a dynamic-provider rematch may run. MinValue means no backoff is pending.
        /// </summary>
        private System.DateTime _nextDynamicProviderRetryUtc = System.DateTime.MinValue;
        /// <summary>
        /// Set in OnRecvOpen to "msfs-2020" or "msfs-2024". It picks the transponder simulation
        /// variable and is passed to the flight-camera check; it stays "unknown" until the first
        /// open.
        /// </summary>
        private string _simulatorFamily = "unknown";

        /// <summary>
        /// Builds a fresh provider list on each call. The list order is the match priority used by
        /// MatchAircraftSwitchProvider.
        /// </summary>
        internal static System.Collections.Generic.List<IAircraftSwitchProvider> CreateAircraftSwitchProviders()
        {
            return new System.Collections.Generic.List<IAircraftSwitchProvider>
            {
                new PmdgSwitchProvider(),
                new Pmdg777SwitchProvider(),
                new Ifly737MaxSwitchProvider(),
                new FenixA32xSwitchProvider(),
                new FlyByWireA380SwitchProvider(),
                new FlyByWireSwitchProvider(),
                new IniBuildsA350SwitchProvider(),
                new IniBuildsA340SwitchProvider()
            };
        }

        // Guards the SimConnect connection reference and lifecycle state;
        // public methods may be called from UI code.
        private readonly object _connLock = new();

        public bool IsRewardEligibleTelemetry => true;

        public event EventHandler<FlightDataEventArgs>? FlightDataReceived;
        public event EventHandler<ConnectionEventArgs>? ConnectionChanged;
        public event EventHandler<FlightEventArgs>? FlightStarted;
        public event EventHandler<FlightEventArgs>? FlightEnded;
        public event EventHandler<bool>? PauseChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Set true only in OnRecvOpen, after the data definitions are registered. It is set false
        /// on open failure, drop or disconnect, and the setter raises PropertyChanged only on an
        /// actual change.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                }
            }
        }

        /// <summary>
        /// Readiness counts only when all of these hold: the last published readiness was positive,
        /// the connection that published it is still at the current epoch, and a positive readiness
        /// pair arrived within the last 3 s. For example, with the last good pair at tick 10 000
        /// and no newer pair, this turns false at tick 10 001 + 3 000 without any event. The next
        /// readiness poll notices the expiry and publishes false.
        /// </summary>
        public bool IsReadyForFlightStart =>
            IsConnected && !_disposed && _isReadyForFlightStart &&
            Interlocked.Read(ref _activeConnectionEpoch) == Interlocked.Read(ref _connectionEpoch) &&
            Environment.TickCount64 - Interlocked.Read(ref _lastReadyAtTick) <= ReadinessFreshnessMilliseconds;

        /// <summary>
        /// Also requires a current sample that is flagged as in-flight-session and is at most 10 s
        /// old by its UTC timestamp. CurrentFlightData is nulled when readiness drops outside a
        /// flight, so this turns false then as well.
        /// </summary>
        public bool IsAircraftReady
        {
            get
            {
                if (!IsReadyForFlightStart) {
                    return false;
                }

                var data = CurrentFlightData;
                return data != null &&
                       data.IsInFlightSession &&
                       DateTime.UtcNow - data.Timestamp <= TimeSpan.FromSeconds(10);
            }
        }

        /// <summary>
        /// Driven by the pause event (non-zero data means paused) and forced false on drop or
        /// disconnect. PauseChanged fires only on a change, after PropertyChanged.
        /// </summary>
        public bool IsPaused
        {
            get => _isPaused;
            private set
            {
                if (_isPaused != value)
                {
                    _isPaused = value;
                    OnPropertyChanged(nameof(IsPaused));
                    PauseChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// True between a successful tracking start or resume and a stop, pause, drop or
        /// disconnect. Frame handling checks it to choose between publishing, probing and ignoring
        /// data.
        /// </summary>
        public bool IsFlightActive
        {
            get => _isFlightActive;
            private set
            {
                if (_isFlightActive != value)
                {
                    _isFlightActive = value;
                    OnPropertyChanged(nameof(IsFlightActive));
                }
            }
        }

        /// <summary>
        /// _flightStateOperation is 0 when idle, 1 while a frame is being published, 2 while a
        /// manual completion runs, and 3 when a manual completion is queued behind a running frame.
        /// Values 0 and 1 still allow a request, because RequestManualCompletion can queue behind a
        /// frame.
        /// </summary>
        public bool CanManuallyComplete =>
            Volatile.Read(ref _flightStateOperation) < 2 && CanManuallyCompleteState;

        /// <summary>
        /// Manual completion needs all of the following: a live published sample, a validated
        /// takeoff, the aircraft on the ground for two consecutive post-takeoff frames, and no
        /// completion already fired. A landing at the arrival is not required;
        /// CompleteManualCompletion reports the flight as diverted when none was confirmed.
        /// </summary>
        private bool CanManuallyCompleteState =>
            IsConnected && IsFlightActive && _firstPacketSeen &&
            Volatile.Read(ref _lastFlightSamplePublished) &&
            _hasValidTakeoff && _isOnGround &&
            _postTakeoffGroundFrames >= LandingConfirmationFrames &&
            _completionFired == 0;

        private volatile bool _isConnected = false;
        private volatile bool _isFlightActive = false;
        private volatile bool _isReadyForFlightStart;
        /// <summary>
        /// Environment.TickCount64 value of the last positive readiness pair. It is read with
        /// Interlocked because IsReadyForFlightStart may be evaluated on any thread.
        /// </summary>
        private long _lastReadyAtTick;
        /// <summary>
        /// Incremented whenever readiness falls to false or is force-reset. Each FlightData carries
        /// this value, and QueryPositionAsync discards a probe result if it changed during the
        /// wait.
        /// </summary>
        private long _sessionReadinessEpoch;
        /// <summary>
        /// Frames dropped before ProcessFlightState sees data. The count is reset at tracking
        /// start, on resume, on open, and after a frame showing a non-flight camera.
        /// </summary>
        private const int PublishWarmupFrames = 8;
        /// <summary>
        /// The probe returns the ninth accepted frame. PositionProbeWarmupComplete returns false
        /// for the first eight calls while counting down from 8 to 0.
        /// </summary>
        internal const int PositionProbeWarmupFrames = 8;
        private int _publishWarmupLeft = 0; // frames to drop after (re)load/idle
        /// <summary>
        /// An outstanding readiness request and the last positive pair both go stale after this
        /// many milliseconds.
        /// </summary>
        private const long ReadinessFreshnessMilliseconds = 3_000;

        // Consecutive on-ground frames required before a landing at the arrival counts.
        private const int LandingConfirmationFrames = 2;
        private int _postTakeoffGroundFrames;   // consecutive on-ground frames after takeoff
        /// <summary>
        /// Consecutive on-ground frames near the arrival after takeoff, capped at
        /// LandingConfirmationFrames. Reaching the cap sets _hasValidLanding.
        /// </summary>
        private int _arrivalGroundFrames;

        /// <summary>
        /// Last sample delivered to tracking or to a probe. It is set to null when readiness drops
        /// outside a flight, or when a frame shows a camera that is not a loaded flight.
        /// </summary>
        public FlightData? CurrentFlightData
        {
            get => _currentFlightData;
            private set
            {
                if (_currentFlightData != value)
                {
                    _currentFlightData = value;
                    OnPropertyChanged(nameof(CurrentFlightData));
                }
            }
        }

        private bool _isPaused = false;
        private FlightData? _currentFlightData;

        /// <summary>
        /// Raises PropertyChanged synchronously on the calling thread, which may be the SimConnect
        /// owner or a caller's own thread.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // === CRITICAL: SimConnect Connection and Data Management ===
        private SimConnect? _simConnect = null;
        /// <summary>
        /// Logical connection counter, bumped by HandleDrop and Disconnect. Timer posts and
        /// handlers compare their captured value against it, so work from an older connection does
        /// nothing.
        /// </summary>
        private long _connectionEpoch;
        /// <summary>
        /// Epoch at which the current _simConnect was installed. IsCurrentConnection requires it to
        /// equal _connectionEpoch.
        /// </summary>
        private long _activeConnectionEpoch;
        /// <summary>
        /// Its low 24 bits form each new flight-data request id. Every new request timer gets a new
        /// id, so late replies to an older timer no longer match _flightDataRequestId.
        /// </summary>
        private int _requestGeneration;
        private uint _flightDataRequestId;
        private System.Timers.Timer? _readinessTimer;
        /// <summary>
        /// Counter whose low 24 bits become the sequence tagged onto both halves of a readiness
        /// poll. A value of 0 in _pendingReadinessSequence means no poll is outstanding.
        /// </summary>
        private int _readinessGeneration;
        private uint _pendingReadinessSequence;
        /// <summary>
        /// Tick at which the outstanding poll was sent. Replies arriving more than
        /// ReadinessFreshnessMilliseconds later reset readiness instead of completing the pair.
        /// </summary>
        private long _pendingReadinessStartedAtTick;
        /// <summary>
        /// The two halves of the outstanding poll. Each stays null until its matching reply
        /// arrives, and the pair completes only when both are set.
        /// </summary>
        private bool? _pendingSimRunning;
        private int? _pendingCameraState;
        // Consecutive positive readiness replies. One good packet is a candidate,
        // never authority.
        private int _positiveReadinessPairs;
        /// <summary>
        /// The last completed pair, kept for logging and for detecting a change from the previous
        /// observation.
        /// </summary>
        private bool? _observedSimRunning;
        private int? _observedCameraState;

        private System.Timers.Timer? _dataRequestTimer;
        private System.Timers.Timer? _messageTimer;
        /// <summary>
        /// Failed flight-data requests in a row. Reaching 50 triggers HandleDrop, and any
        /// successful request resets the count.
        /// </summary>
        private int _consecutiveRequestErrors;
        /// <summary>
        /// Set to 1 while ReceiveMessage runs. Teardown refuses to dispose the handle until it is
        /// back to 0.
        /// </summary>
        private int _pumpBusy;
        /// <summary>
        /// Cleared on drop, disconnect or teardown request, so pump posts and re-arms stop.
        /// IsCurrentConnection also requires it.
        /// </summary>
        private volatile bool _pumpRunning;
        /// <summary>
        /// Set while a transport teardown is pending. It blocks new requests and makes the pump
        /// finish the teardown once its receive returns.
        /// </summary>
        private volatile bool _transportDisposeRequested;
        private const int WM_USER_SIMCONNECT = 1026;
        private SavedRouteCoordinates? _savedRouteCoordinates;
        /// <summary>
        /// Takeoff and landing evidence for the current leg. ProcessFlightState sets it, and a
        /// resumed start restores the takeoff part.
        /// </summary>
        private bool _hasValidTakeoff;
        private bool _hasValidLanding;
        /// <summary>
        /// Set once the aircraft was on the ground within 8 nm of the departure, or was first seen
        /// airborne within 60 nm of it. Takeoff is credited only after this is set.
        /// </summary>
        private bool _sawGroundAtDeparture;
        /// <summary>
        /// Holds 0 or 1. The first Interlocked exchange to 1 claims the flight end, and
        /// RejectFlightCompletionForRetry returns it to 0.
        /// </summary>
        private int _completionFired;
        private int _flightStateOperation;
        /// <summary>
        /// True only when the latest current-request frame passed through every FlightDataReceived
        /// handler with tracking still active.
        /// </summary>
        private bool _lastFlightSamplePublished;
        /// <summary>
        /// False until ProcessFlightState handles the first frame of a leg. Only that first frame
        /// may grant departure credit while airborne.
        /// </summary>
        private bool _firstPacketSeen;
        /// <summary>
        /// The outstanding one-shot probe from QueryPositionAsync. It is swapped with Interlocked,
        /// so the frame handler and the querying thread each complete or clear it at most once.
        /// </summary>
        private PositionProbe? _positionProbe;
        private IAircraftSwitchProvider? _activeProvider;
        /// <summary>
        /// True once a title has been evaluated for a provider, even when no provider matched.
        /// </summary>
        private bool _providerSelectionAttempted;
        /// <summary>
        /// The leg to start or resume once readiness next turns true.
        /// ActivatePendingTrackingIfReady consumes these fields and clears them.
        /// </summary>
        private string? _pendingStartDeparture;
        private string? _pendingStartArrival;
        private bool _pendingResumeTracking;
        private bool _pendingValidatedTakeoffRestore;
        /// <summary>
        /// True from the moment Connect creates the SimConnect object until OnRecvOpen, failure or
        /// teardown. While it is set, the monitor starts no new attempt unless
        /// ConnectionOpenTimeout has passed.
        /// </summary>
        private volatile bool _connectInProgress;
        private CancellationTokenSource? _monitorCts;
        private Task? _monitorTask;
        /// <summary>
        /// Set by Disconnect and cleared by ConnectAsync. While it is set, monitor ticks skip
        /// attempts and HandleDrop does not restart the monitor.
        /// </summary>
        private volatile bool _userDisconnected;
        private volatile bool _disposed;
        /// <summary>
        /// Receive failures in a row. Forty of them on a connected transport trigger HandleDrop.
        /// </summary>
        private int _consecutiveMsgPumpErrors;

        /// <summary>
        /// Passes both the camera state and the simulator family to SimulatorFlightSession for the
        /// check.
        /// </summary>
        internal static bool IsLoadedFlightCamera(int state, string simulatorFamily) =>
            SimulatorFlightSession.IsInFlightCamera(state, simulatorFamily);

        /// <summary>
        /// Runs from OnRecvOpen on the owner. It resets readiness, registers a one-field camera
        /// definition and the SimStart/SimStop events, then starts a 1 s timer whose ticks only
        /// post polls. The timer instance is captured, so polls queued by a replaced timer are
        /// ignored.
        /// </summary>
        private void StartSessionReadinessMonitor(SimConnect connection)
        {
            ResetSessionReadiness();
            Console.WriteLine($"[simulator readiness] {DateTime.UtcNow:O} ready=false sim=unknown camera=unknown");

            connection.AddToDataDefinition(
                DEFINITIONS.SessionReadiness, "CAMERA STATE", "Enum",
                SIMCONNECT_DATATYPE.INT32, 0f, SimConnect.SIMCONNECT_UNUSED);
            connection.RegisterDataDefineStruct<SimulatorSessionReadinessFrame>(
                DEFINITIONS.SessionReadiness);
            connection.SubscribeToSystemEvent(EVENTS.SimStart, "SimStart");
            connection.SubscribeToSystemEvent(EVENTS.SimStop, "SimStop");

            // A timer callback only queues the poll onto the SimConnect owner.
            var readinessTimer = new System.Timers.Timer(1_000);
            // The field lets teardown stop and dispose the timer, and each poll compares its
            // captured timer against this reference.
            _readinessTimer = readinessTimer;
            readinessTimer.Elapsed += (_, _) =>
                QueueSessionReadinessPoll(connection, readinessTimer);
            readinessTimer.Start();
            // Ask immediately so a loaded flight never waits for the first tick.
            QueueSessionReadinessPoll(connection, readinessTimer);
        }

        /// <summary>
        /// Each poll sends a "Sim" system-state request and a camera data request. Their ids share
        /// one sequence in the low 24 bits and differ only in the top byte, and replies are matched
        /// back by that id. For example, sequence 5 gives 0x63000005 and 0x62000005.
        /// </summary>
        private void QueueSessionReadinessPoll(
            SimConnect connection,
            System.Timers.Timer timer) =>
            _sdkOwner.TryPost(() =>
            {
                // A tick from an older connection or from a replaced timer does nothing.
                if (!IsCurrentConnection(connection) || !ReferenceEquals(_readinessTimer, timer))
                {
                    return;
                }
                // Readiness expired by time alone. The positive streak is reset and false is
                // published, so listeners and tracking cleanup see the change.
                if (_isReadyForFlightStart && !IsReadyForFlightStart)
                {
                    _positiveReadinessPairs = 0;
                    PublishSessionReadiness(false, "status expired");
                }
                // A poll is still outstanding. Wait while it is under 3 s old; once it is older,
                // treat it as failed and send a new one.
                if (_pendingReadinessSequence != 0)
                {
                    if (Environment.TickCount64 - _pendingReadinessStartedAtTick <
                        ReadinessFreshnessMilliseconds)
                    {
                        return;
                    }
                    _positiveReadinessPairs = 0;
                    PublishSessionReadiness(false, "session observation timed out");
                }

                // Each poll gets a new sequence, so late replies to an earlier poll no longer
                // match.
                _pendingReadinessSequence =
                    (uint)(Interlocked.Increment(ref _readinessGeneration) & 0x00ff_ffff);
                _pendingReadinessStartedAtTick = Environment.TickCount64;
                _pendingSimRunning = null;
                _pendingCameraState = null;
                try
                {
                    connection.RequestSystemState(
                        (REQUESTS)(0x6300_0000u | _pendingReadinessSequence), "Sim");
                    connection.RequestDataOnSimObjectType(
                        (REQUESTS)(0x6200_0000u | _pendingReadinessSequence), DEFINITIONS.SessionReadiness,
                        0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                }
                catch (Exception ex)
                {
                    // A failed send clears the outstanding sequence and forces a new readiness
                    // epoch. The next tick tries again.
                    ResetSessionReadiness();
                    Console.WriteLine($"[simulator readiness] {DateTime.UtcNow:O} status unavailable: {ex.Message}");
                }
            }, _readinessWorkKey);

        /// <summary>
        /// Accepts only the system-state half of the outstanding poll, and only on the current
        /// connection. A reply older than 3 s resets readiness. dwInteger 1 counts as running; any
        /// other value publishes false at once, before the pair completes.
        /// </summary>
        private void SimConnect_OnRecvSystemState(
            SimConnect sender,
            SIMCONNECT_RECV_SYSTEM_STATE data)
        {
            if (!IsCurrentConnection(sender) || _pendingReadinessSequence == 0 ||
                data.dwRequestID != (0x6300_0000u | _pendingReadinessSequence))
            {
                return;
            }

            if (Environment.TickCount64 - _pendingReadinessStartedAtTick > ReadinessFreshnessMilliseconds)
            {
                ResetSessionReadiness();
                return;
            }
            _pendingSimRunning = data.dwInteger == 1;
            if (_pendingSimRunning == false)
            {
                _positiveReadinessPairs = 0;
                PublishSessionReadiness(false, "Sim is not running");
            }
            CompleteSessionReadinessPair(sender);
        }

        /// <summary>
        /// Reached only from the by-type dispatcher, which has already checked the connection, and
        /// accepts only the camera half of the outstanding poll. A stale, empty or wrongly typed
        /// payload resets readiness entirely instead of completing the pair.
        /// </summary>
        private void ReceiveSessionCamera(
            SimConnect sender,
            SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            if (_pendingReadinessSequence == 0 ||
                data.dwRequestID != (0x6200_0000u | _pendingReadinessSequence))
            {
                return;
            }

            if (Environment.TickCount64 - _pendingReadinessStartedAtTick > ReadinessFreshnessMilliseconds)
            {
                ResetSessionReadiness();
                return;
            }

            if (data.dwData is not { Length: > 0 } ||
                data.dwData[0] is not SimulatorSessionReadinessFrame frame)
            {
                ResetSessionReadiness();
                return;
            }

            _pendingCameraState = frame.CameraState;
            if (!IsLoadedFlightCamera(frame.CameraState, _simulatorFamily))
            {
                _positiveReadinessPairs = 0;
                PublishSessionReadiness(false, "camera is not in a loaded flight");
            }
            CompleteSessionReadinessPair(sender);
        }

        /// <summary>
        /// Runs after either half arrives and continues only once both have. Readiness turns true
        /// only on the second consecutive positive pair. For example, polls at t=0 s and t=1 s both
        /// showing running with a flight camera: the first raises the streak to 1 (still false),
        /// the second to 2 (true). Any negative pair drops the streak to 0.
        /// </summary>
        private void CompleteSessionReadinessPair(SimConnect sender)
        {
            if (_pendingSimRunning == null || _pendingCameraState == null)
            {
                return;
            }
            if (_isReadyForFlightStart && !IsReadyForFlightStart)
            {
                _positiveReadinessPairs = 0;
                PublishSessionReadiness(false, "status expired before reply");
            }

            // changed compares with the previous pair, so a log line is written when the
            // observation changed but readiness did not. PublishSessionReadiness logs real
            // readiness changes itself.
            bool changed = _observedSimRunning != _pendingSimRunning ||
                           _observedCameraState != _pendingCameraState;
            _observedSimRunning = _pendingSimRunning;
            _observedCameraState = _pendingCameraState;
            // Clearing the sequence marks the poll finished, so the next tick sends a new poll
            // instead of waiting.
            _pendingReadinessSequence = 0;

            bool pairReady = _observedSimRunning == true &&
                IsLoadedFlightCamera(_observedCameraState!.Value, _simulatorFamily);
            if (pairReady)
            {
                Interlocked.Exchange(ref _lastReadyAtTick, Environment.TickCount64);
                // The streak is capped at 2, so it cannot grow without bound over a long session.
                _positiveReadinessPairs = Math.Min(2, _positiveReadinessPairs + 1);
            }
            else
            {
                _positiveReadinessPairs = 0;
            }
            bool ready = pairReady && _positiveReadinessPairs >= 2;
            if (changed && ready == _isReadyForFlightStart)
            {
                Console.WriteLine($"[simulator readiness] {DateTime.UtcNow:O} ready={ready} sim={_observedSimRunning} camera={_observedCameraState}");
            }
            PublishSessionReadiness(ready, "paired session observation");
            // A leg queued by a drop or a deferred start begins as soon as readiness is
            // established on the current connection.
            if (ready && IsCurrentConnection(sender))
            {
                ActivatePendingTrackingIfReady();
            }
        }
        /// <summary>
        /// Forgets the outstanding poll and the last observation, then publishes false with
        /// forceNewEpoch, so the session epoch advances even when readiness was already false. Used
        /// on SimStart/SimStop, aircraft change, non-flight camera frames, stale or bad replies,
        /// and teardown.
        /// </summary>
        private void ResetSessionReadiness()
        {
            _pendingReadinessSequence = 0;
            _pendingSimRunning = null;
            _pendingCameraState = null;
            _observedSimRunning = null;
            _observedCameraState = null;
            _positiveReadinessPairs = 0;
            PublishSessionReadiness(false, "session changed", forceNewEpoch: true);
        }

        /// <summary>
        /// Updates readiness under _connLock. The epoch advances on a true-to-false change or when
        /// forced, never on false-to-true. Whenever readiness is false and no flight is active, it
        /// completes any probe with null, stops the request timer and clears CurrentFlightData; an
        /// active flight keeps its timer. The log line and PropertyChanged happen only on an actual
        /// change.
        /// </summary>
        private void PublishSessionReadiness(bool ready, string reason, bool forceNewEpoch = false)
        {
            bool changed;
            bool stopTracking = false;
            lock (_connLock)
            {
                changed = _isReadyForFlightStart != ready;
                if ((changed && !ready) || forceNewEpoch)
                {
                    Interlocked.Increment(ref _sessionReadinessEpoch);
                }
                _isReadyForFlightStart = ready;
                if (!ready && !IsFlightActive)
                {
                    // Completing with null wakes a waiting QueryPositionAsync at once instead of
                    // leaving it until its timeout.
                    Interlocked.Exchange(ref _positionProbe, null)?.Completion.TrySetResult(null);
                    var timer = Interlocked.Exchange(ref _dataRequestTimer, null);
                    try { timer?.Stop(); timer?.Dispose(); }
                    catch { }
                    stopTracking = true;
                }
            }
            if (stopTracking)
            {
                // Set after the lock is released, so the PropertyChanged handlers for
                // CurrentFlightData do not run while _connLock is held.
                CurrentFlightData = null;
            }
            if (!changed)
            {
                return;
            }
            Console.WriteLine($"[simulator readiness] {DateTime.UtcNow:O} ready={ready} sim={_observedSimRunning?.ToString() ?? "unknown"} camera={_observedCameraState?.ToString() ?? "unknown"} reason={reason}");
            OnPropertyChanged(nameof(IsReadyForFlightStart));
        }

        /// <summary>
        /// The comparison ignores case. Only "msfs-2024" selects the indexed variable; "msfs-2020"
        /// and "unknown" select the plain one.
        /// </summary>
        internal static string TransponderStateSimVarFor(string simulatorFamily) =>
            string.Equals(simulatorFamily, "msfs-2024", StringComparison.OrdinalIgnoreCase)
                ? "TRANSPONDER STATE:1"
                : "TRANSPONDER STATE";

        /// <summary>
        /// Precedence runs in three steps. A provider's authentic on/off reading gives state 4 or 0
        /// and counts as available. Failing that, a matched provider without stock fallback gives
        /// (0, unavailable). Otherwise the stock state is used, available only when the stock flag
        /// is set and the value lies in 0 to 5. For example, no provider and stock 7 with the flag
        /// set gives (7, false).
        /// </summary>
        internal static (int State, bool Available) ResolveTransponderState(
            bool providerMatched,
            bool? authenticTransponderOn,
            int stockState,
            bool stockAvailable,
            bool allowStockFallback = false)
        {
            if (authenticTransponderOn.HasValue)
            {
                return (authenticTransponderOn.Value ? 4 : 0, true);
            }
            if (providerMatched && !allowStockFallback)
            {
                return (0, false);
            }
            return (stockState, stockAvailable && stockState is >= 0 and <= 5);
        }

        /// <summary>
        /// Uses the authentic provider value first, then a verified and available switch probe,
        /// else (false, unavailable). The frame handler passes all probe arguments as false, so
        /// only a provider can make landing lights available.
        /// </summary>
        internal static (bool Value, bool Available) ResolveLandingLightState(
            bool? authenticLandingLightsOn,
            bool switchProbeOn = false,
            bool switchProbeAvailable = false,
            bool switchProbeVerified = false)
        {
            if (authenticLandingLightsOn.HasValue)
            {
                return (authenticLandingLightsOn.Value, true);
            }
            if (switchProbeVerified && switchProbeAvailable)
            {
                return (switchProbeOn, true);
            }
            return (false, false);
        }

        /// <summary>
        /// A MinValue timestamp, or one later than nowUtc, is never fresh. Otherwise the sample is
        /// fresh up to and including the 2 s window.
        /// </summary>
        internal static bool IsFreshAuthenticSwitchSample(DateTime receivedUtc, DateTime nowUtc) =>
            receivedUtc != DateTime.MinValue &&
            nowUtc >= receivedUtc &&
            nowUtc - receivedUtc <= AuthenticSwitchFreshnessWindow;

        // The iFly provider is read as-is; every other provider needs a fresh validated sample.
        internal static AuthenticSwitchState? ReadAuthenticSwitchStateForMerge(
            IAircraftSwitchProvider? provider,
            DateTime lastValidatedPacketUtc,
            DateTime nowUtc)
        {
            // A null result means no authentic values. The caller then falls back to stock values
            // or unavailable, field by field.
            if (provider == null)
            {
                return null;
            }
            if (provider is Ifly737MaxSwitchProvider)
            {
                return provider.Read();
            }
            if (!IsFreshAuthenticSwitchSample(lastValidatedPacketUtc, nowUtc))
            {
                return null;
            }
            return provider.Read();
        }

        /// <summary>
        /// True on the first frame after a reset, or whenever the title changed ignoring case. For
        /// example, "A320" followed by "a320" does not reselect.
        /// </summary>
        internal static bool ShouldReselectAircraftSwitchProvider(
            bool selectionAttempted,
            string previousTitle,
            string currentTitle) =>
            !selectionAttempted || !string.Equals(previousTitle, currentTitle, StringComparison.OrdinalIgnoreCase);

        // An unmatched title that a dynamically gated provider may still claim is
        // retried at most once per retry interval.
        internal static bool ShouldRetryUnmatchedDynamicProvider(
            IReadOnlyList<IAircraftSwitchProvider> providers,
            bool selectionAttempted,
            bool providerMatched,
            string previousTitle,
            string currentTitle,
            DateTime nextRetryUtc,
            DateTime nowUtc) =>
            selectionAttempted &&
            !providerMatched &&
            string.Equals(previousTitle, currentTitle, StringComparison.OrdinalIgnoreCase) &&
            nowUtc >= nextRetryUtc &&
            providers.Any(provider => provider.MayMatchAfterStartup(currentTitle));

        /// <summary>
        /// Returns the first provider in list order that matches. With dynamicOnly it skips
        /// providers that say they cannot match the title later, so a retry consults only those
        /// that can. Returns null when none match, including for an empty list.
        /// </summary>
        internal static IAircraftSwitchProvider? MatchAircraftSwitchProvider(
            IReadOnlyList<IAircraftSwitchProvider> providers,
            string aircraftTitle,
            bool dynamicOnly)
        {
            foreach (var provider in providers)
            {
                if (dynamicOnly && !provider.MayMatchAfterStartup(aircraftTitle))
                {
                    continue;
                }
                if (provider.Matches(aircraftTitle))
                {
                    return provider;
                }
            }
            return null;
        }

        /// <summary>
        /// Any difference from the generation read before delivery counts as a new validated
        /// sample, whichever direction the value moved.
        /// </summary>
        internal static bool HasNewValidatedSample(IAircraftSwitchProvider provider, long previousGeneration) =>
            provider.ValidatedSampleGeneration != previousGeneration;

        /// <summary>
        /// Snapshots the provider and its generation, then delivers the data. The validation time
        /// is stamped only if that same provider is still active afterward, so a provider replaced
        /// during delivery cannot refresh the new one's freshness.
        /// </summary>
        private void ForwardClientDataToActiveProvider(SIMCONNECT_RECV_CLIENT_DATA data)
        {
            var provider = _activeProvider;
            if (provider == null)
            {
                return;
            }
            long generation = provider.ValidatedSampleGeneration;
            provider.OnClientData(data);
            if (ReferenceEquals(provider, _activeProvider) && HasNewValidatedSample(provider, generation))
            {
                _activeProviderLastValidatedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Same as the client-data path, but for by-type SimObject replies outside the flight-data
        /// and camera slots.
        /// </summary>
        private void ForwardSimObjectDataToActiveProvider(SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            var provider = _activeProvider;
            if (provider == null)
            {
                return;
            }
            long generation = provider.ValidatedSampleGeneration;
            provider.OnSimObjectData(data);
            if (ReferenceEquals(provider, _activeProvider) && HasNewValidatedSample(provider, generation))
            {
                _activeProviderLastValidatedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Client-data replies from a stale connection are dropped before they reach the provider.
        /// </summary>
        private void SimConnect_OnRecvClientData(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data)
        {
            if (!IsCurrentConnection(sender))
            {
                return;
            }
            ForwardClientDataToActiveProvider(data);
        }

        /// <summary>
        /// Event id 0 is handled as pause. SimStart or SimStop resets readiness and polls at once
        /// instead of waiting for the next tick, so readiness must be earned again through two
        /// positive pairs.
        /// </summary>
        private void SimConnect_OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
        {
            if (!IsCurrentConnection(sender))
            {
                return;
            }
            if (data.uEventID == 0) IsPaused = data.dwData != 0;
            else if (data.uEventID == (uint)EVENTS.SimStart || data.uEventID == (uint)EVENTS.SimStop)
            {
                ResetSessionReadiness();
                var readinessTimer = _readinessTimer;
                if (readinessTimer is not null)
                {
                    QueueSessionReadinessPoll(sender, readinessTimer);
                }
            }
        }

        // === CRITICAL: Route coordinate storage for flight completion detection ===

        public void SetFlightRoute(Melsavio.Models.Flight flight)
        {
            // The route is stored as one immutable record with a volatile write, so IsNearAirport
            // sees the departure, the arrival and both coordinates together.
            ArgumentNullException.ThrowIfNull(flight, nameof(flight));

            // An airport without saved coordinates yields null, and IsNearAirport then falls back
            // to Airport.GetByIcao for it.
            SavedAirportCoordinate? SaveCoordinate(string icao)
            {
                return flight.TryGetSavedAirportCoordinates(icao, out var latitude, out var longitude)
                    ? new SavedAirportCoordinate(icao, latitude, longitude)
                    : null;
            }
            Volatile.Write(ref _savedRouteCoordinates, new SavedRouteCoordinates(
                flight.DepartureAirport,
                flight.ArrivalAirport,
                SaveCoordinate(flight.DepartureAirport),
                SaveCoordinate(flight.ArrivalAirport)));
        }

        // Saved coordinates of the current leg's airports; preferred over the airport database.
        private sealed record SavedAirportCoordinate(
            string Icao, double Latitude, double Longitude);

        /// <summary>
        /// The coordinates are used only while Departure and Arrival equal the expected leg,
        /// ignoring case; a route saved for another leg is ignored.
        /// </summary>
        private sealed record SavedRouteCoordinates(
            string Departure, string Arrival,
            SavedAirportCoordinate? From, SavedAirportCoordinate? To);

        /// <summary>
        /// Starts a new leg with takeoff evidence cleared, and raises FlightStarted.
        /// </summary>
        public void StartFlightTracking(string departureAirport, string arrivalAirport)
        {
            StartFlightTrackingCore(departureAirport, arrivalAirport, false);
        }

        /// <summary>
        /// Starts a leg with takeoff and departure-ground evidence already set, without raising
        /// FlightStarted, so the next confirmed ground contact can complete it.
        /// </summary>
        public void StartResumedFlightTracking(string departureAirport, string arrivalAirport)
        {
            StartFlightTrackingCore(departureAirport, arrivalAirport, true);
        }

        /// <summary>
        /// Does nothing unless the service is connected and ready; a not-ready call is only logged,
        /// not queued. Under _connLock it resets landing and completion evidence, replaces the
        /// request timer with one carrying a fresh id, then sets IsFlightActive. FlightStarted is
        /// raised while the lock is held.
        /// </summary>
        private void StartFlightTrackingCore(string departureAirport, string arrivalAirport, bool restoreValidatedTakeoff)
        {
            lock (_connLock)
            {
                if (_disposed)
                {
                    return;
                }
                if (_simConnect == null || !_isConnected || !IsReadyForFlightStart)
                {
                    Console.WriteLine("⚠️  Simulator session is not ready for flight tracking");
                    return;
                }

                try
                {
                    Console.WriteLine($"🛫 Starting flight tracking...");

                    // Set expected route for completion detection
                    _expectedDepartureAirport = departureAirport;
                    _expectedArrivalAirport = arrivalAirport;
                    // A resumed leg keeps takeoff credit. A new leg must see ground at the
                    // departure and then an airborne frame.
                    _hasValidTakeoff = restoreValidatedTakeoff;
                    _hasValidLanding = false;
                    _postTakeoffGroundFrames = 0;
                    _arrivalGroundFrames = 0;
                    _sawGroundAtDeparture = restoreValidatedTakeoff;
                    System.Threading.Volatile.Write(ref _completionFired, 0);
                    _firstPacketSeen = false;
                    // Manual completion stays unavailable until a frame is published under the new
                    // timer.
                    Volatile.Write(ref _lastFlightSamplePublished, false);
                    // Drop the first post-(re)load packets so detection starts on live data.
                    _publishWarmupLeft = PublishWarmupFrames;
                    // Exceptions from stopping or disposing the old timer are swallowed, so they
                    // cannot prevent the new timer from starting.
                    try { _dataRequestTimer?.Stop(); } catch { }
                    try { _dataRequestTimer?.Dispose(); } catch { }
                    _dataRequestTimer = null;
                    // The new timer's request id replaces the old one immediately, so replies to
                    // the old timer still queued in SimConnect are ignored.
                    _dataRequestTimer = CreateDataRequestTimer();
                    _dataRequestTimer.Start();

                    IsFlightActive = true;
                    OnPropertyChanged(nameof(CanManuallyComplete));

                    Console.WriteLine($"🔄 Real-time flight data tracking started (4Hz updates)");
                    Console.WriteLine($"   Route: {departureAirport} → {arrivalAirport}");
                    Console.WriteLine($"🎯 Flight completion will be detected when:");
                    Console.WriteLine($"   ✈️  Takeoff from {departureAirport}");
                    Console.WriteLine($"   🛬 Landing at {arrivalAirport}");

                    if (!restoreValidatedTakeoff)
                    {
                        FlightStarted?.Invoke(this, new FlightEventArgs(departureAirport, DateTime.UtcNow, false));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"❌ Failed to start flight tracking: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns whether tracking is active after the attempt. The readiness check is repeated
        /// here under the same lock; the nested lock in StartFlightTrackingCore is fine because C#
        /// locks are reentrant on one thread.
        /// </summary>
        public bool TryStartFlightTrackingNow(
            string departureAirport,
            string arrivalAirport)
        {
            lock (_connLock)
            {
                if (_simConnect is null || !_isConnected || !IsReadyForFlightStart)
                {
                    return false;
                }

                StartFlightTracking(departureAirport, arrivalAirport);
                return _isFlightActive;
            }
        }

        /// <summary>
        /// Creates an unstarted 250 ms (4 Hz) timer and publishes its new request id at once, so
        /// replies to the previous id stop matching immediately. For example, generation 3 gives
        /// 0x61000003. The posted work requests data only if this timer is still installed and
        /// nothing was dropped, disconnected or disposed since the tick.
        /// </summary>
        private System.Timers.Timer CreateDataRequestTimer()
        {
            // Every request runs on the SimConnect owner. Generation bits in the
            // request id reject replies to older requests.
            var timer = new System.Timers.Timer(250);
            var requestId = (uint)(
                0x6100_0000 |
                (Interlocked.Increment(ref _requestGeneration) & 0x00ff_ffff));
            Volatile.Write(ref _flightDataRequestId, requestId);
            timer.Elapsed += (_, _) =>
            {
                var connection = _simConnect;
                // Captured on the timer thread, so a drop between the tick and the owner running
                // the post is detected.
                long epoch = Interlocked.Read(ref _connectionEpoch);
                _sdkOwner.TryPost(() =>
                {
                    if (_disposed || _userDisconnected ||
                        _transportDisposeRequested ||
                        !ReferenceEquals(_dataRequestTimer, timer) ||
                        !ReferenceEquals(_simConnect, connection) ||
                        epoch != Interlocked.Read(ref _connectionEpoch))
                    {
                        return;
                    }
                    RequestFlightData(requestId);
                }, _requestWorkKey);
            };
            return timer;
        }

        /// <summary>
        /// Must run on the owner, and requests only while tracking or ready. After 50 failures in a
        /// row (12.5 s at 4 Hz) it calls HandleDrop. The provider read follows in the same tick,
        /// and only while this id is still current, so a superseded timer does not drive the
        /// provider.
        /// </summary>
        private void RequestFlightData(uint requestId)
        {
            if (!_sdkOwner.CheckAccess)
            {
                throw new InvalidOperationException(
                    "SimConnect requests must run on its owner thread.");
            }
            if (_simConnect != null && _isConnected && (IsFlightActive || IsReadyForFlightStart))
            {
                try
                {
                    _simConnect.RequestDataOnSimObjectType(
                        (REQUESTS)requestId,
                        DEFINITIONS.FlightData,
                        0,
                        SIMCONNECT_SIMOBJECT_TYPE.USER);

                    _consecutiveRequestErrors = 0;
                }
                catch (Exception dataEx)
                {
                    _consecutiveRequestErrors++;
                    Console.WriteLine($"⚠️ Data request error #{_consecutiveRequestErrors}: {dataEx.Message}");

                    if (_consecutiveRequestErrors >= 50) // 50 failures = 12.5 seconds at 4Hz
                    {
                        Console.WriteLine($"❌ Too many consecutive data request errors - marking connection lost");
                        HandleDrop("Waiting for MSFS");
                    }
                }

                // Provider aircraft-switch data piggybacks on the same 4 Hz request cadence.
                try
                {
                    // Checked again after the flight-data request, because that request may have
                    // triggered HandleDrop and a teardown.
                    if (_simConnect != null && IsConnected && !_transportDisposeRequested &&
                        (IsFlightActive || IsReadyForFlightStart) &&
                        requestId == Volatile.Read(ref _flightDataRequestId))
                    {
                        _activeProvider?.Request(_simConnect);
                    }
                }
                catch (Exception sex)
                {
                    Console.WriteLine($"⚠️ {_activeProvider?.FamilyId ?? "aircraft"} switch read unavailable: {sex.Message}");
                }
            }
        }

        /// <summary>
        /// Stops polling and clears IsFlightActive without touching leg endpoints or evidence.
        /// Replies still queued for the old id are dropped because _dataRequestTimer is null.
        /// CompleteManualCompletion calls it after a successful end.
        /// </summary>
        public void StopFlightTracking()
        {
            _dataRequestTimer?.Stop();
            _dataRequestTimer?.Dispose();
            _dataRequestTimer = null;

            IsFlightActive = false;

            Console.WriteLine($"🛑 Flight tracking stopped");
        }

        /// <summary>
        /// Stops tracking but keeps the expected endpoints and the takeoff evidence, so
        /// ResumeFlightTrackingAfterSecureMutationFailure can restart the same leg. Pending resume
        /// data is cleared, so returning readiness does not restart the leg on its own.
        /// </summary>
        public void PauseFlightTrackingForRestart()
        {
            lock (_connLock)
            {
                try { _dataRequestTimer?.Stop(); } catch { }
                try { _dataRequestTimer?.Dispose(); } catch { }
                _dataRequestTimer = null;
                // The caller preserves the original leg endpoints for a failed mutation.
                // Clear the separate restore/resume bookkeeping, never Expected*.
                _pendingStartDeparture = null;
                _pendingStartArrival = null;
                _pendingResumeTracking = false;
                _pendingValidatedTakeoffRestore = false;
                IsFlightActive = false;
            }
            Console.WriteLine($"⏸️ Flight tracking paused for a secure restart");
        }

        /// <summary>
        /// Restarts polling for the stored leg without touching takeoff, landing or completion
        /// evidence. With no stored leg it does nothing. If the service is not ready, the leg is
        /// queued as a pending resume, and ActivatePendingTrackingIfReady calls back here once
        /// readiness returns. Warmup frames are dropped again before detection continues.
        /// </summary>
        public void ResumeFlightTrackingAfterSecureMutationFailure()
        {
            lock (_connLock)
            {
                if (string.IsNullOrWhiteSpace(_expectedDepartureAirport) ||
                    string.IsNullOrWhiteSpace(_expectedArrivalAirport))
                {
                    return;
                }
                if (_simConnect == null || !_isConnected || !IsReadyForFlightStart)
                {
                    // Not ready yet: keep the leg pending and resume it once readiness returns.
                    _pendingStartDeparture = _expectedDepartureAirport;
                    _pendingStartArrival = _expectedArrivalAirport;
                    _pendingResumeTracking = true;
                    _pendingValidatedTakeoffRestore = false;
                    IsFlightActive = false;
                    return;
                }
                try { _dataRequestTimer?.Stop(); } catch { }
                try { _dataRequestTimer?.Dispose(); } catch { }
                _dataRequestTimer = CreateDataRequestTimer();
                _publishWarmupLeft = PublishWarmupFrames;
                IsFlightActive = true;
                _dataRequestTimer.Start();
            }
            Console.WriteLine($"▶️ Secure mutation failed; resumed the existing flight without resetting takeoff evidence");
        }

        /// <summary>
        /// Grants departure and takeoff credit directly, so later on-ground frames near the arrival
        /// confirm a landing and manual completion can become available.
        /// </summary>
        public void MarkTakeoffValidated()
        {
            _sawGroundAtDeparture = true;
            _hasValidTakeoff = true;
            OnPropertyChanged(nameof(CanManuallyComplete));
            Console.WriteLine($"   ↩️  Takeoff validated for resumed/late-detected in-progress flight (landing will complete the leg)");
        }

        // Transient on-demand position read; does not touch IsFlightActive or notifications.
        private sealed class PositionProbe
        {
            /// <summary>
            /// Continuations run asynchronously, so completing the probe from the frame handler
            /// does not run the awaiting caller inline on the owner.
            /// </summary>
            public TaskCompletionSource<FlightData?> Completion { get; } = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// A field rather than a property, so it can be passed by ref to
            /// PositionProbeWarmupComplete, which decrements it with Interlocked.
            /// </summary>
            public int WarmupFramesLeft;

            public PositionProbe(int warmupFrames) => WarmupFramesLeft = warmupFrames;
        }

        /// <summary>
        /// Returns a fresh position without starting tracking. If tracking is active, the current
        /// sample is returned at once. Otherwise a probe is installed and, if no request timer
        /// exists, a temporary one is started. The result counts only if the probe completed before
        /// timeoutMs with readiness still holding at the same readiness epoch; otherwise null. Nine
        /// accepted frames at 4 Hz take about 2.25 s of the default 5000 ms.
        /// </summary>
        public async Task<FlightData?> QueryPositionAsync(int timeoutMs = 5000)
        {
            await _positionProbeGate.WaitAsync();
            PositionProbe? probe = null;
            System.Timers.Timer? myTimer = null;
            long readinessEpoch = 0;
            try
            {
                lock (_connLock)
                {
                    if (!_isConnected || _simConnect == null || !IsReadyForFlightStart)
                    {
                        return null;
                    }
                    readinessEpoch = Interlocked.Read(ref _sessionReadinessEpoch);
                    // Live tracking already provides the latest sample.
                    if (IsFlightActive)
                    {
                        return CurrentFlightData;
                    }

                    // If tracking is NOT active, briefly poll data on demand.
                    probe = new PositionProbe(PositionProbeWarmupFrames);
                    // Replaces any earlier probe. The finally block clears the field only if it
                    // still holds this probe.
                    Interlocked.Exchange(ref _positionProbe, probe);
                    if (_dataRequestTimer == null)
                    {
                        myTimer = CreateDataRequestTimer();
                        _dataRequestTimer = myTimer;
                        myTimer.Start();
                    }
                }

                // A readiness drop completes the probe with null, which ends the wait early and
                // returns null.
                var completed = await Task.WhenAny(
                    probe.Completion.Task, Task.Delay(timeoutMs));
                return completed == probe.Completion.Task &&
                       IsReadyForFlightStart &&
                       readinessEpoch == Interlocked.Read(ref _sessionReadinessEpoch)
                    ? probe.Completion.Task.Result
                    : null;
            }
            finally
            {
                if (probe != null)
                {
                    Interlocked.CompareExchange(ref _positionProbe, null, probe);
                }
                // The temporary timer is removed only if tracking did not take over meanwhile. A
                // tracking start installs its own timer, so the reference check fails and that
                // timer stays.
                lock (_connLock)
                {
                    if (myTimer != null && !IsFlightActive && ReferenceEquals(_dataRequestTimer, myTimer))
                    {
                        _dataRequestTimer = null;
                        try { myTimer.Stop(); myTimer.Dispose(); } catch { }
                    }
                }
                _positionProbeGate.Release();
            }
        }

        /// <summary>
        /// Registers the flight-data definition on the current handle. SimConnect fills
        /// SimConnectStruct in definition order, so the order of fields here must match the
        /// struct's layout, and any added field belongs at the same position in both. Failures are
        /// only logged, leaving the connection without flight data.
        /// </summary>
        private void SetupDataDefinitions()
        {
            if (_simConnect == null) return;

            try
            {
                // === CRITICAL SIMCONNECT DATA STRUCTURE DEFINITION ===
                Console.WriteLine($"🔧 Setting up data definitions (48 fields)...");

                // Basic flight data - using long names as per documentation
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AIRSPEED TRUE", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AIRSPEED MACH", "mach", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AMBIENT TEMPERATURE", "celsius", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AMBIENT PRESSURE", "millibars", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TOTAL WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);

                // Fuel and engine data
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "FUEL TOTAL QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "ENG FUEL FLOW GPH:1", "gallons per hour", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);

                // Aircraft control surfaces and orientation
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);

                // Wind and environment
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AMBIENT WIND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "AMBIENT WIND DIRECTION", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);

                // Aircraft status and warnings
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "SIM ON GROUND", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "G FORCE", "gforce", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "OVERSPEED WARNING", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "STALL WARNING", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);

                // Aircraft lights and systems
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "LIGHT NAV ON", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "LIGHT BEACON ON", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "LIGHT TAXI ON", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "LIGHT STROBE ON", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                // The transponder state variable name depends on the simulator generation.
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData,
                    TransponderStateSimVarFor(_simulatorFamily), null,
                    SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TRANSPONDER AVAILABLE", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "FLAPS HANDLE INDEX", null, SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "GEAR HANDLE POSITION", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "SPOILERS ARMED", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "SPOILERS HANDLE POSITION", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "IS SLEW ACTIVE", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "SIMULATION RATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);

                // Engines
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TURB ENG N1:1", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TURB ENG N1:2", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TURB ENG N1:3", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TURB ENG N1:4", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "NUMBER OF ENGINES", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "GENERAL ENG COMBUSTION:1", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "GENERAL ENG COMBUSTION:2", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "GENERAL ENG COMBUSTION:3", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "GENERAL ENG COMBUSTION:4", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "FUEL TOTAL CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "CABIN SEATBELTS ALERT SWITCH", null, SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "INDICATED ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);

                // Gear
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "GEAR TOTAL PCT EXTENDED", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "IS GEAR RETRACTABLE", "bool", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "IS GEAR FLOATS", "bool", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);

                // === RADIO AND TRANSPONDER DATA ===
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "COM ACTIVE FREQUENCY:1", "MHz", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "COM ACTIVE FREQUENCY:2", "MHz", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "TRANSPONDER CODE:1", "BCO16", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);

                // The camera state rides in every frame, so the frame handler can reject
                // non-flight frames without waiting for the readiness poll.
                _simConnect.AddToDataDefinition(DEFINITIONS.FlightData, "CAMERA STATE", "enum", SIMCONNECT_DATATYPE.INT32, 0, SimConnect.SIMCONNECT_UNUSED);

                // Register the structure - this is the critical step
                _simConnect.RegisterDataDefineStruct<SimConnectStruct>(DEFINITIONS.FlightData);

                Console.WriteLine($"✅ SimConnect data definitions registered ({typeof(SimConnectStruct).GetFields().Length} fields)");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Failed to define SimConnect data structure: {ex.Message}");
            }
        }

        /// <summary>
        /// Handlers are attached once per connection object. Each handler starts with
        /// IsCurrentConnection, so a handle that is being replaced cannot change service state.
        /// </summary>
        private void SetupEventHandlers()
        {
            if (_simConnect == null) return;

            _simConnect.OnRecvOpen += SimConnect_OnRecvOpen;
            _simConnect.OnRecvQuit += SimConnect_OnRecvQuit;
            _simConnect.OnRecvException += SimConnect_OnRecvException;
            _simConnect.OnRecvSimobjectDataBytype += SimConnect_OnRecvSimobjectDataBytype;
            _simConnect.OnRecvClientData += SimConnect_OnRecvClientData;
            _simConnect.OnRecvEvent += SimConnect_OnRecvEvent;
            _simConnect.OnRecvSystemState += SimConnect_OnRecvSystemState;
        }

        // === CRITICAL: Connection Management ===

        private bool IsCurrentConnection(SimConnect? sender) =>
            _sdkOwner.CheckAccess &&
            ReferenceEquals(sender, _simConnect) &&
            !_disposed && !_userDisconnected && !_transportDisposeRequested && _pumpRunning &&
            _activeConnectionEpoch == Interlocked.Read(ref _connectionEpoch);

        /// <summary>
        /// Only clears the user-disconnect flag and starts the monitor. It returns true at once,
        /// before any connection exists, and returns false only after Dispose.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            lock (_connLock)
            {
                if (_disposed)
                {
                    return Task.FromResult(false);
                }
                // Clearing the flag first re-enables monitor attempts and HandleDrop restarts
                // after an earlier Disconnect.
                _userDisconnected = false;
                StartConnectionMonitor();
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Starts the background monitor that attempts a connection on the SimConnect
        /// owner every 4 seconds. Idempotent while a live monitor is running.
        /// </summary>
        public void StartConnectionMonitor()
        {
            CancellationToken token;
            lock (_connLock)
            {
                if (_disposed)
                {
                    return;
                }
                // An existing loop counts as live only if it has not finished and its token is not
                // cancelled. Otherwise a new token and loop replace it.
                if (_monitorTask is { IsCompleted: false } && _monitorCts?.IsCancellationRequested == false)
                {
                    return;
                }
                _monitorCts = new CancellationTokenSource();
                token = _monitorCts.Token;
                _monitorTask = Task.Run(() => ConnectionMonitorLoopAsync(token), token);
            }
        }

        /// <summary>
        /// Posts one connect check to the owner every 4 s. The check runs on the owner, so the loop
        /// itself never touches SimConnect. Cancellation during the delay ends the loop.
        /// </summary>
        private async Task ConnectionMonitorLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && !_disposed)
            {
                try
                {
                    _sdkOwner.TryPost(() =>
                    {
                        // Once connected, disposed or user-disconnected there is nothing to do,
                        // but the loop keeps ticking.
                        if (token.IsCancellationRequested || _disposed ||
                            IsConnected || _userDisconnected)
                        {
                            return;
                        }

                        // An open that never completed is discarded before a fresh attempt.
                        if (_connectInProgress &&
                            _connectAttemptStartedUtc != DateTime.MinValue &&
                            DateTime.UtcNow - _connectAttemptStartedUtc >= ConnectionOpenTimeout)
                        {
                            Console.WriteLine("⚠️  SimConnect open timed out; retrying with a fresh connection");
                            DisposePendingConnectionTransport();
                        }

                        if (_connectInProgress)
                        {
                            return;
                        }
                        try { Connect(); }
                        catch
                        {
                            // A failed attempt retries on this same loop cadence.
                        }
                    }, _monitorWorkKey);
                }
                catch
                {
                    // Next attempt in 4s.
                }
                try
                {
                    await Task.Delay(4000, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Owner-only. It first discards any pending transport and gives up if that teardown must
        /// wait for a running receive. The new SimConnect object is installed only if the epoch
        /// captured at entry is unchanged and no disconnect or dispose happened; otherwise it is
        /// disposed. The connection becomes live only later, in OnRecvOpen.
        /// </summary>
        private bool Connect()
        {
            if (!_sdkOwner.CheckAccess)
            {
                throw new InvalidOperationException(
                    "SimConnect must be opened by its owner thread.");
            }
            // Captured before opening, so a drop or disconnect that happens while the constructor
            // runs causes this object to be discarded.
            long connectionEpoch = Interlocked.Read(ref _connectionEpoch);
            try
            {
                Console.WriteLine("🚁 Attempting to connect to Microsoft Flight Simulator...");

                // Prevent orphan SimConnect sessions.
                if (!DisposePendingConnectionTransport())
                {
                    return false;
                }
                if (_disposed || _userDisconnected)
                {
                    return false;
                }

                // Set before the constructor runs, so the monitor's open-timeout check can see an
                // attempt that never reports open.
                _connectInProgress = true;
                _connectAttemptStartedUtc = DateTime.UtcNow;
                var connection = new SimConnect("Melsavio", IntPtr.Zero, WM_USER_SIMCONNECT, null, 0);

                // === CRITICAL: Timer must be stored in field and started ===
                bool discardedDuringOpen = false;
                lock (_connLock)
                {
                    if (_disposed || _userDisconnected ||
                        connectionEpoch != Interlocked.Read(ref _connectionEpoch))
                    {
                        _connectInProgress = false;
                        _connectAttemptStartedUtc = DateTime.MinValue;
                        discardedDuringOpen = true;
                    }
                    else
                    {
                        _simConnect = connection;
                        _activeConnectionEpoch = connectionEpoch;
                        SetupEventHandlers();

                        Console.WriteLine($"🔄 Starting CRITICAL message processing timer...");

                        // AutoReset is false, so the timer fires once per Start. It is started
                        // again only by the re-arm callback given to TryPost, which keeps pump
                        // ticks from piling up.
                        var messageTimer = new System.Timers.Timer(50) { AutoReset = false }; // 20Hz
                        _messageTimer = messageTimer;
                        _pumpRunning = true;
                        messageTimer.Elapsed += (s, e) =>
                        {
                            // Every receive runs as a same-owner operation, so a timer
                            // cannot touch a disposed transport.
                            _sdkOwner.TryPost(() =>
                            {
                                // Posts from a replaced timer, handle or epoch are dropped without
                                // touching _pumpBusy.
                                if (!_pumpRunning || !ReferenceEquals(_messageTimer, messageTimer) ||
                                    !ReferenceEquals(_simConnect, connection) ||
                                    connectionEpoch != Interlocked.Read(ref _connectionEpoch))
                                {
                                    return;
                                }
                                // Claiming _pumpBusy marks a receive in progress, and teardown
                                // will not dispose the handle while it is 1.
                                if (Interlocked.Exchange(ref _pumpBusy, 1) == 1)
                                {
                                    return;
                                }
                                // Checked again after the claim, because a teardown request may
                                // have landed between the first check and the claim.
                                if (!_pumpRunning || !ReferenceEquals(_messageTimer, messageTimer) ||
                                    !ReferenceEquals(_simConnect, connection))
                                {
                                    Interlocked.Exchange(ref _pumpBusy, 0);
                                    return;
                                }
                                try
                                {
                                    connection.ReceiveMessage();
                                    _consecutiveMsgPumpErrors = 0;
                                }
                                catch (Exception ex)
                                {
                                    _consecutiveMsgPumpErrors++;
                                    Console.WriteLine($"❌ Message processing error #{_consecutiveMsgPumpErrors}: {ex.Message}");

                                    // Forty failures in a row, about 2 s at 20 Hz, count as a lost
                                    // connection, but only once the connection has gone live.
                                    if (_consecutiveMsgPumpErrors >= 40 && IsConnected) // ~2 seconds at 20 Hz
                                    {
                                        HandleDrop("Waiting for MSFS");
                                    }
                                }
                                finally
                                {
                                    Interlocked.Exchange(ref _pumpBusy, 0);
                                    // A teardown requested during this receive was deferred, and
                                    // it completes here now that the receive has returned.
                                    if (_transportDisposeRequested)
                                    {
                                        TryCompleteConnectionTransportTeardown();
                                    }
                                }
                            }, messageTimer, () =>
                            {
                                // Re-arm only for the same live connection generation.
                                if (!_disposed && _pumpRunning && !_transportDisposeRequested &&
                                    ReferenceEquals(_messageTimer, messageTimer) &&
                                    ReferenceEquals(_simConnect, connection) &&
                                    connectionEpoch == Interlocked.Read(ref _connectionEpoch))
                                {
                                    try { messageTimer.Start(); }
                                    catch { /* superseded/disposed teardown wins */ }
                                }
                            });
                        };
                        messageTimer.Start();
                    }
                }
                // Disposed outside the lock. No handlers were attached to it because it was never
                // installed.
                if (discardedDuringOpen)
                {
                    try { connection.Dispose(); } catch { }
                    return false;
                }

                Console.WriteLine($"✅ Message processing timer started at 20Hz");
                Console.WriteLine($"✅ SimConnect connection initiated successfully");
                Console.WriteLine($"   📡 Waiting for Microsoft Flight Simulator to respond...");
                Console.WriteLine($"   💡 Make sure MSFS is running and Developer Mode is enabled");
                return true;
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                Console.WriteLine($"❌ SimConnect COM Exception: {comEx.Message}");
                Console.WriteLine($"   Error Code: 0x{comEx.HResult:X8}");

                // Common SimConnect error codes
                switch ((uint)comEx.HResult)
                {
                    case 0x80040154: // REGDB_E_CLASSNOTREG
                        Console.WriteLine($"   💡 Class not registered - MSFS not running or SimConnect not available");
                        Console.WriteLine($"   🎮 Please start MSFS and ensure Developer Mode is enabled");
                        break;
                    case 0x80070002: // ERROR_FILE_NOT_FOUND
                        Console.WriteLine($"   💡 SimConnect.dll not found - check DLL installation");
                        break;
                    default:
                        Console.WriteLine($"   💡 Unknown COM error: {comEx.Message}");
                        break;
                }

                // Tears down a transport that never went live and reports the loss if one was
                // live. The monitor retries on its next tick.
                HandleConnectionFailure();
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ SimConnect connection failed: {ex.Message}");
                Console.WriteLine($"   Exception type: {ex.GetType().Name}");
                HandleConnectionFailure();
                return false;
            }
        }

        /// <summary>
        /// Tears down a transport that has not (or no longer) reported a live connection.
        /// A live connection is left untouched.
        /// </summary>
        private bool DisposePendingConnectionTransport()
        {
            // Returns false both for a live connection and for a teardown deferred behind a
            // running receive. It returns true only when the transport was fully torn down now.
            if (IsConnected)
            {
                return false;
            }
            return RequestConnectionTransportTeardown();
        }

        // A pump still inside ReceiveMessage keeps its SimConnect handle live; the
        // teardown then completes from that pump's own finally block.
        private bool RequestConnectionTransportTeardown()
        {
            // Setting the flag first blocks new requests and pump work at once. The dispose itself
            // happens either right here on the owner, or later from the pump's finally block or a
            // posted teardown.
            _transportDisposeRequested = true;
            _pumpRunning = false;
            var timer = _messageTimer;
            try
            {
                timer?.Stop();
            }
            catch
            {
                // A new callback may race this stop; the teardown flag still wins.
            }
            try
            {
                _readinessTimer?.Stop();
            }
            catch
            {
                // A racing timer callback observes the disposed connection and no-ops.
            }
            // Teardown completes synchronously only on the owner with no receive running.
            // Otherwise it is posted, and the post does nothing if the handle changed in the
            // meantime.
            if (_sdkOwner.CheckAccess && Interlocked.CompareExchange(ref _pumpBusy, 0, 0) == 0)
            {
                return TryCompleteConnectionTransportTeardown();
            }

            var connection = _simConnect;
            _sdkOwner.TryPost(() =>
            {
                if (ReferenceEquals(_simConnect, connection) && _transportDisposeRequested)
                {
                    TryCompleteConnectionTransportTeardown();
                }
            }, _teardownWorkKey);
            return false;
        }

        /// <summary>
        /// Owner-only final step, deferred while a receive runs. A connection that is live again,
        /// with no user disconnect or dispose, is kept: the request is withdrawn and the pump
        /// re-armed. Otherwise it swaps out and disposes the pump timer, readiness timer and
        /// handle, resets readiness, detaches the provider and clears selection and connect-attempt
        /// state. Returns true only when it disposed.
        /// </summary>
        private bool TryCompleteConnectionTransportTeardown()
        {
            if (!_sdkOwner.CheckAccess)
            {
                throw new InvalidOperationException(
                    "SimConnect must be disposed by its owner thread.");
            }
            if (Interlocked.CompareExchange(ref _pumpBusy, 0, 0) == 1)
            {
                return false;
            }
            if (IsConnected && !_userDisconnected && !_disposed)
            {
                _transportDisposeRequested = false;
                _pumpRunning = true;
                try { _messageTimer?.Start(); }
                catch { /* a racing connect has already installed its own timer */ }
                return false;
            }

            // Each Exchange detaches the object from its field first, so later callbacks see null
            // or a different reference and stop.
            var timer = Interlocked.Exchange(ref _messageTimer, null);
            var connection = Interlocked.Exchange(ref _simConnect, null);
            var readinessTimer = Interlocked.Exchange(ref _readinessTimer, null);
            _transportDisposeRequested = false;
            try
            {
                timer?.Dispose();
            }
            catch
            {
                // The process may already be shutting down while the timer queue drains.
            }
            try
            {
                readinessTimer?.Dispose();
            }
            catch
            {
                // Process shutdown may already have drained the timer queue.
            }

            try
            {
                connection?.Dispose();
            }
            catch
            {
                // COM teardown benignly fails while the process is exiting.
            }

            // Runs after the handle is gone, so readiness cannot remain true for a closed
            // transport.
            ResetSessionReadiness();
            // Detach the provider from the closed transport.
            _activeProvider?.Detach();
            _activeProvider = null;
            _lastProviderTitle = string.Empty;
            _providerSelectionAttempted = false;
            _activeProviderLastValidatedUtc = DateTime.MinValue;
            _nextDynamicProviderRetryUtc = DateTime.MinValue;

            _connectInProgress = false;
            _connectAttemptStartedUtc = DateTime.MinValue;
            return true;
        }

        // An open that does not complete within this time is discarded and retried.
        private static readonly TimeSpan ConnectionOpenTimeout = TimeSpan.FromSeconds(12);
        /// <summary>
        /// Set when a SimConnect object is created, and cleared on open, failure or teardown.
        /// MinValue means no attempt is being timed.
        /// </summary>
        private DateTime _connectAttemptStartedUtc = DateTime.MinValue;

        // === CRITICAL: Event Handlers ===

        private void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            if (!IsCurrentConnection(sender))
            {
                return;
            }
            // Drop the first frames after a (re)load.
            _publishWarmupLeft = PublishWarmupFrames;
            // Pause_EX1 reports 0 (unpaused) / non-zero (paused).
            try
            {
                _simConnect?.SubscribeToSystemEvent(EVENTS.PauseEx1, "Pause_EX1");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️  Pause_EX1 subscribe failed: {ex.Message}");
            }
            var appName = data.szApplicationName ?? "Microsoft Flight Simulator";
            // A name containing "2024", or a major version of 12 or higher, selects "msfs-2024";
            // major 11 with no "2024" in the name selects "msfs-2020". This must run before
            // SetupDataDefinitions, which reads the family.
            _simulatorFamily = appName.Contains("2024", StringComparison.OrdinalIgnoreCase) ||
                data.dwApplicationVersionMajor >= 12
                    ? "msfs-2024"
                    : "msfs-2020";
            SetupDataDefinitions();
            // Checked again after definition setup, so a connection superseded in the meantime
            // never becomes IsConnected.
            if (!IsCurrentConnection(sender))
            {
                return;
            }
            IsConnected = true;
            try { StartSessionReadinessMonitor(sender); }
            catch (Exception readinessException)
            {
                ResetSessionReadiness();
                Console.WriteLine($"[simulator readiness] {DateTime.UtcNow:O} initialization unavailable: {readinessException.Message}");
            }
            _connectInProgress = false;
            _connectAttemptStartedUtc = DateTime.MinValue;
            ConnectionChanged?.Invoke(this, new ConnectionEventArgs(true, $"Connected to {appName}"));

            Console.WriteLine($"🎯 REAL SimConnect connected successfully!");
            Console.WriteLine($"   📡 Connected to: {appName}");
            Console.WriteLine($"   🔢 Version: {data.dwApplicationVersionMajor}.{data.dwApplicationVersionMinor}.{data.dwApplicationBuildMajor}.{data.dwApplicationBuildMinor}");
            Console.WriteLine($"   🔢 SimConnect: {data.dwSimConnectVersionMajor}.{data.dwSimConnectVersionMinor}");
            Console.WriteLine($"   🚁 Real-time flight data now available");
            if (!IsCurrentConnection(sender))
            {
                return;
            }
            ActivatePendingTrackingIfReady();
        }

        /// <summary>
        /// Consumes the pending leg once, clearing the fields before acting. A pending resume goes
        /// through ResumeFlightTrackingAfterSecureMutationFailure and keeps its evidence; otherwise
        /// a start runs with the stored takeoff-restore flag. With no complete pending leg, only
        /// the flags are cleared.
        /// </summary>
        private void ActivatePendingTrackingIfReady()
        {
            if (!IsReadyForFlightStart)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(_pendingStartDeparture) && !string.IsNullOrWhiteSpace(_pendingStartArrival))
            {
                var dep = _pendingStartDeparture;
                var arr = _pendingStartArrival;
                var resume = _pendingResumeTracking;
                var restoreTakeoff = _pendingValidatedTakeoffRestore;
                _pendingStartDeparture = null;
                _pendingStartArrival = null;
                _pendingResumeTracking = false;
                _pendingValidatedTakeoffRestore = false;
                if (resume)
                {
                    ResumeFlightTrackingAfterSecureMutationFailure();
                    Console.WriteLine($"   ↩️  Resumed interrupted leg without resetting evidence: {dep} → {arr}");
                }
                else
                {
                    Console.WriteLine($"   ▶️ Starting deferred tracking: {dep} → {arr}");
                    StartFlightTrackingCore(dep, arr, restoreTakeoff);
                }
            }
            else
            {
                _pendingResumeTracking = false;
                _pendingValidatedTakeoffRestore = false;
            }
        }

        // Read-and-decrement one thread-safe countdown. True only after the
        // caller has observed every required post-transition frame.
        internal static bool PositionProbeWarmupComplete(ref int framesLeft)
        {
            while (true)
            {
                int snapshot = Volatile.Read(ref framesLeft);
                if (snapshot <= 0)
                {
                    return true;
                }
                // Compare-and-swap loop: a lost race rereads and retries, so concurrent callers
                // each consume exactly one frame. Starting from 2, the first call goes 2 to 1
                // (false), the second 1 to 0 (false), and the third sees 0 and returns true.
                if (Interlocked.CompareExchange(ref framesLeft, snapshot - 1, snapshot) == snapshot)
                {
                    return false;
                }
            }
        }

        // Sanity gate against torn or garbled frames.
        private static bool IsPlausibleFrame(FlightData d)
        {
            // A NaN or infinite value in any position, attitude or detection field rejects the
            // whole frame.
            static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
            if (!Finite(d.Latitude) || !Finite(d.Longitude) || !Finite(d.Altitude) ||
                !Finite(d.AltitudeAgl) || !Finite(d.PitchAngle) || !Finite(d.BankAngle) ||
                !Finite(d.GForce) || !Finite(d.AirspeedIndicated) || !Finite(d.VerticalSpeed) ||
                !Finite(d.GroundSpeed))
            {
                return false;
            }

            // A placeholder position of an unloaded aircraft is never a real flight.
            if (Melsavio.Services.CareerAuthorityService
                    .IsSimulatorPlaceholderPosition(d.Latitude, d.Longitude))
            {
                return false;
            }
            // Physically possible ranges for a real airliner frame.
            if (d.Altitude < -1500 || d.Altitude > 70000) return false;
            if (Math.Abs(d.VerticalSpeed) > 15000) return false;
            if (Math.Abs(d.PitchAngle) > 60 || Math.Abs(d.BankAngle) > 90) return false;
            if (d.GForce < -4 || d.GForce > 8) return false;
            return true;
        }

        private void SimConnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            if (!IsCurrentConnection(sender))
            {
                return;
            }
            Console.WriteLine($"📴 Microsoft Flight Simulator closed - SimConnect disconnected");
            // Handled like any other drop: a tracked leg is kept for resumption and the monitor
            // restarts.
            HandleDrop("Waiting for MSFS");
        }

        private void SimConnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            if (!IsCurrentConnection(sender))
            {
                return;
            }
            // Exception reports are only logged. They change neither connection nor tracking
            // state.
            string exceptionName = Enum.GetName(typeof(SIMCONNECT_EXCEPTION), data.dwException) ?? "Unknown";
            Console.WriteLine($"⚠️  SimConnect Exception: {exceptionName} (Index: {data.dwIndex})");
        }

        private void SimConnect_OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            if (!IsCurrentConnection(sender))
            {
                return;
            }

            // The top byte of the request id routes the reply: 0x62 to the readiness camera
            // handler, 0x61 to flight data, anything else to the active provider.
            uint requestSlot = data.dwRequestID & 0xff00_0000u;
            if (requestSlot == 0x6200_0000u)
            {
                ReceiveSessionCamera(sender, data);
                return;
            }

            // Provider data reads share the timer cadence but never the FlightData slot.
            if (requestSlot != 0x6100_0000u)
            {
                ForwardSimObjectDataToActiveProvider(data);
                return;
            }

            // Only the id of the currently installed timer is accepted. Replies for a replaced or
            // stopped timer are dropped.
            if (_dataRequestTimer != null && data.dwRequestID == Volatile.Read(ref _flightDataRequestId))
            {
                // Stale packets may sit in SimConnect's queue until the pump runs.
                if (!IsFlightActive && !IsReadyForFlightStart)
                {
                    return;
                }
                try
                {
                    // Frames smaller than the struct's marshaled size are dropped before the cast.
                    if ((long)data.dwSize < Marshal.SizeOf<SimConnectStruct>())
                    {
                        Console.WriteLine($"⚠️  Dropped undersized telemetry frame: dwSize={data.dwSize}, expected >= {Marshal.SizeOf<SimConnectStruct>()}");
                        return;
                    }
                    var simData = (SimConnectStruct)data.dwData[0];
                    // A frame whose camera is not a loaded-flight state ends readiness at once,
                    // clears the ground counters and the landing flag, and re-arms warmup.
                    // IsFlightActive and takeoff evidence stay as they were.
                    if (!IsLoadedFlightCamera(simData.CameraState, _simulatorFamily))
                    {
                        Volatile.Write(ref _lastFlightSamplePublished, false);
                        _postTakeoffGroundFrames = 0;
                        _arrivalGroundFrames = 0;
                        _hasValidLanding = false;
                        ResetSessionReadiness();
                        CurrentFlightData = null;
                        OnPropertyChanged(nameof(CanManuallyComplete));
                        // Require fresh post-reload frames before live tracking warms up again.
                        _publishWarmupLeft = PublishWarmupFrames;
                        return;
                    }
                    // While readiness is false, only an active and paused flight is processed. An
                    // unpaused flight waits until readiness returns.
                    if (!IsReadyForFlightStart && (!IsFlightActive || !IsPaused))
                    {
                        // Only an active, paused flight may continue while readiness is expired.
                        return;
                    }
                    var acTitle = simData.Title?.Trim() ?? "";

                    // An aircraft change outside an active flight restarts provider
                    // selection and session readiness.
                    if (!IsFlightActive && _providerSelectionAttempted &&
                        !string.Equals(_lastProviderTitle, acTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        // Outside a flight, a new title detaches the provider and resets
                        // readiness, so two fresh positive pairs are needed with the new aircraft
                        // before tracking can start. During an active flight a title change
                        // reselects the provider below instead.
                        _activeProvider?.Detach();
                        _activeProvider = null;
                        _providerSelectionAttempted = false;
                        ResetSessionReadiness();
                        return;
                    }

                    var now = DateTime.UtcNow;
                    bool selectionChanged = ShouldReselectAircraftSwitchProvider(
                        _providerSelectionAttempted, _lastProviderTitle, acTitle);
                    // A retry runs only when the title is unchanged, nothing matched, and the
                    // backoff time has passed.
                    bool dynamicRetryDue = !selectionChanged &&
                        ShouldRetryUnmatchedDynamicProvider(
                            _providers,
                            _providerSelectionAttempted,
                            _activeProvider is not null,
                            _lastProviderTitle,
                            acTitle,
                            _nextDynamicProviderRetryUtc,
                            now);
                    if (selectionChanged || dynamicRetryDue)
                    {
                        if (selectionChanged)
                        {
                            _providerSelectionAttempted = true;
                            _lastProviderTitle = acTitle;
                            _activeProvider?.Detach();
                            _activeProvider = null;
                            _activeProviderLastValidatedUtc = DateTime.MinValue;
                        }
                        // On a retry, only providers that say they may still match after startup
                        // are consulted.
                        _activeProvider = MatchAircraftSwitchProvider(_providers, acTitle, dynamicRetryDue);
                        // Backoff applies only to an unmatched title a dynamic provider may still claim.
                        bool dynamicCandidate = _providers.Any(
                            provider => provider.MayMatchAfterStartup(acTitle));
                        // An unmatched title at time t that some provider may still claim gets its
                        // next retry no earlier than t+2 s. A match, or a title no provider can
                        // claim, clears the backoff.
                        _nextDynamicProviderRetryUtc =
                            _activeProvider is null && dynamicCandidate
                                ? now + DynamicProviderRetryInterval
                                : DateTime.MinValue;

                        // Diagnostics log only on a selection change or retry match,
                        // never once per 4Hz frame.
                        if (selectionChanged || _activeProvider is not null)
                        {
                            CabinAudioDiagnostics.Write(
                                "provider",
                                _activeProvider is null
                                    ? $"No authentic provider matched title='{acTitle}'"
                                    : $"Matched {_activeProvider.FamilyId} for title='{acTitle}'");
                        }
                        // Attach failures are only logged and the provider stays selected. Until
                        // it reports a validated sample its values are not merged, except for
                        // Ifly737MaxSwitchProvider.
                        if (_activeProvider != null && _simConnect != null)
                        {
                            try
                            {
                                _activeProvider.Attach(_simConnect);
                                Console.WriteLine($"   [aircraft compatibility] matched {_activeProvider.FamilyId}");
                            }
                            catch (Exception sex)
                            {
                                Console.WriteLine($"   [{_activeProvider.FamilyId}] switch attach unavailable: {sex.Message}");
                            }
                        }
                    }
                    // Null here means each switch uses a stock or unavailable value. A matched
                    // provider without a fresh sample marks the frame
                    // ProviderMatchedButUnconfirmed.
                    var authenticSwitches = ReadAuthenticSwitchStateForMerge(
                        _activeProvider, _activeProviderLastValidatedUtc, DateTime.UtcNow);
                    bool providerMatched = _activeProvider is not null;
                    // When a provider matched but does not allow stock fallback, each switch
                    // without an authentic value reads false and is marked unavailable. With no
                    // provider at all, stock values are used and are available.
                    bool allowStockFallback = _activeProvider?.UseStockForUnavailableFields == true;
                    var transponder = ResolveTransponderState(
                        providerMatched,
                        authenticSwitches?.TransponderOn,
                        simData.TransponderState,
                        simData.TransponderAvailable == 1,
                        allowStockFallback);
                    var landingLight = ResolveLandingLightState(
                        authenticSwitches?.LandingLightsOn,
                        switchProbeOn: false,
                        switchProbeAvailable: false,
                        switchProbeVerified: false);

                    // Convert SimConnect data to our format
                    var convertedData = new FlightData
                    {
                        IsInFlightSession = true,
                        SimulatorSessionEpoch = Interlocked.Read(ref _sessionReadinessEpoch),
                        Latitude = simData.Latitude,
                        Longitude = simData.Longitude,
                        Altitude = simData.Altitude,
                        IndicatedAltitude = simData.IndicatedAltitude,
                        IndicatedAltitudeAvailable = double.IsFinite(simData.IndicatedAltitude),
                        Heading = simData.Heading,
                        GroundSpeed = simData.GroundSpeed,
                        VerticalSpeed = simData.VerticalSpeed,
                        WindSpeed = simData.WindSpeed,
                        WindDirection = simData.WindDirection,
                        AmbientTemperature = simData.AmbientTemperature,
                        FuelTotalQuantity = simData.FuelTotalQuantity,
                        FuelTotalCapacity = simData.FuelTotalCapacity,
                        Com1FrequencyMHz = AircraftRadioReadout.NormalizeFrequency(simData.Com1FrequencyMHz),
                        Com2FrequencyMHz = AircraftRadioReadout.NormalizeFrequency(simData.Com2FrequencyMHz),
                        SquawkCode = simData.TransponderAvailable != 0
                            ? AircraftRadioReadout.DecodeSquawk(simData.TransponderCodeBco16)
                            : null,
                        // Switches: authentic provider value first; a matched provider without
                        // stock fallback reads false, otherwise the stock value is used.
                        SeatbeltSignOn = authenticSwitches?.SeatbeltSignOn ??
                            (!(providerMatched && !allowStockFallback) && simData.SeatbeltSign == 1),
                        OnGround = simData.OnGroundFlag == 1,
                        AircraftTitle = simData.Title?.Trim() ?? "Unknown Aircraft",
                        CurrentAirport = "",
                        Timestamp = DateTime.UtcNow,
                        ThrottlePercent = Math.Max(0, Math.Min(100, simData.Airspeed / 2)),
                        FlapPosition = simData.FlapsHandleIndex,
                        GearPosition = simData.GearHandlePosition == 1 ? 1 : 0,
                        GearExtensionPercent = double.IsFinite(simData.GearExtensionPercent) &&
                                               simData.GearExtensionPercent is >= 0d and <= 100d
                            ? simData.GearExtensionPercent
                            : null,
                        GearRetractable = simData.GearRetractable is 0 or 1 ? simData.GearRetractable == 1 : null,
                        GearFloats = simData.GearFloats is 0 or 1 ? simData.GearFloats == 1 : null,
                        PitchAngle = simData.PitchAngle,
                        BankAngle = simData.BankAngle,
                        GForce = simData.GForce,
                        AirspeedIndicated = simData.Airspeed,
                        OverspeedWarning = simData.OverspeedWarning == 1,
                        StallWarning = simData.StallWarning == 1,
                        LightNavOn = authenticSwitches?.NavLightOn ??
                            (!(providerMatched && !allowStockFallback) && simData.LightNavOn == 1),
                        LightBeaconOn = authenticSwitches?.BeaconOn ??
                            (!(providerMatched && !allowStockFallback) && simData.LightBeaconOn == 1),
                        LightTaxiOn = authenticSwitches?.TaxiLightOn ??
                            (!(providerMatched && !allowStockFallback) && simData.LightTaxiOn == 1),
                        LightLandingOn = landingLight.Value,
                        LightStrobeOn = authenticSwitches?.StrobeLightOn ??
                            (!(providerMatched && !allowStockFallback) && simData.LightStrobeOn == 1),
                        TransponderState = transponder.State,
                        FlapsHandleIndex = simData.FlapsHandleIndex,
                        GearHandlePosition = authenticSwitches?.GearDown ??
                            (!(providerMatched && !allowStockFallback) && simData.GearHandlePosition == 1),
                        SpoilersArmed = authenticSwitches?.SpoilersArmed ??
                            (!(providerMatched && !allowStockFallback) && simData.SpoilersArmed == 1),
                        SpoilersHandlePosition = simData.SpoilersHandlePosition,
                        PauseState = _isPaused,
                        SlewActive = simData.SlewActive == 1,
                        SimulationRate = simData.SimulationRate,
                        AuthenticSwitchesAvailable = authenticSwitches is not null,
                        ProviderMatchedButUnconfirmed = providerMatched && authenticSwitches is null,
                        SwitchProviderFamily = _activeProvider?.FamilyId ?? "stock",
                        SimulatorFamily = _simulatorFamily,
                        // A value is available when the provider supplied it or stock values may be used.
                        SeatbeltSignAvailable = authenticSwitches?.SeatbeltSignOn != null ||
                            !(providerMatched && !allowStockFallback),
                        LightNavAvailable = authenticSwitches?.NavLightOn != null ||
                            !(providerMatched && !allowStockFallback),
                        LightBeaconAvailable = authenticSwitches?.BeaconOn != null ||
                            !(providerMatched && !allowStockFallback),
                        LightTaxiAvailable = authenticSwitches?.TaxiLightOn != null ||
                            !(providerMatched && !allowStockFallback),
                        LightLandingAvailable = landingLight.Available,
                        LightStrobeAvailable = authenticSwitches?.StrobeLightOn != null ||
                            !(providerMatched && !allowStockFallback),
                        TransponderAvailable = transponder.Available,
                        GearHandleAvailable = authenticSwitches?.GearDown != null ||
                            !(providerMatched && !allowStockFallback),
                        SpoilersArmedAvailable = authenticSwitches?.SpoilersArmed != null ||
                            !(providerMatched && !allowStockFallback),
                        DoorStateAvailable = authenticSwitches?.FwdDoorClosed != null &&
                            authenticSwitches?.AftDoorClosed != null,
                        FwdDoorClosed = authenticSwitches?.FwdDoorClosed == true,
                        AftDoorClosed = authenticSwitches?.AftDoorClosed == true,
                        CruiseAltitudePlannedFt = authenticSwitches?.FmcCruiseAltFt ?? 0,
                        AltitudeAgl = simData.AltitudeAgl,
                        // Only the combustion flags of engines that exist are counted.
                        NumberOfEngines = simData.NumberOfEngines <= 0 ? 1 : simData.NumberOfEngines,
                        EnginesRunning = (simData.NumberOfEngines >= 1 ? simData.Eng1Combustion : 0) +
                                         (simData.NumberOfEngines >= 2 ? simData.Eng2Combustion : 0) +
                                         (simData.NumberOfEngines >= 3 ? simData.Eng3Combustion : 0) +
                                         (simData.NumberOfEngines >= 4 ? simData.Eng4Combustion : 0),
                        MaxEngineN1 = Math.Max(Math.Max(simData.Engine1N1, simData.Engine2N1),
                                               Math.Max(simData.Engine3N1, simData.Engine4N1)),
                        Engine1Running = simData.Eng1Combustion == 1,
                        Engine2Running = simData.Eng2Combustion == 1,
                    };

                    // Implausible values must never reach completion detection.
                    if (!IsPlausibleFrame(convertedData))
                    {
                        Console.WriteLine($"⚠️  Dropped implausible telemetry frame: lat={convertedData.Latitude:F4} lon={convertedData.Longitude:F4} alt={convertedData.Altitude:F0} pitch={convertedData.PitchAngle:F1} bank={convertedData.BankAngle:F1} g={convertedData.GForce:F2} vs={convertedData.VerticalSpeed:F0}");
                        return;
                    }

                    // The request may have been superseded while this frame was converted.
                    if (!IsCurrentConnection(sender) || _dataRequestTimer == null ||
                        data.dwRequestID != Volatile.Read(ref _flightDataRequestId))
                    {
                        return;
                    }

                    // A one-shot position probe must not run completion/publish.
                    var probe = _positionProbe;
                    // A probe takes frames only while no flight is active. It sets
                    // CurrentFlightData on every frame but completes only after its warmup count
                    // is used up, and the CompareExchange lets exactly one frame set the result.
                    if (probe != null && !IsFlightActive)
                    {
                        CurrentFlightData = convertedData;
                        if (!IsCurrentDataRequest(sender, data.dwRequestID)) return;
                        if (!PositionProbeWarmupComplete(ref probe.WarmupFramesLeft))
                        {
                            return;
                        }
                        if (Interlocked.CompareExchange(ref _positionProbe, null, probe) == probe)
                        {
                            probe.Completion.TrySetResult(convertedData);
                        }
                    }
                    else if (IsFlightActive)
                    {
                        if (!IsFlightActive)
                        {
                            return;
                        }
                        // Warmup frames are dropped before ProcessFlightState, so they count
                        // toward neither takeoff nor landing.
                        if (_publishWarmupLeft > 0) { _publishWarmupLeft--; return; }
                        // The callback is evaluated again at each publishing step, so a timer swap
                        // or drop during the handlers stops delivery.
                        PublishFlightDataCore(convertedData, () =>
                            IsCurrentDataRequest(sender, data.dwRequestID));
                    }
                }
                catch (Exception ex)
                {
                    // Conversion and handler exceptions are logged with both sizes and the frame
                    // is dropped; the connection stays up.
                    Console.WriteLine($"❌ Data processing error: {ex.Message}");
                    Console.WriteLine($"❌ Stack trace: {ex.StackTrace}");
                    Console.WriteLine($"❌ Data structure size: {Marshal.SizeOf<SimConnectStruct>()}");
                    Console.WriteLine($"❌ Received data size: {data.dwSize}");
                }
            }
        }

        /// <summary>
        /// Used when opening fails. A transport that never went live is torn down, while a live one
        /// is left in place and only IsConnected is cleared. Connect-attempt state is cleared here
        /// only if the teardown finished now; a deferred teardown clears it itself.
        /// </summary>
        private void HandleConnectionFailure()
        {
            var hadLiveConnection = IsConnected;
            bool disposedTransport = DisposePendingConnectionTransport();
            IsConnected = false;
            if (disposedTransport)
            {
                // A failed open finishes its own teardown before the monitor's next retry.
                _connectInProgress = false;
                _connectAttemptStartedUtc = DateTime.MinValue;
            }
            if (hadLiveConnection)
            {
                ConnectionChanged?.Invoke(this, new ConnectionEventArgs(false, "Waiting for MSFS"));
            }
        }

        /// <summary>
        /// Runs Disconnect on the thread pool. The transport teardown is posted to the owner and
        /// may finish after this task completes.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await Task.Run(() => Disconnect());
        }

        /// <summary>
        /// Unexpected drop (MSFS quit, repeated pump or request errors): tears down the
        /// transport, keeps an interrupted leg for resumption and restarts the connection
        /// monitor unless the user disconnected.
        /// </summary>
        private void HandleDrop(string reason)
        {
            lock (_connLock)
            {
                // Bumping the epoch first turns every timer post and handler of the dropped
                // connection into a no-op before any state is torn down.
                Interlocked.Increment(ref _connectionEpoch);

                bool wasFlightActive = _isFlightActive;
                try
                {
                    _dataRequestTimer?.Stop();
                }
                catch
                {
                    // Timer may race with handle reset.
                }
                try
                {
                    _dataRequestTimer?.Dispose();
                }
                catch
                {
                }
                _dataRequestTimer = null;

                _pumpRunning = false;
                try
                {
                    _messageTimer?.Stop();
                }
                catch
                {
                    // Timer may race with handle reset.
                }

                _consecutiveRequestErrors = 0;
                _consecutiveMsgPumpErrors = 0;

                _connectInProgress = false;
                _connectAttemptStartedUtc = DateTime.MinValue;

                // Mid-leg drop: keep the current leg and resume it on reconnect.
                if (wasFlightActive &&
                    !string.IsNullOrWhiteSpace(_expectedDepartureAirport) &&
                    !string.IsNullOrWhiteSpace(_expectedArrivalAirport))
                {
                    _pendingStartDeparture = _expectedDepartureAirport;
                    _pendingStartArrival = _expectedArrivalAirport;
                    _pendingResumeTracking = true;
                    _pendingValidatedTakeoffRestore = false;
                }
            }

            // IsFlightActive is cleared after readiness is published as false.
            // PublishSessionReadiness therefore still sees an active flight and leaves
            // CurrentFlightData in place.
            IsConnected = false;
            PublishSessionReadiness(false, "transport disconnected");
            IsFlightActive = false;
            IsPaused = false;
            RequestConnectionTransportTeardown();
            ConnectionChanged?.Invoke(this, new ConnectionEventArgs(false, reason));
            Console.WriteLine($"📴 Connection dropped: {reason}");

            // The monitor restarts only after an unexpected drop. After a user disconnect or
            // dispose, the service stays offline.
            if (!_userDisconnected && !_disposed)
            {
                StartConnectionMonitor();
            }
        }

        private void Disconnect()
        {
            try
            {
                Console.WriteLine("🔌 Disconnecting from MSFS...");

                // Invalidate every receive/request callback from this logical
                // connection first, then tear the transport down on its owner.
                lock (_connLock)
                {
                    // The epoch bump, the user flag and the monitor cancel happen together under
                    // the lock, so neither a monitor tick nor an in-progress Connect installs a
                    // new connection afterwards. A tracked leg is stored as pending so that a
                    // later ConnectAsync resumes it once readiness returns.
                    Interlocked.Increment(ref _connectionEpoch);
                    if (_isFlightActive &&
                        !string.IsNullOrWhiteSpace(_expectedDepartureAirport) &&
                        !string.IsNullOrWhiteSpace(_expectedArrivalAirport))
                    {
                        _pendingStartDeparture = _expectedDepartureAirport;
                        _pendingStartArrival = _expectedArrivalAirport;
                        _pendingResumeTracking = true;
                        _pendingValidatedTakeoffRestore = false;
                    }
                    _userDisconnected = true;
                    _pumpRunning = false;
                    try { _monitorCts?.Cancel(); } catch { }
                }
                _connectInProgress = false;
                _connectAttemptStartedUtc = DateTime.MinValue;

                // === CRITICAL: Stop all timers ===
                _dataRequestTimer?.Stop();
                _dataRequestTimer?.Dispose();
                _dataRequestTimer = null;

                RequestConnectionTransportTeardown();

                IsConnected = false;
                PublishSessionReadiness(false, "transport disconnected");
                IsFlightActive = false;
                IsPaused = false;
                // An empty reason marks a user disconnect; drops pass their own reason, such as
                // "Waiting for MSFS".
                ConnectionChanged?.Invoke(this, new ConnectionEventArgs(false, ""));
                Console.WriteLine("📴 SimConnect disconnected and all timers stopped");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error during disconnect: {ex.Message}");
            }
        }

        /// <summary>
        /// Reports the cached connection flag without contacting the simulator.
        /// </summary>
        public async Task<bool> CheckSimulatorStatusAsync()
        {
            return await Task.FromResult(_isConnected);
        }

        /// <summary>
        /// Sets _disposed before taking the lock, so concurrent connects and monitor ticks stop. It
        /// then disconnects and hands the owner a final teardown to run as the owner completes.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            lock (_connLock)
            {
                try { _monitorCts?.Cancel(); } catch { }
            }
            Disconnect();
            // Final teardown runs on the SimConnect owner as it completes.
            _sdkOwner.Complete(() => TryCompleteConnectionTransportTeardown());
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Matches the position against a fixed list of airports and picks the closest one within
        /// 10 nm whose field elevation puts the altitude between 500 ft below and 2000 ft above it.
        /// It returns "" when none qualify or any input is not finite. For example, 0.1 degree due
        /// north of an airport is 6 nm.
        /// </summary>
        private string DetectCurrentAirport(double latitude, double longitude, double altitude)
        {
            if (double.IsNaN(latitude) || double.IsNaN(longitude) || double.IsNaN(altitude) ||
                double.IsInfinity(latitude) || double.IsInfinity(longitude) || double.IsInfinity(altitude))
            {
                return "";
            }

            // === REAL AIRPORT DETECTION: Bounding box around known airports ===
            var airports = new Dictionary<string, (double lat, double lon, double altFt)>
            {
                // Major US Airports
                ["KATL"] = (33.6407, -84.4277, 1027),
                ["KLAX"] = (33.9425, -118.4081, 125),
                ["KORD"] = (41.9786, -87.9048, 672),
                ["KDFW"] = (32.8968, -97.0380, 607),
                ["KJFK"] = (40.6413, -73.7781, 13),
                ["KEWR"] = (40.6925, -74.1687, 18),
                ["KLGA"] = (40.7769, -73.8740, 21),
                ["KMIA"] = (25.7617, -80.1918, 8),
                ["KLAS"] = (36.0806, -115.1522, 2181),
                ["KSEA"] = (47.4502, -122.3088, 131),
                ["KBOS"] = (42.3656, -71.0096, 19),
                ["KMSP"] = (44.8848, -93.2223, 841),
                ["KPHX"] = (33.4373, -112.0078, 1135),
                ["KDTW"] = (42.2162, -83.3554, 645),
                ["KIAH"] = (29.9902, -95.3368, 97),
                ["KDEN"] = (39.8561, -104.6737, 5431),
                ["KSFO"] = (37.6213, -122.3790, 13),
                ["KPHL"] = (39.8719, -75.2411, 36),
                ["KPIT"] = (40.4915, -80.2329, 1204),
                ["KCLT"] = (35.2144, -80.9431, 748),
                ["KSLC"] = (40.7899, -111.9791, 4227),

                // Major International Airports
                ["EGLL"] = (51.4700, -0.4543, 83),    // London Heathrow
                ["LFPG"] = (49.0097, 2.5479, 392),    // Paris Charles de Gaulle
                ["EDDF"] = (50.0379, 8.5622, 364),    // Frankfurt
                ["LIRF"] = (41.8003, 12.2389, 13),    // Rome Fiumicino
                ["LEMD"] = (40.4719, -3.5626, 2001),  // Madrid Barajas
                ["EHAM"] = (52.3105, 4.7683, -11),    // Amsterdam Schiphol
                ["ESSA"] = (59.6519, 17.9186, 137),   // Stockholm Arlanda
                ["ENGM"] = (60.1939, 11.1004, 681),   // Oslo Gardermoen
                ["EKCH"] = (55.6181, 12.6561, 17),    // Copenhagen
                ["LOWW"] = (48.1103, 16.5697, 600),   // Vienna
                ["WSSS"] = (1.3644, 103.9915, 22),    // Singapore Changi
                ["OMDB"] = (25.2582, 55.3647, 62),    // Dubai
                ["RJTT"] = (35.7647, 140.3864, 21),   // Tokyo Haneda
                ["RKSI"] = (37.4691, 126.4506, 23),   // Seoul Incheon
                ["VHHH"] = (22.3080, 113.9185, 28),   // Hong Kong
                ["YSSY"] = (-33.9399, 151.1753, 21),  // Sydney
            };

            // Calculate distance in nautical miles (rough approximation)
            // 1 degree latitude = 60nm, 1 degree longitude = 60nm * cos(latitude)
            double latScale = 60.0;
            // cos(latitude) shrinks longitude degrees toward the poles; at 60 degrees latitude,
            // one degree of longitude is 30 nm.
            double lonScale = 60.0 * Math.Cos(latitude * Math.PI / 180.0);

            string detectedAirport = "";
            double minDistance = double.MaxValue;

            foreach (var (icao, data) in airports)
            {
                double deltaLat = latitude - data.lat;
                // Scaling by lonScale/latScale turns the longitude difference into
                // latitude-equivalent degrees before the Euclidean sum.
                double deltaLon = (longitude - data.lon) * lonScale / latScale;
                double distanceNM = Math.Sqrt(deltaLat * deltaLat + deltaLon * deltaLon) * latScale;

                // Check if within 10nm AND at plausible altitude (-500ft to +2000ft)
                if (distanceNM <= 10.0 &&
                    altitude >= (data.altFt - 500) &&
                    altitude <= (data.altFt + 2000))
                {
                    if (distanceNM < minDistance)
                    {
                        minDistance = distanceNM;
                        detectedAirport = icao;
                    }
                }
            }

            return detectedAirport;
        }

        /// <summary>
        /// Uses the saved route coordinates when they belong to the current expected leg and name
        /// this ICAO code; otherwise it looks the code up with Airport.GetByIcao. Blank or unknown
        /// codes give false. The distance uses the same flat approximation as DetectCurrentAirport,
        /// and maxNm itself counts as near. At 50 degrees N, 0.1 degree of longitude is about 3.86
        /// nm.
        /// </summary>
        private bool IsNearAirport(double lat, double lon, string icao, double maxNm = 8.0)
        {
            if (string.IsNullOrWhiteSpace(icao))
            {
                return false;
            }

            var saved = Volatile.Read(ref _savedRouteCoordinates);
            SavedAirportCoordinate? coordinate = null;
            if (saved is not null &&
                string.Equals(saved.Departure, _expectedDepartureAirport, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(saved.Arrival, _expectedArrivalAirport, StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(icao, saved.From?.Icao, StringComparison.OrdinalIgnoreCase))
                {
                    coordinate = saved.From;
                }
                else if (string.Equals(icao, saved.To?.Icao, StringComparison.OrdinalIgnoreCase))
                {
                    coordinate = saved.To;
                }
            }
            var airport = coordinate is null ? Airport.GetByIcao(icao) : null;
            if (coordinate is null && airport is null)
            {
                return false;
            }

            double latScale = 60.0;
            double lonScale = 60.0 * Math.Cos(lat * Math.PI / 180.0);
            double dlat = lat - (coordinate?.Latitude ?? airport!.Latitude);
            double dlon = (lon - (coordinate?.Longitude ?? airport!.Longitude)) * lonScale / latScale;
            return Math.Sqrt(dlat * dlat + dlon * dlon) * latScale <= maxNm;
        }

        private void PublishFlightData(FlightData convertedData) =>
            PublishFlightDataCore(convertedData, () => true);

        /// <summary>
        /// Publishes one frame under the 0-to-1 claim on _flightStateOperation, so manual
        /// completion and publishing never interleave. It runs ProcessFlightState, stores the
        /// sample and calls each handler in turn, stopping once tracking ends or the request is
        /// superseded. The finally block records whether delivery was complete; an undelivered
        /// sample resets the landing counters. A manual completion queued meanwhile (state 3) runs
        /// on a delivered sample and is dropped otherwise.
        /// </summary>
        private void PublishFlightDataCore(
            FlightData convertedData,
            Func<bool> isCurrentRequest)
        {
            // A frame that arrives while another frame or a manual completion holds the claim is
            // skipped, not queued.
            if (!IsFlightActive || !isCurrentRequest() || Volatile.Read(ref _completionFired) != 0 ||
                Interlocked.CompareExchange(ref _flightStateOperation, 1, 0) != 0)
            {
                return;
            }
            // Snapshot taken so that PropertyChanged for CanManuallyComplete fires only when
            // availability actually changes.
            bool wasManualAvailable = CanManuallyCompleteState;
            bool publishedLiveSample = false;
            try
            {
                if (!IsFlightActive || !isCurrentRequest() || Volatile.Read(ref _completionFired) != 0)
                {
                    return;
                }
                ProcessFlightState(convertedData);

                // Stored before the handlers run, so they see this frame in CurrentFlightData,
                // including the CurrentAirport set by ProcessFlightState.
                CurrentFlightData = convertedData;

                if (!IsFlightActive || !isCurrentRequest()) return;
                var args = new FlightDataEventArgs(convertedData);
                var handlers = FlightDataReceived;
                if (handlers != null)
                {
                    // Calling the invocation list one handler at a time lets a handler that stops
                    // tracking keep later handlers from seeing the sample.
                    foreach (EventHandler<FlightDataEventArgs> handler in handlers.GetInvocationList())
                    {
                        if (!IsFlightActive || !isCurrentRequest()) return;
                        handler(this, args);
                    }
                }
                // A handler may stop tracking synchronously. The sample counts as published
                // only if tracking survived every handler.
                publishedLiveSample = IsFlightActive && isCurrentRequest();
            }
            finally
            {
                // Never expose manual completion on a sample that was not delivered live.
                if (isCurrentRequest())
                {
                    Volatile.Write(ref _lastFlightSamplePublished, publishedLiveSample);
                }
                if (!publishedLiveSample && isCurrentRequest())
                {
                    _postTakeoffGroundFrames = 0;
                    _arrivalGroundFrames = 0;
                    _hasValidLanding = false;
                }
                // Releases the claim from 1 to 0. If the value was 3, the CompareExchange fails
                // and the queued manual completion is handled next.
                int previousOperation = Interlocked.CompareExchange(
                    ref _flightStateOperation,
                    0,
                    1);
                if (previousOperation == 3)
                {
                    if (publishedLiveSample)
                    {
                        Volatile.Write(ref _flightStateOperation, 2);
                        CompleteManualCompletion();
                    }
                    else
                    {
                        Volatile.Write(ref _flightStateOperation, 0);
                        OnPropertyChanged(nameof(CanManuallyComplete));
                    }
                }
                bool manualAvailable = CanManuallyCompleteState;
                if (wasManualAvailable != manualAvailable)
                {
                    OnPropertyChanged(nameof(CanManuallyComplete));
                }
            }
        }

        /// <summary>
        /// Flight state tracking for completion.
        ///
        /// Takeoff counts once the aircraft is seen on the ground at (or, on the first
        /// airborne packet, near) the departure airport and then airborne. Landing counts
        /// after consecutive on-ground frames near the arrival airport.
        /// </summary>
        private void ProcessFlightState(FlightData flightData)
        {
            if (flightData == null)
            {
                return;
            }

            // ===== CRITICAL: Detect aircraft state =====
            bool aircraftOnGround = flightData.OnGround;
            // The generic airport list gives a first guess. On the ground, the expected departure
            // and then the arrival within 8 nm override it.
            string currentAirport = DetectCurrentAirport(flightData.Latitude, flightData.Longitude, flightData.Altitude);

            // === ROUTE AIRPORT DETECTION ON THE GROUND ===
            if (flightData.OnGround)
            {
                if (IsNearAirport(flightData.Latitude, flightData.Longitude,
                                  _expectedDepartureAirport, maxNm: 8.0))
                {
                    currentAirport = _expectedDepartureAirport;
                }
                else if (IsNearAirport(flightData.Latitude, flightData.Longitude,
                                       _expectedArrivalAirport, maxNm: 8.0))
                {
                    currentAirport = _expectedArrivalAirport;
                }
            }

            // Store airport for later detection
            flightData.CurrentAirport = currentAirport;

            // A flight started airborne close to the departure still counts as departing there.
            if (!_firstPacketSeen)
            {
                _firstPacketSeen = true;

                // Only the first frame of a leg may grant departure credit while airborne, and
                // only within 60 nm of the departure. A leg started in flight 40 nm away counts;
                // 70 nm away does not.
                if (!aircraftOnGround &&
                    !_sawGroundAtDeparture &&
                    IsNearAirport(flightData.Latitude, flightData.Longitude,
                                  _expectedDepartureAirport, 60.0))
                {
                    _sawGroundAtDeparture = true;
                }
            }

            if (aircraftOnGround &&
                IsNearAirport(flightData.Latitude, flightData.Longitude,
                              _expectedDepartureAirport, 8.0))
            {
                _sawGroundAtDeparture = true;
            }

            // === TAKEOFF VALIDATION ===
            if (!_hasValidTakeoff && _sawGroundAtDeparture && !aircraftOnGround)
            {
                // Takeoff needs departure ground credit first, then any airborne frame. Once set
                // it stays set for the leg, including across touch-and-goes.
                _hasValidTakeoff = true;
            }

            // Counts consecutive on-ground frames after takeoff at any location, capped at 2; any
            // airborne frame resets it. Manual completion requires it to reach 2.
            _postTakeoffGroundFrames = _hasValidTakeoff && aircraftOnGround
                ? Math.Min(LandingConfirmationFrames, _postTakeoffGroundFrames + 1)
                : 0;

            // Climbing above 50 ft AGL after a confirmed landing withdraws that landing, so a
            // later landing is judged afresh.
            if (!aircraftOnGround && flightData.AltitudeAgl > 50 && _hasValidLanding)
            {
                // Aircraft returned to air (touch-and-go) - keep the takeoff flag.
                _hasValidLanding = false;
                _arrivalGroundFrames = 0;
            }

            // === GROUND NEAR ARRIVAL (2-frame consecutive gate) ===
            bool groundNearArrival = IsNearAirport(
                flightData.Latitude, flightData.Longitude, _expectedArrivalAirport, maxNm: 8.0);
            // After takeoff, a first on-ground frame within 8 nm of the arrival gives 1 and a
            // second gives 2, which confirms the landing. An airborne or distant frame in between
            // resets the count to 0.
            _arrivalGroundFrames = _hasValidTakeoff && aircraftOnGround && groundNearArrival
                ? Math.Min(LandingConfirmationFrames, _arrivalGroundFrames + 1)
                : 0;

            if (!_hasValidLanding && _arrivalGroundFrames >= LandingConfirmationFrames)
            {
                _hasValidLanding = true;
            }

            // === CRITICAL: Track state transitions ===
            if (_isOnGround != aircraftOnGround)
            {
                _isOnGround = aircraftOnGround;
            }
        }

        /// <summary>
        /// Lock-free state machine over _flightStateOperation. From 0 it claims 2 and completes
        /// now. From 1, while a frame is publishing, it sets 3 and returns true, leaving completion
        /// to that frame; 2 or 3 return false. A lost CompareExchange loops and rereads. In the
        /// queued case a true return does not guarantee that completion happens.
        /// </summary>
        public bool RequestManualCompletion()
        {
            while (true)
            {
                int snapshot = Volatile.Read(ref _flightStateOperation);
                if (snapshot >= 2 || !CanManuallyCompleteState)
                {
                    return false;
                }
                if (snapshot == 1)
                {
                    if (Interlocked.CompareExchange(ref _flightStateOperation, 3, 1) != 1)
                    {
                        continue;
                    }
                    // Queued. The running frame completes it after its handlers.
                    return true;
                }
                if (Interlocked.CompareExchange(ref _flightStateOperation, 2, 0) == 0)
                {
                    break;
                }
                // Another request changed the state; inspect it again.
            }
            return CompleteManualCompletion();
        }

        // Manually completes the active flight once takeoff was validated and the
        // aircraft is on the ground. Without a confirmed landing at the arrival the
        // flight is reported as diverted. Fires at most once per flight.
        private bool CompleteManualCompletion()
        {
            try
            {
                if (!CanManuallyCompleteState)
                {
                    return false;
                }
                // Snapshots of the handle and the request id reveal a drop or timer swap between
                // the claim and raising FlightEnded.
                var sdkForManual = _simConnect;
                uint requestForManual = Volatile.Read(ref _flightDataRequestId);

                // Claims the one-shot end; a second caller finds 1 and returns false.
                if (Interlocked.Exchange(ref _completionFired, 1) == 1)
                {
                    return false;
                }

                bool wasDiverted = !_hasValidLanding;
                OnPropertyChanged(nameof(CanManuallyComplete));
                if (!IsConnected || !IsFlightActive ||
                    !ReferenceEquals(sdkForManual, _simConnect) ||
                    requestForManual != Volatile.Read(ref _flightDataRequestId) ||
                    Volatile.Read(ref _completionFired) != 1)
                {
                    // Release this one-shot operation only if no flight-end event won it.
                    Interlocked.CompareExchange(ref _completionFired, 0, 1);
                    return false;
                }
                // Reports the airport detected on the last sample. When there is none, the
                // expected arrival is used, even for a diverted flight.
                var arrivalIcao = CurrentFlightData?.CurrentAirport;
                if (string.IsNullOrWhiteSpace(arrivalIcao))
                {
                    arrivalIcao = _expectedArrivalAirport;
                }
                Console.WriteLine($"🛬 MANUAL FLIGHT COMPLETION (diverted={wasDiverted}) at {arrivalIcao}");
                FlightEnded?.Invoke(this, new FlightEventArgs(arrivalIcao, DateTime.UtcNow, wasDiverted));
                // A FlightEnded handler may call RejectFlightCompletionForRetry. Tracking then
                // keeps running and false is returned, so a later completion can still fire.
                bool completed = Volatile.Read(ref _completionFired) == 1;
                if (completed)
                {
                    StopFlightTracking();
                }
                return completed;
            }
            finally
            {
                // Always releases the operation state, including when a queued completion ran from
                // PublishFlightDataCore.
                Volatile.Write(ref _flightStateOperation, 0);
                OnPropertyChanged(nameof(CanManuallyComplete));
            }
        }

        /// <summary>
        /// Reopens the one-shot completion. It does nothing when no completion has fired.
        /// </summary>
        public void RejectFlightCompletionForRetry()
        {
            if (Interlocked.CompareExchange(ref _completionFired, 0, 1) == 1)
            {
                OnPropertyChanged(nameof(CanManuallyComplete));
            }
        }

        /// <summary>
        /// Combines connection currency, the installed timer's id, and tracking or readiness.
        /// Publishing uses it so a frame stops as soon as any of these changes.
        /// </summary>
        private bool IsCurrentDataRequest(
            SimConnect? sender, uint requestId) =>
            IsCurrentConnection(sender) &&
            _dataRequestTimer != null &&
            requestId == Volatile.Read(ref _flightDataRequestId) &&
            (IsFlightActive || IsReadyForFlightStart);
    }
}
