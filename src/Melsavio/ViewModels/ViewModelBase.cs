/*
 * Supplies property-change notification for view models: SetProperty stores a value only when it
 * differs and then notifies, and notifications raised off the UI thread are queued onto it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
namespace Melsavio.ViewModels;
/// <summary>Minimal MVVM base; raises on the UI thread.</summary>
public class ViewModelBase : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) {
        if (Dispatcher.UIThread.CheckAccess()) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        } else {
            // From other threads the event is posted to the Avalonia UI thread, so handlers run
            // after the setter has already returned.
            Dispatcher.UIThread.Post(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }
    }
    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null) {
        // Returning false lets callers skip their dependent notifications when nothing changed.
        if (EqualityComparer<T>.Default.Equals(backingStore, value)) {
            return false;
        }
        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
