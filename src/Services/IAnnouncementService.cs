/*
 * Position and duration have default bodies that return zero. An implementation may leave them
 * out, and callers then see zero.
 */
namespace Melsavio.Services;

/// <summary>
/// Plays cabin announcement audio.
/// </summary>
public interface IAnnouncementService : IDisposable
{
    bool Enabled { get; set; }
    double Volume { get; set; }
    bool IsPaused { get; }
    int? PlayingStage { get; }
    TimeSpan PlaybackPosition => TimeSpan.Zero;
    TimeSpan PlaybackDuration => TimeSpan.Zero;
    event EventHandler? PlaybackChanged;
    void Play(string filePath, int stage = 0);
    void Pause();
    void Resume();
    void Stop();
}
