/*
 * Loops a playlist of audio files through NAudio, one reader and one output device at a time, with
 * all shared state guarded by a single lock. Start drops entries that are blank or whose file is
 * missing, stops any current playback and begins at the first entry. When an output raises
 * PlaybackStopped, OnTrackEnded disposes it and plays the next entry, wrapping back to the first.
 * A generation counter, bumped on every play, stop and track end, makes stop events from outputs
 * that were already replaced or stopped do nothing. The paused flag also decides whether a freshly
 * loaded track starts playing.
 */
namespace Melsavio.Services;

using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

public sealed class CabinMusicService : ICabinMusicService, IDisposable
{
    private readonly object _lock = new();
    /// <summary>
    /// Factory for the output device: the public constructor supplies a WaveOutEvent, and the
    /// internal constructor lets any other IWavePlayer be used.
    /// </summary>
    private readonly Func<NAudio.Wave.IWavePlayer> _createOutput;
    private NAudio.Wave.IWavePlayer? _output;
    private NAudio.Wave.AudioFileReader? _reader;
    private List<string>               _playlist = new();
    private int                        _index;
    private double                     _volume = 0.5;
    /// <summary>
    /// Each loaded track captures the current value, so only the newest output's stop event can
    /// advance the playlist.
    /// </summary>
    private int                        _gen;
    private bool                       _disposed;
    private bool                       _paused;

    public CabinMusicService() : this(() => new NAudio.Wave.WaveOutEvent()) { }

    internal CabinMusicService(Func<NAudio.Wave.IWavePlayer> createOutput)
    {
        _createOutput = createOutput;
    }

    public double Volume
    {
        get => _volume;
        set
        {
            // Clamped before taking the lock, so 1.4 becomes 1 and -0.2 becomes 0; the value
            // applies to the live reader and to every reader created later.
            _volume = Math.Clamp(value, 0, 1);
            lock (_lock) { if (_reader != null) _reader.Volume = (float)_volume; }
        }
    }

    public bool IsPlaying { get { lock (_lock) return _output != null && !_paused; } }

    public void Start(IReadOnlyList<string> playlist)
    {
        // Filtering runs outside the lock, and a null playlist is treated as empty.
        var pl = (playlist ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).ToList();
        lock (_lock)
        {
            if (_disposed) return;
            StopUnlocked();
            _playlist = pl;
            _index    = 0;
            // With no usable files, playback stays stopped and the index rests at 0.
            if (_playlist.Count == 0) return;
            PlayCurrentUnlocked();
        }
    }

    public void Stop() { lock (_lock) StopUnlocked(); }
    public void Pause()
    {
        lock (_lock)
        {
            if (_disposed || _output == null || _paused) return;
            // The flag is set before the device call; if Pause throws, StopUnlocked clears it
            // again and tears down playback.
            _paused = true;
            try { _output.Pause(); }
            catch (Exception ex)
            {
                CabinAudioDiagnostics.Write("music", "Pause failed: " + ex.Message);
                StopUnlocked();
            }
        }
    }

    public void Resume()
    {
        lock (_lock)
        {
            // With no output loaded, Resume only clears the flag, so the next track that loads
            // starts playing.
            if (_disposed || !_paused) return;
            _paused = false;
            try { _output?.Play(); }
            catch (Exception ex)
            {
                CabinAudioDiagnostics.Write("music", "Resume failed: " + ex.Message);
                StopUnlocked();
            }
        }
    }

    private void PlayCurrentUnlocked()
    {
        if (_index < 0 || _index >= _playlist.Count) return;
        var path = _playlist[_index];
        // Captured per track; the stop handler below compares it against the current counter.
        var gen  = ++_gen;
        try
        {
            if (!File.Exists(path))
            {
                // A file removed since Start is dropped and the index wraps; each pass shortens
                // the list, so the recursion ends at the bounds check once the list is empty.
                _playlist.RemoveAt(_index);
                if (_index >= _playlist.Count) _index = 0;
                PlayCurrentUnlocked();
                return;
            }
            _reader = new NAudio.Wave.AudioFileReader(path) { Volume = (float)_volume };
            _output = _createOutput();
            _output.PlaybackStopped += (_, _) => OnTrackEnded(gen);
            _output.Init(_reader);
            // While paused, the track is loaded and initialised but not played until Resume.
            if (!_paused) _output.Play();
            Console.WriteLine("🎵 Cabin music: " + Path.GetFileName(path));
            CabinAudioDiagnostics.Write("music", $"Playback started: {path}; volume={_volume:F2}");
        }
        catch (Exception ex)
        {
            Console.WriteLine("🎵 Cabin music error (" + Path.GetFileName(path) + "): " + ex.Message);
            CabinAudioDiagnostics.Write("music", "Playback error for " + path + ": " + ex.Message);
            // On failure nothing is left playing, and this path does not move on to the next
            // entry.
            DisposePlaybackUnlocked();
        }
    }

    private void OnTrackEnded(int gen)
    {
        lock (_lock)
        {
            // Ignores stop events from an output that a later play, stop or track end has
            // replaced.
            if (_disposed || gen != _gen) return;
            // Bumping first means any further stop event raised while this output is disposed
            // counts as stale.
            ++_gen;
            DisposePlaybackUnlocked();
            if (_playlist.Count == 0) return;
            AdvanceUnlocked();
            PlayCurrentUnlocked();
        }
    }

    private void AdvanceUnlocked()
    {
        _index++;
        if (_index >= _playlist.Count) _index = 0;
    }

    private void StopUnlocked()
    {
        // Bumping the generation before Stop keeps the PlaybackStopped event that Stop raises from
        // advancing to the next track.
        ++_gen;
        _paused = false;
        try { _output?.Stop(); } catch { }
        DisposePlaybackUnlocked();
    }

    /// <summary>
    /// Clears both fields even when Dispose throws; callers must already hold the lock.
    /// </summary>
    private void DisposePlaybackUnlocked()
    {
        if (_output != null)
        {
            try { _output.Dispose(); } catch { }
            _output = null;
        }
        if (_reader != null)
        {
            try { _reader.Dispose(); } catch { }
            _reader = null;
        }
    }

    public void Dispose()
    {
        lock (_lock) { _disposed = true; StopUnlocked(); }
    }
}
