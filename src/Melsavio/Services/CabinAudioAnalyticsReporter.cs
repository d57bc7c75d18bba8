/*
 * Sends cabin-audio usage snapshots to analytics while a user is signed in. PA state saves,
 * language changes and sign-in changes each restart a one-shot 750 ms timer, so a burst collapses
 * into one "settings" record. A heartbeat timer also records settings one second after
 * construction and every 15 minutes after that. Announcement and music records come from callers
 * through the public methods, and Dispose unhooks all three events and stops both timers.
 */
namespace Melsavio.Services;

/// <summary>Subscribes the existing cabin-audio services to usage events.</summary>
public sealed class CabinAudioAnalyticsReporter : IDisposable
{
    private readonly IAnalyticsService _analytics;
    private readonly IAuthService _auth;
    private readonly Timer _changes;
    private readonly Timer _heartbeat;
    private volatile bool _disposed;

    public CabinAudioAnalyticsReporter(IAnalyticsService analytics, IAuthService auth)
    {
        _analytics = analytics;
        _auth = auth;
        // Created disarmed, so only ScheduleSettings arms it, and then for a single firing.
        _changes = new Timer(_ => RecordSettings(), null, Timeout.Infinite, Timeout.Infinite);
        _heartbeat = new Timer(_ => RecordSettings(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(15));
        PaStore.SaveStateChanged += OnSettingsChanged;
        LocalizationService.Instance.PropertyChanged += OnLanguageChanged;
        _auth.AuthChanged += ScheduleSettings;
    }

    private void OnSettingsChanged(object? sender, EventArgs e) => ScheduleSettings();
    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => ScheduleSettings();

    private void ScheduleSettings()
    {
        if (_disposed) return;
        // Trailing debounce: a burst of changes is pooled into one settings snapshot.
        try { _changes.Change(750, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    private void RecordSettings() => Record("settings");

    public void RecordAnnouncement(int stage, string path)
        => Record("announcement", PaStore.PlaybackSource(stage, path));

    public void RecordMusic() => Record("music");

    private void Record(string signal, string source = "")
    {
        if (_disposed || !_auth.IsSignedIn) return;
        try
        {
            var snapshot = PaStore.CaptureAnalytics();
            // Settings snapshots are sent even when audio is disabled or muted. Announcement and
            // music signals are dropped when audio is disabled or when their own channel is muted.
            if (signal != "settings" &&
                (!snapshot.Enabled || signal == "announcement" && snapshot.AnnouncementMuted ||
                 signal == "music" && snapshot.MusicMuted))
            {
                return;
            }

            // The returned task is not awaited, so timer threads and callers do not wait for the
            // upload.
            _analytics.TrackCabinAudioAsync(snapshot, signal, source);
        }
        catch { /* analytics must never affect cabin audio */ }
    }

    public void Dispose()
    {
        // Set before unsubscribing so callbacks already in flight return early in Record and
        // ScheduleSettings.
        _disposed = true;
        PaStore.SaveStateChanged -= OnSettingsChanged;
        LocalizationService.Instance.PropertyChanged -= OnLanguageChanged;
        _auth.AuthChanged -= ScheduleSettings;
        _changes.Dispose();
        _heartbeat.Dispose();
    }
}
