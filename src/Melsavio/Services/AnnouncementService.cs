/*
 * Plays one announcement audio file at a time through NAudio, holding a file reader and an output
 * device as a pair under a single lock. Play tears down any current pair, builds a new one and
 * records its stage number. Pause, Resume and Stop act on that pair, and the device's stopped
 * event, raised when a track ends, releases it. Each change that actually happened raises
 * PlaybackChanged after the lock is released. After Dispose, Play returns without loading
 * anything.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace Melsavio.Services;

/// <summary>
/// Plays a recorded cabin-announcement file through a local sound device.
/// </summary>
public sealed class AnnouncementService : IAnnouncementService, IDisposable
{
    /// <summary>
    /// Guards the reader/output pair, the stage number and the disposed flag across threads.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// When false, Play logs and returns without touching a file that is already playing.
    /// </summary>
    public bool Enabled { get; set; } = true;

    private WaveOutEvent? _output;
    private AudioFileReader? _reader;
    private bool _disposed;

    private int _playingStage; // which PAxx is loaded; 0 = nothing loaded
    /// <summary>Raised after every transport-visible change (play/pause/resume/stop/track-end).</summary>
    public event EventHandler? PlaybackChanged;

    public TimeSpan PlaybackPosition
    {
        get { lock (_lock) return _reader?.CurrentTime ?? TimeSpan.Zero; }
    }
    public TimeSpan PlaybackDuration
    {
        get { lock (_lock) return _reader?.TotalTime ?? TimeSpan.Zero; }
    }
    /// <summary>Stage of the file on the output device (loaded), or null when idle.</summary>
    public int? PlayingStage
    {
        // The stage is reported only while an output exists, so a file played with the default
        // stage reports 0 rather than null.
        get { lock (_lock) return _output is null ? null : _playingStage; }
    }

    private void RaisePlaybackChanged() =>
        PlaybackChanged?.Invoke(this, EventArgs.Empty);

    private double _volume = 0.8;
    /// <summary>
    /// The value is clamped to 0..1 and kept for each new reader; setting 1.5 stores 1.0.
    /// </summary>
    public double Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0.0, 1.0);
            // Only a loaded reader is updated; with nothing loaded, the value waits for the next
            // Play.
            lock (_lock)
                if (_reader is not null) _reader.Volume = (float)_volume;
        }
    }

    public void Play(string filePath, int stage = 0)
    {
        // These checks run outside the lock and leave the current playback untouched.
        if (!Enabled || string.IsNullOrWhiteSpace(filePath))
        {
            CabinAudioDiagnostics.Write("player", $"PA{stage:00} ignored: player disabled or empty path");
            return;
        }
        if (!File.Exists(filePath))
        {
            Console.WriteLine($"🔇 PA file not found, skipping: {filePath}");
            CabinAudioDiagnostics.Write("player", $"PA{stage:00} missing file: {filePath}");
            return;
        }
        var changed = false;
        lock (_lock) // serializes play/stop/dispose across threads
        {
            if (_disposed) return;
            try
            {
                // The old output's handler is detached before disposal, so replacing a file raises
                // no stale stop event.
                DisposePlayback();
                _reader = new AudioFileReader(filePath) { Volume = (float)_volume };
                _output = new WaveOutEvent();
                _output.PlaybackStopped += OnPlaybackStopped;
                _output.Init(_reader);
                _output.Play();
                // The stage is recorded only after Play succeeds; on failure DisposePlayback
                // leaves it at 0.
                _playingStage = stage;
                changed = true;
                Console.WriteLine($"🔊 PA playing: {Path.GetFileName(filePath)}");
                CabinAudioDiagnostics.Write("player", $"PA{stage:00} playback started: {filePath}; volume={_volume:F2}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"🔇 PA playback error ({Path.GetFileName(filePath)}): {ex.Message}");
                CabinAudioDiagnostics.Write("player", $"PA{stage:00} playback error for {filePath}: {ex.Message}");
                // A failure at any step leaves the service idle, with no half-built reader or
                // device.
                DisposePlayback();
            }
        }
        // Raised outside the lock so subscribers do not run while other threads wait on it.
        if (changed) RaisePlaybackChanged();
    }

    public bool IsPaused
    {
        get { lock (_lock) return _output?.PlaybackState == PlaybackState.Paused; }
    }

    public void Pause()
    {
        var changed = false;
        lock (_lock)
        {
            try
            {
                // Pausing when already paused or idle raises no event.
                if (_output?.PlaybackState == PlaybackState.Playing)
                {
                    _output.Pause();
                    changed = true;
                }
            }
            catch { /* nothing playing / device error */ }
        }
        if (changed) RaisePlaybackChanged();
    }

    public void Resume()
    {
        var changed = false;
        lock (_lock)
        {
            try
            {
                // Only a paused output is resumed, so Resume while playing or idle is a no-op.
                if (_output?.PlaybackState == PlaybackState.Paused)
                {
                    _output.Play(); // NAudio resumes a paused WaveOutEvent in place
                    changed = true;
                }
            }
            catch { /* device error */ }
        }
        if (changed) RaisePlaybackChanged();
    }

    public void Stop()
    {
        bool wasActive;
        lock (_lock)
        {
            wasActive = _output is not null; // even stopping a paused file = state change
            // Device errors are ignored so that the teardown below always runs.
            try { _output?.Stop(); } catch { }
            DisposePlayback();
        }
        if (wasActive) RaisePlaybackChanged();
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        int stage;
        lock (_lock)
        {
            // Stop() can clear/replace the output before its async event arrives;
            // never dispose a newer player from a stale event.
            if (_output is null || !ReferenceEquals(sender, _output)) return;
            // The stage is captured before DisposePlayback resets it to 0, so the log names the
            // track that ended.
            stage = _playingStage;
            DisposePlayback();
        }
        CabinAudioDiagnostics.Write(
            "player",
            $"PA{stage:00} playback stopped" + (e.Exception is null ? string.Empty : $": {e.Exception.Message}"));
        RaisePlaybackChanged();
    }

    private void DisposePlayback()
    {
        if (_output is not null)
        {
            // Detaching first keeps disposal of this device from re-entering OnPlaybackStopped.
            try { _output.PlaybackStopped -= OnPlaybackStopped; } catch { }
            try { _output.Dispose(); } catch { }
            _output = null;
        }
        if (_reader is not null)
        {
            try { _reader.Dispose(); } catch { }
            _reader = null;
        }
        _playingStage = 0;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Set before teardown so later Play calls return early; Dispose itself raises no
            // PlaybackChanged.
            _disposed = true;
            DisposePlayback();
        }
    }
}
