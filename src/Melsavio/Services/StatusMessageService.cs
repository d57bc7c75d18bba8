/*
 * Error marshals each request onto the UI thread, where Show replaces the message, raises change
 * notifications for the bound properties and restarts one hide timer. When that timer ticks, the
 * text is cleared, which also turns IsVisible false.
 */
using System.ComponentModel;
using Avalonia.Threading;

namespace Melsavio.Services;

// App-wide transient status line (a toast in the main window).
public sealed class StatusMessageService : INotifyPropertyChanged
{
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(5);
    private DispatcherTimer? _hideTimer;
    private string _message = string.Empty;
    private bool _isError;

    public static StatusMessageService Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Message => _message;
    public bool IsError => _isError;
    public bool IsVisible => _message.Length > 0;

    public void Error(string message, TimeSpan? duration = null) =>
        Dispatcher.UIThread.Post(() => Show(message, true, duration ?? DefaultDuration));

    private void Show(string message, bool isError, TimeSpan duration)
    {
        _message = message ?? string.Empty;
        _isError = isError;
        Raise(nameof(Message));
        Raise(nameof(IsError));
        Raise(nameof(IsVisible));
        // The previous timer is stopped so an older message's countdown cannot clear a newer
        // message early.
        _hideTimer?.Stop();
        _hideTimer = new DispatcherTimer { Interval = duration };
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer?.Stop();
            // IsError keeps its last value; only the text is cleared.
            _message = string.Empty;
            Raise(nameof(Message));
            Raise(nameof(IsVisible));
        };
        _hideTimer.Start();
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
