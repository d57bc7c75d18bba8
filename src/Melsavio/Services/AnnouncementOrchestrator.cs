/*
 * Turns announcement numbers raised by the flight-stage service into PA audio playback and
 * controls cabin music around them. Every event handler takes _gate and returns once disposed. The
 * Core methods assume the lock is already held, so they can call each other. PA1 and PA9 open a
 * music window, PA2 closes it, PA11 waits for PA10, and PA12 pauses running music.
 * Playback-changed events from the audio service finish these sequences once the PA stops.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Timers;

namespace Melsavio.Services
{
    /// <summary>
    /// Bridges flight-stage announcements to the cabin audio system: listens to
    /// FlightStageService.AnnouncementTriggered and plays the mapped PA file;
    /// cabin music starts after the boarding/arrival PAs.
    /// </summary>
    public sealed class AnnouncementOrchestrator : IDisposable
    {
        private readonly IFlightStageService _stages;
        private readonly IAnnouncementService _audio;
        private readonly ICabinMusicService _music;
        private readonly CabinAudioAnalyticsReporter? _analytics;
        private bool _disposed;
        /// <summary>
        /// True from a PA1 or PA9 until the next CloseMusicWindow; StartCabinMusic does nothing
        /// while it is false.
        /// </summary>
        private bool _musicWindowOpen;
        /// <summary>
        /// Set when a window-opening PA has audio, so music starts when that PA ends rather than
        /// playing over it.
        /// </summary>
        private bool _armMusicOnPaFinish;
        /// <summary>
        /// Set when PA12 pauses running music; cleared when the PA ends or the window closes.
        /// </summary>
        private bool _resumeMusicOnPaFinish;
        /// <summary>
        /// Holds at most one deferred PA number; 0 means nothing is queued.
        /// </summary>
        private int _queuedPa;
        private readonly object _gate = new();

        public AnnouncementOrchestrator(
            IFlightStageService stages,
            IAnnouncementService audio,
            ICabinMusicService music,
            IAnalyticsService? analytics = null,
            IAuthService? auth = null)
        {
            _stages = stages;
            _audio = audio;
            _music = music;
            // Reporting needs both services; if either is missing, every record call is skipped
            // through the null check.
            _analytics = analytics != null && auth != null ? new CabinAudioAnalyticsReporter(analytics, auth) : null;
            _stages.AnnouncementTriggered += OnAnnouncement;
            _stages.StageChanged += OnStageChanged;
            _audio.PlaybackChanged += OnPaPlaybackChanged;
            // PaStore.EnabledChanged is a static event, so it keeps this instance reachable until
            // Dispose unsubscribes it.
            PaStore.EnabledChanged += OnEnabledChanged;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Set under the lock, so handlers already waiting on _gate see it and return.
                _disposed = true;
                _analytics?.Dispose();
                _queuedPa = 0;
                try { _stages.AnnouncementTriggered -= OnAnnouncement; } catch { }
                try { _stages.StageChanged -= OnStageChanged; } catch { }
                try { _audio.PlaybackChanged -= OnPaPlaybackChanged; } catch { }
                PaStore.EnabledChanged -= OnEnabledChanged;
                try { CloseMusicWindow(); } catch { }
            }
        }

        private void OnAnnouncement(int paNumber)
        {
            lock (_gate) OnAnnouncementCore(paNumber);
        }

        private void OnAnnouncementCore(int paNumber)
        {
            if (_disposed) return;
            if (!PaStore.Enabled)
            {
                CabinAudioDiagnostics.Write("routing", $"PA{paNumber:00} skipped: cabin audio disabled");
                return;
            }
            // Only PA11 is ever queued, and only while PA10 is the stage being played.
            if (paNumber == 11 && _audio.PlayingStage == 10)
            {
                _queuedPa = 11;
                Console.WriteLine("   ↳ PA11 queued until PA10 finishes");
                CabinAudioDiagnostics.Write("routing", "PA11 queued until PA10 finishes");
                return;
            }
            if (paNumber == 2) CloseMusicWindow();

            var path = PaStore.GetPath(paNumber);
            bool hasAudio = !string.IsNullOrWhiteSpace(path);

            // PA12 with its own audio pauses running cabin music; the music
            // resumes once the PA has finished.
            if (paNumber == 12 && hasAudio && _musicWindowOpen && _music.IsPlaying)
            {
                _resumeMusicOnPaFinish = true;
                _music.Pause();
            }

            bool opensMusicWindow = paNumber == 1 || paNumber == 9;
            if (opensMusicWindow)
            {
                _musicWindowOpen = true;
                // Without audio the window opens immediately, and music starts further down
                // instead of waiting.
                _armMusicOnPaFinish = hasAudio;
            }

            if (hasAudio)
            {
                _audio.Enabled = true;
                _audio.Volume = PaStore.Volume;
                _audio.Play(path!, paNumber);
                // Recorded only when playback really started, unpaused and audible.
                if (_audio.PlayingStage == paNumber && !_audio.IsPaused && _audio.Volume > 0.0)
                    _analytics?.RecordAnnouncement(paNumber, path!);
                Console.WriteLine($"   ↳ PA{paNumber:00} {Path.GetFileName(path)}");
                CabinAudioDiagnostics.Write("routing", $"PA{paNumber:00} mapped to {path}");
            }
            else
            {
                CabinAudioDiagnostics.Write("routing", $"PA{paNumber:00} skipped: no audio file assigned in set '{PaStore.ActiveSetName}'");
            }

            if (opensMusicWindow && !hasAudio) StartCabinMusic();
            // When Play leaves no stage playing, the finish steps run directly, so an armed music
            // window or a pending resume does not wait for another playback change.
            if (hasAudio && _audio.PlayingStage == null) OnPaPlaybackChangedCore();
        }

        private void OnPaPlaybackChanged(object? sender, EventArgs e)
        {
            lock (_gate) OnPaPlaybackChangedCore();
        }

        private void OnPaPlaybackChangedCore()
        {
            if (_disposed) return;
            // Replaying the queued PA returns early; that PA's own playback changes later handle
            // resume and arming.
            if (_audio.PlayingStage == null && _queuedPa != 0)
            {
                int queued = _queuedPa;
                _queuedPa = 0;
                OnAnnouncementCore(queued);
                return;
            }
            if (_resumeMusicOnPaFinish)
            {
                if (_audio.PlayingStage == null)
                {
                    _resumeMusicOnPaFinish = false;
                    if (_musicWindowOpen && PaStore.Enabled) _music.Resume();
                }
            }

            if (!_armMusicOnPaFinish) return;
            if (_audio.PlayingStage != null) return;
            _armMusicOnPaFinish = false;
            StartCabinMusic();
        }

        private void OnStageChanged(object? sender, StageChangedEventArgs e)
        {
            lock (_gate)
            {
                if (_disposed) return;
                // A queued PA survives only a change to CruiseTransition; any other stage drops
                // it.
                if (e.Stage != FlightStage.CruiseTransition) _queuedPa = 0;
                if (e.Stage == FlightStage.PreFlight)
                {
                    CloseMusicWindow();
                    // PreFlight resets music and stops any PA still playing.
                    _audio.Stop();
                }
            }
        }

        private void OnEnabledChanged(object? sender, EventArgs e)
        {
            lock (_gate)
            {
                // Only a switch to disabled acts here; enabling takes effect at the next
                // announcement.
                if (_disposed || PaStore.Enabled) return;
                _queuedPa = 0;
                CloseMusicWindow();
                _audio.Stop();
            }
        }

        /// <summary>
        /// Called only with _gate held; clears every music flag before stopping playback.
        /// </summary>
        private void CloseMusicWindow()
        {
            _musicWindowOpen = false;
            _armMusicOnPaFinish = false;
            _resumeMusicOnPaFinish = false;
            _music.Stop();
        }

        private void StartCabinMusic()
        {
            if (_disposed || !_musicWindowOpen || !PaStore.Enabled) return;
            var tracks = PaStore.MusicFiles();
            // With no music files the window stays open but silent.
            if (tracks.Count == 0) return;
            _music.Volume = PaStore.MusicVolume;
            _music.Start(tracks);
            if (_music.IsPlaying && _music.Volume > 0.0) _analytics?.RecordMusic();
            Console.WriteLine($"   ↳ 🎵 cabin music ({tracks.Count} track{(tracks.Count == 1 ? "" : "s")})");
            const string musicCategory = "routing";
            CabinAudioDiagnostics.Write(musicCategory, $"Cabin music requested with {tracks.Count} track(s)");
        }

        /// <summary>Stops queued announcements and cabin music when the flight
        /// ends, without disabling the user's cabin-audio setting.</summary>
        public void EndFlight()
        {
            // Unlike disabling, this leaves a PA that is already playing running and does not
            // change PaStore.Enabled.
            lock (_gate)
            {
                _queuedPa = 0;
                CloseMusicWindow();
            }
        }
    }
}
