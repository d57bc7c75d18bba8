/*
 * Holds stage-change event data, a session lease value type and a switch provider that reads
 * cockpit switch positions from an aircraft SDK's named shared memory rather than from SimConnect
 * client data. The provider opens the named mutex and read-only mapping on demand, tries to open
 * them at most once every 250 ms and reopens them every 5 seconds. It then reads the whole block
 * while holding the mutex and decodes fixed byte offsets into an AuthenticSwitchState. One lock
 * guards all handles and cached state: a successful read refreshes the cached snapshot, while
 * eight consecutive failures drop availability and close the handles.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace Melsavio.Services
{
    public sealed class StageChangedEventArgs : EventArgs
    {
        public FlightStage Stage { get; }
        /// <summary>
        /// The integer value of the FlightStage enum member.
        /// </summary>
        public int StageNumber => (int)Stage;
        public string StageName { get; }
        public FlightStage Previous { get; }
        public StageChangedEventArgs(FlightStage stage, FlightStage previous, string name) { Stage = stage; Previous = previous; StageName = name; }
    }

    public sealed class Ifly737MaxSwitchProvider : IAircraftSwitchProvider
    {
        internal const int SharedMemorySize = 3_240;
        internal const int RunningStateOffset = 0;
        internal const int LandingLight1Offset = 14;
        internal const int LandingLight2Offset = 15;
        internal const int TaxiLightOffset = 18;
        internal const int PositionLightOffset = 20;
        internal const int BeaconLightOffset = 21;
        internal const int SeatbeltSelectorOffset = 30;
        internal const int ForwardEntryLightOffset = 34;
        internal const int AftEntryLightOffset = 35;
        internal const int SpeedbrakeArmedLightOffset = 787;
        internal const int TransponderModeOffset = 1039;
        internal const int TransponderReplyOffset = 1053;
        internal const int GearLeverOffset = 3172;
        private const string DefaultMappingName = "iFly737MAX_SDK_FileMappingObject";
        private const string DefaultMutexName = "iFly737MAX_SDK_Mutex";
        private const int MaxConsecutiveReadFailures = 8;
        private static readonly TimeSpan OpenRetryDelay = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan HandleRevalidationInterval = TimeSpan.FromSeconds(5);
        private readonly string _mappingName;
        private readonly string _mutexName;
        private readonly object _gate = new object();
        private System.IO.MemoryMappedFiles.MemoryMappedFile? _mapping;
        private System.IO.MemoryMappedFiles.MemoryMappedViewAccessor? _view;
        private Mutex? _mutex;
        private DateTime _openedUtc = DateTime.MinValue;
        private DateTime _nextOpenAttemptUtc = DateTime.MinValue;
        private int _consecutiveReadFailures;
        /// <summary>
        /// Volatile because Available reads it without taking _gate.
        /// </summary>
        private volatile bool _available;
        private AuthenticSwitchState? _latest;
        private bool _loggedFirstSnapshot;
        public string FamilyId => "ifly-737max";

        public Ifly737MaxSwitchProvider()
            : this(DefaultMappingName, DefaultMutexName)
        {
        }

        internal Ifly737MaxSwitchProvider(string mappingName, string mutexName)
        {
            _mappingName = mappingName;
            _mutexName = mutexName;
        }

        public bool Available => _available;

        /// <summary>
        /// A title that looks like a generic MAX only matches if a shared-memory snapshot can
        /// actually be decoded. For example, "Boeing 737 MAX 8" normalizes to "BOEING737MAX8",
        /// which fails the first test but passes the second.
        /// </summary>
        public bool Matches(string aircraftTitle)
            => TitleLooksLikeIflyMax(aircraftTitle)
            || (TitleLooksLikeGenericMax(aircraftTitle) && TryReadSnapshot(out _));
        /// <summary>
        /// Checks only the title and never touches shared memory, so it can be true before the SDK
        /// memory exists.
        /// </summary>
        public bool MayMatchAfterStartup(string aircraftTitle) => TitleLooksLikeGenericMax(aircraftTitle);

        internal static bool TitleLooksLikeIflyMax(string title)
        {
            var normalized = NormalizeTitle(title);
            return normalized.Contains("IFLY", StringComparison.Ordinal)
                && normalized.Contains("737", StringComparison.Ordinal)
                && normalized.Contains("MAX", StringComparison.Ordinal);
        }

        internal static bool TitleLooksLikeGenericMax(string title)
        {
            var normalized = NormalizeTitle(title);
            // && binds tighter than ||, so either "B38M" alone or both "737" and "MAX" are enough.
            return normalized.Contains("B38M", StringComparison.Ordinal) ||
                normalized.Contains("737", StringComparison.Ordinal) && normalized.Contains("MAX", StringComparison.Ordinal);
        }

        private static string NormalizeTitle(string title)
            => new string((title ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

        public void Attach(SimConnect simConnect)
        {
            // Memory based: this provider reads the SDK shared memory and never registers
            // SimConnect client data definitions.
            _ = TryReadSnapshot(out _);
        }

        public void OnClientData(SIMCONNECT_RECV_CLIENT_DATA data) { }

        public AuthenticSwitchState? Read()
        {
            lock (_gate)
            {
                _ = TryReadSnapshotLocked(out _);
                // While failures stay under the threshold, _available remains true and the last
                // good snapshot is returned even if this read failed.
                return !_available ? null : _latest;
            }
        }

        private bool TryReadSnapshot(out AuthenticSwitchState snapshot)
        {
            lock (_gate)
            {
                return TryReadSnapshotLocked(out snapshot);
            }
        }

        private bool TryReadSnapshotLocked(out AuthenticSwitchState snapshot)
        {
            snapshot = default;
            if (!TryOpenLocked())
            {
                // Opening failures count toward the same threshold as read failures, so a missing
                // mapping also clears the cached snapshot after eight tries.
                if (RecordReadFailureLocked()) CloseHandlesLocked(clearSnapshot: false);
                return false;
            }

            var acquired = false;
            var closeAfterFailure = false;
            var localMutex = _mutex;
            try
            {
                if (localMutex is null)
                {
                    closeAfterFailure = RecordReadFailureLocked();
                    return false;
                }

                // An AbandonedMutexException still grants ownership, so the read proceeds and the
                // mutex is released in finally.
                try { acquired = localMutex.WaitOne(50); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                {
                    closeAfterFailure = RecordReadFailureLocked();
                    return false;
                }

                var buffer = new byte[SharedMemorySize];
                // The whole block is copied in one read so that all fields come from a single
                // consistent snapshot taken while the mutex is held.
                if (_view is not { } view ||
                    view.ReadArray(0, buffer, 0, buffer.Length) != buffer.Length ||
                    DecodeSnapshot(buffer) is not { } decoded)
                {
                    closeAfterFailure = RecordReadFailureLocked();
                    return false;
                }
                snapshot = decoded;

                _latest = decoded;
                _available = true;
                // Any success resets the count, so only eight failures in a row drop availability.
                _consecutiveReadFailures = 0;
                // Logs once per attach; Detach re-arms this flag.
                if (!_loggedFirstSnapshot)
                {
                    _loggedFirstSnapshot = true;
                    Console.WriteLine($"   [iFly MAX] SDK switches confirmed: xpdr={decoded.TransponderOn} " +
                        $"beacon={decoded.BeaconOn} belts={decoded.SeatbeltSignOn} " +
                        $"doors={decoded.FwdDoorClosed}/{decoded.AftDoorClosed}");
                }

                return true;
            }
            catch
            {
                closeAfterFailure = RecordReadFailureLocked();
                return false;
            }
            finally
            {
                // The mutex is released before any handle close below, so the handle is never
                // disposed while this thread still owns it.
                if (acquired)
                {
                    try { localMutex?.ReleaseMutex(); }
                    catch { }
                }

                if (closeAfterFailure) CloseHandlesLocked(clearSnapshot: false);
            }
        }

        private bool TryOpenLocked()
        {
            var now = DateTime.UtcNow;
            // Handles younger than 5 seconds are reused; older ones are closed and reopened so
            // that a mapping recreated by the simulator is picked up.
            if (_view is not null && _mapping is not null && _mutex is not null)
            {
                if (now - _openedUtc < HandleRevalidationInterval)
                    return true;

                CloseHandlesLocked(clearSnapshot: false);
            }

            if (now < _nextOpenAttemptUtc)
                return false;

            // Set before the attempt, so a failed open blocks retries for 250 ms; handles that
            // exist are not throttled.
            _nextOpenAttemptUtc = now + OpenRetryDelay;
            System.IO.MemoryMappedFiles.MemoryMappedFile? mapping = null;
            System.IO.MemoryMappedFiles.MemoryMappedViewAccessor? view = null;
            Mutex? mutex = null;
            try
            {
                mutex = Mutex.OpenExisting(_mutexName);
                mapping = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(
                    _mappingName,
                    System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read);
                view = mapping.CreateViewAccessor(
                    0,
                    SharedMemorySize,
                    System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
                _mutex = mutex;
                _mapping = mapping;
                _view = view;
                _openedUtc = now;
                return true;
            }
            catch
            {
                // Only the locals are disposed here, because the fields are assigned only after
                // all three handles opened.
                try { view?.Dispose(); } catch { }
                try { mapping?.Dispose(); } catch { }
                try { mutex?.Dispose(); } catch { }
                return false;
            }
        }

        private bool RecordReadFailureLocked()
        {
            _consecutiveReadFailures++;
            // For example, the first seven failures return false; the eighth clears _available and
            // _latest and returns true so the caller closes the handles.
            if (_consecutiveReadFailures < MaxConsecutiveReadFailures)
                return false;
            _available = false;
            _latest = null;
            return true;
        }

        internal static AuthenticSwitchState? DecodeSnapshot(ReadOnlySpan<byte> data)
        {
            // iFlySDK.h: version 1, packed char[3240].
            if (data.Length < SharedMemorySize || BinaryPrimitives.ReadInt32LittleEndian(data[..4]) != 1)
                return null;

            // Reject unknown enum bytes instead of coercing them to an ordinary off position.
            // Invalid shared memory is better represented as unknown than as a confident fact.
            var wingLight1 = data[LandingLight1Offset];
            var wingLight2 = data[LandingLight2Offset];
            var taxiLight = data[TaxiLightOffset];
            var positionLight = data[PositionLightOffset];
            var beaconLight = data[BeaconLightOffset];
            var seatbeltSelector = data[SeatbeltSelectorOffset];
            var forwardEntryLight = data[ForwardEntryLightOffset];
            var aftEntryLight = data[AftEntryLightOffset];
            var speedbrakeArmedLight = data[SpeedbrakeArmedLightOffset];
            var transponderMode = data[TransponderModeOffset];
            var transponderReply = data[TransponderReplyOffset];
            var gearLever = data[GearLeverOffset];
            // A single out-of-range byte, such as a beacon value of 2, discards the whole snapshot
            // and counts as a read failure.
            if (wingLight1 > 2 || wingLight2 > 2 || taxiLight > 1 || positionLight > 2 ||
                beaconLight > 1 || seatbeltSelector > 2 || forwardEntryLight > 2 ||
                aftEntryLight > 2 || speedbrakeArmedLight > 2 || transponderMode > 3 ||
                transponderReply > 2 || gearLever > 1)
                return null;

            // The transponder counts as on only with a lit reply light and an active mode.
            var transponderOn = transponderReply is >= 1 and <= 2 && transponderMode is >= 1 and <= 3;

            // The position light byte gives 0 as nav on with strobe off, 1 as both off, and 2 as
            // both on. FmcCruiseAltFt is null because no offset for it is read.
            return new AuthenticSwitchState(
                // Any lit beacon state counts as on.
                BeaconOn: beaconLight != 0,
                SeatbeltSignOn: seatbeltSelector == 2,
                FwdDoorClosed: forwardEntryLight == 0,
                AftDoorClosed: aftEntryLight == 0,
                FmcCruiseAltFt: null,
                TaxiLightOn: taxiLight != 0,
                StrobeLightOn: positionLight == 2,
                NavLightOn: positionLight != 1,
                LandingLightsOn: wingLight1 != 0 || wingLight2 != 0,
                SpoilersArmed: speedbrakeArmedLight != 0,
                GearDown: gearLever == 1,
                TransponderOn: transponderOn);
        }
        public void Detach()
        {
            lock (_gate)
            {
                _available = false;
                _latest = null;
                _consecutiveReadFailures = 0;
                // Clearing the throttle lets the next read try to open immediately.
                _nextOpenAttemptUtc = DateTime.MinValue;
                _loggedFirstSnapshot = false;
                CloseHandlesLocked(clearSnapshot: false);
            }
        }

        /// <summary>
        /// With clearSnapshot false, only the handles go and the cached snapshot and Available stay
        /// as they were.
        /// </summary>
        private void CloseHandlesLocked(bool clearSnapshot)
        {
            try { _view?.Dispose(); } catch { }
            try { _mapping?.Dispose(); } catch { }
            try { _mutex?.Dispose(); } catch { }
            _view = null;
            _mapping = null;
            _mutex = null;
            _openedUtc = DateTime.MinValue;
            if (clearSnapshot)
            {
                _available = false;
                _latest = null;
            }
        }
    }

    public readonly record struct LiveFlightLease(string Uid, long AuthSessionGeneration, long Generation, string SessionId)
    {
        public bool IsValid => !string.IsNullOrWhiteSpace(Uid) &&
            AuthSessionGeneration > 0 &&
            Generation > 0 &&
            SessionId?.Length == 32 &&
            SessionId.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}
